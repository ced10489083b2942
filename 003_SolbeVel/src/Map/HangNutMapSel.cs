using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace SolbeVel.Map;

/// <summary>
/// Hàng nút vẽ tay: mỗi nút có hình, chữ, gợi ý và co theo DPI.
/// </summary>
internal sealed class HangNutMapSel : Control
{
    /// <summary>
    /// One button; O96 and CoHinh96 are in 96-DPI units and scaled at draw time by Dp.
    /// </summary>
    internal sealed class Nut
    {
        internal string Ten;
        internal Rectangle O96;            // ô ở 96 điểm mỗi inch
        internal int CoHinh96 = 16;        // cỡ hình ở 96 điểm mỗi inch
        internal Func<Luoi> Hinh;          // hình của nút
        internal bool MuiTenXuong;
        internal string Chu;               // chữ dưới hình
        internal Func<string>? LayChu;     // chữ thay động, mỗi lần vẽ kéo lại
        internal string GoiY;              // gợi ý thường
        internal Func<bool> Sang;          // điều kiện bật (null = lúc nào cũng bật)
        internal Func<string?>? LyDo;      // lý do chưa bật, đưa vào gợi ý
        internal Action<Keys> Lam;         // chạy khi bấm, kèm Keys lúc bấm
        internal ToolStripItem Muc;
    }

    // Cao hàng ở 96 điểm mỗi inch — co theo DPI.
    internal const int CAO_96 = 74;

    internal static Color NenNut => MiroviaTheme.Chrome(Color.FromArgb(253, 253, 253));
    internal static Color VienNut => MiroviaTheme.Chrome(Color.FromArgb(171, 171, 171));
    internal static Color NenRe => MiroviaTheme.Chrome(Color.FromArgb(207, 207, 207));   // nút đang trỏ/bấm
    internal static Color BongXam => MiroviaTheme.Chrome(Color.FromArgb(160, 160, 160));  // nút tắt
    internal static Color ChuSession => MiroviaTheme.Chrome(Color.FromArgb(70, 70, 70));
    internal static Color MuiTen => MiroviaTheme.Chrome(Color.FromArgb(4, 4, 4));
    internal static Color VienOTim => MiroviaTheme.Chrome(Color.FromArgb(213, 213, 213));
    private readonly List<Nut> _nut = new();
    private readonly ToolTip _tip = new() { AutoPopDelay = 20000, InitialDelay = 500, ReshowDelay = 100 };
    /// <summary>
    /// Rendered icons keyed by button index, pixel size and disabled state; cleared whenever DPI or
    /// theme changes so stale sizes and colours are not reused.
    /// </summary>
    private readonly Dictionary<(int ma, int co, bool xam), Bitmap> _anh = new();
    private int _re = -1;      // nút đang trỏ
    private int _nhan = -1;    // nút bấm đang giữ

    internal HangNutMapSel()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint
            | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
        SetStyle(ControlStyles.Selectable, false);
        TabStop = false;
        DatCao();
    }

    /// <summary>
    /// Example: at 144 DPI Dp(74) = 111.
    /// </summary>
    private int Dp(int v) => (int)Math.Round(v * DeviceDpi / 96.0);
    private void DatCao() => Height = Dp(CAO_96);

#if !MONO_WINFORMS
    protected override void OnDpiChangedAfterParent(EventArgs e)
    {
        base.OnDpiChangedAfterParent(e);
        // Cached bitmaps were rendered for the old size, so they are dropped before the height is
        // recomputed.
        XoaAnh();
        DatCao();
    }
#endif

    internal IReadOnlyList<Nut> CacNut => _nut;

    internal HangNutMapSel Them(Nut n)
    {
        _nut.Add(n);
        Invalidate();
        return this;
    }

    internal Nut? NutTen(string ten) => _nut.Find(n => n.Ten == ten);

    internal Rectangle OCua(int i)
    {
        var o = _nut[i].O96;
        int x = Dp(o.X), y = Dp(o.Y);
        // A non-positive width in O96 stretches the button to the control's current right edge.
        int r = o.Width <= 0 ? Width : Dp(o.Right);   // rộng chảy: theo bề rộng hàng
        int b = Dp(o.Bottom);
        return Rectangle.FromLTRB(x, y, r, b);
    }

    internal bool SangCua(int i) => _nut[i].Sang?.Invoke() ?? true;
    internal string ChuCua(int i) => _nut[i].LayChu?.Invoke() ?? _nut[i].Chu;
    internal int NutRe => _re;

    /// <summary>
    /// The disabled reason is appended only while the button is off and the reason is non-empty.
    /// </summary>
    internal string GoiYCua(int i)
    {
        var n = _nut[i];
        string g = n.GoiY ?? "";
        if (SangCua(i))
        {
            return g;
        }

        string? ly = n.LyDo?.Invoke();
        return string.IsNullOrEmpty(ly) ? g : g + "\r\n\r\n" + ly;
    }

    /// <summary>
    /// First button whose rectangle contains p wins; -1 when none.
    /// </summary>
    private int NutTai(Point p)
    {
        for (int i = 0; i < _nut.Count; i++)
        {
            if (OCua(i).Contains(p))
            {
                return i;
            }
        }

        return -1;
    }

    private Bitmap AnhCua(int i, int co, bool xam)
    {
        var ma = (i, co, xam);
        if (_anh.TryGetValue(ma, out var a))
        {
            return a;
        }

        var luoi = _nut[i].Hinh();
        // Disabled icons use a flat shadow unless the Khung theme is on, where the raster renderer
        // draws the greyed form.
        a = xam && !MiroviaTheme.Khung
            ? MapIcons.BongPhang(luoi, co, BongXam)
            : MapIcons.Raster(luoi, co, xam);
        _anh[ma] = a;
        return a;
    }

    private void XoaAnh()
    {
        foreach (var a in _anh.Values)
        {
            a.Dispose();
        }

        _anh.Clear();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        using (var nen = new SolidBrush(BackColor))
        {
            g.FillRectangle(nen, ClientRectangle);
        }

        for (int i = 0; i < _nut.Count; i++)
        {
            VeNut(g, i);
        }
    }

    private void VeNut(Graphics g, int i)
    {
        var n = _nut[i];
        var o = OCua(i);
        bool sang = SangCua(i);
        using (var nen = new SolidBrush(sang && (i == _re || i == _nhan) ? NenRe : NenNut))
        {
            g.FillRectangle(nen, o);
        }

        using (var vien = new Pen(VienNut))
        {
            // Width and height minus one keep the border inside the button rectangle.
            g.DrawRectangle(vien, o.X, o.Y, o.Width - 1, o.Height - 1);
        }

        if (n.Hinh != null)
        {
            int c = Dp(n.CoHinh96);
            var a = AnhCua(i, c, !sang);
            g.DrawImage(a, o.X + (o.Width - c) / 2, o.Y + (o.Height - c) / 2, a.Width, a.Height);
        }

        if (n.MuiTenXuong)
        {
            int px = Math.Max(1, Dp(1));
            // Arrow is 11 scaled pixels wide, narrowing by two per row over six rows into a
            // downward triangle.
            int cx = o.X + (o.Width - 11 * px) / 2, cy = o.Y + Dp(21);
            using var but = new SolidBrush(sang ? MuiTen : BongXam);
            for (int d = 0; d < 6; d++)
            {
                g.FillRectangle(but, cx + d * px, cy + d * px, (11 - 2 * d) * px, px);
            }
        }

        string? chuy = ChuCua(i);
        if (chuy != null)
        {
            TextRenderer.DrawText(g, chuy, Font, o, sang ? ChuSession : BongXam,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix);
        }
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        DatRe(NutTai(e.Location));
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        DatRe(-1);
    }

    private string? _goiYDangDat;

    private void DatRe(int i)
    {
        if (i == _re)
        {
            return;
        }

        _re = i;
        Invalidate();
        // The tooltip is reset only when its text actually changes, avoiding flicker on every move
        // within a button.
        string? g = i >= 0 ? GoiYCua(i) : null;
        if (g == _goiYDangDat)
        {
            return;
        }

        _goiYDangDat = g;
        _tip.Active = false;                 // bật/tắt lại để ToolTip nhận gợi ý mới
        _tip.SetToolTip(this, g);
        _tip.Active = g != null;
    }


    internal void DoiMauMirovia()
    {
        foreach (var a in _anh.Values)
        {
            a.Dispose();
        }

        _anh.Clear();
        Invalidate();
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (e.Button != MouseButtons.Left)
        {
            return;
        }

        int i = NutTai(e.Location);
        // Pressing a disabled button or empty space records no press.
        _nhan = i >= 0 && SangCua(i) ? i : -1;
        Invalidate();
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        if (e.Button != MouseButtons.Left)
        {
            return;
        }

        int nhan = _nhan;
        _nhan = -1;
        Invalidate();
        // Fires only if release happens over the same button and it is still enabled, so dragging
        // off cancels the click.
        if (nhan >= 0 && NutTai(e.Location) == nhan && SangCua(nhan))
        {
            _nut[nhan].Lam?.Invoke(ModifierKeys);
        }
    }

    /// <summary>Bấm nút theo tên; trả false nếu không có nút hoặc nút đang tắt.</summary>
    internal bool Bam(string ten, Keys phim = Keys.None)
    {
        // Same enabled check as a mouse click, so disabled buttons cannot be triggered by name
        // either.
        int i = _nut.FindIndex(n => n.Ten == ten);
        if (i < 0 || !SangCua(i))
        {
            return false;
        }

        _nut[i].Lam?.Invoke(phim);
        return true;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            XoaAnh();
            _tip.Dispose();
        }

        base.Dispose(disposing);
    }
}
