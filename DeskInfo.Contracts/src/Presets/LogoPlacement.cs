namespace DeskInfo.Contracts.Presets;

/// <summary>
/// Where the site logo is drawn within its panel.
/// </summary>
public enum LogoPlacement
{
    /// <summary>No logo.</summary>
    None,
    /// <summary>Logo to the left of the field rows.</summary>
    Left,
    /// <summary>Logo to the right of the field rows.</summary>
    Right,
    /// <summary>Logo above the first line.</summary>
    Top
}
