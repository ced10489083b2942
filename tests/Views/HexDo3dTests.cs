using System.Drawing;
using SolbeVel.Map;
using Xunit;

namespace MiroviaTune.Tests.Views;

// The 3D view: which bytes or map values become which surface points, the Z fit and the colour
// scale. Needs a display (Xvfb) under Mono.
public class HexDo3dTests
{
    private static (HexView, HexDo3d) Hex(int elem, int perRow, bool be = false)
    {
        var hv = new HexView();
        hv.SetData(Enumerable.Range(0, 100).Select(i => (byte)i).ToArray(), null, 0);
        hv.Elem = elem; hv.PerRow = perRow; hv.Be = be;
        return (hv, new HexDo3d(hv) { SoHangHex = 3 });
    }

    [Fact]
    public void HexdumpCellsComeFromTheirBytes()
    {
        var (hv, d) = Hex(2, 8, be: true);
        // Cell (1, 2) is the big-endian word at 8 + 4.
        Assert.Equal(12 * 256 + 13, d.Luoi()[1, 2]);
        hv.GotoOffset(8 + 6);
        Assert.Equal((1, 3), d.OConTroLat);

        // Rows keep the phase of the start; past the data the cells are empty.
        (hv, d) = Hex(1, 4);
        d.VaoTu(6);
        Assert.Equal(6, d.Dau);
        Assert.Equal(6 + 4 + 2, d.Luoi()[1, 2]);
        d.VaoTu(98);
        Assert.Equal(94, d.Dau);
        Assert.True(double.IsNaN(d.Luoi()[1, 3]));
    }

    [Fact]
    public void OptimalZSpansTheMapValuesAndColoursRunBlueToRed()
    {
        var (_, d) = Hex(1, 4);
        d.GiaTriMap = new double[,] { { 10, 20, 30 }, { 40, 50, 60 } };
        d.DatMap(new OlsMap { Rows = 2, Cols = 3 }, 60, 0);
        Assert.Equal(0, d.SanZ);
        Assert.True(d.ToiUuThangMap());
        Assert.Equal(10, d.SanZ, 9);
        Assert.Equal(60, d.SanZ + d.DaiThang, 9);
        Assert.Equal(d.ZoomZMap, d.ZToiUuMap()!.Value, 6);
        var (lo, hi) = (HexDo3d.MauGiaTri(0), HexDo3d.MauGiaTri(1));
        Assert.True(lo.B > 200 && lo.R < 50 && hi.R > 200 && hi.B < 50);
    }

    [Fact]
    public void TheBoxFitsTheDrawingAtEveryRotation()
    {
        var (_, d) = Hex(1, 4);
        var khung = new RectangleF(10, 20, 300, 200);
        for (int xoay = 0; xoay < 360; xoay += 15)
        {
            d.Xoay = xoay;
            var may = d.TaoMay(khung);
            for (int i = 0; i < 8; i++)
            {
                var p = may.Chieu((i & 1) - 0.5, (i >> 1 & 1) - 0.5, (i >> 2) * 0.5).P;
                Assert.True(khung.Contains(p), $"{xoay}°: corner {i} at {p}");
            }
        }
    }
}
