using System.Globalization;
using System.IO;
using System.Text;

namespace SolbeVel.Map;

/// <summary>
/// Creates a script from changed maps and data areas ("Create scripts"): each area becomes a
/// search group (eTimNhom over its original values, or eTimLuoi by map key) with eThay lines for
/// the new values, so WorkScript can replay the changes on another project.
/// </summary>
public static class TaoScript
{
    /// <summary>Names of TuyChonTaoScript.CheDo in index order.</summary>
    public static readonly string[] TEN_CHE_DO = ["Percentual", "Difference", "Absolute"];
    // The eThay mode of each CheDo index.
    private static readonly string[] CHE_DO = ["ethaythenhanban", "ethaythetiemtien", "ethaythenguyen"];
    // "Make larger" stops at this many bytes; more than GIOI_HAN other places are not listed.
    private const int NOI_TOI_DA = 1024, GIOI_HAN = 64 * 1024;
    private const string NL = "\r\n";

    /// <summary>Script kind of an integer cell: 1 byte uint8; 2 and 4 bytes uint16/uint32 little-endian, int16/int32 big-endian.</summary>
    public static string TenDataOrg(int coO, bool be) => coO switch
    {
        1 => "uint8", 2 => be ? "int16" : "uint16", 4 => be ? "int32" : "uint32",
        _ => throw new InvalidDataException("Ô " + coO + " byte không có kiểu script")
    };

    /// <summary>How many distinct byte values the original holds in the area; below 2 it cannot be found reliably.</summary>
    public static int SoGiaTriGoc(VungScript v, byte[] goc)
    {
        var co = new bool[256]; var n = 0;
        for (long p = v.DiaChi, het = Math.Min(v.Den, goc.Length - 1L); p <= het; p++)
            if (!co[goc[p]]) { co[goc[p]] = true; n++; }
        return n;
    }

    /// <summary>
    /// "Make larger": copies of the changed areas grow by one cell on each side until their
    /// original bytes occur nowhere else within ±doLech, never into a map of moiMap that does not
    /// hold the area. Areas still ambiguous at NOI_TOI_DA bytes are counted in bo and left out;
    /// overlapping copies of one layout are merged and keep the first source.
    /// </summary>
    public static List<(VungScript, VungScript g)> NoiRongVaGop(IReadOnlyList<VungScript> vung, byte[] goc, long doLech, ref int bo, IReadOnlyList<OlsMap>? moiMap)
    {
        var lon = new List<(VungScript V, VungScript G)>();
        foreach (var g in vung.Where(x => x.SoODoi > 0))
        {
            var v = g.SaoChep();
            if (NoiRong(v, goc, doLech, moiMap)) lon.Add((v, g)); else bo++;
        }
        var ketQua = new List<(VungScript, VungScript g)>();
        foreach (var (v, g) in lon.OrderBy(x => x.V.DiaChi))
            if (ketQua.Count == 0 || !Gop(ketQua[^1].Item1, v)) ketQua.Add((v, g));
        return ketQua;
    }

    private static bool NoiRong(VungScript v, byte[] goc, long doLech, IReadOnlyList<OlsMap>? moiMap)
    {
        int buoc = v.Bit ? 1 : v.CoO, soO = v.Bit ? 8 : 1;
        // Map bytes are likely tuned differently in the target project, so the area does not grow into them.
        var rao = (moiMap ?? []).Select(m => (Dau: (long)m.Addr, Het: (long)m.Addr + m.ByteLen)).Where(r => r.Het <= v.DiaChi || r.Dau > v.Den).ToList();
        bool Duoc(long dau) => dau >= 0 && dau + buoc <= goc.Length && !rao.Any(r => dau < r.Het && dau + buoc > r.Dau);
        List<long>? khac = null;
        while (v.Den < goc.Length)
        {
            // Other places are listed once the area has two byte values, then only narrowed as it grows.
            if (khac == null) { if (SoGiaTriGoc(v, goc) >= 2) khac = ViTriKhac(v, goc, doLech); }
            else khac = khac.FindAll(o => v.DiaChi + o >= 0 && v.DiaChi + o + v.SoByte <= goc.Length && goc.AsSpan((int)v.DiaChi, (int)v.SoByte).SequenceEqual(goc.AsSpan((int)(v.DiaChi + o), (int)v.SoByte)));
            if (khac is { Count: 0 }) return true;
            bool phai = Duoc(v.Den + 1), trai = Duoc(v.DiaChi - buoc);
            if (v.SoByte >= NOI_TOI_DA || !phai && !trai) return false;
            if (phai) { v.SoO += soO; v.Doi = [.. v.Doi, .. new bool[soO]]; }
            if (trai) { v.DiaChi -= (uint)buoc; v.SoO += soO; v.Doi = [.. new bool[soO], .. v.Doi]; }
        }
        return false;
    }

    /// <summary>Offsets within ±doLech where the area's original bytes occur again; null when there are more than GIOI_HAN.</summary>
    private static List<long>? ViTriKhac(VungScript v, byte[] goc, long doLech)
    {
        var mau = goc.AsSpan((int)v.DiaChi, (int)v.SoByte);
        int tu = (int)Math.Max(0, v.DiaChi - doLech), het = (int)Math.Min(goc.Length, v.DiaChi + doLech + v.SoByte);
        var ds = new List<long>();
        for (int i; tu < het && (i = goc.AsSpan(tu, het - tu).IndexOf(mau)) >= 0; tu += i + 1)
        {
            if (tu + i == v.DiaChi) continue;
            if (ds.Count == GIOI_HAN) return null;
            ds.Add(tu + i - v.DiaChi);
        }
        return ds;
    }

    /// <summary>Merges b into a when they overlap with the same cell layout; a starts first.</summary>
    private static bool Gop(VungScript a, VungScript b)
    {
        if (b.DiaChi > a.Den || a.Bit != b.Bit || a.Float != b.Float || a.Be != b.Be || a.CoO != b.CoO || a.Map != b.Map || !a.Bit && (b.DiaChi - a.DiaChi) % a.CoO != 0) return false;
        var lech = (int)(a.Bit ? 8 * (b.DiaChi - a.DiaChi) : (b.DiaChi - a.DiaChi) / a.CoO);
        var doi = new bool[Math.Max(a.SoO, lech + b.SoO)];
        a.Doi.CopyTo(doi, 0);
        for (int i = 0; i < b.Doi.Length; i++) doi[lech + i] |= b.Doi[i];
        a.SoO = doi.Length; a.Doi = doi; a.TrucDoi = [.. a.TrucDoi, .. b.TrucDoi];
        return true;
    }

    /// <summary>
    /// The script text for the chosen areas. goc is the original image, ban the changed one; Doi
    /// marks the cells to write. Header: version, required map size, eDat checks and the offered
    /// modes (the chosen one first; the others too with ChoDoiCheDo, when they can express every
    /// change). One eTuSau block follows with a search per group (one group for all with
    /// CungDoLech), eSoDong so each group must be unique, eThay per mode at the nearest offset and,
    /// with ChuyenCauTrucMap, the definitions of the maps.
    /// </summary>
    public static string Tao(IReadOnlyList<VungScript> vung, TuyChonTaoScript tc, byte[] goc, byte[] ban, OlsThuocTinh? tt)
    {
        if (goc.Length != ban.Length) throw new ArgumentException("Ảnh gốc và ảnh sửa khác độ dài");
        // Rows: the areas, and after each map its changed axes in the same group.
        var hang = new List<(string Nhom, VungScript V, OlsMap? Map, bool LaTruc)>();
        var k = 0;
        foreach (var v in vung)
        {
            var nhom = "n" + (tc.CungDoLech ? 1 : ++k);
            hang.Add((nhom, v, v.Map, false));
            foreach (var (truc, doi) in v.TrucDoi)
            {
                if (truc.BoQua != 0) throw new InvalidDataException("Trục '" + truc.Name + "' có byte bỏ qua giữa phần tử: script không ghi được");
                hang.Add((nhom, new VungScript { DiaChi = truc.Addr, SoO = truc.Count, CoO = truc.Elem, Be = truc.Be, Float = truc.Float, Doi = doi }, v.Map, true));
            }
        }
        var chon = CHE_DO[Math.Max(0, Math.Min(2, tc.CheDo))];
        var tim = new StringBuilder();
        var thay = CHE_DO.ToDictionary(m => m, m => (StringBuilder?)new StringBuilder());
        var soThay = 0;
        foreach (var (nhom, v, map, laTruc) in hang)
        {
            if (v.SoByte <= 0 || v.Den >= goc.Length) throw new InvalidDataException("Vùng " + Hex(v.DiaChi) + " nằm ngoài ảnh");
            if (v.Float && !v.Bit && v.CoO != 4) throw new InvalidDataException("Vùng " + Hex(v.DiaChi) + ": số thực trong script là 4 byte");
            var kieu = v.DataOrg; var dau = " " + nhom + " " + kieu + " " + Hex(v.DiaChi) + " ";
            double[] a = DocO(v, goc), b = DocO(v, ban);
            bool Doi(int i) => i < v.Doi.Length && v.Doi[i];
            var khoa = map == null ? null : tc.MapTheo == 1 ? map.IdName : tc.MapTheo == 2 ? map.Name : null;
            if (string.IsNullOrWhiteSpace(khoa))
            {
                var khopTron = map != null ? tc.KhopTronMap : tc.KhopTronVung;
                tim.Append("eTimNhom").Append(dau).Append("0x").Append(tc.DoLechToiDa.ToString("X", CultureInfo.InvariantCulture)).Append(' ').Append(tc.DungSai).Append("% ")
                    .Append(Q(string.Join(" ", a.Select((x, i) => khopTron || Doi(i) ? Chu(v, x) ?? "x" : "x")))).Append(NL);
            }
            // The map key finds the group instead of its bytes; its axes go with it.
            else if (!laTruc) tim.Append(tc.MapTheo == 1 ? "eTimLuoi " : "eTimLuoiTen ").Append(nhom).Append(" eTatCaNhao ").Append(Hex(v.DiaChi)).Append(' ').Append(Q(khoa!)).Append(NL);
            if (v.SoODoi == 0) continue;
            soThay++;
            if (v.Float && !v.Bit && Enumerable.Range(0, v.SoO).Any(i => Doi(i) && !double.IsFinite(b[i]))) throw new InvalidDataException("Vùng " + Hex(v.DiaChi) + " có giá trị mới không phải số");
            foreach (var m in CHE_DO)
            {
                var o = Enumerable.Range(0, v.SoO).Select(i => Doi(i) ? GiaTri(v, a[i], b[i], m) : "x").ToList();
                if (o.Contains(null)) thay[m] = null;
                else thay[m]?.Append("eThay").Append(dau).Append("elancan ").Append(m).Append(' ').Append(Q(string.Join(" ", o))).Append(NL);
            }
        }
        var cauTruc = tc.ChuyenCauTrucMap ? hang.Where(h => h.Map != null && !h.LaTruc).ToList() : [];
        if (soThay == 0 && cauTruc.Count == 0) throw new InvalidDataException("Không có thay đổi nào để ghi vào script");
        if (thay[chon] == null) throw new InvalidDataException("Chế độ '" + TEN_CHE_DO[Array.IndexOf(CHE_DO, chon)] + "' không ghi được mọi ô đã đổi (giá trị gốc 0, không phải số, hoặc lệch quá xa)");
        var cheDo = CHE_DO.Where(m => m == chon || tc.ChoDoiCheDo && thay[m] != null).OrderBy(m => m != chon);

        var sb = new StringBuilder("eKiemTraPhienBanScript 5.9.0.0" + NL);
        if (tc.ChiMapHienTai) sb.Append("eYeuCauTepMap ").Append(tc.MapHienTaiCot).Append(' ').Append(tc.MapHienTaiHang).Append(NL);
        foreach (var (kiem, ten, gt) in new[] { (tc.KiemProducer, "nhasanxuat", tt?.VehicleProducer), (tc.KiemChassis, "dongxe", tt?.VehicleSeries), (tc.KiemModel, "kieuxe", tt?.VehicleModel), (tc.KiemSoftwareversion, "phienbanecu", tt?.EcuSoftwareVersion) })
            if (kiem) sb.Append("eDat ").Append(ten).Append(' ').Append(Q(gt ?? "")).Append(NL);
        if (tc.KiemSoftwaresize) sb.Append("eDat kichthuocmap ").Append(goc.Length.ToString(CultureInfo.InvariantCulture)).Append(NL);
        sb.Append("eTiepTucKhiThieuNhom ").Append(string.Join(" ", cheDo)).Append(NL).Append("eTuSau").Append(NL).Append(tim);
        foreach (var n in hang.Select(h => h.Nhom).Distinct()) sb.Append("eSoDong ").Append(n).Append(NL);
        foreach (var m in cheDo) sb.Append(thay[m]);
        foreach (var h in cauTruc) CauTruc(sb, h.Nhom, h.Map!, h.V.DataOrg);
        return sb.Append("eBatSau").Append(NL).ToString();
    }

    /// <summary>Cell values: bits 0/1, integers unsigned, floats widened to double.</summary>
    private static double[] DocO(VungScript v, byte[] anh)
    {
        var o = new double[v.SoO];
        for (int i = 0; i < o.Length; i++)
        {
            var p = (int)(v.DiaChi + (v.Bit ? i / 8 : (long)i * v.CoO));
            o[i] = v.Bit ? (anh[p] >> i % 8) & 1 : v.Float ? Raw.Num(anh, p, 4, v.Be, false, true) : Raw.Get(anh, p, v.CoO, v.Be, false);
        }
        return o;
    }

    /// <summary>A search value; NaN and infinity give null.</summary>
    private static string? Chu(VungScript v, double x)
    {
        if (!v.Float || v.Bit) return ((long)x).ToString(CultureInfo.InvariantCulture);
        if (!double.IsFinite(x)) return null;
        if (x == 0) return "0";
        // The engine prints the float with as many decimals as the value has and compares at 0%,
        // so the value is that same print: 7 significant digits (at most 15 decimals), trailing
        // zeros dropped. 0.1f gives "0.1", 123.4567f "123.4567".
        var s = ((float)x).ToString("F" + Math.Max(0, Math.Min(15, 6 - (int)Math.Floor(Math.Log10(Math.Abs(x))))), CultureInfo.InvariantCulture);
        return s.IndexOf('.') < 0 ? s : s.TrimEnd('0').TrimEnd('.');
    }

    /// <summary>Plain decimal text of a replace value (15 significant digits, never an exponent); null when not finite or out of decimal range.</summary>
    private static string? ChuThuc(double x)
    {
        if (!double.IsFinite(x)) return null;
        try { return ((decimal)x).ToString(CultureInfo.InvariantCulture); }
        catch (OverflowException) { return null; }
    }

    /// <summary>
    /// The eThay value that turns x into y in mode m: the new value, the difference, or the
    /// percent change. Bits are always written as they are. Null when the mode cannot give y back
    /// exactly, e.g. a percent change from 0.
    /// </summary>
    private static string? GiaTri(VungScript v, double x, double y, string m)
    {
        if (v.Bit || m == "ethaythenguyen") return v.Float && !v.Bit ? ChuThuc(y) : ((long)y).ToString(CultureInfo.InvariantCulture);
        if (v.Float)
        {
            // Kept only when the engine's own sum or product gives the new float back: 1677721.5 →
            // 0.000015 as a difference needs more digits than 15.
            var t = m == "ethaythetiemtien" ? ChuThuc(y - x) : x == 0 ? null : ChuThuc((y / x - 1) * 100);
            if (t == null) return null;
            var d = double.Parse(t, CultureInfo.InvariantCulture);
            return (float)(m == "ethaythetiemtien" ? x + d : x * (100d + d) / 100d) == (float)y ? t : null;
        }
        long cu = (long)x, moi = (long)y;
        if (m == "ethaythetiemtien") return (moi - cu).ToString(CultureInfo.InvariantCulture);
        if (cu == 0) return moi == 0 ? "0" : null;
        // The engine floors cu × (100 + s) / 100, so s is rounded to 12 places and nudged up when
        // the floor would land one below: 3 → 4 needs 33.333333333334.
        var s = Math.Round((moi - cu) * 100m / cu, 12);
        if (Math.Floor(cu * (100 + s) / 100) < moi) s += 0.000000000001m;
        return s.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>eDieuChinh … eCanhLe with the keys WorkScript reads back into the same map, its file and index axes included.</summary>
    private static void CauTruc(StringBuilder sb, string nhom, OlsMap m, string kieu)
    {
        void K(string khoa, object gt) => sb.Append("eCachSou ").Append(khoa).Append(' ').Append(Convert.ToString(gt, CultureInfo.InvariantCulture)).Append(NL);
        // A column-wise map is written as "map": WorkScript swaps its sizes and axes back.
        var cot = m.ColumnDir;
        sb.Append("eDieuChinh ").Append(nhom).Append(NL);
        K("eName", Q(m.Name));
        foreach (var (khoa, gt) in new[] { ("eIdName", m.IdName), ("eDesc", m.Desc), ("eUnit", m.Unit), ("eComment", m.Comment) })
            if (!string.IsNullOrWhiteSpace(gt)) K(khoa, Q(gt));
        K("eKieu", cot ? "map" : m.Type switch { 2 => "vector", 4 => "value", _ => "array" });
        K("eKieuDuLieu", kieu); K("eDiaChi", Hex(m.Addr));
        K("eThemHien", cot ? m.Rows : m.Cols); K("eThemBenPhai", cot ? m.Cols : m.Rows);
        K("eArray_X", m.ViewMode switch { 2 => "text", 3 => "wide_text", _ => "array" });
        K("eNhanCot", m.RightSide switch { 0 => "0", 1 => "1", 3 => "text", _ => "array" });
        K("eFactor", R(m.Factor)); K("eOffset", R(m.Offset)); K("ePrecision", Math.Max(-1, Math.Min(8, m.Precision)));
        foreach (var (khoa, co) in new[] { ("eCoDau", m.Signed), ("eDelta", m.Delta), ("ePhanTram", m.PhanTram), ("eBoHeSo", m.BoHeSo), ("eNghichDao", m.NghichDao) })
            if (co) K(khoa, 1);
        Truc(cot ? "eTruc_Y." : "eTruc_X.", m.X, m.SoThuTuCot);
        Truc(cot ? "eTruc_X." : "eTruc_Y.", m.Y, m.SoThuTuHang);
        sb.Append("eCanhLe").Append(NL);

        // Axes read from the image (sources 1, 2, 3, 5 as eCoHuong 2..5) or index axes; embedded axes are not transferred.
        void Truc(string p, OlsAxis? a, OlsAxis? so)
        {
            var tep = a is { Nhung: false, DataSrc: 1 or 2 or 3 or 5 };
            var t = tep ? a : a == null ? so : null;
            if (t == null) return;
            if (tep)
            {
                K(p + "eCoHuong", t.DataSrc == 5 ? 5 : t.DataSrc + 1); K(p + "eAddr", Hex(t.Addr));
                K(p + "eKieuDuLieu", t.Float ? t.Be ? ChanneledType.ThapPhanBe : ChanneledType.ThapPhanLe : TenDataOrg(t.Elem, t.Be));
                if (t.Signed) K(p + "eCoDau", 1);
                if (t.BoQua != 0) K(p + "eBoQuaSauODau", t.BoQua);
            }
            if (!string.IsNullOrWhiteSpace(t.Name)) K(p + "eName", Q(t.Name));
            if (!string.IsNullOrWhiteSpace(t.Unit)) K(p + "eDonVi", Q(t.Unit));
            K(p + "eHeSo", R(t.Factor)); K(p + "eDoDoi", R(t.Offset)); K(p + "ePrecision", Math.Max(-1, Math.Min(8, t.Precision)));
            if (t.Guong) K(p + "eLaXuoiNguoc", 1);
        }
    }

    /// <summary>A quoted token: line breaks become spaces (a script line cannot hold them), quotes are escaped.</summary>
    private static string Q(string s) => "\"" + s.Replace("\r\n", " ").Replace('\r', ' ').Replace('\n', ' ').Replace("\"", "\\\"") + "\"";
    private static string Hex(long v) => "0x" + v.ToString("X", CultureInfo.InvariantCulture);
    private static string R(double d) => d.ToString("R", CultureInfo.InvariantCulture);
}
