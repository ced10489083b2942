using SolbeVel.Map;
using Xunit;

namespace MiroviaTune.Tests.SoSanh;

public class MapGiongTests
{
    static void Ghi16(byte[] anh, long diaChi, IEnumerable<int> giaTri)
    {
        // Writes each value as little-endian 16-bit at consecutive addresses.
        foreach (var v in giaTri) { anh[diaChi++] = (byte)v; anh[diaChi++] = (byte)(v >> 8); }
    }

    /// <summary>
    /// A fixed seed makes the data repeat between runs. Values are 0..999.
    /// </summary>
    static int[] Mau(int n, int hat) { var r = new Random(hat); return Enumerable.Range(0, n).Select(_ => r.Next(1000)).ToArray(); }

    static OlsMap Bang(uint diaChi, int hang, int cot, OlsAxis? x = null) => new() { Addr = diaChi, Rows = hang, Cols = cot, Elem = 2, X = x };

    // Bản sao của map mẫu (cùng trục, không trục) qua danh sách map đã có và qua quét cả ảnh.
    [Fact]
    public void MapSimilar_TimBanSao()
    {
        var anh = Tao.Ngau(4096, 7);
        var goc = Mau(128, 8);
        var truc = new OlsAxis { Addr = 0x100, Count = 16, Elem = 2 };
        Ghi16(anh, 0x100, Enumerable.Range(1, 16).Select(i => i * 100));
        var seed = Bang(0x400, 8, 16, truc);
        Ghi16(anh, 0x400, goc);
        var cungTruc = Bang(0x600, 8, 16, new OlsAxis { Addr = 0x100, Count = 16, Elem = 2 });
        // This copy is a linear change of the seed on the same axis, yet the distance is 0, so the
        // comparison ignores scale and offset.
        Ghi16(anh, 0x600, goc.Select(v => v * 2 + 10));
        var khongTruc = Bang(0x800, 8, 16);
        Ghi16(anh, 0x800, goc.Select(v => v + 3));
        var khac = Bang(0xA00, 8, 16, truc);
        Ghi16(anh, 0xA00, Mau(128, 9));
        // The last map shares the axis but has 4 rows instead of 8, and it is never reported.
        var known = new[] { seed, cungTruc, khongTruc, khac, Bang(0x600, 4, 16, truc) };

        var hit = Assert.Single(MapSimilar.Similar(anh, seed, known, false, out _));
        Assert.Equal((cungTruc, true, true), (hit.Map, hit.Axis, hit.Sure));
        Assert.Equal(0, hit.Kc, 9);
        // Passing true also admits maps without an axis, so khongTruc is found.
        Assert.Equal(new[] { cungTruc, khongTruc }, MapSimilar.Similar(anh, seed, known, true, out _).Select(h => h.Map).OrderBy(m => m.Addr));

        var quet = MapSimilar.SimilarScan(anh, seed, out _);
        // The scan finds the same two places by content, skips the unrelated data at 0xA00, and
        // carries no Map.
        Assert.Equal(new[] { 0x600L, 0x800L }, quet.Select(h => h.Addr).OrderBy(a => a));
        Assert.All(quet, h => Assert.Null(h.Map));
        var ban = MapSimilar.Clone(seed, 0x800, "copy");
        // 8 × 16 cells × 2 bytes = 256, so a copy at 0x800 ends at 0x900.
        Assert.Equal((MapSimilar.GenFound, 0x900u), (ban.Gen, ban.EndAddr));
        Assert.Equal(goc.Select(v => (double)v + 3), MapSimilar.Cells(anh, ban));
    }

    // Dãy bản song song cách đều nhau; bước tự dò trong cửa sổ bước và bước ép tay.
    [Fact]
    public void MapSimilar_SongSong()
    {
        var anh = Tao.Ngau(4096, 11);
        var goc = Mau(64, 12);
        var seed = Bang(0x400, 8, 8);
        // Copies sit 144 bytes apart, from k = -1 (0x370) to k = 3 (0x5B0). Odd k doubles the
        // values, and every copy adds 7(k+1).
        for (int k = -1; k <= 3; k++) Ghi16(anh, 0x400 + 144 * k, goc.Select(v => v * (1 + (k & 1)) + 7 * (k + 1)));
        var mong = new[] { 0x370L, 0x400, 0x490, 0x520, 0x5B0 };

        // The seed is 128 bytes. Steps run from 128 to 176 in steps of 2, which is 25 values.
        Assert.Equal(Enumerable.Range(0, 25).Select(i => 128 + 2 * i), MapSimilar.StepWindow(seed));
        var kq = MapSimilar.Parallel(anh, seed);
        Assert.Equal((true, 144, false, false), (kq.Ok, kq.Step, kq.Weak, kq.Manual));
        Assert.Equal(mong, kq.Addrs);
        // Every copy is linear in the seed, so the average correlation is 1.
        Assert.Equal(1, kq.AvgR, 9);
        kq = MapSimilar.Parallel(anh, seed, forceStep: 144);
        Assert.Equal((true, true), (kq.Ok, kq.Manual));
        Assert.Equal(mong, kq.Addrs);

        // Refusals: a forced step with no copies, a flat seed, a seed outside the image, no image.
        kq = MapSimilar.Parallel(anh, seed, forceStep: 150);
        Assert.False(kq.Ok);
        Assert.StartsWith(ada.alq.ol(), kq.Why);
        Assert.StartsWith(ada.alq.of(), MapSimilar.Parallel(new byte[4096], seed).Why);
        Assert.Equal(ada.alq.oF(), MapSimilar.Parallel(anh, Bang(4000, 8, 8)).Why);
        Assert.Equal(ada.alq.oe(), MapSimilar.Parallel(Array.Empty<byte>(), seed).Why);
        Assert.Empty(MapSimilar.Similar(new byte[4096], seed, new[] { Bang(0x600, 8, 8) }, true, out var ghiChu));
        Assert.StartsWith(ada.alq.@or(), ghiChu);
        Assert.Empty(MapSimilar.SimilarScan(anh, Bang(0x400, 2, 8), out ghiChu));
        Assert.StartsWith(ada.alq.PD(), ghiChu);
    }

    // Gom map song song đã có: giống hệt, trong ngưỡng lệch, ngưỡng gợi ý, số nhóm mới.
    [Fact]
    public void MapSongSongDaCo_GomNhom()
    {
        var anh = new byte[0x60];
        var goc = Enumerable.Range(1, 8).Select(i => i * 100).ToArray();
        var seed = Bang(0, 2, 4);
        Ghi16(anh, 0, goc);
        var a = Bang(0x10, 2, 4); Ghi16(anh, 0x10, goc);
        var b = Bang(0x20, 2, 4); Ghi16(anh, 0x20, goc.Select((v, i) => i == 0 ? v + 5 : v));
        var c = Bang(0x30, 2, 4); Ghi16(anh, 0x30, goc.Select(v => v * 3 / 2));
        var d = Bang(0x40, 2, 4); d.Factor = 2; Ghi16(anh, 0x40, goc);
        var e = Bang(0x50, 1, 8); Ghi16(anh, 0x50, goc);
        var maps = new[] { seed, a, b, c, d, e };

        // d has Factor 2 but identical bytes and still counts. e has the same bytes in a 1×8 shape
        // and does not. The seed never lists itself.
        Assert.Equal(new[] { a, d }, MapSongSongDaCo.GiongHet(anh, seed, maps));
        // b differs by 5% in one cell: level 2 × (5 / (8/2 + 1)) = 2; c is 50% off everywhere: over 100, never grouped.
        Assert.Equal(new[] { a, b, d }, MapSongSongDaCo.TrongNguong(anh, seed, maps, 10));
        Assert.Equal(new[] { a, d }, MapSongSongDaCo.TrongNguong(anh, seed, maps, 1));
        Assert.Equal(2, MapSongSongDaCo.MucMacDinh(anh, seed, new[] { b, c }));
        // A new group number is one above the highest in use: 3 gives 4.
        Assert.Equal(4, MapSongSongDaCo.SoNhomMoi(new[] { new OlsMap { NhomSongSong = 3 }, new OlsMap { NhomSongSong = 1 } }));

        // Seeds that cannot be grouped by threshold fall back to exact matches.
        var tam = new OlsMap { Addr = 0, Rows = 1, Cols = 8, Elem = 1 };
        Assert.Equal(ada.alq.aaL(), MapSongSongDaCo.LyDoKhongNguong(tam));
        Assert.Equal(ada.alq.aal(), MapSongSongDaCo.LyDoKhongNguong(Bang(0, 1, 3)));
        Assert.Equal(ada.alq.aak(), MapSongSongDaCo.LyDoKhongNguong(null!));
        // 1-byte cells cannot be grouped by threshold, so the suggested level is 0.
        Assert.Equal(0, MapSongSongDaCo.MucMacDinh(anh, tam, maps));
        Assert.Equal(new[] { a, d }, MapSongSongDaCo.TrongNguong(anh, Bang(0, 2, 4), new[] { a, b, d }, 0));
        // 0x5C plus 16 bytes runs past the 0x60 image, so nothing matches.
        Assert.Empty(MapSongSongDaCo.GiongHet(anh, Bang(0x5C, 2, 4), maps));
    }
}
