/*
 * Reads measured points (X, Y, value) from semicolon-separated text and relates them to map axes.
 * Doc and DocTep turn text or a Latin-1 file into points, with SoDau reading the leading number of
 * each field; LocGanNhat keeps the points nearest to grid nodes, and ChiSoLe turns an axis value
 * into a fractional index.
 */
using System.Text;

using System.Globalization;

namespace SolbeVel.Map;

public readonly record struct DiemDo(double X, double Y, double GiaTri);

public static class DiemDoCsv
{
    /// <summary>
    /// Every line yields one point, an empty one included, so text ending in a newline gives a
    /// final (0, 0, 0); missing second and third fields count as 0, and doiCot12 swaps the first
    /// two.
    /// </summary>
    public static List<DiemDo> Doc(string? chu, bool doiCot12)
    {
        var kq = new List<DiemDo>();
        if (chu is null) return kq;
        const StringSplitOptions kh = StringSplitOptions.None;
        foreach (string d in chu.Split('\n', kh))
        {
            string[] cot = d.TrimEnd('\r').Split(';', kh);
            double bin0 = SoDau(cot[0]);
            double bin1 = cot.Length > 1 ? SoDau(cot[1]) : 0;
            double gn    = cot.Length > 2 ? SoDau(cot[2]) : 0;
            kq.Add(doiCot12 ? new DiemDo(bin1, bin0, gn) : new DiemDo(bin0, bin1, gn));
        }
        return kq;
    }

    /// <summary>
    /// Returns null for a blank path, a missing file or any of the caught read errors instead of
    /// throwing.
    /// </summary>
    public static List<DiemDo>? DocTep(string? duongDan, bool doiCot12)
    {
        if (string.IsNullOrWhiteSpace(duongDan)) return null;
        try
        {
            return File.Exists(duongDan) ? Doc(Encoding.Latin1.GetString(File.ReadAllBytes(duongDan)), doiCot12) : null;
        }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
        catch (ArgumentException) { return null; }
        catch (NotSupportedException) { return null; }
    }

    /// <summary>
    /// Reads the leading number of s and ignores the rest: whitespace, sign, digits, '.' or ',' as
    /// decimal point, and an exponent only when it has digits; no digits gives 0. Example: "
    /// -3,5e2kg" is read as -3.5E2 = -350, and "1e" as 1.
    /// </summary>
    public static double SoDau(string s)
    {
        if (string.IsNullOrEmpty(s)) return 0;
        int i = 0, d = s.Length;
        while (i < d && (s[i] == ' ' || s[i] == '\t' || s[i] == '\n' || s[i] == '\r' || s[i] == (char)0x0B || s[i] == (char)0x0C)) i++;
        var so = new StringBuilder();
        if (i < d && (s[i] == '+' || s[i] == '-')) so.Append(s[i++]);
        int chuSo = 0;
        while (i < d && s[i] >= '0' && s[i] <= '9') { so.Append(s[i++]); chuSo++; }
        if (i < d && (s[i] == '.' || s[i] == ','))
        {
            int j = i + 1, lo = 0;
            var le = new StringBuilder(".");
            while (j < d && s[j] >= '0' && s[j] <= '9') { le.Append(s[j++]); lo++; }
            if (chuSo + lo > 0) { so.Append(le); chuSo += lo; i = j; }
        }
        if (chuSo == 0) return 0;
        if (i < d && (s[i] == 'e' || s[i] == 'E'))
        {
            int j = i + 1;
            var me = new StringBuilder("E");
            if (j < d && (s[j] == '+' || s[j] == '-')) me.Append(s[j++]);
            int chuSoMu = 0;
            while (j < d && s[j] >= '0' && s[j] <= '9') { me.Append(s[j++]); chuSoMu++; }
            if (chuSoMu > 0) so.Append(me);
        }
        return double.TryParse(so.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? v : 0;
    }
    /// <summary>
    /// For each (x, y) grid node, marks the point at the smallest distance, each axis difference
    /// divided by that axis' finite range (1 when the range is zero). Marked points are returned
    /// once each, in input order, and the first point wins ties.
    /// </summary>
    public static List<DiemDo> LocGanNhat(
        IReadOnlyList<DiemDo> ds,
        IReadOnlyList<double> trucX,
        IReadOnlyList<double> trucY)
    {
        double Dai(IReadOnlyList<double> t)
        {
            double min = double.PositiveInfinity, max = double.NegativeInfinity;
            foreach (double v in t)
            {
                if (!double.IsFinite(v)) continue;
                if (v < min) min = v;
                if (v > max) max = v;
            }
            double d = max - min;
            return d > 0 && double.IsFinite(d) ? d : 1;
        }

        var kq = new List<DiemDo>();
        if (ds is null || ds.Count == 0 ||
            trucX is null || trucY is null || trucX.Count == 0 || trucY.Count == 0)
            return kq;

        double kx = Dai(trucX), ky = Dai(trucY);
        var gan = new bool[ds.Count];
        foreach (double x in trucX)
            foreach (double y in trucY)
            {
                int best = -1;
                double bestD = double.PositiveInfinity;
                for (int q = 0; q < ds.Count; q++)
                {
                    double dx = (ds[q].X - x) / kx, dy = (ds[q].Y - y) / ky;
                    double dq = dx * dx + dy * dy;
                    // The second clause lets the first non-NaN distance be taken even when it is
                    // infinite, so a node still gets a point.
                    if (dq < bestD || (best < 0 && !double.IsNaN(dq)))
                    { bestD = dq; best = q; }
                }
                if (best >= 0) gan[best] = true;
            }

        for (int q = 0; q < ds.Count; q++)
            if (gan[q]) kq.Add(ds[q]);
        return kq;
    }
    /// <summary>
    /// Gives v as a fractional index from the first consecutive pair that encloses it, ascending or
    /// descending; equal or non-finite pairs are skipped. Example: axis 10, 20, 40 and v = 30 give
    /// 1 + 10/20 = 1.5.
    /// </summary>
    public static double? ChiSoLe(IReadOnlyList<double>? truc, double v)
    {
        if (truc is null || truc.Count == 0 || !double.IsFinite(v)) return null;
        if (truc.Count == 1) return truc[0] == v ? 0 : null;
        for (int i = 0; i + 1 < truc.Count; i++)
        {
            double a = truc[i], b = truc[i + 1];
            if (a == b || !double.IsFinite(a) || !double.IsFinite(b)) continue;
            if (v >= Math.Min(a, b) && v <= Math.Max(a, b))
                return i + (v - a) / (b - a);
        }
        return null;
    }
}
