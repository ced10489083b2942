/*
 * Handles the map-editing commands: deleting maps, opening and closing map panes, and converting
 * between stored view modes and pages. It also covers cell edits (typed values, Apply, Smooth,
 * step up/down), the undo stack and its byte budget, writing values and raw bytes, and the reasons
 * that lock writing. Every value edit follows the same order: check the lock reason, call Snapshot
 * (which goes through PushUndo and DayBuoc and may throw KhoaGhiException before anything
 * changes), change _vals, then Commit. DayBuoc saves the whole undo/redo history in
 * _lichSuTruocBuoc before pushing, so a rejected write can restore it through
 * TraLaiLichSuTruocBuoc. The shared state is _cur, _vals, the _undo/_redo stacks and _undoBytes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using SolbeVel.Cs;
using BeltaNix.Licence;
using BeltaNix.App;
using Color   = System.Drawing.Color;
using Font     = System.Drawing.Font;
using Graphics = System.Drawing.Graphics;
using HatchStyle = System.Drawing.Drawing2D.HatchStyle;
using Keys       = System.Windows.Forms.Keys;

namespace SolbeVel.Map
{
internal sealed partial class MapEditorForm : Form
{
    /// <summary>
    /// Maps not listed in trongFile are only removed from _pr.Maps. Listed maps are deleted as
    /// records, once per distinct RecordAt, from the highest position down; for example positions
    /// 5, 9, 9 give the order 9, 5. The first failure stops the loop, and records deleted before it
    /// stay deleted.
    /// </summary>
    private void XoaMapTrongFile(IList<OlsMap> maps, List<OlsMap> trongFile)
    {
        // Project edits are recorded in MIROVIA Tune. The .ols file changes only
        // when the user saves a new file; the open original is left as is.
        var quyen = GiayPhepApp.Hoi("Delete map");
        // The licence check comes before any change, so a refusal leaves both the file records and
        // the project list untouched.
        if (!quyen.Mo)
        {
            Bao(quyen.Cau);
            return;
        }
        var danh = maps.Where(m => !trongFile.Contains(m)).Distinct().ToList();
        // The definition checkpoint is captured before the first deletion and is closed only when
        // at least one record was deleted.
        var currentAux = ChupMocDinhNghia(null, true);

        var xoaDuoc = 0;
        string loiDau = null;
        foreach (var viTri in trongFile.Select(m => m.RecordAt).Distinct().OrderByDescending(x => x))
        {
            // The map is looked up again by position and must still be a file map; a position with
            // no match is skipped and does not count as deleted.
            var map = _hs.Du.Maps.FirstOrDefault(x => x.RecordAt == viTri && _hs.LaMapTrongFile(x));
            if (map == null) continue;
            try { OlsGhi.XoaMap(_hs, map); xoaDuoc++; }
            catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or InvalidDataException)
            { loiDau = ex.Message; break; }
        }
        if (xoaDuoc > 0)
        {
            var buoc = DongMocDinhNghia(currentAux, "", true);
            foreach (var map in danh)
            {
                var vt = _pr.Maps.IndexOf(map);
                // The index is recorded before Remove, so the undo step keeps each map's position
                // in the list it came from.
                if (vt >= 0) { buoc.BoKhoiDanhSach.Add((map, vt)); _pr.Maps.Remove(map); }
            }
            if (danh.Count > 0) FillTree();
            _wb.Log(xoaDuoc + " maps deleted — removed from the .ols project (MIROVIA Tune changes the project in memory — the file on disk changes only on Save (a new .ols file is written; the open file is left as is).)");
            DayBuocXoa(buoc, xoaDuoc, false);
        }
        // After a partial failure, the maps deleted so far have already been logged and pushed as
        // an undo step; only the error is reported, and the success message is skipped.
        if (loiDau != null)
        {
            _wb.Log("⚠ Map could not be deleted: " + loiDau);
            Bao("Map could not be deleted: " + loiDau);
            return;
        }
        Bao(xoaDuoc + " maps deleted — Save writes a new .ols file.");
    }


    // Mở / bật map theo object được chọn — kể cả map mở rồi mà pane đã bị đóng.
    internal void SelectMap(OlsMap m, bool openIn2d = false)
    {
        if (_pr == null || m == null) return;
        var pane = PaneFor(m);
        if (pane == null)
        {
            // The map's stored view mode picks _mapMode only when a new pane is opened for 2D; an
            // existing pane keeps the current mode, and an unknown view mode leaves _mapMode as it
            // was.
            if (openIn2d && TrangTheoViewMode(m.ViewMode) is int t) _mapMode = t;
            ToiUuVungKhiMo(m);
            pane = OpenPane(m);
        }
        ActivatePane(pane);
        if (openIn2d) ShowPage(_mapMode);
    }

    /// <summary>
    /// View modes 2 and 3 swap places as pages, while 1 and 4 map to themselves. ViewModeTheoTrang
    /// below is the exact inverse: view mode 2 gives page 3, and page 3 gives back 2. Any other
    /// input gives null.
    /// </summary>
    internal static int? TrangTheoViewMode(int viewMode) => viewMode switch
    {
        1 => 1,
        2 => 3,
        3 => 2,
        4 => 4,
        _ => null
    };

    internal static int? ViewModeTheoTrang(int trang) => trang switch
    {
        1 => 1,
        3 => 2,
        2 => 3,
        4 => 4,
        _ => null
    };

    /// <summary>
    /// On a map page, the current page is stored back into the map's ViewMode. On the hex page (0),
    /// the hex mode is stored 1-based (_hexMode + 1), and only when the hexdump has a window.
    /// </summary>
    private void NhoCheDoXem()
    {
        if (_page != 0)
        {
            if (_cur != null && ViewModeTheoTrang(_mapMode) is int vm) _cur.ViewMode = vm;
            return;
        }
        var hd = _pr?.Hexdump;
        if (hd?.CoCuaSo == true) hd.CheDo = _hexMode + 1;
    }

    internal void CloseMap()
    {
        if (_pr == null) return;
        CloseAllPanes();
        ClearWorkingMap();
        ShowPage(0);
        if (_tree != null && _nodeHex != null && _tree.SelectedNode != _nodeHex) _tree.SelectedNode = _nodeHex;
        _tree?.Invalidate();
        UpdateStatus();
    }

    /// <summary>Clear everything tied to the open image (working map, pane views, 2D/3D
    /// caches) without closing the project panes or switching page.</summary>
    private void ClearWorkingMap()
    {
        // _table is switched to _tableIdle before rows and columns are cleared, so the clearing
        // acts on the idle table.
        _active = null; _table = _tableIdle; _cur = null; _vals = null;
        _hex.CurrentMap = null;
        _table.Rows.Clear(); _table.Columns.Clear();
        _s3d.Clear(); _g2d?.Clear();
        XoaKhungDoi();
        // Both views are flagged stale so that the next display rebuilds them instead of showing
        // the cleared caches.
        _stale2d = _stale3d = true;
        _mapInfo.Text = "";
    }

    private bool TypingSomewhere()
    {
        Control c = this;
        // Follows ActiveControl down through nested containers to the focused leaf control,
        // stopping after 16 levels.
        for (int i = 0; i < 16 && c is ContainerControl host && host.ActiveControl != null; i++)
            c = host.ActiveControl;
        return c is TextBoxBase or ComboBox || c is DataGridView { IsCurrentCellInEditMode: true };
    }

    // ---- tiện ích chung ----

    private void ShowMapInfo()
    {
        if (_cur == null) return;
        OlsMap m = _cur;
        // Builds a one-line summary. For example, a 4-byte float, big-endian map with factor 0.1
        // and offset -40 shows "f32 BE ×0.1-40". A 1-bit map shows "u1". A positive offset gets an
        // explicit "+", a negative one carries its own sign, and a zero offset is left out.
        _mapInfo.Text = $"{m.Name} · {CoCotHang(m)} · {(m.Float ? "f" : "u")}{(m.Bit ? 1 : m.Elem * 8)}"
            + $"{(m.Be ? " BE" : " LE")} ×{m.Factor:g6}{(m.Offset != 0 ? (m.Offset > 0 ? "+" : "") + m.Offset.ToString("g6") : "")}"
            + $"{(m.Unit.Length > 0 ? " " + m.Unit : "")} · {Disp(m.Addr)}{_active?.Cut}";
    }


    private void Fill2d()
    {
        // With no active pane, only the stale flag is cleared; nothing is filled.
        if (_active == null) { _stale2d = false; return; }   // empty-state card (RenderView)
        FillPane(_active);
    }

    private void PaintCells() { foreach (var p in _panes) if (p.Filled) PaintPane(p); }

    /// <summary>Nhiệt: nhạt vừa phải — mật độ dày giữ tính đọc được; chữ đậm hơn lúc nào cũng đủ tương phản.</summary>
    internal static Color Heat(double t)
    {
        // t is clamped to 0..1. Two linear ramps meet at t = 0.5 on (0xFF, 0xF9, 0xC8). For
        // example, t = 0.25 gives f = 0.5 and (240, 245, 217) after the int casts.
        t = Math.Max(0, Math.Min(1, t));
        int r, g, b;
        if (t < 0.5) { double f = t * 2; r = (int)(0xE2 + f * (0xFF - 0xE2)); g = (int)(0xF1 + f * (0xF9 - 0xF1)); b = (int)(0xEA + f * (0xC8 - 0xEA)); }
        else { double f = (t - 0.5) * 2; r = 0xFF; g = (int)(0xF9 + f * (0xD6 - 0xF9)); b = (int)(0xC8 + f * (0xC6 - 0xC8)); }
        return Color.FromArgb(r, g, b);
    }

    private void OnCellEdited(int row, int col)
    {
        // Grid column 0 is not a value column, so values sit at _vals[row, col - 1].
        if (_cur == null || col < 1 || row < 0) return;
        // A comma is accepted as the decimal separator because text is parsed with the invariant
        // culture after replacing ',' by '.'.
        string txt = (Convert.ToString(_table.Rows[row].Cells[col].Value) ?? "").Replace(',', '.');
        if (!double.TryParse(txt, NumberStyles.Float, CultureInfo.InvariantCulture, out double v))
        { _table.Rows[row].Cells[col].Value = SoO(_vals[row, col - 1], _cur.Precision); return; }
        // When Snapshot is refused, _vals is never written; refreshing the cells puts the old
        // value back on screen.
        try { Snapshot(); }
        catch (KhoaGhiException) { RefreshCells(); return; }   // gate's refusal already said it — revert the cell to its value silently
        _vals[row, col - 1] = v;
        Commit();
    }

    private void DoApply()
    {
        if (!Ready()) return;
        // The lock check runs before the amount is parsed, so a locked map reports its lock even
        // if the amount is invalid.
        var loiSua = LyDoKhoaNghichDao("Apply", false, false);   // apply is an edit
        if (loiSua != null) { Bao(loiSua); return; }
        if (!double.TryParse((_amount.Text ?? "").Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double amt))
        { _wb.Log("Invalid number: " + _amount.Text); return; }
        var targets = Target();
        if (targets.Count == 0) { _wb.Log("No cell selected."); return; }
        Snapshot();
        foreach (var (r, c) in targets)
        {
            double cur = _vals[r, c];
            // Operation 0 is a percentage (200 with amount 10 gives 220), operation 1 adds the
            // amount, and any other index sets every target cell to the amount.
            _vals[r, c] = _op.SelectedIndex switch { 0 => cur * (1 + amt / 100.0), 1 => cur + amt, _ => amt };
        }
        Commit();
        _wb.Log($"{_cur.Name}: {_op.Text} {amt} on {targets.Count} cells.");
    }

    /// <summary>Chạy Smooth values… cho test. Giao diện người vẫn là DoSmooth.</summary>
    internal void DoSmoothChoTest() => DoSmooth();

    private void DoSmooth()
    {
        // SanSangSuaMap also produces the cells to smooth (chay); float and 1-bit maps are turned
        // away before the dialog opens.
        if (!SanSangSuaMap("Smooth values…", out var chay)) return;
        if (_cur.Float || _cur.Bit) { Bao("Smooth values… — not open for float / 1-bit maps yet."); return; }

        // The project and edit source are captured before the dialog opens. KiemNguonSua checks
        // them again after OK, so the smoothing is not applied if the project or source changed
        // while the dialog was up.
        var projectLuc = _duAn;
        var chotNguon = ChotNguonSua();
        using var dlg = new HopSmooth();
        // When HopSmoothThay is set, its result replaces showing the dialog; anything other than
        // OK, or an unreadable strength, ends without changes.
        if ((HopSmoothThay?.Invoke(dlg) ?? dlg.ShowDialog(this)) != DialogResult.OK
            || !dlg.DocCuongDo(out int p)) return;
        if (!KiemNguonSua(projectLuc, chotNguon, "Smooth values")) return;
        bool dungTruc = dlg.DungTruc.Checked;
        dlg.Nho();
        DoSmoothChay(chay, p, dungTruc);
        // The repeat action reuses the same cell list, strength and axis option, not the cells
        // selected at repeat time.
        _lanCuoi = () => DoSmoothChay(chay, p, dungTruc);
        _tenLanCuoi = "Smooth values: " + p + "%" + (dungTruc ? " (Use axis values)" : "");
        _wb.Log(_cur.Name + ": " + _tenLanCuoi + " · " + chay.Count + " cells.");
    }

    private void DoSmoothChay(List<(int r, int c)> chay, int p, bool dungTruc)
    {
        Snapshot();
        // The 3D marker is taken before the values change and is passed to DanhDauHienTai3DBan
        // after Commit.
        uint truoc = MatXong3DVungChay(chay);
        UseVals(HopSmooth.ApDung(_cur, _vals, chay, p, dungTruc));
        Commit();
        DanhDauHienTai3DBan("Smooth values", truoc, true);
        VeMat3DBan(rebuild: true);
    }

    /// <summary>Value ± step for the selected cells (grid page).</summary>
    private void GridBump(int huong, bool ctrl = false)
    {
        if (!Ready()) return;
        // Only cells actually selected count. A selection in column 0 alone gives an empty list,
        // and the method returns without taking a snapshot.
        var chon = new List<(int r, int c)>();               // cells actually selected in the grid (no blanket "all" fallback)
        foreach (DataGridViewCell cl in _table.SelectedCells)
            if (cl.ColumnIndex >= 1 && cl.RowIndex >= 0) chon.Add((cl.RowIndex, cl.ColumnIndex - 1));
        if (chon.Count == 0) return;
        var loi = LyDoKhoaNghichDao(huong > 0 ? "Value + 1" : "Value - 1", true, true);
        if (loi != null) { Bao(loi); return; }
        // The step count is signed by huong; its size comes from the configuration for the element
        // width (1 for bit maps), with ctrl passed through.
        int dv = Math.Sign(huong) * CauHinh.HienTai.SoNac(_cur.Bit ? 1 : _cur.Elem, ctrl);
        if (!NguonSuaMapTheoCheDo(huong > 0 ? "Value + 1" : "Value - 1", out var nguon)) return;
        Snapshot();
        foreach (var (r, c) in chon)
            _vals[r, c] = GiaTriSauBuoc(_cur, nguon != null ? nguon[r, c] : _vals[r, c], dv, SuaTheoSoHien);
        Commit();
    }

    /// <summary>Giá trị sau một số nấc: theo số hiển thị (10^-Precision) hoặc theo byte thô (Factor).</summary>
    internal static double GiaTriSauBuoc(OlsMap m, double v, int steps, bool theoSoHien)
    {
        // Maps flagged NghichDao are left unchanged in raw-step mode. A value with no raw
        // equivalent is also returned unchanged.
        if (m.NghichDao && !theoSoHien) return v;
        long? cat = ThanhThoCat(m, v, true);
        if (cat is not long tho) return v;
        // Display mode first tries one display unit (10^-Precision, with Precision clamped to
        // 0..15). It is used only if it lands on a different raw value. For example, with
        // Precision 1 and factor 0.5, 10 + 0.1 may round back to the same raw value; the code then
        // falls through to a raw step and gives 10.5.
        if (theoSoHien)
        {
            double nac = Math.Pow(10, -Math.Max(0, Math.Min(15, m.Precision)));
            var f = ThanhThoCat(m, v + steps * nac);
            if (f is long f0 && f0 != tho) return ThanhHien(m, f0);
        }
        // For NghichDao maps, the raw value moves against the sign of Factor. Otherwise the value
        // moves by |Factor| per step (by 1 when Factor is 0). If that has no raw value, the
        // current raw value is kept.
        if (m.NghichDao) return ThanhHien(m, KepTho(m, tho - steps * Math.Sign(m.Factor)));
        return ThanhHien(m, ThanhTho(m, v + steps * (m.Factor == 0 ? 1 : Math.Abs(m.Factor))) is long t0 ? t0 : tho);
    }

    /// <summary>Nút Down/Up: trang hex = byte tại vị trí hiện tại; trang map = các ô đang chọn.</summary>
    private void DoValueStep(int d)
    {
        if (_page == 0) BumpHex(d);
        else GridBump(d);
    }

    private List<(int r, int c)> Target()
    {
        var list = new List<(int r, int c)>();
        // With "only selected" checked, the result can be empty; otherwise every value cell is
        // listed, skipping column 0.
        if (_onlySel.Checked)
        {
            foreach (DataGridViewCell cl in _table.SelectedCells)
                if (cl.ColumnIndex >= 1 && cl.RowIndex >= 0) list.Add((cl.RowIndex, cl.ColumnIndex - 1));
        }
        else
            for (int r = 0; r < _table.Rows.Count; r++)
                for (int c = 1; c < _table.Columns.Count; c++) list.Add((r, c - 1));
        return list;
    }

    /// <summary>
    /// The "Columns" box sets the table's number of columns (rows derive).
    /// The cell count is unchanged — this only re-views the same cells as a Cols x Rows grid.
    /// </summary>
    private void Reshape()
    {
        if (_cur == null || _colsBox == null) return;
        string txt = (_colsBox.Text ?? "").Trim();
        if (txt.Length == 0) return;    // clearing mid-edit; the final change fires on commit
        // Input that is not a number, or is below 1, just restores the shown column count.
        if (!int.TryParse(txt, out int cols) || cols < 1) { ShowCols(); return; }
        int total = _cur.Rows * _cur.Cols;
        // The cell count must stay the same. For example, 24 cells accept 6 columns (giving 4
        // rows) but refuse 5, because 24 % 5 is not 0.
        if (cols > total || total % cols != 0)
        { _wb.Log($"The table has {total} cells — the column count must divide {total} (entered {cols})."); ShowCols(); return; }
        if (cols == _cur.Cols) return;
        _cur.Cols = cols;
        _cur.Rows = total / cols;
        // Axes are cleared because they no longer fit the new shape; the values are then read
        // again from the image in the new layout.
        _cur.X = _cur.Y = null;
        UseVals(_cur.Read(_pr.Image));
        ShowMapInfo();
        Fill2d();
        _stale3d = true;
        // The 3D surface is rebuilt at once only if it is showing; otherwise it stays flagged
        // stale.
        if (MatDangHien) { _s3d.SetMap(_cur, _vals, GocMapDangLam(), MienMocDoThi); _stale3d = false; }
        if (DoThiDangHien) CapNhatDoThi();
        CapNhatKhungDoi();   // khung mờ đồ thị đi theo hình chữ nhật mới
        _wb.Log($"{_cur.Name}: now viewed as {_cur.Rows}×{_cur.Cols}.");
    }

    /// <summary>Redisplay Cols from the current map (left as is when the map has no columns).</summary>
    private void ShowCols() { if (_colsBox != null) _colsBox.Text = _cur == null ? "" : _cur.Cols.ToString(); }

    private bool Ready()
    {
        if (_pr != null && _cur != null) return true;
        _wb.Log("No map is open.");
        return false;
    }

    private void Snapshot()
    {
        // Copies the map's current bytes before any change. PushUndo can throw here, so callers
        // must call Snapshot before touching _vals.
        var buf = new byte[_cur.ByteLen];
        Buffer.BlockCopy(_pr.Image, (int)_cur.Addr, buf, 0, buf.Length);
        PushUndo((_cur.Addr, buf, _cur));
    }

    /// <summary>Snapshot a raw byte range before a GUI edit.</summary>
    private void SnapshotRaw(uint addr, int len)
    {
        var buf = new byte[len];
        Buffer.BlockCopy(_pr.Image, (int)addr, buf, 0, len);
        PushUndo((addr, buf, null));
    }

    private void PushUndo((uint, byte[], OlsMap) item)
    {
        // Map steps are checked against the map's edit lock, and raw steps (no map) against the
        // raw-write lock. A lock or licence refusal throws before anything is pushed.
        var lyDo = item.Item3 != null ? LyDoSuaMap(item.Item3) : LyDoGhi(ViecGhi.SuaTho);
        if (lyDo != null)
        {
            Bao("READ-ONLY — " + lyDo);
            throw new KhoaGhiException("Edit data", lyDo);
        }
        var quyen = GiayPhepApp.Hoi("Edit data");
        if (!quyen.Mo) { Bao(quyen.Cau); throw new KhoaGhiException("Edit data", quyen.Cau); }
        DayBuoc((item.Item1, item.Item2, item.Item3, null));
    }

    /// <summary>
    /// Bước undo ước tính theo BYTE đang giữ (ảnh byte cộng phần định nghĩa đi kèm).
    /// </summary>
    private static long CoBuoc((uint, byte[], OlsMap, BuocDinhNghia) x)
        => (x.Item2?.Length ?? 0) + (x.Item4?.SoByte ?? 0L);

    /// <summary>
    /// Undo steps are measured by the bytes they hold (image bytes plus definition bytes).
    /// </summary>
    private void DayBuoc((uint, byte[], OlsMap, BuocDinhNghia) item)
    {
        DonKemDongBo();
        // snapshot cả stack để nếu ghi bị từ chối thì trả lại được lịch sử, không giữ một bước rác
        _lichSuTruocBuoc = (_undo.ToArray(), _redo.ToArray(), _undoBytes, _undoFullSaid);
        // Any new step makes the redo branch invalid.
        _redo.Clear();
        _undo.Push(item);
        _undoBytes += CoBuoc(item);
        _btnUndo.Enabled = true;
        // Fast path: while within the soft count and the byte budget, nothing is trimmed, and the
        // "full" warning may be shown again next time.
        if (_undo.Count <= UndoSoft && _undoBytes <= UndoBudget) { _undoFullSaid = false; return; }
        var n = 0; long sum = 0;
        // Walks from the newest step. It keeps at most UndoDepth steps while the total stays
        // within UndoBudget, but always keeps the newest step even if that step alone is over
        // budget. For example, with a budget of 100 and newest steps of 60, 30 and 20, it keeps
        // two steps totalling 90.
        foreach (var x in _undo) { long b = CoBuoc(x); if (n >= UndoDepth) break; if (n > 0 && sum + b > UndoBudget) break; sum += b; n++; }
        if (n >= _undo.Count) { _undoFullSaid = false; return; }
        // Stack.ToArray lists the newest step first. Taking n and reversing lets the pushes
        // rebuild the same order with the oldest kept step at the bottom.
        var giu = _undo.ToArray().Take(n).Reverse().ToList();

        _undo.Clear(); _redo.Clear();
        foreach (var x in giu) _undo.Push(x);
        _undoBytes = sum;
        // The warning is logged only once until the stack fits again.
        if (!_undoFullSaid)
        { _undoFullSaid = true; _wb.Log($"⚠ Undo stack full ({n} steps · {Fmt(sum)}) — the oldest step was dropped. Ctrl+Z cannot go back further than that."); }
    }

    private void Commit()
    {
        int changed; string note;
        try
        {
            // A KhoaGhiException, including the one thrown just below, is not caught here and
            // reaches the caller.
            KiemMienSoThuc();
            if (LaProjectRieng && _img?.DuAnRieng is { } du)
            {
                // Projects with their own project file write through TepDuAn; all others write
                // through OlsGhi.
                changed = TepDuAn.SuaBang(du, _cur, _vals, out note);
            }
            else
            {
                if (_hs == null) throw new KhoaGhiException("Edit data",
                    "This file is read-only. Editing values and saving are only open for OLS projects (.ols) — "
                    + "this format has no test yet against an independent source (an exported "
                    + "reference file, an OEM stock file with a correct checksum, or a tuner's "
                    + "stock/mod pair) proving that the app writes every byte correctly. The original file on disk is not touched.");
                changed = OlsGhi.SuaBang(_hs, _cur, _vals, out note);
            }
        }
        catch (Exception ex) when (ex is not KhoaGhiException && ex is InvalidOperationException or ArgumentException)
        {
            // On a caught failure, the history goes back to before the snapshot, and the values
            // are read again from the image so the rejected edit disappears from the grid.
            TraLaiLichSuTruocBuoc();
            UseVals(_cur.Read(_pr.Image)); RefreshCells();
            CapNhatKhoaGhi();
            var msg = "\"" + _cur.Name + "\" not edited: " + ex.Message;
            _wb.Log("⚠ " + msg + " — no byte of the image changed.");
            Bao(msg);
            return;
        }
        // After success, values are read back from the image so the grid shows what was stored
        // after rounding, not what was typed.
        UseVals(_cur.Read(_pr.Image));
        if (_active != null) _active.Dirty = true;
        RefreshCells();
        AfterImageEdit(_cur.Addr, _cur.ByteLen);
        if (changed > 0) CapNhatKhoaGhi();
        if (changed == 0) _wb.Log("(no byte changed — rounded back to the old value)");
        if (note != null) _wb.Log("⚠ " + _cur.Name + ": " + note);
        XemTruocMapDangSua();
    }

    /// <summary>Bỏ bước vừa chụp khi ghi bị chặn — lịch sử chỉ giữ thao tác đã ghi được.</summary>
    private void BoPhieuVuaChup() { if (_undo.Count == 0) return; _undoBytes -= CoBuoc(_undo.Pop()); _btnUndo.Enabled = _undo.Count > 0; }

    /// <summary>
    /// With no saved history, this only drops the newest step.
    /// </summary>
    private void TraLaiLichSuTruocBuoc()
    {
        if (_lichSuTruocBuoc is not { } truoc) { BoPhieuVuaChup(); return; }
        var (undo, redo, dung, full) = truoc;
        _undo.Clear(); _redo.Clear();
        // The saved arrays list the top item first, so pushing from the end rebuilds each stack in
        // its original order.
        for (int i = undo.Length - 1; i >= 0; i--) _undo.Push(undo[i]);
        for (int i = redo.Length - 1; i >= 0; i--) _redo.Push(redo[i]);
        _undoBytes = dung; _undoFullSaid = full;
        _btnUndo.Enabled = _undo.Count > 0;
        // The saved history is cleared, so a second call only pops a step.
        _lichSuTruocBuoc = null;
    }

    private bool GhiTho(long viTri, byte[] moi)
    {
        // Without _hs, writable image kinds take bytes directly after a bounds check. For example,
        // 8 bytes at 1020 in a 1024-byte image reach 1028 and are refused.
        if (_hs == null && AnhVanBanGhiDuoc)
        {
            if (viTri < 0 || moi == null || viTri + moi.Length > _pr.Image.Length)
            {
                TraLaiLichSuTruocBuoc();
                Bao("Not edited: " + (moi?.Length ?? 0) + " bytes at " + Disp(viTri) + " fall outside the image.");
                return false;
            }
            Buffer.BlockCopy(moi, 0, _pr.Image, checked((int)viTri), moi.Length);
            return true;
        }
        if (_hs == null)
            throw new KhoaGhiException("Edit bytes",
                "This file is read-only. Editing values and saving are only open for OLS projects (.ols) — "
                + "this format has no test yet against an independent source (an exported "
                + "reference file, an OEM stock file with a correct checksum, or a tuner's "
                + "stock/mod pair) proving that the app writes every byte correctly. The original file on disk is not touched.");
        // The checked cast turns a position beyond the int range into an OverflowException, which
        // is caught with the write errors below.
        try { OlsGhi.SuaTho(_hs, checked((int)viTri), moi); return true; }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or OverflowException)
        {
            TraLaiLichSuTruocBuoc();
            var msg = $"{moi.Length} bytes at {Disp(viTri)} not edited: {ex.Message}";
            _wb.Log("⚠ " + msg + " — no byte of the image changed.");
            Bao(msg);
            return false;
        }
    }

    /// <summary>
    /// Direct writing is open for the kinds "bin" and "rignostune", for text images, and for "cat"
    /// images only while CatLyDoKhoa gives no lock reason.
    /// </summary>
    private bool AnhVanBanGhiDuoc => _hs == null && _img != null
        && (_img.Kind == "bin" || _img.Kind == "rignostune"
            || _img.VanBan != null || (_img.Kind == "cat" && _img.Cat != null && CatLyDoKhoa == null));

    internal string CatLyDoKhoa
    {
        get
        {
            if (_img == null || _img.Kind != "cat" || _img.Cat == null) return null;
            // The lock reason is cached per image object (by reference) and computed again only
            // when _img becomes a different object.
            if (!ReferenceEquals(_catLyDoCua, _img))
            {
                _catLyDoCua = _img;
                _catLyDo = CatFls.CoTheSuaH9(_img.Cat.Lines, out var lyDo)
                    ? null
                    : "Editing and saving this Caterpillar file are locked: MIROVIA Tune cannot recalculate its H9 checksum, so a saved file would be rejected by the ECM. " + lyDo;
            }
            return _catLyDo;
        }
    }

    internal string LyDoGhi(ViecGhi viec)
    {
        // For ViecGhi value 0, a project with its own project file needs no further checks.
        if (viec == 0 && _img?.DuAnRieng != null) return null;
        if ((viec == ViecGhi.SuaTho || viec == ViecGhi.Luu) && CatLyDoKhoa != null) return CatLyDoKhoa;
        bool coHs = _hs != null;
        bool vanBan = AnhVanBanGhiDuoc;
        string khoaGhi = _hs?.LyDoKhoaGhi;
        string khoaAnh = _hs?.LyDoKhoaAnh;
        // The checksum verification runs only when asking about SuaChecksum and an image is
        // present.
        bool daKiem = viec == ViecGhi.SuaChecksum && _pr?.Image != null
            && Router.SuaDaKiem(CsNow().Fam, _pr.Image, OriginalChoChecksum());
        return KhoaGhi.LyDo(viec, coHs, vanBan, khoaGhi, khoaAnh, daKiem);
    }

    internal string LyDoSuaMap(OlsMap m)
    {
        var lyDo = LyDoGhi(ViecGhi.SuaMap);
        if (lyDo != null) return lyDo;
        // Returns the first reason found: the general map-edit lock, then a per-map reason from
        // the project file, or else from OlsGhi. Without _hs or a map, there is no reason.
        if (_img?.DuAnRieng != null) return TepDuAn.LyDoKhongSuaMap(_img.DuAnRieng, m);
        if (_hs == null || m == null) return null;
        return OlsGhi.LyDoKhongSua(_hs, m);
    }

    private string KiemLaiSuaMap(OlsMap m)
    {
        var lyDo = LyDoSuaMap(m);
        if (lyDo != null) return lyDo;
        if (_img?.DuAnRieng != null) return TepDuAn.LyDoKhongSuaMap(_img.DuAnRieng, m);
        try
        {
            // A warning from the self-check is logged but does not block the edit; an
            // InvalidOperationException becomes the lock reason and refreshes the lock state.
            var canhBao = OlsGhi.ChotTuKiem(_hs, m);
            if (canhBao != null) _wb.Log(canhBao);
            return null;
        }
        catch (InvalidOperationException ex)
        {
            CapNhatKhoaGhi();
            return ex.Message;
        }
    }

    /// <summary>
    /// Unlike CoDauSao below, this also counts changes to a project with its own project file;
    /// CoDauSao looks only at _daSuaTuLanLuu and unsaved OLS data.
    /// </summary>
    internal bool CoDoiChuaLuu => _daSuaTuLanLuu
        || (LaProjectRieng ? ProjectRiengDaDoi() : _hs != null && OlsGhi.CoThayDoiChuaLuu(_hs));

    internal bool CoDauSao => _daSuaTuLanLuu || !LaProjectRieng && _hs != null && OlsGhi.CoDuLieuChuaLuu(_hs);

    internal IReadOnlyList<OlsMap> MapChuaVaoFile
    {
        get
        {
            if (_pr == null) return Array.Empty<OlsMap>();
            // Without _hs, every map counts as not in the file; with _hs, only maps not in
            // _mapTrongFile count.
            if (LaProjectRieng) return _pr.Maps.Where(m => !_mapDaLuuRieng.Contains(m)).ToList();
            return _hs == null
                ? _pr.Maps.ToList()
                : _pr.Maps.Where(m => !_mapTrongFile.Contains(m)).ToList();
        }
    }

    /// <summary>
    /// Singular and plural change together; for example, n = 1 gives "1 map definition … is".
    /// </summary>
    internal static string CauMapChuaVaoFile(int n)
        => n + (n == 1 ? " map definition" : " map definitions")
            + " loaded from outside (A2L / map pack / search / selection) " + (n == 1 ? "is" : "are")
            + " not in the .ols file — Save writes image cells only, MIROVIA Tune cannot write map definitions to .ols yet; import them again after reopening the project.";

    internal static string CauMapChiTrongPhien(int n)
        => n + (n == 1 ? " map definition" : " map definitions")
            + " (selection -> map / A2L / map pack / search) " + (n == 1 ? "exists" : "exist")
            + " in this session only — this image file holds data only: Save writes the bytes, not map definitions; import them again after reopening the file.";

    internal string CauMapChuaLuu(int n)
    {
        // Picks the message: session-only when there is no _hs, the .ols message when there is,
        // and the project message for a project with its own project file.
        if (!LaProjectRieng) return _hs == null ? CauMapChiTrongPhien(n) : CauMapChuaVaoFile(n);
        return n + (n == 1 ? " map definition is" : " map definitions are") + " not saved yet. Save keeps them in the MIROVIA project.";
    }

    internal string LuuRa => _luuRa;
}
}
