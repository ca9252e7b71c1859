/*
 * Renders a list of field rows into a transparent premultiplied ARGB bitmap just big enough for
 * the measured text, an optional logo and padding, and works out where such a bitmap sits on
 * screen. Render runs two passes. First it measures every row on a throwaway graphics context to
 * find the label column width, the widest value and one line height per row. Then it lays out the
 * logo and text, allocates the bitmap, fills the optional backdrop and draws the logo before
 * DrawRows paints the text. One FontSet serves both passes, so measuring and drawing use the same
 * fonts, and it disposes them when Render returns. Place uses HorizontalSide and VerticalSide to
 * turn an anchor and scaled offsets into a top-left point.
 */
using System.Collections.Generic;
using DeskInfo.Contracts.Presets;

namespace DeskInfo.Render;

/// <summary>
/// The stylable overlay, drawn with GDI+ into a transparent ARGB bitmap: rows
/// of ``Label:`` text followed by a left-aligned value, on a
/// colour/opacity-controlled box, with an optional logo.
/// </summary>
public static class OverlayRenderer
{
    /// <returns>A fresh 32-bit premultiplied ARGB bitmap the caller owns.</returns>
    public static Bitmap Render(Preset preset, IReadOnlyList<FieldRow> rows, float scale, Image? logo)
    {
        // Keeps font pixel sizes and bitmap dimensions bounded; a scale of 12 becomes 8, and 0
        // becomes 0.1.
        scale = Math.Clamp(scale, 0.10f, 8.00f);
        using var fonts = new FontSet(preset.Font, scale);
        // The flag changes below go onto this private copy, which is disposed when Render returns.
        using var format = (StringFormat)StringFormat.GenericTypographic.Clone();
        // NoWrap keeps each value on one row, and MeasureTrailingSpaces makes trailing spaces
        // count toward the measured widths.
        format.FormatFlags |= StringFormatFlags.NoWrap | StringFormatFlags.MeasureTrailingSpaces;

        // Measure the block with a scratch graphics context.
        float labelWidth = 0f;          // width of the widest label column
        float valueWidth = 0f;          // width of the widest value line
        float blockHeight = 0f;         // total height, including the inter-row gap
        var lineCount = 0;
        // Holds one height per row, which DrawRows then uses for every line of that row.
        var heights = new float[rows.Count];

        // A 1x1 bitmap is enough to get a Graphics for measuring before the real size is known.
        using (var scratch = new Bitmap(1, 1))
        using (var measure = Graphics.FromImage(scratch))
        {
            // Matches the drawing hint so measured widths agree with what is painted.
            measure.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            for (var i = 0; i < rows.Count; i++)
            {
                var row = rows[i];
                var (labelFont, valueFont) = fonts.For(row.Size);
                // Empty labels are not measured, so if no row has a label the label column and its
                // gap both stay 0.
                if (row.Label.Length > 0)
                    labelWidth = Math.Max(labelWidth, measure.MeasureString(row.Label, labelFont, PointF.Empty, format).Width);
                foreach (var line in row.Lines)
                    valueWidth = Math.Max(valueWidth, measure.MeasureString(line.Text, valueFont, PointF.Empty, format).Width);
                // Uses the taller of the two fonts plus scaled spacing; with 16 px and 18 px
                // fonts, LineSpacing 2 and scale 1.5 this gives 18 + 3 = 21.
                heights[i] = Math.Max(labelFont.GetHeight(), valueFont.GetHeight()) + preset.Layout.LineSpacing * scale;
                // Each line of a row gets the same height, so a three-line row with height 21 adds
                // 63.
                blockHeight += heights[i] * row.Lines.Count;
                lineCount += row.Lines.Count;
            }
        }

        var labelGap = labelWidth > 0 ? preset.Layout.LabelGap * scale : 0f;  // the gap between label and value
        // All values start at one shared x, just past the widest label and the gap.
        var block = new SizeF(labelWidth + labelGap + valueWidth, blockHeight);

        var logoSize = Size.Empty;
        var hasLogo = logo is not null && preset.Logo.Placement != LogoPlacement.None;
        if (hasLogo) logoSize = FitLogo(logo!.Size, preset.Logo.MaxWidth * scale, preset.Logo.MaxHeight * scale, scale);

        // The logo gap is only needed when there is both a logo and at least one text line.
        var gap = hasLogo && lineCount > 0 ? preset.Logo.Gap * scale : 0f;
        var hasBox = preset.Background.Opacity > 0;
        // Without a box the padding is still max(2, 2 × scale), which is never smaller than the
        // shadow offset DrawRows uses, so the shadow fits inside the bitmap.
        var padding = hasBox ? preset.Background.Padding * scale : Math.Max(2f, 2f * scale);

        // Where the logo and the text sit inside the block.
        var placement = hasLogo ? preset.Logo.Placement : LogoPlacement.None;
        SizeF total;
        PointF logoPos;
        PointF textPos;
        switch (placement)
        {
            case LogoPlacement.Left:
                // Logo and text sit side by side and are top-aligned, and the height is the taller
                // of the two.
                total = new SizeF(logoSize.Width + gap + block.Width, Math.Max(logoSize.Height, block.Height));
                logoPos = new PointF(0, 0);
                textPos = new PointF(logoSize.Width + gap, 0);
                break;
            case LogoPlacement.Right:
                total = new SizeF(block.Width + gap + logoSize.Width, Math.Max(logoSize.Height, block.Height));
                textPos = new PointF(0, 0);
                logoPos = new PointF(block.Width + gap, 0);
                break;
            case LogoPlacement.Top:
                total = new SizeF(Math.Max(logoSize.Width, block.Width), logoSize.Height + gap + block.Height);
                // Aligns the logo with the anchor's horizontal side; with a total width of 300, a
                // 100 px logo and a centred anchor, x = 100. The text stays at x 0.
                var x = HorizontalSide(preset.Layout.Anchor) switch { 0 => 0f, 1 => (total.Width - logoSize.Width) / 2f, _ => total.Width - logoSize.Width };
                logoPos = new PointF(x, 0);
                textPos = new PointF(0, logoSize.Height + gap);
                break;
            default:
                // Text is laid out alone at the origin.
                total = block;
                logoPos = PointF.Empty;
                textPos = PointF.Empty;
                break;
        }

        // Rounds up and keeps at least 1 px, because Bitmap needs positive dimensions; a width of
        // 120.3 with padding 4 gives 129.
        var width = Math.Max(1, (int)Math.Ceiling(total.Width + 2 * padding));
        var height = Math.Max(1, (int)Math.Ceiling(total.Height + 2 * padding));

        var bitmap = new Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
        using var g = Graphics.FromImage(bitmap);
        // Clears to transparent so everything outside the box and glyphs shows through.
        g.Clear(Color.Transparent);
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
        g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;

        if (hasBox)
        {
            var bg = ColorText.Parse(preset.Background.Color, Color.Black);
            // Turns the opacity percentage into alpha with integer maths; 50 gives 12750 / 100 =
            // 127, and anything above 100 clamps to 255.
            var alpha = Math.Clamp(preset.Background.Opacity * 255 / 100, 0, 255);
            using var backdrop = new SolidBrush(Color.FromArgb(alpha, bg));
            // The box covers the whole bitmap, padding included.
            g.FillRectangle(backdrop, 0, 0, width, height);
        }

        // FitLogo returns an empty size for a zero-sized image, so nothing is drawn then.
        if (hasLogo && logoSize.Width > 0)
            g.DrawImage(logo!, new RectangleF(padding + logoPos.X, padding + logoPos.Y, logoSize.Width, logoSize.Height));

        DrawRows(g, preset, rows, fonts, format, padding + textPos.X, padding + textPos.Y, labelWidth + labelGap, heights, scale);

        return bitmap;
    }

    /// <summary>
    /// Paints rows from top to bottom. The label is drawn only beside a row's first line, and every
    /// value starts valueX to the right of x.
    /// </summary>
    private static void DrawRows(Graphics g, Preset preset, IReadOnlyList<FieldRow> rows, FontSet fonts, StringFormat format,
        float x, float y, float valueX, float[] lineHeights, float scale)
    {
        var colors = preset.Colors;
        var label = ColorText.Parse(colors.Label, Color.White);
        var text = ColorText.Parse(colors.Text, Color.White);
        var warning = ColorText.Parse(colors.Warning, Color.Orange);
        var critical = ColorText.Parse(colors.Critical, Color.Red);
        var shadowColor = ColorText.Parse(colors.Shadow, Color.Black);
        // Caps the shadow alpha at 170, so even a fully opaque shadow colour is drawn translucent.
        var shadowAlpha = Math.Min(shadowColor.A, (byte)170);
        // The offset is at least 1 px and grows with the rounded scale; 0 turns off the shadow
        // pass in Text.
        var shadowOffset = colors.ShadowEnabled ? Math.Max(1f, MathF.Round(scale)) : 0f;

        using var warn = new SolidBrush(warning);
        using var crit = new SolidBrush(critical);
        using var shadow = new SolidBrush(Color.FromArgb(shadowAlpha, shadowColor));

        var top = y;
        for (var i = 0; i < rows.Count; i++)
        {
            var row = rows[i];
            var (labelFont, valueFont) = fonts.For(row.Size);
            // The preset's colours are passed to Parse as the fallbacks for the row's own label
            // and value colours.
            using var labelBrush = new SolidBrush(ColorText.Parse(row.LabelColor, label));
            using var valueBrush = new SolidBrush(ColorText.Parse(row.ValueColor, text));

            for (var j = 0; j < row.Lines.Count; j++)
            {
                if (j == 0 && row.Label.Length > 0)
                    Text(g, row.Label, labelFont, labelBrush, shadow, shadowOffset, x, top, format);

                var line = row.Lines[j];
                // Warning and Critical levels replace the row's value colour.
                var brush = line.Level switch { ValueLevel.Warning => warn, ValueLevel.Critical => crit, _ => valueBrush };
                Text(g, line.Text, valueFont, brush, shadow, shadowOffset, x + valueX, top, format);
                // Steps down by this row's height once per line, matching the sum from the
                // measuring pass.
                top += lineHeights[i];
            }
        }
    }

    private static void Text(Graphics g, string text, Font font, Brush brush, Brush shadow, float shadowOffset,
        float x, float y, StringFormat format)
    {
        // The shadow is drawn first so the text paints over it.
        if (shadowOffset > 0)
            g.DrawString(text, font, shadow, x + shadowOffset, y + shadowOffset, format);
        g.DrawString(text, font, brush, x, y, format);
    }

    private static Font CreateFont(string family, float px, bool bold)
    {
        var style = bold ? FontStyle.Bold : FontStyle.Regular;
        try
        {
            // GraphicsUnit.Pixel makes px device pixels, whatever DPI the graphics context has.
            return new Font(family, px, style, GraphicsUnit.Pixel);
        }
        catch (ArgumentException)
        {
            // A preset naming a font that isn't installed still renders.
            return new Font(FontFamily.GenericSansSerif, px, style, GraphicsUnit.Pixel);
        }
    }

    /// <summary>
    /// The ratio is the smallest of the width fit, the height fit and the scale, so the logo never
    /// grows past scale times its natural size. A 400x200 image with a 100x100 maximum at scale 1
    /// gets ratio 0.25 and becomes 100x50.
    /// </summary>
    private static Size FitLogo(Size image, float maxW, float maxH, float scale)
    {
        if (image.Width <= 0 || image.Height <= 0) return Size.Empty;
        var ratio = Math.Min(Math.Min(maxW / image.Width, maxH / image.Height), scale);
        return new Size(Math.Max(1, (int)Math.Round(image.Width * ratio)), Math.Max(1, (int)Math.Round(image.Height * ratio)));
    }

    /// <summary>0 = left, 1 = centre, 2 = right.</summary>
    public static int HorizontalSide(ScreenAnchor anchor) => anchor switch
    {
        ScreenAnchor.TopLeft or ScreenAnchor.MiddleLeft or ScreenAnchor.BottomLeft => 0,
        ScreenAnchor.TopMiddle or ScreenAnchor.Center or ScreenAnchor.BottomMiddle => 1,
        _ => 2,
    };

    /// <summary>0 = top, 1 = middle, 2 = bottom.</summary>
    public static int VerticalSide(ScreenAnchor anchor) => anchor switch
    {
        ScreenAnchor.TopLeft or ScreenAnchor.TopMiddle or ScreenAnchor.TopRight => 0,
        ScreenAnchor.MiddleLeft or ScreenAnchor.Center or ScreenAnchor.MiddleRight => 1,
        _ => 2,
    };

    /// <summary>Where the block's top-left corner goes inside ``area`` for a preset's anchor and offset.</summary>
    public static Point Place(Size block, Rectangle area, PresetLayout layout, float scale)
    {
        // On the right and bottom sides the offsets measure inward from the far edge, and centred
        // axes ignore them.
        var offX = (int)Math.Round(layout.OffsetX * scale);
        var offY = (int)Math.Round(layout.OffsetY * scale);
        var x = HorizontalSide(layout.Anchor) switch
        {
            0 => area.Left + offX,
            1 => area.Left + (area.Width - block.Width) / 2,
            _ => area.Right - offX - block.Width,
        };
        var y = VerticalSide(layout.Anchor) switch
        {
            0 => area.Top + offY,
            1 => area.Top + (area.Height - block.Height) / 2,
            _ => area.Bottom - offY - block.Height,
        };
        return new Point(x, y);
    }

    /// <summary>
    /// Caches a label/value font pair for each point size used, so rows of the same size share
    /// fonts.
    /// </summary>
    private sealed class FontSet : IDisposable
    {
        private readonly Dictionary<float, (Font Label, Font Value)> _fonts = new();
        private readonly PresetFont _font;
        private readonly float _scale;

        public FontSet(PresetFont font, float scale)
        {
            _font = font;
            _scale = scale;
        }

        /// Rows may carry their own point size; everything else shares the preset's.
        public (Font Label, Font Value) For(float? size)
        {
            // A row with no size of its own uses the preset size, so it shares that cache entry.
            var pt = size ?? _font.Size;
            if (_fonts.TryGetValue(pt, out var pair)) return pair;
            // Point size → device pixels (96 dpi), scaled for the display.
            var px = Math.Max(4f, pt * 96f / 72f * _scale);
            pair = (CreateFont(_font.Family, px, _font.LabelBold), CreateFont(_font.Family, px, _font.ValueBold));
            _fonts[pt] = pair;
            return pair;
        }

        public void Dispose()
        {
            // Disposes every cached font, which is why the set has to outlive both Render passes.
            foreach (var (label, value) in _fonts.Values) { label.Dispose(); value.Dispose(); }
        }
    }
}

/// <summary>How urgent a value line is; the caller maps configured thresholds onto it.</summary>
public enum ValueLevel { Normal, Warning, Critical }
