using System.Text.RegularExpressions;

namespace DeskInfo.Contracts.Presets;

/// <summary>Checks a preset, an empty list is "ok". Messages are in English.</summary>
public static partial class PresetValidator
{
	public const int MaxFields = 40;
	public const int MaxNameLength = 60;
	public const int MaxTextLength = 200;
	/// <summary>Decoded size of the PNG.</summary>
	public const int MaxLogoBytes = 1048576;

	/// <summary>Lower case letters, digits and '-'.</summary>
#if NET7_0_OR_GREATER
	[GeneratedRegex(@"^[a-z0-9][a-z0-9-]{0,62}$")]
	private static partial Regex IdPattern();
#else
	private static readonly Regex IdRegex = new(@"^[a-z0-9][a-z0-9-]{0,62}$");
	private static Regex IdPattern() => IdRegex;
#endif

	/// <summary>
	/// Id must start with a letter or digit and be at most 63 characters.
	/// </summary>
	public static bool IsValidId(string id) => IdPattern().IsMatch(id);

	public static List<string> Validate(Preset preset)
	{
		var errors = new List<string>();

		if (preset.Format > Preset.CurrentFormat)
		{
			errors.Add($"The preset was made with a newer DeskInfo (format {preset.Format}).");
		}
		// An empty id is allowed and skips the pattern.
		if (preset.Id.Length > 0 && !IsValidId(preset.Id))
		{
			errors.Add("The id may only contain lower case letters, digits and '-'.");
		}
		if (string.IsNullOrWhiteSpace(preset.Name))
		{
			errors.Add("The name is empty.");
		}
		else if (preset.Name.Length > MaxNameLength)
		{
			errors.Add($"The name is longer than {MaxNameLength} characters.");
		}
		if (string.IsNullOrWhiteSpace(preset.Font.Family))
		{
			errors.Add("The font is empty.");
		}
		// A NaN size fails both comparisons and passes this check.
		if (preset.Font.Size is < 6 or > 72)
		{
			errors.Add("The font size must be between 6 and 72 points.");
		}
		CheckColor(errors, "Text colour", preset.Colors.Text);
		CheckColor(errors, "Label colour", preset.Colors.Label);
		CheckColor(errors, "Warning colour", preset.Colors.Warning);
		CheckColor(errors, "Critical colour", preset.Colors.Critical);
		CheckColor(errors, "Shadow colour", preset.Colors.Shadow);
		CheckColor(errors, "Background colour", preset.Background.Color);
		CheckRange(errors, "Offset X", preset.Layout.OffsetX, 0, 4000);
		CheckRange(errors, "Offset Y", preset.Layout.OffsetY, 0, 4000);
		// Reuses the text limit of 200 as the pixel maximum.
		CheckRange(errors, "Label gap", preset.Layout.LabelGap, 0, MaxTextLength);
		CheckRange(errors, "Line spacing", preset.Layout.LineSpacing, 0, 100);
		CheckRange(errors, "Background opacity", preset.Background.Opacity, 0, 100);
		CheckRange(errors, "Background padding", preset.Background.Padding, 0, MaxTextLength);
		CheckRange(errors, "Logo width", preset.Logo.MaxWidth, 8, 2000);
		CheckRange(errors, "Logo height", preset.Logo.MaxHeight, 8, 2000);
		CheckRange(errors, "Logo gap", preset.Logo.Gap, 0, MaxTextLength);
		// Any int can be read into the enum from a number, so undefined values are caught here.
		if (!Enum.IsDefined(preset.Layout.Anchor))
		{
			errors.Add("The position is unknown.");
		}
		if (!Enum.IsDefined(preset.Logo.Placement))
		{
			errors.Add("The logo placement is unknown.");
		}

		if (preset.Logo.ImagePng is { Length: > 0 } image)
		{
			// Base64 length limit for 1 MB decoded: (1048576 + 2) / 3 * 4 = 1398104 characters.
			// The size check runs first so a huge string is never decoded.
			if (image.Length > (MaxLogoBytes + 2) / 3 * 4)
			{
				errors.Add("The logo is larger than 1 MB.");
			}
			else if (!IsBase64(image))
			{
				errors.Add("The logo is not valid base 64.");
			}
		}

		// Every field is still checked after this, so one message per excess is not added.
		if (preset.Fields.Count > MaxFields)
		{
			errors.Add($"More than {MaxFields} fields.");
		}
		foreach (var field in preset.Fields)
		{
			if (!Enum.IsDefined(field.Kind))
			{
				errors.Add("A field has an unknown type.");
			}
			if (field.Label.Length > MaxTextLength)
			{
				errors.Add($"The label of {field.Kind} is too long.");
			}
			if (field.Text is { Length: > MaxTextLength })
			{
				errors.Add($"The text of {field.Kind} is too long.");
			}
			// Null thresholds pass; the pattern tests only set values.
			if (field.Warning is < 0 or > 100 || field.Critical is < 0 or > 100)
			{
				errors.Add($"The thresholds of {field.Kind} must be between 0 and 100.");
			}
			if (field.Size is < 6 or > 72)
			{
				errors.Add($"The font size of {field.Kind} must be between 6 and 72 points.");
			}
			if (field.LabelColor is not null)
			{
				CheckColor(errors, $"Label colour of {field.Kind}", field.LabelColor);
			}
			if (field.ValueColor is not null)
			{
				CheckColor(errors, $"Value colour of {field.Kind}", field.ValueColor);
			}
		}

		return errors;
	}

	/// <summary>'#' followed by 6 or 8 hex digits.</summary>
	public static bool IsColor(string? value) =>
		value is { Length: 7 or 9 } && value[0] == '#' && uint.TryParse(value.AsSpan(1), System.Globalization.NumberStyles.AllowHexSpecifier, System.Globalization.CultureInfo.InvariantCulture, out _);

	private static void CheckColor(List<string> errors, string what, string value)
	{
		if (!IsColor(value))
		{
			errors.Add($"{what} is not a colour (#RRGGBB).");
		}
	}

	private static void CheckRange(List<string> errors, string what, int value, int min, int max)
	{
		if (value < min || value > max)
		{
			errors.Add($"{what} must be between {min} and {max}.");
		}
	}

	/// <summary>Decodes into a scratch buffer that is large enough for any valid input.</summary>
	private static bool IsBase64(string value) =>
		Convert.TryFromBase64String(value, new byte[value.Length], out _);
}
