/*
 * Paints a preview of a preset's overlay on top of the primary screen's wallpaper and working
 * area. OnPaint loads the wallpaper once, then either fits the whole screen into the panel
 * (PaintScreen) or shows a panel-sized window of the screen at real size, centred on the overlay
 * (PaintActual). Both modes build the overlay bitmap with OverlayRenderer.Render and position it
 * with OverlayRenderer.Place. SetContent supplies the preset, rows and logo and triggers a
 * repaint. The control disposes the wallpaper bitmap but not the logo.
 */
using System.ComponentModel;
using DeskInfo.Contracts.Presets;
using DeskInfo.Render;
using Microsoft.Win32;

namespace DeskInfo.Controls;

[ToolboxItem(true)]
[Description("Live preview of a DeskInfo preset on the wallpaper.")]
public class PreviewPanel : Control
{
    private Preset? _preset;
    private Image? _logo;
    private Image? _wallpaper;
    private bool _actualSize;
    private bool _wallpaperLoaded;
    private IReadOnlyList<FieldRow> _rows = Array.Empty<FieldRow>();
    /// <summary>
    /// Fills the desktop behind or instead of the wallpaper until a Background colour is read from
    /// the registry.
    /// </summary>
    private Color _desktopColor = Color.FromArgb(24, 22, 20);

    public PreviewPanel()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint |
                 ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint, true);
        SetStyle(ControlStyles.Selectable, false);
        TabStop = false;
        BackColor = SystemColors.ControlDark;
    }

    protected override Size DefaultSize => new(400, 300);

    /// <summary>
    /// The DefaultValue matches the constructor's TabStop = false, so the designer treats false as
    /// the default.
    /// </summary>
    [DefaultValue(false)]
    public new bool TabStop { get => base.TabStop; set => base.TabStop = value; }

    [Category("Behavior"), DefaultValue(false)]
    [Description("Overlay at real size instead of the whole screen.")]
    public bool ActualSize
    {
        get => _actualSize;
        set { _actualSize = value; Invalidate(); }
    }

    /// <summary>
    /// The arguments are stored as given; a null preset paints only the desktop.
    /// </summary>
    public void SetContent(
        Preset? preset,
        IReadOnlyList<FieldRow> rows,
        Image? logo)
    {
        _preset = preset;
        _rows = rows;
        _logo = logo;
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var graphics = e.Graphics;
        graphics.Clear(BackColor);
        var screen = Screen.PrimaryScreen;
        // With no primary screen, or in the designer, only placeholder text is drawn.
        if (screen is null || DesignMode)
        {
            TextRenderer.DrawText(graphics, "Preview", Font, ClientRectangle, ForeColor);
            return;
        }
        // Loading happens on the first real paint only, even if it fails.
        if (!_wallpaperLoaded) LoadWallpaper();
        var bounds = screen.Bounds;
        var dpiScale = DisplayInfo.PrimaryScale();
        graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBilinear;
        if (_actualSize) PaintActual(graphics, screen, bounds, dpiScale);
        else PaintScreen(graphics, screen, bounds, dpiScale);
    }

    private void PaintScreen(Graphics g, Screen screen, Rectangle bounds, float dpiScale)
    {
        const int margin = 12;
        // Example: a 424x324 panel leaves 400x300; a 1920x1080 screen gives scale min(0.2083,
        // 0.2778) = 0.2083, a 400x225 desktop, centred at (12, 49).
        var available = new Size(Math.Max(1, Width - 2 * margin), Math.Max(1, Height - 2 * margin));
        var scale = Math.Min(available.Width / (float)bounds.Width, available.Height / (float)bounds.Height);
        var desktopSize = new Size((int)(bounds.Width * scale), (int)(bounds.Height * scale));
        var desktop = new Rectangle((Width - desktopSize.Width) / 2, (Height - desktopSize.Height) / 2, desktopSize.Width, desktopSize.Height);
        DrawDesktop(g, desktop);
        using (var border = new Pen(Color.FromArgb(40, 40, 40), 3))
            g.DrawRectangle(border, desktop.X - 2, desktop.Y - 2, desktop.Width + 3, desktop.Height + 3);
        var work = screen.WorkingArea;
        // Working-area offsets are taken relative to the screen origin, so they also hold for
        // screens not at (0,0).
        var workRect = new Rectangle(desktop.X + (int)((work.X - bounds.X) * scale),
                                     desktop.Y + (int)((work.Y - bounds.Y) * scale),
                                     (int)(work.Width * scale), (int)(work.Height * scale));
        using (var shade = new SolidBrush(Color.FromArgb(200, 20, 20, 24)))
        {
            // The region is the desktop minus the working area, so only space such as the taskbar
            // is darkened.
            var region = new Region(desktop);
            region.Exclude(workRect);
            g.FillRegion(shade, region);
            region.Dispose();
        }
        if (_preset is null) return;
        // The overlay is rendered at the preview scale times the DPI scale, so it shrinks in
        // proportion to the desktop.
        var previewScale = scale * dpiScale;
        using var overlay = OverlayRenderer.Render(_preset, _rows, previewScale, _logo);
        var position = OverlayRenderer.Place(overlay.Size, workRect, _preset.Layout, previewScale);
        var state = g.Save();
        // Clipping stops an overlay placed past the working area from spilling outside the
        // miniature desktop.
        g.SetClip(desktop);
        g.DrawImageUnscaled(overlay, position);
        g.Restore(state);
    }

    private void PaintActual(Graphics g, Screen screen, Rectangle bounds, float dpiScale)
    {
        if (_preset is null) { DrawDesktop(g, ClientRectangle); return; }
        using var overlay = OverlayRenderer.Render(_preset, _rows, dpiScale, _logo);
        var work = screen.WorkingArea;
        var position = OverlayRenderer.Place(overlay.Size, work, _preset.Layout, dpiScale);
        // The view's screen-space origin centres on the overlay but is clamped inside the screen;
        // the Max keeps the upper bound at least the lower when the panel is wider. Example:
        // overlay at x 1700, width 200, panel 400, screen 0–1920 gives 1600, clamped to 1520.
        var panelX = Math.Clamp(position.X + overlay.Width / 2 - Width / 2, bounds.Left, Math.Max(bounds.Left, bounds.Right - Width));
        var panelY = Math.Clamp(position.Y + overlay.Height / 2 - Height / 2, bounds.Top, Math.Max(bounds.Top, bounds.Bottom - Height));
        // The full screen is drawn shifted by the view origin, so only its visible part lands in
        // the panel.
        DrawDesktop(g, new Rectangle(bounds.Left - panelX, bounds.Top - panelY, bounds.Width, bounds.Height));
        g.DrawImageUnscaled(overlay, position.X - panelX, position.Y - panelY);
    }

    private void DrawDesktop(Graphics g, Rectangle target)
    {
        using (var brush = new SolidBrush(_desktopColor)) g.FillRectangle(brush, target);
        if (_wallpaper is null) return;
        // Taking the larger ratio covers the target and crops the overflow. Example: a 1000x1000
        // image into 400x225 scales by 0.4 to 400x400, drawn 87.5 above the top.
        var scale = Math.Max((float)target.Width / _wallpaper.Width, (float)target.Height / _wallpaper.Height);
        var width = _wallpaper.Width * scale;
        var height = _wallpaper.Height * scale;
        var state = g.Save();
        g.SetClip(target);
        g.DrawImage(_wallpaper, target.X + (target.Width - width) / 2, target.Y + (target.Height - height) / 2, width, height);
        g.Restore(state);
    }

    private void LoadWallpaper()
    {
        _wallpaperLoaded = true;
        try
        {
            using var desktop = Registry.CurrentUser.OpenSubKey(@"Control Panel\Desktop");
            var path = desktop?.GetValue("WallPaper") as string;
            // Falls back to the cached wallpaper copy under the roaming application data folder.
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                var transcoded = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    @"Microsoft\Windows\Themes\TranscodedWallpaper");
                path = File.Exists(transcoded) ? transcoded : null;
            }
            if (path is not null)
            {
                // Copying into a new Bitmap makes the result independent of the in-memory stream.
                using var source = Image.FromStream(new MemoryStream(File.ReadAllBytes(path)));
                _wallpaper = new Bitmap(source);
            }
            using var colors = Registry.CurrentUser.OpenSubKey(@"Control Panel\Colors");
            if (colors?.GetValue("Background") is string value)
            {
                // Only a three-part "R G B" byte triple is accepted; anything else keeps the
                // default colour.
                var parts = value.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 3 && byte.TryParse(parts[0], out var r) &&
                    byte.TryParse(parts[1], out var g) && byte.TryParse(parts[2], out var b))
                    _desktopColor = Color.FromArgb(r, g, b);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or OutOfMemoryException or System.Security.SecurityException)
        {
            // A colour parsed before the failure is kept; only the wallpaper is dropped.
            _wallpaper = null;
        }
    }

    protected override void Dispose(bool disposing)
    {
        // The logo is not disposed here.
        if (disposing) _wallpaper?.Dispose();
        base.Dispose(disposing);
    }
}
