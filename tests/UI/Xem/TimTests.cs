using MiroviaTune.Tests.ChuongTrinh;
using SolbeVel.Map;
using System.Windows.Forms;
using Xunit;

namespace MiroviaTune.Tests.UI.Xem;

/// <summary>Finding byte sequences and maps, and areas like the selection.</summary>
[Collection("CuaSoThu")]
public class TimTests
{
    // Find ▸ Byte sequence / Text… with the list open finds every place of a hex sequence
    // with a wildcard; Continue search and Search backwards step the cursor through the hits; the
    // Map list tab finds maps by name and by axis id.
    [Fact]
    public void TimChuoiByte_VaTenMap()
    {
        using var k = new KhungXem();
        var t = KhungXem.MauNhieuDoi();
        t.BanGhi[1] = t.Map(4, "Curve", 1, 4, 1, 0x80, id: "CRV", x: t.Truc(bienVao: "rl_w"));
        k.Mo(t);
        k.Bam("&Byte sequence / Text…");
        var f = k.Doc<MapSearchForm>("_search");
        Assert.True(f.Visible);
        f.The.SelectedIndex = 1;
        f.OTim.Text = "05 ?? 07";
        f.NutMoRong.Checked = true;
        f.BamOk();
        CuaSoThu.Cho();
        Assert.Equal(new long[] { 0x80, 0xC0 }, f.KetQua.Select(x => x.Off));
        Assert.Equal(0x80, k.Hex.CursorOffset);
        k.Bam("&Continue search");
        Assert.Equal(0xC0, k.Hex.CursorOffset);
        k.Bam("Search back&warts");
        Assert.Equal(0x80, k.Hex.CursorOffset);

        f.The.SelectedIndex = 3;
        f.OTim.Text = "urv";
        f.BamOk();
        CuaSoThu.Cho();
        Assert.Equal(new[] { "Curve" }, f.KetQua.Select(x => x.Map.Name));
        f.PhamVi.SelectedIndex = 8;                            // Axis id:
        f.OTim.Text = "rl_";
        f.BamOk();
        CuaSoThu.Cho();
        Assert.Equal(new[] { ("Curve", "Axis id") }, f.KetQua.Select(x => (x.Map.Name, x.ChiTiet)));
        // Backwards over a range one byte shorter than the pattern finds nothing.
        Assert.Empty(CuPhapTim.TimThapPhan(new byte[3], 0, 3, CuPhapTim.DocThapPhan("0 0", out _)!, 0, 0, 2, false, false, false, 10, nguoc: true));
        Assert.Empty(CuPhapTim.TimThapLuc(new byte[3], 0, 3, CuPhapTim.DocThapLuc("0000 0000", 2, out _)!, false, 10, 2, nguoc: true));
    }

    // Find ▸ Selection… searches the selected values elsewhere and moves the cursor to
    // the next place holding them; without a selection it says what to do.
    [Fact]
    public void TimVungGiongVungChon()
    {
        using var k = new KhungXem();
        var t = KhungXem.MauNhieuDoi();
        foreach (var (_, _, anh) in t.Version) { anh[0xE0] = 5; anh[0xE1] = 6; anh[0xE2] = 7; anh[0xE3] = 8; }
        k.Mo(t);
        k.Bam("&Selection…", "&Find");
        Assert.StartsWith("Find ▸ Selection: select an area", k.TrangThai);
        k.DatConTro(0xC0);
        k.Hex.Chon(0xC0, 0xC3);
        k.Bam("&Selection…", "&Find");
        Assert.Equal("5 6 7 8", k.Doc<MapSearchForm>("_search").OTim.Text);
        Assert.Equal(0xE0, k.Hex.CursorOffset);
    }

    // Start search takes a range and a maximum difference, then continues from the
    // cursor: 5 6 7 with up to 3 more also finds 5 9 7, and the range's start skips what is
    // before it.
    [Fact]
    public void BatDauTim_PhamViVaSaiLech()
    {
        using var k = new KhungXem();
        k.Mo(KhungXem.MauNhieuDoi());
        k.Bam("&Byte sequence / Text…");
        var f = k.Doc<MapSearchForm>("_search");
        f.The.SelectedIndex = 0;
        f.OTim.Text = "5 6 7";
        string tu = "", len = "0";
        k.F.HopThamSoTimThay = h => { h.Tu.Text = tu; h.Len.Text = len; h.Xuong.Text = "0"; return DialogResult.OK; };
        k.DatConTro(0);
        k.Bam("S&tart search");
        Assert.Equal(0xC0, k.Hex.CursorOffset);
        len = "3";
        k.DatConTro(0);
        k.Bam("S&tart search");
        Assert.Equal(0x80, k.Hex.CursorOffset);
        tu = (k.Hex.DisplayBase + 0x90).ToString("X");
        k.DatConTro(0);
        k.Bam("S&tart search");
        Assert.Equal(0xC0, k.Hex.CursorOffset);
    }
}
