using System;
using System.Collections.Generic;

namespace DeskInfo.Contracts.Data;

/// <summary>
/// Machine-wide facts at one moment, as the service samples them and sends them to the agents
/// and the editor. Byte counts are in bytes, CPU in percent.
/// </summary>
public sealed class MachineSnapshot
{
    public DateTime TimestampUtc { get; set; }

    public string HostName { get; set; } = string.Empty;

    public string Domain { get; set; } = string.Empty;

    public string OsName { get; set; } = string.Empty;

    public string OsDisplayVersion { get; set; } = string.Empty;

    public string OsBuild { get; set; } = string.Empty;

    public long UptimeSeconds { get; set; }

    public DateTime LastBootUtc { get; set; }

    public double CpuPercent { get; set; }

    public long RamTotalBytes { get; set; }

    public long RamUsedBytes { get; set; }

    public List<VolumeInfo> Volumes { get; set; } = new();

    public List<AdapterInfo> Adapters { get; set; } = new();
}

/// <summary>A connected network adapter with its addresses, gateways and DNS servers.</summary>
public sealed class AdapterInfo
{
    public string Name { get; set; } = string.Empty;

    public string Description { get; set; } = string.Empty;

    /// <summary>Dash separated hex bytes, empty when the adapter has none.</summary>
    public string Mac { get; set; } = string.Empty;

    public List<string> IPv4 { get; set; } = new();

    public List<string> IPv6 { get; set; } = new();

    public List<string> Gateways { get; set; } = new();

    public List<string> Dns { get; set; } = new();
}

/// <summary>A local fixed volume, e.g. Name "C:\".</summary>
public sealed class VolumeInfo
{
    public string Name { get; set; } = string.Empty;

    public string Label { get; set; } = string.Empty;

    public long TotalBytes { get; set; }

    public long FreeBytes { get; set; }
}
