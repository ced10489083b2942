using System;
using System.Drawing;
using System.Windows.Forms;

namespace SolbeVel;

// DaiTabRenderer — the action tab column. A checked tab is the active tab: it sits
// flush on the panel face.
internal sealed class DaiTabRenderer : ToolStripProfessionalRenderer
{
    // Colours pass through MiroviaTheme.Chrome so the theme can recolour them.
    internal static Color Nen => MiroviaTheme.Chrome(Color.FromArgb(240, 240, 240));
    internal static Color VachTren => MiroviaTheme.Chrome(Color.FromArgb(0x55, 0x55, 0x55));   // top line
    internal static Color VachCheo => MiroviaTheme.Chrome(Color.FromArgb(0xd8, 0xd8, 0xd8));   // slanted corner
    internal static Color Chu => MiroviaTheme.Chrome(Color.FromArgb(0x40, 0x40, 0x40));        // tab label

    public DaiTabRenderer() : base(new EngColorTable())
    {
        RoundedEdges = false;
    }

    protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e)
    {
        // The row behind the tabs is the panel face, with a line along the top.
        using (var brush = new SolidBrush(Nen))
            e.Graphics.FillRectangle(brush, e.AffectedBounds);
        using var pen = new Pen(VachTren);
        // The top line runs along row 0 across the affected bounds.
        e.Graphics.DrawLine(pen, e.AffectedBounds.Left, 0, e.AffectedBounds.Right, 0);
    }

    /// <summary>
    /// Left empty so no border is drawn around the tab column.
    /// </summary>
    protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e)
    {
    }

    protected override void OnRenderButtonBackground(ToolStripItemRenderEventArgs e)
    {
        // Themed: the tab is a flat block in Surface, or Hover when checked or hovered,
        // and a checked tab gets an accent bar along its bottom.
        // Classic: a checked tab is white, a hovered one near-white, and every tab
        // gets a slanted corner line.
        var g = e.Graphics;
        var width = e.Item.Width;
        var height = e.Item.Height;
        if (MiroviaTheme.Enabled)
        {
            var selected = e.Item is ToolStripButton toggled && toggled.Checked;
            // Checked and hovered tabs share Hover; only the accent bar below marks the active
            // tab.
            using var face = new SolidBrush(selected ? MiroviaTheme.Hover : e.Item.Selected ? MiroviaTheme.Hover : MiroviaTheme.Surface);
            // Filling from y 1 leaves the tab's top pixel row unfilled.
            g.FillRectangle(face, 0, 1, width, height - 1);
            if (selected)
            {
                using var steel = new SolidBrush(MiroviaTheme.Accent);
                // The bar is Dp(2) tall, never under 2px.
                g.FillRectangle(steel, 0, height - Math.Max(2, Ui.Dp(e.ToolStrip, 2)), width, Math.Max(2, Ui.Dp(e.ToolStrip, 2)));
            }
            return;
        }
        if (e.Item is ToolStripButton tab && tab.Checked)
            g.FillRectangle(Brushes.White, 0, 1, width, height - 1);       // flush on the panel face
        else if (e.Item.Selected)
            using (var brush = new SolidBrush(Color.FromArgb(0xf8, 0xf8, 0xf8)))
                g.FillRectangle(brush, 0, 1, width, height - 1);
        // Slanted corner at the right edge.
        var c = Math.Max(3, height / 3);
        using var pen = new Pen(VachCheo);
        // c is a third of the height, at least 3. A 24px tab gets c = 8, so the line runs from
        // (width - 9, 23) to (width - 1, 1).
        g.DrawLine(pen, width - 1 - c, height - 1, width - 1, 1);
    }

    protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
    {
        // The label colour is set on every tab, themed or classic, before base draws the text.
        e.TextColor = Chu;
        base.OnRenderItemText(e);
    }
}
