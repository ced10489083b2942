/*
 * Computes outline segments for a run of cells in a grid w columns wide, where index i sits at row
 * i / w, column i % w and both ends are inclusive. VungChon traces one closed polygon around the
 * run. TungDong builds the outline row by row and uses Lich to drop top and bottom edges shared
 * with the next row. Invalid input yields an empty list.
 */
using System.Collections.Generic;

namespace SolbeVel.Map;

internal static class VienGhiChu
{
    internal static List<(long x1, long y1, long x2, long y2)> VungChon(long i0, long i1, long w)
    {
        List<(long, long, long, long)> e = new();
        if (w <= 0 || i0 < 0 || i1 < i0)
        {
            return e;
        }

        long hang0 = i0 / w, cot0 = i0 % w, hang1 = i1 / w, cot1 = i1 % w + 1;
        // One row gives a rectangle and several rows give eight corners, e.g. w = 10, i0 = 3, i1 =
        // 5 gives (3,0), (6,0), (6,1), (3,1).
        var dinh = hang0 == hang1
            ? new (long, long)[] { (cot0, hang0), (cot1, hang0), (cot1, hang0 + 1), (cot0, hang0 + 1) }
            : new (long, long)[] { (cot0, hang0), (w, hang0), (w, hang1), (cot1, hang1), (cot1, hang1 + 1), (0, hang1 + 1), (0, hang0 + 1), (cot0, hang0 + 1) };
        for (int k = 0; k < dinh.Length; k++)
        {
            var A = dinh[k];
            var B = dinh[(k + 1) % dinh.Length];
            // A run starting at column 0 or ending at column w repeats a corner, and that
            // zero-length edge is skipped.
            if (A != B)
            {
                e.Add((A.Item1, A.Item2, B.Item1, B.Item2));
            }
        }

        return e;
    }

    internal static List<(long x1, long y1, long x2, long y2)> TungDong(long i0, long i1, long w)
    {
        List<(long, long, long, long)> v = new();
        if (w <= 0 || i0 < 0 || i1 < i0)
        {
            return v;
        }

        long h0 = i0 / w, h1 = i1 / w;
        for (long h = h0; h <= h1; h++)
        {
            (long, long) Dai(long l) => l < h0 || l > h1 ? (-1, -1) : (l == h0 ? i0 % w : 0, l == h1 ? i1 % w : w - 1);
            // Dai returns a row's covered column span, or (-1,-1) outside the run, which Lich
            // treats as no neighbour.
            var (c0, c1) = Dai(h);
            v.Add((c0, h, c0, h + 1));
            v.Add((c1 + 1, h, c1 + 1, h + 1));
            foreach (var (d0, d1) in Lich((c0, c1), Dai(h - 1)))
            {
                v.Add((d0, h, d1 + 1, h));
            }

            foreach (var (d0, d1) in Lich((c0, c1), Dai(h + 1)))
            {
                v.Add((d0, h + 1, d1 + 1, h + 1));
            }
        }

        return v;
    }

    internal static IEnumerable<(long, long)> Lich((long, long) nay, (long, long) kia)
    {
        // Yields nay minus kia: all of nay when they do not overlap, otherwise the parts left and
        // right of kia, or nothing when kia covers nay.
        if (kia.Item1 < 0 || kia.Item2 < nay.Item1 || kia.Item1 > nay.Item2)
        {
            yield return nay;
            yield break;
        }

        if (kia.Item1 > nay.Item1)
        {
            yield return (nay.Item1, kia.Item1 - 1);
        }

        if (kia.Item2 < nay.Item2)
        {
            yield return (kia.Item2 + 1, nay.Item2);
        }
    }
}
