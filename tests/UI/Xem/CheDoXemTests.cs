using System.Collections;
using System.Windows.Forms;
using BeltaNix.App;
using MiroviaTune.Tests.ChuongTrinh;
using SolbeVel.Map;
using SolbeVel.SoSanh;
using Xunit;
using TaoOls = MiroviaTune.Tests.DuAn.TaoOls;

namespace MiroviaTune.Tests.UI.Xem;

/// <summary>The view modes, the hexdump format, zoom and lines, Percent && Co. and the reference version.</summary>
[Collection("CuaSoThu")]
public class CheDoXemTests
{
    // The hexdump's mode tabs show Text, 2d, 3d and Slices (a tip on the first 2d and 3d
    // visit only); Ctrl+click opens a twin pane and keeps Text above; the map window's tabs do the same.
    [Fact]
    public void TabCheDo_HexVaMap_KhungDoi()
    {
        using var k = new KhungXem();
        k.Mo();
        var meo = new List<int>();
        k.F.HopMeoThay = so => { meo.Add(so); return true; };
        var h2 = k.Doc<HexDo2d>("_hex2d");
        var h3 = k.Doc<HexDo3d>("_hex3d");
        k.BamNut("_h2d");
        Assert.Equal(1, k.Doc<int>("_hexMode"));
        Assert.True(h2.Visible && !k.Hex.Visible);
        k.BamNut("_h3d");
        Assert.True(h3.Visible && !h3.CheDoLat);
        k.BamNut("_hLat");
        Assert.True(h3.Visible && h3.CheDoLat);
        k.BamNut("_h2d");
        Assert.Equal(new[] { 3, 1 }, meo);
        Assert.Equal(new[] { 3, 1 }, CauHinh.HienTai.MeoDaTat.OrderByDescending(x => x));
        k.BamNut("_hText");
        Assert.True(k.Hex.Visible && !h2.Visible);

        k.Goi("BamTabHex", 2, true);
        var doi = k.Doc<IList>("_dsDoiHex");
        Assert.Equal(2, (int)KhungXem.TruongCua(doi[0]!, "CheDo")!);
        Assert.Equal(0, k.Doc<int>("_hexMode"));

        k.DatConTro(0x40);
        k.Bam("Open map");
        Assert.Equal("Tbl", k.Doc<OlsMap>("_cur").Name);
        k.BamNut("_m3d");
        Assert.Equal(2, k.Doc<int>("_mapMode"));
        Assert.True(k.Doc<Control>("_page3d").Visible);
        k.F.BamTabMapChoTest(3, true);
        var doiMap = k.Doc<IList>("_dsDoi");
        Assert.Equal(3, (int)KhungXem.TruongCua(doiMap[0]!, "CheDo")!);
        Assert.True(((DoThi2D)KhungXem.TruongCua(doiMap[0]!, "DoThi")!).Visible);
    }

    // The symbol bar and the View menu set cell size, byte order, sign, number base,
    // columns, origin and right side of the hexdump; no byte of the project changes.
    [Fact]
    public void DinhDangHex_ChiDoiCachHien()
    {
        using var k = new KhungXem();
        k.Mo();
        var truoc = (byte[])k.Pr.Image.Clone();
        k.BamNut("_b16");
        if (!k.Hex.Be) k.BamNut("_bThuTu");
        k.BamNut("_bDec");
        Assert.Equal(65526, k.So(0x42));               // Tbl cell 1: −10 as 0xFFF6, high byte first
        k.BamNut("_bSign");
        Assert.Equal(-10, k.So(0x42));
        k.BamNut("_bHexB");
        Assert.Equal("-000A", k.O(0x42).Chu);
        k.BamNut("_bThuTu");
        Assert.Equal("-0901", k.O(0x42).Chu);          // 0xF6FF, low byte first

        int cot = k.Hex.PerRow / 2;
        k.Bam("More columns");
        Assert.Equal((cot + 1) * 2, k.Hex.PerRow);
        Assert.Equal("Hexdump columns: " + (cot + 1) + ".", k.TrangThai);
        long goc = k.Hex.Goc;
        k.Bam("Move origin right");
        Assert.Equal(goc + 2, k.Hex.Goc);
        k.Bam("Right side: &ASCII");
        Assert.Equal(BenPhai.Ascii, k.Hex.RightSide);
        k.F.XoayCoO();
        Assert.Equal(4, k.Hex.Elem);

        k.Bam("Default view");
        Assert.StartsWith("Default view:", k.TrangThai);
        var c = CauHinh.HienTai;
        Assert.Equal(c.HexCoO, k.Hex.Elem);
        Assert.Equal(c.HexCot * c.HexCoO, k.Hex.PerRow);
        Assert.Equal(truoc, k.Pr.Image);
    }

    // View ▸ Zoom / Unzoom in Text change the font; in 2d they stretch the view, Scale of
    // 1:1 puts it back, Connect dots and helping lines toggle (kept with the project's hexdump);
    // Optimize value range fits the bars to the selection.
    [Fact]
    public void ZoomNoiDiemDuongPhu_VungGiaTri()
    {
        using var k = new KhungXem();
        k.Mo();
        float co = k.Doc<float>("_hexFontPt");
        k.Bam("&Zoom");
        Assert.Equal(co + 1, k.Doc<float>("_hexFontPt"));
        k.Bam("&Unzoom");
        Assert.Equal(co, k.Doc<float>("_hexFontPt"));

        k.BamNut("_h2d");
        var h2 = k.Doc<HexDo2d>("_hex2d");
        double x = h2.ZoomX;
        k.Bam("&Zoom");
        Assert.True(h2.ZoomX > x);
        k.Bam("Scale of &1:1");
        Assert.Equal(100, h2.ZoomX, 6);
        bool noi = h2.NoiDiem, luoi = h2.DuongPhu;
        k.Bam("Connect dot&s");
        k.Bam("Sho&w helping lines");
        Assert.Equal((!noi, !luoi), (h2.NoiDiem, h2.DuongPhu));
        Assert.Equal((!noi, !luoi), (k.Pr.Hexdump!.NoiDiem, k.Pr.Hexdump.LuoiPhu));

        k.BamNut("_hText");
        k.Hex.Chon(0x80, 0x83);
        k.Bam("Optimize value range");
        Assert.Equal((5.0, 8.0), k.Hex.VungBar);
        Assert.Contains("(selection): 5 … 8", k.TrangThai);
    }

    // Percent && Co. show the active window's cells against the reference (the Original):
    // percent, then back; Original values shows the Original's bytes; the toolbar's hover previews.
    [Fact]
    public void PhanTramVaOriginal_TheoMoc()
    {
        using var k = new KhungXem();
        k.Mo();
        Assert.Equal(127, k.So(0x40));
        k.Bam("&Percent");
        Assert.Equal(KieuHienO.PhanTram, k.Hex.KieuHien);
        Assert.Equal(HexView.PhanTramO(127, 255), k.So(0x40), 1);
        k.Bam("&Percent");
        Assert.Equal(KieuHienO.GiaTri, k.Hex.KieuHien);
        k.Bam("Original values");
        Assert.True(k.Hex.ShowOrig);
        Assert.Equal(255, k.So(0x40));
        k.Bam("Original values");
        Assert.Equal(127, k.So(0x40));

        k.Goi("XemThuCheDo", CheDoXem.Chenh, true);
        Assert.Equal(KieuHienO.Chenh, k.Hex.KieuHien);
        k.Goi("XemThuCheDo", CheDoXem.Chenh, false);
        Assert.Equal(KieuHienO.GiaTri, k.Hex.KieuHien);
    }

    // With a reference version chosen, Original values shows it in the hexdump and Original
    // Original values the project's own Original.
    [Fact]
    public void OriginalOriginal_HexHienOriginalDuAn()
    {
        using var k = new KhungXem();
        var t = TaoOls.Mau();
        t.Version.Add(("Stage 2", "", (byte[])t.Version[1].Anh.Clone()));
        k.Mo(t);
        k.F.HopMocThay = h => { _ = h.Cay.Handle; h.Cay.SelectedNode = NutMoc(h.Cay.Nodes, "Stage 1"); return DialogResult.OK; };
        k.Bam("Choose reference version…");
        k.Bam("Original values");
        Assert.Equal(127, k.So(0x40));
        k.Bam("Original Original values");
        Assert.Equal(255, k.So(0x40));
    }

    // View ▸ Choose reference version… compares with Stage 1 instead of the Original:
    // the cells differing from it are coloured, the others not; the choice is reported.
    [Fact]
    public void ChonMoc_SoSanhVoiVersionKhac()
    {
        using var k = new KhungXem();
        var t = TaoOls.Mau();
        var anh2 = (byte[])t.Version[1].Anh.Clone();
        anh2[0x81] = 0x33;
        t.Version.Add(("Stage 2", "", anh2));
        k.Mo(t);
        Assert.Equal(anh2, k.Pr.Image);
        Assert.NotEqual(0, k.O(0x40).Doi);
        k.F.HopMocThay = h =>
        {
            _ = h.Cay.Handle;
            h.Cay.SelectedNode = NutMoc(h.Cay.Nodes, "Stage 1");
            return DialogResult.OK;
        };
        k.Bam("Choose reference version…");
        Assert.Equal(0, k.O(0x40).Doi);
        Assert.NotEqual(0, k.O(0x81).Doi);
        Assert.StartsWith("Reference: ", k.TrangThai);
        Assert.Contains("Stage 1", k.TrangThai);
    }

    // A hexdump window holds at most 4 twin panes (the fifth is refused with a message);
    // "Text" in a twin pane swaps: the upper pane goes back to text, the twin takes its mode.
    [Fact]
    public void KhungDoi_ToiDaVaDoiCheDo()
    {
        using var k = new KhungXem();
        k.Mo();
        for (int i = 0; i < 5; i++) k.Goi("BamTabHex", 2, true);
        var doi = k.Doc<IList>("_dsDoiHex");
        Assert.Equal(4, doi.Count);
        Assert.Equal("A hexdump window can show at most 4 twin panes — close one first (✕).", k.TrangThai);
        k.BamNut("_h2d");
        Assert.Equal(1, k.Doc<int>("_hexMode"));
        k.Goi("BamTabDoiHex", doi[0], 0, false);
        Assert.Equal(0, k.Doc<int>("_hexMode"));
        Assert.Equal(1, (int)KhungXem.TruongCua(doi[0]!, "CheDo")!);
    }

    internal static TreeNode NutMoc(TreeNodeCollection ds, string ten)
    {
        foreach (TreeNode n in ds)
        {
            if (n.Tag is SolbeVel.SoSanh.MocDoiChieu m && m.Ten == ten) return n;
            if (NutMoc(n.Nodes, ten) is { } con) return con;
        }
        return null!;
    }
}
