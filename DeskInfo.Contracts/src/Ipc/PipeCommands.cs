namespace DeskInfo.Contracts.Ipc;

/// <summary>
/// Command names sent over the pipe; the values are wire-level strings, so renaming one breaks
/// editors and services built against the old text.
/// </summary>
public static class PipeCommands
{
    /// <summary>
    /// Ping, Snapshot and ActivePreset take no documented payload beyond the command word.
    /// </summary>
    public const string Ping = "ping";
    public const string Snapshot = "snapshot";
    public const string ActivePreset = "active-preset";

    /// <summary>
    /// Returns a <see cref="PresetList"/>: every preset as a
    /// <see cref="PresetEntry"/>, the active preset id, plus any problems.
    /// </summary>
    public const string ListPresets = "presets";

    /// <summary>
    /// Returns a <see cref="PresetReply"/> for the preset named by the request
    /// line remainder.
    /// </summary>
    public const string GetPreset = "get-preset";

    /// <summary>
    /// Write/overwrite a user preset. The request line carries the id and the
    /// payload is the preset JSON. Returns a <see cref="SaveReply"/>.
    /// </summary>
    public const string SavePreset = "save-preset";

    /// <summary>
    /// Delete a user preset. The request line carries the id. Returns a
    /// <see cref="SaveReply"/>.
    /// </summary>
    public const string DeletePreset = "delete-preset";

    /// <summary>
    /// Revert a preset to its shipped version.
    /// </summary>
    public const string ResetPreset = "reset-preset";

    /// <summary>
    /// Make a preset the active one. Request line carries the target preset Id.
    /// Returns a <see cref="SaveReply"/>.
    /// </summary>
    public const string ActivatePreset = "activate-preset";

    /// <summary>
    /// Import a shared preset payload. Request line carries the target id; the
    /// payload is the preset JSON. Returns a <see cref="SaveReply"/>.
    /// </summary>
    public const string ImportPreset = "import-preset";
}
