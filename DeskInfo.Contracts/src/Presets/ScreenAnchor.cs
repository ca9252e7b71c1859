namespace DeskInfo.Contracts.Presets;

/// <summary>
/// The point of the work area the overlay block is anchored to; offsets push inward from it.
/// Stored by name in preset files.
/// </summary>
public enum ScreenAnchor
{
    TopLeft,
    TopMiddle,
    TopRight,
    MiddleLeft,
    Center,
    MiddleRight,
    BottomLeft,
    BottomMiddle,
    BottomRight
}
