using SolbeVel.DinhDang;
using SolbeVel.Map;
using Xunit;
using MiroviaTune.Tests.ChuongTrinh;

namespace MiroviaTune.Tests.UI.XuatNhap;

[Collection("CuaSoThu")]
public class NhapTests
{
    // Job 35: Import file — a file, then its format (Intel-Hex forced); the file opens with that reader.
    [Fact]
    public void NhapFile_ChonDinhDang()
    {
        var (c, log) = XN.Tao();
        using var _c = c;
        var du = Enumerable.Range(0, 64).Select(i => (byte)(i * 3)).ToArray();
        File.WriteAllText(c.Tam["ecu.dat"], XN.Hex(du));
        c.F.ChonFileNhapThay = _ => c.Tam["ecu.dat"];
        c.F.HopNhapFileThay = hop => { hop.ChonDinhDang(LoaiFile.IntelHex); return hop.NutOk.Enabled ? DialogResult.OK : DialogResult.Cancel; };
        c.Bam("&Import file…");
        Assert.True(CuaSoThu.ChoDen(() => c.Doc<HexView>("_hex").Data is { Length: > 0 }));
        Assert.Equal(du, c.Anh().Take(64));
        Assert.Contains("(reader forced)", log.Het);
    }
}
