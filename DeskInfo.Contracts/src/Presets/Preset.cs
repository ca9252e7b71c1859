using System.Text.Json.Serialization;

namespace DeskInfo.Contracts.Presets;

/// <summary>A complete overlay layout, stored as one small JSON document.
/// <see cref="Format"/> is the preset file format version.</summary>
public sealed class Preset
{
	/// <summary>
	/// Presets with a higher Format are reported by the validator, not rejected by the reader.
	/// </summary>
	public const int CurrentFormat = 1;

	/// <summary>
	/// Defaults here also apply to properties missing from the JSON, because the serializer keeps
	/// initializer values it does not overwrite.
	/// </summary>
	public int Format { get; set; } = CurrentFormat;
	public string Id { get; set; } = string.Empty;
	public string Name { get; set; } = string.Empty;
	public string Description { get; set; } = string.Empty;
	public PresetFont Font { get; set; } = new();
	public PresetColors Colors { get; set; } = new();
	public PresetLayout Layout { get; set; } = new();
	public PresetBackground Background { get; set; } = new();
	public LogoSettings Logo { get; set; } = new();
	public List<FieldSettings> Fields { get; set; } = [];

	/// <summary>
	/// Off by default, so only IPv4 addresses are meant to show unless a preset turns this on.
	/// </summary>
	public bool ShowIPv6 { get; set; }
}

public sealed class PresetFont
{
	public string Family { get; set; } = "Segoe UI";
	public float Size { get; set; } = 10;
	public bool LabelBold { get; set; } = true;
	public bool ValueBold { get; set; }
}

public sealed class PresetColors
{
	public string Text { get; set; } = "#FFFFFF";
	public string Label { get; set; } = "#FFFFFF";
	public string Warning { get; set; } = "#FFBE5A";
	public string Critical { get; set; } = "#FF6B6B";
	public bool ShadowEnabled { get; set; } = true;
	public string Shadow { get; set; } = "#000000";
}

public sealed class PresetLayout
{
	public ScreenAnchor Anchor { get; set; } = ScreenAnchor.TopRight;
	public int OffsetX { get; set; } = 24;
	public int OffsetY { get; set; } = 24;
	public int LabelGap { get; set; } = 12;
	public int LineSpacing { get; set; } = 2;
}

public sealed class PresetBackground
{
	public string Color { get; set; } = "#000000";
	/// <summary>
	/// Percent, 0 to 100; the default 0 gives a fully transparent background.
	/// </summary>
	public int Opacity { get; set; }
	public int Padding { get; set; } = 10;
}

/// <summary>One optional picture, bytes and placement belong together.</summary>
public sealed class LogoSettings
{
	/// <summary>
	/// Pixel limits, checked to lie between 8 and 2000.
	/// </summary>
	public int MaxWidth { get; set; } = 200;
	public int MaxHeight { get; set; } = 80;
	public int Gap { get; set; } = 10;
	public LogoPlacement Placement { get; set; }
	/// <summary>PNG as base64, null when none is set.</summary>
	public string? ImagePng { get; set; }
}

/// <summary>A field in the layout.</summary>
public sealed class FieldSettings
{
	/// <summary>
	/// Stored by name through the string enum converter, so renaming a member breaks existing
	/// files.
	/// </summary>
	public FieldKind Kind { get; set; }
	public string Label { get; set; } = string.Empty;
	public bool Enabled { get; set; } = true;
	/// <summary>Threshold in percent, nulls fall back to <see cref="FieldCatalog"/>.</summary>
	public double? Warning { get; set; }
	/// <summary>
	/// Same 0 to 100 range as Warning; null falls back to the catalog default.
	/// </summary>
	public double? Critical { get; set; }
	public string? Text { get; set; }
	/// <summary>Point size, null when unset.</summary>
	public float? Size { get; set; }
	/// <summary>#RRGGBB, null when unset.</summary>
	public string? LabelColor { get; set; }
	public string? ValueColor { get; set; }
}
