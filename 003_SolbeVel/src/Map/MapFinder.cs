using System.Globalization;

namespace SolbeVel.Map;

/// <summary>
/// Blind search for tables in an image: tables with inline axes (a 16-bit point count followed by
/// strictly rising points, the X axis and then an optional Y axis, then the 16-bit cells), scored by
/// size, by having two axes and by how smooth the cells run. Both byte orders are tried; the one
/// that finds more tables wins the vote.
/// </summary>
internal static class MapFinder
{
    private const int TOI_DA_DIEM = 32, TOI_DA_BANG = 2000;

    /// <summary>How the last scan chose its byte order.</summary>
    internal static string LastVote = "";

    internal static List<FoundRegion> Scan(byte[] img)
    {
        var le = Tim(img, false);
        var be = Tim(img, true);
        bool chonBe = be.Count > le.Count;
        LastVote = "byte order vote: " + le.Count + " little-endian vs " + be.Count + " big-endian tables with inline axes"
            + (le.Count + be.Count == 0 ? " — no table found." : " — " + (chonBe ? "big-endian" : "little-endian") + " used.");
        return (chonBe ? be : le).OrderByDescending(r => r.Score).Take(TOI_DA_BANG).ToList();
    }

    private static List<FoundRegion> Tim(byte[] d, bool be)
    {
        var ra = new List<FoundRegion>();
        for (int p = 0; p + 6 <= d.Length; p += 2)
        {
            int nx = U16(d, p, be), sau = p + 2 + 2 * nx;
            if (nx < 2 || nx > TOI_DA_DIEM || !TrucTang(d, p + 2, nx, be)) continue;
            int ny = sau + 2 <= d.Length ? U16(d, sau, be) : 0;
            bool haiTruc = ny >= 2 && ny <= TOI_DA_DIEM && TrucTang(d, sau + 2, ny, be);
            // A single short rising run is too common in code to count as a curve.
            if (!haiTruc && nx < 4) continue;
            int dau = haiTruc ? sau + 2 + 2 * ny : sau, hang = haiTruc ? ny : 1, so = nx * hang;
            if ((long)dau + 2L * so > d.Length) continue;
            var o = new double[so];
            for (int i = 0; i < so; i++) o[i] = U16(d, dau + 2 * i, be);
            double muot = Muot(o, nx, hang);
            if (muot < 0.6) continue;
            ra.Add(new FoundRegion
            {
                Addr = (uint)dau, Len = 2 * so, Be = be, Cells = so, Elem = 2, Cols = nx, Rows = hang,
                X = Truc(d, p + 2, nx, be, "X"), Y = haiTruc ? Truc(d, sau + 2, ny, be, "Y") : null,
                Score = so * muot * (haiTruc ? 2 : 1),
                Why = "X axis at 0x" + (p + 2).ToString("X", CultureInfo.InvariantCulture)
                    + (haiTruc ? ", Y axis at 0x" + (sau + 2).ToString("X", CultureInfo.InvariantCulture) : "")
                    + ", " + (muot * 100).ToString("0", CultureInfo.InvariantCulture) + " % smooth steps",
            });
            p = dau + 2 * so - 2;
        }
        return ra;
    }

    private static int U16(byte[] d, int p, bool be) => be ? d[p] << 8 | d[p + 1] : d[p] | d[p + 1] << 8;

    private static bool TrucTang(byte[] d, int p, int n, bool be)
    {
        if (p + 2 * n > d.Length) return false;
        for (int i = 1; i < n; i++)
            if (U16(d, p + 2 * i, be) <= U16(d, p + 2 * i - 2, be)) return false;
        return true;
    }

    private static OlsAxis Truc(byte[] d, int p, int n, bool be, string ten) => new()
    {
        Addr = (uint)p, Count = n, Elem = 2, Be = be, DataSrc = 1, Name = ten, Unit = "",
        Values = Enumerable.Range(0, n).Select(i => (double)U16(d, p + 2 * i, be)).ToArray(),
    };

    /// <summary>Share of neighbouring cells (along rows and columns) that differ by at most a quarter of the value range; 0 for a flat table.</summary>
    private static double Muot(double[] o, int cot, int hang)
    {
        double tam = o.Max() - o.Min();
        if (tam <= 0) return 0;
        int tot = 0, tong = 0;
        for (int r = 0; r < hang; r++)
            for (int c = 0; c < cot; c++)
            {
                double v = o[r * cot + c];
                if (c + 1 < cot) { tong++; if (Math.Abs(o[r * cot + c + 1] - v) <= tam / 4) tot++; }
                if (r + 1 < hang) { tong++; if (Math.Abs(o[(r + 1) * cot + c] - v) <= tam / 4) tot++; }
            }
        return tong == 0 ? 0 : (double)tot / tong;
    }
}
