using System.Windows.Forms;
using BeltaNix.App;
using MiroviaTune.Tests.ChuongTrinh;
using SolbeVel.Map;
using Xunit;

namespace MiroviaTune.Tests.UI.Map;

/// <summary>Maps, annotations, checksums and scripts through the real window.</summary>
[Collection("UI.Map")]
public class MapTests
{
    // No model service here, so the assistant's Help entry and toolbar button are left out;
    // a proposal the user confirms still reaches the licence gate, which refuses it: nothing written,
    // and the status line keeps the licence's reason.
    [Fact]
    public void TroLy_KhongCoMuc_DeXuatDungOCongGiayPhep()
    {
        using var b = new BanThu();
        b.MoMau();
        Assert.Throws<KeyNotFoundException>(() => b.Muc("AI assistant"));
        Assert.Null(b.C.Doc<ToolStripButton?>("_nutTroLy"));
        b.F.SelectMap(b.Map("Tbl"), true);
        var truoc = b.Anh;
        HopThaoTacTroLy? hop = null;
        HopThaoTacTroLy.Thay = h => { hop = h; return DialogResult.OK; };
        try
        {
            var kq = b.F.XemVaApDeXuat("{\"id\":\"0x40\",\"ops\":[{\"op\":\"add\",\"value\":1}]}");
            Assert.NotNull(hop);
            Assert.Contains("\"not_applied\"", kq);
        }
        finally { HopThaoTacTroLy.Thay = null!; }
        Assert.Equal(truoc, b.Anh);
        Assert.Equal("AI assistant: Not applied — " + GiayPhepApp.Hoi("AI assistant: apply proposal").Cau, b.TrangThai);
    }

    // A map opens from the hexdump cursor and from the map list, a second double-click
    // closes it, Close all map windows closes the rest and the hexdump becomes active again.
    [Fact]
    public void CuaSoMap_MoDongVaKichHoatHex()
    {
        using var b = new BanThu();
        b.MoMau();
        var panes = b.C.Doc<System.Collections.IList>("_panes");
        b.Hex.GotoOffset(0x40);
        b.Bam("Open map");
        Assert.Same(b.Map("Tbl"), b.C.Doc<OlsMap>("_cur"));
        Assert.Equal(1, b.C.Doc<int>("_page"));
        var curve = TimNut(b, "Curve");
        b.Goi("DaoCuaSoCay", curve);
        Assert.Equal(2, panes.Count);
        b.Goi("DaoCuaSoCay", curve);
        Assert.Equal(1, panes.Count);
        b.Bam("Close all map windows");
        Assert.Empty(panes);
        Assert.StartsWith("Closed 1 map window(s)", b.TrangThai);
        b.Bam("Activate Hexdump window");
        Assert.Equal(0, b.C.Doc<int>("_page"));
        Assert.False(b.Muc("Insert new &Hexdump").Enabled);
    }

    // The table fills its map window; after Maximize and Optimal size every cell is shown.
    [Fact]
    public void CuaSoMap_BangLapDayVaKichThuocToiUu()
    {
        using var b = new BanThu();
        b.MoMau();
        b.F.SelectMap(b.Map("Tbl"), true);
        CuaSoThu.Cho();
        var p = b.C.Doc<MapEditorForm.MapPane>("_active");
        var g = p.Grid;
        Assert.Equal(p.ClientSize.Width - p.Padding.Right, g.Right + g.Margin.Right);
        Assert.Equal(p.ClientSize.Height - p.Padding.Bottom, g.Bottom + g.Margin.Bottom);
        b.Bam("Maximize");
        b.Bam("Optimal size");
        Assert.Equal("Optimal size — the map window now shows every cell.", b.TrangThai);
        Assert.Equal(g.Rows.Count, g.DisplayedRowCount(false));
        Assert.Equal(g.Columns.Count, g.DisplayedColumnCount(false));
    }

    // A selection that crosses rows unaligned asks for the shape; the chosen 4 x 4 becomes a
    // new map definition in My maps, and no byte changes.
    [Fact]
    public void ChonThanhMap_HopTaoMap_ThemDinhNghia()
    {
        using var b = new BanThu();
        b.MoMau();
        var truoc = b.Anh;
        b.Hex.Chon(0x22, 0x31);
        b.F.HopTaoMapThay = h => { h.Cot.Value = 4; h.Hang.Value = 4; return h.BamOk() == null ? DialogResult.OK : DialogResult.Cancel; };
        b.Bam("Selection -> &Map");
        var m = b.Pr.Maps.Last();
        Assert.Equal((0x22u, 4, 4, 0), (m.Addr, m.Cols, m.Rows, m.Gen));
        Assert.StartsWith("Created map \"Map\" 4 x 4 at 0x000022.", b.TrangThai);
        Assert.Contains(b.Cay(), d => d.EndsWith("000022  Map"));
        Assert.Equal(truoc, b.Anh);
    }

    // Insert new Map opens the properties of a default map; what the user types there is
    // the new map, added to My maps and opened.
    [Fact]
    public void ChenMapMoi_TheoThuocTinhNhapVao()
    {
        using var b = new BanThu();
        b.MoMau();
        b.F.HopMapMoiThay = h =>
        {
            h.Ten.Text = "Neu"; h.DiaChi.Text = "20"; h.Cot.Value = 4; h.Hang.Value = 2;
            return h.BamOk() == null ? DialogResult.OK : DialogResult.Cancel;
        };
        b.Bam("Insert new &Map");
        var m = b.Map("Neu");
        Assert.Equal((0x20u, 4, 2), (m.Addr, m.Cols, m.Rows));
        Assert.Same(m, b.C.Doc<OlsMap>("_cur"));
        Assert.StartsWith("Inserted map \"Neu\" 4 x 2 at 0x000020.", b.TrangThai);
    }

    // Properties on a free hexdump cell changes the hexdump's columns at once; on a map of
    // the .ols the write of the new name is refused at the licence gate and the map keeps its name.
    [Fact]
    public void ThuocTinh_HexDoiCot_MapDungOCongGiayPhep()
    {
        using var b = new BanThu();
        b.MoMau();
        b.Hex.GotoOffset(0x30);
        b.F.HopThuocTinhHexThay = h => { h.Columns.Value = 8; return DialogResult.OK; };
        b.Bam("Properties: &Window…");
        Assert.Equal(8, b.Hex.PerRow);

        string? loi = null;
        b.F.HopThuocTinhMapThay = h => { h.BaoThay = s => loi = s; h.Ten.Text = "Neu"; h.BamOk(); };
        b.Hex.GotoOffset(0x40);
        b.Bam("Properties: &Window…");
        Assert.Equal(GiayPhepApp.Hoi("Edit data").Cau, loi);
        Assert.Equal("Tbl", b.Pr.Maps[0].Name);
    }

    // Delete map asks first; for a map of the .ols the licence refuses with its reason and
    // nothing is deleted.
    [Fact]
    public void XoaMap_HoiRoiDungOCongGiayPhep()
    {
        using var b = new BanThu();
        b.MoMau();
        string? hoi = null;
        b.F.HoiXoaMapThay = c => { hoi = c; return DialogResult.Yes; };
        b.Hex.GotoOffset(0x40);
        b.Bam("Delete m&ap");
        Assert.Equal("Are you sure that you want to delete this map?\nTbl: 3x4 (16 Bit)", hoi);
        Assert.Equal(GiayPhepApp.Hoi("Delete map").Cau, b.TrangThai);
        Assert.Equal(3, b.Pr.Maps.Count);
    }

    // Hide map (hexdump right-click) takes the map out of the list for the session; with
    // Hiding active off it shows again, and the menu then offers Show map.
    [Fact]
    public void AnMap_KhoiDanhSachRoiHienLai()
    {
        using var b = new BanThu();
        b.MoMau();
        b.Hex.GotoOffset(0x80);
        Click(b.F.MenuDuLieu(), "Hide map");
        Assert.DoesNotContain(b.Cay(), d => d.EndsWith("Curve"));
        Assert.Contains("session only", b.TrangThai);
        b.F.DaoHidingActive();
        Assert.Contains(b.Cay(), d => d.EndsWith("Curve"));
        Click(b.F.MenuDuLieu(), "Show map");
        b.F.DaoHidingActive();
        Assert.Contains(b.Cay(), d => d.EndsWith("Curve"));
    }

    // With a potential map found, Detect map moves the cursor onto it, and Display map
    // optimally switches the hexdump to its columns, cell size and byte order.
    [Fact]
    public void TimMapTaiConTro_NhayVaHienToiUu()
    {
        using var b = new BanThu();
        b.Mo("md.bin", AnhMoTa());
        b.Bam("Restart background map search");
        Assert.True(CuaSoThu.ChoDen(() => b.Pr.Maps.Count == 1));
        b.Hex.GotoOffset(0);
        b.Bam("Detect map");
        Assert.Equal(0x80, b.Hex.CursorOffset);
        Assert.StartsWith("Detect map: potential map at 0x000080 — 3x2, 16 bit (1 / 1).", b.TrangThai);
        Click(b.F.MenuDuLieu(), "Display map optimally");
        Assert.Equal((2, 6, false, 0x80L % 6), (b.Hex.Elem, b.Hex.PerRow, b.Hex.Be, b.Hex.Goc));   // the map starts a row
    }

    // The background map search puts what it finds under Potential maps; run again, it
    // replaces its own results and keeps a map the user made.
    [Fact]
    public void TimMapNen_ThayKetQuaCuGiuMapNguoiDung()
    {
        using var b = new BanThu();
        b.Mo("md.bin", AnhMoTa());
        b.Hex.Chon(0xC0, 0xCF);
        b.Bam("Selection -> &Map");
        for (int lan = 0; lan < 2; lan++)
        {
            b.NhatKy.Clear();
            b.Bam("Restart background map search");
            Assert.True(CuaSoThu.ChoDen(() => b.NhatKy.Any(l => l.Contains("found 1 tables"))));
            CuaSoThu.Cho();
        }
        Assert.Equal(new[] { (0xC0u, 0), (0x80u, 1) }, b.Pr.Maps.Select(m => (m.Addr, m.Gen)));
        Assert.Contains(b.Cay(), d => d.StartsWith("Potential maps"));
    }

    // Parallel maps finds the copies of the open map at even spacing; Accept adds them to
    // My maps as ordinary maps.
    [Fact]
    public void MapSongSong_TimBanSaoVaNhan()
    {
        using var b = new BanThu();
        var nhan = MoMapSongSong(b);
        Assert.Equal("Accept 3 new maps into the list", nhan.Text);
        using (new TraLoiHop(DialogResult.Yes)) { nhan.PerformClick(); CuaSoThu.Cho(); }
        Assert.Equal(new[] { ("Map", 0x40u), ("Map #2", 0x50u), ("Map #3", 0x60u), ("Map #4", 0x70u) },
            b.Pr.Maps.Select(m => (m.Name, m.Addr)));
        Assert.All(b.Pr.Maps, m => Assert.Equal(0, m.Gen));
    }

    // A click on the bit width button opens its filter menu under it; the filter, the
    // search field and the sort by name act on the list; Off brings every map back.
    [Fact]
    public void DanhSachMap_LocTimSapXep()
    {
        using var b = new BanThu();
        b.MoMau();
        b.F.Location = System.Drawing.Point.Empty; // on a screen narrower than the window a menu is kept on it
        CuaSoThu.Cho();
        var nut = b.C.Doc<ToolStripButton[]>("_nutLoc")[0];
        nut.PerformClick();
        var menu = b.C.Doc<ContextMenuStrip>("_menuLoc");
        Assert.True(menu.Visible);
        Assert.Equal(nut.Owner.PointToScreen(new System.Drawing.Point(nut.Bounds.Left, nut.Bounds.Bottom)), menu.Location);
        menu.Items.OfType<ToolStripMenuItem>().Single(i => i.Text == "Bit width: Only 16 bit").PerformClick();
        Assert.Equal(new[] { "Tbl" }, TenMap(b));
        b.F.TatHetLoc();
        b.C.Doc<TextBox>("_filter").Text = "cur";
        Assert.True(CuaSoThu.ChoDen(() => TenMap(b).SequenceEqual(new[] { "Curve" })));
        b.F.TatHetLoc();
        Assert.True(CuaSoThu.ChoDen(() => TenMap(b).Count == 3));
        b.F.SapXepMapList(CotSapMap.Name);
        b.F.SapXepMapList(CotSapMap.Name);
        Assert.Equal(new[] { "Value", "Curve", "Tbl" }, TenMap(b));
    }

    // The folder menu's Select… picks the maps of the project that have changes, or those
    // that have none; Close all folders folds the folders, and the folder commands that do not
    // exist yet are greyed.
    [Fact]
    public void ThuMucMap_ChonVaDongMo()
    {
        using var b = new BanThu();
        b.MoMau();
        b.F.MoHetThuMuc();
        var fuel = TimDong(b.C.Doc<TreeView>("_tree").Nodes, n => n.Text.StartsWith("Fuel"))!;
        var menu = new ContextMenuStrip();
        b.Goi("DungMenuThuMucMap", menu, fuel);
        Assert.False(menu.Items.OfType<ToolStripMenuItem>().Single(i => i.Text == "New folder…").Enabled);
        b.F.HopChonMapThay = h => { h.TatCa.Checked = h.TrongDuAn.Checked = h.CoDoi.Checked = true; return DialogResult.OK; };
        Click(menu, "Select…");
        var chon = b.C.Doc<System.Collections.IEnumerable>("_chonCay").Cast<TreeNode>().Select(n => ((OlsMap)n.Tag).Name);
        Assert.Equal(new[] { "Tbl" }, chon);
        b.F.HopChonMapThay = h => { h.CoDoi.Checked = false; h.KhongDoi.Checked = true; return DialogResult.OK; };
        Click(menu, "Select…");
        Assert.Equal(new[] { "Curve", "Value" }, chon);
        Click(menu, "Close all folders");
        Assert.False(fuel.IsExpanded);
    }

    // In a MIROVIA project a marker is set at the cursor and Next marker finds it; a new
    // comment the user typed is refused at the licence gate and not stored.
    [Fact]
    public void GhiChuVaMarker_DatTimVaCongGiayPhep()
    {
        using var b = new BanThu();
        var h = TepDuAn.TaoTuAnh(new byte[0x100], "Rieng", "test");
        var path = b.C.Tam["r.rignostune"];
        TepDuAn.Luu(path, h);
        b.F.OpenPathSync(path);
        CuaSoThu.Cho();
        b.Hex.GotoOffset(0x20);
        b.Bam("Insert/delete marker");
        Assert.Equal("Insert marker at 0x000020.", b.TrangThai);
        b.Hex.GotoOffset(0);
        b.Bam("Next marker");
        Assert.Equal(0x20, b.Hex.CursorOffset);
        b.F.HopSuaGhiChuThay = f => { f.Chu.Text = "Note"; return DialogResult.OK; };
        b.Hex.GotoOffset(0x30);
        b.Bam("&Insert / edit comment…");
        Assert.Equal("Comment editing was blocked by the licence.", b.TrangThai);
        Assert.Equal(new[] { (0x20u, true) }, b.Pr.GhiChu.Select(n => (n.Dau, n.LaMarker)));
    }

    // Project comment shows the project's stored comment with CR LF line breaks; asked again,
    // the same floating window is refreshed instead of a second one.
    [Fact]
    public void GhiChuDuAn_HienVaDungLaiHop()
    {
        using var b = new BanThu();
        var ols = MiroviaTune.Tests.DuAn.TaoOls.Mau();
        ols.Header[25] = "Stage 1\nEGR off";
        b.Mo("thu.ols", ols.Dung());
        var hops = new List<HopGhiChuDuAn>();
        b.F.HienHopGhiChuThay = hops.Add;
        b.Bam("Project comment…");
        b.Bam("Project comment…");
        var hop = Assert.Single(hops);
        Assert.Equal("Stage 1\r\nEGR off", hop.MoTa.Text);
        hop.Dispose();
    }

    // Checksums on an image a family recognises reports the family and that it has no
    // algorithm (the chip says CS ?); on an image no family knows, "unknown is not wrong". No byte changes.
    [Fact]
    public void Checksum_BaoHoVaKhongRo()
    {
        using var b = new BanThu();
        b.Mo("p.bin", AnhPaccar());
        var truoc = b.Anh;
        b.Bam("C&hecksums…");
        Assert.Equal("PACCAR — recognised by \"PACCAR\" at 0x000300; no checksum algorithm for this family yet", b.TrangThai);
        Assert.Equal("CS ?", b.C.Doc<ToolStripStatusLabel>("_stCs").Text);
        Assert.Equal(truoc, b.Anh);
        b.Mo("k.bin", new byte[0x100]);
        b.Bam("C&hecksums…");
        Assert.StartsWith("No checksums available", b.TrangThai);
    }

    // Search checksum online finds the built-in plug-in that recognises the image, on this
    // computer, and logs what it found.
    [Fact]
    public void TimChecksum_NhanRaHo()
    {
        using var b = new BanThu();
        b.Mo("p.bin", AnhPaccar());
        (SolbeVel.Cs.Family, string, string)? thay = null;
        b.F.HopTimChecksumThay = h =>
        {
            var dong = h.Bang.Items.Cast<ListViewItem>().Single(i => i.SubItems[2].Text == "Recognises this data");
            thay = (h.Ho, dong.SubItems[1].Text, h.Mua.Text);
            return DialogResult.OK;
        };
        b.Bam("Search checksum o&nline…");
        Assert.Equal((SolbeVel.Cs.Family.Paccar, "PACCAR", "The search ran on this computer; nothing was sent."), thay);
        Assert.Contains(b.NhatKy, l => l.StartsWith("Search checksum: PACCAR"));
    }

    // Checksum ranges and Apply all checksums and patches stay disabled, each with its reason.
    [Fact]
    public void KhoangChecksum_KhongCo()
    {
        using var b = new BanThu();
        b.MoMau();
        foreach (var ten in new[] { "Checksum ranges…", "Apply all checksums and patches" })
            Assert.False(b.Muc(ten).Enabled, ten);
        Assert.Contains("not available", b.Muc("Apply all checksums and patches").ToolTipText);
    }

    // A script picked in the Scripts window that replaces bytes is previewed, then refused
    // at the licence gate with its reason; the image is unchanged.
    [Fact]
    public void Script_ThayByteDungOCongGiayPhep()
    {
        using var b = new BanThu();
        var anh = new byte[0x100];
        new byte[] { 1, 2, 3, 4 }.CopyTo(anh, 0x40);
        b.Mo("s.bin", anh);
        var tep = b.C.Tam["thu.Winolsskript"];
        File.WriteAllText(tep, string.Join("\r\n", "eKiemTraPhienBanScript 5.9.0.0", "eTuSau",
            "eTimNhom n1 uint8 0x40 0x100 0% \"1 2 3 4\"", "eSoDong n1",
            "eThay n1 uint8 0x40 elancan ethaythenguyen \"x 9 x x\"", "eBatSau", ""));
        b.F.ChonScriptThay = () => tep;
        b.F.HopKichBanThay = h => { BanThu.Nhan(h.MoFile); return h.DialogResult; };
        ScriptPlan? xem = null;
        b.F.HopScriptThay = h => { xem = h.KeHoach; return DialogResult.OK; };
        b.Bam("&Scripts…");
        Assert.Equal(9, xem!.Result![0x41]);
        Assert.Equal(GiayPhepApp.Hoi("Scripts").Cau, b.TrangThai);
        Assert.Equal(anh, b.Anh);
    }

    // Swap lines set to swap the bytes of each 16-bit word is used by Export: the file
    // written has every byte pair swapped, the open image does not.
    [Fact]
    public void HoanDuong_XuatFileDaDoiByte()
    {
        using var b = new BanThu();
        var anh = Enumerable.Range(0, 16).Select(i => (byte)i).ToArray();
        b.Mo("h.bin", anh);
        b.F.HopHoanDuongThay = h => { h.Bat.Checked = true; BanThu.Nhan(h.DoiByte); BanThu.Nhan(h.DongY); return h.DialogResult; };
        b.Bam("Swap lines…");
        Assert.StartsWith("Swap lines: on", b.TrangThai);
        var ra = b.C.Tam["ra.bin"];
        b.F.HopXuatFileThay = boi => { using var h = new HopXuatFile(boi); BanThu.Nhan(h.NutOk); return h.ThietLap; };
        b.F.ChonTenXuatThay = (_, _, _) => ra;
        b.Bam("&Export file…");
        Assert.Equal(anh.Select((_, i) => anh[i ^ 1]), File.ReadAllBytes(ra));
        Assert.Equal(anh, b.Anh);
    }

    // A proposal whose map changed while the user was confirming it is refused before the
    // licence is asked; the image keeps the other change only.
    [Fact]
    public void TroLy_MapDoiSauDeXuat_KhongGhi()
    {
        using var b = new BanThu();
        b.MoMau();
        b.F.SelectMap(b.Map("Tbl"), true);
        HopThaoTacTroLy.Thay = _ => { b.Pr.Image[0x41] ^= 0xFF; return DialogResult.OK; };
        try { Assert.Contains("\"not_applied\"", b.F.XemVaApDeXuat("{\"id\":\"0x40\",\"ops\":[{\"op\":\"add\",\"value\":1}]}")); }
        finally { HopThaoTacTroLy.Thay = null!; }
        Assert.Equal("AI assistant: The map changed since the proposal was made — nothing written. Ask the assistant again.", b.TrangThai);
    }

    // A script with a command MIROVIA Tune does not know is refused as a whole, with the
    // command named; nothing is applied.
    [Fact]
    public void Script_LenhChuaHoTro_KhongApGi()
    {
        using var b = new BanThu();
        b.MoMau();
        var truoc = b.Anh;
        var tep = b.C.Tam["x.Winolsskript"];
        File.WriteAllText(tep, "eKiemTraPhienBanScript 5.9.0.0\r\neKhongCo 1\r\n");
        string? chiTiet = null;
        b.F.BaoScriptThay = s => chiTiet = s;
        Assert.False(b.F.NhapScriptTu(tep));
        Assert.StartsWith("Scripts — not supported yet: 'eKhongCo'", b.TrangThai);
        Assert.Contains("eKhongCo", chiTiet);
        Assert.Equal(truoc, b.Anh);
        Assert.Equal(3, b.Pr.Maps.Count);
    }

    // A line table that uses an eprom bit twice is not accepted; the setting stays as it was.
    [Fact]
    public void HoanDuong_TrungBit_KhongNhan()
    {
        using var b = new BanThu();
        b.MoMau();
        b.F.HopHoanDuongThay = h => { h.Bat.Checked = true; h.Duong[1].SelectedIndex = 0; BanThu.Nhan(h.DongY); return h.DialogResult; };
        b.Bam("Swap lines…");
        Assert.False(b.F.HoanDuong.Bat);
        Assert.DoesNotContain(b.NhatKy, l => l.StartsWith("Swap lines"));
    }

    // A map made in this session (not in the file) needs the Edit data licence to be
    // deleted; refused here, it stays in the list.
    [Fact]
    public void XoaMapPhien_DungOEditData()
    {
        using var b = new BanThu();
        b.Mo("x.bin", new byte[0x100]);
        b.Hex.Chon(0x40, 0x4F);
        b.Bam("Selection -> &Map");
        b.F.HoiXoaMapThay = _ => DialogResult.Yes;
        b.Hex.GotoOffset(0x40);
        b.Bam("Delete m&ap");
        Assert.Equal(GiayPhepApp.Hoi("Edit data").Cau, b.TrangThai);
        Assert.Single(b.Pr.Maps);
    }

    // Outside a MIROVIA project the comment command is disabled and, if reached anyway,
    // refuses; no comment is stored.
    [Fact]
    public void GhiChu_NgoaiDuAnRieng_TuChoi()
    {
        using var b = new BanThu();
        b.MoMau();
        Assert.False(b.Muc("&Insert / edit comment…").Enabled);
        b.Goi("DoEditNote");
        Assert.Equal("Open a MIROVIA project to edit its comments.", b.TrangThai);
        Assert.Null(b.Pr.GhiChu);
    }

    // When another file is opened, the parallel maps found on the old image can no longer
    // be accepted (their addresses mean nothing on the new image).
    [Fact]
    public void MapSongSong_FileKhac_KhongNhanDuoc()
    {
        using var b = new BanThu();
        var nhan = MoMapSongSong(b);
        Assert.True(nhan.Enabled);
        b.Mo("k.bin", new byte[0x100]);
        Assert.Equal((false, "No new maps to accept"), (nhan.Enabled, nhan.Text));
    }

    /// <summary>
    /// Opens an image with four copies of one 16-byte table at 0x40, 0x50, 0x60, 0x70, makes the
    /// first a map, runs Parallel maps on it and returns the found maps' Accept button.
    /// </summary>
    static Button MoMapSongSong(BanThu b)
    {
        var anh = new byte[0x100];
        byte[] mau = { 3, 9, 1, 14, 7, 12, 5, 2, 16, 8, 11, 4, 15, 6, 10, 13 };
        for (int k = 0; k < 4; k++) mau.CopyTo(anh, 0x40 + 0x10 * k);
        b.Mo("ss.bin", anh);
        b.Hex.Chon(0x40, 0x4F);
        b.Bam("Selection -> &Map");
        b.F.SelectMap(b.Map("Map"), true);
        b.Bam("&Parallel maps…");
        return (Button)typeof(MapGroupForm).GetField("_btnAccept", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.GetValue(b.C.Doc<Form>("_group"))!;
    }

    static byte[] AnhPaccar()
    {
        var d = new byte[0x800];
        System.Text.Encoding.ASCII.GetBytes("ECU PACCAR MX13").CopyTo(d, 0x2FC);
        return d;
    }

    static byte[] AnhMoTa()
    {
        // A Siemens map descriptor: a 3 x 2 map of 16-bit cells at 0x80 with axes at 0x40 and 0x60.
        var d = new byte[0x100];
        void Le16(int o, int v) { d[o] = (byte)v; d[o + 1] = (byte)(v >> 8); }
        void Le32(int o, uint v) { for (int i = 0; i < 4; i++) d[o + i] = (byte)(v >> 8 * i); }
        void Truc(int o, params int[] v) { Le16(o, v.Length); for (int i = 0; i < v.Length; i++) Le16(o + 2 + 2 * i, v[i]); }
        Le32(0, 0xA0000040); Le32(4, 0xA0000060); Le32(8, 0xA0000080);
        Truc(0x40, 10, 20, 30); Truc(0x60, 5, 7);
        for (int i = 0; i < 6; i++) Le16(0x80 + 2 * i, 100 + i);
        for (int i = 0; i < 16; i++) d[0xC0 + i] = (byte)(i * 7);
        return d;
    }

    static List<string> TenMap(BanThu b)
    {
        b.F.MoHetThuMuc();
        var kq = new List<string>();
        void Di(TreeNodeCollection ns) { foreach (TreeNode n in ns) { if (n.Tag is OlsMap m) kq.Add(m.Name); Di(n.Nodes); } }
        Di(b.C.Doc<TreeView>("_tree").Nodes);
        return kq;
    }

    static TreeNode? TimDong(TreeNodeCollection ns, Func<TreeNode, bool> dk)
        => ns.Cast<TreeNode>().Select(n => dk(n) ? n : TimDong(n.Nodes, dk)).FirstOrDefault(n => n != null);

    static TreeNode TimNut(BanThu b, string ten)
    {
        b.F.MoHetThuMuc();
        TreeNode? Tim(TreeNodeCollection ns) => ns.Cast<TreeNode>().Select(n => n.Tag is OlsMap m && m.Name == ten ? n : Tim(n.Nodes)).FirstOrDefault(n => n != null);
        return Tim(b.C.Doc<TreeView>("_tree").Nodes)!;
    }

    static void Click(ContextMenuStrip menu, string ten)
    {
        menu.Items.OfType<ToolStripMenuItem>().Single(i => i.Text == ten).PerformClick();
        CuaSoThu.Cho();
    }
}
