using System.Collections;
using BeltaNix.App;
using MiroviaTune.Tests.ChuongTrinh;
using SolbeVel.Map;
using Xunit;

namespace MiroviaTune.Tests.UI.Sua;

/// <summary>Undo, copy to the clipboard, paste, cut — through the window.
/// Without a licence every value change stops at "Edit data"; copying works fully.</summary>
[Collection("UI.Sua")]
public class HoanTacChepDanTests
{
    static readonly string SuaDuLieu = BanSua.LyDo("Edit data");

    // A refused edit leaves no undo step, Undo / Redo then change nothing, and
    // Alt+Backspace asks the licence for "Undo".
    [Fact]
    public void HoanTac_LanSuaBiTuChoiKhongDeLaiBuoc()
    {
        using var b = new BanSua();
        var truoc = (byte[])b.Anh.Clone();
        b.MoMap("Tbl", (1, 1));
        Assert.Throws<KhoaGhiException>(() => b.F.PhimLenhBang('+'));
        Assert.Equal(SuaDuLieu, b.TrangThai);
        Assert.Empty(b.C.Doc<ICollection>("_undo"));
        Assert.False(b.C.Doc<Button>("_btnUndo").Enabled);
        b.Menu("&Undo");
        b.Menu("&Redo");
        Assert.Equal(truoc, b.Anh);
        b.Phim(Keys.Alt | Keys.Back);
        Assert.Equal(BanSua.LyDo("Undo"), b.TrangThai);
    }

    // "Undo more" → back to the Original writes through the licence gate: refused, the
    // image keeps the Stage 1 byte.
    [Fact]
    public void HoanTacNhieu_VeGoc_BiTuChoi()
    {
        using var b = new BanSua();
        var truoc = (byte[])b.Anh.Clone();
        b.F.HopHoanTacNhieuThay = h => { h.VeGoc.Checked = true; return DialogResult.OK; };
        Assert.Throws<KhoaGhiException>(() => b.Menu("Undo more…"));
        Assert.Equal(truoc, b.Anh);
        Assert.Equal(0x7F, b.Anh[0x40]);
        Assert.Equal(SuaDuLieu, b.TrangThai);
    }

    // Copy cells, the cell address, a C array and an axis of the open map; the clipboard
    // holds text, the private block and the interchange block, and the project is untouched.
    [Fact]
    public void Chep_O_DiaChi_MangC_Truc()
    {
        using var b = new BanSua();
        var truoc = (byte[])b.Anh.Clone();
        b.MoMap("Tbl", (1, 0), (1, 1));
        b.Menu("&Copy");
        Assert.Equal("10.00 15.00", b.Chep!.GetData(DataFormats.Text));
        var rieng = MapEditorForm.DocKhoiChep(b.Chep)!;
        Assert.Equal(new[] { (0, 0, 10.0, (long?)20), (0, 1, 15.0, (long?)30) }, rieng.O);
        var chuan = KhoiOChuan.Doc(KhoiOChuan.LayByte(b.Chep)!)!;
        Assert.Equal(new[] { "0,0,0014,10", "1,0,001E,15" },
            chuan.O.Select(x => x.C + "," + x.R + "," + BitConverter.ToString(x.B).Replace("-", "") + "," + x.V));
        b.Menu("Copy address");
        Assert.Equal("000048", b.Chep.GetData(DataFormats.Text));
        b.Menu("Copy as C array");
        Assert.Equal("0x000A,0x000F", b.Chep.GetData(DataFormats.Text));
        b.Menu("Copy X axis");
        Assert.Equal("load []", b.Chep.GetData(DataFormats.Text));
        Assert.NotNull(KhoiTrucChuan.Doc(KhoiTrucChuan.LayByte(b.Chep)));
        Assert.Equal(truoc, b.Anh);
    }

    // Copy map puts the Curve block on the clipboard; Paste in the hexdump reaches the
    // licence gate: no map is added and no byte written.
    [Fact]
    public void ChepMap_DanMap_BiTuChoi()
    {
        using var b = new BanSua();
        var truoc = (byte[])b.Anh.Clone();
        b.ChonHex(0x80, 0x80);
        b.Menu("Copy map");
        Assert.Equal("Copied map \"Curve\" (definition, values and axis points).", b.TrangThai);
        Assert.NotNull(b.F.KhoiMapTrenClipboard());
        int soMap = b.Pr.Maps.Count;
        b.ChonHex(0xC0, 0xC0);
        b.F.HopDanMapThay = _ => DialogResult.OK;
        b.F.MenuDan();
        Assert.Equal("Paste map — " + SuaDuLieu, b.TrangThai);
        Assert.Equal(soMap, b.Pr.Maps.Count);
        Assert.Equal(truoc, b.Anh);
    }

    // The properties of Tbl go on the clipboard; pasting them on Curve asks
    // "Edit map properties" and is refused: Curve keeps its name and factor.
    [Fact]
    public void ChepThuocTinhMap_DanLenMapKhac_BiTuChoi()
    {
        using var b = new BanSua();
        b.MoMap("Tbl");
        b.F.HopChepThuocTinhThay = _ => DialogResult.OK;
        b.Menu("Copy map properties…");
        Assert.True(b.Chep!.GetDataPresent(MapEditorForm.DINH_DANG_THUOC_TINH));
        b.MoMap("Curve");
        b.F.MenuDan();
        Assert.Equal("Paste map properties — " + BanSua.LyDo("Edit map properties"), b.TrangThai);
        Assert.Equal(new[] { "Tbl", "Curve", "Value" }, b.Pr.Maps.Select(m => m.Name));
        Assert.Equal(1.0, b.Map("Curve").Factor);
    }

    // A memory range goes to the clipboard and "Automatically" finds it in the target;
    // "Copy to target" is refused by the licence ("Copy memory ranges").
    [Fact]
    public void ChepVungNho_Clipboard_TuDong_ChepSangDichBiTuChoi()
    {
        using var b = new BanSua();
        var truoc = (byte[])b.Anh.Clone();
        HopChepVungNho? h = null;
        string? bao = null;
        b.F.HienHopChepVungThay = x => (h = x).Show(b.F);
        b.F.BaoChepVungThay = s => bao = s;
        b.Menu("Copy memory ranges…");
        using var hop = h!;
        hop.NguonTu.Text = "10";
        hop.NguonDen.Text = "13";
        hop.ChepVaoClipboard.PerformClick();
        Assert.Equal("OK!", bao);
        Assert.True(b.Chep!.GetDataPresent(MapEditorForm.DINH_DANG_HEX));
        Assert.Equal(b.Hex.ChuVungByte(0x10, 0x13), b.Chep.GetData(DataFormats.Text));
        hop.DichTu.Text = "C0";
        hop.TuDong.PerformClick();
        Assert.Equal("10", hop.DichTu.Text);
        hop.DichTu.Text = "C0";
        hop.ChepSangDich.PerformClick();
        Assert.Equal(BanSua.LyDo("Copy memory ranges"), b.TrangThai);
        Assert.Equal(truoc, b.Anh);
    }

    // The dialog's difference count covers the inclusive range that "Copy to target" writes.
    [Fact]
    public void ChepVungNho_DemKhacBietCaByteCuoi()
    {
        var a = new byte[0x200];
        var b = (byte[])a.Clone();
        b[0x1FF] = 1;
        Assert.Equal((1L, 0x100L), MapEditorForm.ChenhLechVung(a, b, 0x100, 0x1FF, 0x100));
    }

    // Cut copies the hexdump cells and then stops at the gate (bytes kept); Paste of
    // them elsewhere and Ctrl+X are refused as well.
    [Fact]
    public void Cat_Dan_BiTuChoi()
    {
        using var b = new BanSua();
        var truoc = (byte[])b.Anh.Clone();
        b.ChonHex(0x10, 0x11);
        Assert.Throws<KhoaGhiException>(() => b.Menu("Cu&t"));
        Assert.Equal(b.Hex.ChuVungChon(), b.Chep!.GetData(DataFormats.Text));
        Assert.Equal(SuaDuLieu, b.TrangThai);
        b.ChonHex(0xC0, 0xC0);
        Assert.Throws<KhoaGhiException>(() => b.F.MenuDan());
        Assert.Equal(truoc, b.Anh);
        b.Hex.Focus();
        CuaSoThu.Cho();
        b.Phim(Keys.Control | Keys.X);
        Assert.Equal(BanSua.LyDo("Cut"), b.TrangThai);
    }
}
