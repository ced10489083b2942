using BeltaNix.App;
using SolbeVel.DinhDang;
using SolbeVel.Map;
using Xunit;
using MiroviaTune.Tests.ChuongTrinh;

namespace MiroviaTune.Tests.UI.XuatNhap;

[Collection("CuaSoThu")]
public class NhapTests
{
    // Import file — a file, then its format (Intel-Hex forced); the file opens with that reader.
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

    // Refusals: a format without a reader keeps OK disabled with a note, and even an
    // OK does not open the file; an unreadable file under a forced reader is reported.
    [Fact]
    public void NhapFile_KhongCoBoDoc()
    {
        var (c, log) = XN.Tao();
        using var _c = c;
        File.WriteAllText(c.Tam["ecu.vbf"], "not a vbf");
        c.F.ChonFileNhapThay = _ => c.Tam["ecu.vbf"];
        bool? okBat = null; string ghiChu = "";
        c.F.HopNhapFileThay = hop => { hop.ChonDinhDang(LoaiFile.VBF); okBat = hop.NutOk.Enabled; ghiChu = hop.OGhiChu.Text; return DialogResult.OK; };
        c.Bam("&Import file…");
        Assert.False(okBat);
        Assert.NotEmpty(ghiChu);
        Assert.Null(c.Doc<OlsProject?>("_pr"));
        string? loi = null;
        c.F.BaoLoiMoThay = s => loi = s;
        c.F.HopNhapFileThay = hop => { hop.ChonDinhDang(LoaiFile.IntelHex); return DialogResult.OK; };
        c.Bam("&Import file…");
        Assert.True(CuaSoThu.ChoDen(() => loi != null), log.Het);
        Assert.Contains("Could not open ecu.vbf", log.Het);
        Assert.Null(c.Doc<OlsProject?>("_pr"));
    }

    // Import maps from .OLS project copies the other project's definitions: a map with the
    // same address and size is kept once, one outside the image is skipped, its folder is carried
    // over by name; no byte changes.
    [Fact]
    public void NhapMapTuOls_ChepDinhNghia()
    {
        var (c, log) = XN.MoOls();
        using var _c = c;
        var nguon = new MiroviaTune.Tests.DuAn.TaoOls();
        nguon.Version.Add(("Original", "", new byte[256]));
        nguon.BanGhi.Add(nguon.Map(4, "Curve again", 1, 4, 1, 0x80));
        nguon.BanGhi.Add(nguon.Map(4, "Boost", 1, 8, 1, 0xC0, thuMuc: 1));
        nguon.BanGhi.Add(nguon.Map(4, "Far", 1, 8, 1, 0x1000));
        nguon.ThuMuc.Add((1, -1, "Air"));
        File.WriteAllBytes(c.Tam["nguon.ols"], nguon.Dung());
        var anh = c.Anh().ToArray();
        c.F.ChonOlsNhapMapThay = () => c.Tam["nguon.ols"];
        c.Bam("Import maps from .OLS project…");
        Assert.StartsWith("Import maps from .OLS project: 1 map definition(s) imported from nguon.ols. 1 already here", c.TrangThai());
        var pr = c.Doc<OlsProject>("_pr");
        var boost = Assert.Single(pr.Maps, m => m.Name == "Boost");
        Assert.Equal("Air", pr.ThuMuc.Single(t => t.ChiSo == boost.ThuMuc).Ten);
        Assert.DoesNotContain(pr.Maps, m => m.Name is "Far" or "Curve again");
        Assert.Contains("Air (1)", c.DongCay());
        Assert.Equal(anh, c.Anh());
    }

    // Update map list from CSV/JSON needs a MIROVIA project; in one, the table is read and
    // confirmed, then the "Edit map properties" licence refuses it and no map changes.
    [Fact]
    public void CapNhatDanhSachMap_GiayPhepTuChoi()
    {
        var (c, log) = XN.MoOls();
        using var _c = c;
        File.WriteAllText(c.Tam["bang.json"], "{\"SCALARS\":[{\"ID\":\"CRV\",\"Name\":\"Renamed\"}]}");
        c.F.ChonFileCsvThay = () => c.Tam["bang.json"];
        c.Bam("Update map list from CSV/JSON…");
        Assert.Equal("Update map list from CSV/JSON — open a MIROVIA project first.", c.TrangThai());
        var tho = MiroviaTune.Tests.DuAn.TaoOls.Mau().Dung();
        var du = Ols.Load(tho, "mau.ols", -1);
        var h = new HoSoDuAn { Du = du, TepNguon = tho, LoaiNguon = ".ols", MapTuFile = du.Maps.ToList() };
        TepDuAn.Luu(du.Path = c.Tam["rieng.rignostune"], h);
        c.F.OpenPathSync(du.Path);
        CuaSoThu.Cho();
        Assert.NotNull(c.Doc<LoadedImage>("_img").DuAnRieng);
        string? hoi = null;
        c.F.XacNhanCapNhatDanhSachMapThay = cau => { hoi = cau; return true; };
        c.Bam("Update map list from CSV/JSON…");
        Assert.StartsWith("Update properties of 1 map(s) and create 0", hoi);
        Assert.Equal("Update map list from CSV/JSON — " + GiayPhepApp.Hoi("Edit map properties").Cau, c.TrangThai());
        Assert.Contains(c.Doc<OlsProject>("_pr").Maps, m => m.Name == "Curve");
        Assert.DoesNotContain(c.Doc<OlsProject>("_pr").Maps, m => m.Name == "Renamed");
    }

    // Import directory carries out the plan its preview shows: the .txt and .jpg are left
    // out, the .mod becomes a version of the .ori's project, stored as Project ▸ New stores one
    // under the source name, so Project ▸ Open lists it; imported again, "Skip data already in
    // the store" finds it. The source files stay.
    [Fact]
    public void NhapThuMuc_VaoKho()
    {
        var (c, log) = XN.Tao();
        using var _c = c;
        var nguon = Directory.CreateDirectory(c.Tam["nguon"]).FullName;
        var ori = Enumerable.Range(0, 4096).Select(i => (byte)(i * 3 + i / 7)).ToArray();
        File.WriteAllBytes(Path.Combine(nguon, "ecu.ori"), ori);
        File.WriteAllBytes(Path.Combine(nguon, "ecu.mod"), ori.Select(b => (byte)~b).ToArray());
        File.WriteAllText(Path.Combine(nguon, "notes.txt"), "customer notes");
        File.WriteAllBytes(Path.Combine(nguon, "photo.jpg"), new byte[100]);
        string xem = "";
        c.F.HopNhapThuMucThay = hop =>
        {
            hop.ThuMuc.Text = nguon;
            hop.NhanVersion.Checked = hop.KhacDuoi.Checked = hop.TenNguon.Checked = true;
            hop.BaoThay = s => xem = s;
            hop.XemTruoc();
            return DialogResult.OK;
        };
        c.Bam("Import directory…");
        Assert.StartsWith("1 project(s) with 1 version(s); 2 file(s) skipped.", xem);
        Assert.True(CuaSoThu.ChoDen(() => c.TrangThai().StartsWith("Import directory:")), log.Het);
        Assert.Equal("Import directory: 4 file(s) · 1 project(s) imported (1 version(s)) · 2 skipped.", c.TrangThai());
        List<KhoProject.MucKho> ds = [];
        c.F.HopMoDuAnThay = h => { ds = h.DongHien.ToList(); return DialogResult.Cancel; };
        c.Bam("&Open…");
        var muc = Assert.Single(ds);
        Assert.Equal("ecu.rignostune", muc.Ten);
        Assert.Equal(new[] { "Original", "mod" }, muc.TenVersion);
        c.Bam("Import directory…");
        Assert.True(CuaSoThu.ChoDen(() => c.TrangThai().Contains("0 project(s) imported · 1 already in the store")), log.Het);
        Assert.Equal(ori, File.ReadAllBytes(Path.Combine(nguon, "ecu.ori")));
    }

    // Import Damos & ASAP2 reads the A2L in the Damos dialog; only the ticked maps are
    // added, no byte changes. Imported again, the maps exist: only value ranges are taken over.
    [Fact]
    public void NhapA2l_ChiMapDaChon()
    {
        var (c, log) = XN.MoOls();
        using var _c = c;
        File.WriteAllText(c.Tam["d.a2l"], """
            ASAP2_VERSION 1 61
            /begin PROJECT P1 "" /begin MODULE M1 ""
              /begin MOD_COMMON "" BYTE_ORDER MSB_FIRST /end MOD_COMMON
              /begin MOD_PAR "" /begin MEMORY_SEGMENT Cal "" DATA FLASH INTERN 0x0 0x100 -1 -1 -1 -1 -1 /end MEMORY_SEGMENT /end MOD_PAR
              /begin RECORD_LAYOUT RL_VAL FNC_VALUES 1 UWORD ROW_DIR DIRECT /end RECORD_LAYOUT
              /begin CHARACTERISTIC K_IDLE "Idle" VALUE 0xC0 RL_VAL 0 NO_COMPU_METHOD 0 8000 /end CHARACTERISTIC
              /begin CHARACTERISTIC K_MAX "Max" VALUE 0xC4 RL_VAL 0 NO_COMPU_METHOD 0 8000 /end CHARACTERISTIC
            /end MODULE /end PROJECT
            """);
        var anh = c.Anh().ToArray();
        c.F.ChonFileNhapThay = _ => c.Tam["d.a2l"];
        int soDoc = 0;
        c.F.HopNhapDamosThay = hop =>
        {
            hop.DocA2l();
            foreach (ListViewItem i in hop.Ds.Items) { soDoc++; i.Checked = ((OlsMap)i.Tag!).IdName == "K_IDLE"; }
            return DialogResult.OK;
        };
        c.Bam("Import Damos && ASAP2…");
        Assert.Equal(2, soDoc);
        var pr = c.Doc<OlsProject>("_pr");
        var moi = Assert.Single(pr.Maps, m => m.IdName.StartsWith("K_"));
        Assert.Equal(("K_IDLE", 0xC0u), (moi.IdName, moi.Addr));
        Assert.Contains("1 maps added to the project (chosen 1 / 2)", log.Het);
        Assert.Equal("P1 · d.a2l  ▸  image 256 byte · 1 maps", c.TrangThai());
        Assert.Equal(anh, c.Anh());
        // imported again: all of them exist already, so only their value ranges may be taken over
        string? hoi = null;
        c.F.HoiTrungThay = cau => { hoi = cau; return DialogResult.OK; };
        int soMap = pr.Maps.Count;
        c.Bam("Import Damos && ASAP2…");
        Assert.StartsWith("100% of the imported maps already existed", hoi);
        Assert.StartsWith("Damos Import d.a2l: Value range only — ", c.TrangThai());
        Assert.Equal(soMap, pr.Maps.Count);
    }

    // Import XDF / E2M previews the definitions on the open calibration; the accepted
    // ones are added (the one outside the image is not offered), no byte changes.
    [Fact]
    public void NhapXdf_ThemDinhNghia()
    {
        var (c, log) = XN.MoOls();
        using var _c = c;
        File.WriteAllText(c.Tam["d.xdf"], """
            <XDF>
              <XDFCONSTANT title="Boost"><EMBEDDEDDATA mmedaddress="0xC0" mmedelementsizebits="16"/></XDFCONSTANT>
              <XDFCONSTANT title="Far"><EMBEDDEDDATA mmedaddress="0x9000" mmedelementsizebits="16"/></XDFCONSTANT>
            </XDF>
            """);
        var anh = c.Anh().ToArray();
        c.F.ChonFileNhapThay = _ => c.Tam["d.xdf"];
        string[] xem = [];
        c.F.HopNhapDinhNghiaThay = hop =>
        {
            hop.PreviewNow();
            xem = hop.SelectedMaps.Select(m => m.Name).ToArray();
            return DialogResult.OK;
        };
        c.Bam("Import XDF / E2M…");
        Assert.Equal(new[] { "Boost" }, xem);
        Assert.Equal(0xC0u, Assert.Single(c.Doc<OlsProject>("_pr").Maps, m => m.Name == "Boost").Addr);
        Assert.Equal("Import XDF / E2M: 1 map definitions added from d.xdf.", c.TrangThai());
        Assert.Equal(anh, c.Anh());
    }

    // Import map pack — with Map values the write is refused by the "Edit data" licence
    // and nothing is imported; Map structure alone adds the pack's maps under the chosen parent
    // folder (the pack's own folders below it), the image unchanged.
    [Fact]
    public void NhapMapPack_CauTrucVaGiayPhep()
    {
        var (c, log) = XN.MoOls();
        using var _c = c;
        var kp = Goi.TaoKp.Mau();
        kp.Ols.BanGhi[1] = kp.Ols.Map(5, "PackTbl", 3, 3, 2, 0x40, x: kp.Ols.Truc("load", 1, 0x10, 1), thuMuc: 1);
        kp.Ols.BanGhi[2] = kp.Ols.Map(4, "PackCurve", 1, 4, 1, 0xC0);
        File.WriteAllBytes(c.Tam["p.kp"], kp.Dung());
        var anh = c.Anh().ToArray();
        var pr = c.Doc<OlsProject>("_pr");
        int soMap = pr.Maps.Count;
        c.F.ChonMapPackThay = () => c.Tam["p.kp"];
        bool giaTri = true;
        c.F.HopNhapMapPackThay = hop =>
        {
            hop.CauTruc.Checked = true;
            hop.GiaTri.Checked = giaTri;
            hop.TranhTrung.Checked = false;
            hop.ThuMucCha.Text = "Pack";
            return DialogResult.OK;
        };
        c.Bam("Import map pack…");
        Assert.Equal(GiayPhepApp.Hoi("Edit data").Cau, c.TrangThai());
        Assert.Equal(soMap, pr.Maps.Count);
        giaTri = false;
        c.Bam("Import map pack…");
        Assert.StartsWith("Import map pack: p.kp · 2 map.", c.TrangThai());
        Assert.Equal(new[] { 0x40u, 0xC0u }, pr.Maps.Where(m => m.Name.StartsWith("Pack")).Select(m => m.Addr));
        Assert.Contains("Pack (1)", c.DongCay());
        var fuel = pr.ThuMuc.Single(t => t.ChiSo == pr.Maps.Single(m => m.Name == "PackTbl").ThuMuc);
        Assert.Equal(("Fuel", "Pack"), (fuel.Ten, pr.ThuMuc.Single(t => t.ChiSo == fuel.Cha).Ten));
        Assert.Equal(anh, c.Anh());
    }

    // Import changes (automatic) finds the changed map of another open project and goes to
    // write it into this image; the "Edit data" licence refuses it and no byte changes.
    [Fact]
    public void NhapThayDoi_GiayPhepTuChoi()
    {
        var (c, log) = XN.MoOls("nguon.ols");
        using var _c = c;
        var dich = MiroviaTune.Tests.DuAn.TaoOls.Mau();
        dich.Version[1] = ("Stage 1", "", dich.Version[0].Anh);
        File.WriteAllBytes(c.Tam["dich.ols"], dich.Dung());
        c.F.OpenPathSync(c.Tam["dich.ols"]);
        CuaSoThu.Cho();
        var anh = c.Anh().ToArray();
        Assert.Equal(0xFF, anh[0x40]); // the source has 0x7F here
        int soMap = -1; bool ok = false;
        c.F.HopNhapThayDoiThay = hop =>
        {
            hop.TuDong.Checked = true;
            hop.BamTiep();
            hop.ChonNguon(0);
            hop.ChiMapDoi.Checked = true;
            hop.BamTiep();
            soMap = hop.SoMapDaChon;
            hop.ChepGiaTri.Checked = true;
            hop.BamKetThuc(); // page 2 finishes when there is no page 3
            if (hop.DialogResult != DialogResult.OK) { hop.BamTiep(); hop.BamKetThuc(); }
            ok = hop.DialogResult == DialogResult.OK;
            return hop.DialogResult;
        };
        c.Bam("Import changes…");
        Assert.True(ok, log.Het);
        Assert.Equal(1, soMap);
        Assert.Equal(GiayPhepApp.Hoi("Edit data").Cau, c.TrangThai());
        Assert.Equal(anh, c.Anh());
    }

    // Manual mode: the wizard only picks the source; this project is connected with it
    // (the Connect bar shown in the workspace) and no byte changes.
    [Fact]
    public void NhapThayDoi_BangTayNoiHaiDuAn()
    {
        var (c, log) = XN.MoOls("nguon.ols");
        using var _c = c;
        File.WriteAllBytes(c.Tam["dich.ols"], MiroviaTune.Tests.DuAn.TaoOls.Mau().Dung());
        c.F.OpenPathSync(c.Tam["dich.ols"]);
        CuaSoThu.Cho();
        var anh = c.Anh().ToArray();
        c.F.HopNhapThayDoiThay = hop =>
        {
            hop.BangTay.Checked = true;
            hop.BamTiep();
            hop.ChonNguon(0);
            hop.BamTiep();
            hop.BamKetThuc();
            return hop.DialogResult;
        };
        c.Bam("Import changes…");
        Assert.True(log.Het.Contains("Import changes (manual): connected with "), log.Het);
        Assert.NotNull(c.Doc<object?>("_ketNoi"));
        var thanh = c.Doc<Control>("_cmpConnect").Parent;
        Assert.True(thanh is { Visible: true } && thanh.Parent == c.Doc<Control>("_vung"));
        Assert.Equal(1, c.Doc<int>("_hexMode"));        // prepared in 2d
        Assert.Equal(anh, c.Anh());
    }

    // Opening an .ecfg needs an open Cummins .xcal image; with an .ols open the user is
    // told so ("Import .ecfg" box) and the map list stays. Opening a script file shows the script
    // dialog with its planned changes; cancelled, no byte changes.
    [Fact]
    public void MoEcfgVaScript()
    {
        var (c, log) = XN.MoOls();
        using var _c = c;
        File.WriteAllText(c.Tam["d.ecfg"], "<?xml version=\"1.0\"?>\n<cedcProject name=\"x\"></cedcProject>\n");
        var cay = c.DongCay();
        Assert.Equal(new[] { "Import .ecfg" }, XN.HopDaDong(() => c.F.OpenAny(c.Tam["d.ecfg"])));
        Assert.Equal(cay, c.DongCay());
        File.WriteAllText(c.Tam["s" + HopKichBan.DuoiScript], """
            eTuSau
            eTimNhom a int16 0x70 0x20 0% "1286 1800"
            eThay a int16 0x72 elancan ethaythenguyen "50"
            eBatSau
            """);
        var anh = c.Anh().ToArray();
        int doi = -1;
        c.F.HopScriptThay = hop => { doi = hop.KeHoach.ChangedBytes; return DialogResult.Cancel; };
        c.F.OpenAny(c.Tam["s" + HopKichBan.DuoiScript]);
        Assert.True(doi > 0, c.TrangThai());
        Assert.Equal(anh, c.Anh());
    }

    // Refusals: a damaged map pack or source project is reported by name and
    // nothing is added.
    [Fact]
    public void NguonHong_BaoVaKhongDoi()
    {
        var (c, log) = XN.MoOls();
        using var _c = c;
        var pr = c.Doc<OlsProject>("_pr");
        int soMap = pr.Maps.Count;
        File.WriteAllBytes(c.Tam["hong.ols"], MiroviaTune.Tests.DuAn.TaoOls.Mau().Dung().Take(60).ToArray());
        c.F.ChonOlsNhapMapThay = () => c.Tam["hong.ols"];
        c.Bam("Import maps from .OLS project…");
        Assert.StartsWith("Import maps from .OLS project: hong.ols could not be read — ", c.TrangThai());
        var kp = Goi.TaoKp.Mau().Dung();
        File.WriteAllBytes(c.Tam["hong.kp"], kp.Take(40).ToArray());
        c.F.ChonMapPackThay = () => c.Tam["hong.kp"];
        c.F.HopNhapMapPackThay = _ => DialogResult.OK;
        c.Bam("Import map pack…");
        Assert.StartsWith("Import map pack — hong.kp: ", c.TrangThai());
        Assert.Equal(soMap, pr.Maps.Count);
    }

    // Without an open project each command says what to open first.
    [Fact]
    public void KhongCoDuAn_BaoMoTruoc()
    {
        var (c, log) = XN.Tao();
        using var _c = c;
        File.WriteAllText(c.Tam["d.xdf"], "<XDF></XDF>");
        c.F.ChonFileNhapThay = _ => c.Tam["d.xdf"];
        foreach (var (lenh, bao) in new[]
        {
            ("&Print…", "Print — no project is open."),
            ("Export CSV/JSON map list…", "Export CSV/JSON map list — no project is open."),
            ("Export project properties…", "Export project properties — this project has no readable Project properties (only .ols files have them)."),
            ("Import XDF / E2M…", "Import XDF / E2M — open the calibration these definitions belong to first."),
            ("Import map pack…", "Import map pack — open a project (or ROM image) first, then import the map pack into it."),
            ("Import maps from .OLS project…", "Import maps from .OLS project: open a project first."),
        })
        {
            c.Bam(lenh);
            Assert.Equal(bao, c.TrangThai());
        }
    }
}
