using System.Windows.Forms;
using BeltaNix.App;
using MiroviaTune.Tests.ChuongTrinh;
using SolbeVel.Map;
using Xunit;

namespace MiroviaTune.Tests.UI.DuAn;

[Collection("CuaSoThu")]
public class VersionGiongTests
{
    static string MoiDuAn(CuaSoThu c, string ten, byte[] anh)
    {
        c.TaoMoi(anh, ten: ten);
        c.F.HopNhapDuAnThay = null;
        return c.Doc<LoadedImage>("_img").Path;
    }

    // Properties: Version… renames the open version of a MIROVIA project in memory; the
    // save that follows is refused without a licence, so the file is unchanged.
    [Fact]
    public void ThuocTinhVersion_DoiTen()
    {
        using var c = TroGiupDuAn.Mo();
        GiayPhepApp.NapLucMoApp();
        var kho = MoiDuAn(c, "ecu.bin", TroGiupDuAn.Anh());
        File.WriteAllBytes(c.Tam["v2.bin"], TroGiupDuAn.Anh(0x800, 3));
        c.NhapVersion(c.Tam["v2.bin"]);
        var truoc = File.ReadAllBytes(kho);
        string? loi = "x";
        c.F.HopThuocTinhVersionThay = h => { h.Ten.Text = "Stage 2"; h.BaoThay = _ => { }; loi = h.BamOk(); };
        c.Bam("Properties: &Version…");
        Assert.Null(loi);
        Assert.Equal("Stage 2", c.Pr()!.Versions[c.Pr()!.VersionMo].Name);
        Assert.Equal(GiayPhepApp.Hoi("Save").Cau, c.Bao());
        Assert.Equal(truoc, File.ReadAllBytes(kho));
    }

    // Find similar projects lists, of the two store projects, the one like the open image;
    // the chosen one opens.
    [Fact]
    public void TimGiong_XepTheoDoGiong()
    {
        using var c = TroGiupDuAn.Mo();
        var a = TroGiupDuAn.Anh(0x2000, 11);
        var b = new byte[0x2000];
        for (int i = 0; i < b.Length; i++) b[i] = (byte)(i * 13 >> 3);
        var khoB = MoiDuAn(c, "b.bin", b);
        var khoA = MoiDuAn(c, "a.bin", a);
        c.Bam("Close all without saving");
        var gan = (byte[])a.Clone();
        for (int i = 0x100; i < 0x140; i++) gan[i] ^= 0x5A;
        File.WriteAllBytes(c.Tam["gan.bin"], gan);
        c.F.OpenPathSync(c.Tam["gan.bin"]);
        CuaSoThu.Cho();
        int soDong = 0;
        c.F.HopMoDuAnThay = h => { soDong = h.DsDuAn.Items.Count; h.MoDong(0); return h.DialogResult; };
        c.Bam("Find similar projects…");
        Assert.Equal(2, KhoProject.DanhSach().Count);
        Assert.Equal(1, soDong);
        Assert.Equal(khoA, c.Doc<LoadedImage>("_img").Path);
        Assert.NotEqual(khoA, khoB);
    }

    // Update all projects reads every store project except the open ones, reports the
    // counts and writes the update log; the project files are only read.
    [Fact]
    public void CapNhatHetDuAn()
    {
        using var c = TroGiupDuAn.Mo();
        var khoB = MoiDuAn(c, "b.bin", TroGiupDuAn.Anh(0x800, 4));
        c.Bam("Close all without saving");
        var khoA = MoiDuAn(c, "a.bin", TroGiupDuAn.Anh(0x800, 9));
        var truocB = File.ReadAllBytes(khoB);
        string? bao = null;
        c.F.HopCapNhatDuAnThay = h => { h.BamStart(); return h.DialogResult; };
        c.F.BaoCapNhatDuAnThay = s => bao = s;
        c.Bam("Update all projects…");
        Assert.True(CuaSoThu.ChoDen(() => bao != null));
        Assert.StartsWith("Update all projects — 2 of 2 checked", bao);
        Assert.Contains("1 open (skipped), 0 not readable.", bao);
        var nk = File.ReadAllText(KhoProject.NhatKyCapNhat);
        Assert.Contains("skipped (open): " + Path.GetFileName(khoA), nk);
        Assert.Equal(truocB, File.ReadAllBytes(khoB));
    }
}
