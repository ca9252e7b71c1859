using System.Globalization;
using DeskInfo.Contracts.Data;
using DeskInfo.Contracts.Presets;

namespace DeskInfo.Render;

/// <summary>
/// Turns the enabled fields of a preset into the rows shown for them. A single field may fan out
/// into several lines, one per adapter value, DNS server, gateway or volume.
/// </summary>
public static class FieldFormatter
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    private const double GiB = 1024.0 * 1024.0 * 1024.0;

    public static List<FieldRow> Build(Preset preset, MachineSnapshot? machine, SessionInfo session)
    {
        var rows = new List<FieldRow>();
        foreach (FieldSettings field in preset.Fields)
        {
            if (!field.Enabled)
            {
                continue;
            }

            List<ValueLine> lines = Lines(field, preset, machine, session);
            if (lines.Count == 0)
            {
                // A field that resolves to nothing still gets a row with a dash, so the row count
                // and layout stay stable.
                lines = [new ValueLine("-", ValueLevel.Normal)];
            }

            rows.Add(new FieldRow(field.Label, lines, field.Size, field.LabelColor, field.ValueColor));
        }

        return rows;
    }

    private static List<ValueLine> Lines(FieldSettings field, Preset preset, MachineSnapshot? m, SessionInfo session)
    {
        // Machine-wide fields show a placeholder until a snapshot exists; per-session fields still
        // resolve from the session alone.
        if (m is null && !FieldCatalog.Get(field.Kind).PerSession)
        {
            return [Plain("...")];
        }

        switch (field.Kind)
        {
            case FieldKind.Hostname:
                return [Plain(m!.HostName)];

            case FieldKind.IpAddress:
                // With IPv6 hidden, an adapter with no IPv4 still shows its IPv6 addresses rather
                // than disappearing.
                return PerAdapter(m!, a => preset.ShowIPv6 ? [.. a.IPv4, .. a.IPv6] : a.IPv4.Count > 0 ? a.IPv4 : a.IPv6);

            case FieldKind.MacAddress:
                return PerAdapter(m!, a => a.Mac.Length > 0 ? new List<string> { a.Mac } : new List<string>());

            case FieldKind.Dns:
                // DNS servers and gateways shared by several adapters appear once, compared
                // case-insensitively.
                return Distinct(m!.Adapters.SelectMany(a => a.Dns));

            case FieldKind.Gateway:
                return Distinct(m!.Adapters.SelectMany(a => a.Gateways));

            case FieldKind.Storage:
                return m!.Volumes.Select(v => Volume(v, field)).ToList();

            case FieldKind.Cpu:
                return [new ValueLine(m!.CpuPercent.ToString("0", Inv) + " %", Level(field, m.CpuPercent))];

            case FieldKind.Ram:
            {
                // A zero total yields 0 % instead of dividing by zero.
                double percent = m!.RamTotalBytes > 0 ? 100.0 * m.RamUsedBytes / m.RamTotalBytes : 0;
                string text = $"{Gb(m.RamUsedBytes)} / {Gb(m.RamTotalBytes)} GB ({percent.ToString("0", Inv)} %)";
                return [new ValueLine(text, Level(field, percent))];
            }

            case FieldKind.Uptime:
                return [Plain(Duration(TimeSpan.FromSeconds(m!.UptimeSeconds)))];

            case FieldKind.LastBoot:
                return [Plain(m!.LastBootUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm", Inv))];

            case FieldKind.OsVersion:
            {
                string version = m!.OsName;
                if (m.OsDisplayVersion.Length > 0)
                {
                    version += " " + m.OsDisplayVersion;
                }

                if (m.OsBuild.Length > 0)
                {
                    version += " (" + m.OsBuild + ")";
                }

                return [Plain(version)];
            }

            case FieldKind.Domain:
                return [Plain(m!.Domain.Length > 0 ? m.Domain : "Workgroup")];

            case FieldKind.UserName:
                return [Plain(session.UserName)];

            case FieldKind.LogonServer:
                return [Plain(session.LogonServer.Length > 0 ? session.LogonServer : "-")];

            case FieldKind.SessionId:
                return [Plain(session.SessionId.ToString(Inv))];

            case FieldKind.CustomText:
                return [Plain(Environment.ExpandEnvironmentVariables(field.Text ?? string.Empty))];

            default:
                return new List<ValueLine>();
        }
    }

    private static ValueLine Plain(string text) => new(text, ValueLevel.Normal);

    /// <summary>
    /// One line per value of every adapter that has any. The adapter name is appended only when more
    /// than one adapter contributes, so the common case stays uncluttered.
    /// </summary>
    private static List<ValueLine> PerAdapter(MachineSnapshot m, Func<AdapterInfo, List<string>> values)
    {
        // Adapters with no values are dropped first, so they do not count towards deciding whether
        // names are shown.
        List<AdapterInfo> adapters = m.Adapters.Where(a => values(a).Count > 0).ToList();
        bool named = adapters.Count > 1;

        return adapters
            .SelectMany(a => values(a).Select(v => Plain(named ? v + " (" + a.Name + ")" : v)))
            .ToList();
    }

    private static List<ValueLine> Distinct(IEnumerable<string> values) => values
        .Distinct(StringComparer.OrdinalIgnoreCase)
        .Select(Plain)
        .ToList();

    /// <summary>One volume line, coloured by its free percentage against that field's thresholds.</summary>
    private static ValueLine Volume(VolumeInfo v, FieldSettings field)
    {
        // Free percentage, so disk fields are expected to use LowerIsWorse thresholds; a zero-size
        // volume reads 0 %.
        double percent = v.TotalBytes > 0 ? 100.0 * v.FreeBytes / v.TotalBytes : 0;
        // Strips the trailing backslash of a root such as "C:\" to show "C:".
        string root = v.Name.TrimEnd('\\');
        string text = $"{root} {Size(v.FreeBytes)} free of {Size(v.TotalBytes)} ({percent.ToString("0", Inv)} %)";
        return new ValueLine(text, Level(field, percent));
    }

    /// <summary>Which level a value calls for, under the field's thresholds.</summary>
    public static ValueLevel Level(FieldSettings field, double value)
    {
        FieldDefinition definition = FieldCatalog.Get(field.Kind);
        double warning = FieldCatalog.WarningOf(field);
        double critical = FieldCatalog.CriticalOf(field);

        // Both comparisons are inclusive: with HigherIsWorse, warning 80 and critical 90, a value of
        // exactly 90 is Critical and 80 is Warning. Kinds with no threshold stay Normal.
        switch (definition.Threshold)
        {
            case ThresholdKind.HigherIsWorse:
                if (value >= critical)
                {
                    return ValueLevel.Critical;
                }

                if (value >= warning)
                {
                    return ValueLevel.Warning;
                }

                // Critical is tested before warning so a value past both reports the worse level.
                break;

            case ThresholdKind.LowerIsWorse:
                if (value <= critical)
                {
                    return ValueLevel.Critical;
                }

                if (value <= warning)
                {
                    return ValueLevel.Warning;
                }

                break;
        }

        return ValueLevel.Normal;
    }

    /// <summary>Bytes in GB, or in TB from 1000 GB up.</summary>
    private static string Size(long bytes)
    {
        const double TiB = 1024.0 * 1024.0 * 1024.0 * 1024.0;
        // Switches at 1000 GiB, not 1024, so the GB text never needs four digits; e.g. 1000 GiB
        // shows as "1.0 TB".
        if (bytes >= 1000 * GiB)
        {
            return (bytes / TiB).ToString("0.0", Inv) + " TB";
        }

        return Gb(bytes) + " GB";
    }

    private static string Gb(long bytes)
    {
        double gb = bytes / GiB;
        // From 100 GiB up the decimal is dropped, e.g. 250 GiB shows "250" but 7.5 GiB shows
        // "7.5".
        return gb.ToString(bytes >= 100 * GiB ? "0" : "0.0", Inv);
    }

    private static string Duration(TimeSpan t)
    {
        if (t.TotalDays >= 1)
        {
            // Whole days are shown and Hours covers only the remainder, e.g. 90000 s gives "1d 1h
            // 0m".
            return $"{(int)t.TotalDays}d {t.Hours}h {t.Minutes}m";
        }

        return $"{t.Hours}h {t.Minutes}m";
    }

    /// <summary>A content key, so a rebuild that changed nothing can keep its layout.</summary>
    public static string Signature(IEnumerable<FieldRow> rows)
        => string.Join('\n', rows.Select(r => $"{r.Label}|{r.Size}|{r.LabelColor}|{r.ValueColor}\t"
            + string.Join('\t', r.Lines.Select(l => (int)l.Level + l.Text))));
}
