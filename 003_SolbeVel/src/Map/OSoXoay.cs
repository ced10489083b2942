using System.Globalization;

namespace SolbeVel.Map;

/// <summary>
/// Ô số có nút xoay lên/xuống bên phải — tự vẽ, kích thước theo DPI.
///
/// Kích thước ở 96 DPI: ô chữ rộng theo tham số, nút rộng 17 px, cao 24 px; nhân theo DPI của control.
/// Chữ đậm, căn phải trong ô chữ; nút vẽ hai mũi tên lên/xuống.
/// </summary>
internal sealed class OSoXoay : Control
{
    private readonly int _rongChu96;
    private int _so;
    private Font? _dam;

    /// <summary>Màu theo giao diện đang dùng.</summary>
    internal static Color NenChu => SolbeVel.MiroviaTheme.Chrome(Color.FromArgb(241, 241, 241));
    internal static Color MauChu => SolbeVel.MiroviaTheme.Chrome(Color.FromArgb(109, 109, 109));
    internal static Color VienNut => SolbeVel.MiroviaTheme.Chrome(Color.FromArgb(213, 213, 213));
    internal static Color NenNut => SolbeVel.MiroviaTheme.Chrome(Color.FromArgb(253, 253, 253));
    internal static Color MuiTen => SolbeVel.MiroviaTheme.Chrome(Color.FromArgb(119, 119, 119));

    /// <summary>Bấm nút: +1 = xoay lên, -1 = xoay xuống.</summary>
    internal event Action<int>? Xoay;

    private bool _laCo = true;
    private string _chu = "";

    internal OSoXoay(int rongChu96)
    {
        _rongChu96 = rongChu96;
        // OnPaint tự vẽ cả nền, có đệm đôi.
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw
            | ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint, true);
        SetStyle(ControlStyles.Selectable, false);
        TabStop = false;
        DatCo();
    }

    // Đổi pixel ở 96 DPI sang DPI hiện tại, tối thiểu 1.
    private int Dp(int v) => Math.Max(1, (int)Math.Round(v * DeviceDpi / 96.0));
    internal int RongNut => Dp(17);

    /// <summary>Đặt kích thước theo DPI: ô chữ + nút.</summary>
    internal void DatCo() => Size = new Size(Dp(_rongChu96) + RongNut, Dp(24));

    /// <summary>Đổi DPI → tính lại kích thước.</summary>
#if !MONO_WINFORMS
    protected override void OnDpiChangedAfterParent(EventArgs e)
    {
        base.OnDpiChangedAfterParent(e);
        DatCo();
    }
#endif

    internal int So => _so;
    internal string Chu => _chu;

    /// <summary>Phông đậm dẫn từ Font của control.</summary>
    internal Font FontChu => _dam ??= new Font(Font, Font.Style | FontStyle.Bold);

    /// <summary>Hiện số kèm " Point"; không đủ chỗ thì " Pt".</summary>
    internal void DatSo(int n)
    {
        _so = n;
        _laCo = true;
        string kg = n.ToString(CultureInfo.InvariantCulture);
        string day = kg + " Point";
        // Đo bằng MeasureText đúng FontChu, cùng cờ NoPadding như khi vẽ.
        int rong = Width - RongNut - Dp(4);
        // The short " Pt" form is chosen when the full text is too wide. It is not measured, so it
        // can still clip.
        DatChuO(TextRenderer.MeasureText(day, FontChu, Size.Empty,
            TextFormatFlags.NoPadding).Width <= rong ? day : kg + " Pt");
    }

    internal void DatChu(string s)
    {
        _laCo = false;
        DatChuO(s ?? "");
    }

    private void DatChuO(string s)
    {
        // Skipping unchanged text avoids needless repaints.
        if (s == _chu) return;
        _chu = s;
        Invalidate();
    }

    protected override void OnFontChanged(EventArgs e)
    {
        _dam?.Dispose();
        _dam = null;
        base.OnFontChanged(e);
        // Only number mode is re-measured after a font change. Free text set with DatChu keeps its
        // string.
        if (_laCo) DatSo(_so);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _dam?.Dispose();
            _dam = null;
        }
        base.Dispose(disposing);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        int rongNut = RongNut;
        int cao = Height;
        int rongChu = Width - rongNut;

        using (var nen = new SolidBrush(NenChu)) g.FillRectangle(nen, 0, 0, rongChu, Height);
        TextRenderer.DrawText(g, _chu, FontChu, new Rectangle(0, 0, rongChu - Dp(2), Height), MauChu,
            TextFormatFlags.VerticalCenter | TextFormatFlags.Right
            | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);

        var nut = new Rectangle(rongChu, 0, rongNut - 1, cao - 1);
        using (var nen = new SolidBrush(NenNut)) g.FillRectangle(nen, nut);
        using (var vien = new Pen(VienNut)) g.DrawRectangle(vien, nut);

        int cx = rongChu + rongNut / 2;
        // The arrow squares grow with DPI, and the arrows sit a quarter of the height from the top
        // and from the bottom.
        int nua = Math.Max(1, Dp(1));
        VeMuiTen(g, cx, cao / 4 + nua, true, nua);
        VeMuiTen(g, cx, cao * 3 / 4 - nua, false, nua);
    }

    /// <summary>Mũi tên ba hàng ô vuông cạnh k, đỉnh tại (x, y); lên thì loe xuống dưới, xuống thì loe lên trên.</summary>
    private static void VeMuiTen(Graphics g, int x, int y, bool len, int k)
    {
        using var muiTen = new SolidBrush(MuiTen);
        for (int hang = 0; hang < 3; hang++)
        {
            int buoc = len ? y + hang * k : y - hang * k;
            g.FillRectangle(muiTen, x - hang * k, buoc, k, k);
            if (hang > 0)
                g.FillRectangle(muiTen, x + hang * k, buoc, k, k);
        }
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        // Clicks on the text area do nothing. The top half of the button spins up and the bottom
        // half spins down.
        if (e.Button != MouseButtons.Left || e.X < Width - RongNut) return;
        Xoay?.Invoke(e.Y < Height / 2 ? 1 : -1);
    }
}
