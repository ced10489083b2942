using System.Reflection;
using BeltaNix.App;
using Xunit;

namespace MiroviaTune.Tests.NenTang;

/// <summary>The settings file (CauHinh) and the recent-projects list it keeps.</summary>
[Collection(CauHinhTests.NHOM)]
public class CauHinhTests
{
    /// <summary>Tests that point the process-wide settings path elsewhere run one at a time.</summary>
    internal const string NHOM = "CauHinh.DuongDan";

    /// <summary>Points the settings at <paramref name="duongDan"/> for the body, then puts back the path and the settings in force.</summary>
    internal static void VoiCauHinh(string duongDan, Action lam)
    {
        var truong = typeof(CauHinh).GetField("_hienTai", BindingFlags.Static | BindingFlags.NonPublic)!;
        var cuDuong = CauHinh.DuongDan;
        var cu = truong.GetValue(null);
        CauHinh.DuongDan = duongDan;
        try { lam(); }
        finally { CauHinh.DuongDan = cuDuong; truong.SetValue(null, cu); }
    }

    // What is saved is what the next start reads; a second save replaces the
    // file whole; a file that cannot be written is reported while the settings stay in force.
    [Fact]
    public void Luu_RoiDocLai_GiuNguyen()
    {
        using var d = new ThuMucTam();
        VoiCauHinh(Path.Combine(d["con"], "settings.json"), () =>
        {
            var c = CauHinh.Doc(CauHinh.DuongDan);          // no file yet: the defaults
            Assert.Equal(16, c.HexCot);
            c.HexCot = 32;
            c.NacCtrl = [5, 50, 500];
            c.ThuMucScript = "/dữ liệu/kịch bản";
            c.ThemGanDay("/p/a.ols", "a.ols", 1, "Gốc");
            c.Phien[3].DuAn.Add(new MucGanDay { DuongDan = "/p/b.ols", Version = 0, BamMoc = new string('A', 64), LechMoc = 0x40 });
            c.PhienDangDung = 3;
            Assert.Null(CauHinh.Luu(c));
            Assert.Same(c, CauHinh.HienTai);
            // Vietnamese text stays readable in the file; no temporary file is left.
            Assert.Contains("/dữ liệu/kịch bản", File.ReadAllText(CauHinh.DuongDan));
            Assert.Equal(new[] { "settings.json" }, Directory.GetFiles(d["con"]).Select(Path.GetFileName));

            var doc = CauHinh.Doc(CauHinh.DuongDan);
            Assert.Equal((32, "/dữ liệu/kịch bản", 3, "Session 3"), (doc.HexCot, doc.ThuMucScript, doc.PhienId, doc.TenPhien));
            Assert.Equal(500, doc.SoNac(4, true));
            Assert.Equal(("/p/a.ols", 1, "Gốc"), (doc.GanDay[0].DuongDan, doc.GanDay[0].Version, doc.GanDay[0].TenVersion));
            Assert.Equal((0x40L, new string('A', 64)), (doc.Phien[3].DuAn[0].LechMoc, doc.Phien[3].DuAn[0].BamMoc));

            var sau = doc.BanSao();
            sau.HexCot = 8;
            Assert.Null(CauHinh.Luu(sau));
            Assert.Equal(8, CauHinh.Doc(CauHinh.DuongDan).HexCot);
            Assert.Single(Directory.GetFiles(d["con"]));
            Assert.Equal(32, doc.HexCot);                    // the copy shares nothing

            // The settings folder is a file: the reason is returned, the settings still apply.
            File.WriteAllText(d["chan"], "");
            CauHinh.DuongDan = Path.Combine(d["chan"], "settings.json");
            Assert.NotNull(CauHinh.Luu(doc));
            Assert.Same(doc, CauHinh.HienTai);
        });
    }

    // A damaged file gives the defaults; a hand-edited or older one is repaired: ten sessions, an
    // index in range, no null lists or entries.
    [Fact]
    public void Doc_TepHongHoacThieu()
    {
        using var d = new ThuMucTam();
        File.WriteAllText(d["hong.json"], "{ \"HexCot\": 32, ");
        Assert.Equal(16, CauHinh.Doc(d["hong.json"]).HexCot);

        File.WriteAllText(d["cu.json"], """
            { "HexCot": 24, "NacCtrl": null, "FindLichSu": null, "PhienDangDung": 42,
              "GanDay": [ null, { "DuongDan": null, "Version": 2 } ],
              "Phien": [ { "Ten": "Mine", "DuAn": null }, null ] }
            """);
        var c = CauHinh.Doc(d["cu.json"]);
        Assert.Equal(24, c.HexCot);
        Assert.Equal(CauHinh.SO_PHIEN, c.Phien.Count);
        Assert.Equal(("Mine", "Session 1", "Session 9"), (c.Phien[0].Ten, c.Phien[1].Ten, c.Phien[9].Ten));
        Assert.Equal(9, c.PhienDangDung);
        Assert.All(c.Phien, p => Assert.NotNull(p.DuAn));
        Assert.Equal(10, c.SoNac(2, true));
        Assert.Empty(c.FindLichSu);
        Assert.Equal(("", 2), (Assert.Single(c.GanDay).DuongDan, c.GanDay[0].Version));
    }

    // The project just opened goes to the top, the same file and version (any case) is not
    // listed twice, other versions of it are kept, and the list holds at most 16 entries.
    [Fact]
    public void GanDay_LenDauKhongTrungToiDa16()
    {
        var c = new CauHinh();
        for (int i = 0; i < 20; i++) c.ThemGanDay($"/p/{i}.ols", $"{i}.ols", -1, "");
        Assert.Equal(16, c.GanDay.Count);
        Assert.Equal(("/p/19.ols", "/p/4.ols"), (c.GanDay[0].DuongDan, c.GanDay[15].DuongDan));

        c.ThemGanDay("/P/10.OLS", "10", -1, "");
        c.ThemGanDay("/p/10.ols", "10 v1", 1, "v1");
        Assert.Equal(16, c.GanDay.Count);
        Assert.Equal(new[] { 1, -1 }, c.GanDay.Take(2).Select(m => m.Version));
        Assert.Single(c.GanDay, m => m.Version == -1 && m.DuongDan.Equals("/p/10.ols", StringComparison.OrdinalIgnoreCase));

        Assert.True(c.BoGanDay("/p/10.ols", 1));
        Assert.False(c.BoGanDay("/p/10.ols", 1));
        Assert.Equal("/P/10.OLS", c.GanDay[0].DuongDan);
    }
}
