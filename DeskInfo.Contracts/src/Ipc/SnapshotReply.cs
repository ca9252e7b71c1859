using DeskInfo.Contracts.Data;

namespace DeskInfo.Contracts.Ipc;

/// <summary>
/// Reply to the <c>snapshot</c> command: the latest machine data plus the preset store's revision,
/// so an agent fetches the active preset again only when the revision moved.
/// </summary>
public sealed record SnapshotReply(MachineSnapshot Snapshot, int ConfigRevision);
