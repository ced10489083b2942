using System.Windows.Forms;
using MiroviaTune.Tests.ChuongTrinh;
using SolbeVel.Map;
using Xunit;

namespace MiroviaTune.Tests.UI.Xem;

/// <summary>The rules and refusals the view and find jobs rest on.</summary>
[Collection("CuaSoThu")]
public class QuyTacXemTests
{
    // A raw image has no Original: Percent, Delta and Original values are greyed, the
    // Differences list and the jumps say there is nothing to compare; in a project, Original
    // Original values waits for a reference version.
    [Fact]
    public void KhongCoGoc_CheDoXamVaKhacBietBao()
    {
        using var k = new KhungXem();
        var bin = k.C.Tam["anh.bin"];
        File.WriteAllBytes(bin, Enumerable.Range(0, 512).Select(i => (byte)i).ToArray());
        k.F.OpenPathSync(bin);
        CuaSoThu.Cho();
        Assert.Null(k.Pr.Original);
        k.MoMenu("&View");
        Assert.False(k.Muc("&Percent").Enabled || k.Muc("&Delta").Enabled || k.Muc("Original values").Enabled);
        Assert.True(k.Muc("&Ignore factor / offset").Enabled);
        k.Bam("Differences…");
        Assert.Equal("This file has no Original version — no differences to list.", k.TrangThai);
        k.Bam("- next", "&View");
        Assert.Equal("This file has no Original version — no differences to jump to.", k.TrangThai);

        k.Mo();
        k.MoMenu("&View");
        Assert.True(k.Muc("&Percent").Enabled);
        Assert.False(k.Muc("Original Original values").Enabled);
        k.F.HopMocThay = h => { _ = h.Cay.Handle; h.Cay.SelectedNode = CheDoXemTests.NutMoc(h.Cay.Nodes, "Stage 1"); return DialogResult.OK; };
        k.Bam("Choose reference version…");
        k.MoMenu("&View");
        Assert.True(k.Muc("Original Original values").Enabled);
    }

    // The Differences list follows its scope: only the selection, then the whole
    // hexdump again; the first address box skips what lies before it.
    [Fact]
    public void KhacBiet_PhamVi()
    {
        using var k = new KhungXem();
        k.Mo(KhungXem.MauNhieuDoi());
        k.Bam("Differences…");
        var kb = k.Doc<CuaSoKhacBiet>("_khacBiet");
        k.Hex.Chon(0x80, 0x83);
        kb.MucVungChon.PerformClick();
        CuaSoThu.Cho();
        Assert.Equal(new[] { 0x81, 0x83 }, kb.Hang.Select(d => d.DiaChi));
        kb.MucHexMap.PerformClick();
        CuaSoThu.Cho();
        Assert.Equal(new[] { 0x40, 0x81, 0x83 }, kb.Hang.Select(d => d.DiaChi));
        kb.TuDiaChi.Text = (k.Hex.DisplayBase + 0x41).ToString("X");
        k.Bam("Differences…");
        Assert.Equal(new[] { 0x81, 0x83 }, kb.Hang.Select(d => d.DiaChi));
    }

    // Go to refuses what is not a hex address and what lies outside the image (also a
    // step back past the start), and the cursor stays; an empty clipboard is reported.
    [Fact]
    public void DiToi_TuChoi()
    {
        using var k = new KhungXem();
        k.Mo();
        k.DatConTro(0x40);
        foreach (var (chu, bao) in new[] { ("xyz", "Go to — \"xyz\" is not a hex address."), ("FFFF", "Go to — FFFF lies outside the image."), ("-50", "Go to — -50 lies outside the image.") })
        {
            k.F.HopDiToiThay = h => { h.DiToi.Text = chu; return DialogResult.OK; };
            k.Bam("&Go to address…");
            Assert.Equal(bao, k.TrangThai);
            Assert.Equal(0x40, k.Hex.CursorOffset);
        }
        k.F.LayClipboardThay = () => new DataObject();
        Assert.Equal("Go to address — the clipboard holds no text.", k.F.DiToiTuClipboard());
        Assert.Equal(0x40, k.Hex.CursorOffset);
    }

    // In an image without maps, Next map says so; a sequence that is not there is
    // reported and the cursor stays.
    [Fact]
    public void KhongMap_KhongThay()
    {
        using var k = new KhungXem();
        var bin = k.C.Tam["anh.bin"];
        File.WriteAllBytes(bin, Enumerable.Range(0, 512).Select(i => (byte)i).ToArray());
        k.F.OpenPathSync(bin);
        CuaSoThu.Cho();
        k.Bam("Next map");
        Assert.Equal("No maps.", k.NhatKy.Last());
        k.DatConTro(0x10);
        k.Bam("&Byte sequence / Text…");
        var f = k.Doc<MapSearchForm>("_search");
        f.The.SelectedIndex = 1;
        f.OTim.Text = "AA BB";
        f.BamOk();
        CuaSoThu.Cho();
        Assert.Equal(MapSearchForm.KHONG_THAY, f.DongTrangThai.Text);
        Assert.Equal(0x10, k.Hex.CursorOffset);
        f.OTim.Text = "AA AB";
        f.BamOk();
        CuaSoThu.Cho();
        Assert.Equal(0xAA, k.Hex.CursorOffset);
    }

    // A reference at an offset compares address i with the reference's i + offset; a
    // tolerance hides smaller changes; a bad tolerance or offset, or one past the image, is
    // refused and the reference stays.
    [Fact]
    public void ChonMoc_LechVaDungSai()
    {
        using var k = new KhungXem();
        var t = KhungXem.MauNhieuDoi();
        var goc = t.Version[0].Anh;
        goc[0xC1] = 9; goc[0xC3] = 1;                       // the Original at 0xC0 holds Stage 1's 0x80: 5 9 7 1
        k.Mo(t);
        string lech = "", dungSai = "0";
        k.F.HopMocThay = h =>
        {
            _ = h.Cay.Handle;
            h.Cay.SelectedNode = CheDoXemTests.NutMoc(h.Cay.Nodes, "Original");
            h.Lech.Text = lech; h.DungSai.Text = dungSai;
            return DialogResult.OK;
        };
        Assert.NotEqual(0, k.O(0x81).Doi);
        lech = "40";
        k.Bam("Choose reference version…");
        Assert.Equal(new[] { 0, 0, 0, 0 }, Enumerable.Range(0x80, 4).Select(o => k.O(o).Doi));
        Assert.Contains("offset", k.TrangThai);

        foreach (var (l, d, bao) in new[] { ("", "x", "the tolerance must be"), ("zz", "0", "the offset must be"), ("1000", "0", "no byte in common") })
        {
            (lech, dungSai) = (l, d);
            k.Bam("Choose reference version…");
            Assert.Contains(bao, k.TrangThai);
            Assert.Equal(0, k.O(0x81).Doi);
        }

        (lech, dungSai) = ("", "3");
        k.Bam("Choose reference version…");
        Assert.Equal((0, -1), (k.O(0x81).Doi, k.O(0x83).Doi));     // 6 → 9 is within 3; 8 → 1 is not
    }

    // Sync off leaves the map list alone; "For open windows" does not move the hexdump
    // from a list click (only "For all maps" does, then adjusting the rows and origin to the map);
    // following the cell width gives the hexdump the map's cells when the cursor enters it.
    [Fact]
    public void DongBo_CacCheDo()
    {
        using var k = new KhungXem();
        k.Mo();
        var cay = k.Doc<TreeView>("_tree");
        var tbl = k.Doc<Dictionary<OlsMap, TreeNode>>("_node")[k.Map("Tbl")];
        void Chon(Action<HopDongBoConTro> dat) { k.F.HopDongBoThay = h => { dat(h); return DialogResult.OK; }; k.Bam("Sync cursors…"); }

        Chon(h => h.Tat.Checked = true);
        var truoc = cay.SelectedNode;
        k.DatConTro(0x81);
        Assert.Same(truoc, cay.SelectedNode);

        Chon(h => { h.CuaSoMo.Checked = true; h.CoO.Checked = true; });
        k.F.DongBoHexTheoCay(tbl, MouseButtons.Left, Keys.None);
        Assert.Equal(0x81, k.Hex.CursorOffset);
        k.DatConTro(0x42);
        Assert.Same(k.Map("Tbl"), cay.SelectedNode?.Tag);
        Assert.Equal(2, k.Hex.Elem);

        Chon(h => { h.MoiMap.Checked = true; h.ChinhHex.Checked = true; });
        k.DatConTro(0x10);
        k.F.DongBoHexTheoCay(tbl, MouseButtons.Left, Keys.None);
        Assert.Equal((0x40L, 0, 4 * 2), (k.Hex.CursorOffset, k.Hex.CotCuaByte(0x40), k.Hex.PerRow));   // a row of Tbl per hexdump row
        k.F.DongBoHexTheoCay(tbl, MouseButtons.Left, Keys.Control);
        Assert.Equal(0x40, k.Hex.CursorOffset);
    }

    // The Differences list's quick edits are "Edit data": without a licence
    // the +1 on a chosen row is refused with the licence library's reason and no byte changes.
    [Fact]
    public void KhacBiet_SuaNhanhCanGiayPhep()
    {
        using var k = new KhungXem();
        k.Mo(KhungXem.MauNhieuDoi());
        var truoc = (byte[])k.Pr.Image.Clone();
        k.Bam("Differences…");
        var kb = k.Doc<CuaSoKhacBiet>("_khacBiet");
        _ = kb.Bang.Handle;
        kb.Bang.SelectedIndices.Add(1);
        CuaSoThu.Cho();
        var nut = kb.NutSua[0];
        Assert.True(nut.Enabled);
        nut.PerformClick();
        CuaSoThu.Cho();
        var q = BeltaNix.App.GiayPhepApp.Hoi("Edit data");
        Assert.False(q.Mo);
        Assert.Equal(q.Cau, k.TrangThai);
        Assert.Equal(truoc, k.Pr.Image);
        Assert.Equal(3, kb.Hang.Count);
    }

    // Cursor position as origin starts the rows at the cursor; pressed again at once on a
    // cell holding n it skips n cells and selects the next n, or says why not near the end.
    [Fact]
    public void GocTheoConTro_LanHaiChonN()
    {
        using var k = new KhungXem();
        var bin = k.C.Tam["anh.bin"];
        var anh = new byte[512];
        anh[0x21] = 3; anh[0x1F0] = 0x40;
        File.WriteAllBytes(bin, anh);
        k.F.OpenPathSync(bin);
        CuaSoThu.Cho();
        k.DatConTro(0x21);
        k.Bam("Cursor position as origin");
        Assert.Equal(0, k.Hex.CotCuaByte(0x21));
        Assert.StartsWith("Row start: ", k.TrangThai);
        k.Bam("Cursor position as origin");
        Assert.Equal(new long[] { 0x25, 0x26, 0x27 }, k.Hex.CacOChon());
        Assert.Equal("Skipped 3 cells, selected the next 3.", k.TrangThai);
        k.DatConTro(0x1F0);
        k.Bam("Cursor position as origin");
        k.Bam("Cursor position as origin");
        Assert.Equal("Cursor position as origin — the cell holds 64; no 64 cells to select after it.", k.TrangThai);
        Assert.Equal(new long[] { 0x25, 0x26, 0x27 }, k.Hex.CacOChon());
    }

    // In a map window, Optimize value range fits the map's range to its data;
    // writing it into the map record is "Edit map properties", so without a licence it is kept
    // for this session only and the reason is reported.
    [Fact]
    public void ToiUuVungMap_ChiPhienNay()
    {
        using var k = new KhungXem();
        k.Mo();
        k.DatConTro(0x40);
        k.Bam("Open map");
        var cur = k.Doc<OlsMap>("_cur");
        k.Bam("Optimize value range");
        var q = BeltaNix.App.GiayPhepApp.Hoi("Edit map properties");
        Assert.False(q.Mo);
        Assert.Equal("Optimize value range of 'Tbl': -5 … 16374 — kept for this session only: " + q.Cau, k.TrangThai);
        Assert.Equal((-5.0, 16374.0), (cur.ValueRangeMin, cur.ValueRangeMax));
    }

    // In the Go to dialog, Accept moves at once and keeps the dialog; "AND (size−1)"
    // folds an address into the image; "+ offset" adds to the address and is remembered for the
    // next time.
    [Fact]
    public void DiToi_ChapNhanVaFileSizeOffset()
    {
        using var k = new KhungXem();
        k.Mo();
        long giua = -1;
        k.F.HopDiToiThay = h =>
        {
            h.DiToi.Text = "40"; h.BamChapNhan(); giua = k.Hex.CursorOffset;
            h.DiToi.Text = "1080"; h.VaFileSize.Checked = true;
            return DialogResult.OK;
        };
        k.Bam("&Go to address…");
        Assert.Equal((0x40L, 0x80L), (giua, k.Hex.CursorOffset));
        k.F.HopDiToiThay = h => { h.DiToi.Text = "40"; h.VaFileSize.Checked = false; h.CongOffset.Checked = true; h.Offset.Text = "10"; return DialogResult.OK; };
        k.Bam("&Go to address…");
        Assert.Equal(0x50, k.Hex.CursorOffset);
        bool congLai = false;
        k.F.HopDiToiThay = h => { congLai = h.CongOffset.Checked && h.Offset.Text == "10"; return DialogResult.Cancel; };
        k.Bam("&Go to address…");
        Assert.True(congLai);
        Assert.Equal(0x50, k.Hex.CursorOffset);
    }
}
