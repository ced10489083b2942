/*
 * Scores each row or column of a map by how well its two neighbours predict it, and removes one
 * line without changing the matrix size. ThongKe builds one entry per line, computes errors for
 * inner lines through SaiSoPhanC and flags the minimums through DanhDauNhoNhat, and TuChon then
 * picks from those entries. Bo works separately on the raw long matrix: it drops one line, shifts
 * the rest over it and extrapolates the freed edge line.
 */
using System.Globalization;

namespace SolbeVel.Map;

public sealed class DongBoHangCot
{
    public int ChiSo;
    public string So;

    public double Truc;

    /// <summary>
    /// For inner lines this is the axis span between both neighbours; for edge lines it is the axis
    /// value itself.
    /// </summary>
    public double KhoangCach;

    public double? SaiSoTB;

    public double? SaiSoMax;

    public bool NhoNhatKhoang, NhoNhatTB, NhoNhatMax;
}

public static class BoHangCot
{
    public const string CAU_IT_HANG = "The map needs at least 3 rows / columns in this direction.";

    public const string CAU_TRUC_TRUNG = "The two axis points next to the empty area are equal — the new values cannot be extrapolated.";

    /// <summary>
    /// With hang true the rows of hien are the lines and truc holds one value per row; with false
    /// the lines are columns.
    /// </summary>
    public static List<DongBoHangCot> ThongKe(double[,] hien, double[] truc, bool hang)
    {
        if (hien is null) throw new ArgumentNullException(nameof(hien));
        if (truc is null) throw new ArgumentNullException(nameof(truc));
        int n = hang ? hien.GetLength(0) : hien.GetLength(1);
        if (truc.Length != n)
            throw new ArgumentException("One axis value per row/column is needed.", nameof(truc));

        var ds = new List<DongBoHangCot>(n);
        for (int i = 0; i < n; i++)
        {
            bool bien = i == 0 || i == n - 1;
            var dong = new DongBoHangCot
            {
                ChiSo = i,
                So = (i < n - 1 ? i + 1 : n + 1).ToString(CultureInfo.InvariantCulture),
                Truc = truc[i],
                KhoangCach = bien ? truc[i] : truc[i + 1] - truc[i - 1],
            };
            if (!bien)
                (dong.SaiSoTB, dong.SaiSoMax) = SaiSoPhanC(hien, truc, hang, i);
            ds.Add(dong);
        }
        DanhDauNhoNhat(ds);
        return ds;
    }

    /// <summary>
    /// Predicts each cell of line i by linear interpolation between lines i-1 and i+1 at axis t[i],
    /// and returns the mean and largest absolute deviation. Example: t = 0, 10, 30 with neighbour
    /// cells 2 and 8 gives 2 + 6·10/30 = 4, so an actual 5 deviates by 1.
    /// </summary>
    private static (double TB, double Max) SaiSoPhanC(double[,] a, double[] t, bool hang, int i)
    {
        int nm = hang ? a.GetLength(1) : a.GetLength(0);
        double tong = 0, max = 0;
        for (int j = 0; j < nm; j++)
        {
            double h0 = hang ? a[i - 1, j] : a[j, i - 1];
            double hi = hang ? a[i, j] : a[j, i];
            double h1 = hang ? a[i + 1, j] : a[j, i + 1];
            double muc = h0 + (h1 - h0) * (t[i] - t[i - 1]) / (t[i + 1] - t[i - 1]);
            double lech = Math.Abs(hi - muc);
            tong += lech;
            if (lech > max) max = lech;
        }
        return (tong / nm, max);
    }

    /// <summary>
    /// Minimums come from inner lines only and are compared as three-decimal text, so every line
    /// that rounds to the same text is flagged: 0.1234 and 0.1231 both give 0.123.
    /// </summary>
    private static void DanhDauNhoNhat(List<DongBoHangCot> ds)
    {
        string? khoangNho = null, tbNho = null, maxNho = null;
        double kn = double.MaxValue, tbn = double.MaxValue, mxn = double.MaxValue;
        foreach (var d in ds)
        {
            // Only edge lines lack errors; SaiSoMax is set together with SaiSoTB, so it is
            // non-null past this check.
            if (d.SaiSoTB is null) continue;
            if (d.KhoangCach < kn) { kn = d.KhoangCach; khoangNho = ChuTruc(d.KhoangCach); }
            if (d.SaiSoTB.Value < tbn) { tbn = d.SaiSoTB.Value; tbNho = ChuSaiSo(d.SaiSoTB); }
            if (d.SaiSoMax!.Value < mxn) { mxn = d.SaiSoMax.Value; maxNho = ChuSaiSo(d.SaiSoMax); }
        }
        foreach (var d in ds)
        {
            if (d.SaiSoTB is null) continue;
            d.NhoNhatKhoang = ChuTruc(d.KhoangCach) == khoangNho;
            d.NhoNhatTB = ChuSaiSo(d.SaiSoTB) == tbNho;
            d.NhoNhatMax = ChuSaiSo(d.SaiSoMax) == maxNho;
        }
    }

    /// <summary>
    /// Returns the ChiSo of the inner line with the smallest sum of mean and maximum error, the
    /// first one on ties, or -1 when no inner line exists.
    /// </summary>
    public static int TuChon(IReadOnlyList<DongBoHangCot> ds)
    {
        int tot = -1;
        double nho = double.MaxValue;
        foreach (var d in ds)
        {
            if (d.SaiSoTB is null) continue;
            if (d.SaiSoTB.Value + d.SaiSoMax!.Value < nho)
            {
                nho = d.SaiSoTB.Value + d.SaiSoMax.Value;
                tot = d.ChiSo;
            }
        }
        return tot;
    }

    public static (long[,] Tho, long[] Truc) Bo(long[,] tho, long[] trucTho, bool hang,
                                      int chiSo, bool lenTrai, long trucMoiTho, long min, long max)
    {
        if (tho is null) throw new ArgumentNullException(nameof(tho));
        if (trucTho is null) throw new ArgumentNullException(nameof(trucTho));
        int a = tho.GetLength(0), b = tho.GetLength(1);
        int truc = hang ? a : b;
        int song = hang ? b : a;
        if (trucTho.Length != truc)
            throw new ArgumentException("One axis value per row/column is needed.", nameof(trucTho));
        if (truc < 3) throw new InvalidOperationException(CAU_IT_HANG);
        if (chiSo < 0 || chiSo >= truc) throw new ArgumentOutOfRangeException(nameof(chiSo));

        var tho2 = (long[,])tho.Clone();
        long Gio(int duong, int q) => hang ? tho2[duong, q] : tho2[q, duong];
        void Dat(int duong, int q, long v) { if (hang) tho2[duong, q] = v; else tho2[q, duong] = v; }

        var trucTho2 = (long[])trucTho.Clone();
        int to, cu, goc;
        if (lenTrai)
        {
            for (int i = chiSo; i < truc - 1; i++)
            {
                trucTho2[i] = trucTho2[i + 1];
                for (int q = 0; q < song; q++) Dat(i, q, Gio(i + 1, q));
            }
            // to is the freed line, cu its neighbour and goc the next one in; the new cells
            // continue the slope from goc through cu.
            to = truc - 1;
            cu = truc - 2;
            goc = truc - 3;
        }
        else
        {
            for (int i = chiSo; i > 0; i--)
            {
                trucTho2[i] = trucTho2[i - 1];
                for (int q = 0; q < song; q++) Dat(i, q, Gio(i - 1, q));
            }
            to = 0;
            cu = 1;
            goc = 2;
        }

        if (trucTho2[cu] == trucTho2[goc])
            throw new InvalidOperationException(CAU_TRUC_TRUNG);
        trucTho2[to] = trucMoiTho;
        for (int q = 0; q < song; q++)
        {
            double dc1 = Gio(cu, q), dc2 = Gio(goc, q);
            // Example: goc at axis 20 with cell 100, cu at axis 30 with cell 150, new axis 40: 150
            // + 50·10/10 = 200.
            double hrang = dc1 + (dc1 - dc2) * ((double)trucMoiTho - (double)trucTho2[cu])
                                            / ((double)trucTho2[cu] - (double)trucTho2[goc]);
            // The value is truncated toward zero, then clamped into [min, max].
            Dat(to, q, (long)Math.Max(min, Math.Min(max, Math.Truncate(hrang))));
        }
        return (tho2, trucTho2);
    }

    public static string ChuTruc(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);
    public static string ChuSaiSo(double? v) => v is { } s ? s.ToString("0.###", CultureInfo.InvariantCulture) : "–";
}
