using BeltaNix.App;

namespace SolbeVel.Map;

// The value operations of "Edit multiple maps" on one map's bytes and on its axes.
internal sealed partial class MapEditorForm : Form
{
    /// <summary>Sets every cell to one raw value, written modulo the cell width.</summary>
    internal static void DatMoiO(OlsMap m, byte[] buf, long giaTri)
    {
        for (int i = 0; i < m.Count; i++) Raw.Set(buf, i * m.Elem, m.Elem, m.Be, giaTri);
    }

    /// <summary>Adds a raw amount to every cell, or scales it by (1 + w / 100) cut toward 0;
    /// results below 0 become 0 and the cell width clamps the rest.</summary>
    internal static void CongMoiO(OlsMap m, byte[] buf, long w, bool phanTram)
    {
        for (int i = 0; i < m.Count; i++)
        {
            int ofs = i * m.Elem;
            long cu = Raw.Get(buf, ofs, m.Elem, m.Be, m.Signed);
            double moi = phanTram ? Math.Truncate(cu * (1 + w / 100d)) : (double)cu + w;
            long kq = moi <= 0 ? 0 : moi >= 9.2e18 ? long.MaxValue : (long)moi;
            Raw.Set(buf, ofs, m.Elem, m.Be, Raw.Clamp(kq, m.Elem, m.Signed));
        }
    }

    /// <summary>A plain ROM axis (own address, integer points) whose points can be written.</summary>
    private bool TrucGhiDuoc(OlsAxis? a, List<string> cau, string ten)
    {
        if (a == null) return false;
        if (a.Nhung || a.DataSrc != 1 || a.Float || a.Guong || a.Elem < 1 || a.Count < 1 || a.Factor == 0)
        { cau.Add(ten + ": not a plain ROM axis (embedded, calculated, mirrored or floating-point) — not written."); return false; }
        if ((long)a.Addr + a.DoDaiByte > _pr!.Image.Length) { cau.Add(ten + ": lies outside the image — not written."); return false; }
        return true;
    }

    /// <summary>Writes axis points (raw values from <paramref name="tho"/>) as one undo step; 1 when
    /// the axis changed. An axis shared by several maps is written once (<paramref name="daAp"/>).</summary>
    private int GhiTruc(OlsAxis a, Func<int, long?> tho, HashSet<uint> daAp, List<string> cau, string ten)
    {
        if (!daAp.Add(a.Addr)) return 0;
        var moi = new byte[a.DoDaiByte];
        Buffer.BlockCopy(_pr!.Image, (int)a.Addr, moi, 0, moi.Length);
        for (int j = 0; j < a.Count; j++)
            if (tho(j) is long v) Raw.Set(moi, j * a.Buoc, a.Elem, a.Be, Raw.Clamp(v, a.Elem, a.Signed));
        if (_pr.Image.AsSpan((int)a.Addr, moi.Length).SequenceEqual(moi)) return 0;
        try { SearchReplace(a.Addr, moi); }
        catch (KhoaGhiException e) { cau.Add(ten + ": not written — " + e.Message); return 0; }
        Ols.FillAxis(a, _pr.Image, a.Be);
        return 1;
    }

    /// <summary>Set to this value on an axis: every point gets the raw value.</summary>
    private int DatTruc(OlsAxis? a, long giaTri, HashSet<uint> daAp, List<string> cau, string ten)
        => TrucGhiDuoc(a, cau, ten) ? GhiTruc(a!, _ => giaTri, daAp, cau, ten) : 0;

    /// <summary>Pastes the copied block into the map bytes at (dongDau, cotDau): the raw values when
    /// the cell width matches, else the shown values converted to this map.</summary>
    private void DanOMoiMap(OlsMap m, byte[] buf, KhoiChep khoi, int dongDau, int cotDau, List<string> cau, string ten)
    {
        int ngoai = 0;
        foreach (var (dH, dC, gt, tho) in khoi.O)
        {
            int r = dongDau + dH, c = cotDau + dC;
            if (r >= m.Rows || c >= m.Cols) { ngoai++; continue; }
            long? v = tho is long t && khoi.CoO == m.Elem ? t : ThanhThoCat(m, gt, true);
            if (v is long so) Raw.Set(buf, m.Cell(r, c) * m.Elem, m.Elem, m.Be, KepTho(m, so));
        }
        if (ngoai > 0) cau.Add(ten + ": " + ngoai + " copied cells lie outside the map — not pasted.");
    }

    /// <summary>Pastes the copied block onto an axis: row −1 is the X axis (from column
    /// <paramref name="cotDau"/>), column −1 the Y axis (from row <paramref name="dongDau"/>).</summary>
    private int DanTrucMoiMap(OlsMap m, KhoiChep khoi, int dongDau, int cotDau, HashSet<uint> daAp, List<string> cau, string ten)
    {
        bool laX = dongDau < 0;
        var a = laX ? m.X : m.Y;
        string tenTruc = ten + (laX ? " X axis" : " Y axis");
        if (!TrucGhiDuoc(a, cau, tenTruc)) return 0;
        int dau = laX ? cotDau : dongDau;
        var diem = new Dictionary<int, double>();
        foreach (var (dH, dC, gt, _) in khoi.O)
            if ((laX ? dH : dC) == 0) diem[dau + (laX ? dC : dH)] = gt;
        return GhiTruc(a!, j => diem.TryGetValue(j, out var v) && ThoContents((v - a!.Offset) / a.Factor) is var x
            && Math.Abs(x) < 9e18 ? (long)x : null, daAp, cau, tenTruc);
    }
}
