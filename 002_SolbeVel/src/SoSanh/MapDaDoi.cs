using SolbeVel.Map;

namespace SolbeVel.SoSanh;

/// <summary>
/// Một map có giá trị ô khác nhau giữa 2 ảnh.
/// </summary>
sealed class MapDoi
{
    public OlsMap Map;
    public int    SoODoi;             // số ô có giá trị khác nhau
    public int    TongO;              // size của map theo số ô
    public int    ODauTien = -1;      // chỉ số ô đầu tiên khác nhau trong map (-1 nếu không có)
    public double PhanTramO => TongO == 0 ? 0 : SoODoi * 100.0 / TongO;

    public override string ToString() =>
        $"{(string.IsNullOrWhiteSpace(Map?.Name) ? $"@0x{Map?.Addr:X}" : Map.Name)}  ({SoODoi}/{TongO} ô đổi ({PhanTramO:F1}%)";
}

static class MapDaDoi
{
    /// <summary>
    /// Với mỗi map trong <paramref name="maps"/>, so <paramref name="goc"/>[cell] và <paramref name="moi"/>[cell] bằng double có tính kiểu dữ liệu.
    /// Khác \u2192 coi là “ĐƯỢC THAY ĐỔI”.
    /// </summary>
    public static List<MapDoi> Tim(byte[] goc, byte[] moi, IReadOnlyList<OlsMap> maps)
    {
        var ketQua = new List<MapDoi>();
        if (goc == null || moi == null || maps == null) return ketQua;
        int chung = Math.Min(goc.Length, moi.Length);

        foreach (var m in maps)
        {
            // Maps with no cells are skipped and never appear in the result.
            if (m == null || m.Count <= 0) continue;
            // cần map nằm hoàn toàn trong vùng chung của 2 ảnh
            long eOGoc = m.Addr + (long)m.ByteLen;
            // A map that runs past the shorter image is skipped entirely, not partially compared,
            // so edits there are not reported here.
            if (m.Addr >= (ulong)chung || eOGoc > chung) continue;

            int odoi = 0, odau = -1;
            for (int i = 0; i < m.Rows; i++) for (int j = 0; j < m.Cols; j++)
            {
                int cel = m.Cell(i, j);
                // so giá trị đã decode theo kiểu dữ liệu của map.
                double gt = m.RawAt(goc, cel), mt = m.RawAt(moi, cel);
                // Equals on double treats two NaN values as equal, so an unchanged NaN cell is not
                // reported as changed.
                if (gt.Equals(mt)) continue;
                odoi++;
                // ODauTien stores the cell index from Cell(i, j) for the first differing cell in
                // row-major loop order, not its byte address.
                if (odau < 0) odau = cel;
            }
            if (odoi > 0) ketQua.Add(new MapDoi { Map = m, SoODoi = odoi, TongO = m.Count, ODauTien = odau });
        }
        // Output is sorted by map address regardless of input order.
        return ketQua.OrderBy(x => x.Map.Addr).ToList();
    }

    /// <summary>Câu tóm tắt: “3 map đã được thay đổi vì lề lệch “.</summary>
    public static string Cau(int soMapDoi)
        => $"{soMapDoi} map đã được thay đổi vì lề lệch ";

    /// <summary>Số map đã đổi, cộng thêm 1 nếu có byte lệch.</summary>
    public static int SoTheoChuan(int soMapDoi, bool coByteLech) => soMapDoi + (coByteLech ? 1 : 0);
}
