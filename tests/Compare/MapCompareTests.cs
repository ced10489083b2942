using SolbeVel.Map;
using Xunit;

namespace MiroviaTune.Tests.Compare;

public class MapCompareTests
{
    static byte[] Ngau(int n, int hat) { var b = new byte[n]; new Random(hat).NextBytes(b); return b; }

    // Find: a block of A that moved in B is found at its new place, exactly and within tolerance.
    [Fact]
    public void FindBlock_TimKhoiDaDoiCho()
    {
        var a = Ngau(8192, 1);
        var b = Ngau(8192, 2);
        Array.Copy(a, 0x400, b, 0x1234, 64);
        var h = MapCompare.FindBlock(a, 0x400, 64, b, 0, 2, false, false, null);
        Assert.True(h.Ok, h.Why);
        Assert.Equal(new long[] { 0x1234 }, h.At);

        // every 16-bit cell nudged by 1: gone for an exact search, found at 5 % of the block's range
        for (int i = 0; i < 64; i += 2) b[0x1234 + i] ^= 1;
        Assert.Empty(MapCompare.FindBlock(a, 0x400, 64, b, 0, 2, false, false, null).At);
        Assert.Equal(new long[] { 0x1234 }, MapCompare.FindBlock(a, 0x400, 64, b, 5, 2, false, false, null).At);
        Assert.Empty(MapCompare.FindBlock(a, 0x400, 64, b, 5, 2, false, false, p => p < 0x1000).At);
    }

    // B is A moved by 0x40 with two edits: the anchors find Δ, and at Δ only the edits differ.
    [Fact]
    public void Detect_DiffList_KhacBietTaiLech()
    {
        var a = Ngau(16384, 3);
        var b = new byte[a.Length + 0x40];
        Array.Copy(a, 0, b, 0x40, a.Length);
        b[0x40 + 0x100] ^= 0xFF; b[0x40 + 0x102] ^= 0xFF;      // one equal byte between: one range
        for (int i = 0; i < 8; i++) b[0x40 + 0x2000 + i] ^= 0x5A;

        var g = MapCompare.Detect(a, b);
        Assert.True(g.Ok, g.Why);
        Assert.Equal((0x40L, 1.0), (g.Value, g.Share));
        Assert.Equal(a.Length, MapCompare.Overlap(a.Length, b.Length, g.Value));

        var ds = MapCompare.DiffList(a, b, g.Value, 1, 1, 200000);
        Assert.Equal(new (long, int)[] { (0x100, 3), (0x2000, 8) }, ds);
        Assert.Equal(1, MapCompare.IndexAtOrAfter(ds, 0x101));
        var (hits, first) = MapCompare.Buckets(ds, a.Length, 4);
        Assert.Equal(new[] { 3, 0, 8, 0 }, hits);
        Assert.Equal(new long[] { 0x100, -1, 0x2000, -1 }, first);
    }
}
