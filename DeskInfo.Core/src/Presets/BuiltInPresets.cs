using DeskInfo.Contracts.Presets;

namespace DeskInfo.Core.Presets;

/// <summary>
/// The preset that is used when there is no preset at all, because the folder is
/// empty or none of its files could be loaded.
/// </summary>
public static class BuiltInPresets
{
    /// <summary>
    /// The id matches ServiceSettings.DefaultPresetId, so ActiveEntry can find this preset as the
    /// default when it exists as a file. A fresh instance is built on every call, so callers may
    /// change the result freely.
    /// </summary>
    public static Preset Fallback() =>
        new()
        {
            Id = "syvaza",
            Name = "SyvaZa",
            Description = "Default preset of SyvaZa Interactive.",
            Layout = new PresetLayout { Anchor = ScreenAnchor.BottomRight, OffsetX = 24, OffsetY = 24 },
            Fields =
            [
                FieldCatalog.Create(FieldKind.Hostname, "HOSTNAME:"),
                FieldCatalog.Create(FieldKind.IpAddress, "IP Address:"),
                FieldCatalog.Create(FieldKind.Dns, "DNS:"),
                FieldCatalog.Create(FieldKind.Storage, "Storage:"),
                FieldCatalog.Create(FieldKind.Cpu, "CPU:"),
                FieldCatalog.Create(FieldKind.Ram, "RAM:"),
            ],
        };
}
