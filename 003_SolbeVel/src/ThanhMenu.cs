using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using SolbeVel.Map;

namespace SolbeVel;

// THANH — CHROME CỬA SỔ & MENU.

// ThanhColorTable — EngColorTable with the menu role tokens swapped for the Wo* values:
// selection, pressed face, borders, drop-down background and check backgrounds.
internal sealed class ThanhColorTable : EngColorTable
{
    public override Color MenuItemSelected => Ui.WoChonMenuTha;
    public override Color MenuItemSelectedGradientBegin => Ui.WoChonMenuTha;
    public override Color MenuItemSelectedGradientEnd => Ui.WoChonMenuTha;
    public override Color MenuItemBorder => Ui.WoChonMenuTha;
    public override Color MenuItemPressedGradientBegin => Ui.WoNenMenuTha;
    public override Color MenuItemPressedGradientMiddle => Ui.WoNenMenuTha;
    public override Color MenuItemPressedGradientEnd => Ui.WoNenMenuTha;
    public override Color MenuBorder => Ui.WoVienMenuTha;
    public override Color ToolStripDropDownBackground => Ui.WoNenMenuTha;
    public override Color CheckBackground => Ui.WoNutBat;
    public override Color CheckSelectedBackground => Ui.WoNutBat;
    public override Color CheckPressedBackground => Ui.WoNutBat;
}

// FlatToolStripRenderer: over EngColorTable it draws the StatusStrip background and a
// bottom line under other strips, and a checked button gets a steel underline.
internal sealed class FlatToolStripRenderer : ToolStripProfessionalRenderer
{
    public FlatToolStripRenderer() : base(new EngColorTable())
    {
        RoundedEdges = false;
    }

    protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e)
    {
        if (e.ToolStrip is StatusStrip)
        {
            using var brush = new SolidBrush(Ui.StatusBg);
            e.Graphics.FillRectangle(brush, e.AffectedBounds);
            // Returning skips the base gradient, which would otherwise paint over the status fill.
            return;
        }
        base.OnRenderToolStripBackground(e);
    }

    protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e)
    {
        if (e.ToolStrip is StatusStrip) return;                           // no status bar edge
        using var pen = new Pen(Ui.ChromeEdge);
        // The last visible row is Height - 1, so a line at Height would fall outside the strip.
        var y = e.ToolStrip.Height - 1;                                   // bottom line only
        e.Graphics.DrawLine(pen, e.AffectedBounds.Left, y, e.AffectedBounds.Right, y);
    }

    protected override void OnRenderButtonBackground(ToolStripItemRenderEventArgs e)
    {
        // Base runs first so the underline lands on top of the checked fill.
        base.OnRenderButtonBackground(e);
        if (e.Item is ToolStripButton button && button.Checked)
        {
            // Underline thickness is the item height over 12, rounded, never below 2: a 24px
            // button gets 2, a 36px one 3, a 48px one 4.
            var underline = Math.Max(2, (int)Math.Round(e.Item.Height / 12d));
            using var brush = new SolidBrush(Ui.AccentSteel);
            e.Graphics.FillRectangle(brush, 0, e.Item.Height - underline, e.Item.Width, underline);
        }
    }
}

// ThanhToolStripRenderer: the menu/status renderer in the classic flat look, over
// ThanhColorTable.
internal sealed class ThanhToolStripRenderer : ToolStripProfessionalRenderer
{
    // Image-margin right edge per DROP-DOWN, recorded when the margin is drawn so the
    // separators can start past the icon column.
    private readonly ConditionalWeakTable<ToolStrip, StrongBox<int>> _cotHinh = new();

    public ThanhToolStripRenderer() : base(new ThanhColorTable())
    {
        RoundedEdges = false;
    }

    protected override void Initialize(ToolStrip toolStrip)
    {
        // The theme is applied after base initialisation, so its colours win over whatever the
        // base sets.
        base.Initialize(toolStrip);
        // With the theme frame on, the strip takes the theme's colours.
        if (MiroviaTheme.Khung)
            MiroviaTheme.Apply(toolStrip);
    }

    protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
    {
        // Themed text: title-strip labels and disabled items are muted, coloured labels
        // keep their own ForeColor, everything else is Ink.
        if (MiroviaTheme.Enabled)
            e.TextColor = e.ToolStrip is MiroviaTitleStrip && e.Item is ToolStripLabel ? MiroviaTheme.Muted
                : !e.Item.Enabled ? MiroviaTheme.Muted
                : e.Item is ToolStripLabel l && l.BackColor != Color.Transparent && l.BackColor != e.ToolStrip.BackColor ? e.Item.ForeColor
                : MiroviaTheme.Ink;
        // Draw the text over the colour actually behind it: the label's own, the
        // selection colour, or the strip's.
        if (MiroviaTheme.Enabled)
        {
            // A label is matched to its own BackColor even when selected; other items use the
            // selection colour when selected.
            var canNen = e.Item is ToolStripLabel l2 ? l2.BackColor
                : e.Item.Selected ? Ui.WoChonMenuTha : e.ToolStrip.BackColor;
            TextRenderer.DrawText(e.Graphics, e.Text, e.TextFont, e.TextRectangle, e.TextColor, canNen, e.TextFormat);
            // Returning skips base, which would draw the text a second time.
            return;
        }
        base.OnRenderItemText(e);
    }

    // Themed arrows follow the text: Ink when enabled, Muted otherwise.
    protected override void OnRenderArrow(ToolStripArrowRenderEventArgs e)
    {
        // The colour has to be set before base draws the arrow.
        if (MiroviaTheme.Enabled)
            e.ArrowColor = e.Item.Enabled ? MiroviaTheme.Ink : MiroviaTheme.Muted;
        base.OnRenderArrow(e);
    }

    protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e)
    {
        var item = e.Item;
        var g = e.Graphics;
        // Drop-down entries: a selected, enabled row gets the highlight inset 2px from the left.
        if (item.IsOnDropDown)
        {
            if (item.Selected && item.Enabled)
            {
                using var brush = new SolidBrush(Ui.WoChonMenuTha);
                // The width drops 3 for the 2px left inset and 1px on the right, clamped at 0. A
                // 100px row fills x 2 to 98.
                g.FillRectangle(brush, 2, 0, Math.Max(0, item.Width - 3), item.Height);
            }
            else
            {
                base.OnRenderMenuItemBackground(e);
            }
            return;
        }
        // An open top-level menu gets the drop-down face with a border on top, left
        // and right, open at the bottom towards its drop-down.
        if (item.Pressed && item is ToolStripMenuItem top && top.HasDropDownItems)
        {
            using (var brush = new SolidBrush(Ui.WoNenMenuTha))
                g.FillRectangle(brush, 0, 0, item.Width, item.Height);
            using var pen = new Pen(Ui.WoVienMenuTha);
            // These three lines sit at Width - 1 and Height - 1 to stay inside the item. With no
            // bottom line, the item joins its drop-down.
            g.DrawLine(pen, 0, 0, item.Width - 1, 0);
            g.DrawLine(pen, 0, 0, 0, item.Height - 1);
            g.DrawLine(pen, item.Width - 1, 0, item.Width - 1, item.Height - 1);
            return;
        }
        if (item.Selected || item.Pressed)
        {
            // Menu-bar items: the selection fill is inset by one scaled pixel.
            var inset = Ui.Dp(e.ToolStrip, 1);
            // The fill shrinks by two insets in each direction, clamped at 0. With inset 1, a
            // 60x20 item fills 58x18 at (1,1).
            using var blue = new SolidBrush(Ui.WoChonMenuTha);
            g.FillRectangle(blue, inset, inset,
                Math.Max(0, item.Width - (2 * inset)),
                Math.Max(0, item.Height - (2 * inset)));
        }
        else
        {
            base.OnRenderMenuItemBackground(e);
        }
    }

    protected override void OnRenderImageMargin(ToolStripRenderEventArgs e)
    {
        if (e.ToolStrip is not ToolStripDropDownMenu)
        {
            base.OnRenderImageMargin(e);
            return;
        }
        // Drop-down image margins take the menu face and record their right edge.
        using var brush = new SolidBrush(Ui.WoNenMenuTha);
        e.Graphics.FillRectangle(brush, e.AffectedBounds);
        // AddOrUpdate overwrites the edge on each repaint. The weak table lets the entry go when
        // the drop-down is collected. A separator painted before any margin has been recorded
        // starts at 0.
        _cotHinh.AddOrUpdate(e.ToolStrip, new StrongBox<int>(e.AffectedBounds.Right));
    }

    protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e)
    {
        // Drop-down menus paint the menu face; other drop-downs use the default.
        if (e.ToolStrip is ToolStripDropDownMenu)
        {
            using (var brush = new SolidBrush(Ui.WoNenMenuTha))
                e.Graphics.FillRectangle(brush, e.AffectedBounds);
            return;
        }
        // This test must follow the ToolStripDropDownMenu one, since a drop-down menu is also a
        // ToolStripDropDown.
        if (e.ToolStrip is ToolStripDropDown)
        {
            base.OnRenderToolStripBackground(e);
            return;
        }
        // Other strips fill with their own BackColor, so colours set by the theme's Apply show
        // through.
        using var canNen = new SolidBrush(e.ToolStrip.BackColor);
        e.Graphics.FillRectangle(canNen, e.AffectedBounds);
        // ThanhTayNam strips get the steel handle near their left edge, centred on the
        // first available item.
        if (e.ToolStrip is ThanhTayNam && e.ToolStrip.Items.Count > 0)
        {
            ToolStripItem? live = null;
            foreach (ToolStripItem item in e.ToolStrip.Items)
                if (item.Available) { live = item; break; }
            // Items.Count > 0 doesn't guarantee a visible item; with none available, no handle is
            // drawn.
            if (live is null) return;
            // k is never below 1, so at 96 dpi or less the handle keeps its base size. At 192 dpi
            // k is 2 and x0 is 14.
            var k = Math.Max(1f, e.ToolStrip.DeviceDpi / 96f);
            var x0 = (int)Math.Round(7f * k);
            VeTayNam(e.Graphics, x0, live.Bounds.Top + live.Bounds.Height / 2, k);
        }
    }

    /// <summary>Three steel dots in one column at <paramref name="x"/>, centred on
    /// <paramref name="giua"/>, scaled by <paramref name="k"/>.</summary>
    internal static void VeTayNam(Graphics g, int x, int giua, float k)
    {
        var b = Math.Max(2, (int)Math.Round(2f * k));
        var o = Math.Max(4, (int)Math.Round(4f * k));
        // Dots are b square and o apart. At k = 1, b is 2, o is 4 and top is giua - 6, so the dots
        // cover giua - 6 to giua + 4.
        var top = giua - (b + 2 * o) / 2 - 1;
        using var steel = new SolidBrush(Ui.WoTayNam);
        for (var i = 0; i < 3; i++)
            g.FillRectangle(steel, x, top + i * o, b, b);
    }

    protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e)
    {
        // Drop-downs keep the default border; menu strips have none; other strips get a
        // thin line, at the top for the status strip and at the bottom otherwise.
        if (e.ToolStrip is ToolStripDropDown)
        {
            base.OnRenderToolStripBorder(e);
            return;
        }
        if (e.ToolStrip is MenuStrip) return;
        using var pen = new Pen(Ui.WoVachNgan);
        // The status strip's line is along its top edge; other strips get it along the bottom.
        var y = e.ToolStrip is StatusStrip ? 0 : e.ToolStrip.Height - 1;
        e.Graphics.DrawLine(pen, e.AffectedBounds.Left, y, e.AffectedBounds.Right, y);
    }

    protected override void OnRenderSeparator(ToolStripSeparatorRenderEventArgs e)
    {
        if (e.ToolStrip is ToolStripDropDownMenu && !e.Vertical)
        {
            // The line starts past the icon column.
            var left = _cotHinh.TryGetValue(e.ToolStrip, out var cot) ? Math.Max(0, cot.Value - e.Item.Bounds.X) : 0;
            // The recorded edge is in strip coordinates, so the item's X is subtracted. An edge of
            // 28 with the item at X 2 starts the line at 26.
            using var pen = new Pen(Ui.WoVachMenuTha);
            var y = e.Item.Height / 2;
            e.Graphics.DrawLine(pen, left, y, e.Item.Width - 1, y);
            return;
        }
        // Horizontal lines in drop-down menus were handled above; every other drop-down separator
        // and every horizontal one fall back to base.
        if (e.ToolStrip is ToolStripDropDown || !e.Vertical)
        {
            base.OnRenderSeparator(e);
            return;
        }
        // Vertical separators on strips: one thin line down the middle.
        using var bar = new Pen(Ui.WoVachNgan);
        // Only vertical separators on strips reach here.
        var x = e.Item.Width / 2;
        e.Graphics.DrawLine(bar, x, 0, x, e.Item.Height - 1);
    }

    protected override void OnRenderGrip(ToolStripGripRenderEventArgs e)
    {
        // The grip is drawn as the steel handle.
        if (e.GripStyle != ToolStripGripStyle.Visible || e.ToolStrip is ToolStripDropDown) return;
        var k = Math.Max(1f, e.ToolStrip.DeviceDpi / 96f);
        var r = e.GripBounds;
        var o = Math.Max(2, (int)Math.Round(2f * k));
        // o equals the dot size b that VeTayNam uses for the same k, so the column is centred in
        // the grip width. The strip's middle is shifted by the grip's top.
        VeTayNam(e.Graphics, Math.Max(0, (r.Width - o) / 2), e.ToolStrip.Height / 2 - r.Y, k);
    }

    protected override void OnRenderLabelBackground(ToolStripItemRenderEventArgs e)
    {
        // A label with its own visible BackColor fills its whole box with it.
        if (e.Item.BackColor.A > 0 && e.Item.BackColor != e.ToolStrip.BackColor)
            using (var brush = new SolidBrush(e.Item.BackColor))
                e.Graphics.FillRectangle(brush, new Rectangle(Point.Empty, e.Item.Size));
        else
            base.OnRenderLabelBackground(e);
    }

    protected override void OnRenderButtonBackground(ToolStripItemRenderEventArgs e)
    {
        // Strip buttons: with the theme off they get the classic button face; with it on,
        // a flat fill for checked, hovered or pressed states.
        if (e.Item is not ToolStripButton button || e.ToolStrip is ToolStripDropDown)
        {
            // Non-button items, and buttons inside drop-downs, keep the base background.
            base.OnRenderButtonBackground(e);
            return;
        }
        if (!MiroviaTheme.Enabled)
        {
            // Checked is passed as pressed, so a checked button shows the same face as a held one.
            ClassicButtonFace.Draw(e.Graphics, new Rectangle(Point.Empty, button.Size), e.ToolStrip.DeviceDpi,
                button.Pressed || button.Checked, button.Selected, button.Enabled);
            return;
        }
        var g = e.Graphics;
        var inset = Ui.Dp(e.ToolStrip, 1);
        var rect = Rectangle.Inflate(new Rectangle(Point.Empty, button.Size), -inset, -inset);
        if (button.Checked)
        {
            using (var faceBrush = new SolidBrush(Ui.WoNutBat))
                g.FillRectangle(faceBrush, rect);
            // The hover fill is inset once more, leaving a WoNutBat ring one inset wide around it.
            if (button.Selected && button.Enabled)
                using (var hoverBrush = new SolidBrush(Ui.WoNutBatRe))
                    g.FillRectangle(hoverBrush, Rectangle.Inflate(rect, -inset, -inset));
            return;
        }
        // An unchecked button that is disabled or not hovered draws nothing, leaving the strip
        // background showing.
        if (!button.Enabled || !button.Selected) return;
        if (button.Pressed)
        {
            // Pressed buttons take the base face, whose pressed colours come from the table's
            // inherited ChromePressed.
            base.OnRenderButtonBackground(e);
            return;
        }
        using var brush = new SolidBrush(Ui.WoChonMenuTha);
        g.FillRectangle(brush, rect);
    }

    protected override void OnRenderDropDownButtonBackground(ToolStripItemRenderEventArgs e)
    {
        // With the theme off, drop-down buttons on strips get the classic button face.
        if (MiroviaTheme.Enabled || e.ToolStrip is ToolStripDropDown) { base.OnRenderDropDownButtonBackground(e); return; }
        ClassicButtonFace.Draw(e.Graphics, new Rectangle(Point.Empty, e.Item.Size), e.ToolStrip.DeviceDpi,
            e.Item.Pressed, e.Item.Selected, e.Item.Enabled);
    }

    protected override void OnRenderSplitButtonBackground(ToolStripItemRenderEventArgs e)
    {
        if (MiroviaTheme.Enabled || e.ToolStrip is ToolStripDropDown) { base.OnRenderSplitButtonBackground(e); return; }
        // The cast relies on this event being raised only for ToolStripSplitButton items.
        var split = (ToolStripSplitButton)e.Item;
        ClassicButtonFace.Draw(e.Graphics, new Rectangle(Point.Empty, split.Size), e.ToolStrip.DeviceDpi,
            split.ButtonPressed || split.Pressed, split.Selected, split.Enabled);
        using var accent = new Pen(Color.FromArgb(160, 160, 160));
        // The splitter line shows only on an enabled, hovered or pressed button, running from 2px
        // below the top to 3px above the bottom.
        if (split.Enabled && (split.Selected || split.Pressed))
            e.Graphics.DrawLine(accent, split.SplitterBounds.Left, 2, split.SplitterBounds.Left, split.Height - 3);
        // The opaque classic face covers the default arrow, so draw it again:
        // black when enabled, gray when disabled.
        DrawArrow(new ToolStripArrowRenderEventArgs(
            e.Graphics, split, split.DropDownButtonBounds,
            split.Enabled ? Color.Black : Color.Gray, ArrowDirection.Down));
    }

    // Disabled items draw their gray icon from MapIcons when one exists.
    protected override void OnRenderItemImage(ToolStripItemImageRenderEventArgs e)
    {
        if (!e.Item.Enabled)
        {
            var xam = MapIcons.AnhXamCua(e.Item);
            if (xam is not null)
            {
                var region = e.ImageRectangle;
                // The source rectangle has the destination's size at the origin, so the gray image
                // draws 1:1 and is cropped rather than scaled.
                e.Graphics.DrawImage(xam, region, new Rectangle(Point.Empty, region.Size), GraphicsUnit.Pixel);
                return;
            }
        }
        // Enabled items, and disabled ones with no gray image, are drawn by base.
        base.OnRenderItemImage(e);
    }
}

// ThanhTayNam — a strip whose steel handle ThanhToolStripRenderer.OnRenderToolStripBackground draws.
internal sealed class ThanhTayNam : ToolStrip { }
