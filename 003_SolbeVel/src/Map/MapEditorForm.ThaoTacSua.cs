/*
 * Editing commands for the map editor form: undo of image edits, byte-to-map lookups, hex value
 * stepping, address-to-offset conversion, restoring Original values, and interpolation and
 * round/limit over map cells, plus a text prompt and a windowless screenshot routine. An undo
 * entry holds an offset, the bytes it replaced, the owning map and a fourth item; undoing writes
 * those bytes back into _pr.Image, pushes the overwritten bytes onto _redo, then re-reads
 * whichever view shows that range. Map-cell commands take a Snapshot, change _vals, then Commit,
 * while hex commands hand the chosen offsets and a source buffer to GhiVungHex. The screenshot
 * routine drives a real form through open, select, page switching and compare, and saves each page
 * as a PNG.
 */
using System.Data;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using BeltaNix.App;

namespace SolbeVel.Map;

internal sealed partial class MapEditorForm : Form
{
    private void DoUndo()
    {
        if (_undo.Count == 0) return;
        // Entries whose fourth item is set go to HoanTacDinhNghia instead of a byte restore; Peek
        // rather than Pop leaves the entry on the stack for that path.
        if (_undo.Peek().Item4 is not null) { HoanTacDinhNghia(); return; }
        var (off, prev, owner, _) = _undo.Pop();
        // _undoBytes tracks the total size of stored undo buffers, so the popped entry's length is
        // taken off.
        _undoBytes -= prev?.Length ?? 0;
        // Lưu lại đoạn sắp bị ghi đè để “làm lại” (redo) về.
        var cur = new byte[prev!.Length];
        // The bytes about to be overwritten are copied first, with the same offset and length as
        // prev, so a later redo can put them back.
        Buffer.BlockCopy(_pr!.Image, (int)off, cur, 0, cur.Length);
        _redo.Push((off, cur, owner, null));
        Buffer.BlockCopy(prev, 0, _pr.Image, (int)off, prev.Length);
        TraKemDongBo(prev, cur);
        // Cùng lý do với DoRedo: trả kèm bản gốc TRƯỚC khi kiểm tranh chấp.
        LanPhanTramSauHoanTac(off, cur);
        // When the restored range touches a difference / percent sync block, the whole redo stack
        // and its companion data are dropped, so redo cannot replay against a changed block.
        if (ChamKhoiTayChenhPhanTram(off, prev.Length))
        {
            _redo.Clear();
            DonKemDongBo();
            _wb.Log("Redo is not available after undoing an edit of a difference / percent sync block.");
        }
        _btnUndo.Enabled = _undo.Count > 0;
        // The refresh depends on where the bytes belong: the open map is re-read in place, another
        // known map is selected (which re-reads it), and an edit with no owner is re-read only if
        // it overlaps the open map.
        if (owner is not null && owner == _cur)
        {
            UseVals(_cur.Read(_pr.Image));
            // Cells are redrawn only when the 2D view is not marked stale.
            if (!_stale2d) RefreshCells();
        }
        else if (owner is not null && _pr.Maps.Contains(owner))
        {
            SelectTreeNode(owner);      // SelectMap bên trong đã đọc lại _vals
        }
        else if (_cur is not null
                 && off < _cur.Addr + _cur.ByteLen
                 && off + prev.Length > _cur.Addr)
        {
            // Thao tác ngoài đối tượng vừa sửa (vd “đổi sang IEEE-754”) vẫn có thể
            // ghi lên chính map này — đọc lại để ô không hiển thị số cũ.
            UseVals(_cur.Read(_pr.Image));
            if (!_stale2d) RefreshCells();
        }
        // The flag stays set only while AfterImageEdit runs, and the finally block clears it even
        // if that call throws.
        _khongLanTruyen = true;
        try { AfterImageEdit(off, prev.Length); } finally { _khongLanTruyen = false; }
        _wb.Log($"Undo: {(owner is not null ? owner.Name : prev.Length + " bytes at " + Disp(off))}");
    }

    // Bảng tra: byte thuộc map nào — 0 ngoài mọi map · 1/2 không dấu/có dấu (trừ 2D)
    // · 3/4 không dấu/có dấu (2D). MapAt() đi bộ cả danh sách map, mà undo/redo/vẽ
    // gọi theo TỪNG byte — ngữ nghĩa first-match (2D được ưu tiên) giữ y nguyên.
    private Func<long, bool> BangDauTheoMap(long tu, long den)
    {
        // An empty or reversed range, or no project, gives a predicate that is always false.
        if (_pr is null || den <= tu) return _ => false;
        // Only maps with a nonzero length that intersect the half-open range [tu, den) are placed
        // in the table.
        var trung = _pr.Maps.Where(m => m.ByteLen > 0
            && m.Addr < den && m.Addr + m.ByteLen > tu).ToList();
        if (trung.Count == 0) return _ => false;
        if (den - tu > int.MaxValue)
            // Không cấp bảng quá 2 GB — tra MapAt theo từng byte.
            return at => MapAt(at)?.Signed ?? false;
        var mang = new byte[den - tu];
        foreach (var m in trung)
        {
            bool no2d = CatOf(m) == 0;          // 2D ghi đè map không phải 2D
            // Maps with CatOf 0 get codes 3/4, the others 1/2; odd codes are unsigned and even
            // codes are signed.
            byte b = (byte)(no2d ? m.Signed ? 4 : 3 : m.Signed ? 2 : 1);
            long tu1 = Math.Max(m.Addr, tu) - tu;
            long den1 = Math.Min(m.Addr + m.ByteLen, den) - tu;
            for (long t = tu1; t < den1; t++)
                if (mang[t] == 0 || (no2d && mang[t] < 3)) mang[t] = b;
        }
        // Offsets outside the range return false, and inside it only the signed codes 2 and 4
        // return true.
        return at => at >= tu && at < den && mang[at - tu] is 2 or 4;
    }

    // MapAt giữ ngữ nghĩa first-match với danh sách bản đồ (2D được ưu tiên).
    private OlsMap? MapAt(long off)
    {
        // Counts every call so tests can see how often the per-byte walk runs.
        SoLanMapAtChoTest++;
        if (_pr is null) return null;
        OlsMap? first = null;
        foreach (var m in _pr.Maps)
        {
            // Map extents are half-open: Addr is inside, Addr + ByteLen is not.
            if (off < m.Addr || off >= m.Addr + m.ByteLen) continue;
            // A CatOf 0 map wins at once; otherwise the first covering map is kept, and null comes
            // back when none covers off.
            if (CatOf(m) == 0) return m;
            first ??= m;
        }
        return first;
    }

    // Tăng / giảm giá trị vùng chọn trong hex view.
    private void BumpHex(int huong, bool ctrl = false)
    {
        if (_hex.SoThuc)
        {
            if (!SanSangSuaHex("Value " + (huong >= 0 ? "+ 1" : "- 1"),
                               out var os, true, true)) return;
            // Step is sign × SoNac × 10^-decimals shown; if SoNac gives 5 and two decimals are
            // shown, one press adds 0.05.
            double buoc = Math.Sign(huong) * CauHinh.HienTai.SoNac(4, ctrl) * Math.Pow(10, -_hex.LeSoThucHien);
            // The source buffer for the edit comes from the current mode; a false result cancels
            // the bump with nothing written.
            if (!NguonSuaHexTheoCheDo("Value " + (huong >= 0 ? "+ 1" : "- 1"), os, out var moc)) return;
            GhiVungHexSoThuc(os, x => x + buoc, moc);
            return;
        }
        if (!SanSangSuaHex("Value " + (huong >= 0 ? "+ 1" : "- 1"), out var offs, false, true)) return;
        // Math.Sign makes the step exactly ±SoNac for the element size, and zero when huong is 0.
        int delta = Math.Sign(huong) * CauHinh.HienTai.SoNac(_hex.Elem, ctrl);
        if (!NguonSuaHexTheoCheDo("Value " + (huong >= 0 ? "+ 1" : "- 1"), offs, out var moc2)) return;
        GhiVungHex(offs, moc2, x => x + delta, true);
    }

    private void CreateMapFromSelection() { DoSelectionToMap(); }

    // Quy đổi địa chỉ thành offset: thử diễn giải như địa chỉ theo base trước,
    // rồi (nếu cho phép) như offset thẳng. Trả false khi không cách nào hợp lệ.
    private bool TryAddrToOffset(ulong a, bool rawFallback, out long off, out string? how)
    {
        off = 0; how = null;
        // An absent or empty image can hold no offset.
        if (_pr?.Image is null || _pr.Image.Length == 0) return false;
        // Without a loaded image the base is 0, so the address is taken as an offset directly.
        uint b = _img?.BaseAddr ?? 0;
        // With base 0x80000000, address 0x80001234 in a 0x10000-byte image maps to offset 0x1234;
        // how is left null when the base is 0.
        if (a >= b && a - b < (ulong)_pr.Image.Length) { off = (long)(a - b); if (b != 0) how = $"read as base address 0x{b:X} → offset 0x{off:X}"; return true; }
        // Raw fallback: with that base, 0x1234 fails the first test but, being below the image
        // length, is used as offset 0x1234.
        if (rawFallback && a < (ulong)_pr.Image.Length) { off = (long)a; how = $"0x{a:X} is below the base address 0x{b:X}, so it is read as a raw offset"; return true; }
        return false;
    }

    /// <summary>
    /// Modal one-line input box that returns the typed text on OK and null on Cancel or close.
    /// </summary>
    private string? Prompt(string title, string label, string init)
    {
        using var f = new MiroviaForm { Text = title, FormBorderStyle = FormBorderStyle.FixedDialog,
            MinimizeBox = false, MaximizeBox = false, ShowInTaskbar = false,
            StartPosition = FormStartPosition.CenterParent, Font = Ui.Body, AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink, BackColor = Ui.Surface };
        var stack = new TableLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            ColumnCount = 1, Padding = new Padding(14), Dock = DockStyle.Fill };
        stack.Controls.Add(Ui.Text(label));
        var tb = Ui.Input();
        tb.Width = Ui.Dp(f, 280);
        tb.Text = init ?? "";
        stack.Controls.Add(tb);
        var buttons = new FlowLayoutPanel { AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink, FlowDirection = FlowDirection.RightToLeft,
            Dock = DockStyle.Fill, Margin = new Padding(0, 10, 0, 0) };
        var ok = Ui.Btn("OK", Ui.Look.Primary); ok.DialogResult = DialogResult.OK;
        var no = Ui.Btn("Cancel"); no.DialogResult = DialogResult.Cancel;
        buttons.Controls.Add(ok); buttons.Controls.Add(no);
        stack.Controls.Add(buttons);
        f.Controls.Add(stack);
        // Enter triggers OK and Esc triggers Cancel through the dialog results set on the buttons.
        f.AcceptButton = ok; f.CancelButton = no;
        // The initial text is selected so that typing replaces it.
        tb.SelectAll();
        return f.ShowDialog(this) == DialogResult.OK ? tb.Text : null;
    }

    private static Icon? LoadIcon()
    {
        // Uses the first resource whose name ends in app.ico, ignoring case; any failure yields
        // null and the form keeps its default icon.
        try
        {
            var asm = System.Reflection.Assembly.GetExecutingAssembly();
            foreach (var n in asm.GetManifestResourceNames())
                if (n.EndsWith("app.ico", StringComparison.OrdinalIgnoreCase))
                { using var s = asm.GetManifestResourceStream(n)!; return new Icon(s); }
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Blocks in the WinForms message loop until the main window closes.
    /// </summary>
    public static void RunStandalone(string? path) => Application.Run(TaoCuaSoChinh(path));

    public static void Shot(string dir, float scale, string sample, string? peer = null)
    {
        Directory.CreateDirectory(dir);
        using var f = new MapEditorForm(new ShotBench());
        // Prompts are replaced by stubs that return at once, so the run never waits for user
        // input.
        f._hideOnClose = false;
        // Nothing may wait for a click here: no tip is shown, and an .ols with several versions
        // opens at the version the chooser proposes.
        f.HopMeoThay = _ => false;
        f.HopChonVersionThay = _ => DialogResult.OK;
        f.WindowState = FormWindowState.Normal;
        f.ClientSize = new Size(1600, 950);
        // Fonts are scaled only when scale differs from 1 by more than 0.01.
        if (Math.Abs(scale - 1f) > 0.01f) ScaleFonts(f, scale);
        f.Show();
        // DoEvents lets pending layout and paint messages run before the next step and before each
        // capture.
        Application.DoEvents();
        if (!string.IsNullOrEmpty(sample))
        {
            f.OpenPathSync(sample, false, true);
            Application.DoEvents();
            // Chọn 3 map đầu thuộc lớp bảng 2D; không có thì lấy 3 map đầu.
            var hai = f._pr?.Maps.Where(m => CatOf(m) == 0).Take(3).ToList();
            if (hai is null || hai.Count == 0) hai = f._pr?.Maps.Take(3).ToList();
            if (hai is not null) foreach (var m in hai) f.SelectMap(m, false);
            // With three or more panes open, the last one is folded before capturing.
            if (f._panes.Count >= 3) f.FoldPane(f._panes[^1], true);
        }
        // text · 2D · 3D
        string pct = ((int)(scale * 100)).ToString();
        string[] page = ["text", "2d", "3d"];
        for (int i = 0; i < 3; i++)
        {
            f.ShowPage(i);
            f.PerformLayout();
            Application.DoEvents();
            using var bmp = new Bitmap(f.Width, f.Height);
            f.DrawToBitmap(bmp, new Rectangle(0, 0, f.Width, f.Height));
            bmp.Save(Path.Combine(dir, $"{pct}-mapeditor-{page[i]}.png"), ImageFormat.Png);
            Overflow(f, $"mapeditor/{page[i]}");
        }
        // Counts saved images for the summary line: 3 pages, 4 with a compare file, 5 when a
        // nonzero Delta was detected.
        int chup = 3;
        // Có file đối chiếu: chụp thêm ảnh so sánh.
        if (!string.IsNullOrEmpty(peer) && f._pr is not null)
        {
            f.OpenCompare(peer, null);
            Application.DoEvents();
            f.ShowPage(0);                 // trang text
            f.PerformLayout();
            Application.DoEvents();
            using (var bmp = new Bitmap(f.Width, f.Height))
            {
                f.DrawToBitmap(bmp, new Rectangle(0, 0, f.Width, f.Height));
                bmp.Save(Path.Combine(dir, $"{pct}-mapeditor-compare.png"), ImageFormat.Png);
                Overflow(f, "mapeditor/compare");
                Console.WriteLine("  " + f.CompareSelfCheck());
            }
            chup = 4;
            // Tự nhận diện Delta; có Delta thì chụp thêm một ảnh riêng.
            f.DetectDeltaAuto();
            if (f._delta != 0)
            {
                f.PerformLayout();
                Application.DoEvents();
                using var bmp = new Bitmap(f.Width, f.Height);
                f.DrawToBitmap(bmp, new Rectangle(0, 0, f.Width, f.Height));
                bmp.Save(Path.Combine(dir, $"{pct}-mapeditor-compare-delta.png"), ImageFormat.Png);
                Overflow(f, "mapeditor/compare-delta");
                Console.WriteLine($"  ap Delta = {DeltaText(f._delta)} -> anh compare-delta");
                chup = 5;
            }
        }
        Console.WriteLine($"mapshot {pct}%: {chup} images -> {dir}");
    }

    private static void ScaleFonts(Control root, float k)
    {
        var own = new List<Control>();
        // Only controls that hold their own Font object are collected, since the others return the
        // parent's font and would otherwise be scaled twice; the root always counts.
        Walk(root, c => { if (c.Parent is null || !ReferenceEquals(c.Font, c.Parent.Font)) own.Add(c); });
        foreach (var c in own)
        {
            c.Font = new Font(c.Font.FontFamily, c.Font.Size * k, c.Font.Style);
            if (c is ToolStrip ts)
                foreach (ToolStripItem it in ts.Items)
                    if (it.Font is not null && !ReferenceEquals(it.Font, ts.Font))
                        it.Font = new Font(it.Font.FontFamily, it.Font.Size * k, it.Font.Style);
        }
    }

    private static void Walk(Control c, Action<Control> visit)
    {
        // Pre-order depth-first visit of the whole control tree.
        visit(c);
        foreach (Control con in c.Controls) Walk(con, visit);
    }

    // Báo control tràn khỏi vùng client của control cha; bỏ qua cha có cuộn
    // và FlowLayoutPanel tự co giãn.
    private static void Overflow(Control root, string where)
    {
        foreach (Control c in root.Controls)
        {
            if (c.Visible && c.Parent is not null && c.Width > 0 && c.Height > 0)
            {
                var area = c.Parent.ClientRectangle;
                bool cuon = c.Parent is ScrollableControl sc && sc.AutoScroll;
                bool khung = c.Parent is FlowLayoutPanel flp && flp.AutoSize;

                // A 2-pixel tolerance is allowed before a control counts as overflowing its
                // parent.
                if (!cuon && !khung && (c.Right > area.Right + 2 || c.Bottom > area.Bottom + 2))
                    Console.WriteLine($"  OVERFLOW [{where}] {c.GetType().Name} \"{c.Text}\" " +
                                      $"({c.Left},{c.Top},{c.Width}x{c.Height}) inside {area.Width}x{area.Height}");
            }
            // Recursion goes into every child, including those whose own overflow check was
            // skipped.
            Overflow(c, where);
        }
    }

    private void TaoMapTuVung(string ten, int rows, int cols, int elem, long start)
    {
        // EndAddr is start + rows × cols × elem, e.g. 2 × 3 cells of 2 bytes at 0x100 end at
        // 0x10C.
        var m = new OlsMap
        {
            Name = ten, Desc = "marked in the hexdump", Unit = "raw",
            Addr = (uint)start, EndAddr = (uint)(start + rows * cols * elem),
            Rows = rows, Cols = cols, Elem = elem, Be = _hex.Be,
            Signed = _hex.Signed, Factor = 1, Offset = 0, Gen = 0
        };
        // A map that would run past the end of the image is refused and never added.
        if (m.Addr + m.ByteLen > _pr!.Image.Length)
        {
            _wb.Log($"Table {cols}×{rows} reaches beyond the end of the image."); return;
        }
        _pr.Maps.Add(m);
        // The tree is rebuilt before selecting, so the new map has a node to select.
        FillTree();
        SelectTreeNode(m);
        _wb.Log($"Created map \"{m.Name}\"  {m.Cols}×{m.Rows} at {Disp(m.Addr)} ({m.ByteLen} bytes).");
    }

    // Dữ liệu gốc: ưu tiên Moc, rơi về nguồn Original nguyên văn khi Moc null.
    private byte[]? OrigBuf => Moc ?? _img?.Original;

    // Đưa ô/vùng hex đã chọn về từng byte khớp Original của toàn dự án.
    private void DoOriginalValue()
    {
        var og = OrigBuf;
        if (og is null) { _wb.Log("This file has no Original version — nothing to restore."); return; }
        // When set, only offsets in the half-open range [Item1, Item2) can be restored; null means
        // no limit.
        var mien = MienMocLechHieuLuc;
        if (_page == 0)
        {
            var offs = _hex.CacOChon().Where(o => mien is null || o >= mien.Value.Item1 && o < mien.Value.Item2).ToList();
            if (offs.Count == 0) { _wb.Log(_hex.VungChon is null ? "Nothing selected." : "The selection lies outside the Original."); return; }
            // The Original is passed as the source buffer with an identity transform, so each
            // chosen element takes its Original value.
            GhiVungHex(offs, og, x => x, true);
            _wb.Log($"Restored {offs.Count} elements at {Disp(offs[0])} to the Original.");
            return;
        }
        if (!Ready()) return;
        var ob = Target();
        if (ob.Count == 0) { _wb.Log("No cells selected."); return; }
        // The whole map must fit inside the Original before any cell is read from it.
        if (_cur!.Addr + _cur.ByteLen > og.Length)
        { _wb.Log("This map lies outside the Original."); return; }
        if (mien is not null) { var mienMap = mien.Value;
            // A cell's absolute offset is the map address plus Abs(row, col); cells outside the
            // range are dropped.
            ob.RemoveAll(p => _cur.Addr + _cur.Abs(p.Item1, p.Item2) < mienMap.Item1
                           || _cur.Addr + _cur.Abs(p.Item1, p.Item2) >= mienMap.Item2);
            if (ob.Count == 0) { _wb.Log("The selection lies outside the reference."); return; }
        }
        // Snapshot records the undo state before _vals changes, and Commit then writes the cells
        // back.
        var goc = _cur.Read(og); Snapshot();
        foreach (var (r, c) in ob) _vals![r, c] = goc[r, c];
        Commit();
        _wb.Log($"{_cur.Name}: {ob.Count} cells restored to the original value.");
    }

    private void DoSelectChanges()
    { Bao(ChonThayDoi((Control.ModifierKeys & Keys.Control) != 0)); }

    // Cho test gọi thẳng đường nội suy.
    internal void DoInterpolateChoTest(bool boQuaHop = false) => DoInterpolate(boQuaHop);

    private void DoInterpolate() => DoInterpolate(false);

    private void DoInterpolate(bool boQuaHop)
    {
        if (!SanSangSuaMap("Interpolate values…", out var oc)) return;
        if (_cur!.Float || _cur.Bit) { Bao("Interpolate values… — not open for float / 1-bit maps yet."); return; }
        var r0 = oc.Min(p => p.Item1); var r1 = oc.Max(p => p.Item1);
        var c0 = oc.Min(p => p.Item2); var c1 = oc.Max(p => p.Item2);
        // The selection must fill its bounding box; rows 2–3 by cols 1–4 need 8 distinct cells, so
        // 7 are refused.
        if (oc.Distinct().Count() != (r1 - r0 + 1) * (c1 - c0 + 1))
        { Bao("Interpolate values… — requires a rectangular selection."); return; }
        var trucX = _cur.X?.Values; var trucY = _cur.Y?.Values;
        var nguon = new double[_cur.Rows, _cur.Cols];
        for (int r = 0; r < _cur.Rows; r++)          // giá trị hiển → thô
        for (int c = 0; c < _cur.Cols; c++) nguon[r, c] = Math.Round(_cur.ThoTuGiaTri(_vals![r, c]));
        // One local function serves both the dialog and the final run, using the same source grid
        // and axes.
        KetQuaNoiSuy Chay(TuyChonNoiSuy tc) => NoiSuy.Tinh(nguon, r0, r1, c0, c1, tc, trucX, trucY);
        var duAn = _duAn;
        // The edit source is stamped before the dialog, and KiemNguonSua checks it after the
        // dialog closes; a failed check writes nothing.
        var luc0 = ChotNguonSua();
        TuyChonNoiSuy tuyChon;
        if (boQuaHop)
        { tuyChon = HopNoiSuy.Nho.Chep(); }
        else
        {
            using var hop = new HopNoiSuy(Chay);
            // HopNoiSuyThay can stand in for ShowDialog; any result other than OK cancels.
            if ((HopNoiSuyThay?.Invoke(hop) ?? hop.ShowDialog(this)) != DialogResult.OK) return;
            if (!KiemNguonSua(duAn, luc0, "Interpolate values")) return;
            tuyChon = hop.TuyChon; hop.GhiNho();
        }
        var kq = Chay(tuyChon);
        // A refusal shows its reason and returns before Snapshot, so no undo entry is made.
        if (kq.TrangThai == TrangThaiNoiSuy.TuChoi) { Bao($"Interpolate values… — {kq.Cau}"); return; }
        Snapshot();
        for (int r = r0; r <= r1; r++)
        for (int c = c0; c <= c1; c++)
            _vals![r, c] = ThanhHien(_cur, KepTho(_cur, (long)Math.Clamp(Math.Truncate(kq.GiaTri[r - r0, c - c0]), -9e18, 9e18)));
        Commit();
        // _lanCuoi keeps a closure over the same rectangle, under the name stored next to it.
        _lanCuoi = () => MaHoaThanhNoiSuy(r0, r1, c0, c1);
        _tenLanCuoi = "Interpolate values";
        _wb.Log($"{_cur.Name}: interpolated {r1 - r0 + 1}×{c1 - c0 + 1} cells{(kq.Cau is not null ? " — " + kq.Cau : "")}.");
        if (kq.Cau is not null) Bao($"Interpolate values… — {kq.Cau}");
    }

    // Cho test gọi thẳng đường làm tròn / giới hạn.
    internal void DoRoundLimitChoTest() => DoRoundLimit();

    // Cho test chụp giống menu Edit thật.
    internal void BamHoanTac() => DoUndo();
    internal void BamLamLai() => DoRedo();

    private void DoRoundLimit()
    {
        if (!Ready()) return;
        var duAn = _duAn;
        var luc0 = ChotNguonSua();
        var ob = Target();
        using var hop = new HopLamTron();
        // The dialog's choices are read whatever the result, because Yes and No also act on them.
        var kqHop = HopLamTronThay?.Invoke(hop) ?? hop.ShowDialog(this);
        int ham = hop.HamChon;
        hop.DocChuSo(out int chuso);
        hop.DocGiaTri(out double gtri);
        // The source check applies only to OK, Yes and No; the other results fall through and
        // return without writing.
        if (kqHop is DialogResult.OK or DialogResult.Yes or DialogResult.No
            && !KiemNguonSua(duAn, luc0, "Round/limit values")) return;
        // Yes selects and No deselects the cells inside the limit, without changing values; only
        // functions 3 and 4 support this.
        if (kqHop is DialogResult.Yes or DialogResult.No)
        {
            if (ham is not (3 or 4)) { Bao("Not available yet: Highest / Lowest."); return; }
            int dem = 0;
            // Grid column c + 1 holds value column c, so the loop stops when that grid column does
            // not exist.
            for (int r = 0; r < _table!.Rows.Count && r < _vals!.GetLength(0); r++)
                for (int c = 0; c < _vals.GetLength(1) && c + 1 < _table.Columns.Count; c++)
                    if (HopLamTron.TrongGioiHan(ham, _vals[r, c], gtri))
                    { _table.Rows[r].Cells[c + 1].Selected = kqHop == DialogResult.Yes; dem++; }
            _wb.Log($"{_cur!.Name}: {(kqHop == DialogResult.Yes ? "selected " : "de-selected ")}{dem} cells within the limit " +
                    $"({HopLamTron.TenHam[ham]} {gtri.ToString("G6", System.Globalization.CultureInfo.InvariantCulture)}).");
            return;
        }
        if (kqHop != DialogResult.OK) return;
        if (ham is 5 or 6) { Bao("Not available yet: Highest / Lowest."); return; }
        // A non-null reason blocks the edit and is shown to the user.
        var loi = LyDoKhoaNghichDao("Round/limit values", false, false);
        if (loi is not null) { Bao(loi); return; }
        if (ob.Count == 0) { _wb.Log("No cells selected."); return; }
        Snapshot();
        int n = 0;
        foreach (var (r, c) in ob)
        {
            double v = _vals![r, c];
            double moi = HopLamTron.ApDung(ham, v, chuso, gtri);
            // Only cells whose value actually changes are counted in the log.
            if (moi != v) { _vals[r, c] = moi; n++; }
        }
        Commit();
        // Functions up to 2 log their digit count, the others the limit value.
        _wb.Log($"{_cur!.Name}: {HopLamTron.TenHam[ham]}" + (ham <= 2 ? $" ({chuso} digits)" : $" {gtri.ToString("G6", System.Globalization.CultureInfo.InvariantCulture)}")
                + $" — {n} / {ob.Count} cells changed.");
    }

    // Nạp ghi chú và marker từ dự án (nếu dự án có).
    private void LoadNotes()
    {
        // Earlier notes and markers are always cleared, even when the project has none.
        _notes.Clear(); _markers.Clear();
        _ghiChuTuDuAn = _pr?.GhiChu is not null;
        if (!_ghiChuTuDuAn) return;
        foreach (var g in _pr!.GhiChu!)
            if (g.LaMarker) { if (!_markers.Contains(g.Dau)) _markers.Add(g.Dau); }
            else _notes.TryAdd(g.Dau, g.Chu);
        _markers.Sort();
    }

    /// <summary>
    /// Cursor cell width in bytes: the hex element size on the hex page, else the map element size,
    /// falling back to 1 for bit maps or when no map is open.
    /// </summary>
    private int CoOConTro() => _page == 0
        ? Math.Max(1, _hex.Elem)
        : Math.Max(1, _cur?.Bit == false ? _cur.Elem : 1);
}
