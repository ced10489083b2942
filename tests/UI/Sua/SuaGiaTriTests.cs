using BeltaNix.App;
using MiroviaTune.Tests.ChuongTrinh;
using SolbeVel.Map;
using Xunit;

namespace MiroviaTune.Tests.UI.Sua;

/// <summary>Value edits in the map table and the hexdump. Without a
/// licence each write stops at "Edit data" with nothing changed; the read-only parts (selecting
/// within a limit, the command line's jumps and ranges, finding) work fully.</summary>
[Collection("UI.Sua")]
public class SuaGiaTriTests
{
    static readonly string SuaDuLieu = BanSua.LyDo("Edit data");

    static string O(BanSua b, int r, int c) => Convert.ToString(b.Bang.Rows[r].Cells[c + 1].Value)!;

    // A value typed into a cell is refused and the cell shows its value again; the
    // Apply bar stops at the gate too.
    [Fact]
    public void SuaOTrongBang_VaThanhApply_BiTuChoi()
    {
        using var b = new BanSua();
        var truoc = (byte[])b.Anh.Clone();
        b.MoMap("Tbl", (1, 1));
        b.Bang.BeginEdit(true);
        b.Bang.EditingControl.Text = "99";
        b.Bang.EndEdit();
        Assert.Equal(SuaDuLieu, b.TrangThai);
        Assert.Equal("15.00", O(b, 1, 1));
        var apply = b.C.Doc<TextBox>("_amount").Parent!.Controls.OfType<Button>().First(x => x.Text == "Apply");
        Assert.Throws<KhoaGhiException>(() => apply.PerformClick());
        Assert.Equal(truoc, b.Anh);
    }

    // Inplace Edit opens the editor on the cursor cell with its value; Enter writes
    // through the gate and is refused.
    [Fact]
    public void SuaTaiChoHex_BiTuChoi()
    {
        using var b = new BanSua();
        b.ChonHex(0x11, 0x11);
        b.Menu("&Inplace Edit");
        var o = b.F.OSuaTaiChoHex!;
        Assert.Equal("20", o.Text);
        o.Text = "99";
        Assert.Throws<KhoaGhiException>(() => b.F.DongSuaTaiChoHex(true));
        Assert.Null(b.F.OSuaTaiChoHex);
        Assert.Equal(20, b.Anh[0x11]);
        Assert.Equal(SuaDuLieu, b.TrangThai);
    }

    // Value + 1 on hexdump cells and − on table cells are refused.
    [Fact]
    public void CongTruMot_BiTuChoi()
    {
        using var b = new BanSua();
        var truoc = (byte[])b.Anh.Clone();
        b.ChonHex(0x10, 0x11);
        Assert.Throws<KhoaGhiException>(() => b.Menu("Value &+ 1"));
        b.MoMap("Tbl", (2, 3));
        Assert.Throws<KhoaGhiException>(() => b.F.PhimLenhBang('-'));
        Assert.Equal(SuaDuLieu, b.TrangThai);
        Assert.Equal(truoc, b.Anh);
        Assert.Equal("45.00", O(b, 2, 3));
    }

    // Change absolute and by edit in the map window, relative in the hexdump — all
    // refused; "/" in the hexdump says it is not supported there.
    [Fact]
    public void DoiTuyetDoi_TuongDoi_TheoSua_BiTuChoi()
    {
        using var b = new BanSua();
        var truoc = (byte[])b.Anh.Clone();
        b.MoMap("Tbl", (1, 1), (1, 2));
        b.F.HopDoiTuyetDoiThay = h => { h.Hien.Text = "50"; return DialogResult.OK; };
        b.Menu("Change a&bsolute…");
        Assert.Equal(SuaDuLieu, b.TrangThai);
        Assert.Equal("15.00", O(b, 1, 1));
        b.F.HopDoiTheoSuaThay = h => { h.TatCa.Text = "10"; return DialogResult.OK; };
        b.C.Doc<ToolStripStatusLabel>("_stMsg").Text = "";
        b.Menu("Change by &edit…");
        Assert.Equal(SuaDuLieu, b.TrangThai);
        b.ChonHex(0x10, 0x11);
        b.F.HopDoiTuongDoiThay = h => { h.W.Text = "10"; return DialogResult.OK; };
        Assert.Throws<KhoaGhiException>(() => b.Menu("Change re&lative…"));
        b.F.PhimLenhHex('/');
        Assert.Equal("Change by edit… (/) in the hexdump — not supported yet; use it in the map window.", b.TrangThai);
        Assert.Equal(truoc, b.Anh);
    }

    // Original value on the changed byte of Tbl is refused; the byte stays 0x7F.
    [Fact]
    public void GiaTriGoc_BiTuChoi()
    {
        using var b = new BanSua();
        b.ChonHex(0x40, 0x41);
        Assert.Throws<KhoaGhiException>(() => b.Menu("&Original value"));
        Assert.Equal(0x7F, b.Anh[0x40]);
        Assert.Equal(SuaDuLieu, b.TrangThai);
    }

    // A Maximum limit is refused; selecting the cells within a limit works.
    [Fact]
    public void LamTronGioiHan_BiTuChoi_ChonTrongGioiHan()
    {
        using var b = new BanSua();
        var truoc = (byte[])b.Anh.Clone();
        b.MoMap("Tbl", (0, 0), (0, 1));
        b.F.HopLamTronThay = h => { h.OHam.SelectedIndex = 3; h.OGiaTri.Text = "100"; return DialogResult.OK; };
        Assert.Throws<KhoaGhiException>(() => b.F.DoRoundLimitChoTest());
        Assert.Equal(truoc, b.Anh);
        b.Bang.ClearSelection();
        b.F.HopLamTronThay = h => { h.OHam.SelectedIndex = 3; h.OGiaTri.Text = "10"; return DialogResult.Yes; };
        b.F.DoRoundLimitChoTest();
        var chon = b.Bang.SelectedCells.Cast<DataGridViewCell>().Select(x => (x.RowIndex, x.ColumnIndex - 1)).OrderBy(x => x);
        Assert.Equal(new[] { (0, 1), (0, 2), (0, 3), (1, 0) }, chon);
    }

    // Smooth on a 2×2 block is refused.
    [Fact]
    public void LamMin_BiTuChoi()
    {
        using var b = new BanSua();
        var truoc = (byte[])b.Anh.Clone();
        b.MoMap("Tbl", (1, 1), (1, 2), (2, 1), (2, 2));
        b.F.HopSmoothThay = h => { h.CuongDo.Text = "50"; return DialogResult.OK; };
        Assert.Throws<KhoaGhiException>(() => b.F.DoSmoothChoTest());
        Assert.Equal(truoc, b.Anh);
        Assert.Equal(SuaDuLieu, b.TrangThai);
    }

    // Interpolate on the 3×3 block is refused.
    [Fact]
    public void NoiSuy_BiTuChoi()
    {
        using var b = new BanSua();
        var truoc = (byte[])b.Anh.Clone();
        b.MoMap("Tbl", Enumerable.Range(0, 3).SelectMany(r => new[] { (r, 1), (r, 2), (r, 3) }).ToArray());
        b.F.HopNoiSuyThay = h => { h.BonGoc.Checked = true; return DialogResult.OK; };
        Assert.Throws<KhoaGhiException>(() => b.F.DoInterpolateChoTest());
        Assert.Equal(truoc, b.Anh);
        Assert.Equal(SuaDuLieu, b.TrangThai);
    }

    // Removing a column writes the X axis first: refused, map and axis unchanged.
    [Fact]
    public void BoHangCot_BiTuChoi()
    {
        using var b = new BanSua();
        var truoc = (byte[])b.Anh.Clone();
        b.MoMap("Tbl", (0, 0));
        b.F.HopBoHangCotThay = h => { h.BoCot.Checked = true; h.TrucMoi.Text = "50"; return DialogResult.OK; };
        b.Menu("Remo&ve row / column…");
        Assert.Equal(SuaDuLieu, b.TrangThai);
        Assert.Equal(truoc, b.Anh);
        Assert.Equal((3, 4), (b.Map("Tbl").Rows, b.Map("Tbl").Cols));
    }

    // Again with nothing to repeat says so; after a refused Change absolute it repeats
    // that edit, refused again.
    [Fact]
    public void LapLai_BiTuChoi()
    {
        using var b = new BanSua();
        var truoc = (byte[])b.Anh.Clone();
        b.MoMap("Tbl", (1, 1));
        b.Menu("Again");
        Assert.Equal("Again — no edit to repeat yet.", b.TrangThai);
        b.F.HopDoiTuyetDoiThay = h => { h.Hien.Text = "50"; return DialogResult.OK; };
        b.Menu("Change a&bsolute…");
        b.C.Doc<ToolStripStatusLabel>("_stMsg").Text = "";
        b.Menu("Again");
        Assert.Equal(SuaDuLieu, b.TrangThai);
        Assert.Equal(truoc, b.Anh);
    }

    // "As text…" and the "Copy as text … to" entries have no action and stay greyed.
    [Fact]
    public void DangChu_KhongCoViec()
    {
        using var b = new BanSua();
        b.Menu("&Edit");
        var muc = b.F.MenuBenPhai().Items.OfType<ToolStripMenuItem>().Where(x => x.Name.StartsWith("As te") || x.Name.StartsWith("…to"))
            .Prepend(b.Muc("As te&xt…")).ToList();
        Assert.Equal(6, muc.Count);
        Assert.All(muc, x => Assert.False(x.Enabled));
    }

    // Sign hexdump and QuickFix are not available.
    [Fact]
    public void KyHexdump_QuickFix_ChuaCo()
    {
        using var b = new BanSua();
        b.Menu("&Edit");
        foreach (var ten in new[] { "Si&gn hexdump…", "QuickFix…" })
        {
            var mi = b.Muc(ten);
            Assert.False(mi.Enabled);
            Assert.Equal("Not available yet.", mi.ToolTipText);
        }
    }

    // "Edit multiple maps" on the maps under a hexdump selection (Tbl, Curve): both are
    // refused one by one, nothing changes.
    [Fact]
    public void SuaNhieuMap_BiTuChoi()
    {
        using var b = new BanSua();
        var truoc = (byte[])b.Anh.Clone();
        b.ChonHex(0x40, 0x83);
        b.F.HopSuaNhieuMapThay = h => { h.Cong.Checked = true; h.OCong.Text = "1"; return DialogResult.OK; };
        b.F.SuaNhieuMapTuHexdump();
        Assert.StartsWith("Edit multiple maps: 0/2 maps changed", b.TrangThai);
        foreach (var ten in new[] { "Tbl", "Curve" })
            Assert.Contains("map \"" + ten + "\": not written — Edit data: " + SuaDuLieu, b.TrangThai);
        Assert.Equal(truoc, b.Anh);
    }

    // The command line bar jumps, selects a range and opens a map by name; "+5" on the
    // selection is refused.
    [Fact]
    public void DongLenh_Nhay_Chon_MoMap_TinhBiTuChoi()
    {
        using var b = new BanSua();
        var truoc = (byte[])b.Anh.Clone();
        b.F.DaoDongLenh();
        Assert.True(b.F.DongLenhDangHien);
        var o = b.C.Doc<TextBox>("_oDongLenh");
        var go = o.Parent!.Controls.OfType<Button>().Single(x => x.Text == "Go!");
        void Chay(string lenh) { o.Text = lenh; go.PerformClick(); }
        Chay(":80");
        Assert.Equal(0x80, b.Hex.CursorOffset);
        Chay(":+10");
        Assert.Equal(0x90, b.Hex.CursorOffset);
        Chay("1F..10");
        Assert.Equal((0x10L, 0x1FL), b.Hex.VungChon);
        Assert.Contains("selected", b.TrangThai);
        Assert.Throws<KhoaGhiException>(() => Chay("+5"));
        Assert.Equal(truoc, b.Anh);
        Assert.Equal(SuaDuLieu, b.TrangThai);
        Chay("Curve");
        Assert.Same(b.Map("Curve"), b.C.Doc<OlsMap>("_cur"));
    }

    // Find with Replace finds 20 at 0x11, Replace is refused; in the Original it is
    // not offered at all.
    [Fact]
    public void TimThay_BiTuChoi()
    {
        using var b = new BanSua();
        var truoc = (byte[])b.Anh.Clone();
        b.ChonHex(0, 0);
        b.Hex.Chon(0, 0);
        b.F.PhimLenhHex('s');
        var s = b.C.Doc<MapSearchForm>("_search");
        s.The.SelectedIndex = 0;
        s.OTim.Text = "20";
        s.ThayCo.Checked = true;
        s.OThay.Text = "21";
        s.BamOk();
        Assert.Equal(0x11, b.Hex.CursorOffset);
        Assert.Throws<KhoaGhiException>(() => s.BamThay());
        Assert.Equal(SuaDuLieu, b.TrangThai);
        Assert.Equal(truoc, b.Anh);
        s.TrongGoc.Checked = true;
        s.BamOk();
        Assert.Equal(0x11, b.Hex.CursorOffset);
        Assert.Equal("Searching in the Original — it cannot be replaced there.", s.ThayMot());
    }
}
