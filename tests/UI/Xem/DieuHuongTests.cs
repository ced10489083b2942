using System.Windows.Forms;
using BeltaNix.App;
using MiroviaTune.Tests.ChuongTrinh;
using SolbeVel.Map;
using Xunit;
using TaoOls = MiroviaTune.Tests.DuAn.TaoOls;

namespace MiroviaTune.Tests.UI.Xem;

/// <summary>Differences, refreshing the comparison, going to addresses and maps,
/// syncing the map list with the hexdump, marking the map and the bars.</summary>
[Collection("CuaSoThu")]
public class DieuHuongTests
{
    // Window ▸ Differences… lists every byte that differs from the Original; a row moves
    // the hexdump there and the cursor selects its row; View ▸ Differences jumps first/next/last.
    [Fact]
    public void KhacBiet_DanhSachVaNhay()
    {
        using var k = new KhungXem();
        CauHinh.HienTai.DongBoCoO = false;          // the cells stay bytes when the cursor enters a map
        k.Mo(KhungXem.MauNhieuDoi());
        k.Bam("Differences…");
        var kb = k.Doc<CuaSoKhacBiet>("_khacBiet");
        Assert.Equal(new[] { 0x40, 0x81, 0x83 }, kb.Hang.Select(d => d.DiaChi));
        Assert.Equal((255.0, 127.0), (kb.Hang[0].Goc, kb.Hang[0].BanXem));
        _ = kb.Bang.Handle;
        kb.Bang.SelectedIndices.Add(2);
        CuaSoThu.Cho();
        Assert.Equal(0x83, k.Hex.CursorOffset);
        k.DatConTro(0x81);
        Assert.Equal(new[] { 1 }, kb.Bang.SelectedIndices.Cast<int>());

        k.Bam("- first", "&View");
        Assert.Equal(0x40, k.Hex.CursorOffset);
        k.Bam("- next", "&View");
        Assert.Equal(0x81, k.Hex.CursorOffset);
        k.Bam("- last", "&View");
        Assert.Equal(0x83, k.Hex.CursorOffset);
        k.Bam("- next", "&View");
        Assert.Equal(0x83, k.Hex.CursorOffset);
        Assert.Equal("No more differences from the Original in that direction.", k.TrangThai);
    }

    // Refresh comparison recalculates the colours and the map list from the open data and
    // keeps the chosen reference version and the map list's selection.
    [Fact]
    public void LamMoiSoSanh_GiuMoc()
    {
        using var k = new KhungXem();
        var t = TaoOls.Mau();
        var anh2 = (byte[])t.Version[1].Anh.Clone();
        anh2[0x81] = 0x33;
        t.Version.Add(("Stage 2", "", anh2));
        k.Mo(t);
        k.F.HopMocThay = h => { _ = h.Cay.Handle; h.Cay.SelectedNode = CheDoXemTests.NutMoc(h.Cay.Nodes, "Stage 1"); return DialogResult.OK; };
        k.Bam("Choose reference version…");
        k.DatConTro(0x80);
        k.Bam("Open map");
        var nut = k.Doc<TreeView>("_tree").SelectedNode;
        var cay = k.Doc<TreeView>("_tree");

        var lamMoi = k.Doc<ToolStrip>("_thanh").Items.Cast<ToolStripItem>().Single(b => b.ToolTipText?.StartsWith("Refresh comparison") == true);
        lamMoi.PerformClick();
        CuaSoThu.Cho();
        Assert.Contains("Comparison refreshed from open data; references and offset kept.", k.NhatKy);
        Assert.Equal(0, k.O(0x40).Doi);
        Assert.NotEqual(0, k.O(0x81).Doi);
        Assert.Same(k.Map("Curve"), cay.SelectedNode?.Tag);
        Assert.NotSame(nut, cay.SelectedNode);
    }

    // Go to address (dialog, relative "+", clipboard) and Jump to address from hexdump,
    // which reads the cell as an address in either byte order.
    [Fact]
    public void DiToi_HopClipboardVaConTro()
    {
        using var k = new KhungXem();
        var t = KhungXem.MauNhieuDoi();
        foreach (var (_, _, anh) in t.Version) anh[0xB7] = 0xA0;       // 00 00 00 A0 at 0xB4
        k.Mo(t);
        k.F.HopDiToiThay = h => { h.DiToi.Text = "80"; return DialogResult.OK; };
        k.Bam("&Go to address…");
        Assert.Equal(0x80, k.Hex.CursorOffset);
        k.F.HopDiToiThay = h => { h.DiToi.Text = "+34"; return DialogResult.OK; };
        k.Bam("&Go to address…");
        Assert.Equal(0xB4, k.Hex.CursorOffset);
        Assert.Equal(new[] { "+34", "80" }, CauHinh.HienTai.DiToiLichSu!.Take(2));

        k.Bam("Jump to address from hexdump");
        Assert.Equal(0xA0, k.Hex.CursorOffset);
        Assert.Contains("0x000000A0", k.TrangThai);

        k.F.LayClipboardThay = () => new DataObject(DataFormats.UnicodeText, " 0x40 ");
        Assert.StartsWith("Go to ", k.F.DiToiTuClipboard());
        Assert.Equal(0x40, k.Hex.CursorOffset);
    }

    // Find ▸ Next map / Previous map step through the maps by address and wrap around.
    [Fact]
    public void BuocMap_TheoDiaChiVaVongLai()
    {
        using var k = new KhungXem();
        k.Mo();
        var cay = k.Doc<TreeView>("_tree");
        k.Bam("Next map");
        Assert.Same(k.Map("Tbl"), cay.SelectedNode.Tag);
        k.Bam("Next map");
        k.Bam("Next map");
        Assert.Same(k.Map("Value"), cay.SelectedNode.Tag);
        k.Bam("Next map");
        Assert.Same(k.Map("Tbl"), cay.SelectedNode.Tag);
        k.Bam("Previous map");
        Assert.Same(k.Map("Value"), cay.SelectedNode.Tag);
        Assert.Contains(k.NhatKy, l => l.StartsWith("Previous map: Value @ "));
    }

    // View ▸ Sync cursors… "For all maps" is kept in the configuration; then moving the
    // hexdump cursor selects the map there in the list, and clicking a map moves the cursor.
    [Fact]
    public void DongBo_CayVaHex()
    {
        using var k = new KhungXem();
        k.Mo();
        k.F.HopDongBoThay = h => { h.MoiMap.Checked = true; return DialogResult.OK; };
        k.Bam("Sync cursors…");
        Assert.Equal(2, CauHinh.HienTai.DongBoCay);
        var cay = k.Doc<TreeView>("_tree");
        k.DatConTro(0x81);
        Assert.Same(k.Map("Curve"), cay.SelectedNode?.Tag);
        var tbl = k.Doc<Dictionary<OlsMap, TreeNode>>("_node")[k.Map("Tbl")];
        k.F.DongBoHexTheoCay(tbl, MouseButtons.Left, Keys.None);
        Assert.Equal(0x40, k.Hex.CursorOffset);
    }

    // Mark current map turns the red border of the map at the cursor off and on again in
    // every open project (the item's check follows); Status bar hides and shows the status bar.
    [Fact]
    public void DanhDauMap_VaThanhTrangThai()
    {
        using var k = new KhungXem();
        k.Mo();
        k.Mo(ten: "hai.ols");
        var duAn = k.Doc<List<DuAnMo>>("_cacDuAn");
        Assert.Equal(2, duAn.Count);
        bool bat = k.Doc<bool>("_danhDauMap");
        foreach (var lan in new[] { !bat, bat })
        {
            k.Bam("Mark current map");
            Assert.All(duAn, d => Assert.Equal(lan, ((HexView)d.Doc("_hex")!).DanhDauMapHienTai));
            k.MoMenu("&View");
            Assert.Equal(lan, k.Muc("Mark current map").Checked);
        }

        var tt = k.Doc<StatusStrip>("_status");
        k.Bam("Status bar");
        Assert.False(tt.Visible);
        k.Bam("Status bar");
        Assert.True(tt.Visible);
    }
}
