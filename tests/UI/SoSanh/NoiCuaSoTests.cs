using MiroviaTune.Tests.ChuongTrinh;
using SolbeVel.Map;
using Xunit;

namespace MiroviaTune.Tests.UI.SoSanh;

[Collection("CuaSo")]
public class NoiCuaSoTests
{
    /// <summary>B holds A moved 0x10 bytes up, with one byte changed under A's map Curve (0x80).</summary>
    static byte[] BDich() => HaiDuAn.Ols(x => { var b = HaiDuAn.Dich(x, 0x10); b[0x90] ^= 0xFF; return b; });

    // Compare ▸ Connect windows… joins A with B at the offset found around A's cursor; the
    // difference under Curve is the one listed; the ✕ of the Connect bar disconnects.
    [Fact]
    public void NoiHaiDuAn_TimOffsetQuanhConTro_RoiNgat()
    {
        using var h = new HaiDuAn();
        h.MoHai(HaiDuAn.Ols(), BDich());
        h.Hex(h.A).GotoOffset(0x40);
        h.Noi();
        Assert.Equal((h.A, h.B), h.F.CapDangNoi!.Value);
        Assert.Equal(0x10, h.Delta);
        Assert.Equal(new List<(long, int)> { (0x80, 1) }, h.Doc<List<(long, int)>>(h.A, "_diffs"));
        Assert.Equal(h.Anh(h.B), h.Doc<HexView>(h.A, "_hex2").Data);
        h.Nut("✕").PerformClick();
        Assert.Null(h.F.CapDangNoi);
        Assert.Equal("Connect windows: disconnected.", h.TrangThai);
    }

    // Connect windows again disconnects; Ctrl+Shift+2 reconnects with the last
    // partner without the dialog, at the offset found around the cursor.
    [Fact]
    public void NoiLai_DoiTacLanTruoc_KhongHop()
    {
        using var h = new HaiDuAn();
        h.MoHai(HaiDuAn.Ols(), BDich());
        h.Hex(h.A).GotoOffset(0x40);
        h.Noi();
        h.Menu("Compare", "Connect windows…").PerformClick();
        Assert.Null(h.F.CapDangNoi);
        Assert.Equal("Connect windows: disconnected.", h.TrangThai);
        h.F.HopNoiThay = _ => throw new InvalidOperationException("no dialog with Shift");
        h.Phim(Keys.Control | Keys.Shift | Keys.D2);
        Assert.Equal((h.A, h.B), h.F.CapDangNoi!.Value);
        Assert.Equal(0x10, h.Delta);
    }

    // Rules: with one project there is nothing to connect to; a partner with no area like
    // the one around the cursor is reported (its "don't show again" saved) and nothing is connected.
    [Fact]
    public void Noi_KhongCoDoiTac_KhongThayVung()
    {
        using var h = new HaiDuAn();
        h.A = h.Mo("a.ols", HaiDuAn.Ols());
        h.Noi();
        Assert.Equal("Connect windows — open a second project first.", h.TrangThai);
        var r = new Random(7);
        h.B = h.Mo("b.ols", HaiDuAn.Ols(x => { r.NextBytes(x); return x; }));
        h.F.KichHoatDuAn(h.A, true);
        h.Hex(h.A).GotoOffset(0x40);
        string? bao = null;
        h.F.BaoKhongThayVungThay = t => { bao = t.Text; t.Verification!.Checked = true; };
        h.Noi();
        Assert.Equal("No area similar to the one around the cursor found in the other project.", bao);
        Assert.Null(h.F.CapDangNoi);
        Assert.True(BeltaNix.App.CauHinh.Doc(BeltaNix.App.CauHinh.DuongDan).TatBaoKhongThayVung);
    }
}
