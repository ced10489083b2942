using System.Globalization;
using System.Text.RegularExpressions;

namespace SolbeVel.Map;

/// <summary>
/// One value of a search pattern (<see cref="CuPhapTim"/>): any value, exact numbers, decimal
/// digit patterns with '?', hex values with free nibbles, or a range with &gt; / &lt;.
/// </summary>
internal sealed class DieuKienTim
{
    internal bool BatKy;
    internal readonly List<long> So = new();
    internal readonly List<Regex> ChuSo = new();
    internal readonly List<(long keep, long val)> NuaByte = new();
    internal long? LonHon, NhoHon;

    /// <summary>
    /// The value <paramref name="v"/> matches. Exact numbers allow <paramref name="xuong"/> below
    /// and <paramref name="len"/> above them, in percent of <paramref name="v"/> with
    /// <paramref name="phanTram"/>. A range with both bounds holds what lies between them.
    /// </summary>
    internal bool Khop(long v, double xuong, double len, bool phanTram)
    {
        if (BatKy) return true;
        if (LonHon.HasValue || NhoHon.HasValue)
            return LonHon.HasValue && NhoHon.HasValue
                ? v > Math.Min(LonHon.Value, NhoHon.Value) && v < Math.Max(LonHon.Value, NhoHon.Value)
                : LonHon.HasValue ? v > LonHon.Value : v < NhoHon!.Value;
        double duoi = phanTram ? Math.Abs(v) * xuong / 100 : xuong, tren = phanTram ? Math.Abs(v) * len / 100 : len;
        return So.Any(s => v >= s - duoi && v <= s + tren)
            || ChuSo.Any(r => r.IsMatch(v.ToString(CultureInfo.InvariantCulture)))
            || NuaByte.Any(n => (v & n.keep) == n.val);
    }
}
