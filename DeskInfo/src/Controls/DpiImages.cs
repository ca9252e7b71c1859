using System.Drawing.Drawing2D;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace DeskInfo.Controls;

/// <summary>
/// Scales button and menu icons with the display. Each call site supplies its
/// natural logical-pixel size at the 125% reference and this helper renders
/// that size directly for the monitor's current DPI.
/// </summary>
internal static class DpiImages
{
    /// <summary>The reference DPI (125% scale).</summary>
    public const int ReferenceDpi = 120;

    /// <summary>Button and input icons.</summary>
    public const int ButtonIcon = 24;

    /// <summary>Menu icons.</summary>
    public const int MenuIcon = 20;

    /// <summary>Navigation icons.</summary>
    public const int NavIcon = 30;

    /// <summary>Largest raster treated as one call site's own size.</summary>
    private const int MaxOwnSize = 64;

    /// <summary>Posted to a window whose effective DPI has changed.</summary>
    private const int WmDpiChanged = 0x02E0;

    [DllImport("user32.dll", EntryPoint = "GetDpiForWindow")]
    private static extern uint GetDpiForWindow(IntPtr hwnd);

    /// <summary>
    /// All tables hold their keys weakly, so icons, controls and forms can still be collected while
    /// they are tracked here.
    /// </summary>
    private static readonly ConditionalWeakTable<object, Image> Originals = new();
    private static readonly ConditionalWeakTable<Image, Dictionary<int, Bitmap>> Cache = new();
    /// <summary>
    /// Made marks bitmaps produced by Scaled, so a rescaled image put back on a control is never
    /// taken for its own source.
    /// </summary>
    private static readonly ConditionalWeakTable<Image, object?> Made = new();
    private static readonly ConditionalWeakTable<ToolStrip, object?> Excluded = new();
    private static readonly ConditionalWeakTable<Form, DpiWatcher> Watchers = new();

    /// <summary>Returns the icon size in pixels for the given DPI, at least one.</summary>
    /// <param name="sizeAt125">The reference size at <see cref="ReferenceDpi"/> (logical pixels).</param>
    /// <param name="dpi">The monitor's current pixels per inch.</param>
    public static int Size(int sizeAt125, int dpi)
    {
        // Example: a 24-pixel icon at 144 DPI gives 24 * 144 / 120 = 28.8, rounded to 29; at 96
        // DPI it gives 19.2, rounded to 19.
        return Math.Max(1, (int)Math.Round(sizeAt125 * (double)dpi / ReferenceDpi));
    }

    /// <summary>
    /// Exempts a menu that owns its own icons from DPI icon scaling.
    /// </summary>
    public static void Exclude(ToolStrip strip)
    {
        Set(Excluded, strip, new object());
    }

    /// <summary>
    /// Applies DPI scaling now and whenever the window moves between monitors
    /// with different scale factors (WM_DPICHANGED). Idempotent per window.
    /// </summary>
    public static void Attach(Form form, Action? afterDpiChange = null, params ToolStrip[] menus)
    {
        // A second call for the same form returns at once, so a window never gets two watchers or
        // handlers.
        if (Watchers.TryGetValue(form, out _))
        {
            return;
        }

        // Without a handle there is nothing to subclass and nothing is applied; calling again once
        // the handle exists attaches then.
        if (!form.IsHandleCreated)
        {
            return;
        }

        Watchers.Add(form, new DpiWatcher(form, () =>
        {
            if (form.IsDisposed)
            {
                return;
            }

            Apply(form, menus);
            afterDpiChange?.Invoke();
        }));
        Apply(form, menus);
    }

    /// <summary>Applies the current DPI to a control tree and its menus.</summary>
    public static void Apply(Control root, params ToolStrip[] menus)
    {
        Apply(root, DpiOf(root), menus);
    }

    /// <summary>Applies an explicit DPI to a control tree and its menus.</summary>
    public static void Apply(Control root, int dpi, params ToolStrip[] menus)
    {
        Walk(root, dpi);
        foreach (var strip in menus)
        {
            Strip(strip, dpi);
        }
    }

    /// <summary>
    /// The monitor DPI of a control: GetDpiForWindow first, Graphics.DpiX as a
    /// fallback.
    /// </summary>
    public static int DpiOf(Control control)
    {
        if (control.IsHandleCreated)
        {
            try
            {
                var dpi = (int)GetDpiForWindow(control.Handle);
                if (dpi > 0)
                {
                    return dpi;
                }
            }
            catch (Exception ex) when (ex is EntryPointNotFoundException or DllNotFoundException)
            {
                // A legacy system without GetDpiForWindow uses the fallback.
            }
        }

        try
        {
            using var graphics = control.CreateGraphics();
            return (int)Math.Round(graphics.DpiX);
        }
        catch (Exception ex) when (ex is InvalidOperationException or ExternalException)
        {
            // With no handle or graphics, 96 DPI, the 100% scale, is assumed.
            return 96;
        }
    }

    /// <summary>Applies the same DPI scaling to one dynamically owned menu item.</summary>
    public static void ScaleItem(ToolStripItem item, int sizeAt125, int dpi)
    {
        var source = Source(item, item.Image);
        if (source != null)
        {
            item.Image = Scaled(source, Size(sizeAt125, dpi));
        }
    }

    private static void Walk(Control control, int dpi)
    {
        if (control is ButtonBase button)
        {
            var image = Source(button, button.Image);
            if (image != null)
            {
                var longer = Math.Max(image.Width, image.Height);
                // An image no larger than 64 pixels is taken as drawn at its intended 125% size; a
                // larger raster is fitted to the standard button size instead.
                button.Image = Scaled(image, Size(longer <= MaxOwnSize ? longer : ButtonIcon, dpi));
            }
        }
        else if (control is ToolStrip strip)
        {
            Strip(strip, dpi);
        }

        if (control.ContextMenuStrip is { } menu)
        {
            Strip(menu, dpi);
        }

        foreach (Control child in control.Controls)
        {
            Walk(child, dpi);
        }
    }

    private static void Strip(ToolStrip strip, int dpi)
    {
        if (Excluded.TryGetValue(strip, out _))
        {
            return;
        }

        var px = Size(MenuIcon, dpi);
        // ImageScalingSize is set to the same pixel size so the strip does not stretch the
        // prescaled image a second time.
        strip.ImageScalingSize = new Size(px, px);
        foreach (ToolStripItem item in strip.Items)
        {
            Item(item, px);
        }
    }

    private static void Item(ToolStripItem item, int px)
    {
        var image = Source(item, item.Image);
        if (image != null)
        {
            item.Image = Scaled(image, px);
        }

        if (item is ToolStripDropDownItem { HasDropDownItems: true } dropDown)
        {
            // Dropdowns have their own ImageScalingSize, which must match or submenu icons would
            // be scaled again.
            dropDown.DropDown.ImageScalingSize = new Size(px, px);
            foreach (ToolStripItem child in dropDown.DropDownItems)
            {
                Item(child, px);
            }
        }
    }

    private static Image? Source(object owner, Image? current)
    {
        // An image not made here is new from the owner and replaces the stored original; otherwise
        // the original is rescaled, so repeated DPI changes never resample a resampled image. An
        // image the owner has cleared stays cleared.
        if (current != null && !Made.TryGetValue(current, out _))
        {
            // Remember the owner's own image as the source for later rescaling.
            Set(Originals, owner, current);
            return current;
        }

        return current != null && Originals.TryGetValue(owner, out var original) ? original : null;
    }

    private static Image Scaled(Image source, int px)
    {
        // Already the size we want, so the icon's own raster is used:
        // not a clone, and not through GDI+'s resampler.
        if (source.Width == px && source.Height == px)
        {
            return source;
        }

        var sizes = Cache.GetValue(source, _ => new Dictionary<int, Bitmap>());
        if (sizes.TryGetValue(px, out var cached))
        {
            return cached;
        }

        // The longer side fills the square and the image is centred; a 40x20 source at 24 pixels
        // is drawn as 24x12 at offset (0,6).
        var factor = (double)px / Math.Max(source.Width, source.Height);
        var width = Math.Max(1, (int)Math.Round(source.Width * factor));
        var height = Math.Max(1, (int)Math.Round(source.Height * factor));
        var bitmap = new Bitmap(px, px, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        using (var graphics = Graphics.FromImage(bitmap))
        using (var attributes = new System.Drawing.Imaging.ImageAttributes())
        {
            graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
            graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
            graphics.CompositingQuality = CompositingQuality.HighQuality;
            graphics.SmoothingMode = SmoothingMode.HighQuality;
            // Flipped tiling stops the bicubic filter from blending in transparent pixels from
            // outside the source along the edges.
            attributes.SetWrapMode(WrapMode.TileFlipXY);
            graphics.DrawImage(source,
                new Rectangle((px - width) / 2, (px - height) / 2, width, height),
                0, 0, source.Width, source.Height, GraphicsUnit.Pixel, attributes);
        }

        Set(Made, bitmap, new object());
        // Cached bitmaps live as long as their source and are shared across controls, so callers
        // must not dispose them.
        sizes[px] = bitmap;
        return bitmap;
    }

    private static void Set<TKey, TValue>(ConditionalWeakTable<TKey, TValue> table, TKey key, TValue value)
        where TKey : class
        where TValue : class
    {
        // Remove then Add replaces the entry, because Add throws when the key is already present.
        table.Remove(key);
        table.Add(key, value);
    }

    /// <summary>Bridges WM_DPICHANGED into the owning form's thread.</summary>
    private sealed class DpiWatcher : NativeWindow
    {
        private readonly Form _form;
        private readonly Action _changed;

        public DpiWatcher(Form form, Action changed)
        {
            _form = form;
            _changed = changed;
            AssignHandle(form.Handle);
            // Releasing on handle destruction drops the subclass and the table entry, so a
            // recreated handle can be attached again.
            form.HandleDestroyed += (_, _) =>
            {
                ReleaseHandle();
                Watchers.Remove(_form);
            };
        }

        protected override void WndProc(ref Message m)
        {
            base.WndProc(ref m);
            if (m.Msg == WmDpiChanged && _form.IsHandleCreated && !_form.IsDisposed)
            {
                // BeginInvoke lets the window finish its own resize for the new DPI before icons
                // are rebuilt to match.
                _form.BeginInvoke(_changed);
            }
        }
    }
}
