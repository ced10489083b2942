using System.Drawing;
using SolbeVel.Map;
using Xunit;

namespace MiroviaTune.Tests.Views;

// The overview chart's difference and coverage lanes, and the DPI scaling of the split container.
// Needs a display (Xvfb) under Mono.
public class TongQuanVaTachTests
{
    [Fact]
    public void DifferencesCountOnlyInsideTheReferenceRange()
    {
        var anh = new byte[32];
        var moc = (byte[])anh.Clone();
        foreach (int i in new[] { 3, 10, 11, 12, 25 }) anh[i] = 1;
        var bd = new BieuDoTongQuan();
        bd.DatMoc(anh, moc, (0, 20));
        // Byte 25 lies past the range end of 20, so it is not counted, and adjacent changes 10–12
        // merge into one half-open span (10, 13).
        Assert.Equal(new (long, long)[] { (3, 4), (10, 13) }, bd.KhacBiet);
        bd.DatMoc(anh, null, null);
        Assert.Null(bd.KhacBiet);
    }

    [Fact]
    public void BytesOutsideEveryRecordAreUncovered()
    {
        var bd = new BieuDoTongQuan();
        // Overlapping and end-to-end records together leave no gap.
        bd.DatDuLieu(100, 0, [], [(0, 20), (15, 60), (60, 100)]);
        Assert.False(bd.CoKhoangKhongPhu);
        // Bytes 20 to 30 belong to no record.
        bd.DatDuLieu(100, 0, [], [(0, 20), (30, 100)]);
        Assert.True(bd.CoKhoangKhongPhu);
    }

    [Fact]
    public void SplitterDistanceAndMinimumsScaleWithTheForm()
    {
        var t = new DpiSplitContainer { Width = 800, Height = 300, SplitterDistance = 245 };
        t.Scale(new SizeF(2, 2));
        Assert.Equal(1600, t.Width);
        Assert.Equal(490, t.SplitterDistance);
        // Default minimums of 25 double to 50, as the distance does from 245 to 490.
        Assert.Equal((50, 50), (t.Panel1MinSize, t.Panel2MinSize));
    }
}
