using System.Windows.Forms;
using BeltaNix.App;
using MiroviaTune.Tests.ChuongTrinh;
using SolbeVel.Map;
using Xunit;
using TaoOls = MiroviaTune.Tests.DuAn.TaoOls;

namespace MiroviaTune.Tests.UI.DuAn;

[Collection("CuaSoThu")]
public class ViecDuAnTests
{
    // Find duplicate objects finds the map defined twice; deleting it from the .ols is
    // refused without a licence (the map stays, the count of maps not deleted is reported).
    [Fact]
    public void TimTrung_XoaBiTuChoi()
    {
        using var c = TroGiupDuAn.Mo();
        GiayPhepApp.NapLucMoApp();
        var t = TaoOls.Mau();
        t.BanGhi.Insert(3, t.Map(4, "Curve2", 1, 4, 1, 0x80, id: "CRV2"));
        c.MoOls(t: t);
        int truoc = c.Pr()!.Maps.Count;
        var hoi = new List<string>();
        string? bao = null;
        c.F.HopTimTrungThay = h => { h.MapTrung.Checked = true; h.ChiDiaChiCo.Checked = true; return DialogResult.OK; };
        c.F.HoiMapTrungThay = s => { hoi.Add(s); return TraLoiTrung.Co; };
        c.F.BaoTimTrungThay = s => bao = s;
        c.Bam("Find duplicate objects…");
        var h1 = Assert.Single(hoi);
        Assert.Contains("Curve", h1);
        Assert.Equal("1 doublette(s) were found. 1 were not deleted — the reason is in the status bar.", bao);
        Assert.Equal(truoc, c.Pr()!.Maps.Count);
        Assert.Contains(GiayPhepApp.Hoi("Delete map").Cau, c.Bao());
    }

    // Quitting asks once for every project with changes; Cancel keeps all open, No lets
    // the program close and writes the open projects into the recent list.
    [Fact]
    public void Thoat_HoiLuu()
    {
        using var c = TroGiupDuAn.Mo();
        c.TaoMoi();
        File.WriteAllBytes(c.Tam["v2.bin"], TroGiupDuAn.Anh(0x800, 3));
        c.NhapVersion(c.Tam["v2.bin"]);
        var ols = c.MoOls();
        var dong = new List<int>();
        var tl = DialogResult.Cancel;
        c.F.HopLuuKhiThoatThay = h => { dong.Add(h.Ds.Items.Count); return tl; };
        Assert.False(c.F.ChoPhepThoat());
        Assert.Equal(3, c.SoDuAn());
        tl = DialogResult.No;
        Assert.True(c.F.ChoPhepThoat());
        Assert.Equal(new[] { 2, 2 }, dong); // the changed project in its two windows, not the .ols
        Assert.Contains(CauHinh.HienTai.GanDay, m => m.DuongDan == ols);
    }

    // Rescue project… reports an intact project as not damaged; of a damaged one the
    // readable part is saved into a new file and the damaged file is left as it was.
    [Fact]
    public void CuuDuAn()
    {
        using var c = TroGiupDuAn.Mo();
        c.TaoMoi();
        var kho = c.Doc<LoadedImage>("_img").Path;
        c.Bam("Close all without saving");
        var bao = new List<string>();
        string? nguon = kho;
        c.F.ChonFileCuuThay = () => nguon;
        c.F.BaoCuuThay = bao.Add;
        c.F.HopCuuThay = _ => DialogResult.OK;
        var dich = c.Tam["cuu.rignostune"];
        c.F.ChonNoiLuuCuuThay = _ => dich;
        c.Bam("R&escue project…");
        Assert.Contains("is not damaged", Assert.Single(bao));

        var hong = File.ReadAllBytes(kho);
        nguon = c.Tam["hong.rignostune"];
        File.WriteAllBytes(nguon, hong.Take(hong.Length - 100).ToArray());
        var truoc = File.ReadAllBytes(nguon);
        c.Bam("R&escue project…");
        Assert.Equal(2, bao.Count);
        Assert.StartsWith("The rescued project was saved to " + dich, bao[1]);
        Assert.True(File.Exists(dich));
        Assert.Equal(truoc, File.ReadAllBytes(nguon));
    }

    // Autosave offers a changed project after the interval; Skip leaves it alone, and
    // without a licence Save all in the autosave question writes nothing.
    [Fact]
    public void TuLuu_KhongGiayPhep()
    {
        using var c = TroGiupDuAn.Mo();
        GiayPhepApp.NapLucMoApp();
        TroGiupDuAn.CauHinhMoi(ch => { ch.TuLuu = true; ch.TuLuuPhut = 1; ch.TuLuuHoi = true; });
        c.TaoMoi();
        var kho = c.Doc<LoadedImage>("_img").Path;
        File.WriteAllBytes(c.Tam["v2.bin"], TroGiupDuAn.Anh(0x800, 3));
        c.NhapVersion(c.Tam["v2.bin"]);
        var truoc = File.ReadAllBytes(kho);
        var gio = DateTime.Now;
        c.F.GioTuLuuThay = () => gio;
        var tl = DialogResult.Cancel;
        int hoi = 0;
        c.F.HopTuLuuThay = _ => { hoi++; return tl; };
        c.F.HopTenVersionMoiThay = _ => DialogResult.OK;
        Assert.Equal(0, c.F.TuLuuLuot());
        Assert.Equal(0, hoi);
        gio = gio.AddMinutes(2);
        Assert.Equal(0, c.F.TuLuuLuot());
        Assert.Equal(1, hoi);
        gio = gio.AddMinutes(2);
        Assert.Equal(0, c.F.TuLuuLuot());
        Assert.Equal(1, hoi);

        c.Bam("Close all without saving");
        c.F.HopMoDuAnThay = h => { h.MoDong(0); return h.DialogResult; };
        c.Bam("&Open…");
        c.NhapVersion(c.Tam["v2.bin"]);
        tl = DialogResult.OK;
        c.F.TuLuuLuot();
        gio = gio.AddMinutes(2);
        Assert.Equal(0, c.F.TuLuuLuot());
        Assert.Equal(2, hoi);
        Assert.Equal(truoc, File.ReadAllBytes(kho));
        Assert.True(c.F.CoDoiChuaLuu);
    }

    // Switching to another session closes the open projects and remembers them in the
    // session left; switching back opens them again.
    [Fact]
    public void Phien_DoiQuaLai()
    {
        using var c = TroGiupDuAn.Mo();
        var ols = c.MoOls();
        int dau = CauHinh.HienTai.PhienDangDung;
        int khac = (dau + 1) % 10;
        c.F.DungMenuPhien().Items[khac].PerformClick();
        c.ChoXong();
        Assert.Equal(khac, CauHinh.HienTai.PhienDangDung);
        Assert.Null(c.Pr());
        Assert.True(c.F.DungMenuPhien().Items.OfType<ToolStripMenuItem>().ElementAt(khac).Checked);
        c.F.DungMenuPhien().Items[dau].PerformClick();
        Assert.True(CuaSoThu.ChoDen(() => c.Pr() != null));
        c.ChoXong();
        Assert.Equal(ols, c.Pr()!.Path);
        Assert.Equal(dau, CauHinh.HienTai.PhienDangDung);
        // Once restored, the project is remembered once when the session is left again.
        c.F.DungMenuPhien().Items[khac].PerformClick();
        c.ChoXong();
        Assert.Equal(new[] { ols }, CauHinh.HienTai.Phien[dau].DuAn.Select(m => m.DuongDan));
    }
}
