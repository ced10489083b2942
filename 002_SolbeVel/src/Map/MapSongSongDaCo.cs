using System;
using System.Collections.Generic;
using System.Linq;

namespace SolbeVel.Map
{
    // Tìm các map song song với map gốc: cùng hình (hàng, cột, kiểu ô) và giá trị
    // ô giống hệt hoặc lệch trong ngưỡng cho phép.
    internal static class MapSongSongDaCo
    {
        internal static bool CungHinh(OlsMap a, OlsMap b)
        {
            return a != null && b != null && a.Rows == b.Rows && a.Cols == b.Cols
                && a.Elem == b.Elem && a.Float == b.Float && a.Signed == b.Signed && a.Be == b.Be;
        }

        internal static List<OlsMap> GiongHet(byte[] anh, OlsMap seed, IEnumerable<OlsMap> maps)
        {
            List<OlsMap> ds = new List<OlsMap>();
            var go = MapSimilar.Cells(anh, seed);
            if (go == null || maps == null) return ds;
            foreach (OlsMap ung in maps)
            {
                // The seed itself, null entries and maps of another shape are skipped, so the
                // result never contains the seed.
                if (ung == null || ReferenceEquals(ung, seed) || !CungHinh(seed, ung)) continue;
                var v = MapSimilar.Cells(anh, ung);
                if (v != null && GiongTungO(go, v)) ds.Add(ung);
            }
            return ds;
        }

        // Lý do không gom theo ngưỡng được; null nếu gom được.
        internal static string LyDoKhongNguong(OlsMap seed)
        {
            if (seed == null) return ada.alq.aak();
            if (seed.Float) return null;
            if (seed.Bit || seed.Elem != 2) return ada.alq.aaL();
            // Threshold grouping requires 2-byte, non-bit cells and an even cell count; float maps
            // pass without these checks.
            if (seed.Count % 2 != 0) return ada.alq.aal();
            return null;
        }

        // Mức lệch (%) của map ứng so với gốc: lớn hơn giữa hai lần trung bình sai số
        // và sai số lớn thứ tư. Không ô nào lệch thì 0; quá 100 thì null.
        internal static int? MucRa(double[] goc, double[] v)
        {
            if (goc == null || v == null || goc.Length != v.Length || goc.Length == 0) return null;
            var ra = new List<int>();
            long tong = 0;
            for (int i = 0; i < goc.Length; i++)
            {
                if (goc[i] == v[i]) continue;
                // Values are truncated to whole numbers before the ratio, so a reference of 0.9
                // acts as zero and gives 100.
                long ge = (long)Math.Abs(goc[i]);
                long tc = (long)Math.Abs(v[i] - goc[i]);
                // A difference against a zero reference cell counts as 100%; each cell is capped
                // at 1000% so one cell cannot dominate the sum.
                int rt = ge == 0 ? 100 : (int)Math.Min(1000L, 100L * tc / ge);
                ra.Add(rt);
                tong += rt;
            }
            if (ra.Count == 0) return 0;
            ra.Sort((x, y) => y.CompareTo(x));
            // The divisor is half the cell count plus one, so with 8 cells and a summed percentage
            // of 50 the mean term is 2 * (50 / 5) = 20; integer division truncates both steps.
            long cho = Math.Max(1L, 2L * (tong / (goc.Length / 2 + 1)));
            // Taking the fourth-largest deviation lets up to three outlier cells exceed the
            // threshold without raising the level.
            if (ra.Count >= 4) cho = Math.Max(cho, ra[3]);
            // Levels above 100% yield null, so such maps are never grouped by threshold.
            if (cho > 100) return null;
            return (int)cho;
        }

        // Các map có mức lệch không quá ngưỡng; ngưỡng 0 hoặc map không gom theo
        // ngưỡng được thì chỉ lấy map giống hệt.
        internal static List<OlsMap> TrongNguong(byte[] anh, OlsMap seed, IEnumerable<OlsMap> maps, int nguong)
        {
            // A threshold of zero or less falls back to exact matching.
            if (nguong <= 0 || seed == null || seed.Float || LyDoKhongNguong(seed) != null)
                return GiongHet(anh, seed, maps);
            var ds = new List<OlsMap>();
            foreach (var cap in TinhMuc(anh, seed, maps)) { var m = cap.Map; var r = cap.Muc; if (r != null && r <= nguong) ds.Add(m); }
            return ds;
        }

        // Ngưỡng gợi ý: mức lệch nhỏ nhất trong các map đã tính.
        internal static int MucMacDinh(byte[] anh, OlsMap seed, IEnumerable<OlsMap> maps)
        {
            if (seed == null || seed.Float || LyDoKhongNguong(seed) != null) return 0;
            int? nho = null;
            foreach (var cap in TinhMuc(anh, seed, maps))
            {
                var r = cap.Muc;
                if (r != null && (nho == null || r < nho)) nho = r;
            }
            // Zero means no candidate had a level, so the suggestion equals exact matching.
            return nho ?? 0;
        }

        // Mức lệch của từng map cùng hình; khác hệ số hoặc offset thì chỉ nhận giống hệt.
        private static IEnumerable<(OlsMap Map, int? Muc)> TinhMuc(byte[] anh, OlsMap seed, IEnumerable<OlsMap> maps)
        {
            double[] goc = MapSimilar.Cells(anh, seed);
            if (goc == null || maps == null) yield break;
            foreach (OlsMap ung in maps)
            {
                if (ung == null || ReferenceEquals(ung, seed) || !CungHinh(seed, ung)) continue;
                double[] v = MapSimilar.Cells(anh, ung);
                if (v == null) continue;
                // With a different factor or offset the raw cells are not comparable as
                // percentages, so only exact equality counts, as level 0.
                int? r = ung.Factor != seed.Factor || ung.Offset != seed.Offset
                    ? (GiongTungO(goc, v) ? 0 : (int?)null)
                    : MucRa(goc, v);
                yield return (ung, r);
            }
        }

        private static bool GiongTungO(double[] x, double[] y)
        {
            if (x.Length != y.Length) return false;
            for (int i = 0; i < x.Length; i++)
                if (BitConverter.DoubleToInt64Bits(x[i]) != BitConverter.DoubleToInt64Bits(y[i]) && x[i] != y[i]) return false;
            return true;
        }

        // Số nhóm mới: lớn nhất + 1.
        internal static int SoNhomMoi(IEnumerable<OlsMap> maps)
        {
            int ln = 0;
            if (maps != null)
                foreach (OlsMap m in maps) if (m != null && m.NhomSongSong > ln) ln = m.NhomSongSong;
            // Group numbers start at 1 when no map has a group yet.
            return ln + 1;
        }
    }
}
