namespace SolbeVel.Map;
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

/// Cửa sổ con liền mảng.
internal sealed class CuaSoCon : Control {
    /// <summary>
    /// Client area below the caption and inside the border. OnLayout resizes it, and it is hidden
    /// while the window is minimised.
    /// </summary>
    internal readonly Panel NoiDung;
    private bool _bat;
    private TrangThaiCuaSo _trangThai;
    internal static readonly Color TieuDeBat = Color.FromArgb(0, 120, 215);
    internal static readonly Color TieuDeTat = Color.FromArgb(213, 218, 225);
    private static readonly Color DongDo = Color.FromArgb(232, 17, 35);
    private string _tieuDe = "";
    private bool _hien = true;
    private Rectangle _khungThuong;
    /// <summary>
    /// Unrounded copy of KhungThuong, so that repeated DPI scaling does not pile up rounding error.
    /// </summary>
    private RectangleF _khungChuaLamTron;
    internal Func<Control?>? TieuDiemKhiBamKhung;
    private Nut _nutTro;
    private Nut _nutNhan;
    private Mep _keo;
    private bool _dangKeo;
    private Point _chuotGoc;
    private Rectangle _khungGoc;

    /// Hiện nút thu nhỏ trên thanh tiêu đề.
    internal bool CoNutThuNho { get; set; } = true;

    internal bool CoNutPhongTo { get; set; } = true;

    internal bool CoNutDong { get; set; } = true;

    /// <summary>
    /// Double buffering plus user painting lets the caption, border and buttons be drawn in one
    /// pass without flicker.
    /// </summary>
    internal CuaSoCon(string tieuDe = "") {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw
            | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint, true);
        NoiDung = new Panel {
            Margin = Padding.Empty,
            BackColor = Color.Black
        };
        Controls.Add(NoiDung);
        Font = new Font("Segoe UI", 9f);
        // Hooks the content panel and every control added to it later, so that clicks or focus
        // anywhere inside ask for activation.
        MocKichHoat(NoiDung);
        TieuDe = tieuDe;
    }

    /// Chữ tiêu đề hiển thị trên thanh tiêu đề.
    internal string TieuDe {
        get => _tieuDe;
        set {
            // Null is stored as an empty string, so painting and AccessibleName never see null.
            if (value == null) {
                value = "";
            }
            if (value == _tieuDe) {
                return;
            }
            _tieuDe = value;
            // Đặt AccessibleName trùng chữ hiển thị để trình đọc màn hình đọc được tiêu đề.
            AccessibleName = value;
            Invalidate();
        }
    }

    internal bool DangBat {
        get => _bat;
        set {
            if (_bat == value) {
                return;
            }
            _bat = value;
            Invalidate();
        }
    }

    internal TrangThaiCuaSo TrangThai {
        get => _trangThai;
        set {
            if (_trangThai == value) {
                return;
            }
            _trangThai = value;
            // A minimised window keeps only its caption, so the content is hidden rather than
            // shrunk to zero.
            NoiDung.Visible = value != TrangThaiCuaSo.ThuNho;
            PerformLayout();
            Invalidate();
        }
    }

    internal bool Hien {
        get => _hien;
        set {
            if (_hien == value) {
                return;
            }
            _hien = value;
            // HienDoi fires only on a real change, because the early return skips setting the same
            // value again.
            Visible = value;
            HienDoi?.Invoke(this, EventArgs.Empty);
        }
    }

    internal event EventHandler? HienDoi;

    /// Khung của cửa sổ ở trạng thái thường.
    internal Rectangle KhungThuong {
        get => _khungThuong;
        set {
            _khungThuong = value;
            // Setting the rectangle directly also resets the float copy, so any error carried over
            // from earlier scaling is dropped.
            _khungChuaLamTron = value;
        }
    }

    internal int ThuTu {
        get;
        set;
    }

    internal event EventHandler? YeuCauKichHoat;
    internal event EventHandler? BamDong;
    internal event EventHandler? BamPhongTo;
    internal event EventHandler? BamThuNho;
    internal event EventHandler? DaChinhTay;
    internal int CaoTieuDe => AnTieuDe ? 0 : Font.Height + Ui.Dp(this, MiroviaTheme.Enabled ? 14 : 7);

    /// Ẩn thanh tiêu đề.
    internal bool AnTieuDe {
        get => _anTieuDe;
        set {
            if (_anTieuDe == value) {
                return;
            }
            _anTieuDe = value;
            PerformLayout();
            Invalidate();
        }
    }
    private bool _anTieuDe;

    internal void YeuCauDong() => BamDong?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// A maximised window has no border, so the caption and content run to the edges.
    /// </summary>
    internal int DayVien => TrangThai == TrangThaiCuaSo.PhongTo ? 0 : Ui.Dp(this, MiroviaTheme.Enabled ? 1 : 3);

    /// <summary>
    /// Each button is 1.45 times the caption height, so a 20 px caption gives 29 px buttons.
    /// </summary>
    private int RongNut => (int)Math.Round(CaoTieuDe * 1.45);

    /// <summary>
    /// The minimised size is 190 dp wide and the caption height plus 3 dp of border above and
    /// below.
    /// </summary>
    internal Size CoThuNho => new(Ui.Dp(this, 190), CaoTieuDe + 2 * Ui.Dp(this, 3));

    private Rectangle KhungTieuDe {
        get {
            int day = DayVien;
            return new Rectangle(day, day, Math.Max(0, Width - 2 * day), CaoTieuDe);
        }
    }

    /// <summary>
    /// Buttons are laid out from the right edge, and a hidden button takes no slot. Returns
    /// Rectangle.Empty when the asked-for button is hidden, and callers skip empty rectangles.
    /// </summary>
    private Rectangle KhungNut(Nut n) {
        Rectangle tieuDe = KhungTieuDe;
        int rong = RongNut;
        int tr = tieuDe.Right;
        // Thứ tự từ phải sang như thanh tiêu đề Windows: đóng, rồi phóng to, rồi thu nhỏ.
        if (CoNutDong) {
            tr -= rong;
            if (n == Nut.Dong) {
                return new Rectangle(tr, tieuDe.Top, rong, tieuDe.Height);
            }
        }
        if (CoNutPhongTo) {
            tr -= rong;
            if (n == Nut.PhongTo) {
                return new Rectangle(tr, tieuDe.Top, rong, tieuDe.Height);
            }
        }
        if (CoNutThuNho) {
            tr -= rong;
            if (n == Nut.ThuNho) {
                return new Rectangle(tr, tieuDe.Top, rong, tieuDe.Height);
            }
        }

        return Rectangle.Empty;
    }

    private Nut NutTai(Point p) {
        foreach (Nut n in new[]
        {
            Nut.Dong, Nut.PhongTo, Nut.ThuNho
        }
        ) {
            Rectangle k = KhungNut(n);
            // The IsEmpty check stops a hidden button from being hit-tested.
            if (!k.IsEmpty && k.Contains(p)) {
                return n;
            }
        }

        return Nut.Khong;
    }

    protected override void OnLayout(LayoutEventArgs e) {
        base.OnLayout(e);
        int day = DayVien;
        int cao = CaoTieuDe;
        // Math.Max keeps the content size from going negative when the window is smaller than the
        // border plus caption.
        NoiDung.Bounds = new Rectangle(day, day + cao, Math.Max(0, Width - 2 * day),
            Math.Max(0, Height - 2 * day - cao));
    }

    protected override void OnFontChanged(EventArgs e) {
        base.OnFontChanged(e);
        // Thanh tiêu đề cao theo phông nên phải bố cục lại khi phông đổi.
        PerformLayout();
        Invalidate();
    }

    protected override void ScaleControl(SizeF factor, BoundsSpecified specified) {
        // Skips windows whose normal rectangle was never set, so an empty rectangle is not scaled
        // into a non-empty one.
        if (!KhungThuong.IsEmpty) {
            RectangleF goc = _khungChuaLamTron;
            // Only the axes named in specified are scaled. Scaling from the float copy gives 101 *
            // 1.25 = 126.25 and then back * 0.8 = 101, instead of drifting through 126 * 0.8 =
            // 100.8.
            _khungChuaLamTron = new RectangleF((specified & BoundsSpecified.X) != 0 ? goc.X * factor.Width : goc.X,
                (specified & BoundsSpecified.Y) != 0 ? goc.Y * factor.Height : goc.Y,
                (specified & BoundsSpecified.Width) != 0 ? goc.Width * factor.Width : goc.Width,
                (specified & BoundsSpecified.Height) != 0 ? goc.Height * factor.Height : goc.Height);
            _khungThuong = Rectangle.Round(_khungChuaLamTron);
        }

        base.ScaleControl(factor, specified);
    }

#if !MONO_WINFORMS
    protected override void OnDpiChangedAfterParent(EventArgs e) {
        base.OnDpiChangedAfterParent(e);
        PerformLayout();
        Invalidate();
    }
#endif

    protected override void OnPaint(PaintEventArgs e) {
        Graphics g = e.Graphics;
        Color tieuDe = MiroviaTheme.Enabled
            ? _bat ? MiroviaTheme.Caption : MiroviaTheme.CaptionInactive
            : _bat ? TieuDeBat : TieuDeTat;
        Color chu = MiroviaTheme.Enabled
            ? _bat ? MiroviaTheme.CaptionInk : MiroviaTheme.Muted
            : _bat ? Color.White : Ui.ChromeText;
        using (var nenTd = new SolidBrush(tieuDe)) {
            // The whole client area is filled with the caption colour. The content panel covers
            // everything below the caption, so what stays visible is the caption and the border.
            g.FillRectangle(nenTd, ClientRectangle);
        }

        if (DayVien > 0) {
            using Pen vien = new(ControlPaint.Dark(tieuDe, .15f));
            g.DrawRectangle(vien, 0, 0, Width - 1, Height - 1);
        }

        Rectangle td = KhungTieuDe;
        int bung = td.Left + Ui.Dp(this, 6);
        if (MiroviaTheme.Enabled) {
            using (var diem = new SolidBrush(_bat ? MiroviaTheme.Accent : MiroviaTheme.Muted)) {
                g.FillEllipse(diem, td.Left + Ui.Dp(this, 9), td.Top + (td.Height - Ui.Dp(this, 5)) / 2,
                    Ui.Dp(this, 5), Ui.Dp(this, 5));
            }

            using (var line = new Pen(_bat ? MiroviaTheme.CaptionLine : MiroviaTheme.Line)) {
                g.DrawLine(line, td.Left, td.Bottom - 1, td.Right, td.Bottom - 1);
            }

            bung += Ui.Dp(this, 14);
        }
        // The title must end before the leftmost visible button. A further 4 dp gap is taken off,
        // and the width is clamped at 0 for narrow windows.
        int cuoiNut = td.Right - (CoNutDong ? RongNut : 0)
            - (CoNutPhongTo ? RongNut : 0) - (CoNutThuNho ? RongNut : 0);
        var filmChu = new Rectangle(bung, td.Top, Math.Max(0, cuoiNut - bung - Ui.Dp(this, 4)), td.Height);
        TextRenderer.DrawText(g, _tieuDe, Font, filmChu, chu,
            TextFormatFlags.Left | TextFormatFlags.VerticalCenter
                | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
        foreach (Nut n in new[]
        {
            Nut.ThuNho, Nut.PhongTo, Nut.Dong
        }) {
            VeNut(g, n, chu);
        }
    }

    private void VeNut(Graphics g, Nut n, Color chu) {
        Rectangle k = KhungNut(n);
        if (k.IsEmpty) {
            return;
        }

        // The button background is shown while hovered or while pressed, so a pressed button stays
        // lit after the pointer moves off it.
        if (_nutTro == n || _nutNhan == n) {
            using var nen = new SolidBrush(
                n == Nut.Dong ? DongDo : Color.FromArgb(_bat ? 60 : 40, _bat ? Color.White : Color.Black));
            g.FillRectangle(nen, k);
        }

        Color net = _nutTro == n && n == Nut.Dong ? Color.White : chu;
        // The glyph is at least 6 px so it stays readable at low DPI. nua is half of it, measured
        // from the button centre.
        int co = Math.Max(6, Ui.Dp(this, 9));
        int nua = co / 2;
        int cx = k.Left + k.Width / 2;
        int cy = k.Top + k.Height / 2;
        using var pen = new Pen(net, Math.Max(1f, Ui.Dp(this, 1)));
        switch (n) {
            case Nut.ThuNho:
                g.DrawLine(pen, cx - nua, cy, cx + nua, cy);
                break;
            case Nut.PhongTo:
                if (TrangThai == TrangThaiCuaSo.Thuong) {
                    g.DrawRectangle(pen, cx - nua, cy - nua, co, co);
                } else {
                    int l = Math.Max(2, co / 4);
                    g.DrawRectangle(pen, cx - nua, cy - nua + l, co - l, co - l);
                    g.DrawLine(pen, cx - nua + l, cy - nua, cx + nua, cy - nua);
                    g.DrawLine(pen, cx + nua, cy - nua, cx + nua, cy + nua - l);
                }

                break;
            case Nut.Dong:
                g.DrawLine(pen, cx - nua, cy - nua, cx + nua, cy + nua);
                g.DrawLine(pen, cx - nua, cy + nua, cx + nua, cy - nua);
                break;
        }
    }

    private Mep MepTai(Point p) {
        // Resizing by the edges is possible only in the normal state.
        if (TrangThai != TrangThaiCuaSo.Thuong) {
            return Mep.Khong;
        }
        // The grab band is at least 4 dp even though the themed border is only 1 dp. Near a
        // corner, two flags combine into a diagonal resize.
        int day = Math.Max(DayVien, Ui.Dp(this, 4));
        Mep mep = Mep.Khong;
        if (p.X < day) {
            mep |= Mep.Trai;
        }
        if (p.X >= Width - day) {
            mep |= Mep.Phai;
        }
        if (p.Y < day) {
            mep |= Mep.Tren;
        }
        if (p.Y >= Height - day) {
            mep |= Mep.Duoi;
        }

        return mep;
    }

    private static Cursor TroChuot(Mep mep) {
        switch (mep) {
            case Mep.Trai:
            case Mep.Phai:
                return Cursors.SizeWE;
            case Mep.Tren:
            case Mep.Duoi:
                return Cursors.SizeNS;
            case Mep.Trai | Mep.Tren:
            case Mep.Phai | Mep.Duoi:
                return Cursors.SizeNWSE;
            case Mep.Phai | Mep.Tren:
            case Mep.Trai | Mep.Duoi:
                return Cursors.SizeNESW;
            default:
                return Cursors.Default;
        }
    }

    protected override void OnMouseDown(MouseEventArgs e) {
        base.OnMouseDown(e);
        // Activation is requested for any mouse button, before deciding what the press does.
        YeuCauKichHoat?.Invoke(this, EventArgs.Empty);
        // Focus is moved only when nothing inside already has it, and only to a live, focusable
        // descendant, so a click on the frame does not steal focus from an inner control.
        if (!ContainsFocus &&
            (TieuDiemKhiBamKhung?.Invoke()) is Control tieuDiem &&
            tieuDiem is { IsDisposed: false } && Contains(tieuDiem) && tieuDiem.CanFocus) {
            tieuDiem.Focus();
        }

        if (e.Button != MouseButtons.Left) {
            return;
        }
        Nut n = NutTai(e.Location);
        if (n != Nut.Khong) {
            // A button press only arms the button and captures the mouse. The action runs on
            // release, and only if the pointer is still over the same button.
            _nutNhan = n;
            Invalidate();
            _ = Capture = true;
            return;
        }

        // The start point is kept in screen coordinates because the window moves while dragging,
        // which would shift client coordinates.
        _chuotGoc = PointToScreen(e.Location);
        _khungGoc = Bounds;
        _keo = MepTai(e.Location);
        if (_keo == Mep.Khong) {
            // An edge hit wins over a caption drag. A maximised or minimised window cannot be
            // moved.
            if (KhungTieuDe.Contains(e.Location) && TrangThai == TrangThaiCuaSo.Thuong) {
                _dangKeo = true;
            }
        }
        if (_keo != Mep.Khong || _dangKeo) {
            _ = Capture = true;
        }
    }

    protected override void OnMouseMove(MouseEventArgs e) {
        base.OnMouseMove(e);
        if (_dangKeo || _keo != Mep.Khong) {
            Point p = PointToScreen(e.Location);
            int dx = p.X - _chuotGoc.X;
            int dy = p.Y - _chuotGoc.Y;
            // Kéo mép thì đổi cỡ, kéo thanh tiêu đề thì dời cửa sổ.
            Bounds = _dangKeo ? KhungKeo(dx, dy) : KhungDoiCo(dx, dy);
            return;
        }
        Nut n = NutTai(e.Location);
        if (n != _nutTro) {
            _nutTro = n;
            Invalidate();
        }

        Cursor = n != Nut.Khong ? Cursors.Default : TroChuot(MepTai(e.Location));
    }

    protected override void OnMouseLeave(EventArgs e) {
        base.OnMouseLeave(e);
        if (_nutTro != Nut.Khong) {
            _nutTro = Nut.Khong;
            Invalidate();
        }
        if (!_dangKeo && _keo == Mep.Khong) {
            Cursor = Cursors.Default;
        }
    }

    protected override void OnMouseUp(MouseEventArgs e) {
        base.OnMouseUp(e);
        // The change test must run before the drag flags are cleared. A press with no movement
        // leaves KhungThuong and DaChinhTay untouched.
        bool doi = (_dangKeo || _keo != Mep.Khong) && Bounds != _khungGoc;
        _dangKeo = false;
        _keo = Mep.Khong;
        _ = Capture = false;
        if (doi) {
            // Kích thước mới do người dùng chốt nay là nền tảng chuẩn cho lệnh phóng to/cột/hàng.
            KhungThuong = Bounds;
            DaChinhTay?.Invoke(this, EventArgs.Empty);
        }
        Nut n = _nutNhan;
        _nutNhan = Nut.Khong;
        if (n != Nut.Khong) {
            Invalidate();
            if (NutTai(e.Location) == n) {
                BamNut(n);
            }
        }
    }

    protected override void OnMouseDoubleClick(MouseEventArgs e) {
        base.OnMouseDoubleClick(e);
        // Nhấp đúp thanh tiêu đề để phóng to nhanh cửa sổ con.
        if (e.Button == MouseButtons.Left && KhungTieuDe.Contains(e.Location) && NutTai(e.Location) == Nut.Khong) {
            BamPhongTo?.Invoke(this, EventArgs.Empty);
        }
    }

    private void BamNut(Nut n) {
        switch (n) {
            case Nut.Dong:
                BamDong?.Invoke(this, EventArgs.Empty);
                break;
            case Nut.PhongTo:
                BamPhongTo?.Invoke(this, EventArgs.Empty);
                break;
            case Nut.ThuNho:
                BamThuNho?.Invoke(this, EventArgs.Empty);
                break;
        }
    }

    private enum Nut {
        Khong, ThuNho, PhongTo, Dong
    }

    [Flags]
    private enum Mep {
        Khong = 0,
        Trai = 1,
        Phai = 2,
        Tren = 4,
        Duoi = 8
    }

    private Rectangle KhungKeo(int dx, int dy) {
        Rectangle k = _khungGoc;
        k.Offset(dx, dy);
        if (Parent != null) {
            // Giữ lại bốn mươi dp trong khung làm việc để không đánh mất tiêu đề.
            int chua = Ui.Dp(this, 40);
            Size khung = Parent.ClientSize;
            // At least 40 dp of the window stays inside the workspace horizontally. With a 600 px
            // workspace and a 300 px window, X is held between -260 and 560.
            k.X = Math.Max(chua - k.Width, Math.Min(khung.Width - chua, k.X));
            // The top edge is never above 0, and the caption always stays within the workspace
            // height.
            k.Y = Math.Max(0, Math.Min(Math.Max(0, khung.Height - CaoTieuDe), k.Y));
        }

        return k;
    }

    private Rectangle KhungDoiCo(int dx, int dy) {
        Rectangle k = _khungGoc;
        // Minimum size is 160 dp wide and the caption plus 40 dp high.
        int rongToi = Ui.Dp(this, 160);
        int caoToi = CaoTieuDe + Ui.Dp(this, 40);
        if ((_keo & Mep.Trai) != 0) {
            // When dragging the left edge, the right edge stays fixed, and the left edge stops
            // rongToi short of it.
            int trai = Math.Min(k.Right - rongToi, k.X + dx);
            k.Width = k.Right - trai;
            k.X = trai;
        }
        if ((_keo & Mep.Phai) != 0) {
            k.Width = Math.Max(rongToi, k.Width + dx);
        }
        if ((_keo & Mep.Tren) != 0) {
            // The top edge also cannot pass 0, so the caption cannot be dragged out of the
            // workspace.
            int tren = Math.Max(0, Math.Min(k.Bottom - caoToi, k.Y + dy));
            k.Height = k.Bottom - tren;
            k.Y = tren;
        }
        if ((_keo & Mep.Duoi) != 0) {
            k.Height = Math.Max(caoToi, k.Height + dy);
        }

        return k;
    }

    private const int WM_PARENTNOTIFY = 0x0210;

    protected override void WndProc(ref Message m) {
        // Nhấn chuột trên control con cũng kích hoạt cửa sổ.
        if (m.Msg == WM_PARENTNOTIFY) {
            // The low word of WParam holds the child's message. The values listed are the left,
            // right, middle and X button-down messages and WM_POINTERDOWN, so clicks on child
            // windows also activate this one.
            int sk = (int)((long)m.WParam & 0xFFFF);
            if (sk is 0x201 or 0x204 or 0x207 or 0x20B or 0x246) {
                YeuCauKichHoat?.Invoke(this, EventArgs.Empty);
            }
        }
        base.WndProc(ref m);
    }

    /// <summary>
    /// This runs recursively over existing children, and ControlAdded covers children added later.
    /// Handlers are never removed.
    /// </summary>
    private void MocKichHoat(Control c) {
        c.MouseDown += (s, e) => YeuCauKichHoat?.Invoke(this, EventArgs.Empty);
        c.Enter += (s, e) => YeuCauKichHoat?.Invoke(this, EventArgs.Empty);
        c.ControlAdded += (s, e) => MocKichHoat(e.Control);
        foreach (Control con in c.Controls) {
            MocKichHoat(con);
        }
    }
}
