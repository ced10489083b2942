/*
 * Draws the legend beside the overview map: a "Data:" heading with five region kinds, a half-row
 * gap, a "More:" heading with three more, then the bytes-per-cell scale text. Each legend row
 * shows a dark swatch and a light swatch side by side, followed by the region name from
 * BanDoTongQuan.TenLop. DatTyLe stores a new scale and repaints.
 */
using System.Drawing;
using System.Windows.Forms;

namespace SolbeVel.Map;

/// <summary>
/// Chú thích màu bên cạnh sơ đồ toàn cảnh: nhóm "Data", nhóm "More" và tỷ lệ byte trên mỗi pixel.
/// </summary>
internal sealed class ChuThichTongQuan : Control
{
    internal ChuThichTongQuan()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
    }

    /// <summary>Số byte trên mỗi ô của sơ đồ.</summary>
    private int _byteMoiO = 256;

    internal string ChuTyLe => "1 Pixel = " + _byteMoiO + " Byte(s)";
    /// <summary>
    /// Invalidate makes the next paint redraw ChuTyLe with the new value.
    /// </summary>
    internal void DatTyLe(int byteMoiO) { _byteMoiO = byteMoiO; Invalidate(); }

    /// <summary>Mỗi dòng chú thích: loại vùng, màu đậm và màu nhạt.</summary>
    internal static readonly (LopKhoi L, Color I, Color B)[] DATA =
    {
        (LopKhoi.Map8, Color.FromArgb(192, 0, 0), Color.FromArgb(255, 128, 128)),
        (LopKhoi.Map16, Color.FromArgb(192, 0, 192), Color.FromArgb(255, 128, 255)),
        (LopKhoi.Map32, Color.FromArgb(150, 71, 0), Color.FromArgb(255, 159, 73)),
        (LopKhoi.Possible, Color.FromArgb(0, 128, 0), Color.FromArgb(128, 255, 128)),
        (LopKhoi.Recognized, Color.FromArgb(128, 128, 255), Color.FromArgb(192, 192, 255)),
    };
    internal static readonly (LopKhoi L, Color I, Color B)[] MORE =
    {
        (LopKhoi.Empty, Color.FromArgb(128, 128, 128), Color.FromArgb(219, 219, 219)),
        (LopKhoi.ProgramCode, Color.FromArgb(0, 128, 128), Color.FromArgb(64, 255, 255)),
        (LopKhoi.Unknown, Color.FromArgb(128, 128, 0), Color.FromArgb(255, 255, 64)),
    };

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.Clear(BackColor);
        // Every row, headings included, advances by this height: font height plus 8 scaled pixels.
        int hang = Font.Height + Ui.Dp(this, 8);
        int x = Ui.Dp(this, 4);
        Point dit = new(x, Ui.Dp(this, 4));
        int o = Ui.Dp(this, 16);
        TextRenderer.DrawText(g, "Data:", Font, dit, ForeColor);
        dit.Y += hang;
        foreach ((LopKhoi l, Color i, Color b) in DATA)
        {
            Mau(g, x, dit.Y, l, i, b, o);
            dit.Y += hang;
        }
        dit.Y += hang / 2;
        TextRenderer.DrawText(g, "More:", Font, dit, ForeColor);
        dit.Y += hang;
        foreach ((LopKhoi l, Color i, Color b) in MORE)
        {
            Mau(g, x, dit.Y, l, i, b, o);
            dit.Y += hang;
        }
        // The scale text is pinned to the bottom edge. Math.Max keeps it below the last legend row
        // when the control is too short for that.
        TextRenderer.DrawText(g, ChuTyLe, Font, new Point(x, Math.Max(dit.Y, Height - Font.Height - Ui.Dp(this, 4))), ForeColor);
    }

    private void Mau(Graphics g, int x, int y, LopKhoi l, Color inDam, Color binhThuong, int o)
    {
        using (SolidBrush brush = new(inDam))
        {
            // Each swatch is o/2 wide and o/2+1 tall, centred on the text line. With font height
            // 15 and o = 16, the top offset is (15 - 8) / 2 = 3.
            g.FillRectangle(brush, x, y + (Font.Height - o / 2) / 2, o / 2, o / 2 + 1);
        }
        using (SolidBrush brush = new(binhThuong))
        {
            g.FillRectangle(brush, x + o / 2, y + (Font.Height - o / 2) / 2, o / 2, o / 2 + 1);
        }
        // The label starts after both swatches (total width o) plus 18 scaled pixels.
        TextRenderer.DrawText(g, BanDoTongQuan.TenLop(l), Font, new Point(x + o + Ui.Dp(this, 18), y), ForeColor);
    }
}
