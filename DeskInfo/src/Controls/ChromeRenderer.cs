/*
 * Draws tool strips, menus and status bars flat, in colours taken from Theme, by overriding the
 * professional renderer's per-element hooks. Parts it still hands to the base renderer read their
 * colours from the nested ChromeColors table. Each hook first sorts the strip into a kind:
 * drop-down, menu strip, status strip, navigation strip (vertical stack with overflow) or button
 * bar (any other strip). It then picks a fill, border or text colour from the item's Checked,
 * Pressed, Selected and Enabled state. A button whose Tag holds a Color is drawn as a coloured
 * chip.
 */
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace DeskInfo.Controls;

/// <summary>
/// A flat renderer that draws tool strips, menus and status bars in the
/// theme's chrome colours.
/// </summary>
internal sealed class ChromeRenderer : ToolStripProfessionalRenderer
{
    /// <summary>
    /// The base renderer gets ChromeColors, so anything it still draws, such as drop-down
    /// backgrounds and image margins, uses theme colours. Turning off RoundedEdges keeps the
    /// corners square.
    /// </summary>
    public ChromeRenderer() : base(new ChromeColors())
    {
        RoundedEdges = false;
    }

    protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e)
    {
        // Drop-downs are left to the base renderer so their background and image margin come from
        // ChromeColors. Every other strip gets a single flat fill of its BackColor, with no
        // gradient.
        if (e.ToolStrip is ToolStripDropDown)
        {
            base.OnRenderToolStripBackground(e);
            return;
        }

        using var brush = new SolidBrush(e.BackColor);
        e.Graphics.FillRectangle(brush, e.AffectedBounds);
    }

    protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e)
    {
        // Only drop-downs get a border. Menu, status and button strips are left borderless.
        if (e.ToolStrip is not ToolStripDropDown)
        {
            return;
        }

        using var pen = new Pen(Theme.Line);
        var bounds = e.AffectedBounds;
        // Width and height are reduced by one because DrawRectangle with a one-pixel pen covers
        // Width+1 by Height+1 pixels.
        e.Graphics.DrawRectangle(pen, bounds.X, bounds.Y, bounds.Width - 1, bounds.Height - 1);
    }

    protected override void OnRenderButtonBackground(ToolStripItemRenderEventArgs e)
    {
        // Only ToolStripButton items are painted here. Any other item returns with no background.
        if (e.Item is not ToolStripButton button)
        {
            return;
        }

        var bounds = new Rectangle(Point.Empty, e.Item.Size);
        var navigationButton = IsNavigation(e.ToolStrip);
        // A Color in Tag makes an enabled button a chip: darkened by 0.1 when pressed, lightened
        // by 0.25 when hovered, otherwise the colour itself. A disabled chip falls through to the
        // normal styling below.
        if (button.Tag is Color chipColor && button.Enabled)
        {
            Fill(e.Graphics, bounds, button.Pressed ? ControlPaint.Dark(chipColor, 0.1f)
                : button.Selected ? ControlPaint.Light(chipColor, 0.25f)
                : chipColor);
            return;
        }

        // On a button bar every state gets a filled box and a one-pixel outline. Disabled uses
        // ChromeRaised, pressed or hovered uses Selected, and idle uses Hover. The amber outline
        // appears only when the button is hovered and enabled.
        if (IsButtonBar(e.ToolStrip))
        {
            var background = !button.Enabled ? Theme.ChromeRaised
                : button.Pressed ? Theme.Selected
                : button.Selected ? Theme.Selected
                : Theme.Hover;
            Fill(e.Graphics, bounds, background);

            using var border = new Pen(button.Selected && button.Enabled
                ? Theme.AmberLight
                : Theme.Line);
            e.Graphics.DrawRectangle(border, 0, 0, bounds.Width - 1, bounds.Height - 1);
            return;
        }

        // Checked wins over hover and press. In a navigation strip it also gets a marker 4 pixels
        // wide at the left edge, inset one pixel at top and bottom.
        if (button.Checked)
        {
            Fill(e.Graphics, bounds, Theme.Selected);
            if (navigationButton)
            {
                Theme.PaintMarker(e.Graphics, new Rectangle(0, bounds.Y + 1, 4, bounds.Height - 2));
            }
            return;
        }

        // Otherwise only an enabled button that is hovered or pressed is filled. Every other
        // button stays unpainted, so the strip background shows through.
        if (button.Selected || button.Pressed)
        {
            if (button.Enabled)
            {
                Fill(e.Graphics, bounds, button.Pressed ? Theme.Selected : Theme.Hover);
            }
        }
    }

    protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e)
    {
        var bounds = new Rectangle(Point.Empty, e.Item.Size);
        // In a drop-down, only a selected, enabled item is highlighted, inset 2 pixels on each
        // side. Unselected items rely on the drop-down background.
        if (e.ToolStrip is ToolStripDropDown)
        {
            if (e.Item.Selected && e.Item.Enabled)
            {
                Fill(e.Graphics, new Rectangle(2, 0, bounds.Width - 4, bounds.Height), Theme.Hover);
            }
            return;
        }

        // A top-level menu item keeps the Selected fill for as long as its drop-down is open, even
        // when the pointer has left it.
        if (e.Item is ToolStripMenuItem menu && menu.DropDown is { Visible: true })
        {
            Fill(e.Graphics, bounds, Theme.Selected);
            return;
        }

        if (e.Item.Selected)
        {
            Fill(e.Graphics, bounds, Theme.Hover);
        }
    }

    protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
    {
        // The order of these checks matters. A label in a navigation strip is muted even if it is
        // disabled. A status label keeps an explicit ForeColor, and only the default ControlText
        // is mapped to Theme.Text.
        if (e.Item is ToolStripLabel && IsNavigation(e.ToolStrip))
        {
            e.TextColor = Theme.Muted;
        }
        else if (e.Item is ToolStripButton { Checked: true })
        {
            e.TextColor = Color.White;
        }
        else if (e.Item is ToolStripStatusLabel status)
        {
            e.TextColor = status.ForeColor == SystemColors.ControlText ? Theme.Text : status.ForeColor;
        }
        else
        {
            e.TextColor = e.Item.Enabled ? Theme.Text : Theme.Disabled;
        }
        base.OnRenderItemText(e);
    }

    protected override void OnRenderArrow(ToolStripArrowRenderEventArgs e)
    {
        // When Item is null, the comparison with false is not true, so the arrow is drawn Muted.
        e.ArrowColor = e.Item?.Enabled == false ? Theme.Disabled : Theme.Muted;
        base.OnRenderArrow(e);
    }

    protected override void OnRenderItemCheck(ToolStripItemImageRenderEventArgs e)
    {
        var rect = e.ImageRectangle;
        Fill(e.Graphics, rect, Theme.Selected);
        using var pen = new Pen(Theme.AmberLight, 2F);
        var previous = e.Graphics.SmoothingMode;
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        // The tick's three points for a 16 by 16 rectangle at the origin are (4,8), (6,12) and
        // (12,4), using integer division.
        e.Graphics.DrawLines(pen,
        [
            new Point(rect.X + rect.Width / 4, rect.Y + rect.Height / 2),
            new Point(rect.X + rect.Width * 5 / 12, rect.Bottom - rect.Height / 4),
            new Point(rect.Right - rect.Width / 4, rect.Y + rect.Height / 4)
        ]);
        // The previous smoothing mode is restored because the same Graphics goes on to render
        // other items.
        e.Graphics.SmoothingMode = previous;
    }

    protected override void OnRenderSeparator(ToolStripSeparatorRenderEventArgs e)
    {
        var bounds = new Rectangle(Point.Empty, e.Item.Size);
        using var pen = new Pen(Theme.Line);
        // A vertical separator is a centred line inset 6 pixels top and bottom. A horizontal one
        // is inset 4 pixels left and right.
        if (e.Vertical)
        {
            e.Graphics.DrawLine(pen, bounds.Width / 2, 6, bounds.Width / 2, bounds.Height - 6);
        }
        else
        {
            e.Graphics.DrawLine(pen, 4, bounds.Height / 2, bounds.Width - 4, bounds.Height / 2);
        }
    }

    protected override void OnRenderStatusStripSizingGrip(ToolStripRenderEventArgs e)
    {
        // The status bar is deliberately a flat chrome strip, not a resize surface.
    }

    private static bool IsButtonBar(ToolStrip strip)
    {
        // A strip with the vertical-stack layout is a navigation strip and never a button bar, so
        // the two checks never both hold.
        return strip is not MenuStrip and not StatusStrip and not ToolStripDropDown
            && strip.LayoutStyle != ToolStripLayoutStyle.VerticalStackWithOverflow;
    }

    private static bool IsNavigation(ToolStrip strip)
    {
        return strip.LayoutStyle == ToolStripLayoutStyle.VerticalStackWithOverflow;
    }

    private static void Fill(Graphics g, Rectangle r, Color color)
    {
        // A brush is created and disposed on every call, so callers hold no GDI objects.
        using var brush = new SolidBrush(color);
        g.FillRectangle(brush, r);
    }

    /// <summary>
    /// Holds the colours the base renderer reads for what it still draws. Matching begin, middle
    /// and end values turn its gradients into flat fills.
    /// </summary>
    private sealed class ChromeColors : ProfessionalColorTable
    {
        public override Color ToolStripDropDownBackground => Theme.ChromeRaised;
        public override Color ImageMarginGradientBegin => Theme.ChromeRaised;
        public override Color ImageMarginGradientMiddle => Theme.ChromeRaised;
        public override Color ImageMarginGradientEnd => Theme.ChromeRaised;
        public override Color MenuBorder => Theme.Line;
        public override Color MenuItemBorder => Theme.Selected;
        public override Color MenuItemSelected => Theme.Hover;
        public override Color MenuItemSelectedGradientBegin => Theme.Hover;
        public override Color MenuItemSelectedGradientEnd => Theme.Hover;
        public override Color MenuItemPressedGradientBegin => Theme.Selected;
        public override Color MenuItemPressedGradientMiddle => Theme.Selected;
        public override Color MenuItemPressedGradientEnd => Theme.Selected;
        public override Color MenuStripGradientBegin => Theme.Chrome;
        public override Color MenuStripGradientEnd => Theme.Chrome;
        public override Color SeparatorDark => Theme.Line;
        public override Color SeparatorLight => Theme.Line;
        public override Color CheckBackground => Theme.Selected;
        public override Color CheckSelectedBackground => Theme.Selected;
        public override Color CheckPressedBackground => Theme.Selected;
        public override Color ButtonSelectedHighlight => Theme.Hover;
        public override Color ButtonSelectedBorder => Theme.Hover;
        public override Color ButtonCheckedHighlight => Theme.Selected;
        public override Color StatusStripGradientBegin => Theme.Chrome;
        public override Color StatusStripGradientEnd => Theme.Chrome;
    }
}
