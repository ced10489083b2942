/*
 * Handles the map-table side of the editor: clipboard copy, right-click menus, selection commands
 * on the grid, deselecting or jumping by comparison with the reference values, mouse-wheel
 * handling, and refreshing the comparison. Reference values come from GiaTriMocMap, which reads
 * the current map out of the Moc bytes. DatMapVeGoc, BoChonTheoMoc and NhayOKhacMap all use it,
 * and all judge "changed" through Khac. Grid column 0 carries no map data, so grid cell (row, c)
 * holds map value [row, c-1]. When _page is 0, most commands go to the hex view instead of the
 * table.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using BeltaNix.App;
using SolbeVel;
using DgvCell = System.Windows.Forms.DataGridViewCell;
using DgvRow = System.Windows.Forms.DataGridViewRow;

namespace SolbeVel.Map;

/// <summary>The map (OLS) editor: project tree + hexdump, value graphs or map table.</summary>
internal sealed partial class MapEditorForm : Form
{
    /// <summary>
    /// Null or empty text returns without touching the clipboard or the status line. Otherwise the
    /// message bao is shown only after SetText succeeds; a clipboard failure is reported through
    /// Bao instead of being thrown.
    /// </summary>
    private void DatClipboard(string s, string bao)
    {
        if (string.IsNullOrEmpty(s)) { return; }
        try
        {
            Clipboard.SetText(s);
            Bao(bao);
        }
        catch (ExternalException ex)
        {
            Bao("Could not copy to the clipboard: " + ex.Message);
        }
    }

    /// <summary>
    /// Steps through the modes in the fixed order 1, 3, 2, 4 and clamps at both ends rather than
    /// wrapping. Example: 3 forward gives 2, 4 forward stays 4, 1 backward stays 1, and an unknown
    /// mode such as 5 returns 1.
    /// </summary>
    internal static int CheDoKeTiep(int cheDo, bool lui)
    {
        int[] thuTu = [1, 3, 2, 4];
        int viTri = Array.IndexOf(thuTu, cheDo);
        if (viTri < 0) { return 1; }
        return thuTu[Math.Max(0, Math.Min(thuTu.Length - 1, viTri + (lui ? -1 : 1)))];
    }

    /// <summary>
    /// Overload that anchors the menu on the hex control.
    /// </summary>
    private void MoMenuChuotPhai(VungHex vung, Point p)
    {
        MoMenuChuotPhai(vung, p, _hex);
    }

    private void MoMenuChuotPhai(VungHex vung, Point p, Control nguon)
    {
        // Regions other than these three get no menu, so the Show below does nothing.
        ContextMenuStrip? menu = vung switch
        {
            VungHex.BenPhai => MenuBenPhai(),
            VungHex.DuLieu => MenuDuLieu(),
            VungHex.DaChon => MenuDaChon(),
            _ => null,
        };
        menu?.Show(nguon, p);
    }

    /// <summary>
    /// Returns null when no map is open, there are no reference bytes, or the map's byte range runs
    /// past the reference array. The long cast does the sum in 64 bits. Example: Addr 0x1FFF0 +
    /// ByteLen 32 = 0x20010, which exceeds a 0x20000-byte reference, so the result is null.
    /// </summary>
    private double[,]? GiaTriMocMap()
    {
        byte[]? moc = Moc;
        if (_cur == null || moc == null || (long)_cur.Addr + _cur.ByteLen > moc.Length) { return null; }
        return _cur.Read(moc);
    }

    /// <summary>
    /// The 1e-9 tolerance treats floating-point noise as equal, so 10.0 and 10.0000000001 match
    /// while 10.0 and 10.01 differ. If either value is NaN, the subtraction is NaN and the
    /// comparison is false, so the pair counts as equal.
    /// </summary>
    private static bool Khac(double a, double b)
    {
        return Math.Abs(a - b) > 1e-9 && (!double.IsNaN(a) || !double.IsNaN(b));
    }

    /// <summary>
    /// Refuses in order: no map open in the table, no reference values, a reference that covers
    /// only part of the map, then a map that may not be edited. Nothing is changed until all four
    /// checks pass.
    /// </summary>
    internal void DatMapVeGoc()
    {
        if (_page == 0 || _cur == null)
        {
            Bao("Set map to original — open a map first.");
            return;
        }
        double[,]? goc = GiaTriMocMap();
        if (goc == null)
        {
            Bao("Set map to original — this file has no Original version (or the map lies outside it).");
            return;
        }
        if (!DuMoc(_cur.Addr, _cur.ByteLen))
        {
            Bao("Set map to original — the reference does not cover the whole map. Nothing written.");
            return;
        }
        string? lyDo = LyDoSuaMap(_cur);
        if (lyDo != null)
        {
            Bao("READ-ONLY — " + lyDo);
            return;
        }
        // Snapshot runs before UseVals so the state before the overwrite is captured. Commit then
        // applies the reference values as one change.
        Snapshot();
        UseVals(goc);
        Commit();
        _wb.Log(_cur.Name + ": whole map set to " + TenMoc + ".");
    }

    /// <summary>
    /// kieu 0 deselects changed cells, 1 those above the reference, -1 those below it, and any
    /// other value the unchanged ones. In hex view the work goes to the hex control, which needs
    /// its own Original data.
    /// </summary>
    internal void BoChonTheoMoc(int kieu)
    {
        if (_page == 0)
        {
            if (_pr == null || _hex == null) { return; }
            if (!_hex.HasOriginal)
            {
                Bao("Deselect — this file has no Original version; cannot tell which cells changed.");
                return;
            }
            Bao("Deselect: " + _hex.BoChonTheoMoc(kieu) + " cells removed from the selection.");
            return;
        }
        if (_cur == null || _table == null) { return; }
        double[,]? goc = GiaTriMocMap();
        if (goc == null)
        {
            Bao("Deselect — this file has no Original version; cannot tell which cells changed.");
            return;
        }
        (long Base, long Size)? mien = MienMocLechHieuLuc;
        int soBo = 0;
        // The selection is copied with ToList first, because clearing Selected changes
        // SelectedCells while it is being walked.
        foreach (DgvCell o in _table.SelectedCells.Cast<DgvCell>().ToList())
        {
            int hang = o.RowIndex;
            // Subtracting 1 skips the label column. Cells outside the map's rows or columns are
            // ignored.
            int cot = o.ColumnIndex - 1;
            if (cot < 0 || hang < 0 || hang >= _cur.Rows || cot >= _cur.Cols) { continue; }
            if (mien.HasValue && !OMapDuMoc(_cur, (hang, cot), mien.Value)) { continue; }
            double giaTri = _vals![hang, cot];
            double giaTriGoc = goc[hang, cot];
            // Example with kieu 1: a value of 12 against an original of 10 is deselected, while 8
            // against 10 stays selected.
            bool bo = kieu switch
            {
                0 => Khac(giaTri, giaTriGoc),
                1 => Khac(giaTri, giaTriGoc) && giaTri > giaTriGoc,
                -1 => Khac(giaTri, giaTriGoc) && giaTri < giaTriGoc,
                _ => !Khac(giaTri, giaTriGoc),
            };
            if (bo)
            {
                o.Selected = false;
                soBo++;
            }
        }
        _table.Invalidate();
        Bao("Deselect: " + soBo + " cells removed from the selection.");
    }

    /// <summary>
    /// kieu picks the command. With them set, "row" and "column" add to the existing selection;
    /// "screen", "nothing" and unknown strings always clear it first.
    /// </summary>
    internal void ChonTrongBang(string kieu, bool them = false)
    {
        if (_table == null || _cur == null) { return; }
        DgvCell? o = _table.CurrentCell;
        switch (kieu)
        {
            case "row":
                if (o == null) { return; }
                if (!them) { _table.ClearSelection(); }
                // Starts at column 1 so the label column is never selected.
                for (int c = 1; c < _table.Columns.Count; c++)
                {
                    _table.Rows[o.RowIndex].Cells[c].Selected = true;
                }
                break;
            case "column":
                if (o == null || o.ColumnIndex < 1) { return; }
                if (!them) { _table.ClearSelection(); }
                foreach (DgvRow r in _table.Rows)
                {
                    // Displayed only means something once the grid has a handle. Before that,
                    // every row's cell in the column is selected.
                    if (r.Displayed || !_table.IsHandleCreated)
                    {
                        r.Cells[o.ColumnIndex].Selected = true;
                    }
                }
                break;
            case "screen":
                _table.ClearSelection();
                foreach (DgvRow r in _table.Rows)
                {
                    if (!r.Displayed && _table.IsHandleCreated) { continue; }
                    for (int c = 1; c < _table.Columns.Count; c++)
                    {
                        if (_table.Columns[c].Displayed || !_table.IsHandleCreated)
                        {
                            r.Cells[c].Selected = true;
                        }
                    }
                }
                break;
            case "invert":
                foreach (DgvRow r in _table.Rows)
                {
                    // Unlike "screen", this has no handle check, so before the grid is created
                    // nothing is toggled. Off-screen cells keep their state.
                    if (!r.Displayed) { continue; }
                    for (int c = 1; c < _table.Columns.Count; c++)
                    {
                        if (_table.Columns[c].Displayed)
                        {
                            r.Cells[c].Selected = !r.Cells[c].Selected;
                        }
                    }
                }
                break;
            case "nothing":
                // GiauVungBang runs before the selection is cleared.
                GiauVungBang(_table);
                _table.ClearSelection();
                break;
            default:
                _table.ClearSelection();
                break;
        }
        _table.Invalidate();
    }

    /// <summary>
    /// When CtrlGiuThay is set, its result replaces the live Control.ModifierKeys check.
    /// </summary>
    private bool CtrlGiu
    {
        get
        {
            if (CtrlGiuThay == null) { return (Control.ModifierKeys & Keys.Control) != 0; }
            return CtrlGiuThay();
        }
    }

    /// <summary>
    /// In table view, the ChonManHinhChiPhanThay setting limits Select All to visible cells.
    /// Without an open table, the call goes to the hex view if there is one.
    /// </summary>
    internal void ChonTatCa()
    {
        if (_page != 0 && _table != null && _cur != null)
        {
            if (CauHinh.HienTai.ChonManHinhChiPhanThay)
            {
                ChonTrongBang("screen", false);
                return;
            }
            _table.SelectAll();
            _table.Invalidate();
            return;
        }
        _hex?.ChonTatCa();
    }

    /// <summary>
    /// Cells are numbered row by row over the overlap of map size and grid size, as k = row*soCot +
    /// col. kieu 0 finds the first differing cell, 2 the last, 1 the next, and any other value the
    /// previous. Returns false when there is no reference, the overlap is empty, or no cell is
    /// found.
    /// </summary>
    internal bool NhayOKhacMap(int kieu)
    {
        if (_table == null || _cur == null) { return false; }
        double[,]? goc = GiaTriMocMap();
        if (goc == null) { return false; }
        int soHang = Math.Min(_cur.Rows, _table.Rows.Count);
        int soCot = Math.Min(_cur.Cols, _table.Columns.Count - 1);
        int tong = soHang * soCot;
        if (tong <= 0) { return false; }
        (long Base, long Size)? mien = MienMocLechHieuLuc;

        // Cells outside the effective reference range count as unchanged, so they are never jump
        // targets.
        bool KhacO(int k)
        {
            int hang = k / soCot;
            int cot = k % soCot;
            if (mien.HasValue && !OMapDuMoc(_cur, (hang, cot), mien.Value)) { return false; }
            return Khac(_vals![hang, cot], goc[hang, cot]);
        }

        DgvCell? o = _table.CurrentCell;
        // -1 means no usable current cell: none set, the label column, or outside the overlap.
        // Example: with soCot 4, row 2 and grid column 3 give 2*4 + 2 = 10.
        int hienTai = o == null || o.ColumnIndex < 1 || o.RowIndex >= soHang || o.ColumnIndex > soCot
            ? -1
            : o.RowIndex * soCot + (o.ColumnIndex - 1);
        int dich = -1;
        switch (kieu)
        {
            case 0:
                for (int k = 0; k < tong && dich < 0; k++)
                {
                    if (KhacO(k)) { dich = k; }
                }
                break;
            case 2:
                for (int k = tong - 1; k >= 0 && dich < 0; k--)
                {
                    if (KhacO(k)) { dich = k; }
                }
                break;
            // The run of differing cells under the cursor is skipped first, so "next" lands on the
            // start of the following run. Example: k 5 to 7 differ and the cursor is at 5, so the
            // search resumes at 8. With no current cell, the search starts at 0.
            case 1:
            {
                int k = Math.Max(0, hienTai);
                if (hienTai >= 0)
                {
                    while (k < tong && KhacO(k)) { k++; }
                }
                while (k < tong && !KhacO(k)) { k++; }
                if (k < tong) { dich = k; }
                break;
            }
            // Walks back over the run containing the cursor, then over unchanged cells, and stops
            // on the last cell of the previous run. With no current cell, nothing is found.
            default:
                if (hienTai >= 0)
                {
                    int k = hienTai;
                    while (k >= 0 && KhacO(k)) { k--; }
                    while (k >= 0 && !KhacO(k)) { k--; }
                    dich = k;
                }
                break;
        }
        if (dich < 0) { return false; }
        // Turns k back into a grid cell, adding 1 for the label column.
        _table.CurrentCell = _table.Rows[dich / soCot].Cells[dich % soCot + 1];
        return true;
    }

    /// <summary>
    /// In hex view the hex-side jump is used. In table view a failed jump is explained as either no
    /// reference or no more differences that way.
    /// </summary>
    private bool NhayKhacTheoCuaSo(int kieu)
    {
        if (_page == 0) { return NhayKhac(kieu); }
        if (NhayOKhacMap(kieu)) { return true; }
        Bao(GiaTriMocMap() == null
            ? "This file has no Original version — no differences to jump to."
            : "No more cells differing from " + TenMoc + " in that direction.");
        return false;
    }

    /// <summary>
    /// Returns false only when there is no grid or a cell is being edited, which leaves the event
    /// to default handling. Ctrl alone changes the font size. NacLan builds up delta in _duLanBang
    /// and gives whole notches; when it gives zero, the event is still consumed.
    /// </summary>
    internal bool LanBangMap(DataGridView t, int delta, Keys phim)
    {
        if (t == null || t.IsCurrentCellInEditMode) { return false; }
        bool ctrl = (phim & Keys.Control) != 0;
        bool shift = (phim & Keys.Shift) != 0;
        if (ctrl && !shift)
        {
            SetHexFont(HexView.CoSauLan(_hexFontPt, delta));
            return true;
        }
        int nac = HexView.NacLan(ref _duLanBang, delta);
        if (nac == 0) { return true; }
        // Ctrl+Shift jumps between differences, one jump per notch; positive notch counts go to
        // the previous one. It stops early when a jump fails, and only works on the main table.
        if (ctrl)
        {
            if (t != _table) { return true; }
            for (int i = 0; i < Math.Abs(nac); i++)
            {
                if (!NhayKhacTheoCuaSo(nac > 0 ? -1 : 1)) { break; }
            }
            return true;
        }
        int dau = t.FirstDisplayedScrollingRowIndex;
        if (dau < 0 || t.RowCount == 0) { return true; }
        // Shift scrolls a page of visible rows per notch; otherwise one row per notch. Example:
        // first row 40 with 2 notches gives 38; with Shift and 20 visible rows it gives 0, clamped
        // to the grid.
        int buoc = shift ? Math.Max(1, t.DisplayedRowCount(false)) : 1;
        int moi = Math.Max(0, Math.Min(t.RowCount - 1, dau - nac * buoc));
        if (moi != dau) { t.FirstDisplayedScrollingRowIndex = moi; }
        return true;
    }

    /// <summary>
    /// The values passed here are 0, -1, 1 and 2; -1 reaches NhayOKhacMap's default branch, which
    /// finds the previous cell.
    /// </summary>
    private ToolStripItem[] DieuHuongMap()
    {
        return
        [
            Lenh("Differences", MoKhacBiet, Keys.None, "U", "Differences from the reference — as Window ▸ Differences… (Ctrl+U)."),
            Lenh("- first", () => NhayKhacTheoCuaSo(0), Keys.None, "E", "Go to the first changed cell of the map."),
            Lenh("- previous", () => NhayKhacTheoCuaSo(-1), Keys.None, "V", "Go to the previous changed cell."),
            Lenh("- next", () => NhayKhacTheoCuaSo(1), Keys.None, "N", "Go to the next changed cell."),
            Lenh("- last", () => NhayKhacTheoCuaSo(2), Keys.None, "L", "Go to the last changed cell."),
        ];
    }

    private ToolStripItem[] LenhVungChonMap()
    {
        return
        [
            ChuaCo("Search selection…", "Ctrl+Alt+F"),
            new ToolStripSeparator(),
            Lenh("Select row", () => ChonTrongBang("row", CtrlGiu), Keys.None, null, "Select the whole cursor row. Hold Ctrl to add it to the selection."),
            Lenh("Select column", () => ChonTrongBang("column", CtrlGiu), Keys.None, null, "Select the cursor column in the visible rows. Hold Ctrl to add it to the selection."),
            Lenh("Select screen", () => ChonTrongBang("screen", false), Keys.None, null, "Select all visible cells."),
            Lenh("Invert screen selection", () => ChonTrongBang("invert", false), Keys.None, null, "Invert the selection of visible cells: selected cells are deselected and vice versa; off-screen cells are unchanged."),
            new ToolStripSeparator(),
            Lenh("Select nothing", () => ChonTrongBang("nothing", false), Keys.None, "Delete", "Clear the selection."),
            Lenh("Restore last selection", () => Bao(TraVungChon()), Keys.None, null, "Restores the last selection."),
            new ToolStripSeparator(),
            ChuaCo("Load…", "Ctrl+R"),
            ChuaCo("Save…", "Ctrl+W"),
        ];
    }

    /// <summary>
    /// The value 2 reaches BoChonTheoMoc's default branch, which deselects unchanged cells.
    /// </summary>
    private ToolStripItem[] BoChonMap()
    {
        return
        [
            Lenh("Changed", () => BoChonTheoMoc(0), Keys.None, null, "Deselects all cells where the value is not equal to the original."),
            Lenh("Positive changed", () => BoChonTheoMoc(1), Keys.None, "Ctrl+Alt+\"+\"", "Deselects all cells where the value is greater than the original."),
            Lenh("Negative changed", () => BoChonTheoMoc(-1), Keys.None, "Ctrl+Alt+\"-\"", "Deselects all cells where the value is smaller than the original."),
            Lenh("Unchanged", () => BoChonTheoMoc(2), Keys.None, "Ctrl+Alt+0", "Deselects all cells where the value is identical to the original."),
        ];
    }

    /// <summary>
    /// Menu for a single cell. The assistant and marker entries are added only while a map is open.
    /// </summary>
    internal ContextMenuStrip MenuDuLieuMap()
    {
        List<ToolStripItem> muc = new()
        {
            Lenh("Copy address", ChepDiaChiTheoCuaSo, Keys.None, "Ctrl+Shift+C", "Copy the address of the cursor cell."),
            new ToolStripSeparator(),
            MapIcons.GanHinh(Lenh("Copy", ChepTheoCuaSo, Keys.None, "Ctrl+C", "Copy the selected cells — one line, space-separated, decimals truncated."), MapIcons.Chep),
            MapIcons.GanHinh(XamKhiKhongCoO(Ghi("Cut", "Ctrl+X", ViecGhi.SuaMap, CatTheoCuaSo)), MapIcons.Cat),
            MapIcons.GanHinh(XamKhiKhongCoO(Ghi("Paste", "Ctrl+V", ViecGhi.SuaMap, DoPasteText)), MapIcons.Dan),
            new ToolStripSeparator(),
            Lenh("Copy map properties…", DoChepThuocTinhMap, Keys.None, "Ctrl+Alt+C", "Copy selected properties of this map; Paste (Ctrl+V) in another map window applies them."),
            new ToolStripSeparator(),
            Lenh("Parallel maps…", DoParallel, Keys.None, "Ctrl+Alt+P", "Find identical copies of this map at even spacing (multiple banks)."),
            Lenh("Find similar maps…", DoSimilar, Keys.None, "Shift+Alt+K", "Find maps shaped like this one."),
            new ToolStripSeparator(),
            ChuaCo("Hide map", null),
            new ToolStripSeparator(),
            MenuCon("Selection mode", CheDoChonMap()),
            MenuCon("Navigation", DieuHuongMap()),
            new ToolStripSeparator(),
        };
        // MucHoiTroLyVaVach needs the open map, so it is called only when _cur is set.
        if (_cur != null)
        {
            muc.AddRange(MucHoiTroLyVaVach(_cur));
        }
        muc.AddRange(new ToolStripItem[]
        {
            Lenh("Optimize value range", DoToiUuVung, Keys.None, "Ctrl+B", "Calculates the optimal value range (bar display scale) of this map; twice quickly: the entire possible value range."),
            MapIcons.GanHinh(Lenh("Properties…", MoThuocTinhHex, Keys.None, "Alt+Enter", "Properties of… — map properties dialog (editable when the map is defined in the .ols file)."), MapIcons.ThuocTinh),
        });
        return DungMenu(muc);
    }

    /// <summary>
    /// Menu shown when the clicked cell is part of a multi-cell selection.
    /// </summary>
    internal ContextMenuStrip MenuDaChonMap()
    {
        return DungMenu(new List<ToolStripItem>
        {
            MapIcons.GanHinh(Lenh("Copy", ChepTheoCuaSo, Keys.None, "Ctrl+C", "Copy the selected cells — one line, space-separated, decimals truncated."), MapIcons.Chep),
            MapIcons.GanHinh(XamKhiKhongCoO(Ghi("Cut", "Ctrl+X", ViecGhi.SuaMap, CatTheoCuaSo)), MapIcons.Cat),
            MapIcons.GanHinh(XamKhiKhongCoO(Ghi("Paste", "Ctrl+V", ViecGhi.SuaMap, DoPasteText)), MapIcons.Dan),
            new ToolStripSeparator(),
            Xam(LENH_K, "K", "Create a map from the selection — in the hexdump."),
            ChuaCo("Selection (Pointer table) -> Maps…", null),
            ChuaCo(LENH_HO_TRO_CHON, null),
            new ToolStripSeparator(),
            ChuaCo("Copy selected maps", null),
            ChuaCo("Delete selected maps", "Ctrl+Delete"),
            ChuaCo("Move selected maps…", null),
            new ToolStripSeparator(),
            MenuCon("Selection", LenhVungChonMap()),
            MenuCon("Selection mode", CheDoChonMap()),
            MenuCon("Deselect", BoChonMap()),
            new ToolStripSeparator(),
            Ghi("Value + 1", "+", ViecGhi.SuaMap, () => GridBump(1, false)),
            Ghi("Value - 1", "-", ViecGhi.SuaMap, () => GridBump(-1, false)),
            Ghi("Change absolute…", "=", ViecGhi.SuaMap, DoChangeAbsolute),
            Ghi("Change relative…", "%", ViecGhi.SuaMap, () => DoChangeRelative(null)),
            Ghi("Change by edit…", "/", ViecGhi.SuaMap, DoChangeByEdit),
            Ghi("Round/limit values…", "Ctrl+Alt+R", ViecGhi.SuaMap, DoRoundLimit),
            Ghi("Interpolate values…", "I", ViecGhi.SuaMap, DoInterpolate),
            Ghi("Original value", "F11", ViecGhi.SuaMap, DoOriginalValue),
        });
    }

    /// <summary>
    /// Acts only on right-clicks on data cells while a map is open. daChon is worked out before the
    /// selection changes, so right-clicking an unselected cell makes it the only selection and
    /// opens the single-cell menu.
    /// </summary>
    private void MoMenuBang(DataGridView bang, DataGridViewCellMouseEventArgs e)
    {
        if (e.Button != MouseButtons.Right || e.RowIndex < 0 || e.ColumnIndex < 1 || _cur == null) { return; }
        DgvCell o = bang.Rows[e.RowIndex].Cells[e.ColumnIndex];
        bool daChon = o.Selected && bang.SelectedCells.Count > 1;
        if (!o.Selected)
        {
            bang.ClearSelection();
            bang.CurrentCell = o;
        }
        ContextMenuStrip menu = daChon ? MenuDaChonMap() : MenuDuLieuMap();
        Rectangle khung = bang.GetCellDisplayRectangle(e.ColumnIndex, e.RowIndex, false);
        // e.X and e.Y are relative to the cell, so the cell rectangle's origin is added to place
        // the menu in grid coordinates.
        menu.Show(bang, new Point(khung.X + e.X, khung.Y + e.Y));
    }

    /// <summary>
    /// The tree's multi-selection and selected node are saved before FillTree rebuilds the tree,
    /// then found again through _node. Maps with no node in the new tree are dropped from the
    /// selection.
    /// </summary>
    internal void RefreshComparison()
    {
        if (_pr?.Image == null) { return; }
        OlsMap[] daChon = _chonCay.Select(n => n.Tag).OfType<OlsMap>().ToArray();
        OlsMap? dangChon = _tree.SelectedNode?.Tag as OlsMap;
        KetNoiDuAn? ketNoi = _ketNoi;
        // In a linked comparison, the reference is set and the differences rebuilt inside project
        // A. If the active project is B, the difference list is then synchronised.
        if (ketNoi != null && DangNoi(_duAn))
        {
            TrongDuAn(ketNoi.A, () =>
            {
                DatMocNoi(false);
                RefreshDiffs();
            });
            if (ReferenceEquals(_duAn, ketNoi.B))
            {
                DongBoKhacBiet();
            }
        }
        else
        {
            // Without a link, differences are rebuilt only while the compare view is open; the
            // reference is always reapplied.
            if (CompareOpen)
            {
                RefreshDiffs();
            }
            ApDungMoc();
        }
        FillTree();
        foreach (OlsMap m in daChon)
        {
            if (_node.TryGetValue(m, out TreeNode? nut))
            {
                NapDenNut(nut);
                _chonCay.Add(nut);
            }
        }
        if (dangChon != null && _node.TryGetValue(dangChon, out TreeNode? nutChon))
        {
            _tree.SelectedNode = nutChon;
        }
        Invalidate(true);
        _wb.Log("Comparison refreshed from open data; references and offset kept.");
    }

    /// <summary>
    /// Checked in priority order: no project gives "welcome", then any comparison, then the maps
    /// page, then hex mode on page 0. Every remaining case gives "graphs".
    /// </summary>
    internal string HelpContext
    {
        get
        {
            if (_pr == null) { return "welcome"; }
            if (DangNoi(_duAn) || CompareOpen) { return "compare"; }
            if (_page == 1) { return "maps"; }
            if (_page == 0 && _hexMode == 0) { return "hex"; }
            return "graphs";
        }
    }
}
