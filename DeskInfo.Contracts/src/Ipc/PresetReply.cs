using DeskInfo.Contracts.Presets;

namespace DeskInfo.Contracts.Ipc;

/// <summary>
/// Reply to a <c>get-preset</c> IPC command: the requested preset's full
/// <see cref="Preset"/> value plus its <see cref="BuiltIn"/> marker, so the
/// editor UI can branch on read-only vs. editable without a later lookup.
/// </summary>
public sealed record PresetReply(Preset Preset, bool BuiltIn, bool Modified = false);
