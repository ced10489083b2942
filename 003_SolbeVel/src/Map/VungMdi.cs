using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using SolbeVel;

namespace SolbeVel.Map;

/// <summary>Vùng trống toàn cục (mặc định #ABABAB; MiroviaTheme.Workspace khi theme bật),
/// nơi các cửa sổ con (`<see cref="CuaSoCon"/>`) đặt vào. Quản lý danh sách + Z-order + kích hoạt,
/// và 4 kiểu xếp:
///   <see cref="Xep.TuDo"/> — vị trí/kích thước tự do, nhớ khung khi rời khỏi "tuỳ chỉnh";
///   <see cref="Xep.PhongTo"/> — phủ kín, chỉ thấy phía trên;
///   <see cref="Xep.Ngang"/> — chia đều chiều ngang;
///   <see cref="Xep.Doc"/> — chia đều chiều dọc.
/// Ngang/Dọc chỉ chia đều cửa sổ <b>đang hiển thị</b>, cửa sổ thu nhỏ không tính.
/// Chủ cửa sổ lắng nghe <see cref="DoiLamViec"/> để biết người đang thao tác.</summary>
internal sealed class VungMdi : Panel
{
    /// <summary>Nền xám AppWorkspace của MDI Form.</summary>
    internal static readonly Color NenXam = SystemColors.AppWorkspace;

    internal enum Xep { TuDo, PhongTo, Ngang, Doc }

    internal VungMdi()
    {
        BackColor = NenXam;
        DoubleBuffered = true;
        Margin = Padding.Empty;
        Padding = Padding.Empty;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        // In classic mode with no frame theming, only the base panel background is painted. The
        // grid, the logo and the Workspace colour are drawn only when MiroviaTheme.Khung is set.
        if (!MiroviaTheme.Khung)
            return;
        e.Graphics.Clear(MiroviaTheme.Workspace);
        if (MiroviaTheme.Enabled ? MiroviaTheme.BitmapBackground : MiroviaTheme.BitmapBackgroundCoDien)
        {
            int buoc = Ui.Dp(this, 24);
            using var luoi = new Pen(MiroviaTheme.Dark ? Color.FromArgb(18, 118, 165, 179) : Color.FromArgb(13, 111, 156, 172));
            for (int y = 0; y < Height; y += buoc)
                e.Graphics.DrawLine(luoi, 0, y, Width, y);
            for (int x = 0; x < Width; x += buoc)
                e.Graphics.DrawLine(luoi, x, 0, x, Height);
        }
        // The logo is drawn only while no child window is visible. One visible window is enough to
        // hide it, even if that window is minimized.
        if (_ds.Any(x => x.Visible))
            return;
        // Below 240x90 dp the logo is skipped entirely rather than drawn cramped.
        if (Width < Ui.Dp(this, 240) || Height < Ui.Dp(this, 90))
            return;
        // The logo is at most 360 dp wide and keeps a 24 dp margin on each side when the panel is
        // narrower than that.
        int rong = Math.Min(Ui.Dp(this, 360), Width - Ui.Dp(this, 48));
        // Height follows width at a fixed proportion. For example, rong 360 gives 360*256/1017.29
        // = 90.59, which truncates to 90.
        int cao = (int)(rong * 256d / 1017.29);
        MiroviaBrand.Draw(e.Graphics, new Rectangle((Width - rong) / 2, (Height - cao) / 2, rong, cao), false, 0.65f);
    }

    /// <summary>Kiểu xếp hiện tại.</summary>
    internal Xep KieuXep { get; private set; } = Xep.TuDo;

    /// <summary>Số sinh bộ đếm thứ tự mở (tie-break khi xếp).</summary>
    private int _dem;
    /// <summary>Chặn gọi lồng: khi XepLai đang đặt bounds cho từng cửa, các sự kiện của cửa con
    /// có thể gọi lại XepLai — lần gọi lồng bị bỏ qua.</summary>
    private bool _dangXep;
    /// <summary>Đang kích hoạt từ Thanh nối (giữ lại <see cref="NguonTruocThanhNoi"/>).</summary>
    private bool _kichHoatTuThanhNoi;

    /// <summary>Danh sách riêng (không dùng <see cref="Control.Controls"/>), theo thứ tự làm việc.</summary>
    private readonly List<CuaSoCon> _ds = new();
    /// <summary>Cửa sổ đang làm việc hiện tại (Active MDI Child).</summary>
    internal CuaSoCon? DangLamViec { get; private set; }
    /// <summary>Cửa sổ đang làm việc trước khi kích hoạt từ Thanh nối.</summary>
    internal CuaSoCon? NguonTruocThanhNoi { get; private set; }

    /// <summary>Kích hoạt cửa sổ mang Thanh nối khi người dùng bấm vào thanh.</summary>
    internal void KichHoatThanhNoi()
    {
        if (_thanhTrai == null)
            return;
        // The ??= keeps the window that was active before the first click on the bar. Repeated bar
        // clicks therefore do not overwrite the source with the bar's own window.
        NguonTruocThanhNoi ??= DangLamViec;
        _kichHoatTuThanhNoi = true;
        try
        {
            KichHoat(_thanhTrai);
        }
        finally
        {
            // The flag is cleared in finally so a throwing activation cannot leave later
            // activations treated as bar-initiated.
            _kichHoatTuThanhNoi = false;
        }
    }

    /// <summary>Các cửa sổ con theo thứ tự mở.</summary>
    internal IReadOnlyList<CuaSoCon> CacCuaSo => _ds.OrderBy(c => c.ThuTu).ToList();

    /// <summary>Bắn khi đổi người làm việc (cửa sổ con đã <see cref="CuaSoCon.DangBat"/>).</summary>
    internal event Action<CuaSoCon>? DoiLamViec;
    /// <summary>Dải cửa sổ theo thứ tự làm việc (cuối = mới kích hoạt nhất).</summary>
    internal IReadOnlyList<CuaSoCon> ThuTuLamViec => _ds.ToList();
    /// <summary>Bắn khi đổi kiểu xếp.</summary>
    internal event Action? DoiKieuXep;

    /// <summary>Thêm một cửa sổ con rồi xếp lại.</summary>
    internal void Them(CuaSoCon c)
    {
        // A null window or one already in the list is ignored, so handlers are never attached
        // twice.
        if (c == null || _ds.Contains(c))
            return;
        // ThuTu only increases, so CacCuaSo keeps opening order even after activation reorders
        // _ds.
        c.ThuTu = ++_dem;
        _ds.Add(c);
        Controls.Add(c);
        c.YeuCauKichHoat += (_, _) => KichHoat(c);
        c.BamPhongTo += (_, _) => DaoPhongTo(c);
        c.BamThuNho += (_, _) => ThuNho(c);
        c.DaChinhTay += (_, _) => ChuyenTuDo();
        // A visibility change re-lays out the panel unless a layout pass is already running, which
        // would otherwise re-enter through the children's own events.
        c.HienDoi += (_, _) => { if (!_dangXep) XepLai(); };
        XepLai();
    }

    /// <summary>Nếu đang xếp ngang/dọc thì ChuyenTuDo (ghi nhớ khung Ngang/Dọc rồi về Tuỳ chỉnh)
    /// trước khi thêm <paramref name="c"/>.</summary>
    internal void ThemNoi(CuaSoCon c)
    {
        if (KieuXep == Xep.Ngang || KieuXep == Xep.Doc)
            ChuyenTuDo();
        Them(c);
    }

    /// <summary>Xếp đúng 2 cửa sổ cạnh nhau: <paramref name="trai"/> bên trái. Vách thường đi giữa miền làm việc;
    /// khi <paramref name="trai"/> đang gắn Thanh nối thì chừa bề rộng thanh. <paramref name="themTrai"/>
    /// là đoạn dịch vách sang phải. Không động cửa khác (giữ khung đã nhớ của chúng).</summary>
    internal void XepCanhNhau(CuaSoCon trai, CuaSoCon phai, int themTrai = 0)
    {
        if (trai == null || phai == null || !_ds.Contains(trai) || !_ds.Contains(phai))
            return;
        // Side-by-side mode has no lower window under the bar, so the tracked lower window is
        // released first.
        DatThanhDuoi(null);
        bool doiKieu = KieuXep != Xep.TuDo;
        // Tile frames are saved before leaving Ngang/Doc, so each untouched window keeps its tiled
        // rectangle as its free frame.
        if (KieuXep == Xep.Ngang || KieuXep == Xep.Doc)
            foreach (var c in _ds)
                if (c.Hien && c.TrangThai == TrangThaiCuaSo.Thuong)
                    c.KhungThuong = c.Bounds; // giữ khung gấp từ tile
        // Any maximized window is dropped to normal, not just the two being placed.
        foreach (var c in _ds)
            if (c.TrangThai == TrangThaiCuaSo.PhongTo)
                c.TrangThai = TrangThaiCuaSo.Thuong; // thoát Phóng to ở bất kỳ cửa nào
        KieuXep = Xep.TuDo;
        var m = VungDung;
        int min = Ui.Dp(this, 160); // bề ngang tối thiểu một nửa
        // The bar's width is reserved only when it belongs to the left window.
        int rongHuu = _khungThanh != null && trai == _thanhTrai ? _rongThanh : 0;
        int chung = m.Width - themTrai - rongHuu;
        int nua = chung / 2;
        // The divider is clamped so each side keeps at least 160 dp. For example, with width 1000,
        // themTrai 0 and rongHuu 200: chung is 800, nua is 400, and the divider sits at
        // Left+max(160, min(640, 400)) = Left+400. The right window then starts at 600 and is 400
        // wide.
        int vach = m.Left + Math.Max(min, Math.Min(m.Width - min - rongHuu, nua + themTrai));
        (trai.TrangThai, phai.TrangThai) = (TrangThaiCuaSo.Thuong, TrangThaiCuaSo.Thuong);
        trai.KhungThuong = new Rectangle(m.Left, m.Top, vach - m.Left, m.Height);
        // The right frame starts after the bar's width and never goes negative in width.
        phai.KhungThuong = new Rectangle(vach + rongHuu, m.Top, Math.Max(0, m.Right - vach - rongHuu), m.Height);
        XepLai();
        // phai is raised first, then activation raises trai. The result is trai on top with phai
        // directly below it.
        phai.BringToFront();
        KichHoat(trai); // trai Z-top + kích hoạt
        trai.BringToFront();
        DatChoThanh();
        if (doiKieu)
            DoiKieuXep?.Invoke();
    }

    /// <summary>Xếp đúng HAI cửa sổ theo hàng trên/dưới. Khi Thanh nối nằm ngang, nó chiếm khe giữa hai cửa;
    /// khi nằm dọc cạnh cửa trên thì chừa bề rộng thanh.</summary>
    internal void XepTrenDuoi(CuaSoCon tren, CuaSoCon duoi)
    {
        if (tren == null || duoi == null || !_ds.Contains(tren) || !_ds.Contains(duoi)) return;
        bool doiKieu = KieuXep != Xep.TuDo;
        if (KieuXep == Xep.Ngang || KieuXep == Xep.Doc)
            foreach (var c in _ds)
                if (c.Hien && c.TrangThai == TrangThaiCuaSo.Thuong)
                    c.KhungThuong = c.Bounds;
        foreach (var c in _ds)
            if (c.TrangThai == TrangThaiCuaSo.PhongTo)
                c.TrangThai = TrangThaiCuaSo.Thuong;
        KieuXep = Xep.TuDo;
        var vung = VungDung;
        int rongHuu = _khungThanh != null && tren == _thanhTrai ? _rongThanh : 0;
        // A horizontal bar takes the gap between the two rows, but it is capped so at least 80 dp
        // remain for the windows. For example, a height of 500 with a bar height of 60 gives ngang
        // 60, caoTren 220, and the lower window at Top+280 with height 220.
        int ngang = _thanhNamNgang ? Math.Min(_caoThanhNgang, Math.Max(0, vung.Height - Ui.Dp(this, 80))) : 0;
        if (_thanhNamNgang)
            rongHuu = 0; // thanh nối dưới không làm hụt bề rộng của vùng tách dọc
        int caoTren = (vung.Height - ngang) / 2;
        int rongChung = Math.Max(0, vung.Width - rongHuu);
        (tren.TrangThai, duoi.TrangThai) = (TrangThaiCuaSo.Thuong, TrangThaiCuaSo.Thuong);
        tren.KhungThuong = new Rectangle(vung.Left, vung.Top, rongChung, caoTren);
        duoi.KhungThuong = new Rectangle(vung.Left, vung.Top + caoTren + ngang, rongChung, vung.Height - caoTren - ngang);
        // The lower window is tracked so the horizontal bar follows its top edge when it moves or
        // resizes.
        DatThanhDuoi(duoi);
        XepLai();
        duoi.BringToFront();
        KichHoat(tren);
        tren.BringToFront();
        DatChoThanh();
        if (doiKieu)
            DoiKieuXep?.Invoke();
    }

    private CuaSoCon? _thanhDuoi;
    private KhungThanhNoi? _khungThanh;
    private CuaSoCon? _thanhTrai;
    private int _rongThanh;
    private bool _thanhNamNgang;
    private int _caoThanhNgang;
    private bool _thanhHien;
    internal CuaSoCon? ThanhDuoi => _thanhDuoi;

    /// <summary>Cửa sổ nằm dưới cửa sổ mang Thanh nối (xếp trên/dưới); theo dõi để đặt lại Thanh nối.</summary>
    private void DatThanhDuoi(CuaSoCon? duoi)
    {
        // Re-setting the same window is a no-op, so handlers are never added twice.
        if (_thanhDuoi == duoi)
            return;
        if (_thanhDuoi != null)
        {
            _thanhDuoi.LocationChanged -= TraiDoi;
            _thanhDuoi.SizeChanged -= TraiDoi;
            _thanhDuoi.VisibleChanged -= TraiDoi;
        }
        _thanhDuoi = duoi;
        if (duoi != null)
        {
            duoi.LocationChanged += TraiDoi;
            duoi.SizeChanged += TraiDoi;
            duoi.VisibleChanged += TraiDoi;
        }
    }

    internal void DatHuongThanhNoi(bool ngang, int cao)
    {
        _thanhNamNgang = ngang;
        _caoThanhNgang = cao;
        DatChoThanh();
    }

    /// <summary>Thanh nối do VungMdi tạo/trả về. VungMdi không dispose nội dung của ứng dụng.</summary>
    internal Control? ThanhNoi => _khungThanh;
    internal bool ThanhNoiHien => _khungThanh != null && _thanhHien;

    /// <summary>Gắn Thanh nối cho cửa sổ <paramref name="trai"/>; thanh nằm ngay dưới cửa đó trong Z-order.</summary>
    internal void GanThanhNoi(Control ruot, CuaSoCon? trai, int rong)
    {
        // Any previous bar is removed before a new one is attached, even when the new arguments
        // are invalid.
        BoThanhNoi();
        if (ruot == null || trai == null || !_ds.Contains(trai))
            return;
        var khung = new KhungThanhNoi();
        // The content is detached from its current parent before it is hosted in the internal
        // frame.
        ruot.Parent?.Controls.Remove(ruot);
        ruot.Dock = DockStyle.Fill;
        ruot.Visible = true;
        khung.Controls.Add(ruot);
        khung.YeuCauKichHoat += (_, _) => KichHoatThanhNoi();
        _khungThanh = khung;
        _thanhTrai = trai;
        _rongThanh = rong;
        // The bar starts hidden. DatChoThanh, which runs from XepLai, decides its visibility.
        _thanhHien = false;
        trai.LocationChanged += TraiDoi;
        trai.SizeChanged += TraiDoi;
        trai.VisibleChanged += TraiDoi;
        Controls.Add(khung);
        XepLai();
    }

    /// <summary>Tháo Thanh nối khỏi VungMdi và trả đối tượng ruột cho chủ thanh; không dispose nội dung.</summary>
    internal Control? BoThanhNoi()
    {
        // Removing the bar always forgets the pre-bar source, even when no bar is attached.
        NguonTruocThanhNoi = null;
        var khung = _khungThanh;
        if (khung == null)
            return null;
        var trai = _thanhTrai;
        _khungThanh = null;
        _thanhTrai = null;
        _rongThanh = 0;
        _thanhNamNgang = false;
        DatThanhDuoi(null);
        if (trai != null)
        {
            trai.LocationChanged -= TraiDoi;
            trai.SizeChanged -= TraiDoi;
            trai.VisibleChanged -= TraiDoi;
        }
        // The content is taken out of the frame before the frame is disposed, so disposing the
        // frame does not dispose the caller's control.
        var ruot = khung.Controls.Count > 0 ? khung.Controls[0] : null;
        if (ruot != null)
            khung.Controls.Remove(ruot);
        Controls.Remove(khung);
        khung.Dispose(); // shell nội bộ; nội dung đã trả cho chủ
        XepLai();
        return ruot;
    }

    private void TraiDoi(object? s, EventArgs e) => DatChoThanh();

    private void DatChoThanh()
    {
        var khung = _khungThanh;
        var trai = _thanhTrai;
        if (khung == null || trai == null)
            return;
        // The bar is shown only while its window is shown and not minimized.
        bool hien = trai.Hien && trai.TrangThai != TrangThaiCuaSo.ThuNho;
        if (_thanhHien != hien || khung.Visible != hien)
        {
            _thanhHien = hien;
            khung.Visible = hien;
        }
        if (!hien)
            return;
        var m = trai.Bounds;
        var duoi = _thanhDuoi;
        // The vertical bar extends down over the lower window when that window is normal, shares
        // the left edge and sits flush below within 1 px. Otherwise it ends at the window's
        // bottom.
        int caoThanh = duoi != null && duoi.Hien && duoi.TrangThai == TrangThaiCuaSo.Thuong && duoi.Left == m.Left
            && Math.Abs(duoi.Top - m.Bottom) <= 1 ? Math.Max(m.Bottom, duoi.Bounds.Bottom) : m.Bottom;
        Rectangle b = _thanhNamNgang
            ? new Rectangle(m.Left, m.Bottom, m.Width, Math.Max(0, (duoi?.Top ?? m.Bottom) - m.Bottom))
            : new Rectangle(m.Right, m.Top, _rongThanh, caoThanh - m.Top);
        // The bar is clipped to the usable area, so it never covers the theme inset or the
        // minimized strip.
        b = Rectangle.Intersect(b, VungDung);
        if (khung.Bounds != b)
            khung.Bounds = b;
        // Giữ đúng một thứ tự: cửa sổ làm việc trên, Thanh nối dưới.
        int iTrai = Controls.GetChildIndex(trai);
        int iThanh = Controls.GetChildIndex(khung);
        // This keeps the bar directly behind its window in Z-order, where a lower child index
        // means nearer the front. If the bar currently sits in front (index lower than the
        // window), removing it shifts the window up by one. For example, with the window at index
        // 3 and the bar at index 1, the target is 2.
        int ke = iThanh < iTrai ? iTrai - 1 : iTrai;
        if (iThanh != ke)
            Controls.SetChildIndex(khung, ke);
    }

    /// <summary>Bỏ cửa sổ khỏi dải (khi đóng): nếu là người đang làm việc thì kích hoạt cửa còn lại hiện được.</summary>
    internal void Bo(CuaSoCon c)
    {
        if (c == null)
            return;
        // The bar is detached before its window is removed, so its handlers and frame do not
        // outlive the window.
        if (c == _thanhTrai)
            BoThanhNoi(); // tháo Thanh nối trước khi bỏ cửa mang nó
        if (!_ds.Remove(c))
            return;
        Controls.Remove(c);
        if (DangLamViec == c)
        {
            DangLamViec = null;
            // Ưu tiên cửa chưa thu nhỏ.
            var con = _ds.LastOrDefault(x => x.Hien && x.TrangThai != TrangThaiCuaSo.ThuNho)
                      ?? _ds.LastOrDefault(x => x.Hien);
            if (con != null)
                KichHoat(con);
        }
        XepLai();
    }

    /// <summary>Kích hoạt một cửa sổ: Z-order lên trên cùng (<c>BringToFront</c>), bật điểm nhấn trên đầu bảng,
    /// phục hồi nếu đang thu nhỏ; nếu đang phóng to/thẻ thì xếp lại.</summary>
    internal void KichHoat(CuaSoCon? c)
    {
        // Any activation that does not come from the bar clears the remembered pre-bar source.
        if (!_kichHoatTuThanhNoi)
            NguonTruocThanhNoi = null;
        if (c == null || !_ds.Contains(c))
            return;
        bool doiLamViec = DangLamViec != c;
        // The partner is moved to the end and raised before c. c then ends last in the working
        // order and on top.
        var doiTac = DoiTacKichHoat?.Invoke(c);
        if (doiTac != null && doiTac != c && _ds.Contains(doiTac))
        {
            _ds.Remove(doiTac);
            _ds.Add(doiTac);
            doiTac.BringToFront();
        }
        _ds.Remove(c);
        _ds.Add(c);
        bool phucHoi = c.TrangThai == TrangThaiCuaSo.ThuNho;
        if (phucHoi)
            c.TrangThai = KieuXep == Xep.PhongTo ? TrangThaiCuaSo.PhongTo : TrangThaiCuaSo.Thuong;
        foreach (var con in _ds)
            con.DangBat = con == c;
        DangLamViec = c;
        // Maximized and tab layouts depend on which window is active, and a restored window needs
        // a frame, so these cases re-run the layout.
        if (KieuXep == Xep.PhongTo || phucHoi || CheDoThe)
            XepLai(); // Thẻ cắt nội dung theo cửa sổ đang bật; đổi kích hoạt phải dựng lại vùng nội dung
        c.BringToFront();
        DatChoThanh();
        // DoiLamViec fires only when the active window actually changes.
        if (doiLamViec)
            DoiLamViec?.Invoke(c);
    }

    /// <summary>Đặt kiểu xếp (và tuỳ chọn kích hoạt một cửa rồi xếp lại).</summary>
    internal void DatXep(Xep x, CuaSoCon? lamViec = null)
    {
        // Choosing any arrangement leaves tab mode without restoring the frames saved when it
        // began.
        if (CheDoThe)
            TatThe(false);
        // Phóng to: LƯU kiểu hiện tại để khôi phục khi bỏ chọn; đổi sang kiểu xếp thường: hạ các cửa đang Phóng to.
        if (x == Xep.PhongTo && KieuXep != Xep.PhongTo)
            _truocPhongTo = KieuXep;
        if (x != Xep.PhongTo && KieuXep == Xep.PhongTo)
            foreach (var c in _ds)
                if (c.TrangThai == TrangThaiCuaSo.PhongTo)
                    c.TrangThai = TrangThaiCuaSo.Thuong; // hạ mọi cửa (không chỉ người đang Active)
        // DoiKieuXep fires only on a real mode change, and it fires after activation and layout.
        bool doi = KieuXep != x;
        KieuXep = x;
        if (lamViec != null)
            KichHoat(lamViec);
        XepLai();
        if (doi)
            DoiKieuXep?.Invoke();
    }

    /// <summary>Đảo phóng to: đang phóng to thì về kiểu lúc trước, không thì phóng to.</summary>
    internal void DaoPhongTo(CuaSoCon c) => DatXep(KieuXep == Xep.PhongTo ? _truocPhongTo : Xep.PhongTo, c);
    /// <summary>
    /// Toggling maximize off before any mode was saved falls back to Ngang.
    /// </summary>
    private Xep _truocPhongTo = Xep.Ngang;

    /// <summary>Xếp chồng: đặt từng cửa sổ (không thu nhỏ) khung tự do 70 % vùng, dịch dần theo chiều cao tiêu đề,
    /// cửa đang làm việc nằm trên cùng.</summary>
    internal void XepChong()
    {
        if (CheDoThe)
            TatThe(false);
        // The cascade follows opening order with the active window moved last, so it is placed
        // deepest and raised last.
        var ds = CacCuaSo.Where(c => c.Hien && c.TrangThai != TrangThaiCuaSo.ThuNho).ToList();
        // Người làm việc lên trên cùng ⇒ Z-order cuối.
        if (DangLamViec != null && ds.Remove(DangLamViec))
            ds.Add(DangLamViec);
        // The step is the first window's title height plus 3 dp. It is 0 when the list is empty,
        // which avoids indexing.
        int buoc = ds.Count == 0 ? 0 : ds[0].CaoTieuDe + Ui.Dp(this, 3);
        var v = VungDung;
        int rong = Math.Max(Ui.Dp(this, 200), (int)(v.Width * .7));
        int cao = Math.Max(Ui.Dp(this, 120), (int)(v.Height * .7));
        for (int i = 0; i < ds.Count; i++)
        {
            var c = ds[i];
            c.TrangThai = TrangThaiCuaSo.Thuong;
            // Offsets wrap around the free slack so cascaded frames stay inside the area. For
            // example, with a 1000x700 area, a 700x490 frame and a step of 26, the slack is
            // min(300, 210)+1 = 211, so window 9 sits at 234 % 211 = 23. Max(1, …) prevents a
            // modulo of zero.
            int k = i * buoc % Math.Max(1, Math.Min(v.Width - rong, v.Height - cao) + 1);
            c.KhungThuong = new Rectangle(v.Left + k, v.Top + k, rong, cao);
        }
        bool doi = KieuXep != Xep.TuDo;
        KieuXep = Xep.TuDo;
        XepLai();
        foreach (var c in ds)
            c.BringToFront();
        DatChoThanh();
        if (doi)
            DoiKieuXep?.Invoke();
    }

    /// <summary>Nhấn nút <see cref="CuaSoCon.BamThuNho"/>: cửa sổ <b>Thu nhỏ</b> thành một nút ở ĐÁY panel.
    /// Người đang làm việc thu nhỏ ⇒ kích hoạt cửa còn lại đang hiện.</summary>
    internal void ThuNho(CuaSoCon c)
    {
        if (c == null)
            return;
        c.TrangThai = TrangThaiCuaSo.ThuNho;
        if (DangLamViec == c)
        {
            // The minimized window itself is excluded. If no other window is showing, DangLamViec
            // stays on c.
            var con = _ds.LastOrDefault(x => x != c && x.Hien && x.TrangThai != TrangThaiCuaSo.ThuNho);
            if (con != null)
                KichHoat(con);
        }
        XepLai();
    }

    /// <summary>Khung tự do cho <b>cửa sổ mới</b>: rộng 37 % vùng (tối thiểu 240dp), lệch dần theo số cửa đang hiện
    /// (kể cả Thanh nối), cao tới đáy vùng; tràn thì quay về góc trên-trái. <see cref="BenKhiMo"/> có thể đặt lại
    /// vị trí ngang và bề rộng.</summary>
    private Rectangle KhungMoi(CuaSoCon moi)
    {
        var v = VungDung;
        int k = Ui.Dp(this, 2);
        int buoc = Ui.Dp(this, 26);
        // The offset counts other showing, non-minimized windows plus the bar when it is visible.
        int nth = _ds.Count(c => c != moi && c.Hien && c.TrangThai != TrangThaiCuaSo.ThuNho) + (ThanhNoiHien ? 1 : 0);
        int rong = Math.Max(Ui.Dp(this, 240), (int)(v.Width * .37));
        var b = new Rectangle(v.Left + k + nth * buoc, v.Top + k + nth * buoc, rong, 0);
        // A frame that would run past the right edge, or leave less than 160 dp of height,
        // restarts at the top-left corner.
        if (b.X + rong > v.Right || b.Y + Ui.Dp(this, 160) > v.Bottom)
            b.Location = new Point(v.Left + k, v.Top + k);
        // Cao tới đáy vùng làm việc.
        b.Height = Math.Max(Ui.Dp(this, 160), v.Bottom - b.Y - k);
        // The owner's rectangle overrides only X and width, and only when its width is positive.
        if (BenKhiMo?.Invoke(moi) is Rectangle r && r.Width > 0)
        {
            b.X = r.Left;
            b.Width = r.Width;
        }
        return b;
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        XepLai();
    }

    /// <summary>Xếp lại theo kiểu hiện tại. <b>Đồng bộ</b> (không <c>BeginInvoke</c>).</summary>
    internal void XepLai()
    {
        // Nested calls from child events during layout are dropped instead of recursing.
        if (_dangXep)
            return;
        _dangXep = true;
        SuspendLayout();
        try
        {
        var hien = CacCuaSo.Where(c => c.Hien).ToList();
        // Cửa thu nhỏ không tham gia xếp; chúng nằm thành dải nút ở đáy panel.
        var conHien = hien.Where(c => c.TrangThai != TrangThaiCuaSo.ThuNho).ToList();
        var thuNho = hien.Where(c => c.TrangThai == TrangThaiCuaSo.ThuNho).ToList();
        var v = VungDung;
        int buoc = 0;
        foreach (var c in thuNho)
        {
            var it = c.CoThuNho;
            // Minimized buttons are laid left to right from x = 0 along the true client bottom,
            // outside the theme inset.
            c.Bounds = new Rectangle(buoc, ClientSize.Height - it.Height, it.Width, it.Height);
            buoc += it.Width;
        }
        if (CheDoThe)
            XepThe(v);
        else
            switch (KieuXep)
        {
            case Xep.PhongTo:
                foreach (var c in conHien)
                {
                    c.TrangThai = TrangThaiCuaSo.PhongTo;
                    c.Bounds = v;
                }
                break;
            case Xep.Ngang:
            case Xep.Doc:
                XepLuoi(conHien, v, KieuXep == Xep.Ngang);
                break;
            default:
                foreach (var c in conHien)
                {
                    c.TrangThai = TrangThaiCuaSo.Thuong;
                    // Cửa chưa có khung riêng mà vùng quá nhỏ ⇒ phủ kín vùng, không ghi nhớ khung.
                    if (c.KhungThuong.IsEmpty && (v.Width < Ui.Dp(this, 300) || v.Height < Ui.Dp(this, 200)))
                    {
                        c.Bounds = v;
                        continue;
                    }
                    if (c.KhungThuong.IsEmpty) c.KhungThuong = KhungMoi(c);
                    c.Bounds = c.KhungThuong;
                }
                break;
        }
        // Khi xếp (không tuỳ chỉnh), cửa mang Thanh nối nhường bề rộng cho thanh.
        var ct = _thanhTrai;
        // In free mode the user's frame is kept as is. In the other arrangements the bar's window
        // gives up the bar's width, but it never shrinks below 80 dp.
        if (_khungThanh != null && ct != null && KieuXep != Xep.TuDo && !CheDoThe
            && conHien.Contains(ct))
        {
            var q = ct.Bounds;
            ct.Bounds = new Rectangle(q.X, q.Y, Math.Max(Ui.Dp(this, 80), q.Width - _rongThanh), q.Height);
        }
        }
        finally
        {
            ResumeLayout(true);
            _dangXep = false;
        }
        // This runs after the guard is released, so raising the window and placing the bar happen
        // once the layout has finished.
        DangLamViec?.BringToFront(); // cửa đang làm lên trên cùng sau khi xếp lại
        DatChoThanh();
    }

    /// <summary>Chia đều chiều ngang (<paramref name="ngang"/>) hay chiều dọc (chia cao) cho từng cửa trong
    /// <paramref name="ds"/>, kề nhau không chồng. Chỉ nhận cửa HIỆN (xem <see cref="XepLai"/>).</summary>
    private static void XepLuoi(List<CuaSoCon> ds, Rectangle v, bool ngang)
    {
        int n = ds.Count;
        for (int i = 0; i < n; i++)
        {
            var c = ds[i];
            c.TrangThai = TrangThaiCuaSo.Thuong;
            Rectangle b;
            if (ngang)
            {
                // Multiplying before dividing makes the pieces sum exactly to the height. For
                // example, 100 split three ways gives 33, 33 and 34.
                int y0 = v.Top + v.Height * i / n, y1 = v.Top + v.Height * (i + 1) / n;
                b = new Rectangle(v.Left, y0, v.Width, y1 - y0);
            }
            else
            {
                int x0 = v.Left + v.Width * i / n, x1 = v.Left + v.Width * (i + 1) / n;
                b = new Rectangle(x0, v.Top, x1 - x0, v.Height);
            }
            c.Bounds = b;
            // Theme: chừa khe nền giữa các cửa kề nhau.
            if (MiroviaTheme.Enabled)
            {
                // With the theme enabled, each inner edge is pulled in by 6 dp, leaving a 12 dp
                // background gap between neighbours. Outer edges stay flush.
                int ngoai = Ui.Dp(c, 6);
                if (ngang)
                    b = Rectangle.FromLTRB(b.Left, b.Top + (i > 0 ? ngoai : 0), b.Right, b.Bottom - (i < n - 1 ? ngoai : 0));
                else
                    b = Rectangle.FromLTRB(b.Left + (i > 0 ? ngoai : 0), b.Top, b.Right - (i < n - 1 ? ngoai : 0), b.Bottom);
                c.Bounds = b;
            }
        }
    }

    #region Chế độ thẻ

    private sealed class NhomThe
    {
        internal readonly List<CuaSoCon> Ds = new();
        internal CuaSoCon? Chon;
        internal DaiThe? Dai;
        /// <summary>
        /// Phan is a relative share. Groups split their space by Phan / the sum of Phan over the
        /// groups that have a visible window.
        /// </summary>
        internal double Phan = 1d;
    }

    /// <summary>Các nhóm thẻ; null khi không ở chế độ thẻ.</summary>
    private List<NhomThe>? _nhomThe;
    /// <summary>Trạng thái + khung của từng cửa lúc bật chế độ thẻ.</summary>
    private Dictionary<CuaSoCon, (TrangThaiCuaSo cu, Rectangle khung)>? _truocThe;
    private Xep _xepTruocThe;
    private bool _nhomTrenDuoi = true;

    internal bool CheDoThe => _nhomThe != null;
    internal int SoNhomTheHien => _nhomThe?.Count(n => n.Ds.Any(c => c.Hien)) ?? 0;
    internal bool NhomTrenDuoi => _nhomTrenDuoi;

    /// <summary>Các cửa sổ con đang hiện CÙNG NHÓM với <paramref name="c"/>.</summary>
    internal IReadOnlyList<CuaSoCon> TheCungNhom(CuaSoCon c) =>
        _nhomThe?.FirstOrDefault(n => n.Ds.Contains(c))?.Ds.Where(x => x.Hien).ToList() ?? (IReadOnlyList<CuaSoCon>)Array.Empty<CuaSoCon>();

    /// <summary>Có thể tách thành hai dải thẻ.</summary>
    internal bool TachDuoc => CheDoThe && _ds.Count(c => c.Hien) >= 2;

    /// <summary>Đảo chế độ thẻ.</summary>
    internal void DaoCheDoThe()
    {
        if (CheDoThe)
            TatThe(true);
        else
            BatThe();
    }

    private void BatThe()
    {
        _xepTruocThe = KieuXep;
        // A normal window in free mode saves its live bounds. Any other window saves its
        // remembered frame, which is what gets restored on exit.
        _truocThe = _ds.ToDictionary(c => c, c => (c.TrangThai, c.TrangThai == TrangThaiCuaSo.Thuong && KieuXep == Xep.TuDo ? c.Bounds : c.KhungThuong));
        var nhom = new NhomThe();
        nhom.Ds.AddRange(CacCuaSo);
        nhom.Chon = DangLamViec;
        _nhomThe = new List<NhomThe> { nhom };
        _nhomTrenDuoi = true;
        XepLai();
        DoiKieuXep?.Invoke();
    }

    /// <summary>Tắt chế độ thẻ; <paramref name="traLai"/> thì trả khung/trạng thái/kiểu xếp lúc bật.</summary>
    private void TatThe(bool traLai)
    {
        if (!CheDoThe)
            return;
        foreach (var nhom in _nhomThe!)
            if (nhom.Dai != null)
            {
                Controls.Remove(nhom.Dai);
                nhom.Dai.Dispose();
            }
        _nhomThe = null;
        foreach (var c in _ds)
        {
            c.AnTieuDe = false;
            // Tab mode hid the unselected windows, so visibility is reset from Hien.
            c.Visible = c.Hien;
            if (traLai && _truocThe != null && _truocThe.TryGetValue(c, out var tt))
            {
                c.TrangThai = tt.cu;
                // An empty saved frame does not overwrite the current remembered frame.
                if (!tt.khung.IsEmpty)
                    c.KhungThuong = tt.khung;
            }
            else if (c.TrangThai == TrangThaiCuaSo.PhongTo)
                c.TrangThai = TrangThaiCuaSo.Thuong;
        }
        _truocThe = null;
        if (traLai)
            KieuXep = _xepTruocThe;
        XepLai();
        if (traLai)
            DoiKieuXep?.Invoke();
    }

    /// <summary>Tách cửa sổ đang làm thành dải thẻ riêng, <c>Trên/Dưới</c> hay cạnh dải cũ.</summary>
    internal bool TachThe(bool trenDuoi)
    {
        if (!TachDuoc || DangLamViec == null)
            return false;
        var c = DangLamViec!;
        int i = _nhomThe!.FindIndex(n => n.Ds.Contains(c));
        if (i < 0)
            return false;
        var goc = _nhomThe[i];
        goc.Ds.Remove(c);
        if (goc.Chon == c)
            goc.Chon = goc.Ds.LastOrDefault(x => x.Hien);
        // The new group takes half of the source group's share, so the total share stays the same.
        var moi = new NhomThe { Phan = goc.Phan / 2, Chon = c };
        goc.Phan /= 2;
        moi.Ds.Add(c);
        _nhomThe.Insert(i + 1, moi);
        _nhomTrenDuoi = trenDuoi;
        XepLai();
        return true;
    }

    /// <summary>Thả thẻ vào dải thẻ khác tại điểm màn hình <paramref name="p"/>, rồi kích hoạt cửa đó.</summary>
    internal bool ThaThe(CuaSoCon c, Point p)
    {
        if (!CheDoThe || c == null)
            return false;
        var goc = _nhomThe!.FirstOrDefault(n => n.Ds.Contains(c));
        // Only strips of groups with a visible window are hit-tested, and the test uses screen
        // coordinates.
        var dich = _nhomThe.FirstOrDefault(n => n.Dai != null && n.Ds.Any(x => x.Hien) && n.Dai.RectangleToScreen(n.Dai.ClientRectangle).Contains(p));
        if (goc == null || dich == null || dich == goc)
            return false;
        goc.Ds.Remove(c);
        if (goc.Chon == c)
            goc.Chon = goc.Ds.LastOrDefault(x => x.Hien);
        int v = dich.Dai!.ViTriTha(dich.Dai.PointToClient(p));
        // The insertion index is clamped to the target list's bounds.
        dich.Ds.Insert(Math.Max(0, Math.Min(v, dich.Ds.Count)), c);
        dich.Chon = c;
        KichHoat(c);
        XepLai();
        return true;
    }

    /// <summary>Chia vùng cho các nhóm thẻ; mỗi nhóm có dải thẻ ở trên và chỉ hiện cửa đang chọn (phóng to).</summary>
    private void XepThe(Rectangle v)
    {
        // Windows no longer in the panel are pruned from the groups, and windows not yet in any
        // group join the active group or the first visible one.
        foreach (var nhom in _nhomThe!)
            nhom.Ds.RemoveAll(c => !_ds.Contains(c));
        var nhomHien = _nhomThe.FirstOrDefault(n => n.Ds.Contains(DangLamViec!)) ?? _nhomThe.FirstOrDefault(n => n.Ds.Any(c => c.Hien)) ?? _nhomThe[0];
        foreach (var c in CacCuaSo)
            if (!_nhomThe.Any(n => n.Ds.Contains(c)))
                nhomHien.Ds.Add(c);
        if (DangLamViec != null && _nhomThe.FirstOrDefault(x => x.Ds.Contains(DangLamViec)) is { } actV)
            actV.Chon = DangLamViec;
        var thamGia = _nhomThe.Where(n => n.Ds.Any(c => c.Hien)).ToList();
        // Boundaries come from rounding the cumulative fraction, so adjacent groups share an edge
        // with no gap or overlap.
        double tong = thamGia.Sum(n => n.Phan), luy = 0;
        foreach (var nhom in _nhomThe)
        {
            if (!thamGia.Contains(nhom))
            {
                foreach (var cc in nhom.Ds)
                { cc.AnTieuDe = true; cc.Visible = false; }
                if (nhom.Dai != null)
                    nhom.Dai.Visible = false;
                continue;
            }
            double ke = luy + nhom.Phan / tong;
            var vNhom = _nhomTrenDuoi
                ? Rectangle.FromLTRB(v.Left, v.Top + (int)Math.Round(v.Height * luy), v.Right, v.Top + (int)Math.Round(v.Height * ke))
                : Rectangle.FromLTRB(v.Left + (int)Math.Round(v.Width * luy), v.Top, v.Left + (int)Math.Round(v.Width * ke), v.Bottom);
            luy = ke;
            // An invalid or hidden selection falls back to the last visible window in the group.
            if (nhom.Chon == null || !nhom.Ds.Contains(nhom.Chon) || !nhom.Chon.Hien)
                nhom.Chon = nhom.Ds.LastOrDefault(c => c.Hien);
            if (nhom.Dai == null)
            {
                nhom.Dai = new DaiThe(this, nhom);
                Controls.Add(nhom.Dai);
            }
            int cao = nhom.Dai.CaoDai;
            // The strip is never taller than its group. The content area starts below it and may
            // be empty.
            nhom.Dai.Bounds = new Rectangle(vNhom.Left, vNhom.Top, vNhom.Width, Math.Min(cao, vNhom.Height));
            nhom.Dai.Visible = true;
            nhom.Dai.Invalidate();
            var vNd = Rectangle.FromLTRB(vNhom.Left, Math.Min(vNhom.Bottom, vNhom.Top + cao), vNhom.Right, vNhom.Bottom);
            foreach (var c in nhom.Ds)
            {
                c.AnTieuDe = true;
                if (c.TrangThai != TrangThaiCuaSo.PhongTo)
                    c.TrangThai = TrangThaiCuaSo.PhongTo;
                c.Bounds = vNd;
                // Every window in the group is sized to the content area, but only the selected
                // shown one is visible.
                c.Visible = c.Hien && c == nhom.Chon;
            }
            // The strip is raised above the windows that share its area.
            nhom.Dai.BringToFront();
        }
    }

    /// <summary>Dải thẻ của một nhóm: mỗi thẻ một cửa sổ, thẻ đang chọn có nút đóng, mũi tên mở danh sách;
    /// kéo thẻ sang dải khác để chuyển nhóm.</summary>
    private sealed class DaiThe : Control
    {
        private readonly VungMdi _vung;
        private readonly NhomThe _nhom;
        private readonly List<(CuaSoCon c, Rectangle the, Rectangle dong)> _the = new();
        private Rectangle _muiTen;
        private CuaSoCon? _keo;
        private Point _keoTu;
        private bool _dangKeo;

        internal DaiThe(VungMdi vung, NhomThe nhom)
        {
            _vung = vung;
            _nhom = nhom;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Font = new Font("Segoe UI", 9f);
        }

        internal int CaoDai => Font.Height + Ui.Dp(this, 10);

        private void DungThe(Graphics g)
        {
            _the.Clear();
            int x = Ui.Dp(this, 2);
            int cao = Height;
            int coDong = Ui.Dp(this, 16);
            int le = Ui.Dp(this, 10);
            // Each tab is at most an equal share of the width minus 24 dp for the arrow, but never
            // under 80 dp. It is also capped at 460 dp.
            int toiDa = Math.Max(Ui.Dp(this, 80), (Width - Ui.Dp(this, 24)) / Math.Max(1, _nhom.Ds.Count(c => c.Hien)));
            foreach (var cs in _nhom.Ds.Where(c => c.Hien))
            {
                // The selected tab is widened to fit its close button.
                int rong = TextRenderer.MeasureText(g, cs.TieuDe, Font).Width + 2 * le + (cs == _nhom.Chon ? coDong + le / 2 : 0);
                rong = Math.Min(rong, Math.Min(toiDa, Ui.Dp(this, 460)));
                var the = new Rectangle(x, Ui.Dp(this, 2), rong, cao - Ui.Dp(this, 2));
                var dong = cs == _nhom.Chon
                    ? new Rectangle(the.Right - le / 2 - coDong, the.Top + (the.Height - coDong) / 2, coDong, coDong)
                    : Rectangle.Empty;
                _the.Add((cs, the, dong));
                x += rong + Ui.Dp(this, 1);
            }
            int muiTen = Ui.Dp(this, 18);
            _muiTen = new Rectangle(Width - muiTen - Ui.Dp(this, 2), (cao - muiTen) / 2, muiTen, muiTen);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            bool nhomLamViec = _nhom.Ds.Contains(_vung.DangLamViec!);
            g.Clear(MiroviaTheme.Enabled ? MiroviaTheme.Workspace : SystemColors.AppWorkspace);
            DungThe(g);
            foreach (var (cs, the, dong) in _the)
            {
                bool chon = cs == _nhom.Chon;
                Color nen = chon ? (nhomLamViec ? CuaSoCon.TieuDeBat : Color.FromArgb(185, 209, 234)) : CuaSoCon.TieuDeTat;
                Color chu = chon && nhomLamViec ? Color.White : Color.Black;
                using (var b = new SolidBrush(nen))
                    g.FillRectangle(b, the);
                var vChu = Rectangle.FromLTRB(the.Left + Ui.Dp(this, 10), the.Top, (dong.IsEmpty ? the.Right : dong.Left) - Ui.Dp(this, 4), the.Bottom);
                TextRenderer.DrawText(g, cs.TieuDe, Font, vChu, chu,
                    TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
                if (!dong.IsEmpty)
                {
                    using var but = new Pen(chu, Math.Max(1, Ui.Dp(this, 1)));
                    int m = Ui.Dp(this, 4);
                    g.DrawLine(but, dong.Left + m, dong.Top + m, dong.Right - m, dong.Bottom - m);
                    g.DrawLine(but, dong.Right - m, dong.Top + m, dong.Left + m, dong.Bottom - m);
                }
            }
            using (var b = new SolidBrush(MiroviaTheme.Enabled ? MiroviaTheme.Ink : SystemColors.ControlText))
            {
                int cx = _muiTen.Left + _muiTen.Width / 2;
                int cy = _muiTen.Top + _muiTen.Height / 2;
                int r = Ui.Dp(this, 4);
                g.FillPolygon(b, new[] { new Point(cx - r, cy - r / 2), new Point(cx + r, cy - r / 2), new Point(cx, cy + r / 2) });
            }
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button != MouseButtons.Left)
                return;
            if (_muiTen.Contains(e.Location))
            {
                MoDanhSach();
                return;
            }
            foreach (var (cs, the, dong) in _the)
            {
                if (!the.Contains(e.Location))
                    continue;
                if (!dong.IsEmpty && dong.Contains(e.Location))
                {
                    cs.YeuCauDong();
                    return;
                }
                _keo = cs;
                _keoTu = e.Location;
                _dangKeo = false;
                _vung.KichHoat(cs);
                return;
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (_keo == null || (e.Button & MouseButtons.Left) == 0)
                return;
            var keo = SystemInformation.DragSize;
            // Dragging starts only after the pointer moves past the system drag size, so a plain
            // click just activates the tab.
            if (!_dangKeo && (Math.Abs(e.X - _keoTu.X) > keo.Width || Math.Abs(e.Y - _keoTu.Y) > keo.Height))
            {
                _dangKeo = true;
                Cursor = Cursors.Hand;
            }
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            // Drag state is cleared before the drop, so a failed drop or a rebuilt layout leaves
            // no stale drag.
            var keo = _keo;
            bool dangKeo = _dangKeo;
            _keo = null;
            _dangKeo = false;
            Cursor = Cursors.Default;
            if (dangKeo && keo != null && e.Button == MouseButtons.Left)
                _vung.ThaThe(keo, PointToScreen(e.Location));
        }

        /// <summary>Vị trí chèn trong nhóm cho điểm thả <paramref name="p"/> (toạ độ dải).</summary>
        internal int ViTriTha(Point p)
        {
            // Tab rectangles are rebuilt with a fresh Graphics, because the last paint may predate
            // changes to the group.
            using (var g = CreateGraphics())
                DungThe(g);
            for (int i = 0; i < _the.Count; i++)
            {
                var the = _the[i].the;
                // A drop before a tab's midpoint inserts before that tab. Past all midpoints, it
                // appends.
                if (the.Left + the.Width / 2 > p.X)
                    return _nhom.Ds.IndexOf(_the[i].c);
            }
            return _nhom.Ds.Count;
        }

        private void MoDanhSach()
        {
            var menu = new ContextMenuStrip();
            foreach (var cs in _nhom.Ds.Where(c => c.Hien))
            {
                var cc = cs;
                // Ampersands are doubled so titles show literally instead of as mnemonics.
                menu.Items.Add(new ToolStripMenuItem(cs.TieuDe.Replace("&", "&&"), null, (_, _) => _vung.KichHoat(cc))
                {
                    Checked = cs == _nhom.Chon
                });
            }
            // Disposal is deferred until the current menu event has finished.
            menu.Closed += (_, _) => BeginInvoke(new Action(menu.Dispose));
            menu.Show(this, new Point(_muiTen.Left, _muiTen.Bottom));
        }

        internal void BamThe(int i, bool dong = false)
        {
            using (var g = CreateGraphics())
                DungThe(g);
            // Out-of-range indices are ignored. Close acts only on a tab that has a close button,
            // which is the selected one.
            if (i < 0 || i >= _the.Count)
                return;
            var (cs, _, nutDong) = _the[i];
            if (dong)
            {
                if (!nutDong.IsEmpty)
                    cs.YeuCauDong();
            }
            else
                _vung.KichHoat(cs);
        }

        internal IReadOnlyList<string> ChuThe => _nhom.Ds.Where(c => c.Hien).Select(c => c.TieuDe).ToList();
    }
    #endregion

    #region Giao tiếp kiểm thử của dải thẻ

    internal IReadOnlyList<string> ChuDaiThe(CuaSoCon c) =>
        _nhomThe?.FirstOrDefault(n => n.Ds.Contains(c))?.Dai?.ChuThe ?? Array.Empty<string>();

    internal void BamTheChoTest(CuaSoCon c, int i, bool dong = false) =>
        _nhomThe?.FirstOrDefault(n => n.Ds.Contains(c))?.Dai?.BamThe(i, dong);

    internal bool TheDangChon(CuaSoCon c) => _nhomThe?.Any(n => n.Chon == c && n.Ds.Any(x => x.Hien)) == true;

    internal Rectangle KhungDaiThe(CuaSoCon c) =>
        _nhomThe?.FirstOrDefault(n => n.Ds.Contains(c))?.Dai?.Bounds ?? Rectangle.Empty;

    private void ChuyenTuDo()
    {
        if (KieuXep == Xep.TuDo || CheDoThe)
            return;
        foreach (var c in _ds)
            if (c.Hien && c.TrangThai == TrangThaiCuaSo.Thuong)
                c.KhungThuong = c.Bounds; // giữ khung gấp từ một tile (Ngang/Dọc)
        KieuXep = Xep.TuDo;
        DoiKieuXep?.Invoke();
    }

    private Rectangle VungDung
    {
        get
        {
            var r = ClientRectangle;
            // With the theme enabled, the usable area is inset by 12 dp on each side.
            if (MiroviaTheme.Enabled)
                r.Inflate(-Ui.Dp(this, 12), -Ui.Dp(this, 12));
            var thu = _ds.FirstOrDefault(c => c.Hien && c.TrangThai == TrangThaiCuaSo.ThuNho);
            // Room for the minimized strip is reserved using the first minimized window's button
            // height.
            if (thu != null)
                r.Height = Math.Max(0, r.Height - thu.CoThuNho.Height); // chừa dải nút thu nhỏ ở đáy
            return r;
        }
    }

    /// <summary>Cho phép chủ đặt vị trí ngang/bề rộng khung của cửa sổ mới.</summary>
    internal Func<CuaSoCon, Rectangle?>? BenKhiMo;
    /// <summary>Cửa sổ đối tác được đưa lên cùng khi kích hoạt một cửa sổ.</summary>
    internal Func<CuaSoCon, CuaSoCon?>? DoiTacKichHoat;
    #endregion
}
