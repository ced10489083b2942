using System.Windows.Forms;
using BeltaNix.App;
using MiroviaTune.Tests.ChuongTrinh;
using SolbeVel.Map;
using Xunit;

namespace MiroviaTune.Tests.UI.DuAn;

[Collection("CuaSoThu")]
public class DuAnTests
{
    static DialogResult XongNhap(HopNhapDuAn d, string file)
    {
        d.DuongDan.Text = file;
        d.Xong();
        CuaSoThu.ChoDen(() => d.DialogResult == DialogResult.OK || !d.DangDoc && d.LoiDoc != null);
        return d.DialogResult;
    }

    /// <summary>Project ▸ New… with <paramref name="bin"/> as the source; returns the stored project.</summary>
    static string MoiDuAn(CuaSoThu c, string bin, byte[] anh)
    {
        File.WriteAllBytes(bin, anh);
        c.F.HopNhapDuAnThay = d => XongNhap(d, bin);
        c.Bam("&New…");
        c.F.HopNhapDuAnThay = null;
        return Assert.Single(Directory.GetFiles(KhoProject.Goc, "*.rignostune"));
    }

    // Project ▸ New… imports a binary into the project store as a new .rignostune project
    // and opens it; the source file is only read.
    [Fact]
    public void MoiDuAn_NhapVaoKhoRoiMo()
    {
        using var c = TroGiupDuAn.Mo();
        var bin = c.Tam["ecu.bin"];
        var anh = TroGiupDuAn.Anh();
        var kho = MoiDuAn(c, bin, anh);
        Assert.Equal(kho, c.Doc<LoadedImage>("_img").Path);
        Assert.Equal(anh, c.Doc<HexView>("_hex").Data);
        Assert.Equal(anh, File.ReadAllBytes(bin));
    }

    // Import file… adds the file as a new version of the open MIROVIA project and opens
    // it; the source is unchanged. An .ols whose layout is locked refuses, nothing added.
    [Fact]
    public void NhapFile_ThanhVersionMoi()
    {
        using var c = TroGiupDuAn.Mo();
        MoiDuAn(c, c.Tam["ecu.bin"], TroGiupDuAn.Anh());
        var bin = c.Tam["v2.bin"];
        var anh = TroGiupDuAn.Anh(0x800, 7);
        File.WriteAllBytes(bin, anh);
        c.NhapVersion(bin);
        var pr = c.Pr()!;
        Assert.Equal(2, pr.Versions.Count);
        Assert.Equal(1, pr.VersionMo);
        Assert.Equal(anh, c.Doc<HexView>("_hex").Data);
        Assert.True(c.F.CoDoiChuaLuu);
        Assert.Equal(anh, File.ReadAllBytes(bin));

        c.MoOls();
        c.NhapVersion(bin);
        Assert.Equal(2, c.Pr()!.Versions.Count);
        Assert.StartsWith("Import file → new version:", c.Bao());
    }

    // Project ▸ Close asks to save changes: Cancel keeps the project, No closes it (the
    // imported version's window; the project's first window stays).
    [Fact]
    public void Dong_HoiLuu()
    {
        using var c = TroGiupDuAn.Mo();
        MoiDuAn(c, c.Tam["ecu.bin"], TroGiupDuAn.Anh());
        File.WriteAllBytes(c.Tam["v2.bin"], TroGiupDuAn.Anh(0x800, 3));
        c.NhapVersion(c.Tam["v2.bin"]);
        var ver = c.Pr();
        var hoi = new List<string>();
        c.F.HoiLuuThay = s => { hoi.Add(s); return hoi.Count == 1 ? DialogResult.Cancel : DialogResult.No; };
        c.Bam("&Close");
        Assert.Same(ver, c.Pr());
        Assert.Equal(2, c.SoDuAn());
        c.Bam("&Close");
        Assert.Equal(2, hoi.Count);
        Assert.Equal(1, c.SoDuAn());
        Assert.NotSame(ver, c.Pr());
    }

    // Close all without saving closes every project without a question.
    [Fact]
    public void DongHet_KhongHoi()
    {
        using var c = TroGiupDuAn.Mo();
        MoiDuAn(c, c.Tam["ecu.bin"], TroGiupDuAn.Anh());
        File.WriteAllBytes(c.Tam["v2.bin"], TroGiupDuAn.Anh(0x800, 3));
        c.NhapVersion(c.Tam["v2.bin"]);
        c.MoOls();
        Assert.Equal(3, c.SoDuAn());
        c.F.HoiLuuThay = s => throw new InvalidOperationException(s);
        c.Bam("Close all without saving");
        Assert.Null(c.Pr());
        Assert.False(c.F.CoDoiChuaLuu);
    }

    // Without a licence Save is refused with the licence library's reason, from
    // the menu and from the toolbar; no file is written.
    [Fact]
    public void Luu_KhongGiayPhep_TuChoi()
    {
        using var c = TroGiupDuAn.Mo();
        GiayPhepApp.NapLucMoApp();
        var kho = MoiDuAn(c, c.Tam["ecu.bin"], TroGiupDuAn.Anh());
        var truoc = File.ReadAllBytes(kho);
        File.WriteAllBytes(c.Tam["v2.bin"], TroGiupDuAn.Anh(0x800, 3));
        c.NhapVersion(c.Tam["v2.bin"]);
        string? hoiFile = null;
        c.F.ChonFileLuuThay = () => hoiFile = c.Tam["moi.ols"];
        var lyDo = GiayPhepApp.Hoi("Save");
        Assert.False(lyDo.Mo);
        c.Bam("&Save");
        Assert.Equal(lyDo.Cau, c.Bao());
        c.Doc<ToolStripButton>("_tbSave").PerformClick();
        Assert.Equal(lyDo.Cau, c.Bao());
        Assert.Null(hoiFile);
        Assert.Equal(truoc, File.ReadAllBytes(kho));
        Assert.True(c.F.CoDoiChuaLuu);
    }

    // Error path: answering Yes to "save before closing" without a licence writes
    // nothing and keeps the project open; the quit is refused the same way.
    [Fact]
    public void Dong_CoLuu_KhongGiayPhep()
    {
        using var c = TroGiupDuAn.Mo();
        GiayPhepApp.NapLucMoApp();
        var kho = MoiDuAn(c, c.Tam["ecu.bin"], TroGiupDuAn.Anh());
        File.WriteAllBytes(c.Tam["v2.bin"], TroGiupDuAn.Anh(0x800, 3));
        c.NhapVersion(c.Tam["v2.bin"]);
        var truoc = File.ReadAllBytes(kho);
        var ver = c.Pr();
        c.F.HoiLuuThay = _ => DialogResult.Yes;
        c.F.HopTenVersionMoiThay = _ => DialogResult.OK;
        c.Bam("&Close");
        Assert.Same(ver, c.Pr());
        Assert.Equal(GiayPhepApp.Hoi("Save").Cau, c.Bao());
        c.F.HopLuuKhiThoatThay = h => { foreach (ListViewItem i in h.Ds.Items) i.Checked = true; return DialogResult.OK; };
        Assert.False(c.F.ChoPhepThoat());
        Assert.Equal(2, c.SoDuAn());
        Assert.Equal(truoc, File.ReadAllBytes(kho));
    }
}
