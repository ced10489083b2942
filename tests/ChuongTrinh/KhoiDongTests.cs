using SolbeVel.Map;
using Xunit;

namespace MiroviaTune.Tests.ChuongTrinh;

public class KhoiDongTests
{
    // The window as RunStandalone starts it opens a project the test writes; the
    // file's bytes are in the hexdump and its maps in the map list; then it closes.
    [Fact]
    public void MoOls_ByteTrongHexdump_MapTrongDanhSach()
    {
        using var c = new CuaSoThu();
        Assert.NotNull(c.F.MainMenuStrip);
        var path = c.Tam["thu.ols"];
        File.WriteAllBytes(path, DuAn.TaoOls.Mau().Dung());
        c.F.OpenPathSync(path);
        CuaSoThu.Cho();
        var anh = MapImage.Open(path).Image;
        Assert.Equal(anh, c.Doc<HexView>("_hex").Data);
        var cay = c.DongCay();
        foreach (var ten in new[] { "Curve", "Value", "Fuel" })
            Assert.Contains(cay, d => d.Contains(ten));
    }
}
