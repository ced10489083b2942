namespace SolbeVel.Map;

/// <summary>Chuyển map / giá trị / chữ sang dự án đang nối: tên hai bên, offset hướng sang bên kia,
/// kiểu chuyển và phần kiểm trục (lớp hz).</summary>
internal sealed partial class MapEditorForm
{
    /// <summary>Test hook: answers the transfer dialog.</summary>
    internal Func<HopChuyenMap, DialogResult>? HopChuyenMapThay;
    /// <summary>Set while a batch transfer must not ask about differing axes.</summary>
    private bool _khongHoiTrucX;
    /// <summary>Prefix of a single-map transfer message; batch summaries strip it.</summary>
    internal const string TIEN_TO_CHUYEN = "Transfer map: ";

    /// <summary>Test hook: answers the differing-axis question.</summary>
    internal Func<string, TraLoiTrung>? HoiTrucXThay;

    /// <summary>Asks what to do about a differing axis of a transferred map (Yes / No / Skip / all / Cancel).</summary>
    private TraLoiTrung HoiTrucX(string cau)
    {
        if (HoiTrucXThay is not null) return HoiTrucXThay(cau);
        using var hop = new HopMapTrung(cau, false, true);
        hop.ShowDialog(this);
        return hop.TraLoi;
    }

    /// <summary>The offset from this project to the other side: address there = address here + offset.
    /// Side A holds Δ, so side B reads it negated.</summary>
    private long LechSangKia()
    {
        var kn = _ketNoi;
        if (kn == null || !DangNoi(_duAn)) return _cmpB != null ? _delta : 0;
        return ReferenceEquals(kn.A, _duAn) ? _delta : -TrongDuAn(kn.A, () => _delta);
    }

    /// <summary>File name and open version of this project.</summary>
    private string TenDuAnRo() => Path.GetFileName(_luuRa ?? _pr?.Path ?? _img?.Path ?? "") + " (" + VersionNoi() + ")";

    /// <summary>The name of the other side, read on this side.</summary>
    private string TenDuAnKia()
    {
        var kn = _ketNoi;
        if (kn != null && DangNoi(_duAn)) return TrongDuAn(ReferenceEquals(kn.A, _duAn) ? kn.B : kn.A, TenDuAnRo);
        return _cmpB != null ? Path.GetFileName(_cmpB.Path ?? "") : "—";
    }

    /// <summary>The direction line of the transfer dialog: this project → the other one.</summary>
    private string DongChieuChuyen() => TenDuAnRo() + "  →  " + TenDuAnKia();

    /// <summary>Name of a <see cref="LuaChonChuyen.Kieu"/> value.</summary>
    private static string TenKieu(int kieu) => kieu switch
    {
        (int)KieuChuyen.ByteMoiO => "absolute",
        (int)KieuChuyen.SoGiaTang => "difference",
        (int)KieuChuyen.PhanTram => "percent",
        _ => "nothing",
    };

    /// <summary>A scaled value rounded to a whole number, held inside the long range (NaN gives 0).</summary>
    private static long CatPhanTram(double v) =>
        double.IsNaN(v) ? 0 : v >= long.MaxValue ? long.MaxValue : v <= long.MinValue ? long.MinValue : (long)Math.Round(v, MidpointRounding.AwayFromZero);

    /// <summary>Whether "Copy text infos" may give the target the source's Type: both must be of the
    /// same kind (single value, curve, or map; a map and its 2D inverse count as one kind).</summary>
    private static bool KieuDoiDuoc(uint nguon, uint dich)
    {
        static int Lop(uint t) => t switch { 2 => 1, 3 => 2, 4 or 5 => 3, _ => 0 };
        return Lop(nguon) != 0 && Lop(nguon) == Lop(dich);
    }

    /// <summary>Why raw bytes or annotations of this project cannot be changed now; null = they can.</summary>
    private string? ChanChinhSuaTho()
        => _hex?.ShowOrig == true ? "viewing the Original — turn off Org first. Nothing changed." : LyDoGhi(BeltaNix.App.ViecGhi.SuaTho);

    /// <summary>A check that this project (still open and working on <paramref name="pr"/>) keeps the
    /// comments / markers it has now.</summary>
    private Func<bool> ChotGhiChuDuAn(OlsProject? pr)
    {
        var duAn = _duAn; var ds = pr?.GhiChu; var chup = SaoGhiChu(ds);
        return () => pr != null && duAn != null && _cacDuAn.Contains(duAn) && TrongDuAn(duAn, () => ReferenceEquals(_pr, pr))
            && ReferenceEquals(pr.GhiChu, ds) && GhiChuGiong(pr.GhiChu, chup);
    }

    /// <summary>Two paths name the same file (full path, case ignored); an unusable path never matches.</summary>
    internal static bool CungFile(string a, string b)
    {
        try { return string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException or System.Security.SecurityException) { return false; }
    }

    /// <summary>One map transfer: the axes are compared with the target before the map is written.</summary>
    private sealed partial class hz
    {
        internal MapEditorForm edg;
        /// <summary>Offset from the source to the target image.</summary>
        internal long lech;
        internal string what = "", tenNguon = "";
        internal byte[]? nguon;
        /// <summary>Whether the contents are transferred (only then axes are compared).</summary>
        internal bool noiDung;
        internal List<string> cau = [];

        /// <summary>The offset, nearest to <paramref name="lech"/>, at which <paramref name="image"/> holds
        /// the axis points <paramref name="diemNguon"/>; null when they are nowhere.</summary>
        internal long? TimTrucGanNhat(byte[] image, OlsAxis t, byte[] diemNguon, long lech)
        {
            long? tot = null;
            for (long p = 0; p + t.DoDaiByte <= image.Length; p++)
            {
                if (image[p] != diemNguon[0] || DiemTruc(image, t, p) is not { } d || !d.AsSpan().SequenceEqual(diemNguon)) continue;
                long o = p - t.Addr;
                if (tot == null || Math.Abs(o - lech) < Math.Abs(tot.Value - lech)) tot = o;
            }
            return tot;
        }
    }
}
