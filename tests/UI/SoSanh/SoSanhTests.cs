using MiroviaTune.Tests.ChuongTrinh;
using SolbeVel.Map;
using Xunit;

namespace MiroviaTune.Tests.UI.SoSanh;

[Collection("CuaSo")]
public class SoSanhTests
{
    /// <summary>B holds A moved 0x10 bytes up, with the bytes under A's 0x80 and 0xA0 changed.</summary>
    static byte[] BDich() => HaiDuAn.Ols(x => { var b = HaiDuAn.Dich(x, 0x10); b[0x90] ^= 0xFF; b[0xB0] ^= 0xFF; return b; });

    // A file B opened beside the project (embedded compare) shows B's bytes beside A's,
    // the difference listed and B's name in the compare bar; A's image is not changed; Ctrl+↓ goes to it.
    [Fact]
    public void MoFileB_HienCanhNhau()
    {
        using var h = new HaiDuAn();
        var (a, b) = h.MoVoiFileB();
        Assert.Equal(b, h.Doc<HexView>(a, "_hex2").Data);
        Assert.Equal(new List<(long, int)> { (0x42, 1) }, h.Doc<List<(long, int)>>(a, "_diffs"));
        Assert.StartsWith("B: b.bin", h.Doc<ToolStripLabel>(a, "_cmpFile").Text);
        Assert.NotEqual(b, h.Anh(a));
        h.Phim(Keys.Control | Keys.Down);
        Assert.Equal(0x42L, h.Hex(a).CursorOffset);
    }

    // Swap A ↔ B makes file B the edited one and the project file B.
    [Fact]
    public void DoiVai_AB()
    {
        using var h = new HaiDuAn();
        var (a, b) = h.MoVoiFileB();
        var anhA = h.Anh(a);
        h.Nut("Swap A ↔ B").PerformClick();
        CuaSoThu.Cho();
        Assert.Equal(b, h.Anh(null));
        Assert.Equal(anhA, h.C.Doc<HexView>("_hex2").Data);
        Assert.StartsWith("B: a.ols", h.C.Doc<ToolStripLabel>("_cmpFile").Text);
        Assert.Equal(new List<(long, int)> { (0x42, 1) }, h.C.Doc<List<(long, int)>>("_diffs"));
    }

    // The Connect bar moves the offset (+, 0, right − left cursor) and Auto finds it again around the cursor.
    [Fact]
    public void Offset_NhichVaTuTim()
    {
        using var h = new HaiDuAn();
        h.MoHai(HaiDuAn.Ols(), BDich());
        h.Hex(h.A).GotoOffset(0x40);
        h.Noi();
        h.Nut("+").PerformClick();
        Assert.Equal(0x11, h.Delta);
        h.Nut("0").PerformClick();
        Assert.Equal(0, h.Delta);
        h.Hex(h.A).GotoOffset(0x40);
        h.Hex(h.B).GotoOffset(0x48);
        h.Nut("At cursor").PerformClick();
        Assert.Equal(8, h.Delta);
        h.C.Doc<Panel>("_cmpConnect").ContextMenuStrip!.Items[0].PerformClick();
        CuaSoThu.Cho();
        Assert.Equal(0x10, h.Delta);
        Assert.StartsWith("Auto Offset:", h.CanhBao);
    }

    // Compare ▸ Next / Previous difference move both cursors to the difference (B at +Δ).
    [Fact]
    public void BuocQuaKhacBiet()
    {
        using var h = new HaiDuAn();
        h.MoHai(HaiDuAn.Ols(), BDich());
        h.Hex(h.A).GotoOffset(0x40);
        h.Noi();
        h.Menu("Compare", "Next difference").PerformClick();
        Assert.Equal((0x80L, 0x90L), (h.Hex(h.A).CursorOffset, h.Hex(h.B).CursorOffset));
        h.Menu("Compare", "Next difference").PerformClick();
        Assert.Equal(0xA0L, h.Hex(h.A).CursorOffset);
        h.Menu("Compare", "Previous difference").PerformClick();
        Assert.Equal((0x80L, 0x90L), (h.Hex(h.A).CursorOffset, h.Hex(h.B).CursorOffset));
    }

    // Rule: identical sides give "identical" only inside an overlap; stepping does not move.
    [Fact]
    public void BuocKhacBiet_GiongNhau()
    {
        using var h = new HaiDuAn();
        h.MoHai(HaiDuAn.Ols(), HaiDuAn.Ols());
        h.Hex(h.A).GotoOffset(0x40);
        h.Noi();
        h.Menu("Compare", "Next difference").PerformClick();
        Assert.StartsWith("The two files are identical in the", h.CanhBao);
        Assert.Equal(0x40L, h.Hex(h.A).CursorOffset);
    }
}
