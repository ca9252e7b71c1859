/*
 * Listing of all presets, the active preset id, and reported problems, returned over IPC.
 */
using System.Collections.Generic;

namespace DeskInfo.Contracts.Ipc;

/// <summary>
/// ShippingMode defaults to false when a constructor call omits it.
/// </summary>
public sealed record PresetList(
    string ActiveId,
    List<PresetEntry> Presets,
    List<string> Problems,
    int ConfigRevision,
    bool ShippingMode = false);
