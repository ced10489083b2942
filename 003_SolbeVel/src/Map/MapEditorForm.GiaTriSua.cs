using BeltaNix.App;

namespace SolbeVel.Map;

// Value conversion between shown and raw numbers, and the change commands (absolute, relative,
// by edit, cut) on the map table and the hexdump.
internal sealed partial class MapEditorForm : Form
{
    internal Func<HopDoiTheoSua, DialogResult>? HopDoiTheoSuaThay;

    /// <summary>Lowest and highest raw value a cell of the map can hold.</summary>
    private static (double Thap, double Cao) MienTho(OlsMap m)
    {
        if (m.Bit) return (0, 1);
        int bit = Math.Min(64, Math.Max(1, m.Elem) * 8);
        return m.Signed ? (-Math.Pow(2, bit - 1), Math.Pow(2, bit - 1) - 1) : (0, Math.Pow(2, bit) - 1);
    }

    /// <summary>The shown value of a raw value; for float maps the raw value is the stored bit pattern.</summary>
    internal static double ThanhHien(OlsMap m, long tho)
        => m.VatLy(!m.Float ? tho : m.Elem == 4 ? FloatCuaBit(tho) : BitConverter.Int64BitsToDouble(tho));

    /// <summary>The raw value a shown value is stored as, rounded to the nearest step; null when
    /// it is not finite or does not fit the cell.</summary>
    internal static long? ThanhTho(OlsMap m, double v)
    {
        if (m.Float || m.Factor == 0) return ThanhThoCat(m, v);
        double tho = Math.Round(m.ThoTuGiaTri(v), MidpointRounding.AwayFromZero);
        var (thap, cao) = MienTho(m);
        return double.IsNaN(tho) || tho < thap || tho > cao ? null : (long)tho;
    }

    /// <summary>The raw value a shown value is stored as, clamped to the cell; <paramref name="catLe"/>
    /// cuts the fraction (as the map writer does) instead of rounding. Null for values that have no
    /// raw form.</summary>
    internal static long? ThanhThoCat(OlsMap m, double v, bool catLe = false)
    {
        if (double.IsNaN(v) || double.IsInfinity(v) || m.Factor == 0) return null;
        double tho = m.ThoTuGiaTri(v);
        if (double.IsNaN(tho) || double.IsInfinity(tho)) return null;
        if (m.Float)
            return m.Elem == 4 ? BitCuaFloat(Math.Clamp(tho, -float.MaxValue, float.MaxValue)) : BitConverter.DoubleToInt64Bits(tho);
        var (thap, cao) = MienTho(m);
        tho = Math.Clamp(catLe ? OlsMap.VeTho(tho) : Math.Round(tho, MidpointRounding.AwayFromZero), thap, cao);
        return tho >= 9.2e18 ? long.MaxValue : tho <= -9.2e18 ? long.MinValue : (long)tho;
    }

    /// <summary>A raw value clamped to what the cell holds (bit maps: 0 or 1).</summary>
    internal static long KepTho(OlsMap m, long tho)
        => m.Float ? tho : m.Bit ? (tho >= 1 ? 1 : 0) : Raw.Clamp(tho, Math.Max(1, m.Elem), m.Signed);

    /// <summary>A shown value clamped to the range of the cell; with <paramref name="theoBuoc"/> also
    /// cut to the map's raw steps, so it is what the map would store.</summary>
    internal static double CatVeBoi(OlsMap m, double v, bool theoBuoc)
    {
        if (double.IsNaN(v) || double.IsInfinity(v) || m.Factor == 0) return v;
        double tho = m.ThoTuGiaTri(v);
        if (double.IsNaN(tho) || double.IsInfinity(tho)) return v;
        if (m.Float)
            return m.Elem != 4 ? v : m.VatLy(theoBuoc ? (float)Math.Clamp(tho, -float.MaxValue, float.MaxValue) : Math.Clamp(tho, -float.MaxValue, float.MaxValue));
        var (thap, cao) = MienTho(m);
        return m.VatLy(Math.Clamp(theoBuoc ? OlsMap.VeTho(tho) : tho, thap, cao));
    }

    /// <summary>Values closer to 0 than <paramref name="sai"/> count as 0 (rounding noise).</summary>
    internal static double CatVe0(double tho, double sai) => Math.Abs(tho) < sai ? 0 : tho;

    /// <summary>The whole part of a value, kept inside the long range.</summary>
    internal static long CatPhanLe(double v)
        => double.IsNaN(v) ? 0 : v >= 9.2e18 ? long.MaxValue : v <= -9.2e18 ? long.MinValue : (long)Math.Truncate(v);

    /// <summary>Change relative: x + w, or x + w % (of |x| for negative cells when they are to increase).</summary>
    internal static double TuongDoi(double cu, bool phanTram, double w, bool tangAm)
        => !phanTram ? cu + w : cu + (tangAm && cu < 0 ? -cu : cu) * w / 100;

    /// <summary>Change relative of one cell, clamped (and with <paramref name="theoBuoc"/> cut) to the map.</summary>
    internal static double TuongDoiMotO(OlsMap m, double cu, bool phanTram, double w, bool tangAm, bool theoBuoc)
        => CatVeBoi(m, TuongDoi(cu, phanTram, w, tangAm), theoBuoc);

    private static string TenTuongDoi(bool tuGoc, bool phanTram, double w, bool tangAm)
        => "Change relative " + (w >= 0 ? "+" : "") + w.ToString("G6", System.Globalization.CultureInfo.InvariantCulture)
           + (phanTram ? "%" : "") + (tuGoc ? " of the Original" : "") + (phanTram && tangAm ? " (negative cells increase)" : "");

    /// <summary>Keeps the relative-change choices for the next time the dialog opens.</summary>
    private void NhoTuongDoi(HopDoiTuongDoi dlg)
    {
        _tuongDoiPhanTram = dlg.LaPhanTram;
        _tuongDoiTangAm = dlg.TangAm.Checked;
        _tuongDoiW = dlg.W.Text ?? "";
    }

    /// <summary>Change relative on hexdump cells, from the current bytes or from the Original.</summary>
    private void GhiVungHexTuongDoi(IReadOnlyList<long> o, bool tuGoc, bool phanTram, bool tangAm, double w)
    {
        byte[]? goc = null;
        if (tuGoc)
        {
            goc = Moc;
            int e = _hex.SoThuc ? 4 : _hex.Elem;
            if (goc == null || o.Any(at => at + e > goc.Length || _hex.NgoaiMienMocLech(at, e)))
            { Bao("Change relative — the Original does not cover every selected cell; nothing written."); return; }
        }
        if (_hex.SoThuc) GhiVungHexSoThuc(o, x => TuongDoi(x, phanTram, w, tangAm), goc);
        else GhiVungHex(o, goc, (_, x) => DongLenh.Tho(TuongDoi(x, phanTram, w, tangAm)));
    }

    private void LuuTuyetDoi(double v)
    {
        _lichSuTuyetDoi.Remove(v);
        _lichSuTuyetDoi.Insert(0, v);
        if (_lichSuTuyetDoi.Count > 10) _lichSuTuyetDoi.RemoveAt(10);
    }

    /// <summary>Change absolute (=): in the hexdump on its cells, in a map window on the selected cells.</summary>
    private void DoChangeAbsolute()
    {
        if (_page == 0) { DoiTuyetDoiHex(); return; }
        if (!SanSangSuaMap("Change absolute…", out var o)) return;
        var m = _cur!;
        var duAn = _duAn;
        var chot = ChotNguonSua();
        using var dlg = new HopDoiTuyetDoi(_vals[o[0].r, o[0].c], v => ThanhThoCat(m, v), t => ThanhHien(m, t),
            v => SoO(v, m.Precision), m.Bit ? 1 : m.Elem, m.Signed, _lichSuTuyetDoi);
        if ((HopDoiTuyetDoiThay?.Invoke(dlg) ?? dlg.ShowDialog(this)) != DialogResult.OK || double.IsNaN(dlg.GiaTri)) return;
        if (!KiemNguonSua(duAn, chot, dlg.Text)) return;
        double gt = CatVeBoi(m, dlg.GiaTri, true);
        LuuTuyetDoi(gt);
        DatCacOMap(m, o, (_, _) => gt);
        _lanCuoi = () => DatCacOMap(m, o, (_, _) => gt);
        _tenLanCuoi = "Change absolute = " + SoO(gt, m.Precision);
        _wb.Log($"{m.Name}: {_tenLanCuoi} · {o.Count} cells.");
    }

    /// <summary>Change relative (%): in the hexdump on its cells, in a map window on the selected
    /// cells; <paramref name="phanTram"/> preselects add (false) or percent (true).</summary>
    private void DoChangeRelative(bool? phanTram)
    {
        if (_page == 0) { DoiTuongDoiHex(phanTram); return; }
        if (!SanSangSuaMap("Change relative…", out var o)) return;
        var m = _cur!;
        var duAn = _duAn;
        var chot = ChotNguonSua();
        using var dlg = new HopDoiTuongDoi(GiaTriMocMap() != null, phanTram ?? _tuongDoiPhanTram, _tuongDoiW, _tuongDoiTangAm);
        if ((HopDoiTuongDoiThay?.Invoke(dlg) ?? dlg.ShowDialog(this)) != DialogResult.OK || !dlg.DocW()) return;
        if (!KiemNguonSua(duAn, chot, dlg.Text)) return;
        bool tuGoc = dlg.TuGoc, pt = dlg.LaPhanTram, am = dlg.TangOAm;
        double w = dlg.GiaTriW;
        NhoTuongDoi(dlg);
        void Chay()
        {
            var goc = tuGoc ? GiaTriMocMap() : null;
            if (tuGoc && goc == null) { Bao("Change relative — this map lies outside the Original; nothing written."); return; }
            DatCacOMap(m, o, (r, c) => TuongDoiMotO(m, (goc ?? _vals)[r, c], pt, w, am, true));
        }
        Chay();
        _lanCuoi = Chay;
        _tenLanCuoi = TenTuongDoi(tuGoc, pt, w, am);
        _wb.Log($"{m.Name}: {_tenLanCuoi} · {o.Count} cells.");
    }

    /// <summary>Change by edit (/): the selected rectangle changes by the four corners and an
    /// overall amount (add, percent or absolute).</summary>
    private void DoChangeByEdit()
    {
        if (_page == 0) { Bao("Change by edit… (/) in the hexdump — not supported yet; use it in the map window."); return; }
        if (!SanSangSuaMap("Change by edit…", out var o)) return;
        var m = _cur!;
        var duAn = _duAn;
        var chot = ChotNguonSua();
        using var hop = new HopDoiTheoSua();
        if ((HopDoiTheoSuaThay?.Invoke(hop) ?? hop.ShowDialog(this)) != DialogResult.OK || !hop.DocMaTran(out var mt)) return;
        if (!KiemNguonSua(duAn, chot, "Change by edit")) return;
        int phep = hop.Phep;
        HopDoiTheoSua.NhoPhep = phep;
        Array.Copy(mt, HopDoiTheoSua.Nho, mt.Length);
        int r0 = o.Min(x => x.r), c0 = o.Min(x => x.c), h = o.Max(x => x.r) - r0 + 1, w = o.Max(x => x.c) - c0 + 1;
        Func<int, int, double> moi = (r, c) => CatVeBoi(m, HopDoiTheoSua.GiaTri(phep, _vals[r, c], mt, r - r0, c - c0, h, w), true);
        DatCacOMap(m, o, moi);
        _lanCuoi = () => DatCacOMap(m, o, moi);
        _tenLanCuoi = "Change by edit: " + HopDoiTheoSua.TenPhep(phep);
        _wb.Log($"{m.Name}: {_tenLanCuoi} · {o.Count} cells.");
    }

    /// <summary>Writes new values into cells of the open map as one undo step; nothing when that map
    /// is no longer the open one (an Again after switching maps).</summary>
    private void DatCacOMap(OlsMap m, List<(int r, int c)> o, Func<int, int, double> moi)
    {
        if (!ReferenceEquals(_cur, m) || !Ready()) { Bao("Again — the map of the last edit is not the open map."); return; }
        var ds = o.Where(x => x.r < m.Rows && x.c < m.Cols).ToList();
        var gt = ds.Select(x => moi(x.r, x.c)).ToList();
        try { Snapshot(); }
        catch (KhoaGhiException) { return; }
        for (int i = 0; i < ds.Count; i++) _vals[ds[i].r, ds[i].c] = gt[i];
        Commit();
    }

    /// <summary>Cut: copies the selection, then sets its cells to raw 0 (one undo step).</summary>
    private void CatTheoCuaSo()
    {
        if (_page == 0)
        {
            if (!SanSangSuaHex("Cut", out var oh, _hex.SoThuc)) return;
            ChepHex();
            if (_hex.SoThuc) GhiVungHexSoThuc(oh, _ => 0); else GhiVungHex(oh, null, (_, _) => 0);
            return;
        }
        if (!SanSangSuaMap("Cut", out var o)) return;
        ChepTheoCuaSo();
        var m = _cur!;
        DatCacOMap(m, o, (_, _) => ThanhHien(m, 0));
        _wb.Log($"{m.Name}: cut {o.Count} cells (set to raw 0).");
    }

    /// <summary>Again after Interpolate values: the same block, with the options last confirmed in the dialog.</summary>
    private void MaHoaThanhNoiSuy(int r0, int r1, int c0, int c1)
    {
        if (!SanSangSuaMap("Interpolate values…", out _)) return;
        if (_cur!.Float || _cur.Bit || r1 >= _cur.Rows || c1 >= _cur.Cols) { Bao("Again — the interpolated block does not fit this map."); return; }
        var nguon = new double[_cur.Rows, _cur.Cols];
        for (int r = 0; r < _cur.Rows; r++)
        for (int c = 0; c < _cur.Cols; c++) nguon[r, c] = Math.Round(_cur.ThoTuGiaTri(_vals![r, c]));
        var kq = NoiSuy.Tinh(nguon, r0, r1, c0, c1, HopNoiSuy.Nho.Chep(), _cur.X?.Values, _cur.Y?.Values);
        if (kq.GiaTri == null) { Bao("Interpolate values… — " + kq.Cau); return; }
        Snapshot();
        for (int r = r0; r <= r1; r++)
        for (int c = c0; c <= c1; c++)
            _vals![r, c] = ThanhHien(_cur, KepTho(_cur, (long)Math.Clamp(Math.Truncate(kq.GiaTri[r - r0, c - c0]), -9e18, 9e18)));
        Commit();
    }
}
