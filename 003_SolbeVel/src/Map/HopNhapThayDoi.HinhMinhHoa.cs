/*
 * Paints a fixed picture for the wizard's pages: a filled background with a border, two white
 * grids of four rows by five columns, each with a colored block inside, and a line with a
 * triangular arrowhead running from the upper grid down to the lower one. Every coordinate is laid
 * out on a design 200 units wide and multiplied by a factor taken from the control's current
 * width, so the picture grows and shrinks with it. Colors come from the theme while it is enabled
 * and from fixed fallbacks otherwise.
 */
namespace SolbeVel.Map;

/// <summary>The shared illustration panel (two tables with a highlighted block and an arrow between them).</summary>
internal sealed partial class HopNhapThayDoi
{
    /// <summary>The wizard illustration panel — drawn in the theme colors, scaled with the control's width.</summary>
    private sealed class HinhMinhHoa : Control
    {
        /// <summary>
        /// Double buffering keeps the full repaint below from flickering when the control is
        /// resized or invalidated.
        /// </summary>
        internal HinhMinhHoa() { DoubleBuffered = true; }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics; g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            var b = ClientRectangle;
            using (var fundo = new SolidBrush(MiroviaTheme.Enabled ? MiroviaTheme.Hover : Color.FromArgb(204, 204, 245))) g.FillRectangle(fundo, b);
            using (var borda = new Pen(MiroviaTheme.Enabled ? MiroviaTheme.Line : Color.FromArgb(96, 96, 96))) g.DrawRectangle(borda, 0, 0, b.Width - 1, b.Height - 1);
            // Only the width sets the scale: a 400-pixel-wide control gives k = 2, which doubles
            // every coordinate and pen width, while extra height is left empty below the drawing.
            float k = b.Width / 200f;
            using var but = new Pen(MiroviaTheme.Enabled ? MiroviaTheme.Ink : Color.Black, 3 * k);
            using var trang = new SolidBrush(MiroviaTheme.Enabled ? MiroviaTheme.Canvas : Color.White);
            using var luoi = new Pen(MiroviaTheme.Enabled ? MiroviaTheme.Line : Color.Black, 1.5f * k);
            using var doi = new SolidBrush(MiroviaTheme.Enabled ? MiroviaTheme.Accent : Color.FromArgb(192, 48, 48));
            void Bang(float x, float y, bool toMau)
            {
                var h = new RectangleF(x * k, y * k, 110 * k, 80 * k);
                g.FillRectangle(trang, h);
                // The block spans columns three and four (from 2/5 to 4/5 of the width) and the
                // middle two rows (from 1/4 to 3/4 of the height); it is filled before the frame
                // and grid so their lines stay on top.
                if (toMau) g.FillRectangle(doi, h.X + h.Width * 2 / 5, h.Y + h.Height / 4, h.Width * 2 / 5, h.Height / 2);
                g.DrawRectangle(but, h.X, h.Y, h.Width, h.Height);
                for (int i = 1; i < 4; i++) g.DrawLine(luoi, h.X, h.Y + h.Height * i / 4, h.Right, h.Y + h.Height * i / 4);
                for (int j = 1; j < 5; j++) g.DrawLine(luoi, h.X + h.Width * j / 5, h.Y, h.X + h.Width * j / 5, h.Bottom);
            }
            Bang(30, 60, true); Bang(60, 250, true);
            // The shaft starts below the first grid, whose bottom is at 60 + 80 = 140, and ends
            // just above the arrowhead, whose tip at y 246 stops short of the second grid's top at
            // 250.
            g.DrawLine(but, 100 * k, 150 * k, 112 * k, 232 * k);
            using var preto = new SolidBrush(MiroviaTheme.Enabled ? MiroviaTheme.Ink : Color.Black);
            g.FillPolygon(preto, [new PointF(114 * k, 246 * k), new PointF(103 * k, 228 * k), new PointF(122 * k, 226 * k)]);
        }
    }
}
