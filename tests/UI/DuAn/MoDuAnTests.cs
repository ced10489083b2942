using System.Windows.Forms;
using BeltaNix.App;
using MiroviaTune.Tests.ChuongTrinh;
using SolbeVel.Map;
using Xunit;

namespace MiroviaTune.Tests.UI.DuAn;

[Collection("CuaSoThu")]
public class MoDuAnTests
{
    /// <summary>A project in the store (through Project ▸ New…), then every project closed.</summary>
    static string DuAnTrongKho(CuaSoThu c, byte[] anh)
    {
        c.TaoMoi(anh);
        c.Bam("Close all without saving");
        return Assert.Single(Directory.GetFiles(KhoProject.Goc, "*.rignostune"));
    }

    // Project ▸ Open… lists the store; the chosen row opens, the file is only read; a
    // project already open is only activated, not opened twice.
    [Fact]
    public void Mo_TuKho()
    {
        using var c = TroGiupDuAn.Mo();
        var anh = TroGiupDuAn.Anh();
        var kho = DuAnTrongKho(c, anh);
        var truoc = File.ReadAllBytes(kho);
        Assert.Null(c.Pr());
        int soDong = -1;
        c.F.HopMoDuAnThay = h => { soDong = h.DsDuAn.Items.Count; h.MoDong(0); return h.DialogResult; };
        c.Bam("&Open…");
        Assert.Equal(1, soDong);
        Assert.Equal(kho, c.Doc<LoadedImage>("_img").Path);
        Assert.Equal(anh, c.Doc<HexView>("_hex").Data);
        Assert.Equal(truoc, File.ReadAllBytes(kho));
        var pr = c.Pr();
        c.MoOls();
        c.Bam("&Open…");
        Assert.Equal(2, c.SoDuAn());
        Assert.Same(pr, c.Pr());
    }

    // The shown dialog's list shows its coloured header row on the screen (the list's
    // handle is made in the constructor, before the dialog's window).
    [Fact]
    public void MoDuAn_TieuDeHienTrenManHinh()
    {
        using var c = TroGiupDuAn.Mo();
        DuAnTrongKho(c, TroGiupDuAn.Anh());
        int mau = 0;
        c.F.HopMoDuAnThay = h =>
        {
            h.StartPosition = FormStartPosition.Manual;
            h.Location = System.Drawing.Point.Empty;
            h.Show();
            CuaSoThu.Cho(50);
            using var anh = new System.Drawing.Bitmap(1, 1);
            using (var g = System.Drawing.Graphics.FromImage(anh))
                g.CopyFromScreen(h.DsDuAn.PointToScreen(new System.Drawing.Point(2, 10)), System.Drawing.Point.Empty, anh.Size);
            mau = anh.GetPixel(0, 0).ToArgb();
            h.Close();
            return DialogResult.Cancel;
        };
        c.Bam("&Open…");
        Assert.Equal(HopMoDuAn.MauTieuDe(KhoProject.COT_PROJECT[0].TenTruong).ToArgb(), mau);
    }

    // In the Open dialog, Copy list gives the rows tab-separated; the items MIROVIA Tune
    // lacks are greyed with their reason.
    [Fact]
    public void MoDuAn_MenuChuot()
    {
        using var c = TroGiupDuAn.Mo();
        DuAnTrongKho(c, TroGiupDuAn.Anh());
        string? chep = null;
        var xam = new List<ToolStripItem>();
        c.F.HopMoDuAnThay = h =>
        {
            h.ChepThay = s => chep = s;
            h.MucXuatDs.PerformClick();
            xam.AddRange(h.MenuDuAn.Items.Cast<ToolStripItem>().Where(i => i.Text is "Delete" or "Duplicate" or "Properties..."));
            return DialogResult.Cancel;
        };
        c.Bam("&Open…");
        var dong = chep!.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        Assert.Equal(2, dong.Length);
        Assert.Equal(dong[0].Split('\t').Length, dong[1].Split('\t').Length);
        Assert.Equal(3, xam.Count);
        Assert.All(xam, i => { Assert.False(i.Enabled); Assert.False(string.IsNullOrEmpty(i.ToolTipText)); });
        Assert.Null(c.Pr());
    }

    // Open: Version… opens the chosen version of the .ols in a window of its own; a plain
    // image has no versions to choose.
    [Fact]
    public void ChonVersion_MoCuaSoRieng()
    {
        using var c = TroGiupDuAn.Mo();
        c.MoOls();
        var pr = c.Pr()!;
        Assert.Equal(1, pr.VersionMo);
        int soVer = 0;
        c.F.HopChonVersionThay = d => { soVer = d.TenDangHien.Count; d.Chon(0); return DialogResult.OK; };
        c.Bam("Open: Version…");
        CuaSoThu.Cho();
        Assert.Equal(2, soVer);
        Assert.Equal(2, c.SoDuAn());
        Assert.Equal(0, c.Pr()!.VersionMo);
        Assert.Equal(0xFF, c.Doc<HexView>("_hex").Data![0x40]);
        Assert.Equal(0x7F, pr.Image[0x40]);
        File.WriteAllBytes(c.Tam["ecu.bin"], TroGiupDuAn.Anh());
        c.F.OpenPathSync(c.Tam["ecu.bin"]);
        soVer = -1;
        c.Bam("Open: Version…");
        Assert.Equal(-1, soVer);
        Assert.Equal("This project has no versions to open.", c.Bao());
    }

    // Properties: Project… shows the .ols header fields, read-only.
    [Fact]
    public void ThuocTinhDuAn_ChiDoc()
    {
        using var c = TroGiupDuAn.Mo();
        c.MoOls();
        var o = new List<TextBox>();
        c.F.HopThuocTinhDuAnThay = h =>
        {
            void Di(Control x) { foreach (Control k in x.Controls) { if (k is TextBox t) o.Add(t); Di(k); } }
            Di(h.The);
            return DialogResult.OK;
        };
        c.Bam("Properties: P&roject…");
        Assert.Contains(o, t => t.Text == "Audi");
        Assert.Contains(o, t => t.Text == "SW123");
        Assert.All(o, t => Assert.True(t.ReadOnly || !t.Enabled));
    }

    // Save all projects without a licence writes nothing and reports the
    // licence library's reason.
    [Fact]
    public void LuuHet_KhongGiayPhep()
    {
        using var c = TroGiupDuAn.Mo();
        GiayPhepApp.NapLucMoApp();
        var kho = DuAnTrongKho(c, TroGiupDuAn.Anh());
        c.F.HopMoDuAnThay = h => { h.MoDong(0); return h.DialogResult; };
        c.Bam("&Open…");
        File.WriteAllBytes(c.Tam["v2.bin"], TroGiupDuAn.Anh(0x800, 5));
        c.NhapVersion(c.Tam["v2.bin"]);
        Assert.True(c.F.CoDoiChuaLuu);
        var truoc = File.ReadAllBytes(kho);
        c.F.HopTenVersionMoiThay = _ => DialogResult.OK;
        c.Bam("Save all projects");
        Assert.Equal(GiayPhepApp.Hoi("Save").Cau, c.Bao());
        Assert.Equal(truoc, File.ReadAllBytes(kho));
        Assert.True(c.F.CoDoiChuaLuu);
    }
}
