using SolbeVel.Map;

namespace BeltaNix.App;

/// <summary>
/// Grid geometry of the 2D map table, used (through <c>using static</c>) by the note frames in
/// MapEditorForm.GhiChuBang.cs. It follows MapEditorForm.OTaiViTri, whose column and row helpers are private there.
/// </summary>
internal static class EditorLoi2D
{
    /// <summary>
    /// The pixel point in table <paramref name="t"/> of grid corner (<paramref name="p"/>,
    /// <paramref name="l"/>) of map <paramref name="m"/>: p counts along a run of consecutive
    /// addresses, l counts runs (the edge coordinates of <see cref="VienGhiChu"/>).
    /// </summary>
    internal static (int X, int Y) als(long p, long l, OlsMap m, DataGridView t)
    {
        var (cot, hang) = MapEditorForm.MepHien(m, p, l);
        return (XCot(t, cot), YHang(t, hang));
    }

    /// <summary>Left edge of map column <paramref name="c"/> (table column c + 1), also when scrolled out of view.</summary>
    static int XCot(DataGridView t, long c)
    {
        int d0 = t.FirstDisplayedScrollingColumnIndex;
        // Mono reports the frozen label column here; the first scrolling column is the next unfrozen one.
        while (d0 >= 0 && d0 < t.Columns.Count - 1 && t.Columns[d0].Frozen) d0++;
        if (d0 < 1 || t.Columns.Count < 2) return 0;
        long x = t.GetColumnDisplayRectangle(0, false).Right - t.FirstDisplayedScrollingColumnHiddenWidth;
        for (long i = d0; i < c + 1; i++) x += i < t.Columns.Count ? t.Columns[(int)i].Width : 0;
        for (long i = c + 1; i < d0; i++) x -= t.Columns[(int)i].Width;
        return (int)Math.Max(-100000, Math.Min(100000, x));
    }

    /// <summary>Top edge of row <paramref name="r"/>; rows outside the view are extrapolated from the first visible row's height.</summary>
    static int YHang(DataGridView t, long r)
    {
        int d0 = t.FirstDisplayedScrollingRowIndex;
        if (d0 < 0) return t.ColumnHeadersHeight;
        long y = t.GetRowDisplayRectangle(d0, false).Y + (r - d0) * t.Rows[d0].Height;
        return (int)Math.Max(-100000, Math.Min(100000, y));
    }
}
