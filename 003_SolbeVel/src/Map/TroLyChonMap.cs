namespace SolbeVel.Map;

/// <summary>What the selection assistant found: the columns per row, where rows start, the
/// whole rows to select and the map it followed (null when read from the data).</summary>
internal sealed class KetQuaTroLyChon
{
    internal int Cot;
    internal long DauHang;
    internal long? ChonTu, ChonDen;
    internal OlsMap? Map;
}

/// <summary>Support map selection: finds the row layout of a map inside a hexdump selection.</summary>
internal static class TroLyChonMap
{
    /// <summary>A defined map under the selection gives its layout. Otherwise the column count is
    /// the one whose vertically neighbouring cells differ least, clearly less than the other
    /// counts do; the current layout (<paramref name="moiHang"/>, <paramref name="gocHang"/>)
    /// wins a tie. Null when the selection shows no map structure.</summary>
    internal static KetQuaTroLyChon? Doan(byte[] data, long tu, long cuoi, int le, bool be, bool coDau,
        List<OlsMap> maps, int toiDaCot, int moiHang, long gocHang)
    {
        le = Math.Max(1, le);
        if (data == null || tu < 0 || cuoi < tu || cuoi >= data.Length) return null;
        var map = maps?.Where(m => !m.Bit && m.Rows > 1 && m.Cols > 1 && m.KhongDocDuoc == null && m.Elem % le == 0
                && m.Addr <= cuoi && tu < m.Addr + (long)m.ByteLen)
            .OrderByDescending(m => Math.Min(cuoi + 1, m.Addr + (long)m.ByteLen) - Math.Max(tu, m.Addr)).FirstOrDefault();
        if (map != null)
            return new KetQuaTroLyChon
            {
                Cot = (map.ColumnDir ? map.Rows : map.Cols) * map.Elem / le, DauHang = map.Addr,
                ChonTu = map.Addr, ChonDen = map.Addr + map.ByteLen - 1, Map = map,
            };
        long n = Math.Min((cuoi - tu + 1) / le, 1 << 16);
        if (n < 4) return null;
        var v = new double[n];
        for (long i = 0; i < n; i++) v[i] = Raw.Get(data, (int)(tu + i * le), le, be, coDau);
        double Lech(int c)
        {
            double tong = 0;
            for (long i = c; i < n; i++) tong += Math.Abs(v[i] - v[i - c]);
            return tong / (n - c);
        }
        int toiDa = (int)Math.Min(Math.Max(2, toiDaCot), n / 2);
        var diem = Enumerable.Range(2, Math.Max(0, toiDa - 1)).Select(c => (c, d: Lech(c))).ToList();
        if (diem.Count == 0) return null;
        double tot = diem.Min(x => x.d), giua = diem.Select(x => x.d).OrderBy(x => x).ElementAt(diem.Count / 2);
        if (giua <= 0 || tot > giua * 0.5) return null;
        // The smallest column count that is as good: a multiple of the true width scores as well.
        int hienTai = moiHang / le;
        int cot = moiHang > 0 && moiHang % le == 0 && (tu - gocHang) % moiHang == 0 && diem.Any(x => x.c == hienTai && x.d <= tot * 1.1)
            ? hienTai : diem.First(x => x.d <= tot * 1.1).c;
        long hang = n / cot;
        return new KetQuaTroLyChon { Cot = cot, DauHang = tu, ChonTu = tu, ChonDen = tu + hang * cot * le - 1 };
    }
}
