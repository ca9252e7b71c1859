namespace DeskInfo.Contracts.Ipc;

/// <summary>
/// One row in the preset list returned by the <c>presets</c> IPC command —
/// a file-safe identifier plus the preset's display name and whether it is the
/// shipping built-in.
/// </summary>
public sealed record PresetEntry(string Id, string Name, string Description, bool BuiltIn, bool Modified = false);
