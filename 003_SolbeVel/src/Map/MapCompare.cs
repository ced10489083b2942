using System.Diagnostics;

namespace SolbeVel.Map;

/// <summary>
/// So hai ảnh A và B đặt lệch nhau Δ (địa chỉ trong B = địa chỉ trong A + Δ): phần chung, danh
/// sách vùng khác, dải mật độ khác, đoán Δ theo mốc, và tìm lại một khối của ảnh này trong ảnh kia.
/// </summary>
internal static class MapCompare
{
    /// <summary>Kết quả một lệnh Find: các chỗ khối nguồn xuất hiện trong ảnh đích.</summary>
    internal sealed class FindHits
    {
        internal bool Ok;
        /// <summary>Why the search could not run (Ok = false).</summary>
        internal string? Why;
        /// <summary>Start of each hit in the target image, ascending.</summary>
        internal List<long> At = new();
        /// <summary>Hits seen only when searching the original images.</summary>
        internal List<long> AtGoc = new();
        /// <summary>Length of each hit (searches by map name / Id); null = every hit is <see cref="Len"/> long.</summary>
        internal List<int>? Dai;
        /// <summary>Length of the searched block.</summary>
        internal int Len;
        /// <summary>Start of the searched block in the source image.</summary>
        internal long Nguon;
        /// <summary>True when searching from the left window into the right one.</summary>
        internal bool SangPhai;
        /// <summary>More hits exist than <see cref="ToiDaKetQua"/>; only the first ones are listed.</summary>
        internal bool Capped;
        internal double Ms;
    }

    /// <summary>Số kết quả Find giữ lại tối đa.</summary>
    internal const int ToiDaKetQua = 200;

    /// <summary>Bytes the two images share at offset delta; 0 when they do not meet.</summary>
    internal static long Overlap(long lenA, long lenB, long delta)
        => Math.Max(0L, Math.Min(lenA, lenB - delta) - Math.Max(0L, -delta));

    /// <summary>
    /// Differing ranges of A against B at delta, in A addresses, ascending. Byte comparison is
    /// <see cref="SoSanh.SoSanh.SoLechDiaChi"/>: runs up to <paramref name="khe"/> equal bytes apart
    /// form one range. With <paramref name="coO"/> &gt; 1 a range is widened to whole cells (within
    /// the overlap). Stops after <paramref name="toiDa"/> ranges.
    /// </summary>
    internal static List<(long Off, int Len)> DiffList(byte[] a, byte[] b, long delta, int khe, int coO, int toiDa)
    {
        var ds = new List<(long Off, int Len)>();
        if (a == null || b == null || Overlap(a.Length, b.Length, delta) <= 0) return ds;
        var kq = SoSanh.SoSanh.SoLechDiaChi(a, b, (int)delta, khe, 0, Math.Max(1, toiDa));
        long lo = Math.Max(0L, -delta), hi = Math.Min(a.Length, b.Length - delta);
        coO = Math.Max(1, coO);
        foreach (var v in kq.Vung)
        {
            long s = Math.Max(lo, v.Dau - v.Dau % coO), e = Math.Min(hi, (v.Cuoi + coO - 1) / coO * coO);
            // Widened cells can touch the previous range: merge them.
            if (ds.Count > 0 && s <= ds[^1].Off + ds[^1].Len)
                ds[^1] = (ds[^1].Off, (int)(Math.Max(e, ds[^1].Off + ds[^1].Len) - ds[^1].Off));
            else ds.Add((s, (int)(e - s)));
        }
        return ds;
    }

    /// <summary>Index of the first range starting at or after off; Count when there is none.</summary>
    internal static int IndexAtOrAfter(List<(long Off, int Len)> ds, long off)
    {
        int lo = 0, hi = ds?.Count ?? 0;
        while (lo < hi)
        {
            int giua = (lo + hi) >> 1;
            if (ds![giua].Off < off) lo = giua + 1; else hi = giua;
        }
        return lo;
    }

    /// <summary>
    /// Spreads the ranges over n equal buckets of an image of len bytes (byte p falls in bucket
    /// p·n/len): differing bytes per bucket, and the first differing offset of each bucket (−1 = none).
    /// </summary>
    internal static (int[] _hits, long[] _first) Buckets(List<(long ofs, int len)>? runs, long len, int n)
    {
        n = Math.Max(1, n);
        var hits = new int[n];
        var first = new long[n];
        for (int i = 0; i < n; i++) first[i] = -1;
        if (runs == null || len <= 0) return (hits, first);
        foreach (var (ofs, dai) in runs)
        {
            long p = Math.Max(0, ofs), cuoi = Math.Min(len, ofs + dai);
            while (p < cuoi)
            {
                int k = (int)(p * n / len);
                long dauSau = ((k + 1) * len + n - 1) / n;     // first byte of bucket k + 1
                long lay = Math.Min(cuoi, dauSau) - p;
                hits[k] += (int)lay;
                if (first[k] < 0) first[k] = p;
                p += lay;
            }
        }
        return (hits, first);
    }

    /// <summary>
    /// Brightness 0..1 of a bucket with hit differing bytes out of bucketBytes: any difference is
    /// clearly visible (0.35), full density is 1; the square root lifts sparse buckets.
    /// </summary>
    internal static double Brightness(int hit, long bucketBytes)
        => hit <= 0 ? 0 : 0.35 + 0.65 * Math.Sqrt(Math.Min(1.0, hit / (double)Math.Max(1, bucketBytes)));

    const int MocDai = 32, SoMoc = 256, MocKhacToiThieu = 8, MocDongY = 3;

    /// <summary>
    /// Suggests Δ from anchors: up to 256 evenly spread 32-byte windows of A that are not padding
    /// are looked up in B; every window found exactly once votes for its own offset. The winner
    /// needs at least 3 votes and twice the votes of the runner-up.
    /// </summary>
    internal static (bool Ok, long Value, double Share, int Matched, string Why, double Ms) Detect(byte[] a, byte[] b)
    {
        var dh = Stopwatch.StartNew();
        if (a == null || b == null || a.Length < MocDai || b.Length < MocDai)
            return (false, 0, 0, 0, "a file is shorter than one anchor (" + MocDai + " bytes).", dh.Elapsed.TotalMilliseconds);

        // Anchors of A, keyed by their first 8 bytes; loc screens B positions cheaply.
        var moc = new List<int>();
        var theoKhoa = new Dictionary<ulong, List<int>>();
        var loc = new bool[1 << 16];
        long buoc = Math.Max(MocDai, (a.Length - MocDai) / SoMoc);
        for (long p = 0; p + MocDai <= a.Length && moc.Count < SoMoc; p += buoc)
        {
            if (SoGiaTriKhac(a, (int)p, MocDai) < MocKhacToiThieu) continue;
            ulong khoa = BitConverter.ToUInt64(a, (int)p);
            if (!theoKhoa.TryGetValue(khoa, out var ds)) theoKhoa[khoa] = ds = new List<int>();
            ds.Add(moc.Count);
            moc.Add((int)p);
            loc[khoa & 0xFFFF] = true;
        }
        if (moc.Count == 0)
            return (false, 0, 0, 0, "file A has no distinctive data to anchor on.", dh.Elapsed.TotalMilliseconds);

        var soLan = new int[moc.Count];
        var cho = new long[moc.Count];
        for (int p = 0; p + MocDai <= b.Length; p++)
        {
            ulong khoa = BitConverter.ToUInt64(b, p);
            if (!loc[khoa & 0xFFFF] || !theoKhoa.TryGetValue(khoa, out var ds)) continue;
            foreach (int i in ds)
                if (a.AsSpan(moc[i], MocDai).SequenceEqual(b.AsSpan(p, MocDai))) { soLan[i]++; cho[i] = p; }
        }

        var phieu = new Dictionary<long, int>();
        int khop = 0;
        for (int i = 0; i < moc.Count; i++)
        {
            if (soLan[i] != 1) continue;
            khop++;
            long d = cho[i] - moc[i];
            phieu[d] = phieu.TryGetValue(d, out int c) ? c + 1 : 1;
        }
        double ms = dh.Elapsed.TotalMilliseconds;
        if (khop == 0)
            return (false, 0, 0, 0, $"none of {moc.Count} anchors of A was found exactly once in B.", ms);
        var xep = phieu.OrderByDescending(x => x.Value).ThenBy(x => Math.Abs(x.Key)).ToList();
        var (tot, soPhieu) = (xep[0].Key, xep[0].Value);
        int nhi = xep.Count > 1 ? xep[1].Value : 0;
        double share = soPhieu / (double)khop;
        if (soPhieu < MocDongY)
            return (false, tot, share, khop, $"only {soPhieu} of {khop} matching anchors agree on one offset.", ms);
        if (soPhieu < 2 * nhi)
            return (false, tot, share, khop, $"the anchors disagree: {soPhieu} point to {ChuLech(tot)} and {nhi} to {ChuLech(xep[1].Key)}.", ms);
        return (true, tot, share, khop, "", ms);
    }

    static string ChuLech(long d) => (d < 0 ? "-0x" : "+0x") + Math.Abs(d).ToString("X");

    /// <summary>Distinct byte values in d[p, p+n).</summary>
    static int SoGiaTriKhac(byte[] d, int p, int n)
    {
        var co = new bool[256];
        int k = 0;
        for (int i = p; i < p + n; i++) if (!co[d[i]]) { co[d[i]] = true; k++; }
        return k;
    }

    /// <summary>
    /// Finds the block nguon[s, s+n) in dich. Tolerance 0 = exact byte match at any byte position.
    /// Above 0 the block is read as cells (elem bytes, byte order be, signed dau) and every cell
    /// may differ by tol % of the block's range (max − min); bytes after the last whole cell must
    /// match exactly. chan, when given, admits a hit position. At most <see cref="ToiDaKetQua"/>
    /// hits are listed.
    /// </summary>
    internal static FindHits FindBlock(byte[] nguon, long s, int n, byte[] dich, int tol, int elem, bool be, bool dau, Func<long, bool>? chan)
    {
        var dh = Stopwatch.StartNew();
        var h = new FindHits { Len = n, Nguon = s };
        if (nguon == null || dich == null) { h.Why = "one of the two images is missing."; return h; }
        if (n <= 0 || s < 0 || s + n > nguon.Length) { h.Why = "the block to search lies outside the source image."; return h; }
        h.Ok = true;
        elem = Math.Max(1, Math.Min(8, elem));
        int soO = tol > 0 ? n / elem : 0, du = soO * elem;
        var gt = new double[soO];
        for (int i = 0; i < soO; i++) gt[i] = Raw.Get(nguon, (int)s + i * elem, elem, be, dau);
        double nguong = soO > 0 ? (gt.Max() - gt.Min()) * tol / 100.0 : 0;

        bool Gan(long p)
        {
            for (int i = 0; i < soO; i++)
                if (Math.Abs(Raw.Get(dich, (int)p + i * elem, elem, be, dau) - gt[i]) > nguong) return false;
            return nguon.AsSpan((int)s + du, n - du).SequenceEqual(dich.AsSpan((int)p + du, n - du));
        }

        for (long p = 0; p + n <= dich.Length; p++)
        {
            if (soO == 0)
            {   // exact: jump straight to the next occurrence
                int k = dich.AsSpan((int)p).IndexOf(nguon.AsSpan((int)s, n));
                if (k < 0) break;
                p += k;
            }
            else if (!Gan(p)) continue;
            if (chan != null && !chan(p)) continue;
            if (h.At.Count >= ToiDaKetQua) { h.Capped = true; break; }
            h.At.Add(p);
        }
        h.Ms = dh.Elapsed.TotalMilliseconds;
        return h;
    }
}
