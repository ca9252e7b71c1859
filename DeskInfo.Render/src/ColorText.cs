/*
 * Converts between Color values and hex text: seven characters parse as opaque RGB and nine as
 * ARGB, while any other length, a missing '#' or a non-hex digit returns the caller's fallback.
 */
using System.Globalization;

namespace DeskInfo.Render;

/// <summary>Decodes the <c>#RRGGBB</c>/<c>#AARRGGBB</c> strings the config uses.</summary>
public static class ColorText
{
    public static Color Parse(string value, Color fallback)
    {
        if ((value is not { Length: 7 or 9 } || value[0] != '#')
            || !uint.TryParse(value.AsSpan(1), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out uint argb))
        {
            return fallback;
        }

        // Six hex digits leave the top byte of argb zero, so alpha is forced to 255; "#FF8000"
        // gives A=255, R=255, G=128, B=0.
        return value.Length == 7
            ? Color.FromArgb(255, Color.FromArgb((int)argb))
            : Color.FromArgb((int)argb);
    }

    public static string Format(Color color) => color.A == 255
        ? $"#{color.R:X2}{color.G:X2}{color.B:X2}"
        : $"#{color.A:X2}{color.R:X2}{color.G:X2}{color.B:X2}";
}
