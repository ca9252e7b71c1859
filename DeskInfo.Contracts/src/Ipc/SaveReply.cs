namespace DeskInfo.Contracts.Ipc;

/// <summary>
/// Reply to a <c>save-preset</c>, <c>delete-preset</c>, or <c>activate-preset</c>
/// IPC command: the id the mutated preset settled on (the requested save id, or
/// the new active or successor preset) plus the full listing right after the
/// mutation, so the editor UI never races a second <c>presets</c> command against
/// an in-flight mutation.
/// </summary>
public sealed record SaveReply(string Id, PresetList List);
