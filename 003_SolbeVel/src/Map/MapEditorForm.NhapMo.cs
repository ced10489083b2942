using System.IO;
using System.Text.Json;
using BeltaNix.App;
using SolbeVel.DinhDang;
using SolbeVel.SoSanh;

namespace SolbeVel.Map;

/// <summary>Opening and importing (definitions, a directory, .ecfg), going to an address, the
/// Differences list, pasting properties in the map list and the map list's menu for one map.</summary>
internal sealed partial class MapEditorForm
{
    // Test hooks: each stands in for its dialog or message box; null in the program.
    internal Func<HopMoDuAn, DialogResult>? HopMoDuAnThay;
    /// <summary>Script files (opened by OpenAny) carry the script dialog's extension.</summary>
    private const string DUOI_SCRIPT = HopKichBan.DuoiScript;
    internal Func<string, string?>? ChonFileNhapThay;
    internal Func<HopNhapFile, DialogResult>? HopNhapFileThay;
    internal Func<HopNhapDamos, DialogResult>? HopNhapDamosThay;
    internal Func<HopNhapDinhNghia, DialogResult>? HopNhapDinhNghiaThay;
    internal Func<HopNhapThuMuc, DialogResult>? HopNhapThuMucThay;
    internal Func<HopDiToi, DialogResult>? HopDiToiThay;
    internal Func<string, DialogResult>? HoiTrungThay;
    internal Func<string, bool, bool>? HoiLechKhungThay;
    internal Action<string>? BaoA2lThay;

    /// <summary>Go to address: "+ Offset" is remembered between openings of the dialog.</summary>
    private bool _congOffset;
    /// <summary>The options of the last directory import.</summary>
    private TuyChonNhapThuMuc? _tuyChonNhapThuMuc;
    /// <summary>Maps found by the last .ecfg import's name search.</summary>
    private readonly List<OlsMap> _mapSuche = new();

    /// <summary>Ctrl+U / U: the Differences list against the reference, docked under the work area.
    /// A row jumps there, the quick-edit buttons change the chosen cells as one undo step.</summary>
    internal void MoKhacBiet()
    {
        if (_pr?.Image is not { Length: > 0 }) { Bao("Differences — open a project first."); return; }
        if (Moc == null) { Bao("This file has no Original version — no differences to list."); return; }
        if (_khacBiet == null || _khacBiet.IsDisposed)
        {
            var kb = _khacBiet = new CuaSoKhacBiet();
            kb.TenMapTaiDiaChi = dc => _pr?.Maps.FirstOrDefault(m => dc >= m.Addr && dc < (long)m.Addr + m.ByteLen)?.Name!;
            kb.ChonHang += (tu, den) =>
            {
                if (_pr?.Image is not { } anh || tu < 0 || tu >= anh.Length) return;
                ShowPage(0);
                _hex.GotoOffset(tu, (int)Math.Min(anh.Length - tu, Math.Max(den, tu) - tu + kb.CoO));
            };
            kb.LocDoi += NapKhacBiet;
            kb.BamSua += (lenh, ds) => GiayPhepApp.ChayLenh("Edit data", () => SuaNhanhKhacBiet(lenh, ds), Bao);
            kb.HoiTroLyTaiDiaChi += dc =>
            {
                if (_pr?.Maps.FirstOrDefault(m => dc >= m.Addr && dc < (long)m.Addr + m.ByteLen) is { } m) SelectTreeNode(m);
                if (_khungTroLy != null && _tachTroLy != null) _khungTroLy.Visible = _tachTroLy.Visible = true;
            };
        }
        HienCongCu(_khacBiet, "Differences", true);
        NapKhacBiet();
    }

    /// <summary>The quick edits of the Differences list (+1, −1, Original, +100, −100) on the chosen
    /// cells, written as one step through the raw-edit path.</summary>
    private void SuaNhanhKhacBiet(LenhSuaNhanh lenh, IReadOnlyList<int> ds)
    {
        if (_pr?.Image is not { } anh || _khacBiet == null || ds.Count == 0) return;
        if (LyDoGhi(ViecGhi.SuaTho) is { } lyDo) { Bao(lyDo); return; }
        int coO = _khacBiet.CoO;
        var moi = KhacBiet.SuaNhanh(anh, Moc, ds, lenh, out int doi, coO, _hex.Be, _hex.Signed);
        if (doi == 0) { Bao("Differences — nothing changed: the cells are already at that value or at the end of their range."); return; }
        int tu = Math.Max(0, ds.Min()), den = Math.Min(anh.Length, ds.Max() + coO);
        var doan = new byte[den - tu];
        Array.Copy(moi, tu, doan, 0, doan.Length);
        SearchReplace(tu, doan);
        NapKhacBiet();
        Bao("Differences — " + doi + " cells changed (Ctrl+Z undoes it).");
    }

    /// <summary>The Differences list follows a view-dependent scope (the visible part): read again.</summary>
    private void DongBoKhacBiet()
    {
        if (KhacBietDangMo) NapKhacBiet();
    }

    /// <summary>A / Ctrl+G: the Go to address dialog; with Shift the clipboard's address is used at once.</summary>
    internal void MoDiToi(bool shift)
    {
        if (_pr?.Image is not { Length: > 0 } || _hex == null) { Bao("Go to address — open a project first."); return; }
        if (shift) { Bao(DiToiTuClipboard()); return; }
        using var hop = new HopDiToi(DiaChiDiToi(_hex.CursorOffset), LichSuDiToi, VaFileSizeLanTruoc, _congOffset, _offsetChu,
            _notes.Select(n => (n.Key, n.Value)));
        hop.ChapNhanBam = h => Bao(DiToiTheoHop(h));
        if ((HopDiToiThay?.Invoke(hop) ?? hop.ShowDialog(this)) == DialogResult.OK) Bao(DiToiTheoHop(hop));
    }

    private string DiToiTheoHop(HopDiToi h)
    {
        _congOffset = h.CongOffset.Checked;
        _offsetChu = h.Offset.Text;
        var chu = h.DiToi.Text.Trim();
        return DiToi(chu, h.VaFileSize.Checked, _congOffset ? _offsetChu : null, true) ?? "Go to " + chu + ".";
    }

    /// <summary>Ctrl+Shift+G: goes to the address (or map name, comment) held as text on the clipboard.</summary>
    internal string DiToiTuClipboard()
    {
        var chu = (LayClipboard()?.GetData(DataFormats.UnicodeText) as string)?.Trim();
        if (string.IsNullOrEmpty(chu)) return "Go to address — the clipboard holds no text.";
        return DiToi(chu, VaFileSizeLanTruoc, null, false) ?? "Go to " + chu + ".";
    }

    /// <summary>The map properties on the clipboard: the program's own package, or the axis
    /// information block of the interchange format; null when there are none.</summary>
    internal GoiThuocTinhMap? GoiTrenClipboard()
    {
        var d = LayClipboard();
        if (d == null) return null;
        if (ClipboardRieng.DocChu(d, DINH_DANG_THUOC_TINH) is { Length: > 0 } json)
            try { return JsonSerializer.Deserialize<GoiThuocTinhMap>(json); }
            catch (JsonException) { }
        return KhoiTrucChuan.LayByte(d) is { } b ? KhoiTrucChuan.Doc(b)?.ThanhGoi() : null;
    }

    /// <summary>Ctrl+V in the map list: the clipboard's properties onto the chosen maps of the clicked
    /// project.</summary>
    internal string DanThuocTinhTrenCay(GoiThuocTinhMap goi)
    {
        var n = _tree.SelectedNode;
        if (n == null) return "Paste map properties — select maps in the list first.";
        if (DuAnCuaNut(n) is { } d && d != _duAn) KichHoatDuAn(d, true);
        var maps = (VungChonChoMenu(n) ?? new List<TreeNode> { n }).Select(x => x.Tag).OfType<OlsMap>()
            .Where(m => _pr?.Maps.Contains(m) == true).ToList();
        return DanThuocTinhNhieuMap(goi, maps);
    }

    /// <summary>The map list's right-click menu on one map.</summary>
    private void DungMenuMap(ContextMenuStrip menu, OlsMap m)
    {
        var items = menu.Items;
        bool cuaDuAn = _pr?.Maps.Contains(m) == true;
        items.Add(PaneFor(m) != null
            ? Lenh("Close window", () => DongCuaSoCay(m), help: "Closes the window of this map. The map stays in the list.")
            : Lenh("Open", () => SelectMap(m, true), help: "Opens the map in its own window (Enter or double-click do the same)."));
        items.Add(Lenh("Close all map windows", DongMoiCuaSoMap, help: "Closes all currently open windows showing maps (for all projects). Data is not changed."));
        items.Add(Xam("Print", null, "Not available yet: printing a map from the list. Project ▸ Print… (Ctrl+P) prints the active window."));
        items.Add(new ToolStripSeparator());
        items.Add(cuaDuAn
            ? Lenh("Create / add to parallel maps…", () => MoHopMapSongSong(m, new List<OlsMap> { m }), help: "Opens the Parallel maps dialog for this map.")
            : Xam("Create / add to parallel maps…", null, "Only for maps of the open project."));
        items.Add(Lenh("Hide", () => DatAnMapNhieu(new[] { m }), help: "Hides this map from the list (session only — not saved to the .ols file)."));
        var hien = Lenh("Hiding active", DaoHidingActive, help: "Checked: hidden maps are not shown. Unchecked: hidden maps are shown again in a faded color.");
        hien.Checked = _anHoatDong;
        items.Add(hien);
        items.Add(new ToolStripSeparator());
        var goi = GoiTrenClipboard();
        items.Add(goi != null && cuaDuAn
            ? Lenh("Paste map properties", () => GiayPhepApp.ChayLenh("Paste", () => Bao(DanThuocTinhNhieuMap(goi, new[] { m })), Bao), Keys.None, "Ctrl+V",
                help: "Pastes the copied properties of '" + goi.Nguon + "' onto this map.")
            : Xam("Paste map properties", "Ctrl+V", goi == null ? "The clipboard holds no map properties (Edit ▸ Copy advanced ▸ Copy map properties…)." : "Only for maps of the open project."));
        if (_ketNoi != null && (ReferenceEquals(_ketNoi.A, _duAn) || ReferenceEquals(_ketNoi.B, _duAn)) && cuaDuAn)
        {
            items.Add(Lenh("Transfer map…", () => MoChuyenMap(m), help: "Copies the map into the connected window. (Hold shift to skip the dialog)"));
            items.Add(Lenh(LAY_TU_NOI, () => LayGiaTriTuNoi(new[] { m }), help:
                "Copies the cells of this map from the connected project (at the connection offset) into this project as they are. Axes are not copied. Ctrl+Z here undoes it."));
        }
        items.Add(new ToolStripSeparator());
        items.Add(Lenh("Open all folders", MoHetThuMuc));
        items.Add(Lenh("Close all folders", DongHetThuMuc));
        items.Add(new ToolStripSeparator());
        items.Add(cuaDuAn
            ? Lenh("Delete", () => DeleteMaps(new List<OlsMap> { m }), help: "Deletes this map definition (asks first). The ROM image is not touched.")
            : Xam("Delete", null, "The map belongs to another project — make that project the working one first."));
        items.Add(Lenh("Properties…", () => MoThuocTinhMap(m, true), help: "Shows and edits the properties of this map."));
    }

    /// <summary>Project ▸ Export &amp;&amp; Import ▸ Import directory…: the plan of the preview
    /// (<see cref="NhapThuMuc.Lap"/>) is carried out, each planned project stored with its versions as
    /// Project ▸ New stores one (read only; originals already in the store are skipped when asked).
    /// Runs in the background.</summary>
    internal void MoNhapThuMuc()
    {
        TuyChonNhapThuMuc tc;
        using (var hop = new HopNhapThuMuc(_tuyChonNhapThuMuc ?? new TuyChonNhapThuMuc()))
        {
            if ((HopNhapThuMucThay?.Invoke(hop) ?? hop.ShowDialog(this)) != DialogResult.OK) return;
            tc = _tuyChonNhapThuMuc = hop.KetQua;
        }
        var kq = new KetQuaNhapThuMuc();
        _wb.RunLong("Import directory", () =>
        {
            var kh = NhapThuMuc.Lap(tc);
            kq.BoQua.AddRange(kh.BoQua);
            kq.SoTep = kh.BoQua.Count + kh.DuAn.Sum(d => 1 + d.Versions.Count);
            foreach (var da in kh.DuAn)
            {
                var f = da.Goc;
                try
                {
                    var anh = DocAnhNhapDuAn(f, LoaiFile.PhanMem, CachGhepVung.AngHung);
                    var duLieu = KhoProject.DuLieuSo(anh);
                    if (duLieu.Length == 0) { kq.Loi.Add((f, "no readable image")); continue; }
                    if (tc.BoQuaDaCo && KhoProject.TimGiongHet(duLieu) is [var co, ..]) { kq.DaCo.Add((f, co.Ten)); continue; }
                    // Stored as Project ▸ New stores a project (NhapDuAnMoi), so Project ▸ Open lists it.
                    HoSoDuAn hs;
                    using (var nguon = File.OpenRead(f)) hs = ImportProjectProperties.Create(anh, ImportProjectProperties.Detect(anh), f, nguon);
                    foreach (var (v, ten) in da.Versions)
                        try { TepDuAn.NhapThanhVersionMoi(hs, KhoProject.DocDuLieu(v), ten, HopNhapVersion.MoTaChuan(v, File.GetLastWriteTime(v), Environment.UserName, DateTime.Now)); }
                        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or NotSupportedException or ArgumentException)
                        { kq.Loi.Add((v, ex.Message)); }
                    var kho = KhoProject.NhapNoiDung(TepDuAn.TaoNoiDung(hs), ".rignostune", f, hs.Du.Original,
                        new LoadedImage { Image = hs.Du.Image, Project = hs.Du, Kind = "rignostune" }, tc.TenNguon ? Path.GetFileNameWithoutExtension(f) : null);
                    kq.DaNhap.Add((kho, Path.GetFileName(f), hs.Du.Versions.Count - 1));
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or NotSupportedException or ArgumentException)
                { kq.Loi.Add((f, ex.Message)); }
            }
        }, () =>
        {
            _wb.Log(kq.ToanVan());
            Bao(kq.TomTat);
        });
    }

    /// <summary>Opening an .xdf / .e2m: the preview dialog, then the chosen definitions go onto the
    /// open calibration (no byte changes).</summary>
    internal void NhapXdfE2mTu(string path)
    {
        if (_img == null || _pr?.Image is not { Length: > 0 })
        {
            Bao("Import XDF / E2M — open the calibration these definitions belong to first.");
            return;
        }
        OlsMap[] chon;
        string tomTat;
        using (var hop = new HopNhapDinhNghia(path, _img))
        {
            if ((HopNhapDinhNghiaThay?.Invoke(hop) ?? hop.ShowDialog(this)) != DialogResult.OK || hop.Result == null) return;
            chon = hop.SelectedMaps;
            tomTat = hop.Result.Summary;
        }
        if (chon.Length == 0) return;
        _pr.Maps.AddRange(chon);
        _img.DuAnRieng?.MapTuChon.AddRange(chon);
        _wb.Log("── Import XDF / E2M: " + Path.GetFileName(path) + " — " + chon.Length + " maps. " + tomTat);
        _filter.Text = "";
        FillTree();
        SelectTreeNode(chon[0]);
        CapNhatKhoaGhi();
        Bao("Import XDF / E2M: " + chon.Length + " map definitions added from " + Path.GetFileName(path) + ".");
    }

    /// <summary>The .ecfg import (background part): the cells of the .xcal index table, named and
    /// scaled from the .ecfg. Also gives the scale the named parameters share (0 when they differ),
    /// the count of cells the .ecfg does not name, and a DEFINITION.ols lying beside the .ecfg.</summary>
    private static (OlsProject map, (double CalScale, int SoTen) meta, int added, string? ziel) GhepChiMucEcfg(string hdr, byte[] anh, uint nen, string path)
    {
        var chiMuc = XcalIndex.Read(anh, hdr, nen);
        var meta = EcfgMeta.Load(path);
        int ten = XcalIndex.Name(chiMuc, meta, anh);
        var pr = new OlsProject();
        pr.Maps.AddRange(chiMuc.Maps);
        var heSo = meta.ById.Values.Select(p => p.ScalarMul).Distinct().ToList();
        var mau = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(path)) ?? "", "DEFINITION.ols");
        return (pr, (heSo.Count == 1 && heSo[0] != 1 ? heSo[0] : 0, ten), chiMuc.Maps.Count - ten, File.Exists(mau) ? mau : null);
    }

    /// <summary>An imported definition counts as added in this session, like a map made from a selection.</summary>
    private void ApplySelection(OlsMap m)
    {
        _mapTaoTrongPhien.Add(m);
        _mapSuche.Add(m);
    }

    /// <summary>After an import: windows of maps that left the list close, the groups are read again.</summary>
    private void UpdateAnsicht()
    {
        ClosePanesOfDroppedMaps("after importing the .ecfg");
        GroupStale();
    }

    /// <summary>After an import: the first map is selected, the write lock and the titles follow.</summary>
    private void AktualisiereAnsicht()
    {
        SelectFirst(0);
        CapNhatKhoaGhi();
        CapNhatTieuDe();
        UpdateStatus();
    }

    /// <summary>The result of the .ecfg import on the status strip.</summary>
    private void SetStatus(string chu) => Bao("Import .ecfg: " + chu + ".");
}
