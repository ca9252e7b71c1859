using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace DeskInfo.Render;

/// <summary>
/// A custom logo is stored as base64 text in the config and decoded at the one place it is drawn.
/// Keeping it a <see cref="string"/> means presets copy, serialize and compare without any special
/// casing. Decoding is fallible, so it is contained here.
/// </summary>
public static class LogoImage
{
    /// <summary>Longest side of a picked file before it is encoded into the config.</summary>
    public const int MaxSide = 1024;

    /// <returns>The decoded image, or <c>null</c> when <paramref name="base64"/> is empty or unreadable.</returns>
    public static Bitmap? Decode(string base64)
    {
        if (string.IsNullOrEmpty(base64))
        {
            return null;
        }

        try
        {
            // Any decoding failure of the listed kinds returns null instead of propagating.
            using var stream = new MemoryStream(Convert.FromBase64String(base64));
            using Image image = Image.FromStream(stream);

            // Copy out of the stream, which the caller has no reason to keep alive.
            return new Bitmap(image);
        }
        catch (Exception ex) when (ex is FormatException or ArgumentException or OutOfMemoryException or ExternalException)
        {
            return null;
        }
    }

    /// <summary>
    /// Reads a file, caps it at <see cref="MaxSide"/> and returns it as base64 PNG. Scaling stops
    /// the config file growing without bound when someone picks a photo-size logo by mistake.
    /// </summary>
    public static string EncodeFile(string path)
    {
        using Image source = Image.FromFile(path);

        // Capped at 1.0 so small images are never enlarged; a 4000x3000 photo gets ratio 0.256 and
        // becomes 1024x768.
        double ratio = Math.Min(1.0, (double)MaxSide / Math.Max(source.Width, source.Height));
        // At least one pixel per side, so a very thin image cannot round down to a zero-width
        // bitmap.
        int width = Math.Max(1, (int)Math.Round(source.Width * ratio));
        int height = Math.Max(1, (int)Math.Round(source.Height * ratio));

        // 32bpp ARGB with a transparent clear keeps logo transparency in the saved PNG.
        using var bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb);
        using (var graphics = Graphics.FromImage(bitmap))
        {
            graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
            graphics.Clear(Color.Transparent);
            graphics.DrawImage(source, new Rectangle(0, 0, width, height));
        }

        using var output = new MemoryStream();
        // Always PNG regardless of the source format, so Decode only ever sees one encoding from
        // this path.
        bitmap.Save(output, ImageFormat.Png);
        return Convert.ToBase64String(output.ToArray());
    }
}
