/*
 * Handles navigation, detection and checksum work in the map editor. It steps through comments,
 * markers and maps, and redoes byte edits against the undo and redo stacks. It finds parallel and
 * similar copies of a seed map, shows them in a shared group window, and promotes accepted hits
 * into the project's map list. It follows 4-byte pointers from the hexdump. For checksums it reads
 * a cached status, shows it on the status strip, and drives the check-and-fix flow. Every fix step
 * re-checks a source guard taken before any dialog, so a fix is only written to the same,
 * unchanged image.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using SolbeVel.Cs;

namespace SolbeVel.Map
{
    internal sealed partial class MapEditorForm : Form
    {
        // ==========================================================================
        //  Điều hướng chung: chú thích · marker · map
        // ==========================================================================

        void DoStepNote(int dir)
        {
            // With no notes, the log message depends on _ghiChuTuDuAn, which chooses between the
            // project and the file wording.
            if (_notes.Count == 0) { _wb.Log(_ghiChuTuDuAn ? "This project has no comments." : "This file has no comments."); return; }
            var mapCa = DiaChiConTroBang();
            // The start position depends on the page. On a non-hex page it is the table cursor's
            // address, or else the open map's address read as unsigned 32-bit. On the hex page it
            // is the hex cursor offset.
            long tu = _page != 0 ? (mapCa ?? (long)(uint)(_cur?.Addr ?? 0)) : _hex.CursorOffset;
            // w is the cursor cell's width, so stepping forward skips a note lying under the
            // cursor itself. For example, a cursor at 0x100 on a 4-byte cell needs a note at 0x104
            // or later. With neither the hex page nor a table cursor, one byte is used.
            int w = (_page == 0 || mapCa is not null) ? CoOConTro() : 1;
            // Keys are cast to long? so that FirstOrDefault/LastOrDefault give null when nothing
            // matches, rather than 0, which can be a real offset. Forward takes the first key at
            // or after tu+w and backward the last key before tu, both in the collection's
            // enumeration order.
            long? kho = dir > 0 ? _notes.Keys.Cast<long?>().Where(k => k >= tu + w).FirstOrDefault()
                               : _notes.Keys.Cast<long?>().Where(k => k < tu).LastOrDefault();
            if (kho is null) { _wb.Log(dir > 0 ? "No further comment." : "No previous comment."); return; }
            // In table view nothing moves; the note is only logged, with DenDichTrongBang's text
            // appended. Otherwise the hex page is shown and its cursor jumps to the note.
            if (mapCa is not null) _wb.Log($"{Disp(kho.Value)} — {_notes[kho.Value]}" + DenDichTrongBang(kho.Value));
            else { ShowPage(0); _hex.GotoOffset(kho.Value, 0); _wb.Log($"{Disp(kho.Value)} — {_notes[kho.Value]}"); }
        }
        /// <summary>
        /// Uses the same start, width and null-on-no-match logic as DoStepNote, walking _markers.
        /// Only the address is logged, since markers carry no text.
        /// </summary>
        void DoStepMarker(int dir)
        {
            if (_markers.Count == 0) { _wb.Log("This project has no markers."); return; }
            var mapCa = DiaChiConTroBang();
            long tu = _page != 0 ? (mapCa ?? (long)(uint)(_cur?.Addr ?? 0)) : _hex.CursorOffset;
            int w = (_page == 0 || mapCa is not null) ? CoOConTro() : 1;
            long? kho = dir > 0 ? _markers.Cast<long?>().Where(k => k >= tu + w).FirstOrDefault()
                               : _markers.Cast<long?>().Where(k => k < tu).LastOrDefault();
            if (kho is null) { _wb.Log(dir > 0 ? "No further marker." : "No previous marker."); return; }
            if (mapCa is not null) _wb.Log($"Marker {Disp(kho.Value)}" + DenDichTrongBang(kho.Value));
            else { ShowPage(0); _hex.GotoOffset(kho.Value, 0); _wb.Log($"Marker {Disp(kho.Value)}"); }
        }
        void DoStepMap(int dir)
        {
            if (_pr?.Maps is null || _pr.Maps.Count == 0) { _wb.Log("No maps."); return; }
            // Steps from the open map's address, or from the hex cursor when no map is open.
            long tu = _cur?.Addr ?? _hex.CursorOffset;
            var dsTho = _pr.Maps.OrderBy(m => m.Addr).ToList();
            // The comparisons are strict, so the open map itself is skipped. When no map lies
            // beyond, the step wraps to the first or last map, so repeated steps cycle; with a
            // single map it is re-selected.
            var kho = dir > 0
                ? dsTho.FirstOrDefault(m => m.Addr > tu) ?? dsTho.First()
                : dsTho.LastOrDefault(m => m.Addr < tu) ?? dsTho.Last();
            SelectTreeNode(kho);
            _wb.Log((dir > 0 ? "Next map: " : "Previous map: ") + kho.Name + " @ " + Disp(kho.Addr));
        }

        /// <summary>
        /// Reapplies the top redo entry and pushes an undo entry holding the bytes it overwrites,
        /// so Undo and Redo can alternate on the same range.
        /// </summary>
        void DoRedo()
        {
            if (_redo.Count == 0) { _wb.Log("Nothing to redo."); return; }
            // Entries that carry a definition change (D) are handed to LamLaiDinhNghia and are not
            // popped here.
            if (_redo.Peek().D != null) { LamLaiDinhNghia(); return; }

            var (addr, prev, m, _) = _redo.Pop();
            // Chụp bytes hiện tại để Undo sau Redo trả đúng trạng thái này.
            var prev2 = new byte[prev.Length];
            Buffer.BlockCopy(_pr.Image, (int)addr, prev2, 0, prev2.Length);
            _undo.Push((addr, prev2, m, null));
            // _undoBytes keeps a running total of the bytes held by the undo stack.
            _undoBytes += prev2.Length;
            _btnUndo.Enabled = true;
            Buffer.BlockCopy(prev, 0, _pr.Image, (int)addr, prev.Length);
            // TraKemDongBo gets the written bytes and the bytes they replaced, in that order.
            TraKemDongBo(prev, prev2);
            // The view refresh depends on the entry's map. If it is the open map, its values are
            // reloaded. If it is another map still in the project, that map is selected. Otherwise
            // the open map is reloaded only if the byte range touches it.
            if (m is not null && m == _cur)
            {
                UseVals(_cur.Read(_pr.Image)); if (!_stale2d) RefreshCells();
            }
            else if (m is not null && _pr.Maps.Contains(m))
            {
                SelectTreeNode(m);
            }
            else if (_cur is not null &&
                addr < (long)(uint)_cur.Addr + _cur.ByteLen &&
                (long)addr + prev.Length > (long)(uint)_cur.Addr)
            {
                // Reached when [addr, addr+len) overlaps the open map's [Addr, Addr+ByteLen). For
                // example, a map at 0x1000 with ByteLen 0x20 and 2 bytes redone at 0x101F overlap,
                // because 0x101F < 0x1020 and 0x1021 > 0x1000.
                UseVals(_cur.Read(_pr.Image)); if (!_stale2d) RefreshCells();
            }
            // _khongLanTruyen is set only while AfterImageEdit runs. The finally clears it even if
            // that call throws.
            _khongLanTruyen = true;
            try { AfterImageEdit(addr, prev.Length); }
            finally { _khongLanTruyen = false; }
            _wb.Log("Redo: " + (m is not null ? m.Name : prev.Length + " bytes at " + Disp(addr)));
        }

        // ====== Thao tác map ======

        void DoParallel()
        {
            if (_pr is null || _pr.Image.Length == 0) { _wb.Log("No file is open."); return; }
            if (_cur is null)
            {
                _wb.Log("Select a map in the left tree first — parallel maps are detected from one map.");
                MessageBox.Show(this, "Select a map first.\r\n\r\nThis command takes the open map as the seed and finds identical copies at even spacing — several banks, several cylinders.", "Parallel maps", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // The open map is the seed, and 0 means no forced step.
            RunParallel(_cur, 0);
        }

        /// <summary>Ảnh đang dò — để kết quả dò không bị gắn vào ảnh khác.</summary>
        internal byte[] GroupImage => _pr?.Image;

        /// <summary>
        /// Detects copies of seed at even spacing. It runs in the foreground or background
        /// depending on cost, and either path ends in ShowParallel.
        /// </summary>
        internal void RunParallel(OlsMap seed, int forceStep)
        {
            if (_pr?.Image is null || _pr.Image.Length == 0 || seed is null)
            {
                _wb.Log("No file is open — nothing to detect."); return;
            }
            // Dò tốn kém thì chạy nền trên bản chép của ảnh và các map.
            long chiPhi = (long)Math.Max(1, MapSimilar.StepWindow(seed).Count) * Math.Max(1, seed.Count);
            // Only unforced runs can go to the background, which is why the background call passes
            // step 0.
            if (forceStep <= 0 && chiPhi > 2_000_000)
            {
                // The background job works on copies of the image, seed and map list, so edits
                // made meanwhile do not reach it. The live seed is still what ShowParallel
                // receives.
                var img = (byte[])_pr.Image.Clone();
                var seedChup = seed.SaoChoViecNen();
                var known = _pr.Maps.Select(m => m.SaoChoViecNen()).ToList();
                ChayNenChoDuAn("Detecting parallel maps", () => MapSimilar.Parallel(img, seedChup, 0, known), r2 => ShowParallel(seed, r2, 0));
                return;
            }
        // The foreground path works on the live image and map list.
        ShowParallel(seed, MapSimilar.Parallel(_pr.Image, seed, forceStep, _pr.Maps), forceStep);
        }

        /// <summary>
        /// Turns a detection result into group-window rows. res.Addrs and res.Rs are read index by
        /// index, so they must line up one for one.
        /// </summary>
        void ShowParallel(OlsMap seed, ParResult res, int forceStep)
        {
            _wb.Log($"── Parallel maps: {seed.Name} @ {Disp(seed.Addr)}");
            _wb.Log($"   {res.Why}");
            if (!res.Ok) {
                // A failed detection still opens the group window, empty, with the reason as its
                // note.
                ShowGroup(MapGroupForm.Mode.Parallel, seed, new List<SimHit>(), res.Why, forceStep); return;
            }
            var hits = new List<SimHit>();
            for (int i = 0; i < res.Addrs.Count; i++)
                hits.Add(new SimHit
                {
                    Addr = res.Addrs[i],
                    Map = _pr.Maps.FirstOrDefault(m => (long)(uint)m.Addr == res.Addrs[i] &&
                                                       m.Rows == seed.Rows && m.Cols == seed.Cols && m.Elem == seed.Elem),
                    Rows = seed.Rows, Cols = seed.Cols,
                    Elem = seed.Elem, Be = seed.Be, Signed = seed.Signed, Float = seed.Float,
                    R = res.Rs[i],
                    Why = (res.OtherAxis.Contains(res.Addrs[i]) ? "⚠ different X axis · " : "") +
                          (res.Addrs[i] == (long)(uint)seed.Addr ? "seed" : "step 0x" + res.Step.ToString("X"))
                });
            // Passes res.Step, the spacing the detector used, rather than the requested forceStep.
            ShowGroup(MapGroupForm.Mode.Parallel, seed, hits, res.Why, res.Step);
        }

        /// <summary>Bản đồ tương tự — so bản đồ đang chọn trên cây với chỗ khác.</summary>
        void DoSimilar()
        {
            if (_pr is null || _pr.Image.Length == 0) { _wb.Log("No file is open."); return; }
            if (_cur is null)
            {
                _wb.Log("Select a map in the left tree first.");
                MessageBox.Show(this, "Select a map first — this command compares the open map with other places.", "Find similar maps", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // The menu command runs without weak matches.
            RunSimilar(_cur, false);
        }

        internal void RunSimilar(OlsMap seed, bool allowWeak)
        {
            if (_pr?.Image is null || _pr.Image.Length == 0 || seed is null)
            {
                _wb.Log("No file is open — nothing to detect."); return;
            }
            // Runs synchronously on the live image; Similar returns its explanation through note.
            var hits = MapSimilar.Similar(_pr.Image, seed, _pr.Maps, allowWeak, out string note);
            _wb.Log($"── Similar maps: {seed.Name} @ {Disp(seed.Addr)}");
            _wb.Log($"   {note}");
            ShowGroup(MapGroupForm.Mode.Similar, seed, hits, note, 0);
        }

        /// <summary>Quét toàn ảnh tìm chỗ giống bản đồ đang chọn, chạy nền trên bản chép.</summary>
        internal void RunSimilarScan(OlsMap seed)
        {
            if (_pr?.Image is null || _pr.Image.Length == 0 || seed is null) { _wb.Log("No file is open — nothing to scan."); return; }
            // Snapshots the image and seed before the background job starts.
            var img = (byte[])_pr.Image.Clone(); var seedChup = seed.SaoChoViecNen();
            ChayNenChoDuAn("Scanning for similar maps", () =>
            {
                var ketQua = MapSimilar.SimilarScan(img, seedChup, out string n);
                // Hits and note travel as one tuple and are read as Item1 and Item2 in the UI
                // callback.
                return (ketQua, n);
            }, kq =>
            {
                _wb.Log($"── Whole-image scan for places similar to {seed.Name}");
                _wb.Log($"   {kq.Item2}");
                ShowGroup(MapGroupForm.Mode.Scan, seed, kq.Item1, kq.Item2, 0);
            });
        }

        /// <summary>
        /// Marks the group window stale only when it exists and has not been disposed.
        /// </summary>
        void GroupStale() { if (_group is not null && !_group.IsDisposed) _group.MarkStale(); }

        void ShowGroup(MapGroupForm.Mode mode, OlsMap seed, List<SimHit> hits, string note, int step)
        {
            // Reuses the group window while it is alive and creates a new one after it has been
            // closed.
            if (_group is null || _group.IsDisposed) _group = new MapGroupForm(this);
            _group.Fill(mode, seed, hits, note, step);
            // Only Parallel mode gets its own title; Similar and Scan both show "Find similar
            // maps".
            HienCongCu(_group, mode == MapGroupForm.Mode.Parallel ? "Parallel maps" : "Find similar maps", true);
        }

        /// <summary>
        /// Thin forwarders through which the group window moves the view and writes to the log.
        /// </summary>
        internal void GroupGoto(long off, int bytes) => SearchGoto(off, bytes);
        internal void GroupLog(string s)             => _wb.Log(s);
        /// <summary>Nâng các địa chỉ đã dò lên thành bản đồ trong "My maps" như map thường.</summary>
        internal int GroupAccept(OlsMap seed, System.Collections.Generic.IList<long> addrs, byte[] forImg = null)
        {
            // Returns the number of maps added; missing input adds nothing.
            if (_pr is null || seed is null || addrs is null || addrs.Count == 0) return 0;
            // Kết quả dò trên ảnh khác: địa chỉ không còn nghĩa trên ảnh đang mở.
            if (forImg is not null && !ReferenceEquals(forImg, _pr.Image))
            {
                _wb.Log("   Refused: this group was detected on another file — its addresses mean nothing on the open image. Select a map and detect again.");
                return 0;
            }
            // Deduplicates and sorts the addresses, and adds the seed address only so that the
            // numbering counts its position.
            var wanted = addrs.Distinct().OrderBy(x => x).ToList();
            if (!wanted.Contains((long)seed.Addr)) wanted.Add((long)seed.Addr);
            int n = 0, trung = 0, ngoaiAnh = 0;
            wanted = wanted.Distinct().OrderBy(x => x).ToList();
            // k indexes the sorted list that includes the seed. For example, with the seed at
            // 0x2000 and addrs {0x3000, 0x1000}, the list is [0x1000, 0x2000, 0x3000] and the new
            // maps become "#1" and "#3".
            for (int k = 0; k < wanted.Count; k++)
            {
                long a = wanted[k];
                // The seed itself is never cloned.
                if (a == (long)(uint)seed.Addr) continue;
                // Only addresses the caller passed in are cloned; the seed entry added above is
                // skipped here.
                if (!addrs.Contains(a)) continue;
                // A copy that would run past the image end is counted in ngoaiAnh, not added.
                if (a < 0 || a + seed.ByteLen > _pr.Image.Length) { ngoaiAnh++; continue; }
                // An existing map at the same address with the same rows, cols and element size
                // counts as already present.
                if (_pr.Maps.Any(x => (long)(uint)x.Addr == a && x.Rows == seed.Rows && x.Cols == seed.Cols && x.Elem == seed.Elem)) { trung++; continue; }
                var moi = MapSimilar.Clone(seed, a, $"{seed.Name} #{k + 1}");
                moi.Gen = 0; // map do người dùng nâng lên là định nghĩa thường, không phải map tự dò
                _pr.Maps.Add(moi);
                n++;
            }
            // Re-sorts the project maps by address after the additions.
            _pr.Maps.Sort((x, y) => x.Addr.CompareTo(y.Addr));
            _wb.Log($"   Accepted into the map list: {n} maps added" + (trung > 0 ? $" · {trung} already present" : "")
                  + (ngoaiAnh > 0 ? $" · {ngoaiAnh} outside the image" : "") + ".  They go into My maps as ordinary maps — a later map scan does not remove them.");
            // Clears the tree filter before refilling, so the new maps are visible.
            _filter.Text = "";
            FillTree();
            return n;
        }


        /// <summary>
        /// Internal entry point that calls DoJumpPointer directly.
        /// </summary>
        internal void DoJumpPointerChoTest() => DoJumpPointer();

        /// <summary>Đọc 4 byte tại con trỏ hex, coi là địa chỉ và nhảy tới offset tương ứng
        /// (thử cả thứ tự byte kia).</summary>
        void DoJumpPointer()
        {
            if (_pr?.Image is null || _pr.Image.Length == 0)
            { _wb.Log("No file is open."); return; }
            // og means the hex view shows the Original, so the bytes are read from it.
            bool og = _hex.ShowOrig;
            // Labels the byte order actually used. It is the view's order, flipped when the
            // swapped reading was the one that mapped to the image.
            string ThuTuDung(bool dao) => (_hex.Be != dao ? "HiLo" : "LoHi") + (og ? ", Original" : "");
            string ab = (_hex.Be ? "HiLo" : "LoHi") + (og ? ", Original" : "");
            long p = _hex.CursorOffset;
            // Needs 4 whole bytes inside the array currently shown.
            if (p < 0 || p + 4 > _hex.DoDaiMangDoc(og))
            { Bao($"Jump to address from hexdump: fewer than 4 bytes at {Disp(p)}"
                + (og ? " in the shown Original" : "") + " — no jump."); return; }
            if (!DiaChiJ(p, og, out ulong dc, out long off, out bool dao))
            {
                // The message lists both readings, the view's order and the swapped one, since
                // neither maps into the image.
                Bao($"Jump to address from hexdump: 0x{dc:X8} (4 bytes {ab} at {Disp(p)}) and "
                  + $"0x{BinaryPrimitives.ReverseEndianness((uint)dc):X8} (the other byte order) "
                  + "are outside the image — no jump.");
                return;
            }
            ShowPage(0);
            _hex.GotoOffset(off, 0);
            HexDangHien.Focus();
            Bao($"Jump to address from hexdump: 0x{dc:X8} (4 bytes {ThuTuDung(dao)}) → {Disp(off)}.");
        }

        /// <summary>
        /// Reads 4 bytes at p in the view's byte order and tries them as an address. If that fails
        /// it tries the byte-swapped value, and dao reports which reading succeeded.
        /// </summary>
        bool DiaChiJ(long p, bool og, out ulong dc, out long off, out bool dao)
        {
            // In the Original, a read that ThieuMocDangDoc reports for these 4 bytes fails with
            // all outputs zeroed.
            if (og && _hex.ThieuMocDangDoc(p, 4))
            {
                dc = 0; off = 0; dao = false;
                return false;
            }
            dc = _hex.ValueAtSize(p, 4, og);
            dao = false;
            if (TryAddrToOffset(dc, false, out off, out _)) return true;
            // Only the low 32 bits are swapped. For example, 0x00081234 becomes 0x34120800.
            ulong dcDao = BinaryPrimitives.ReverseEndianness((uint)dc);
            if (!TryAddrToOffset(dcDao, false, out off, out _)) return false;
            dc = dcDao;
            dao = true;
            return true;
        }

        // ==========================================================================
        //  CHECKSUM — tìm / kiểm / sửa
        // ==========================================================================

        void CsForget()
        {
            // Dropping all four cache keys makes the next CsNow recompute.
            _cs = null;
            _csFor = null;
            _csUndo = -1;
            _csGoc = null;
        }

        /// <summary>
        /// Gives the identity object for the original source that the checksum cache compares
        /// against. _hs is preferred, then the project's Original, then _anhLucMo.
        /// </summary>
        object KhoaGocChecksum()
        {
            if (_hs is not null) return _hs;
            object goc = _pr?.Original;
            if (goc is null) return _anhLucMo;
            return goc;
        }

        /// <summary>
        /// Returns null when there is no project or when OriginalChoProjectRieng throws one of the
        /// three listed exception types; any other exception propagates.
        /// </summary>
        byte[] OriginalChoChecksum()
        {
            try
            {
                return _pr is null ? null : OriginalChoProjectRieng();
            }
            catch (Exception ex) when (ex is ArgumentException || ex is InvalidOperationException || ex is IndexOutOfRangeException)
            {
                return null;
            }
        }

        /// <summary>
        /// Returns the checksum result for the open image. It recomputes only when the cache keys
        /// differ.
        /// </summary>
        SolbeVel.Cs.Router.ImgCs CsNow()
        {
            var goc = KhoaGocChecksum();
            // The cache stays valid while four things hold. The image array is the same reference.
            // The undo count is unchanged, so any recorded edit invalidates it. The
            // original-source key is the same object.
            if (_cs != null && _csFor == _pr?.Image && _csUndo == _undo.Count && _csGoc == goc)
                return _cs;
            // A "cat" image with Cat data is checked through CheckCat on the data from
            // MapImage.CatDongSeLuu. Everything else goes through CheckImage, with "bin" as the
            // default kind.
            _cs = _img?.Kind == "cat" && _img.Cat is not null
                ? SolbeVel.Cs.Router.CheckCat(MapImage.CatDongSeLuu(_img, _pr.Image))
                : SolbeVel.Cs.Router.CheckImage(_pr.Image, _img?.Kind ?? "bin", _img?.Xcal?.Buf, _img?.Path, OriginalChoChecksum(), _img);
            _csFor = _pr.Image;
            _csUndo = _undo.Count;
            _csGoc = goc;
            return _cs;
        }

        void ShowCsChip()
        {
            if (_stCs is null) return;
            // Colors are reset on every call so that a previous status's color never lingers.
            _stCs.Visible = true;
            _stCs.BackColor = Color.Transparent;
            _stCs.ForeColor = Color.Black;
            if (_pr is null || _pr.Image is null || _pr.Image.Length == 0)
            {
                _stCs.Text = "No CS";
                _stCs.ToolTipText = "No file is open.";
                return;
            }
            SolbeVel.Cs.Router.ImgCs cs;
            // Any failure while computing is shown as "No CS" rather than surfacing.
            try { cs = CsNow(); }
            catch { cs = null; }
            // The family text is the probe's description when present, else the router's label for
            // the family.
            string ho = cs is not null ? cs.Probe?.Description ?? SolbeVel.Cs.Router.Label(cs.Fam) : "";
            string them = cs is not null && cs.Info.Length > 0 ? " · " + cs.Info : "";
            // An unrecognised image shows "No CS" even if Info has text, which only goes into the
            // tooltip.
            if (cs is null || !cs.Recognized)
            {
                _stCs.Text = "No CS";
                _stCs.ToolTipText = "No checksum recognised for this image — \"unknown\" is not \"wrong\"." + them + "\nClick to view.";
                return;
            }
            // When a checksum plugin name is returned for the family, it is appended to the
            // tooltip.
            string plugin = BeltaNix.App.GiayPhepApp.PluginChecksum(cs.Fam);
            if (plugin != null) them += " Plugin: " + plugin + ".";
            switch (cs.St)
            {
                case SolbeVel.Cs.Router.Status.Ok:
                    _stCs.Text = "CS ✔";
                    _stCs.ForeColor = Color.FromArgb(0, 128, 0);
                    _stCs.ToolTipText = "Checksum OK · " + ho + them + "\nClick to view.";
                    return;
                case SolbeVel.Cs.Router.Status.Bad:
                    _stCs.Text = "CS ✖";
                    _stCs.ForeColor = Color.FromArgb(192, 0, 0);
                    _stCs.ToolTipText = "Checksum wrong — the ECM will reject this file · " + ho + them + "\nClick to view.";
                    return;
                default:
                    _stCs.Text = "CS ?";
                    _stCs.ToolTipText = ho + " — checksum not calculated"
                        + (cs.NeedsSave ? " on the image in RAM; it needs the save step" : "") + them + "\nClick to view.";
                    return;
            }
        }

        internal void MoTimChecksum()
        {
            if (_pr?.Image is null || _pr.Image.Length == 0) { _wb.Log("No file is open."); return; }
            // Passes SearchBuffer(true) when present, else SearchBuffer(false).
            HopTimChecksum.Hien(this, SearchBuffer(true) ?? SearchBuffer(false), HopTimChecksumThay, _wb.Log, _img, false, _pr.Image);
        }

        /// <summary>Cửa chung cho hộp thoại checksum — HopChecksumThay thay được nó.</summary>
        DialogResult HopChecksum(string chu, MessageBoxButtons nut, MessageBoxIcon hinh)
        {
            // When HopChecksumThay is set it answers instead of a message box, receiving only the
            // text and buttons; the icon is dropped.
            if (HopChecksumThay is null) return MessageBox.Show(this, chu, "Checksum", nut, hinh);
            return HopChecksumThay(chu, nut);
        }

        /// <summary>Chốt nguồn ghi: cùng dự án, ảnh, phiên bản và cùng nội dung byte như lúc gọi.</summary>
        internal Func<bool> ChotNguonGhiAnh()
        {
            // Captures the project, image, version and buffer at call time; the returned check
            // compares against these later.
            var source = _duAn;
            var project = _pr;
            var image = _img;
            int version = _pr?.VersionMo ?? -1;
            byte[] bytes = SearchBuffer(false);
            // The SHA-256 digest lets the check detect in-place changes to the same buffer array,
            // which a reference comparison alone would miss.
            byte[] digest = bytes is null ? null : SHA256.HashData(bytes);
            // The check is true only while all of these hold: the form is alive; the project,
            // image and source are the same objects; VersionMo is unchanged; SearchBuffer(false)
            // is still the same array; and that array still hashes to the captured digest. A null
            // buffer at capture time makes it always false.
            return () => !IsDisposed && !Disposing && source is not null
                && ReferenceEquals(_duAn, source) && ReferenceEquals(_pr, project) && ReferenceEquals(_img, image)
                && _pr.VersionMo == version && SearchBuffer(false) == bytes && bytes is not null
                && SHA256.HashData(bytes).AsSpan().SequenceEqual(digest);
        }

        /// <summary>Chốt một đoạn [off, off+len): còn đúng các byte như lúc gọi thì mới cho ghi.</summary>
        internal Func<bool> ChotChoKhop(long off, int len)
        {
            // Unlike ChotNguonGhiAnh, this check allows a new buffer array, as long as the bytes
            // in the range still match.
            var source = _duAn;
            var project = _pr;
            var image = _img;
            int version = _pr?.VersionMo ?? -1;
            byte[] b = SearchBuffer(false);
            // Copies the range at capture time. For example, off 0x10 and len 4 keep 4 bytes. A
            // negative off, a non-positive len or a range past the buffer leaves luc null, which
            // makes the check always false.
            byte[] luc = b is not null && off >= 0 && len > 0 && off + len <= b.Length ? b.AsSpan((int)off, len).ToArray() : null;
            return () =>
            {
                if (luc is not null && !IsDisposed && !Disposing
                    && ReferenceEquals(_duAn, source) && ReferenceEquals(_pr, project) && ReferenceEquals(_img, image)
                    && _pr is not null && _pr.VersionMo == version)
                {
                    byte[] hienTai = SearchBuffer(false);
                    // A current buffer too short for the range also fails the check.
                    if (hienTai is not null && off + len <= hienTai.Length)
                        return hienTai.AsSpan((int)off, len).SequenceEqual(luc);
                }
                return false;
            };
        }

        /// <summary>
        /// Runs the guard and logs CAU_NGUON_CHECKSUM_DOI when the source has changed.
        /// </summary>
        private bool ConNguonChecksum(Func<bool> unchanged)
        {
            if (unchanged()) return true;
            _wb.Log(CAU_NGUON_CHECKSUM_DOI);
            return false;
        }

        /// <summary>
        /// Checks the open image's checksum and, if the user agrees, fixes it in RAM. It returns a
        /// one-line result for the caller. cs is computed once, so the guard must still pass before
        /// every step that acts on it.
        /// </summary>
        private string KiemSuaChecksum()
        {
            if (_pr?.Image is null || _pr.Image.Length == 0)
            { _wb.Log("No file is open."); return "No file is open."; }

            // Sync-block status is only reported here; nothing in this method changes the blocks.
            if (_pr.SyncBlock != null)
                _wb.Log((CoDongBo ? TrangThaiDongBo : OlsSyncBlock.TrangThai(_pr.SyncBlock, _pr.Image, null)) + (CoDongBo
                    ? " — edits keep them identical (copy mode)."
                    : " — MIROVIA Tune does not keep sync blocks identical in this file format."));
            // The guard is taken before CsNow and before any dialog, fixing the image state that
            // the computed result describes.
            var guard = ChotNguonGhiAnh();

            var cs = CsNow();
            // A recognised family whose checksum was not calculated, and that needs no save step,
            // is only reported.
            if (cs.Fam != SolbeVel.Cs.Family.Unknown && cs.St == SolbeVel.Cs.Router.Status.Unknown && !cs.NeedsSave)
            {
                var ketQuaOk = $"{SolbeVel.Cs.Router.Label(cs.Fam)} — {(cs.Info.Length > 0 ? cs.Info : "checksum not calculated.")}";
                _wb.Log($"Checksums: {ketQuaOk}");
                return ketQuaOk;
            }

            if (cs.Fam != SolbeVel.Cs.Family.Unknown)
            {
                // For a recognised family, the licence decision comes first. When it is refused,
                // its message is the result.
                var quyetFix = BeltaNix.App.GiayPhepApp.Hoi("Calculate checksum",
                    BeltaNix.App.GiayPhepApp.PluginChecksum(cs.Fam));
                if (!quyetFix.Mo)
                {
                    _wb.Log($"Checksums: {SolbeVel.Cs.Router.Label(cs.Fam)} — {quyetFix.Cau}");
                    return $"{SolbeVel.Cs.Router.Label(cs.Fam)} — {quyetFix.Cau}";
                }
            }
            if (!ConNguonChecksum(guard))
                return CAU_NGUON_CHECKSUM_DOI;

            // Maps the status to the word used in both the log and the dialog.
            var nhan = cs.St == SolbeVel.Cs.Router.Status.Ok ? "OK" : cs.St == SolbeVel.Cs.Router.Status.Bad ? "wrong" : "unknown";
            _wb.Log($"── Checksum of the edited image: {SolbeVel.Cs.Router.Label(cs.Fam)} · {nhan}{(cs.Info.Length > 0 ? " · " + cs.Info : "")}");

            var sb = new StringBuilder();
            sb.Append("Family : ").Append(SolbeVel.Cs.Router.Label(cs.Fam)).Append("\r\n");
            sb.Append("Status : ").Append(nhan).Append("\r\n");
            if (cs.Info.Length > 0) sb.Append("Details: ").Append(cs.Info).Append("\r\n");
            sb.Append("\r\n");

            // For example, with SoKhoi 3 and SoSai 1 this gives "(3 checksums, thereof 1 not
            // okay)". With SoKhoi 0 the count is omitted.
            var ketQua = $"{SolbeVel.Cs.Router.Label(cs.Fam)} — checksum {nhan}"
                       + (cs.SoKhoi > 0 ? $" ({cs.SoKhoi} checksums" + (cs.SoSai > 0 ? $", thereof {cs.SoSai} not okay" : "") + ")" : "");

            // With no family there is nothing to check or fix.
            if (cs.Fam == SolbeVel.Cs.Family.Unknown)
            {
                _wb.Log("Checksums: no family recognised from this image, so there is nothing to check — \"unknown\" is not \"wrong\"; do not fix this file's checksum blindly.");
                return "No checksums available — no checksum family recognised from this image (\"unknown\" is not \"wrong\").";
            }

            // Formats whose checksum is written during saving only get an explanation; nothing is
            // changed in RAM.
            if (cs.NeedsSave)
            {
                sb.Append(cs.Fam == SolbeVel.Cs.Family.Cat
                    ? "The Caterpillar H9 checksum lives in the .FLS text, not in the image: it is recalculated when you save the file as .fls (Save)."
                    : "The checksum of this format is fixed in the save step, not on the image in RAM.");
                HopChecksum(sb.ToString(), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return $"{SolbeVel.Cs.Router.Label(cs.Fam)} — corrected when the file is saved.";
            }

            // A correct checksum ends with the report dialog.
            if (cs.St == SolbeVel.Cs.Router.Status.Ok)
            {
                sb.Append("Nothing to fix.");
                HopChecksum(sb.ToString(), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return ketQua;
            }

            // When the checksum cannot be fixed in RAM, the family's own reason is shown if it has
            // one.
            if (!cs.CanFixInRam)
            {
                sb.Append(cs.LyDoKhongSua ?? "This checksum is not corrected by MIROVIA Tune.");
                HopChecksum(sb.ToString(), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return ketQua;
            }

            // The write permission gate comes before the confirmation dialog; a refusal returns
            // the status line.
            if (!HaiCongGhi("Fix checksum " + SolbeVel.Cs.Router.Label(cs.Fam),
                BeltaNix.App.GiayPhepApp.PluginChecksum(cs.Fam), BeltaNix.App.ViecGhi.SuaChecksum))
                return ketQua;

            // Kiểm lại nguồn trước mỗi bước: ảnh có thể đã đổi trong lúc chờ người dùng.
            if (!ConNguonChecksum(guard))
                return CAU_NGUON_CHECKSUM_DOI;

            // The write needs an explicit Yes; any other answer leaves the image untouched.
            sb.Append("Fix the checksum on the open image now?\r\n(Ctrl+Z undoes it — the original file on disk is not touched.)");
            if (HopChecksum(sb.ToString(), MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return ketQua;

            // Re-checked after the confirmation dialog, since the image may have changed while it
            // was open.
            if (!ConNguonChecksum(guard))
                return CAU_NGUON_CHECKSUM_DOI;
            // When SuaChecksumAnhMo reports failure, only the status line is returned.
            if (!SuaChecksumAnhMo(cs))
                return ketQua;

            return $"{SolbeVel.Cs.Router.Label(cs.Fam)} — checksum corrected on the open image (Ctrl+Z undoes it).";
        }
    }
}
