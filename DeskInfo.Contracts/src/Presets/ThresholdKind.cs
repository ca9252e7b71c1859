namespace DeskInfo.Contracts.Presets;

/// <summary>
/// How a field's numeric threshold is read.
/// </summary>
public enum ThresholdKind
{
    /// <summary>No threshold.</summary>
    None,
    /// <summary>At or above the limit the value is critical.</summary>
    HigherIsWorse,
    /// <summary>At or below the limit the value is critical.</summary>
    LowerIsWorse
}
