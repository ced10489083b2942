/*
 * Finds regions of a byte image that hold the same kind of table as a seed map. It reads cells as
 * numbers and compares them with Pearson correlation and a normalized mean absolute distance.
 * Parallel walks fixed byte strides up and down from the seed. Similar checks known maps of
 * identical shape and encoding. SimilarScan tests every element-aligned offset with a cheap
 * sampled correlation before the full checks. Seeds and candidates with fewer than GuardDistinct
 * distinct values are rejected throughout. Met separately parses a Cfb container, inflates one
 * named stream, parses that again and turns each inner stream into strings and float arrays.
 */
namespace SolbeVel.Map;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using static ada.alq;

internal static class MapSimilar {
    /// <summary>
    /// Stride hits need r at or above this; comparisons use &gt;= so a NaN from CorrAt never
    /// passes.
    /// </summary>
    internal const double ParTau = 0.7; // Pearson esiği
    /// <summary>
    /// ParNeed and ParNeedSmall are the minimum hit counts for an automatic stride (the small one
    /// applies below ParSmallCells cells), ParSkip is how many consecutive misses a walk tolerates,
    /// and StepSlack widens the stride window in bytes.
    /// </summary>
    internal const int
        ParNeed = 3,
        ParNeedSmall = 4,
        ParSmallCells = 64,
        ParSkip = 2,
        StepSlack = 16,
        GuardDistinct = 8,   // güven kapısı: bu altında Pearson yanıltıyor
        AxisMinBytes = 12,
        AxisMinDistinct = 6;

    /// <summary>
    /// Returns null instead of throwing when the span leaves the image, so callers read null as "no
    /// candidate here"; e.g. addr 100, 16 cells of 2 bytes needs an image of at least 132 bytes.
    /// </summary>
    internal static double[] Cells(byte[] img, long addr, int cells, int elem, bool be, bool signed, bool flt = false)
    {
        if (img is null || cells < 1 || elem < 1) return null;
        // Checked in long so a large cells*elem cannot wrap, which also keeps the int cast below
        // inside the image length.
        if (addr < 0 || addr + (long)cells * elem > img.Length) return null;
        var v = new double[cells];
        for (int i = 0; i < cells; i++) v[i] = Raw.Num(img, (int)(addr + (long)i * elem), elem, be, signed, flt);
        return v;
    }

    internal static double[] Cells(byte[] img, OlsMap m)
        => m is null ? null : Cells(img, m.Addr, m.Count, m.Elem, m.Be, m.Signed, m.Float);

    /// <summary>
    /// Stops counting at 64, so the result is min(distinct, 64); every threshold in this class is
    /// far below that.
    /// </summary>
    internal static int Distinct(double[] v)
    {
        if (v is null) return 0;
        var seen = new HashSet<double>();
        foreach (double x in v)
        {
            seen.Add(x);
            if (seen.Count >= 64) break;
        }
        return seen.Count;
    }

    /// <summary>
    /// Uses only the first min(a.Length, b.Length) values and returns 0 for under four samples,
    /// constant input or a non-finite result, so 0 doubles as "no usable correlation"; e.g.
    /// {1,2,3,4} against {2,4,6,8} gives 1.
    /// </summary>
    internal static double Pearson(double[] a, double[] b)
    {
        if (a is null || b is null) return 0;
        int n = Math.Min(a.Length, b.Length);
        if (n < 4) return 0;
        double ma = 0, mb = 0;
        for (int i = 0; i < n; i++) { ma += a[i]; mb += b[i]; }
        ma /= n; mb /= n;
        double sab = 0, saa = 0, sbb = 0;
        for (int i = 0; i < n; i++)
        {
            double da = a[i] - ma, db = b[i] - mb;
            sab += da * db; saa += da * da; sbb += db * db;
        }
        if (saa <= 0 || sbb <= 0) return 0;
        double r = sab / Math.Sqrt(saa * sbb);
        return double.IsNaN(r) || double.IsInfinity(r) ? 0 : r;
    }

    /// <summary>
    /// Min-max scales into [0,1], e.g. {10,20,30} becomes {0,0.5,1}; empty or constant input yields
    /// null.
    /// </summary>
    internal static double[] Normalize(double[] v)
    {
        if (v is null || v.Length == 0) return null;
        double lo = v[0], hi = v[0];
        foreach (double x in v)
        {
            if (x < lo) lo = x;
            if (x > hi) hi = x;
        }
        if (hi - lo <= 0) return null;
        var res = new double[v.Length];
        for (int i = 0; i < v.Length; i++) res[i] = (v[i] - lo) / (hi - lo);
        return res;
    }

    /// <summary>
    /// Mean absolute difference of the two normalized curves, so offset and positive scale are
    /// ignored: {0,5,10} against {100,150,200} gives 0, a reversed curve gives a large value, and
    /// an unnormalizable input gives the worst value 1.
    /// </summary>
    internal static double NormDist(double[] a, double[] b)
    {
        var na = Normalize(a);
        var nb = Normalize(b);
        if (na is null || nb is null) return 1;
        int n = Math.Min(na.Length, nb.Length);
        if (n == 0) return 1;
        double sum = 0;
        for (int i = 0; i < n; i++) sum += Math.Abs(na[i] - nb[i]);
        return sum / n;
    }

    /// <summary>
    /// Candidate strides run from the seed's byte length to that length plus its axis bytes plus
    /// StepSlack, in element-size steps; e.g. ByteLen 512, Elem 2, two 16-entry 2-byte axes give
    /// extra 64 and steps 512, 514 … 592 (41 values).
    /// </summary>
    internal static List<int> StepWindow(OlsMap seed)
    {
        var steps = new List<int>();
        if (seed is null) return steps;
        int ae = Math.Max(1, seed.Elem), len = seed.ByteLen;
        if (len < ae) return steps;
        int extra;
        // Without axis objects, one axis value per row and per column at the seed's element size
        // is assumed.
        if (seed.X == null && seed.Y == null) extra = (seed.Rows + seed.Cols) * ae;
        else
        {
            extra = 0;
            if (seed.X != null) extra += Math.Max(0, seed.X.Count) * Math.Max(1, seed.X.Elem);
            if (seed.Y != null) extra += Math.Max(0, seed.Y.Count) * Math.Max(1, seed.Y.Elem);
        }
        for (int s = len; s <= len + extra + StepSlack; s += ae) steps.Add(s);
        return steps;
    }

    /// <summary>
    /// Each stride goes through TryStep and the one with the highest Count*AvgR wins; a forced step
    /// tests only that stride, skips TryStep's neighbour pre-check and accepts as few as two hits.
    /// </summary>
    internal static ParResult Parallel(byte[] img, OlsMap seed, int forceStep = 0, IEnumerable<OlsMap> known = null)
    {
        var res = new ParResult { Manual = forceStep > 0 };
        if (img is null || img.Length == 0 || seed is null) { res.Why = oe(); return res; }
        Dictionary<long, OlsMap> other = null;
        // Other-axis tagging is built only when the seed's own X axis qualifies; it gathers
        // same-shape known maps whose qualifying X axis sits at a different address.
        if (known != null && AxisQualifies(seed.X, img))
        {
            other = new Dictionary<long, OlsMap>();
            foreach (var m in known)
                if (m != null && !ReferenceEquals(m, seed) && m.Rows == seed.Rows && m.Cols == seed.Cols && m.Elem == seed.Elem
                    && m.X != null && m.X.Addr != seed.X.Addr && AxisQualifies(m.X, img))
                    other[m.Addr] = m;
            if (other.Count == 0) other = null;
        }
        int cells = seed.Count, ae = Math.Max(1, seed.Elem);
        var si = Cells(img, seed);
        if (si is null) { res.Why = oF(); return res; }
        int sd = Distinct(si);
        // A seed with too few distinct values makes Pearson unreliable, so no search is attempted.
        if (sd < GuardDistinct) { res.Why = of() + sd + oG() + GuardDistinct + og(); return res; }
        // Under ParSmallCells cells, one extra confirming hit is required.
        res.Weak = cells < ParSmallCells;
        int need = res.Weak ? ParNeedSmall : ParNeed;
        var steps = forceStep <= 0 ? StepWindow(seed) : new List<int> { forceStep };
        if (steps.Count == 0) { res.Why = oH(); return res; }
        ParResult best = null;
        double bestScore = -1;
        foreach (int step in steps)
        {
            // StepWindow never starts below the element size, so only a forced step can be skipped
            // here.
            if (step < ae) continue;
            var pr = TryStep(img, seed, si, step, forceStep > 0);
            if (pr is null || pr.Count < (forceStep > 0 ? 2 : need)) continue;
            // E.g. five hits at average 0.8 (4.0) beat three hits at 0.95 (2.85); strict > keeps
            // the smaller stride on ties because steps ascend.
            double score = pr.Count * pr.AvgR;
            if (score > bestScore) { bestScore = score; best = pr; }
        }
        if (best is null)
        {
            res.Why = forceStep > 0
                ? ol() + forceStep.ToString(Q()) + oM() + ParTau.ToString(R(), CultureInfo.InvariantCulture) + CS()
                : oh() + steps.Count + oI() + steps[0].ToString(Q()) + oi() + steps[steps.Count - 1].ToString(Q()) + oJ() + need + oj()
                  + ParTau.ToString(R(), CultureInfo.InvariantCulture) + CS()
                  + (res.Weak ? oK() + cells + ok() + need + oL() : F());
            return res;
        }
        // TryStep's result replaces res, so the flags gathered above are copied onto it here.
        best.Manual = forceStep > 0;
        best.Weak = res.Weak;
        best.Ok = true;
        // Hits that start exactly at another known map's address are listed as lying on a
        // different axis.
        if (other != null)
            foreach (long adr in best.Addrs)
                if (other.ContainsKey(adr)) best.OtherAxis.Add(adr);
        best.Why = om() + best.Count + oN() + best.Step.ToString(Q()) + N() + best.Step + on()
            + best.AvgR.ToString(oO(), CultureInfo.InvariantCulture)
            + (best.Weak ? oo() + ParSmallCells + oP() : F())
            + (best.Manual ? op() : F())
            + (best.OtherAxis.Count > 0 ? oQ() + best.OtherAxis.Count + oq() : F());
        return best;
    }

    /// <summary>
    /// In automatic mode a stride must first correlate one step above or below the seed, so dead
    /// strides cost two reads. The walk then goes up, then down, keeping every address with r &gt;=
    /// ParTau until the image edge or more than ParSkip consecutive misses.
    /// </summary>
    private static ParResult TryStep(byte[] img, OlsMap seed, double[] si, int step, bool manual)
    {
        int len = seed.ByteLen;
        long sa = seed.Addr;
        if (!manual)
        {
            double up = CorrAt(img, seed, si, sa + step), down = CorrAt(img, seed, si, sa - step);
            // Written as !(r >= tau) so NaN counts as a miss on both sides.
            if (!(up >= ParTau) && !(down >= ParTau)) return null;
        }
        var res = new ParResult { Step = step };
        var hits = new List<(long Addr, double R)> { (sa, 1.0) };
        for (int dir = 1; dir >= -1; dir -= 2)
        {
            int miss = 0;
            for (long k = 1; ; k++)
            {
                long adr = sa + dir * k * step;
                if (adr < 0 || adr + len > img.Length) break;
                double r = CorrAt(img, seed, si, adr);
                // A hit resets the miss count: hit, miss, miss, hit continues, but three misses in
                // a row end that direction.
                if (r >= ParTau) { miss = 0; hits.Add((adr, r)); }
                else if (++miss > ParSkip) break;
            }
        }
        // Sorting puts Addrs in ascending address order with the seed among them.
        hits.Sort((x, y) => x.Addr.CompareTo(y.Addr));
        double sum = 0;
        int cnt = 0;
        // The seed's fixed 1.0 is left out so AvgR reflects only found copies; it is 0 when
        // nothing else matched.
        foreach (var h in hits)
            if (h.Addr != sa) { sum += h.R; cnt++; }
        res.AvgR = cnt > 0 ? sum / cnt : 0;
        foreach (var h in hits)
        {
            res.Addrs.Add(h.Addr);
            res.Rs.Add(h.R);
        }
        return res;
    }

    /// <summary>
    /// NaN marks an out-of-range or low-variety candidate and fails every threshold comparison.
    /// </summary>
    private static double CorrAt(byte[] img, OlsMap seed, double[] si, long addr)
    {
        var v = Cells(img, addr, seed.Count, seed.Elem, seed.Be, seed.Signed, seed.Float);
        if (v is null || Distinct(v) < GuardDistinct) return double.NaN;
        return Pearson(si, v);
    }

    /// <summary>
    /// An axis needs at least two entries, AxisMinBytes bytes and AxisMinDistinct distinct values
    /// read unsigned; e.g. eight 1-byte entries fail the byte test.
    /// </summary>
    internal static bool AxisQualifies(OlsAxis a, byte[] img) {
        if (a == null || a.Count < 2 || a.Elem < 1) return false;
        if (a.Count * a.Elem < AxisMinBytes) return false;
        var v = Cells(img, a.Addr, a.Count, a.Elem, a.Be, false, a.Float);
        return v is not null && Distinct(v) >= AxisMinDistinct;
    }

    /// <summary>
    /// SimR is the minimum correlation for known maps, SimKc the maximum normalized distance for
    /// every search, and SimSure the level that marks a hit Sure.
    /// </summary>
    internal const double
        SimR = 0.95,
        SimKc = 0.10,
        SimSure = 0.9999;

    /// <summary>
    /// Candidates need the seed's exact shape and encoding and a different address. Unless
    /// allowWeak is set they must also share the seed's qualifying X axis address. n counts
    /// compatible maps, gw those dropped for the axis rule, bad those unreadable or too uniform.
    /// Hits must pass both SimR and SimKc and are returned by descending r.
    /// </summary>
    internal static List<SimHit> Similar(byte[] img, OlsMap seed,
        IEnumerable<OlsMap> known, bool allowWeak, out string note)
    {
        note = F();
        var res = new List<SimHit>();
        if (img is null || img.Length == 0 || seed is null) { note = oe(); return res; }
        var si = Cells(img, seed);
        if (si is null) { note = oR(); return res; }
        int sd = Distinct(si);
        if (sd < GuardDistinct) { note = @or() + sd + oS() + GuardDistinct + os(); return res; }
        bool ax = AxisQualifies(seed.X, img);
        int n = 0, gw = 0, bad = 0;
        foreach (var m in known ?? Enumerable.Empty<OlsMap>())
        {
            if (m is null || ReferenceEquals(m, seed) || m.Addr == seed.Addr) continue;
            if (m.Rows != seed.Rows || m.Cols != seed.Cols || m.Elem != seed.Elem
                || m.Be != seed.Be || m.Signed != seed.Signed || m.Float != seed.Float) continue;
            n++;
            // The candidate's own axis definition is checked again, even when it starts at the
            // seed's axis address.
            bool sameAxis = ax && seed.X != null && m.X?.Addr == seed.X.Addr && AxisQualifies(m.X, img);
            if (!sameAxis && !allowWeak) { gw++; continue; }
            var sj = Cells(img, m);
            if (sj is null || Distinct(sj) < GuardDistinct) { bad++; continue; }
            double r = Pearson(si, sj);
            if (r < SimR) continue;
            double kc = NormDist(si, sj);
            if (kc > SimKc) continue;
            res.Add(new SimHit
            {
                Addr = m.Addr, Map = m, Rows = m.Rows, Cols = m.Cols, Elem = m.Elem,
                Be = m.Be, Signed = m.Signed, Float = m.Float, R = r, Kc = kc,
                Axis = sameAxis,
                Sure = r >= SimSure,
                Why = Explain(seed, m, r, kc, sameAxis)
            });
        }
        res.Sort((x, y) => y.R.CompareTo(x.R));
        int sure = res.Count(h => h.Sure);
        note = oT() + n + ot()
            + (gw > 0 ? H() + gw + oU() : F())
            + (bad > 0 ? H() + bad + ou() : F()) + oV() + res.Count + ov()
            + (sure > 0 ? oW() + sure + ow() + SimSure.ToString(oX(), CultureInfo.InvariantCulture) + aq() : F())
            + CS() + (ax ? F() : ox() + AxisMinBytes + oY() + AxisMinDistinct + oy());
        // When the axis rule alone emptied the result, the note points to the skipped count.
        if (res.Count == 0 && gw > 0 && !allowWeak) note += oZ() + gw + oz();
        return res;
    }

    /// <summary>
    /// Dereferencing s.X is safe only because ax is true just when the seed's X axis qualified; a
    /// unit suffix is added when both units are set and differ ignoring case.
    /// </summary>
    private static string Explain(OlsMap s, OlsMap m, double r, double kc, bool ax)
    {
        return (r >= SimSure ? PA() : F()) + (ax ? PB() + s.X.Addr.ToString(a())
            : Pa())
            + Pb() + r.ToString(oO(), CultureInfo.InvariantCulture) + PC() + kc.ToString(oO(), CultureInfo.InvariantCulture)
            + (m.Unit.Length > 0 && s.Unit.Length > 0 && !string.Equals(m.Unit, s.Unit, StringComparison.OrdinalIgnoreCase) ? Pc() + m.Unit + aq() : F());
    }

    /// <summary>
    /// Full-correlation bar for the blind scan, stricter than SimR.
    /// </summary>
    internal const double ScanR = 0.99;
    internal const int ScanMinBytes = 256, ScanMaxHits = 300;
    /// <summary>
    /// ScanSamples sets roughly how many seed cells the prefilter uses; ScanMaxCells caps how many
    /// element positions the image may decode into.
    /// </summary>
    private const int ScanSamples = 64, ScanMaxCells = 8_000_000;

    /// <summary>
    /// The whole image is decoded once at the seed's element size, aligned from image start rather
    /// than from the seed address. A sampled correlation at 0.97 must pass before full Pearson at
    /// ScanR and NormDist at SimKc. Candidates overlapping the seed are skipped. Scanning runs in
    /// address order and stops at ScanMaxHits, then hits are sorted by r.
    /// </summary>
    internal static List<SimHit> SimilarScan(byte[] img, OlsMap seed, out string note)
    {
        note = F();
        var res = new List<SimHit>();
        if (img is null || img.Length == 0 || seed is null) { note = oe(); return res; }
        int ab = seed.Count, ae = Math.Max(1, seed.Elem), aby = seed.ByteLen;
        if (aby < ScanMinBytes) { note = PD() + aby + Pd() + ScanMinBytes + PE(); return res; }
        var si = Cells(img, seed);
        if (si is null) { note = oR(); return res; }
        if (Distinct(si) < GuardDistinct) { note = Pe(); return res; }
        // Trailing bytes shorter than one element are never read.
        int npos = img.Length / ae;
        if ((long)npos > ScanMaxCells) { note = PF() + img.Length + Pf() + (ae * 8) + PG() + npos.ToString(ch()) + Pg(); return res; }
        var samp = new double[npos];
        for (int p = 0; p < npos; p++) samp[p] = Raw.Num(img, p * ae, ae, seed.Be, seed.Signed, seed.Float);
        // Sampling stride is ceil(ab/64); e.g. 300 cells give st 5 and sn 60 samples.
        int st = Math.Max(1, (ab + ScanSamples - 1) / ScanSamples); int sn = 0;
        for (int t = 0; t < ab; t += st) sn++;
        var sv = new double[sn]; int q = 0;
        for (int t = 0; t < ab; t += st) sv[q++] = si[t];
        double sm0 = 0; for (int t = 0; t < sn; t++) sm0 += sv[t];
        sm0 /= sn; double ssv = 0;
        // Samples are centered in place so each position needs only the candidate's mean.
        for (int t = 0; t < sn; t++) { double d = sv[t] - sm0; sv[t] = d; ssv += d * d; }
        // A constant sampled seed cannot correlate with anything.
        if (ssv <= 0) { note = Pe(); return res; }
        long sa = seed.Addr, se = seed.Addr + aby; int hi = npos - ab;
        for (int p = 0; p <= hi; p++)
        {
            long adr = (long)p * ae;
            // Half-open overlap test against [sa, se); e.g. a 512-byte seed at 0x1000 excludes
            // starts from 0x0E01 through 0x11FF.
            if (adr < se && adr + aby > sa) continue;
            // Here best holds the candidate's sampled mean.
            double best = 0; for (int t = 0, j = p; t < sn; t++, j += st) best += samp[j]; best /= sn; double num = 0, den = 0;
            for (int t = 0, j = p; t < sn; t++, j += st) { double d2 = samp[j] - best; num += sv[t] * d2; den += d2 * d2; }
            if (den <= 0 || num / Math.Sqrt(ssv * den) < 0.97) continue;
            var b = Cells(img, adr, ab, ae, seed.Be, seed.Signed, seed.Float);
            if (b is null || Distinct(b) < GuardDistinct) continue;
            double r = Pearson(si, b);
            if (r < ScanR) continue;
            double kc = NormDist(si, b);
            if (kc > SimKc) continue;
            res.Add(new SimHit { Addr = adr, Map = null, Rows = seed.Rows, Cols = seed.Cols,
                Elem = ae, Be = seed.Be, Signed = seed.Signed, Float = seed.Float,
                R = r, Kc = kc, Axis = false,
                Why = PH() + r.ToString(oO(), CultureInfo.InvariantCulture) + PC() + kc.ToString(oO(), CultureInfo.InvariantCulture) });
            // Because positions ascend, hits past the cap in higher addresses are never seen.
            if (res.Count >= ScanMaxHits) break;
        }
        res.Sort((x, y) => y.R.CompareTo(x.R));
        // The reported position count hi+1 includes positions skipped for overlapping the seed.
        note = Ph() + (hi + 1).ToString(ch()) + PI() + ScanR.ToString(R(), CultureInfo.InvariantCulture) + oV() + res.Count + Pi() + (res.Count >= ScanMaxHits ? PJ() + ScanMaxHits + aq() : F()) + Pj();
        return res;
    }

    /// <summary>
    /// Gen value stamped on maps made by Clone.
    /// </summary>
    internal const int GenFound = 4;

    /// <summary>
    /// Keeps the seed's layout, scaling, unit and axes at a new address; EndAddr is addr plus
    /// ByteLen, and both are truncated to uint.
    /// </summary>
    internal static OlsMap Clone(OlsMap seed, long addr, string name) => new OlsMap
    {
        Name = name, Desc = seed.Desc, Unit = seed.Unit, Addr = (uint)addr, EndAddr = (uint)(addr + seed.ByteLen),
        Rows = seed.Rows, Cols = seed.Cols, Elem = seed.Elem, Be = seed.Be, Signed = seed.Signed, Float = seed.Float,
        Factor = seed.Factor, Offset = seed.Offset, X = seed.X, Y = seed.Y, Gen = GenFound
    };
}

/// <summary>
/// Folder is the last directory entry seen before the stream; Axis is the first string with a fixed
/// prefix and Display the first string containing a space.
/// </summary>
public sealed class MetItem
{
    public string Folder = F();
    public string Name = F();
    public string Axis = F(), Display = F();
    public int Bytes;
    public List<string> Strings = [];
    public List<double[]> Arrays = [];
}

/// <summary>
/// Outer is the file's byte length and Inner the inflated payload's length.
/// </summary>
public sealed class MetResult
{
    public string Path = F();
    public int Outer, Inner;
    public List<MetItem> Items = [];
    public List<string> Notes = [];
}

public static class Met
{
    /// <summary>
    /// Compares the first eight bytes with a fixed signature; a short read or any I/O exception
    /// gives false.
    /// </summary>
    public static bool Looks(string path)
    {
        try
        {
            using var f = File.OpenRead(path);
            var h = new byte[8];
            return f.Read(h, 0, 8) == 8 && h[0] == 0xD0 && h[1] == 0xCF && h[2] == 0x11
                && h[3] == 0xE0 && h[4] == 0xA1 && h[5] == 0xB1 && h[6] == 0x1A && h[7] == 0xE1;
        }
        catch { return false; }
    }

    /// <summary>
    /// Entries are walked in the order Cfb lists them, so an item's Folder is whichever directory
    /// entry came last before it. A missing named stream throws InvalidDataException, and errors
    /// from file reading or parsing propagate.
    /// </summary>
    public static MetResult Load(string path)
    {
        var r = new MetResult { Path = path };
        var cfb = new Cfb(File.ReadAllBytes(path));
        r.Outer = cfb.Data.Length;
        var s = cfb.Entries.FirstOrDefault(e => e.IsStream && e.Name.Equals(acH(), StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidDataException(PK());
        var iceri = RawInflate(cfb.Read(s));
        r.Inner = iceri.Length;
        r.Notes.Add(Pk() + r.Outer + PL() + r.Inner + Gf());
        var icfb = new Cfb(iceri);
        string folder = F();
        foreach (var e in icfb.Entries)
            if (e.IsDir) folder = e.Name;
            else if (e.IsStream)
            {
                var itm = ReadItem(icfb.Read(e));
                itm.Folder = folder;
                r.Items.Add(itm);
            }
        r.Notes.Add(r.Items.Count + Pl());
        return r;
    }

/// <summary>
/// A two-byte zlib header (low nibble of the first byte 8, first two bytes as a big-endian value
/// divisible by 31; e.g. 0x78 0x9C = 30876 = 31 × 996) is skipped; otherwise the data is inflated
/// as raw deflate.
/// </summary>
static byte[] RawInflate(byte[] b)
    {
        int skip = b.Length > 2 && (b[0] & 0x0F) == 8 && (((b[0]<<8)|b[1]) % 31) == 0 ? 2 : 0;
        using var ms = new MemoryStream(b, skip, b.Length - skip);
        using var d = new DeflateStream(ms, CompressionMode.Decompress);
        using var o = new MemoryStream();
        d.CopyTo(o);
        return o.ToArray();
    }

    /// <summary>MET iç ölçü akışı: u32LE-uzunluk-önekli UTF-16LE dizgiler + LE f32 dizileri.</summary>
    static MetItem ReadItem(byte[] b)
    {
        // At each offset a length-prefixed string is tried first, then a run of plausible floats,
        // else the scan moves one byte, so data is found even when misaligned.
        var m = new MetItem { Bytes = b.Length };
        int p = 0;
        while (p + 4 <= b.Length)
        {
            uint n = BitConverter.ToUInt32(b, p);
            // The prefix must be even, 4 to 512 bytes, and end in a two-byte NUL; e.g. n = 10
            // holds four characters plus the terminator, which n - 2 drops.
            if (n >= 4 && n <= 512 && (n % 2) == 0 && p + 4 + (long)n <= b.Length
                && b[p + 4 + n - 2] == 0 && b[p + 4 + n - 1] == 0)
            {
                var t = Encoding.Unicode.GetString(b, p + 4, (int)n - 2);
                // A string with non-printable characters falls through to the float test at the
                // same offset.
                if (t.Length > 0 && t.All(c => c >= 0x20 && c < 0x7F)) { m.Strings.Add(t); p += 4 + (int)n; continue; }
            }
            int L = ArrRun(b, p);
            if (L >= 3)
            {
                var v = new double[L];
                for (int k = 0; k < L; k++) v[k] = BitConverter.ToSingle(b, p + k * 4);
                // Constant runs are consumed but not kept.
                if (v.Any(x => Math.Abs(x - v[0]) > 1e-9)) m.Arrays.Add(v);
                p += L * 4;
            }
            else p++;
        }
        // The first string found names the item.
        if (m.Strings.Count > 0) m.Name = m.Strings[0];
        m.Axis = m.Strings.FirstOrDefault(s => s.StartsWith(ach(), StringComparison.Ordinal)) ?? F();
        m.Display = m.Strings.FirstOrDefault(s => s.Contains(' ')) ?? F();
        return m;
    }

    /// <summary>
    /// Counts consecutive finite floats from p that are zero or have a magnitude between 1e-4 and
    /// 1e7; a small integer such as 5 decodes as a tiny denormal and ends the run.
    /// </summary>
    static int ArrRun(byte[] b, int p)
    {
        int L = 0;
        while (p + (L + 1) * 4 <= b.Length)
        {
            float v = BitConverter.ToSingle(b, p + L * 4);
            if (float.IsNaN(v) || float.IsInfinity(v) || (v != 0 && (Math.Abs(v) < 1e-4f || Math.Abs(v) > 1e7f))) break;
            L++;
        }
        return L;
    }
}
