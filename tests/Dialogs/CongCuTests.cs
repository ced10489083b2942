using SolbeVel.Map;
using Xunit;

namespace MiroviaTune.Tests.Dialogs;

/// <summary>The computations the tool windows rest on: output from torque and speed, the visualizer's working point.</summary>
public class CongCuTests
{
    // Window ▸ Calculate output: P = T·n·2π/60000; 100 Nm at 6000 RPM.
    [Fact]
    public void TinhCongSuat_TuMoMenVaVongQuay()
    {
        var (kw, ps, inLbs) = HopTinhCongSuat.Tinh(100, 6000);
        Assert.Equal(62.832, kw, 3);
        Assert.Equal(85.428, ps, 3);
        Assert.Equal(885.075, inLbs, 3);
    }

    // Visualizer: each channel holds its last sample at or before t; the point is located on both axes and interpolated.
    [Fact]
    public void Visualizer_DiemLamViecTaiThoiGian()
    {
        var nk = NhatKyObd.DocChu("Time;RPM;Load\n0;1000;0\n1;2500;50\n2;3000;100\n");
        var m = new OlsMap { Name = "m", Rows = 2, Cols = 3, X = new OlsAxis { Values = [1000, 2000, 3000] }, Y = new OlsAxis { Values = [0, 100] } };
        var v = new double[,] { { 10, 20, 30 }, { 40, 50, 60 } };

        var d = HopVisualizer.DiemTai(nk, nk.TheoTen("rpm"), nk.TheoTen("Load"), 1.7, m, v);

        Assert.NotNull(d);
        Assert.Equal(1.5, d!.Value.Cot, 9);
        Assert.Equal(0.5, d.Value.Hang, 9);
        Assert.Equal(40, d.Value.GiaTri, 9);
        Assert.Null(HopVisualizer.DiemTai(nk, null, nk.TheoTen("Load"), 1.7, m, v));
    }
}
