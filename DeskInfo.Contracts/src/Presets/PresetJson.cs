/*
 * Converts presets to and from JSON using two shared option sets that differ only in indentation.
 * Deserialize reads with the compact, lenient options and then runs Normalize. Normalize fills
 * null strings, sub-objects and lists so later code can dereference them. It checks no ranges or
 * formats, which PresetValidator does. Serialize writes indented text, and Clone deep-copies
 * through a compact round trip.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DeskInfo.Contracts.Presets;

/// <summary>JSON reading and writing of presets.</summary>
public static class PresetJson
{
	public const string FileExtension = ".deskinfo.json";

	/// <summary>Reading is lenient on purpose, a hand edited preset may still work,
	/// see <see cref="PresetValidator"/>.</summary>
	public static readonly JsonSerializerOptions Options = Create(false);
	public static readonly JsonSerializerOptions Indented = Create(true);

	/// <summary>
	/// Web defaults give camelCase names and case-insensitive reading. Enums travel as strings, and
	/// nulls are left out on writing.
	/// </summary>
	private static JsonSerializerOptions Create(bool indented) => new JsonSerializerOptions(JsonSerializerDefaults.Web)
	{
		WriteIndented = indented,
		DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
		ReadCommentHandling = JsonCommentHandling.Skip,
		AllowTrailingCommas = true,
		Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
		Converters = { new JsonStringEnumConverter() },
	};

	public static string Serialize(Preset preset) => JsonSerializer.Serialize(preset, Indented);

	public static Preset Deserialize(string json)
	{
		// A JSON null literal deserializes to null and is turned into a JsonException here.
		var preset = JsonSerializer.Deserialize<Preset>(json, Options)
			?? throw new JsonException("The file is empty.");
		Normalize(preset);
		return preset;
	}

	/// <summary>
	/// The null-forgiving operator relies on a serialized preset never being a null literal.
	/// </summary>
	public static Preset Clone(Preset preset) =>
		JsonSerializer.Deserialize<Preset>(JsonSerializer.Serialize(preset, Options), Options)!;

	/// <summary>Required strings and lists are never null afterwards, so nothing else has to guard.</summary>
	public static void Normalize(Preset preset)
	{
		preset.Id ??= string.Empty;
		preset.Name ??= string.Empty;
		preset.Description ??= string.Empty;
		preset.Font ??= new PresetFont();
		preset.Font.Family ??= "Segoe UI";
		preset.Colors ??= new PresetColors();
		var colors = new PresetColors();
		preset.Colors.Text ??= colors.Text;
		preset.Colors.Label ??= colors.Label;
		preset.Colors.Warning ??= colors.Warning;
		preset.Colors.Critical ??= colors.Critical;
		preset.Colors.Shadow ??= colors.Shadow;
		preset.Layout ??= new PresetLayout();
		preset.Background ??= new PresetBackground();
		preset.Background.Color ??= new PresetBackground().Color;
		preset.Logo ??= new LogoSettings();
		preset.Fields ??= [];
		// Null entries in the JSON array are dropped before the loop dereferences each field.
		preset.Fields.RemoveAll(f => f is null);
		foreach (var field in preset.Fields)
		{
			field.Label ??= string.Empty;
		}
	}
}
