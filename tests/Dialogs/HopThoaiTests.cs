using System.Windows.Forms;
using SolbeVel.Map;
using Xunit;

namespace MiroviaTune.Tests.Dialogs;

public class HopThoaiTests
{
    // Round/limit values: down cuts toward 0, up goes away from 0, halves round away from 0; the
    // decimal path keeps 1.15 at 1.15; Maximum/Minimum clamp and "within the limit" agrees.
    [Fact]
    public void LamTron_ApDung()
    {
        Assert.Equal(1.15, HopLamTron.ApDung(1, 1.15, 2, 0));
        Assert.Equal(-1.2, HopLamTron.ApDung(1, -1.27, 1, 0));
        Assert.Equal(-1.3, HopLamTron.ApDung(0, -1.21, 1, 0));
        Assert.Equal(0.01, HopLamTron.ApDung(0, 0.001, 2, 0));
        Assert.Equal(3.0, HopLamTron.ApDung(2, 2.5, 0, 0));
        Assert.Equal(-0.35, HopLamTron.ApDung(2, -0.345, 2, 0));
        Assert.Equal((80.0, 90.0), (HopLamTron.ApDung(3, 95, 0, 80), HopLamTron.ApDung(4, 12, 0, 90)));
        Assert.True(HopLamTron.TrongGioiHan(3, 80, 80) && !HopLamTron.TrongGioiHan(3, 80.5, 80) && HopLamTron.TrongGioiHan(4, 90, 90));
        Assert.Throws<ArgumentOutOfRangeException>(() => HopLamTron.ApDung(5, 1, 0, 0));
    }

    // The offset text the connect bar reads back: sign and 0x, also for the most negative offset.
    [Fact]
    public void ChonNoi_ChuOffset()
    {
        Assert.Equal(new[] { "0", "+0x240000", "-0x240000", "-0x8000000000000000" },
            new[] { 0L, 0x240000, -0x240000, long.MinValue }.Select(HopChonNoi.ChuOffset));
    }

    // A2L naming: "Name (Id)" and "Id (and Name into Description)"; the Id field is kept only for
    // the first scheme, and the description becomes the comment on request.
    [Fact]
    public void NhapDamos_DatTen()
    {
        OlsMap Map() => new() { Name = "Ignition map", IdName = "KFZW", Desc = "Ignition map", Comment = "" };
        var a = Map();
        HopNhapDamos.DatTen(a, CachDatTenDamos.TenNgoacId, true);
        Assert.Equal(("Ignition map (KFZW)", "", "", "Ignition map"), (a.Name, a.IdName, a.Desc, a.Comment));
        var b = Map();
        HopNhapDamos.DatTen(b, CachDatTenDamos.IdVaTenVaoMoTa, false);
        Assert.Equal(("KFZW", "", "Ignition map", ""), (b.Name, b.IdName, b.Desc, b.Comment));
        var c = Map();
        HopNhapDamos.DatTen(c, CachDatTenDamos.TenVaId, false);
        Assert.Equal(("Ignition map", "KFZW", ""), (c.Name, c.IdName, c.Desc));
    }

    // New version: the name may not repeat an existing one (case aside) or misuse the separator.
    [Fact]
    public void TenVersionMoi_BamOk()
    {
        using var hop = new HopTenVersionMoi([new OlsVersion { Name = "Original" }, new OlsVersion { Name = @"Stage 1\v1" }], "Car");
        foreach (var sai in new[] { "", "original", @"stage 1\V1", @"\a", @"a\\b" })
        {
            hop.Ten.Text = sai;
            Assert.NotNull(hop.BamOk());
        }
        hop.Ten.Text = @" Stage 1\v2 ";
        Assert.Null(hop.BamOk());
        Assert.Equal((@"Stage 1\v2", DialogResult.OK), (hop.TenDayDu, hop.DialogResult));
    }

    // Undo more: a step counts with all newer ones; on a one-kind tab a step with newer steps of
    // the other kind gives a negative count (the caller refuses it).
    [Fact]
    public void HoanTacNhieu_SoBuoc()
    {
        using var hop = new HopHoanTacNhieu(["4 cells", "Map A", "2 cells"], null, "no file", [false, true, false]);
        Assert.False(hop.VeDaLuu.Enabled);
        hop.Ds[0].Items[1].Selected = true;
        Assert.Equal((2, 2), (hop.LuaChon, hop.SoBuoc));
        hop.The.SelectedIndex = 1;
        hop.Ds[1].Items[0].Selected = true;
        Assert.Equal(1, hop.SoBuoc);
        hop.Ds[1].Items[1].Selected = true;
        Assert.Equal(-3, hop.SoBuoc);
    }

    // Windows shutting down: when the countdown runs out the dialog closes with the automatic
    // answer and says so; the ticked rows are what gets saved.
    [Fact]
    public void LuuKhiThoat_DemNguoc()
    {
        using var hop = new HopLuuKhiThoat([new HopLuuKhiThoat.Dong("A", "a.ols", true), new HopLuuKhiThoat.Dong("B", "b.bin", false)], 1, DialogResult.OK);
        var dem = new List<int>();
        hop.DemNguocDoi += dem.Add;
        Assert.Equal(DialogResult.OK, hop.ShowDialog());
        Assert.True(hop.TuDongDaTraLoi);
        Assert.Equal([0], dem);
        Assert.Equal([true, false], hop.LuuNoiDung);
    }
}
