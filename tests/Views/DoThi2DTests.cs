using SolbeVel.Map;
using Xunit;

namespace MiroviaTune.Tests.Views;

// The 2d chart of a map: one hex row per table row, the values and the reference it reads, and
// the cursor it shares with the table. Needs a display (Xvfb) under Mono.
public class DoThi2DTests
{
    private static readonly double[,] Vals = { { 1, 2, 3 }, { 4, 5, 6 } };

    [Fact]
    public void MaHoaLaysCellsOutInTableOrder()
    {
        // Column-major and mirrored in memory; the chart's bytes still follow the table.
        var m = new OlsMap { Rows = 2, Cols = 3, Elem = 2, Be = true, Factor = 0.5, ColumnDir = true, GuongCot = true };
        var b = DoThi2D.MaHoa(m, Vals);
        for (int r = 0; r < 2; r++)
            for (int c = 0; c < 3; c++)
                Assert.Equal(Vals[r, c] / 0.5, b[(r * 3 + c) * 2] * 256 + b[(r * 3 + c) * 2 + 1]);
    }

    [Fact]
    public void ChartReadsTheCellsAndTheReferenceInsideItsRange()
    {
        var m = new OlsMap { Rows = 2, Cols = 3, Elem = 2 };
        var goc = new double[,] { { 7, 8, 9 }, { 10, 11, 12 } };
        var dt = new DoThi2D();
        // The reference counts for the first two cells (bytes 0..4) only.
        dt.SetMap(m, Vals, goc, 0x1000, (0, 4));
        long O(int r, int c) => r * dt.NguonO.PerRow + c * 2;
        for (int r = 0; r < 2; r++)
            for (int c = 0; c < 3; c++)
            {
                Assert.Equal(Vals[r, c], dt.BoVe.GiaTri(O(r, c), false));
                Assert.Equal(r == 0 && c < 2 ? goc[r, c] : Vals[r, c], dt.BoVe.GiaTri(O(r, c), true));
            }
        dt.OChon = (1, 2);
        Assert.Equal(O(1, 2), dt.NguonO.CursorOffset);
        Assert.Equal((1, 2), dt.OConTro2d);
    }
}
