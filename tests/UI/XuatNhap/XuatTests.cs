using SolbeVel.DinhDang;
using SolbeVel.Map;
using Xunit;

namespace MiroviaTune.Tests.UI.XuatNhap;

[Collection("CuaSoThu")]
public class XuatTests
{
    /// <summary>Answers the Export file window through its own checks: the row <paramref name="dong"/>,
    /// zipped with the project properties when <paramref name="zip"/>.</summary>
    static Func<BoiCanhXuat, ThietLapXuat?> Hop(Func<(string Dong, bool Zip)> chon) => boi =>
    {
        using var hop = new HopXuatFile(boi);
        var (dong, zip) = chon();
        hop.ChonTheoTen(dong);
        hop.ChkZip.Checked = hop.ChkIni.Checked = zip;
        Assert.Null(hop.KiemTra());
        return hop.ThietLap;
    };

    // Export file writes the open version as binary, Low/High pair, Intel-Hex, S-record
    // and a ZIP with the .ini; the project is not changed.
    [Fact]
    public void XuatFile_MoiDinhDang()
    {
        var (c, _) = XN.MoOls();
        using var _c = c;
        var anh = c.Anh().ToArray();
        (string, bool) chon = default;
        var ten = new Queue<string>();
        c.F.HopXuatFileThay = Hop(() => chon);
        c.F.ChonTenXuatThay = (_, _, _) => ten.Dequeue();
        byte[] Xuat(string dong, bool zip, params string[] tep)
        {
            chon = (dong, zip);
            foreach (var t in tep) ten.Enqueue(c.Tam[t]);
            c.Bam("&Export file…");
            Assert.Empty(ten);
            return File.ReadAllBytes(c.Tam[tep[0]]);
        }
        Assert.Equal(anh, Xuat("Binary file", false, "a.bin"));
        Assert.Equal(anh.Where((_, i) => i % 2 == 0), Xuat("2 binary files (Low/High)", false, "lo.bin", "hi.bin"));
        Assert.Equal(anh.Where((_, i) => i % 2 == 1), File.ReadAllBytes(c.Tam["hi.bin"]));
        Assert.Equal(anh, XN.AnhTuHex(Xuat("Intel-Hex", false, "a.hex"), anh.Length));
        Assert.Equal(anh, XN.AnhTuHex(Xuat("Motorola-Hex", false, "a.s19"), anh.Length));
        var zip = XN.DocZip(Xuat("Binary file", true, "b.zip"));
        Assert.Equal(new[] { "b.bin", "b.ini" }, zip.Keys.OrderBy(x => x));
        Assert.Equal(anh, zip["b.bin"]);
        Assert.Equal(anh, c.Anh());
        Assert.Contains("b.zip written", c.TrangThai());
    }

    // Send project as mail writes the export into a temporary folder and hands it to MAPI;
    // the stand-in mail library answers "not supported" (26), which is logged, and the folder goes.
    [Fact]
    public void GuiMail_KhongCoChuongTrinhThu()
    {
        var (c, log) = XN.MoOls();
        using var _c = c;
        c.F.HopXuatFileThay = Hop(() => ("Binary file", false));
        c.Bam("Send project as mail…");
        // 26 (not supported) from the stand-in; -1 where the runner's shadow copy hides the library
        Assert.Contains("mau (Stage 1).bin — the e-mail program did not take it (MAPI ", log.Het);
        Assert.False(Directory.Exists(c.F.ThuMucMailCuoi));
    }

    // Export CSV/JSON map list writes one row per map of the project (values included).
    [Fact]
    public void XuatDanhSachMap_Csv()
    {
        var (c, _) = XN.MoOls();
        using var _c = c;
        c.F.ChonTenXuatThay = (_, _, goiY) => { Assert.Equal("mau maps.csv", goiY); return c.Tam["m.csv"]; };
        c.Bam("Export CSV/JSON map list…");
        // separators and column names are hidden strings (placeholders here): the map names in order
        var csv = File.ReadAllText(c.Tam["m.csv"]);
        Assert.True(csv.IndexOf("]Tbl[") < csv.IndexOf("]Curve[") && csv.IndexOf("]Curve[") < csv.IndexOf("]Value["), csv);
        Assert.DoesNotContain("Broken", csv);
        Assert.Equal("Exported the map list to m.csv.", c.TrangThai());
    }

    // Export selected maps to CSV/JSON gives a table that Update map list reads
    // back, one row per map (the column names are hidden strings, placeholders here, so the rows
    // are not matched to maps).
    [Fact]
    public void XuatBangCapNhat_DocLaiDuoc()
    {
        var (c, _) = XN.MoOls();
        using var _c = c;
        var pr = c.Doc<OlsProject>("_pr");
        c.F.ChonTenXuatThay = (_, _, _) => c.Tam["b.json"];
        c.Goi("XuatBangCapNhatMap", pr.Maps.Take(2).ToList());
        var hang = DanhSachMapNhap.DocTep(c.Tam["b.json"], true);
        Assert.Equal(2, hang.Count);
        Assert.Contains("Tbl", hang[0].Values);
        Assert.Contains("Curve", hang[1].Values);
        Assert.Equal("Exported 2 maps to b.json.", c.TrangThai());
    }

    // Export project properties writes the .ini lines of the project's properties.
    [Fact]
    public void XuatThuocTinh_Ini()
    {
        var (c, _) = XN.MoOls();
        using var _c = c;
        c.F.ChonFileIniThay = goiY => c.Tam[goiY];
        c.Bam("Export project properties…");
        // the keys are hidden strings (placeholders here); the open version's comment is written
        Assert.Contains("tune", File.ReadAllText(c.Tam["mau.ini"]));
        Assert.Contains("mau.ini written", c.TrangThai());
    }

    // The items the code builds as not available are disabled and say why.
    [Fact]
    public void ChuaCo_BiXam()
    {
        var (c, _) = XN.MoOls();
        using var _c = c;
        foreach (var ten in new[] { "AutoUpdate/AutoImport…", "Export map pack…", "Translate map text…", "Import IDA Pro map-file…", "Import project properties…" })
        {
            var mi = c.Muc(ten);
            Assert.False(mi.Enabled, ten);
            Assert.StartsWith("Not available yet", mi.ToolTipText);
        }
    }

    // Refusals: the High file may not be the Low file (compared without case), the
    // name is asked again; an export onto the open project file is refused and the file kept.
    [Fact]
    public void XuatFile_TenBiTuChoi()
    {
        var (c, _) = XN.MoOls();
        using var _c = c;
        var anh = c.Anh().ToArray();
        var ols = File.ReadAllBytes(c.Tam["mau.ols"]);
        (string, bool) chon = ("2 binary files (Low/High)", false);
        var ten = new Queue<string>(new[] { c.Tam["lo.bin"], c.Tam["LO.BIN"], c.Tam["hi.bin"] });
        var trangThai = new List<string>();
        c.F.HopXuatFileThay = Hop(() => chon);
        c.F.ChonTenXuatThay = (_, _, _) => { trangThai.Add(c.TrangThai()); return ten.Dequeue(); };
        c.Bam("&Export file…");
        Assert.Equal("Please enter a filename for the second file that is not equal to the first file.", trangThai[2]);
        Assert.Equal(anh.Where((_, i) => i % 2 == 0), File.ReadAllBytes(c.Tam["lo.bin"]));
        Assert.Equal(anh.Where((_, i) => i % 2 == 1), File.ReadAllBytes(c.Tam["hi.bin"]));
        chon = ("Binary file", false);
        ten.Enqueue(c.Tam["mau.ols"]);
        c.Bam("&Export file…");
        Assert.StartsWith("Export file — The open file is not overwritten", c.TrangThai());
        Assert.Equal(ols, File.ReadAllBytes(c.Tam["mau.ols"]));
    }
}
