using BeltaNix.App;
using MiroviaTune.Tests.ChuongTrinh;
using MiroviaTune.Tests.DuAn;
using SolbeVel.Map;
using Xunit;

namespace MiroviaTune.Tests.UI.SoSanh;

/// <summary>Transfers into the connected project: gated by the licence, which this machine has not.</summary>
[Collection("CuaSo")]
public class ChuyenTests
{
    static string Gate => "Edit data: " + GiayPhepApp.Hoi("Edit data").Cau;

    /// <summary>A (its Curve cells changed against its Original) and B (the sample) connected at offset 0.</summary>
    static HaiDuAn NoiHai()
    {
        var h = new HaiDuAn();
        var a = TaoOls.Mau();
        for (int i = 0x80; i < 0x84; i++) a.Version[1].Anh[i] ^= 0x33;
        h.MoHai(a.Dung(), HaiDuAn.Ols());
        h.Hex(h.A).GotoOffset(0x40);
        h.Noi();
        return h;
    }

    // Transfer map (Curve into B) is refused at the licence gate ("Edit data"): B keeps its bytes.
    [Fact]
    public void ChuyenMap_BiGiayPhepChan()
    {
        using var h = NoiHai();
        var b = h.Anh(h.B);
        bool hoi = false;
        h.F.HopChuyenMapThay = f => { hoi = true; return DialogResult.OK; };
        h.F.MoChuyenMap(h.Doc<OlsProject>(h.A, "_pr").Maps.Single(m => m.Name == "Curve"));
        CuaSoThu.Cho();
        Assert.True(hoi);
        Assert.EndsWith("not copied — " + Gate, h.CanhBao);
        Assert.Equal(b, h.Anh(h.B));
    }

    // Compare ▸ Transfer selected values (the Curve bytes selected in A) is refused.
    [Fact]
    public void ChuyenGiaTri_BiGiayPhepChan()
    {
        using var h = NoiHai();
        var b = h.Anh(h.B);
        h.F.HopChuyenMapThay = f => DialogResult.OK;
        h.Hex(h.A).GotoOffset(0x80, 4);
        h.Menu("Compare", "Transfer selected values").PerformClick();
        CuaSoThu.Cho();
        Assert.Equal("► Transfer values: selection 4 bytes (absolute): not copied — " + Gate, h.CanhBao);
        Assert.Equal(b, h.Anh(h.B));
    }

    // Compare ▸ Copy all differences from file B asks first, then the write is refused; A keeps its bytes.
    [Fact]
    public void ChepMoiKhacBiet_TuFileB()
    {
        using var h = new HaiDuAn();
        var (a, _) = h.MoVoiFileB();
        var truoc = h.Anh(a);
        using (var hoi = new KhiHop<Form>(f => f.Controls.OfType<Button>().First(n => n.Text.Replace("&", "") == "Yes").PerformClick()))
        {
            Assert.Throws<KhoaGhiException>(h.Menu("Compare", "Copy all differences from file B").PerformClick);
            Assert.True(hoi.DaHien);
        }
        Assert.Equal(truoc, h.Anh(a));
        Assert.Equal(GiayPhepApp.Hoi("Edit data").Cau, h.TrangThai);
    }

    // Copy map text infos is refused with the licence text; comments need a MIROVIA target (B is .ols).
    [Fact]
    public void ChepThongTin_BiGiayPhepChan()
    {
        using var h = NoiHai();
        h.Hex(h.A).GotoOffset(0x80);
        h.Hex(h.B).GotoOffset(0x80);
        h.F.KichHoatDuAn(h.A, true);
        h.Menu("Compare", "Copy map text infos to connected project").PerformClick();
        CuaSoThu.Cho();
        Assert.Equal("Copy text infos: " + GiayPhepApp.Hoi("Copy text infos").Cau, h.CanhBao);
        h.Doc<OlsProject>(h.A, "_pr").GhiChu = new() { new GhiChuOls { Dau = 0x80, Cuoi = 0x83, Chu = "n" } };
        h.Menu("Compare", "Copy comments / markers to connected project").PerformClick();
        CuaSoThu.Cho();
        Assert.Contains("OLS / BIN annotation writing is not supported", h.CanhBao);
        Assert.Empty(h.Doc<OlsProject>(h.B, "_pr").GhiChu ?? new());
    }

    // Rule: float cells transfer only absolute; as a difference nothing is written.
    [Fact]
    public void ChuyenGiaTri_SoThucChiTuyetDoi()
    {
        using var h = NoiHai();
        var b = h.Anh(h.B);
        h.F.HopChuyenMapThay = f => { f.ChenhLech.Checked = true; f.Ok.PerformClick(); return DialogResult.OK; };
        h.Hex(h.A).Elem = 4;
        h.Hex(h.A).SoThuc = true;
        h.Hex(h.A).GotoOffset(0xA0, 4);
        h.Menu("Compare", "Transfer selected values").PerformClick();
        Assert.Equal("► Transfer values — editing floating point cells in the hexdump is not available yet. Nothing written.", h.CanhBao);
        Assert.Equal(b, h.Anh(h.B));
    }

    // Rules: both cursors must be inside maps; Type and Sign only between kinds that convert.
    [Fact]
    public void ChepThongTin_DieuKien()
    {
        using var h = NoiHai();
        h.Hex(h.A).GotoOffset(0x80);
        h.Hex(h.B).GotoOffset(0xF0);
        h.F.KichHoatDuAn(h.A, true);
        h.F.ChepThongTinQuaThanh(true, false);
        Assert.Equal("Copy text infos: place both hexdump cursors inside registered maps. Nothing changed.", h.CanhBao);
        h.Hex(h.B).GotoOffset(0xA0);
        h.F.ChepThongTinQuaThanh(true, true);
        Assert.Equal("Copy text infos: this Type conversion is not supported. Nothing changed.", h.CanhBao);
    }
}
