using BeltaNix.App;
using MiroviaTune.Tests.ChuongTrinh;
using SolbeVel.Map;
using Xunit;

namespace MiroviaTune.Tests.UI.Sua;

/// <summary>The rules the edits rest on: shown ↔ raw values and clamping, the
/// dialogs' arithmetic, the checks an edit passes before the licence is asked, the clipboard
/// blocks and the command line.</summary>
[Collection("UI.Sua")]
public class QuyTacSuaTests
{
    // Shown ↔ raw: rounding, cutting, clamping to the cell, float bit patterns, relative change
    // and one step (raw by factor, or by the shown digits).
    [Fact]
    public void HienTho_LamTron_Kep_Buoc()
    {
        var u8 = new OlsMap { Elem = 1, Factor = 0.5 };
        var s16 = new OlsMap { Elem = 2, Signed = true };
        var bit = new OlsMap { Elem = 1, Bit = true };
        var f32 = new OlsMap { Elem = 4, Float = true };
        Assert.Equal(20L, MapEditorForm.ThanhTho(u8, 10.2));
        Assert.Null(MapEditorForm.ThanhTho(u8, 200));
        Assert.Null(MapEditorForm.ThanhTho(s16, -32769));
        Assert.Equal(255L, MapEditorForm.ThanhThoCat(u8, 200));
        Assert.Equal(0L, MapEditorForm.ThanhThoCat(u8, -3));
        Assert.Equal(20L, MapEditorForm.ThanhThoCat(u8, 10.4, true));
        Assert.Equal(21L, MapEditorForm.ThanhThoCat(u8, 10.4));
        Assert.Null(MapEditorForm.ThanhThoCat(u8, double.NaN));
        Assert.Equal(2.5, MapEditorForm.ThanhHien(f32, MapEditorForm.ThanhThoCat(f32, 2.5)!.Value));
        Assert.Equal(float.MaxValue, MapEditorForm.ThanhHien(f32, MapEditorForm.ThanhThoCat(f32, 1e40)!.Value));
        Assert.Equal(127.5, MapEditorForm.CatVeBoi(u8, 200, true));
        Assert.Equal(10.0, MapEditorForm.CatVeBoi(u8, 10.4, true));
        Assert.Equal(10.4, MapEditorForm.CatVeBoi(u8, 10.4, false));
        Assert.Equal(255L, MapEditorForm.KepTho(u8, 300));
        Assert.Equal(-32768L, MapEditorForm.KepTho(s16, -40000));
        Assert.Equal((1L, 0L), (MapEditorForm.KepTho(bit, 5), MapEditorForm.KepTho(bit, -1)));
        Assert.Equal(-90.0, MapEditorForm.TuongDoi(-100, true, 10, true));
        Assert.Equal(-110.0, MapEditorForm.TuongDoi(-100, true, 10, false));
        Assert.Equal(8.0, MapEditorForm.TuongDoi(5, false, 3, true));
        Assert.Equal(127.5, MapEditorForm.TuongDoiMotO(u8, 120, true, 10, false, true));

        Assert.Equal(10.5, MapEditorForm.GiaTriSauBuoc(u8, 10, 1, false));
        Assert.Equal(127.5, MapEditorForm.GiaTriSauBuoc(u8, 127.5, 1, false));
        u8.Precision = 2;   // 0.01 is below one raw step: the step falls back to the raw step
        Assert.Equal(10.5, MapEditorForm.GiaTriSauBuoc(u8, 10, 1, true));
        var pct = new OlsMap { Elem = 2, Factor = 0.01, Precision = 1 };
        Assert.Equal(1.1, MapEditorForm.GiaTriSauBuoc(pct, 1, 1, true), 9);
        Assert.Equal(0.99, MapEditorForm.GiaTriSauBuoc(pct, 1, -1, false), 9);
        var nghich = new OlsMap { Elem = 1, Factor = 100, NghichDao = true };
        Assert.Equal(50.0, MapEditorForm.GiaTriSauBuoc(nghich, 50, 1, false));
    }

    // The arithmetic of Round/limit, Change by edit and the command line's statistic.
    [Fact]
    public void PhepTinhCuaCacHop()
    {
        Assert.Equal(1.3, HopLamTron.ApDung(0, 1.21, 1, 0));
        Assert.Equal(-1.3, HopLamTron.ApDung(0, -1.21, 1, 0));
        Assert.Equal(-1.2, HopLamTron.ApDung(1, -1.29, 1, 0));
        Assert.Equal(1.2, HopLamTron.ApDung(2, 1.15, 1, 0));
        Assert.Equal(1.15, HopLamTron.ApDung(2, 1.15, 2, 0));
        Assert.Equal(40.0, HopLamTron.ApDung(3, 50, 0, 40));
        Assert.Equal(40.0, HopLamTron.ApDung(4, 30, 0, 40));
        Assert.Throws<ArgumentOutOfRangeException>(() => HopLamTron.ApDung(5, 1, 0, 0));
        Assert.True(HopLamTron.TrongGioiHan(3, 40, 40));
        Assert.False(HopLamTron.TrongGioiHan(4, 39, 40));

        double[] mt = { 0, 0, 2, 10, 10 };   // top left, top right, all, bottom left, bottom right
        Assert.Equal(107.0, HopDoiTheoSua.GiaTri(0, 100, mt, 1, 0, 3, 2));
        Assert.Equal(107.1, HopDoiTheoSua.GiaTri(1, 100, mt, 1, 0, 3, 2), 9);
        Assert.Equal(7.0, HopDoiTheoSua.GiaTri(2, 100, mt, 1, 0, 3, 2));

        Assert.Equal("Map statistic: Minimal change: 0.0%, Maximum change: -15.0%",
            MapEditorForm.ThongKeMap(new double[] { 100, 200, 50, 0 }, new double[] { 110, 170, 50, 5 }));
        Assert.Null(MapEditorForm.ThongKeMap(new double[] { 0 }, new double[] { 5 }));
    }

    // The checks before an edit: each refuses with its own message before the licence is asked
    // (no exception, nothing written).
    [Fact]
    public void KiemTraTruocKhiSua()
    {
        using var b = new BanSua();
        var truoc = (byte[])b.Anh.Clone();
        b.ChonHex(0x40, 0x41);
        b.Menu("Value &+ 1");
        Assert.Equal("Value + 1 — the selection lies in map \"Tbl\" of 2-byte cells, the hexdump shows 1-byte cells. Switch the cell width first; nothing written.", b.TrangThai);
        b.ChonHex(0x11, 0x11);
        b.Menu("&Inplace Edit");
        b.F.OSuaTaiChoHex!.Text = "1FF";
        b.F.DongSuaTaiChoHex(true);
        Assert.Equal("Inplace Edit — '1FF' is not a valid value for this cell. Nothing written.", b.TrangThai);
        b.Hex.Elem = 4;
        b.Hex.SoThuc = true;
        b.Menu("&Inplace Edit");
        Assert.Equal("Inplace Edit — editing floating point cells in the hexdump is not available yet. Nothing written.", b.TrangThai);

        b.MoMap("Tbl");
        b.Bang.ClearSelection();
        b.Bang.CurrentCell = null;
        b.F.DoSmoothChoTest();
        Assert.Equal("Smooth values… — no cells selected.", b.TrangThai);
        b.MoMap("Tbl", (0, 0), (1, 1));
        b.F.DoInterpolateChoTest();
        Assert.Equal("Interpolate values… — requires a rectangular selection.", b.TrangThai);
        b.F.HopLamTronThay = h => { h.OHam.SelectedIndex = 5; return DialogResult.OK; };
        b.F.DoRoundLimitChoTest();
        Assert.Equal("Not available yet: Highest / Lowest.", b.TrangThai);
        b.F.HopDoiTuyetDoiThay = h => { h.Hien.Text = "50"; return DialogResult.OK; };
        b.Menu("Change a&bsolute…");
        b.MoMap("Value", (0, 0));
        b.Menu("Again");
        Assert.Equal("Again — the map of the last edit is not the open map.", b.TrangThai);
        b.F.DoSmoothChoTest();
        Assert.Equal("Smooth values… — not open for float / 1-bit maps yet.", b.TrangThai);
        b.Menu("Remo&ve row / column…");
        Assert.Equal("Remove row / column — not available for float and bit maps.", b.TrangThai);
        Assert.Equal(truoc, b.Anh);
    }

    // Paste is greyed while the clipboard holds nothing it can paste (plain text included), and
    // offered once cells are copied; the private block is read strictly.
    [Fact]
    public void DanChiKhiClipboardCoO_KhoiRiengDocChat()
    {
        using var b = new BanSua();
        b.MoMap("Tbl", (0, 1), (0, 2));
        var dan = b.Muc("&Paste");
        b.Menu("&Edit");
        Assert.False(dan.Enabled);
        Assert.Equal(MapEditorForm.LY_DO_DAN_XAM, dan.ToolTipText);
        var chu = new DataObject();
        chu.SetText("1 2");
        b.Chep = chu;
        b.Menu("&Edit");
        Assert.False(dan.Enabled);
        b.Menu("&Copy");
        b.Menu("&Edit");
        Assert.True(dan.Enabled);
        b.Menu("Copy as C string");
        Assert.Equal("\"\\xFFFB\\x0000\"", b.Chep!.GetData(DataFormats.Text));
        b.MoMap("Value", (0, 0));
        b.Menu("Copy as C string");
        Assert.StartsWith("Copy as C string — available for 8-bit and 16-bit maps; \"Value\" is a floating-point map.", b.TrangThai);

        IDataObject Khoi(string s) { var d = new DataObject(); d.SetData(MapEditorForm.DINH_DANG_RIENG, ClipboardRieng.Goi(s)); return d; }
        var k = MapEditorForm.DocKhoiChep(Khoi("#\t1\t2\t2\n0\t0\t1.5\t3\n0\t1\t-2\n"))!;
        Assert.Equal((1, 2, 2), (k.Hang0, k.Cot0, k.CoO));
        Assert.Equal(new[] { (0, 0, 1.5, (long?)3), (0, 1, -2.0, (long?)null) }, k.O);
        Assert.Null(MapEditorForm.DocKhoiChep(Khoi("#\t1\t2\n0\t0\t1\n")));
        Assert.Null(MapEditorForm.DocKhoiChep(Khoi("0\t0\t1\tx\n")));
        Assert.Null(MapEditorForm.DocKhoiChep(Khoi("0\t0\tNaN\n")));
        Assert.Null(MapEditorForm.DocKhoiChep(Khoi("0\t-1\t1\n")));
        Assert.Null(MapEditorForm.DocKhoiChep(Khoi("#\t0\t0\t1\n")));
    }

    // Copy axes / Copy map: the interchange blocks carry what a paste needs — the full axis
    // records (X read from 0x10, Y with its embedded points) or names only, and the map record
    // with its data, the X axis bytes and its folder; a map without a Y axis copies nothing.
    [Fact]
    public void KhoiChuan_TrucVaMap()
    {
        using var b = new BanSua();
        b.MoMap("Tbl", (0, 0));
        b.Menu("Copy both axes");
        var k = KhoiTrucChuan.Doc(KhoiTrucChuan.LayByte(b.Chep!)!)!;
        Assert.Equal(("load", 1u, 0x10u, "rpm", 0u), (k.X!.Ten, k.X.Du!.Nguon, k.X.Du.DiaChi, k.Y!.Ten, k.Y.Du!.Nguon));
        Assert.Equal(new byte[] { 1, 0, 2, 0, 3, 0 }, k.Y.Du.GiaTriNhung);
        var g = k.ThanhGoi()!;
        Assert.Equal((0x10u, true, true), (g.X!.DiaChi, g.Chon.DiaChi, g.Chon.DuLieuY));
        b.Menu("Copy both axes (Text only)");
        k = KhoiTrucChuan.Doc(KhoiTrucChuan.LayByte(b.Chep)!)!;
        Assert.True(k.ChiChu && k.X!.Du == null && k.Y!.Du == null);
        Assert.False(k.ThanhGoi()!.Chon.DiaChi);
        b.MoMap("Curve", (0, 0));
        var truoc = b.Chep;
        b.Menu("Copy Y axis");
        Assert.Equal("Copy Y axis — the map has no Y axis. Nothing copied.", b.TrangThai);
        Assert.Same(truoc, b.Chep);

        b.ChonHex(0x40, 0x40);
        b.Menu("Copy map");
        var m = b.F.KhoiMapTrenClipboard();
        Assert.Equal((0x40u, 0x58u, (uint?)0x10, (uint?)null, "Tbl"), m.TomTat());
        Assert.Equal(b.Anh.Skip(0x40).Take(24), m.DuLieu);
        Assert.Equal(new byte[] { 10, 20, 30, 40 }, m.TrucX);
        Assert.Equal("Fuel", m.ThuMuc);
    }

    // Copy memory ranges with a source range past the image end or an address that does not
    // parse: "Automatically" says why, nothing goes to the clipboard, no byte is written.
    [Fact]
    public void ChepVungNho_DiaChiHong()
    {
        using var b = new BanSua();
        var truoc = (byte[])b.Anh.Clone();
        HopChepVungNho? h = null;
        b.F.HienHopChepVungThay = x => (h = x).Show(b.F);
        b.F.BaoChepVungThay = _ => { };
        b.Menu("Copy memory ranges…");
        using var hop = h!;
        hop.NguonTu.Text = "F0";
        hop.NguonDen.Text = "1FF";
        hop.TuDong.PerformClick();
        Assert.Equal("Automatically — the source range cannot be read.", b.TrangThai);
        hop.NguonTu.Text = "xyz";
        hop.ChepVaoClipboard.PerformClick();
        Assert.Null(b.Chep);
        Assert.Equal(truoc, b.Anh);
    }

    // The command line: what parses, what is refused or not available, and the messages of the
    // window for a range outside the image and an unknown word.
    [Fact]
    public void DongLenh_CuPhap_VaThongBao()
    {
        var ds = DongLenh.Doc("lua: x; :+1F; 1FF..100 // note; +10%; *10%; /0; a=b; *0x10; Tbl");
        Assert.Equal(new[] { LoaiLenhDong.ChuaCo, LoaiLenhDong.NhayTuongDoi, LoaiLenhDong.Chon, LoaiLenhDong.Tinh,
            LoaiLenhDong.Loi, LoaiLenhDong.Loi, LoaiLenhDong.ChuaCo, LoaiLenhDong.Tinh, LoaiLenhDong.Chu }, ds.Select(l => l.Loai).ToArray());
        Assert.Equal(0x1FL, ds[1].DiaChi);
        Assert.Equal((0x100L, 0x1FFL), (ds[2].DiaChi, ds[2].DiaChi2));
        Assert.Equal(220.0, DongLenh.Ap(ds[3], 200), 9);
        Assert.Equal(48.0, DongLenh.Ap(ds[7], 3));
        Assert.Equal(-102L, DongLenh.Tho(-102.6));
        Assert.Equal(-1L, DongLenh.Doc(":-1")[0].DiaChi);

        using var b = new BanSua();
        Assert.Equal("Command line — \"100..1FF\": the range lies outside the image.", b.F.ChayDongLenh("100..1FF"));
        Assert.StartsWith("Command line — \"xyz\" is not understood", b.F.ChayDongLenh("xyz"));
        Assert.Equal("Command line — \"lua: x\": not available yet — LUA commands are not available.", b.F.ChayDongLenh("lua: x"));
        Assert.Null(b.F.ChayDongLenh(" // only a comment"));
    }
}
