using BeltaNix.App;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace SolbeVel.Map;

sealed partial class MapEditorForm : Form {
    // 2-file compare — file B shown beside the project at offset Δ: address in B = address here + Δ.
    void DetectDeltaAuto() {
        DuAnMo duAn = _ketNoi != null && DangNoi(_duAn) ? _ketNoi.A : _cmpB != null ? _duAn : null;
        if (duAn == null) return;
        // 'Auto' reads the right panel's cursor — in a linked view that is the B board's active child
        // (with 'keep it' on, since reading the cursor must not move the remembered one).
        CuaSoCon kh = _vung?.NguonTruocThanhNoi ?? _vung?.DangLamViec, luu = kh;
        // The active child is restored afterwards only when it was B's pane and sync is off, since
        // activating it for reading could move the remembered cursor.
        bool giu = _ketNoi != null && ReferenceEquals(kh, _ketNoi.CuaSoB)
            && TrongDuAn(duAn, () => _cmpSticky?.Checked == false);
        try { TrongDuAn(duAn, () => {
        if (_cmpB == null || _pr == null || _hex == null) return;
        var ol = CauHinh.HienTai;
        long? d;
        Cursor old = Cursor; Cursor = Cursors.WaitCursor;
        try {
            // Originals are preferred over edited images on both sides, so earlier edits do not
            // disturb the match search.
            byte[] rh = _ketNoi == null ? (_cmpB.Original ?? _cmpB.Image)
                : TrongDuAn(_ketNoi.B,
                    () => _pr?.Original ?? _img?.Original ?? _pr?.Image);
            d = OffsetTuDongQuanhConTro(_pr.Original ?? _img?.Original ?? _pr.Image,
                rh, _hex.CursorOffset, ol.NoiByteTruoc, ol.NoiByteSau);
        } finally { Cursor = old; }
        if (!d.HasValue) { CompareWarn("Auto Offset: no matching area around the left cursor — unchanged."); return; }
        // A found offset that leaves no common bytes is rejected, keeping the current Δ.
        if (MapCompare.Overlap(_pr.Image.Length, _cmpB.Image.Length, d.Value) <= 0) { CompareWarn("Auto Offset: no overlapping bytes — unchanged."); return; }
        if (!DatOffsetNhapHoacKhong(d.Value)) return;      // the board kept the offset it already has — say nothing
        _cmpShare = -1;
        TraChuOffset(); UpdateConnectLabels();
        CompareWarn("Auto Offset: " + DeltaText(d.Value) + " — matching area around the left cursor.");
        _wb.Log("Auto Offset at left cursor: " + DeltaText(d.Value));
        }); }
        finally { if (giu) _vung?.KichHoat(luu); }
    }

    // Offset = Right cursor − Left cursor — the difference ON THE SCREEN, so the rule is simple to follow.
    void DeltaFromCursor() {
        // Seen from side B, project A is activated first because the left/right cursors are read
        // as A's panes.
        var kn = _ketNoi; if (kn != null && ReferenceEquals(kn.B, _duAn)) KichHoatDuAn(kn.A, true);   // read the right cursor here
        if (_cmpB == null || _hex2 == null) return;
        // Δ = right − left; e.g. right 0x012400, left 0x010400 gives Δ 0x2000.
        long a = _hex.CursorOffset, b = _hex2.CursorOffset, d = b - a;
        if (MapCompare.Overlap(_pr.Image.Length, _cmpB.Image.Length, d) <= 0) {
            CompareWarn("At cursor: Offset " + DeltaText(d) + " leaves no overlapping bytes — unchanged."); return; }
        _cmpShare = -1;
        SetDelta(d);
        CompareWarn("At cursor: Offset " + DeltaText(d) + " = right cursor 0x" + b.ToString("X6") + " − left cursor 0x" + a.ToString("X6") + ".");
        _wb.Log("Offset at cursor = " + DeltaText(d) + " (right 0x" + b.ToString("X6") + " − left 0x" + a.ToString("X6") + ")");
    }

    void SetDelta(long d) => DatOffset(d, false);

    /// <param name="giuKhung"> Typing an offset keeps both panes where they are (each at its own address).
    /// Otherwise the right one rejoins the left pane's window.</param>
    void DatOffset(long d, bool giuKhung) {
        if (_cmpB == null) return;
        // _cmpSync is set for the whole update so that scroll events raised while views change do
        // not feed back into PushScroll; the previous value is restored, not cleared.
        bool luu = _cmpSync;
        // Keep scroll syncing out while the offset is being applied.
        _cmpSync = true;
        try {
            _delta = d;
            _cmpOverlap = MapCompare.Overlap(_pr.Image.Length, _cmpB.Image.Length, d);
            // Right pane row origin = Δ + left origin, so both panes show row-aligned addresses
            // that differ by exactly Δ.
            if (!giuKhung) { _hex2.RowBias = d + _hex.RowBias; _hex2.MinRows = _hex.RowCount; }
            _hex.SetPeer(_cmpB.Image, d);      // left pane shows the right file at this offset (its "other" bytes)
            _hex2.SetPeer(_pr.Image, -d);      // right pane shows the left project at -Δ
            if (_cmpDelta != null) { _cmpDelta.Text = DeltaText(d); _cmpDeltaTyping = false; }   // set the toolbar's box
            RefreshDiffs();
            // Linked views: the other side keeps its own cursor; both pairs share offset + window.
            if (_ketNoi != null && ReferenceEquals(_ketNoi.A, _duAn)) {
                DatMocNoi(false);
                CapNhatConTroPhu();
                if (!giuKhung) { CanCuon2d(_ketNoi, true); CanCuon3d(_ketNoi, true); }
            }
            if (!giuKhung) CanDoThiNhung(true);
            ToMauTim();       // the offset changed — the views pick up the new difference colors
        } finally { _cmpSync = luu; }
        // PushScroll runs after _cmpSync is restored, or it would return at once; the counter
        // marks this as a programmatic move.
        _lenhNoiDangDoi++;
        try { if (!giuKhung) PushScroll(_hex, _hex2); }
        finally { _lenhNoiDangDoi--; }
    }

    /// <summary> Recompute every position's state from the current Δ — the diff ribbon + the paired map overlay. </summary>
    void RefreshDiffs() {
        if (_cmpB == null) { _diffs = new List<(long, int)>(); _diffAt = -1; return; }
        long keepOff = _diffAt >= 0 && _diffAt < _diffs.Count ? _diffs[_diffAt].Off : -1;
        // A linked pair holds BOTH sides' overlay grids — from the two projects' own Δ.
        if (_ketNoi == null) {
            // A manually set link anchor (_mocNhungTay) is left alone; the reverse overlay for the
            // right pane is always rebuilt at −Δ.
            if (!_mocNhungTay) { _mocNoi = TaoMocKetNoi(_pr.Image, _cmpB.Image, _delta); ApDungMoc(); }   // the paired view across the two files, by file offset + Δ
            MocKetNoi nguoc = TaoMocKetNoi(_cmpB.Image, _pr.Image, -_delta);
            _hex2.DatMoc(nguoc.Anh, nguoc.Mien);
        }
        _diffs = MapCompare.DiffList(_pr.Image, _cmpB.Image, _delta, 1, 1, 200000);
        // The selection follows the same offset across a Δ change; IndexAtOrAfter may return
        // Count, so it is clamped to the last entry.
        _diffAt = keepOff < 0 ? -1 : Math.Min(_diffs.Count - 1, MapCompare.IndexAtOrAfter(_diffs, keepOff));
        _ribbon.SetRuns(_diffs, _pr.Image.Length);
        // DiffList stops at 200000 entries, so reaching that count is treated as a truncated list.
        if (_diffs.Count >= 200000) _wb.Log($"⚠ More than {200000} differing areas — the list is truncated. "
            + "These two files are hardly related, or Δ is wrong.");
        UpdateCompareStatus();
        _hex.Invalidate(); _hex2.Invalidate();
    }

    /// <summary> Go to the difference boundary containing off, or the first one after it. </summary>
    void CompareJumpTo(long off) {
        if (_cmpB == null) return;
        int i = MapCompare.IndexAtOrAfter(_diffs, off);
        if (i >= _diffs.Count) i = _diffs.Count - 1;
        _lenhNoiDangDoi++;
        try {
            if (i < 0) { ShowPage(0); _hex.GotoOffset(off, 0); return; }
            _diffAt = i; GotoDiff(i);
        } finally { _lenhNoiDangDoi--; }
    }

    /// <summary> Jump both panels to the previous (dir &lt; 0) / next (dir &gt; 0) difference, counted from the left
    /// cursor. From inside a difference, going back skips to the one before it. </summary>
    void StepDiff(int dir) {
        if (_cmpB == null) return;
        // Overlap check FIRST: an offset can leave no overlapping bytes, and then the empty
        // difference list must not be reported as "identical".
        if (_cmpOverlap <= 0) { CompareWarn("Δ = " + DeltaText(_delta) + " leaves no overlapping bytes between the two files — nothing compared yet; do not read this as \"identical\"."); return; }
        if (_diffs.Count == 0) { CompareWarn("The two files are identical in the " + Fmt(_cmpOverlap) + " overlap at Δ = " + DeltaText(_delta) + "."); return; }
        long cur = _hex.CursorOffset;
        // cur + 1 makes a difference that starts exactly at the cursor count as the current one,
        // not the next.
        int first = MapCompare.IndexAtOrAfter(_diffs, cur + 1);     // the first difference starting after the cursor
        if (dir > 0) _diffAt = first;
        else { int i = first - 1; if (i >= 0 && cur < _diffs[i].Off + _diffs[i].Len) i--; _diffAt = i; }
        // Both ends clamp, so stepping past the last or before the first stays on it rather than
        // wrapping.
        if (_diffAt < 0) _diffAt = 0; if (_diffAt >= _diffs.Count) _diffAt = _diffs.Count - 1;
        GotoDiff(_diffAt);
    }

    void GotoDiff(int i) {
        if (i < 0 || i >= _diffs.Count) return;
        var (o, l) = _diffs[i];
        ShowPage(0);
        _lenhNoiDangDoi++;
        try { _hex2.GotoOffset(o + _delta, l); _hex.GotoOffset(o, l); }
        finally { _lenhNoiDangDoi--; }
        UpdateCompareStatus();
    }

    /// <summary> One panel moved — make the other follow by the same rows (preserves the motion and therefore Δ). </summary>
    void PushScroll(HexView from, HexView to) {
        if (_cmpB == null || _cmpSync || from == null || to == null || from == to) return;
        bool tick = _cmpSticky is { Checked: false };

        // With sync unticked, only a user scroll (counter zero) or differing row widths land here;
        // the panes then scroll independently and Δ is re-read from what is on screen.
        if (tick && (_lenhNoiDangDoi == 0 || from.PerRow != to.PerRow)) {
            if (_lenhNoiDangDoi == 0 && _hex2.MinRows != 0) DatCuonDocLap();
            if (_lenhNoiDangDoi == 0) OffsetTheoViTriBoTick();
            long top = _hex.TopRow * _hex.PerRow;
            _ribbon.SetViewport(top, top + _hex.VisibleRows * (long)_hex.PerRow);
            return;
        }

        _cmpSync = true;
        try {
            long fv = from.DauHangTren;
            if (tick) _hex2.RowBias = _delta + _hex.RowBias;
            else {
            CanCachXemKhiCuon(from, to);
                _hex2.RowBias = _delta + _hex.RowBias; _hex2.MinRows = _hex.RowCount;
            }
            // Scrolling the right pane maps its top byte back through −Δ and the left row origin
            // into a left row number; e.g. fv 0x1100, Δ 0x100, bias 0, 16 per row gives row 0x100.
            long toView = from == _hex2 && !tick ? ((fv - _delta) - _hex.RowBias) / _hex.PerRow : from.TopRow;
            if (!tick) from.TopRow = toView;
            to.TopRow = toView;
        } finally { _cmpSync = false; }
        long tk = _hex.TopRow * _hex.PerRow;
        _ribbon.SetViewport(tk, tk + _hex.VisibleRows * (long)_hex.PerRow);
    }
    /// <summary> With sync off, re-anchor the right pane on its own origin: clear its row floor and
    /// keep the same top row on screen. </summary>
    void DatCuonDocLap() => TrongDuAn(_ketNoi != null ? _ketNoi.A : _duAn, () => {
        if (_cmpB == null || _hex2 == null || (_cmpSticky?.Checked ?? true)) return;
        bool luu = _cmpSync; _cmpSync = true;
        try {
            long dong = _hex2.DauHangTren,
                bias = _hex2.RowBias % _hex2.PerRow; if (bias > 0) bias -= _hex2.PerRow;
            _hex2.MinRows = 0; _hex2.RowBias = bias;
            // The top row is recomputed from the previously shown first byte, so the screen does
            // not jump when the floor is cleared.
            _hex2.TopRow = (dong - bias) / _hex2.PerRow;
        } finally { _cmpSync = luu; }
    });

    /// <summary> Unsynced scrolling selects its compare origin from the actual top-left displayed bytes. </summary>
    void OffsetTheoViTriBoTick() {
        if (_hex2 == null || _hex.PerRow != _hex2.PerRow || _hexMode != 0 || _cmpSync) return;
        if (_ketNoi != null && ReferenceEquals(_ketNoi.A, _duAn)
            && TrongDuAn(_ketNoi.B, () => _hexMode) != 0) return;
        // Δ becomes the difference between the two top-left bytes; this only makes sense in plain
        // hex mode with equal row widths, which the checks above require.
        long auto = _hex2.DauHangTren - _hex.DauHangTren;
        // An unchanged Δ or one with no overlap is ignored, so scrolling apart never empties the
        // comparison.
        if (auto == _delta || MapCompare.Overlap(_pr.Image.Length, _cmpB.Image.Length, auto) <= 0) return;
        _cmpShare = -1;
        DatOffset(auto, true);
    }

    void CanCachXemKhiCuon(HexView from, HexView to) {
        if (from.Elem == to.Elem && from.SoThuc == to.SoThuc && from.PrecisionHex == to.PrecisionHex
            && from.Be == to.Be && from.HexBase == to.HexBase && from.Binary == to.Binary
            && from.PerRow == to.PerRow && from.Signed == to.Signed && from.Factor == to.Factor
            && from.RightSide == to.RightSide && from.FontPt == to.FontPt) return;
        bool luu = _cmpSync; _cmpSync = true;
        try { ChepCachXem(from, to); _hex2.RowBias = _delta + _hex.RowBias; _hex2.MinRows = _hex.RowCount; }
        finally { _cmpSync = luu; }
    }

    /// <summary> Give the right panel the left panel's look. </summary>
    void SyncPeerView(bool batBuoc = false) {
        // A LINKED pair, seen from side B: take the other side's look.
        var kn = _ketNoi;
        if (kn != null && ReferenceEquals(kn.B, _duAn)) {
            var hB = kn.HexB;
            // Apply it inside project A.
            void vao2() {
                if (_hex == null || hB == null || (_cmpSticky != null && !_cmpSticky.Checked)) return;
                ChepCachXem(hB, _hex);
                if (_cmpB != null && _hex2 != null) _hex2.MinRows = _hex.RowCount;
            }
            TrongDuAn(kn.A, vao2);
            return;
        }
        if (_hex2 == null || _hex == null || (!batBuoc && _cmpSticky?.Checked == false)) return;
        ChepCachXem(_hex, _hex2);
        if (_cmpB != null) { _hex2.MinRows = _hex.RowCount; _hex2.RowBias = _delta + _hex.RowBias; }
    }

    /// <summary> Copy the view configuration — data type, bits, display, font — of one panel to another. </summary>
    static void ChepCachXem(HexView tu, HexView den) {
        den.Elem = tu.Elem; den.SoThuc = tu.SoThuc; den.PrecisionHex = tu.PrecisionHex;
        den.Be = tu.Be; den.HexBase = tu.HexBase; den.Binary = tu.Binary;
        den.PerRow = tu.PerRow; den.Signed = tu.Signed; den.Factor = tu.Factor;
        den.RightSide = tu.RightSide; den.FontPt = tu.FontPt;
    }

    /// <summary> Copy a selection — or the cursor's cell — from file B:
    /// the bytes at the same OFFSET (left panel's offset + Δ), shown by the right panel. </summary>
    void CopySelectionFromB() {
        // A non-contiguous selection cannot map to one source range under a single Δ, so it is
        // refused.
        if (_hex.VungChon is { } c && !_hex.VungLienMach(out _, out _)) {
            CompareWarn("Copying a range from file B needs a consecutive byte range — "
                + "set Selection mode to Consecutive and select again. Nothing copied."); return;
        }
        var (bat, dem) = _hex.Selection;
        long a = bat; int so = dem;
        // With no selection the cell under the cursor, one element wide, is copied.
        if (a < 0) { a = _hex.CursorOffset; so = _hex.Elem; }
        CopyFromB(a, so, "selection", _hex.Elem);
    }

    void CopyMapFromB() {
        var m = _hex?.MapTaiConTro ?? _cur;
        if (m == null) { CompareWarn("Copy map: the cursor is not inside a registered map — nothing copied."); return; }
        // Bit maps are copied as single bytes, skipping the whole-cell overlap rule.
        CopyFromB(m.Addr, m.ByteLen, "map \"" + m.Name + "\"", m.Bit ? 1 : m.Elem);
    }

    /// <summary> Copy a range from file B (at the same offset + Δ) into this project; with multi-byte cells
    /// the range must lie wholly inside the overlap of the two images. </summary>
    void CopyFromB(long aStart, long len, string what, int coO = 1) {
        if (_cmpB == null || _pr?.Image == null) { CompareWarn("No second file is open — nothing copied."); _wb.Log("No second file is open."); return; }
        var (lo, hi) = MienGiaoAnh(_pr.Image.Length, _cmpB.Image.Length, _delta);
        if (coO > 1) {
            // Multi-byte cells must lie fully inside the overlap; a partial cell would mix bytes
            // from two files.
            if (aStart < lo || len > hi - aStart) {
                CompareWarn("Copy from file B needs a complete reference for each selected cell. Nothing copied.");
                return;
            }
        }
        string ghiChu = ChepTuAnh(_cmpB.Image, Path.GetFileName(_cmpB.Path), aStart, len, _delta, what);
        if (ghiChu != null) CompareWarn(ghiChu);
    }

    /// <summary> Copy len bytes from the source image at aStart + Δ into this project at aStart — the overlapping part
    /// is copied across; the other part is reported, silence would mask a paste that did less than asked. </summary>
    string ChepTuAnh(byte[] nguon, string tenNguon, long aStart, long len, long delta, string what) {
        if (_pr?.Image == null) return "This project has no data — nothing copied.";
        if (_hex.ShowOrig) { _wb.Log("Viewing the Original — turn off Org before copying."); return "Viewing the Original — turn off Org before copying. Nothing copied."; }
        long yeu = len, ra = aStart + delta;
        // A range starting before this image is trimmed on both sides by the same amount, so
        // aStart and ra keep their distance Δ; e.g. aStart −4, len 10, Δ 8 becomes aStart 0, ra
        // 12, len 6.
        if (aStart < 0) { len += aStart; ra -= aStart; aStart = 0; }
        // Same trim when the source address falls before the start of B: with aStart 10, Δ −16,
        // len 20, ra −6 becomes 0, aStart 16, len 14.
        if (ra < 0) { len += ra; aStart -= ra; ra = 0; }
        // The length is then capped by whichever image ends first; a zero or negative result means
        // the two ranges never meet.
        len = Math.Min(len, Math.Min(_pr.Image.Length - aStart, nguon.Length - ra));
        if (len <= 0) return "This range does not overlap " + (tenNguon == Path.GetFileName(_cmpB?.Path ?? "") ? "file B" : tenNguon) + " at Δ = " + DeltaText(delta) + " — nothing copied.";
        string thieu = len >= yeu ? ""
            : "  ⚠ Only " + len + "/" + yeu + " bytes could be copied — the other " + (yeu - len) + " bytes lie outside one of the two images at Δ = " + DeltaText(delta) + " and were not copied.";
        // The casts to int assume both images fit in an int-indexed array, which the byte[]
        // sources already require.
        var moi = new byte[len]; Buffer.BlockCopy(nguon, (int)ra, moi, 0, (int)len);
        bool muon = true;
        // Comparing before writing keeps an identical range from pushing an empty undo step.
        for (int i = 0; i < len; i++) if (_pr.Image[aStart + i] != moi[i]) { muon = false; break; }
        if (muon) return what + ": " + len + " bytes already identical — nothing to copy." + thieu;
        try { SearchReplace(aStart, moi); }
        catch (KhoaGhiException kg) { return what + ": not copied — " + kg.Message; }
        // Reading the bytes back after SearchReplace catches a write that returned without an
        // exception but changed nothing.
        bool duoc = true;
        for (int i = 0; i < len; i++) if (_pr.Image[aStart + i] != moi[i]) { duoc = false; break; }
        if (!duoc) return what + ": could not copy — see the status bar.";
        // Only a copy that touches the open map's byte range reloads its values; the interval test
        // is half-open on both ends.
        if (_cur != null && aStart < _cur.Addr + (long)_cur.ByteLen && aStart + len > _cur.Addr) {
            UseVals(_cur.Read(_pr.Image));
            if (!_stale2d) RefreshCells();
        }
        // Honest about what the next save will do with these bytes.
        string ngoai = CatOutsideNote(aStart, len);
        _wb.Log("⇦ Copy " + what + ": " + len + " bytes from " + tenNguon + " (" + DeltaText(delta) + ") into " + Disp(aStart) + ".  (Ctrl+Z undoes)");
        if (thieu.Length > 0) _wb.Log("  " + thieu.Trim());
        if (ngoai != null) _wb.Log("   " + ngoai);
        return what + ": " + len + " bytes copied. Ctrl+Z undoes." + thieu + (ngoai != null ? "  " + ngoai : "");
    }

    /// <summary> Headless/CI: copy the largest differing range from B with an exact offset formula and
    /// verify the image size, the copied bytes and one Ctrl+Z. </summary>
    internal string CompareSelfCheck() {
        if (_cmpB == null || _diffs.Count == 0) return "copy self-check: no differing ranges";
        int n = _pr.Image.Length; int best = 0;
        // Only the first 500 differences are scanned for the longest, bounding the check's cost.
        for (int i = 1; i < Math.Min(500, _diffs.Count); i++) if (_diffs[i].Len > _diffs[best].Len) best = i;
        var (o, l) = _diffs[best]; var swap = new byte[l]; Buffer.BlockCopy(_pr.Image, (int)o, swap, 0, l);
        int u0 = _undo.Count; CopyFromB(o, l, "self-check");
        bool sizeOk = _pr.Image.Length == n;
        bool copyOk = true;
        for (int k = 0; k < l; k++) if (_pr.Image[o + k] != _cmpB.Image[o + _delta + k]) { copyOk = false; break; }
        // Exactly one undo step must have been pushed; zero or two means the copy was not recorded
        // as one action.
        bool undoHasOne = _undo.Count == u0 + 1;
        DoUndo();
        bool undoOk = _pr.Image.Length == n;
        for (int k = 0; k < l && undoOk; k++) if (_pr.Image[o + k] != swap[k]) undoOk = false;
        bool ok = sizeOk && copyOk && undoHasOne && undoOk;
        return "copy self-check (" + l + " bytes @0x" + o.ToString("X6") + "): image size " + (sizeOk ? "unchanged" : "CHANGED")
            + " - copy " + (copyOk ? "correct" : "WRONG") + " - undo step " + (undoHasOne ? "present" : "MISSING")
            + " - undo " + (undoOk ? "correct" : "WRONG") + "  =>  " + (ok ? "OK" : "FAILED");
    }

    /// <summary> The writable part of this .cat (cached per LoadedImage) — where Save actually writes. </summary>
    (long Start, long End)[] CatSpans() {
        if (_img == null || _img.Kind != "cat" || _img.Cat == null) return null;
        // The spans are rebuilt only when the loaded image object changes; a failure caches null,
        // meaning no warning is given.
        if (!ReferenceEquals(_catSpansFor, _img)) {
            try { _catSpans = CatFls.WritableSpans(_img.Cat, _img.CatRom, _img.CatModule); }
            catch { _catSpans = null; }
            _catSpansFor = _img;
        }
        return _catSpans;
    }

    /// <summary> A paste into parts of a module the next save cannot write — say so,
    /// or the user believes the bytes will be saved. </summary>
    string CatOutsideNote(long start, long len) {
        var w = CatSpans(); if (w == null || len <= 0) return null;
        long ok = 0;
        foreach (var (a, n) in w) {
            // Each writable span's intersection with the copied range is summed; spans are assumed
            // not to overlap each other.
            long x = Math.Max(start, a), y = Math.Min(start + len, n);
            if (y > x) ok += y - x;
        }
        if (ok >= len) return null;
        return "⚠ " + (len - ok) + "/" + len + " bytes just copied lie outside the writable area of the Caterpillar file "
            + "— they will be silently skipped on save.";
    }

    /// <summary> Show a compare message in the status bar line; in a linked view it is also reported through Bao. </summary>
    void CompareWarn(string msg) {
        if (_cmpWarn != null) { _cmpWarn.Text = string.IsNullOrEmpty(msg) ? "" : "   " + msg; _cmpWarn.ToolTipText = msg ?? ""; }
        // Bao is skipped while _dangTam is non-zero so that batched moves do not repeat messages.
        if (!string.IsNullOrEmpty(msg) && _dangTam == 0 && DangNoi(_duAn)) Bao(msg);
    }

    /// <summary> Refresh the compare position indicator. In particular, say plainly when the
    /// current Offset leaves no common range at all — otherwise the status bar would only say
    /// "0/0 differing areas", which reads like a completed identical comparison. </summary>
    void UpdateCompareStatus() {
        UpdateConnectLabels();
        bool khongGiao = _cmpB != null && _cmpOverlap <= 0;
        // Partial overlap is flagged so that zero differences reads "identical in overlap", not a
        // full match.
        bool giaoMotPhan = _cmpB != null && (_cmpOverlap < _pr.Image.Length || _cmpOverlap < _cmpB.Image.Length);
        if (_cmpNav != null) {
            _cmpNav.Visible = _cmpB != null && !khongGiao && _diffs.Count > 0;
            _cmpNav.Text = _cmpB == null ? "—"
                : khongGiao ? "no overlap"
                : _diffs.Count == 0 ? (giaoMotPhan ? "identical in overlap" : "identical") : ((_diffAt < 0 ? "–" : (_diffAt + 1).ToString())) + " / " + _diffs.Count;
        }
        // Bottom line: file B's summary.
        if (_stB == null || _dangTam > 0) { /* the post-move refresh will redo this once */ }
        else if (_cmpB == null) { _stB.Text = ""; _stB.Visible = false; }
        else {
            _stB.Visible = true;
            string cver = _cmpB.Project is { VersionMo: >= 0 } cpr && cpr.VersionMo < cpr.Versions.Count
                ? " (" + cpr.Versions[cpr.VersionMo].Name + ")" : "";
            _stB.Text = "B " + Clip(Path.GetFileName(_cmpB.Path), 22) + cver + " · Δ" + DeltaText(_delta) + " · "
                + (khongGiao ? "no overlapping bytes" : $"{_diffs.Count} differing areas" + (giaoMotPhan ? " · compared " + Fmt(_cmpOverlap) + " overlap only" : ""));
        }
    }

    int PaneMinW => Ui.Dp(this, 280);        // minimum map pane width
    int PaneMinH => Ui.Dp(this, 160);        // minimum map pane height
    int PaneFitH => Ui.Dp(this, 280);        // height a map pane is fitted to
    // ---------------------------------------------------------------------- multi-map pane area ----------------------------------------------------------------
    /// <summary> The panel the map panes live in: viewport on top, and a small dock below that a panel pops into when it needs a window of its own. </summary>
    Control BuildPanes() {
        _paneRoot = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2,
            BackColor = DkBack, Margin = Padding.Empty, Padding = Padding.Empty };
        _paneRoot.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        _paneRoot.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        // The dock row sizes to its content, so a hidden dock takes no height and the grid keeps
        // all of it.
        _paneRoot.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        _paneGrid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 1,
            BackColor = DkBack, Margin = Padding.Empty, Padding = Padding.Empty };
        // The grid is relaid only when the wanted column count changes, and not while a layout is
        // already in progress, which would re-enter.
        _paneGrid.SizeChanged += (_, __) => { if (!_paneLaying && WantCols() != _paneCols) RelayoutPanes(); };
        _paneRoot.Controls.Add(_paneGrid, 0, 0);
        _paneEmpty = new Label { Dock = DockStyle.Fill, ForeColor = DkMuted, BackColor = DkBack, Font = Ui.Body,
            TextAlign = ContentAlignment.MiddleCenter, UseMnemonic = false, Margin = Padding.Empty,
            Text = "No map is open — double-click a map in the Map selection on the left.\r\n"
                 + "Each map opens in its own window; several open maps are tiled side by side." };
        _paneGrid.Controls.Add(_paneEmpty, 0, 0);
        _paneDock = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = false, AutoScroll = true, WrapContents = true,
            FlowDirection = FlowDirection.LeftToRight, BackColor = DkBack, Margin = Padding.Empty,
            Padding = new Padding(0, 2, 0, 0), Visible = false };
        _paneRoot.Controls.Add(_paneDock, 0, 1);
        return _paneRoot;
    }
    /// <summary> A small flat title-bar button (the pop-out / bring-back ones). </summary>
    Button PaneBtn(string text, string tip, EventHandler onClick) {
        var b = new Button { Text = text, AutoSize = false, Size = new Size(Ui.Dp(this, 34), Ui.Dp(this, 22)), FlatStyle = FlatStyle.Flat,
            Font = Ui.Body, UseMnemonic = false, BackColor = WoTieuDeOff, ForeColor = Color.White,
            UseVisualStyleBackColor = false, Margin = Padding.Empty, Padding = Padding.Empty,
            TextAlign = ContentAlignment.MiddleCenter, TabStop = false, Cursor = Cursors.Hand };
        b.FlatAppearance.BorderSize = 0; b.FlatAppearance.MouseOverBackColor = Color.FromArgb(26, 134, 218);
        if (tip != null) PaneTip.SetToolTip(b, tip);
        if (onClick != null) b.Click += onClick;
        return b;
    }
    ToolTip PaneTip => _paneTip ??= new ToolTip { AutoPopDelay = 20000 };
    MapPane PaneFor(OlsMap m) => m == null ? null : _panes.FirstOrDefault(p => ReferenceEquals(p.Map, m));
    /// <summary> Whether the map has bit 2 of its RightSide flags set. </summary>
    internal static bool CotBarKhiMo(OlsMap m) => m != null && (m.RightSide & 2) != 0;
}
