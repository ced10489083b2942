using System.Reflection;
using BeltaNix.App;

namespace SolbeVel.Map;

/// <summary>Dự án làm việc và các dự án cất: trường phiên chép vào/ra <see cref="DuAnMo"/>, chạy tạm trong dự án khác.</summary>
internal sealed partial class MapEditorForm
{
    /// <summary>Dự án làm việc: các trường của form đang là của nó.</summary>
    private DuAnMo? _duAn;
    private int _demDuAn;

    /// <summary>
    /// Giá trị sạch của mỗi trường dự án theo tên, chụp một lần khi form dựng xong dự án đầu
    /// (KhoiTaoNhieuDuAn); dự án mới bắt đầu từ bản sao của chúng.
    /// </summary>
    private Dictionary<string, object?> _bienSach = new(StringComparer.Ordinal);

    /// <summary>Cặp dự án của lần nối cửa sổ gần nhất.</summary>
    private (DuAnMo a, DuAnMo b)? _noiLanTruoc;

    private bool _dangCan3d;
    private bool _nhanDungLai;

    /// <summary>Các trường phiên của một dự án (<see cref="BIEN_DU_AN"/>), tìm theo tên; tên mà form không có thì không giữ gì.</summary>
    private static readonly FieldInfo[] FiDuAn = BIEN_DU_AN
        .Select(ten => typeof(MapEditorForm).GetField(ten, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public))
        .OfType<FieldInfo>().ToArray();

    /// <summary>Cất các trường phiên của form vào <paramref name="duAn"/>.</summary>
    private void CatVao(DuAnMo? duAn)
    {
        if (duAn == null) return;
        foreach (var fi in FiDuAn) duAn.Bien[fi.Name] = fi.GetValue(this);
    }

    /// <summary>Đặt các trường phiên của form theo những gì <paramref name="duAn"/> đã cất.</summary>
    private void LayRa(DuAnMo duAn)
    {
        foreach (var fi in FiDuAn)
            if (duAn.Bien.TryGetValue(fi.Name, out var v)) fi.SetValue(this, v);
    }

    /// <summary>
    /// Chạy <paramref name="viec"/> với các trường của <paramref name="duAn"/> rồi trả lại dự án
    /// làm việc. Trong lúc đó <c>_dangTam</c> &gt; 0: giao diện chung không theo dự án tạm.
    /// </summary>
    internal T TrongDuAn<T>(DuAnMo? duAn, Func<T> viec)
    {
        if (duAn == null || ReferenceEquals(duAn, _duAn)) return viec();
        var cu = _duAn;
        CatVao(cu);
        LayRa(duAn);
        _duAn = duAn;
        _dangTam++;
        try { return viec(); }
        finally
        {
            _dangTam--;
            CatVao(duAn);
            if (cu != null) LayRa(cu);
            _duAn = cu;
        }
    }

    internal void TrongDuAn(DuAnMo? duAn, Action viec) => TrongDuAn(duAn, () => { viec(); return 0; });

    /// <summary>Như <see cref="TrongDuAn{T}"/>, nhưng dự án đã đóng thì không chạy gì và trả lời vì sao.</summary>
    internal (bool ok, string cau) TrongDuAnCua(DuAnMo? duAn, Func<(bool, string)> viec)
        => duAn != null && _cacDuAn.Contains(duAn) ? TrongDuAn(duAn, viec) : (false, "The project was closed meanwhile — nothing written.");

    /// <summary>
    /// Đổi dự án làm việc sang <paramref name="duAn"/> (đã mở). <paramref name="hien"/>: đưa cửa sổ
    /// của nó lên trước; <paramref name="laCuaSo"/>: cửa sổ của nó trong cặp đang nối;
    /// <paramref name="bamVaoThanh"/>/<paramref name="raThanhPhu"/>: tiêu điểm ở lại thanh đang bấm;
    /// <paramref name="woTroi"/>: không vẽ lại trong lúc đổi (chạy nhiều dự án liền nhau);
    /// <paramref name="noiKernel"/>: bên kia của cặp nối theo chế độ xem của dự án này.
    /// </summary>
    internal void KichHoatDuAn(DuAnMo? duAn, bool hien = false, bool bamVaoThanh = false, bool raThanhPhu = false,
        bool woTroi = false, bool noiKernel = false, bool laCuaSo = false)
    {
        if (duAn == null || !_cacDuAn.Contains(duAn)) return;
        var tieuDiem = bamVaoThanh || raThanhPhu ? ActiveControl : null;
        if (!ReferenceEquals(duAn, _duAn))
        {
            if (woTroi) SuspendLayout();
            try
            {
                CatVao(_duAn);
                LayRa(duAn);
                _duAn = duAn;
                SauKhiDoiDuAn();
            }
            finally { if (woTroi) ResumeLayout(); }
        }
        if (laCuaSo && _ketNoi is { } kn && DangNoi(duAn))
            _vung?.KichHoat(ReferenceEquals(kn.A, duAn) ? kn.CuaSoA : kn.CuaSoB);
        else if (hien || laCuaSo)
            _vung?.KichHoat(_page == 0 || _wMap is not { Hien: true } ? _wHex : _wMap);
        if (noiKernel && DangNoi(duAn)) DongBoCheDoNoi(_hexMode, true);
        if (tieuDiem is { IsDisposed: false, CanFocus: true }) tieuDiem.Focus();
    }

    /// <summary>Mở hộp Connect windows với các dự án khác đang mở, rồi nối theo lựa chọn.</summary>
    internal Func<HopChonNoi, DialogResult>? HopNoiThay;

    private void MoHopNoi(List<DuAnMo> khac)
    {
        if (khac.Count == 0) { Bao("Connect windows — open a second project first."); return; }
        var s = new ConnectScope { form = this, nguon = _duAn!, ganNhat = DoiTacLanTruoc(khac), conAnh = new() };
        // Every side's source is latched now, so a side that reloads while the dialog is open drops out.
        foreach (var d in khac.Prepend(s.nguon)) s.conAnh[d] = TrongDuAn(d, s.LockSource);
        var goc = new HopChonNoi.MucNoi(s.nguon, s.OriginInfo());
        var doiTac = khac.Select(d => new HopChonNoi.MucNoi(d, TrongDuAn(d, s.OriginInfo))).ToList();
        using var h = s.h = new HopChonNoi(goc, doiTac, s.IsLatest, s.ComputeOffset, s.ReportNotFound);
        if ((HopNoiThay?.Invoke(h) ?? h.ShowDialog(this)) != DialogResult.OK || h.DangChon?.Khoa is not DuAnMo b || h.Offset is not long lech) return;
        if (!s.IsAlive(s.nguon) || !s.IsAlive(b)) { Bao("The source or selected project changed. Open Connect windows again."); return; }
        NoiTheoLuaChon(s.nguon, b, lech, h.SoTrai, h.SoPhai);
    }

    /// <summary>Nạp lại bảng Differences theo dự án làm việc.</summary>
    private void NapKhacBiet()
    {
        if (_khacBiet is not CuaSoKhacBiet k || k.IsDisposed || _hex == null || _pr?.Image is not { } anh) return;
        var (_, pham, map, _, le) = DocKhacBiet(k);
        int coO = CoOKhacBiet;
        // The window's scope: the visible rows, the selection, the open map, or the whole hexdump.
        (long Tu, long Den)? vung = k.PhamViChon switch
        {
            CuaSoKhacBiet.PhamVi.VungDangThay => _hex.DaiDangThay(),
            CuaSoKhacBiet.PhamVi.VungChon => _hex.VungChon,
            _ => map != null ? (map.Addr, (long)map.Addr + map.ByteLen - 1) : (0, anh.Length - 1),
        };
        var ds = vung is (long tu, long den)
            ? SolbeVel.SoSanh.KhacBiet.Bang(Moc, anh, (int)Math.Max(tu, k.DocTuDiaChi()), k.DocSoToiDa(), DungSaiMocHieuLuc, coO, _hex.Be, _hex.Signed, (int)den + 1, 0, _hex.SoThuc)
            : [];
        k.DatHang(ds, _hex.DisplayBase, pham ?? "", coO, _hex.HexBase ? CuaSoKhacBiet.CoSo.Hex : CuaSoKhacBiet.CoSo.ThapPhan, le);
        k.LyDoKhoa = LyDoGhi(ViecGhi.SuaTho);
    }
}
