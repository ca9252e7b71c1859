namespace DeskInfo.Controls;

/// <summary>
/// The editor's one dark palette: window chrome, raised surfaces, selection and hover fills, lines,
/// the amber accent and three text tones.
/// </summary>
internal static class Theme
{
    public static readonly Color Chrome = Color.FromArgb(32, 32, 36);
    public static readonly Color ChromeRaised = Color.FromArgb(44, 44, 50);
    public static readonly Color Selected = Color.FromArgb(62, 62, 72);
    public static readonly Color Hover = Color.FromArgb(52, 52, 60);
    public static readonly Color Line = Color.FromArgb(70, 70, 80);
    public static readonly Color AmberLight = Color.FromArgb(255, 190, 90);
    public static readonly Color Text = Color.FromArgb(230, 230, 235);
    public static readonly Color Muted = Color.FromArgb(150, 150, 160);
    public static readonly Color Disabled = Color.FromArgb(100, 100, 110);

    /// <summary>Fills the marker beside a checked navigation entry in the accent colour.</summary>
    public static void PaintMarker(Graphics graphics, Rectangle bounds)
    {
        using var brush = new SolidBrush(AmberLight);
        graphics.FillRectangle(brush, bounds);
    }
}
