/*
 * Selects table cells that differ from a reference map, toggles the floating windows with Tab, and
 * pastes clipboard contents into the hexdump or as new maps. Hexdump pastes are read either from a
 * private text format or from a standard cell block, giving (row, column, value) triples that are
 * turned into image offsets relative to the hexdump cursor. DanHex writes values at those offsets,
 * resolving difference and percentage kinds against the reference bytes; ChonTuClipboardHex only
 * selects the offsets. DanMapChuan stages shifted copies of a clipboard map in a cloned image,
 * writes only the changed byte span, then adds the maps to the project. DetectMap steps through
 * potential maps ordered by address.
 */
namespace SolbeVel.Map
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Globalization;
    using System.Linq;
    using System.Text.Json;
    using System.Windows.Forms;
    using BeltaNix.App;
    
    internal sealed partial class MapEditorForm : Form
    {
        /// <summary>
        /// Selects every value cell that differs from the reference map in the asked direction
        /// (chieu above 0 keeps cells above the reference, below 0 keeps cells below, 0 keeps
        /// both), optionally only displayed cells, and returns how many such cells it selected.
        /// Table column 0 is the axis column, so map column c sits at table column c + 1.
        /// </summary>
        private int ChonThayDoiBang(int chieu, HashSet<(int R, int C)> goc, bool chiThay = false)
        {
            // Since && binds tighter than ||, every cell passes when chiThay is false; otherwise
            // both its row and its table column must be displayed.
            bool Thay(int r, int n) => !chiThay || _table.Rows[r].Displayed && _table.Columns[n + 1].Displayed;
            var mocMap = GiaTriMocMap();
            var mienHieuLuc = MienMocLechHieuLuc;
            _table.ClearSelection();
            // The start selection stays selected
            if (goc != null)
                foreach (var p in goc)
                    if (p.R < _table.Rows.Count && p.C + 1 < _table.Columns.Count)
                        _table.Rows[p.R].Cells[p.C + 1].Selected = true;
            // n counts only cells chosen by the comparison; cells from goc are not counted unless
            // they also differ.
            int n = 0;
            // Both loops stop at the smaller of the map size and the table size, so map cells
            // without a table cell are skipped.
            for (int r = 0; r < _cur.Rows && r < _table.Rows.Count; r++)
                for (int c = 0; c < _cur.Cols && c + 1 < _table.Columns.Count; c++)
                {
                    // While a reference range is in effect, cells for which OMapDuMoc returns
                    // false are never selected.
                    if (mienHieuLuc.HasValue && !OMapDuMoc(_cur, (r, c), mienHieuLuc.Value))
                        continue; // A cell outside the part used as reference
                    double v = _vals[r, c];
                    double m = mocMap[r, c];
                    if (!Khac(v, m)) continue;
                    if (chieu > 0 && v <= m) continue;   // only cells above the reference
                    if (chieu < 0 && v >= m) continue;   // only cells below the reference
                    if (!Thay(r, c)) continue;
                    _table.Rows[r].Cells[c + 1].Selected = true;
                    n++;
                }
            // The checkbox follows the whole selection, so goc cells alone check it even when n is
            // 0.
            _onlySel.Checked = _table.SelectedCells.Count > 0;
            _table.Invalidate();
            return n;
        }
        // Selected value cells as (row, column), without the axis column
        private HashSet<(int R, int C)> OChonBang()
        {
            var p = new HashSet<(int, int)>();
            foreach (DataGridViewCell c in _table.SelectedCells)
                if (c.ColumnIndex >= 1 && c.RowIndex >= 0) p.Add((c.RowIndex, c.ColumnIndex - 1));
            return p;
        }
        /// <summary>
        /// Gives the same key for the same set in any selection order, e.g. cells (1,2) and (0,5)
        /// give "0,5;1,2".
        /// </summary>
        private string KyChonBang() => string.Join(";", OChonBang()
            .OrderBy(x => x.R).ThenBy(x => x.C).Select(x => $"{x.R},{x.C}"));
        /// <summary>
        /// Yields the search window while it is not disposed, then the notes box and the assistant
        /// window when those properties are non-null.
        /// </summary>
        private IEnumerable<Form> CuaSoNoi()
        {
            if (_search != null && !_search.IsDisposed) yield return _search;
            var hopGhi = this.HopGhiChuDuAn; if (hopGhi != null) yield return hopGhi;
            var troLy = CuaSoTroLyNoi;
            if (troLy != null) yield return troLy;
        }
        /// <summary>
        /// If any floating window is visible, all visible ones are hidden and remembered in
        /// _noiDaAn; otherwise the remembered ones are shown again, owned by this form, and
        /// forgotten. Returns false only when nothing was visible and nothing was remembered.
        /// </summary>
        internal bool DaoCuaSoNoi()
        {
            // Disposed forms are dropped first so Show is never called on them.
            _noiDaAn.RemoveAll(f => f.IsDisposed);
            var shown = CuaSoNoi().Where(f => f.Visible).ToList();
            if (shown.Count > 0)
            {
                // The Contains check keeps a form listed once across repeated hides.
                foreach (var f in shown) { f.Hide(); if (!_noiDaAn.Contains(f)) _noiDaAn.Add(f); }
                return true;
            }
            if (_noiDaAn.Count == 0) return false;
            foreach (var f in _noiDaAn) f.Show(this);
            _noiDaAn.Clear();
            return true;
        }
        internal bool XuLyPhimTab() => !TypingSomewhere() && DaoCuaSoNoi();
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Tab is consumed only when the toggle did something; otherwise the base handling sees
            // it.
            if (keyData == Keys.Tab && XuLyPhimTab()) return true;
            if (keyData == (Keys.Control | Keys.Shift | Keys.D3)) { MoTriView(true); return true; }
            return base.ProcessCmdKey(ref msg, keyData);
        }
        /// <summary>
        /// The private text format under DINH_DANG_HEX is read first; only when it is absent is the
        /// standard cell block tried. On failure null is returned and bao holds the message.
        /// </summary>
        private (char Loai, bool Hang, List<(long R, long C, long V)> So)? DocGoiHex(string lenh, out string bao)
        {
            bao = null;
            var clip = LayClipboard();
            var text = ClipboardRieng.DocChu(clip, DINH_DANG_HEX);
            if (text == null)
            {
                var k = DocKhoiChuanHex(clip);
                if (k != null) return k;
            }
            if (text == null) { bao = $"{lenh} — the clipboard holds no cells that can be pasted here; plain text and cells copied in Δ / % view of a map window are not pasted into the hexdump."; return null; }
            // First line: kind (G, C or P) and layout (L or R)
            var lines = text.Split('\n', StringSplitOptions.RemoveEmptyEntries);
            // The header has exactly two characters: the kind G, C or P, then L or R. Empty lines
            // are dropped by the split.
            if (lines.Length < 2 || lines[0].Length != 2
                || "GCP".IndexOf(lines[0][0]) < 0 || "LR".IndexOf(lines[0][1]) < 0)
            { bao = $"{lenh} — the hexdump cells on the clipboard cannot be read."; return null; }
            bool hang = lines[0][1] == 'L';
            var so = new List<(long, long, long)>();
            for (int k = 1; k < lines.Length; k++)
            {
                var f = lines[k].Split(' ');
                if (f.Length != (hang ? 1 : 3)) { bao = $"{lenh} — the hexdump cells on the clipboard cannot be read."; return null; }
                var nums = new long[f.Length];
                for (int i = 0; i < f.Length; i++)
                    if (!long.TryParse(f[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out nums[i]))
                    { bao = $"{lenh} — the hexdump cells on the clipboard cannot be read."; return null; }
                // Row and column offsets may not be negative
                if (!hang && (nums[0] < 0 || nums[1] < 0))
                { bao = $"{lenh} — the hexdump cells on the clipboard cannot be read."; return null; }
                // With L each line is one value placed at consecutive columns of row 0, e.g. lines
                // "5" and "7" give (0,0,5) and (0,1,7); with R a line "1 2 300" gives row 1,
                // column 2, value 300.
                so.Add(hang ? (0, k - 1, nums[0]) : (nums[0], nums[1], nums[2]));
            }
            return (lines[0][0], hang, so);
        }
        /// <summary>
        /// Returns null when there is no block, the block cannot go into the hexdump, or a value
        /// cannot be held as a long, so the caller reports the failure.
        /// </summary>
        private (char Loai, bool Hang, List<(long R, long C, long V)> So)? DocKhoiChuanHex(IDataObject d)
        {
            var o = KhoiOChuan.Doc(KhoiOChuan.LayByte(d));
            if (o == null || !o.DanDuocVaoHex) return null;
            // Blocks with coordinates paste as their raw bytes, read in the
            // element width of the hexdump, one value per row
            if (o.CoToaDo)
            {
                if (_hex.SoThuc) return null;
                var bu = o.O.SelectMany(x => x.B).ToArray(); int e = _hex.Elem;
                // The joined bytes must split evenly into elements: 6 bytes with Elem 2 give three
                // values at columns 0 to 2, while 5 bytes are rejected.
                if (bu.Length == 0 || bu.Length % e != 0) return null;
                var so = new List<(long, long, long)>(bu.Length / e);
                for (int i = 0; i < bu.Length / e; i++)
                    so.Add((0, i, Raw.Get(bu, i * e, e, _hex.Be, _hex.Signed)));
                return ('G', true, so);
            }
            var ds = new List<(long, long, long)>(o.O.Count);
            int be = _hex.Elem;
            for (int i = 0; i < o.O.Count; i++)
            {
                var x = o.O[i]; long v;
                // Raw bytes of the element width give the exact value (signed when
                // the hexdump is signed); 64-bit formats and everything else take
                // the stored value, truncated
                if (o.CheDo == 0 && !_hex.SoThuc && x.B.Length == be
                    && KhoiOChuan.ThoKhongDau(x.B, o.ToChuc) is { } th
                    && o.ToChuc is not (6 or 7))
                {
                    // Example with be 2: truSo is 0x8000, so raw 0xFFFE, read as 65534, becomes
                    // 65534 - 65536 = -2 when the hexdump is signed.
                    long truSo = 1L << (be * 8 - 1);
                    v = _hex.Signed && (th & truSo) != 0 ? th - (truSo << 1) : th;
                }
                else if (double.IsFinite(x.V) && Math.Abs(x.V) < 9.0e18) v = (long)Math.Truncate(x.V);
                else return null;
                // Rectangular blocks keep their own row and column; others run along row 0 in
                // order.
                ds.Add(o.ChuNhat ? (x.R, x.C, v) : (0, i, v));
            }
            // CheDo picks the kind from "GCP" (0 is G, 1 is C, 2 is P); the layout flag is the
            // inverse of ChuNhat.
            return ("GCP"[(int)o.CheDo], !o.ChuNhat, ds);
        }
        /// <summary>
        /// Example: cursor 0x100, PerRow 16, Elem 2 and triple (1,3,v) give 0x100 + 16 + 6 = 0x116.
        /// Null when the element would start before 0, end past the image, or the sum overflows.
        /// </summary>
        private long? OKhoiTaiConTro((long R, long C, long V) k)
        {
            try
            {
                long offset = checked(_hex.CursorOffset + k.R * _hex.PerRow + k.C * _hex.Elem);
                return offset >= 0 && offset <= _pr.Image.Length - _hex.Elem ? offset : (long?)null;
            }
            catch (OverflowException) { return null; }
        }
        // Paste into the hexdump at the cursor; a single value fills the whole
        // selection. Differences and percentages are applied to the reference.
        private void DanHex()
        {
            var doc = DocGoiHex("Paste", out string bao);
            if (doc == null) { Bao(bao); return; }
            var (loai, _, so) = doc.Value;
            if (_hex.SoThuc) { Bao("Paste — the hexdump shows floating point cells; pasting into them is not available yet."); return; }
            if (!SanSangSuaHex("Paste", out var diemDau)) return;
            int e = _hex.Elem;
            var cacO = new List<(long Offset, long V)>();
            // One value with a selection fills every start point that SanSangSuaHex returned.
            if (so.Count == 1 && _hex.VungChon.HasValue)
                cacO.AddRange(diemDau.Select(at => (at, so[0].V)));
            else
            {
                // The first triple reaching an offset wins; later ones and triples outside the
                // image are skipped silently.
                var daCo = new HashSet<long>();
                foreach (var o in so)
                    if (OKhoiTaiConTro(o) is long at && daCo.Add(at))
                        cacO.Add((at, o.V));
            }
            // Returns without a message when no triple lands in the image.
            if (cacO.Count == 0) return;
            var goc = Moc;
            var moi = new Dictionary<long, long>();
            foreach (var (at, giaTri) in cacO)
            {
                long v = giaTri;
                // For C and P every target needs reference bytes; the first one without them stops
                // the paste before any write.
                if (loai != 'G')
                {
                    if (goc == null || at + e > goc.Length || _hex.NgoaiMienMocLech(at, e))
                    { Bao($"Paste — the copied differences need a reference ({TenMoc}) for these cells; nothing pasted."); return; }
                    long s = Raw.Get(goc, (int)at, e, _hex.Be, _hex.Signed);
                    // Example with reference 200: C value -5 gives 195; P value 10 gives trunc(200
                    // × 1.1) = 220; P value -50 gives 100.
                    v = loai == 'C' ? s + v : (long)Math.Truncate(s * (1d + v / 100d));
                }
                moi[at] = v;
            }
            // All offsets go to one GhiVungHex call, and the supplier looks each value up in moi.
            GhiVungHex(cacO.Select(x => x.Offset).ToList(), (byte[])null, (at, _) => moi[at], true);
            Bao($"Paste — {cacO.Count} {(cacO.Count == 1 ? "cell" : "cells")}"
                + (loai == 'P' ? $" (percentages applied to {TenMoc})."
                   : loai == 'C' ? $" (differences added to {TenMoc})." : "."));
        }
        private string ChonTuClipboardHex()
        {
            var doc = DocGoiHex("Selection from clipboard", out string bao);
            if (doc == null) return bao;
            // Only the offsets are used; values are ignored, and duplicates and offsets outside
            // the image are removed.
            var offset = doc.Value.So.Select(OKhoiTaiConTro).OfType<long>().Distinct().ToList();
            _hex.ChonCacO(offset);
            return $"Selection from clipboard: {offset.Count} "
                + (offset.Count == 1 ? "cell" : "cells") + " selected at the cursor — no value changed.";
        }
        internal KhoiMapChuan KhoiMapTrenClipboard() => KhoiMapChuan.Doc(KhoiMapChuan.LayByte(LayClipboard()));

        /// <summary>
        /// Each check before staging returns a message without changing anything. The project
        /// source captured before the dialog is checked with KiemNguonSua once after the dialog and
        /// again right before writing.
        /// </summary>
        internal string DanMapChuan(KhoiMapChuan k)
        {
            if (_pr == null || _pr.Image.Length == 0) return "Paste map — no file is open.";
            var ly = LyDoGhi(ViecGhi.SuaTho);
            if (ly != null) return $"Paste map — {ly}";
            var ban = k.BanGhiMoi();
            if (ban == null) return "Paste map — the map on the clipboard cannot be read.";
            long d1 = ban.DiaChi[0], doDai = ban.DiaChi[1] - ban.DiaChi[0];
            if (doDai <= 0) return "Paste map — the map on the clipboard has no data range.";
            var duAn = _duAn; var coToaChot = ChotMapNguon();
            using var dlg = new HopDanMap(k.ThuMuc);
            // When HopDanMapThay is set, it stands in for showing the dialog.
            var ketQua = HopDanMapThay != null ? HopDanMapThay(dlg) : dlg.ShowDialog(this);
            if (ketQua != DialogResult.OK) return "Paste map — cancelled.";
            if (!dlg.Doc(out var tuyChon, out var bao)) return $"Paste map — {bao}";
            HopDanMap.Nho = tuyChon.Chep();
            if (tuyChon.TuDo) return
                "Paste map — Not available yet: converting a pasted map into free editable values.";
            if (!KiemNguonSua(duAn, coToaChot, "Paste map"))
                return "Paste map — the project changed while the dialog was open. Nothing pasted.";
            // DiaChiDan returns one or more target start offsets; each becomes its own map.
            var dich = HopDanMap.DiaChiDan(d1, doDai, tuyChon, _hex.CursorOffset, _hex.DisplayBase, _hex.Elem);
            long doDaiAnh = _pr.Image.Length;
            var moi = new List<(long Dich, long BuTru, BanGhiMapOls Ban)>();
            foreach (long d in dich)
            {
                if (d < 0 || d + doDai > doDaiAnh)
                    return $"Paste map — the map would lie outside the image ({(_hex.DisplayBase + Math.Max(0L, d)).ToString("X", CultureInfo.InvariantCulture)}). Nothing pasted.";
                // A fresh record per target keeps one copy's address changes out of the others.
                var ban2 = k.BanGhiMoi();
                // but is the shift from source to target, e.g. 0x1000 to 0x1400 gives 0x400; axes
                // inside the image move by the same amount unless GiuTruc is set.
                long but = d - d1;
                ban2.DiaChi[0] = (uint)d; ban2.DiaChi[1] = (uint)(d + doDai);
                foreach (var truc in new[] { ban2.X, ban2.Y })
                    if (!tuyChon.GiuTruc && KhoiMapChuan.TrucTrongAnh(truc))
                    {
                        long a = truc.DiaChi + but;
                        if (a < 0 || a >= doDaiAnh)
                            return "Paste map — an axis of the pasted map would lie outside the image. Nothing pasted.";
                        truc.DiaChi = (uint)a;
                    }
                moi.Add((d, but, ban2));
            }
            // All writes go to a clone first, so an out-of-range write leaves the image unchanged.
            var daSua = (byte[])_pr.Image.Clone();
            void Ghi(long viTri, byte[] du)
            {
                if (du.Length == 0) return;
                if (viTri < 0 || viTri + du.Length > daSua.Length) throw new ArgumentOutOfRangeException(nameof(viTri));
                System.Buffer.BlockCopy(du, 0, daSua, (int)viTri, du.Length);
            }
            try
            {
                foreach (var (d, _, banMoi) in moi)
                {
                    if (tuyChon.GiaTri && k.DuLieu.Length > 0)
                        Ghi(d, k.DuLieu.Length <= doDai ? k.DuLieu : k.DuLieu.Take((int)doDai).ToArray());
                    if (tuyChon.Truc)
                    {
                        if (KhoiMapChuan.TrucTrongAnh(banMoi.X)) Ghi(banMoi.X.DiaChi, k.TrucX);
                        if (KhoiMapChuan.TrucTrongAnh(banMoi.Y)) Ghi(banMoi.Y.DiaChi, k.TrucY);
                    }
                }
            }
            catch (ArgumentOutOfRangeException)
            { return "Paste map — the pasted values would run past the end of the image. Nothing pasted."; }
            // Finds the smallest span covering every changed byte: changes at 10 and 40 give a
            // span from 10 to 40 with n 31, bytes in between included; nSua counts only changed
            // bytes.
            int vung0 = -1, vung1 = -1, nSua = 0;
            for (int i = 0; i < daSua.Length; i++)
                if (daSua[i] != _pr.Image[i])
                {
                    if (vung0 < 0) vung0 = i;
                    vung1 = i; nSua++;
                }
            // The permission check comes after staging and before any write.
            var giayPhep = GiayPhepApp.Hoi("Edit data");
            if (!giayPhep.Mo) return $"Paste map — {giayPhep.Cau}";
            if (!KiemNguonSua(duAn, coToaChot, "Paste map"))
                return "Paste map — the project changed. Nothing pasted.";
            if (vung0 >= 0)
            {
                int n = vung1 - vung0 + 1;
                // The span is snapshotted before GhiTho writes it and AfterImageEdit runs only
                // after success; maps are still added when no byte changed.
                SnapshotRaw((uint)vung0, n);
                var raw = new byte[n];
                System.Buffer.BlockCopy(daSua, vung0, raw, 0, n);
                if (!GhiTho(vung0, raw)) return "Paste map — the values could not be written. Nothing pasted.";
                AfterImageEdit((uint)vung0, n);
            }
            var thuMucDich = (tuyChon.CungThuMuc ? k.ThuMuc : tuyChon.ThuMuc).Trim();
            // An empty folder path gives -1.
            int thuMuc = thuMucDich.Length == 0 ? -1 : ThuMucTheoDuong(thuMucDich);
            var buoc = new BuocDinhNghia { Nhan = $"{moi.Count} map(s) pasted" };
            var them = new List<OlsMap>();
            foreach (var (d, _, banMoi) in moi)
            {
                // Each map is built from its record against the updated image; the undo step
                // stores the index where it was inserted.
                var m = Ols.TuBanGhi(banMoi, _pr.Image);
                m.RecordAt = 0; m.ThuMuc = thuMuc;
                buoc.ThemVaoDanhSach.Add((m, _pr.Maps.Count));
                _pr.Maps.Add(m); _mapTaoTrongPhien.Add(m);
                if (_img?.DuAnRieng != null) _img.DuAnRieng.MapTuChon.Add(m);
                them.Add(m);
            }
            // The filter text is cleared before FillTree rebuilds the tree.
            DayBuocDinhNghia(buoc, true); _filter.Text = ""; FillTree();
            CapNhatKhoaGhi(); CapNhatTieuDe(); UpdateStatus();
            string Hien(long bo) => (_hex.DisplayBase + bo).ToString("X", CultureInfo.InvariantCulture);
            var tinh = $"Pasted map \"{them[0].Name}\" {(them.Count != 1 ? $"{them.Count} times from {Hien(moi[0].Dich)}" : $"at {Hien(moi[0].Dich)}")}"
                + (nSua > 0 ? $"; {nSua} byte(s) of values written" : "")
                + $". {CauMapChuaLuu(MapChuaVaoFile.Count)}";
            _wb.Log(tinh);
            return tinh;
        }

        /// <summary>
        /// Candidates are maps with CatOf 1 that pass the bit width filter and have no 64-bit
        /// elements, ordered by address, then length.
        /// </summary>
        internal string DetectMap(bool lui)
        {
            if (_pr?.Image == null || _hex == null) return "Detect map: open a project first.";
            if (_page != 0) return "Detect map only works in the hexdump window.";
            var potMaps = _pr.Maps.Where(m => CatOf(m) == 1 && QuaLocBit(m) && m.Elem * 8 != 64)
                .OrderBy(m => m.Addr).ThenBy(m => m.ByteLen).ToList();
            if (potMaps.Count == 0) return $"Detect map: there are no potential maps{(_locBit != 0 ? " passing the bit width filter of the map list" : "")} — run the map search first (the maps of the Potential maps folder are used).";
            long moc = _hex.CursorOffset;
            var (moc1, moc2) = _hex.Selection;
            // The cursor counts as at least one byte when testing overlap.
            int harmonia = Math.Max(1, _hex.Elem);
            // A potential map at the cursor that is not marked yet is shown first;
            // otherwise the search goes on from that map or from the cursor.
            bool ChuaConTro(OlsMap m) => GiaoNhau(m.Addr, m.ByteLen, moc, harmonia);
            bool QuaMienMoc(OlsMap m) => GiaoNhau(m.Addr, m.ByteLen, moc1, moc2);
            var oConTro = potMaps.FirstOrDefault(ChuaConTro);
            // The map under the cursor is shown only when it does not overlap the current
            // selection.
            var tiep = oConTro != null && !QuaMienMoc(oConTro) ? oConTro : null;
            if (tiep == null)
            {
                // The search starts from that map's address or the cursor, with strict
                // comparisons, so a cursor inside the map at 0x200 moves forward to the first map
                // starting above 0x200.
                long tu = oConTro?.Addr ?? moc;
                tiep = lui ? potMaps.LastOrDefault(m => m.Addr < tu)
                    : potMaps.FirstOrDefault(m => m.Addr > tu);
            }
            if (tiep == null) return $"Detect map: no further potential map {(lui ? "before" : "after")} the cursor.";
            _hex.GotoOffset((long)tiep.Addr, tiep.ByteLen);
            // Two-dimensional maps show columns x rows; others show their element count.
            string kich = tiep.Rows > 1 && tiep.Cols > 1 ? $"{tiep.Cols}x{tiep.Rows}" : $"{tiep.Rows * tiep.Cols}";
            return $"Detect map: potential map at {Disp((long)tiep.Addr)} — {kich}, {(tiep.Bit ? 1 : tiep.Elem * 8)} bit ({potMaps.IndexOf(tiep) + 1} / {potMaps.Count}). F next, Shift+F previous; K turns the marked area into a map.";
        }

        // Bit width filter of the map list: a positive _locBit keeps that width,
        // a negative one the element width of the hexdump, 0 keeps all
        private bool QuaLocBit(OlsMap m) => (_locBit <= 0 || m.Elem * 8 == _locBit)
            && (_locBit >= 0 || _hex == null || m.Elem == _hex.Elem);

        private static bool VaFileSizeLanTruoc => CauHinh.HienTai.DiToiVaFileSize;
        /// <summary>
        /// Gives an empty list when the configuration holds no history.
        /// </summary>
        internal IReadOnlyList<string> LichSuDiToi => CauHinh.HienTai.DiToiLichSu ?? new List<string>();
        /// <summary>
        /// Adds the base address and pads with the digit count that HexView.SoChuSoDiaChi gives for
        /// the highest address, so all addresses share one width; without an image the length
        /// counts as 0 and without _img the base as 0.
        /// </summary>
        internal string DiaChiDiToi(long off)
        {
            long moNoi = _img?.BaseAddr ?? 0;
            return (moNoi + off).ToString("X" + HexView.SoChuSoDiaChi(moNoi + (_pr?.Image?.Length ?? 0)),
                CultureInfo.InvariantCulture);
        }
    }
}
