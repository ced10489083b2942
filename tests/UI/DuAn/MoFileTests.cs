using System.Windows.Forms;
using BeltaNix.App;
using MiroviaTune.Tests.ChuongTrinh;
using SolbeVel.Map;
using Xunit;

namespace MiroviaTune.Tests.UI.DuAn;

[Collection("CuaSoThu")]
public class MoFileTests
{
    // An entry of the recent list reopens its project at the recorded version; an entry
    // whose file is gone is reported and removed from the list.
    [Fact]
    public void GanDay_MoLaiVersion()
    {
        using var c = TroGiupDuAn.Mo();
        var ols = c.MoOls();
        Assert.Equal(1, c.Pr()!.VersionMo);
        c.Bam("Close all without saving");
        var cfg = CauHinh.HienTai;
        cfg.ThemGanDay(c.Tam["mat.ols"], "gone", -1, "");
        cfg.ThemGanDay(ols, "thu", 0, "Original");
        string? bao = null;
        c.F.BaoLoiMoThay = s => bao = s;
        var menu = c.F.DungMenuGanDay();
        Assert.Equal(ols, menu.Items[0].ToolTipText);
        menu.Items[0].PerformClick();
        c.ChoXong();
        Assert.Equal(ols, c.Pr()!.Path);
        Assert.Equal(0, c.Pr()!.VersionMo);
        Assert.Null(bao);
        c.F.DungMenuGanDay().Items[1].PerformClick();
        c.ChoXong();
        Assert.NotNull(bao);
        Assert.DoesNotContain(CauHinh.HienTai.GanDay, m => m.DuongDan == c.Tam["mat.ols"]);
    }

    // An Intel HEX file opens as a hexdump of its data bytes, read-only for the source.
    [Fact]
    public void IntelHex_MoThanhHexdump()
    {
        using var c = TroGiupDuAn.Mo();
        var du = Enumerable.Range(0, 32).Select(i => (byte)(i * 7 + 1)).ToArray();
        string Dong(int dc, byte[] b, int kieu = 0)
        {
            var d = new List<byte> { (byte)b.Length, (byte)(dc >> 8), (byte)dc, (byte)kieu };
            d.AddRange(b);
            d.Add((byte)(-d.Sum(x => x) & 0xFF));
            return ":" + string.Concat(d.Select(x => x.ToString("X2")));
        }
        var hex = c.Tam["ecu.hex"];
        var chu = Dong(0, du.Take(16).ToArray()) + "\r\n" + Dong(16, du.Skip(16).ToArray()) + "\r\n:00000001FF\r\n";
        File.WriteAllText(hex, chu);
        c.F.OpenPathSync(hex);
        CuaSoThu.Cho();
        Assert.Equal(du, c.Doc<HexView>("_hex").Data);
        Assert.Equal(chu, File.ReadAllText(hex));
    }

    // A .fl2 scenario package opens its scenario member, not the file before it; a package
    // without a scenario is refused with the reason.
    [Fact]
    public void GoiFl2_MoMucKichBan()
    {
        using var c = TroGiupDuAn.Mo();
        File.WriteAllText(c.Tam["a.txt"], "not the scenario");
        File.WriteAllText(c.Tam["scen.fl2"], "H0 MODULE 1\r\nD0 0000 00112233\r\nH9 ABCD\r\n");
        MiroviaTune.Tests.DinhNghia.CongCu.Chay("7z", "a -t7z goi.fl2 a.txt scen.fl2", c.Tam.DuongDan);
        MiroviaTune.Tests.DinhNghia.CongCu.Chay("7z", "a -t7z rong.fl2 a.txt", c.Tam.DuongDan);
        c.F.OpenPathSync(c.Tam["goi.fl2"]);
        CuaSoThu.Cho();
        Assert.Equal(File.ReadAllBytes(c.Tam["scen.fl2"]), c.Doc<HexView>("_hex").Data);
        string? bao = null;
        c.F.BaoLoiMoThay = s => bao = s;
        c.F.OpenPathSync(c.Tam["rong.fl2"]);
        Assert.Contains("no .fl2 member", bao);
    }

    // Close + delete project moves a store project out of the store after a Yes; a file
    // outside the store is refused and kept.
    [Fact]
    public void DongVaXoa_ChiTrongKho()
    {
        using var c = TroGiupDuAn.Mo();
        var ols = c.MoOls();
        var hoi = 0;
        c.F.HopXoaDuAnThay = _ => { hoi++; return DialogResult.Yes; };
        c.Bam("Close + delete project");
        Assert.Equal(0, hoi);
        Assert.Contains("not in the project store", c.Bao());
        Assert.True(File.Exists(ols));
        Assert.NotNull(c.Pr());

        c.TaoMoi();
        var kho = c.Doc<LoadedImage>("_img").Path;
        Assert.True(KhoProject.NamTrongKho(kho));
        c.Bam("Close + delete project");
        Assert.Equal(1, hoi);
        Assert.False(File.Exists(kho));
        Assert.Empty(KhoProject.DanhSach());
        Assert.Equal(1, c.SoDuAn());
        Assert.Equal(ols, c.Pr()!.Path);
    }

    // File identification… shows the identification of the open image.
    [Fact]
    public void NhanDangFile()
    {
        using var c = TroGiupDuAn.Mo();
        c.MoOls();
        HopNhanDangFile? hop = null;
        c.F.HopNhanDangFileThay = h => hop = h;
        c.Bam("File identification…");
        Assert.NotNull(hop);
        Assert.Equal(c.Doc<LoadedImage>("_img").Label, hop!.NhanDang.TieuDe.Text);
    }
}
