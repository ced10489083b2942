/*
 * Drives three editor commands on the shared project image `_pr.Image`, the hexdump `_hex` and the
 * `_undo`/`_redo` history: undoing many steps or resetting to a reference image, correcting a
 * hexdump selection to a map layout, and printing or saving a selection. The undo dialog and the
 * .blk export capture the project, the undo history and an export check before any dialog opens,
 * and check them again after it closes, so a change made meanwhile stops the command. Resets go
 * through `DatLaiTheoAnh`, which writes one covering range as a single undo step. Each `...Thay`
 * delegate, when set, is called instead of the matching dialog. One-time tips are shown through
 * `MeoKhiVao` and switched off in the saved configuration.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using BeltaNix.App;
using BeltaNix.Licence;
using SolbeVel.SoSanh;

namespace SolbeVel.Map
{
    internal sealed partial class MapEditorForm : Form
    {
        /// <summary>Mo lai cac map cua khung (qua ham doi), roi dua ve tab da luu hoac ve offset trong hexdump.</summary>
        private void MoLaiKhung((List<OlsMap> map, OlsMap cur, int tab, long offset) k, Func<OlsMap, OlsMap> doi)
        {
            // Nothing to reopen without a project or when the frame holds no maps.
            if (_pr == null || k.map.Count == 0)
            {
                return;
            }
            // Every saved map is passed through `doi`; results that are null or no longer in
            // `_pr.Maps` are dropped, so a frame whose maps were partly deleted still reopens the
            // rest, and one with none left does nothing.
            List<OlsMap> moi = k.map.Select(doi).Where(n => n != null && _pr.Maps.Contains(n)).ToList();
            if (moi.Count == 0)
            {
                return;
            }
            foreach (OlsMap m in moi)
            {
                SelectMap(m, false);
            }
            // The current map is restored only when a non-zero tab was saved and its counterpart
            // from `doi` still exists; otherwise the hex page is shown instead.
            OlsMap cuMoi = k.cur == null ? null : doi(k.cur);
            if (k.tab != 0 && cuMoi != null && _pr.Maps.Contains(cuMoi))
            {
                SelectMap(cuMoi, false);
                ShowPage(k.tab);
            }
            else
            {
                ShowPage(0);
                // An offset of -1 or one past the end of the image is skipped, leaving the hexdump
                // where it is.
                if (k.offset >= 0 && k.offset < _pr.Image!.Length)
                {
                    _hex.GotoOffset(k.offset, 0);
                }
            }
        }
        /// <summary>Nhan cua tung buoc trong hop Hoan tac nhieu.</summary>
        private static string NhanGiaTriHoanTac(int count) => $"{count} cells";

        /// <summary>
        /// So byte se doi o tung buoc neu hoan tac lien tiep tu buoc moi nhat. Duyet tren mot ban sao cua anh;
        /// buoc dinh nghia cho 0.
        /// </summary>
        internal List<int> SoByteTungBuoc()
        {
            // Returns one count per entry of `_undo`, in its enumeration order, so `DongHoanTac`
            // can match counts to entries by position; with no image the list is empty.
            List<int> so = new List<int>(_undo.Count);
            if (_pr?.Image == null)
            {
                return so;
            }
            // A cloned image is simulated so the counting never touches the real project bytes.
            byte[] sim = (byte[])_pr.Image.Clone();
            foreach (var buoc in _undo)
            {
                uint addr = buoc.Item1;
                byte[] old = buoc.Item2;
                // An entry with `Item4` set counts as 0 and leaves the simulation unchanged.
                if (buoc.Item4 != null) { so.Add(0); continue; }
                int doi = 0;
                // Clamps the compared length to the image end; `sim.Length - addr` is computed as
                // long. Example: length 100, addr 98, 4 old bytes gives min(4, 2) = 2; addr 120
                // gives -20, clamped to 0.
                int len = (int)Math.Max(0L, Math.Min((long)old.Length, sim.Length - addr));
                for (int k = 0; k < len; k++)
                {
                    // Only bytes that differ from the stored old bytes count, because undo would
                    // leave the others as they are.
                    if (sim[addr + k] != old[k])
                    {
                        doi++;
                    }
                }
                so.Add(doi);
                if (len > 0)
                {
                    // Writing the old bytes into the copy means each older entry is measured
                    // against the image as it would be after the newer ones are undone. Example:
                    // byte 5 went 1→2, then 2→3; the image holds 3, so the newer entry counts 3≠2
                    // and the copy becomes 2, then the older one counts 2≠1.
                    Buffer.BlockCopy(old, 0, sim, (int)addr, len); // tien toi tung buoc de do buoc ke
                }
            }
            return so;
        }

        /// <summary>Nhan cua tung buoc trong hop Hoan tac nhieu, kem co cho biet buoc dinh nghia.</summary>
        internal List<ValueTuple<string, bool>> DongHoanTac()
        {
            List<int> so = SoByteTungBuoc();
            List<ValueTuple<string, bool>> d = new List<ValueTuple<string, bool>>(so.Count);
            int k = 0;
            foreach (var buoc in _undo)
            {
                // Stops if there are fewer counts than entries, as happens when `SoByteTungBuoc`
                // returns empty without an image.
                if (k >= so.Count)
                {
                    break;
                }
                // Entries with `Item4` use their own label and are flagged true; value entries get
                // the "N cells" label from their byte count.
                d.Add(buoc.Item4 != null
                    ? (buoc.Item4.Nhan, true)
                    : (NhanGiaTriHoanTac(so[k]), false));
                k++;
            }
            return d;
        }

        /// <summary>
        /// Hoan tac nhieu buoc: hop thoai cho chon dat lai ve ban goc, ve ban da luu trong file du an,
        /// hoac hoan tac mot so buoc.
        /// </summary>
        private void MoHoanTacNhieu()
        {
            if (_pr?.Image == null)
            {
                Bao("Undo more — no project is open.");
                return;
            }
            // Project, export check, copies of both stacks, original image and saved-version
            // reason are all taken before the modal dialog, so the dialog can show which choices
            // are unavailable and the result can be checked afterwards.
            var ngu = _duAn;
            Func<bool> chot = ChotNguonXuat();
            var undoCu = _undo.ToArray();
            var redoCu = _redo.ToArray();
            string loiGoc;
            byte[]? goc = AnhGocDatLai(out loiGoc);
            string nguDaLuu = LyDoKhongBanLuu();
            List<ValueTuple<string, bool>> cac = DongHoanTac();
            int luaChon; int buoc;
            using (var hop = new HopHoanTacNhieu(cac.Select(d => d.Item1).ToList(),
                       loiGoc, nguDaLuu, cac.Select(d => d.Item2).ToList()))
            {
                // Returns without doing anything unless the dialog returns OK.
                DialogResult dr = HopHoanTacNhieuThay != null ? HopHoanTacNhieuThay(hop) : hop.ShowDialog(this);
                if (dr != DialogResult.OK)
                {
                    return;
                }
                luaChon = hop.LuaChon;
                buoc = hop.SoBuoc;
            }
            // After the dialog closes, the export check must still hold and, inside project `ngu`,
            // both stacks must equal their copies item by item; any change while the dialog was
            // open cancels the whole command.
            if (!chot() || !TrongDuAn(ngu, () => undoCu.SequenceEqual(_undo) && redoCu.SequenceEqual(_redo)))
            {
                Bao("Undo more — the project or its undo history changed. Open the dialog again. Nothing undone or reset.");
                return;
            }
            KichHoatDuAn(ngu, true);
            switch (luaChon)
            {
                // Choice 0 uses the original image computed before the dialog; when it is null its
                // reason is shown.
                case 0:
                    {
                        if (goc == null)
                        {
                            Bao("Undo more — " + loiGoc);
                            return;
                        }
                        DatLaiTheoAnh(goc, "Reset all values to their original value");
                        break;
                    }
                // Choice 1 reads the project file from disk again, at the version that is open
                // now.
                case 1:
                    {
                        byte[]? bam = AnhDaLuu(_pr.VersionMo, out string loi);
                        if (bam == null)
                        {
                            Bao("Undo more — " + loi);
                            return;
                        }
                        DatLaiTheoAnh(bam, "Reset all values to the value saved in the project file");
                        break;
                    }
                case 2:
                    {
                        if (buoc == 0)
                        {
                            Bao("Undo more — no step chosen, nothing undone.");
                            return;
                        }
                        // A negative step count is refused with its own message instead of being
                        // treated as zero.
                        if (buoc < 0)
                        {
                            Bao("Undo more — on this tab only the newest steps can be undone; choose the steps on the All types tab.");
                            return;
                        }
                        int daXong = 0;
                        // Calls `DoUndo` until the chosen number is reached or `_undo` is empty,
                        // and stops as soon as a call fails to shrink `_undo`, so a refused undo
                        // cannot loop forever; `daXong` counts only steps that took effect.
                        while (daXong < buoc && _undo.Count > 0)
                        {
                            int truoc = _undo.Count;
                            DoUndo();
                            if (_undo.Count >= truoc)
                            {
                                break; // khong hoan tac duoc nua
                            }
                            daXong++;
                        }
                        Bao($"Undo more — {daXong} {(daXong == 1 ? "step" : "steps")} undone.");
                        break;
                    }
            }
        }

        /// <summary>Anh goc (Original) de dat lai moi gia tri; null + ly do neu khong dat lai duoc.</summary>
        private byte[]? AnhGocDatLai(out string lyDo)
        {
            // Reason stays null on success.
            lyDo = null;
            byte[]? goc = _pr.Original;
            if (goc == null)
            {
                lyDo = "this file has no Original version to go back to.";
                return null;
            }
            // Reference comparison: when the Original is the working image array itself, version 0
            // of the saved project file on disk is used as the original.
            if (goc == _pr.Image)
            {
                return AnhDaLuu(0, out lyDo);
            }
            // A size mismatch is refused because `DatLaiTheoAnh` compares the two images byte by
            // byte.
            return goc.Length != _pr.Image!.Length ? Loi("the Original has a different size.", out lyDo) : goc;
        }

        /// <summary>
        /// Sets the reason and yields null, so one conditional expression can return both.
        /// </summary>
        private static byte[]? Loi(string cau, out string lyDo)
        {
            lyDo = cau;
            return null;
        }

        /// <summary>Ly do khong mo duoc ban da luu; null neu mo duoc.</summary>
        private string? LyDoKhongBanLuu()
        {
            // The saved file is `_luuRa` when set, else the project path; without `_hs` or an
            // existing file there is no saved version.
            if (_hs == null || string.IsNullOrEmpty(_luuRa ?? _pr.Path) || !File.Exists(_luuRa ?? _pr.Path))
            {
                return "Only an .ols project has a saved version to go back to.";
            }
            // Unsaved version edits mean version numbers on disk may not match the open project's,
            // so the saved image is refused.
            if (_hs.SoLanDoiVersion > 0)
            {
                return "The versions of the project were changed and not saved yet — the saved version cannot be matched.";
            }
            return null;
        }

        /// <summary>Anh trong file du an da luu o phien ban <paramref name="version"/>, doc lai tu dia; null + ly do neu khong duoc.</summary>
        private byte[]? AnhDaLuu(int version, out string lyDo)
        {
            // Reuses the availability check so callers get the same reason text.
            lyDo = LyDoKhongBanLuu();
            if (lyDo != null)
            {
                return null;
            }
            try
            {
                string duongDan = _luuRa ?? _pr.Path!;
                // Loads the whole file and the requested version; the result must have exactly the
                // working image's length.
                OlsProject ban = Ols.Load(File.ReadAllBytes(duongDan), duongDan, version);
                if (ban.Image == null || ban.Image.Length != _pr.Image!.Length)
                {
                    lyDo = "the saved version has a different size.";
                    return null;
                }
                return ban.Image;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is InvalidDataException || ex is ArgumentOutOfRangeException || ex is InvalidOperationException)
            {
                lyDo = $"the saved project could not be read again ({ex.Message}).";
                return null;
            }
        }

        /// <summary>
        /// Dua cac byte khac nhau giua anh hien tai va anh dich ve dich bang mot buoc undo duy nhat.
        /// </summary>
        private void DatLaiTheoAnh(byte[] dich, string ten)
        {
            byte[] img = _pr.Image!;
            // Only the overlapping length is compared.
            int n = Math.Min(img.Length, dich.Length);
            int au = 0;
            // Finds the first differing byte; if none exists, no undo step is recorded.
            while (au < n && img[au] == dich[au])
            {
                au++;
            }
            if (au == n)
            {
                Bao(string.Format("{0} — every value is already the same, nothing changed.", ten));
                return;
            }
            int cuoi = n - 1;
            // Needs no lower bound: a differing byte exists at `au`, so the scan stops there at
            // the latest.
            while (img[cuoi] == dich[cuoi])
            {
                cuoi--;
            }
            // Example: image {1,2,3,4}, target {1,9,3,8} gives au=1, cuoi=3, len=3, and `so`=2
            // because byte 2 already matches.
            int len = cuoi - au + 1;
            int so = 0;
            for (int k = au; k <= cuoi; k++)
            {
                if (img[k] != dich[k])
                {
                    so++;
                }
            }
            // The whole covering range is recorded before writing, so one Ctrl+Z restores every
            // changed byte at once, including unchanged bytes inside the range.
            SnapshotRaw((uint)au, len);
            byte[] cu = new byte[len];
            Buffer.BlockCopy(dich, au, cu, 0, len);
            // If the raw write fails, the method stops without a message.
            if (!GhiTho(au, cu))
            {
                return;
            }
            // Half-open overlap test of [au, au+len) against the current map's bytes [Addr,
            // Addr+ByteLen); its values are reread only when the write touched them, and cells are
            // refreshed unless `_stale2d` is set.
            if (_cur != null && au < _cur.Addr + (long)_cur.ByteLen && au + len > _cur.Addr)
            {
                UseVals(_cur.Read(_pr.Image));
                if (!_stale2d)
                {
                    RefreshCells();
                }
            }
            AfterImageEdit((uint)au, len);
            _wb.Log(string.Format("{0}: {1} bytes changed between {2} and {3}.",
                ten, so, Disp(au), Disp(cuoi)));
            Bao(string.Format("{0} — {1} bytes changed (Ctrl+Z undoes it).", ten, so));
        }

        internal bool HoTroChonBatHan => _hoTroChonBatHan;

        internal string HoTroChonMap()
        {
            // Needs an open, non-empty image and a hexdump view.
            if (_pr == null || _pr.Image!.Length == 0 || _hex == null)
            {
                return "No file is open.";
            }
            List<(long dau, long cuoi)> vung = _hex.DoanChon;
            // Without a selection the command toggles automatic correction on drag; tip 4 is
            // offered only when switching on.
            if (vung.Count == 0)
            {
                _hoTroChonBatHan = !_hoTroChonBatHan;
                if (_hoTroChonBatHan)
                {
                    MeoKhiVao(4);
                }
                return _hoTroChonBatHan
                    ? "Support map selection is on: every selection you drag with the mouse in a hexdump is corrected for a map. Run the command again without a selection to switch it off."
                    : "Support map selection is off.";
            }
            // More than one range means the selection has gaps, which the assistant does not
            // handle.
            if (vung.Count > 1)
            {
                return "Support map selection: the selection has gaps — select one block without gaps (for example in the Consecutive selection mode).";
            }
            (long dau, long cuoi) = vung[0];
            KetQuaTroLyChon? ketQua = ApDungHoTroChon(dau, cuoi);
            return ketQua == null
                ? "Support map selection: no map structure found in the selection (select more values, or fewer values of other data)."
                : BaoHoTroChon(ketQua);
        }

        /// <summary>Chay bo tro ly tren vung chon, ap so cot/dau hang va chon lai theo ket qua.</summary>
        private KetQuaTroLyChon? ApDungHoTroChon(long tu, long cuoi)
        {
            // Element size is at least 1 byte. `Doan` gets the data, the range, the value format,
            // the known maps, `UndoSoft` and the current row layout, and returns null when it
            // finds no structure.
            int le = Math.Max(1, _hex.Elem);
            KetQuaTroLyChon? kq = TroLyChonMap.Doan(_hex.Data, tu, cuoi, le, _hex.Be, _hex.Signed,
                _pr.Maps, UndoSoft, _hex.PerRow, _hex.RowBias);
            if (kq == null)
            {
                return null;
            }
            // `Cot` is counted in elements while `PerRow` is in bytes: 16 columns of 2-byte values
            // give 32.
            _hex.PerRow = kq.Cot * le;
            _hex.Goc = kq.DauHang;
            // The selection is replaced by a contiguous one only when both new ends are given.
            if (kq.ChonTu.HasValue && kq.ChonDen.HasValue)
            {
                _hex.ChonTheoKieu(kq.ChonTu.Value, kq.ChonDen.Value, KieuChon.LienMach);
            }
            _hex.Invalidate();
            return kq;
        }

        private string BaoHoTroChon(KetQuaTroLyChon kq)
        {
            // Names the matched map when there is one, else "(from the data)", and mentions the
            // widened selection when new ends were returned.
            return string.Format("Support map selection: {0} columns, rows start at {1}{2}{3}",
                kq.Cot, Disp(kq.DauHang), kq.Map != null ? string.Format(" (map \"{0}\")", kq.Map.Name) : " (from the data)", kq.ChonTu.HasValue ? "; the selection now covers whole rows." : ".");
        }

        private void HoTroChonKhiBamChuot(HexView? hv, MouseEventArgs e)
        {
            // The selection at left-button press is kept only while automatic correction is on;
            // otherwise null.
            _chonLucBam = _hoTroChonBatHan && e.Button == MouseButtons.Left && hv != null
                ? hv.DoanChon
                : null;
        }

        private void HoTroChonKhiNhaChuot(HexView? hv, MouseEventArgs e)
        {
            List<(long dau, long cuoi)>? truoc = _chonLucBam;
            // Cleared first so a stale press is never compared with a later release.
            _chonLucBam = null;
            if (!_hoTroChonBatHan || e.Button != MouseButtons.Left || hv == null || !IsHandleCreated)
            {
                return;
            }
            // Equal ranges before and after mean a click without a drag.
            if (truoc != null && truoc.SequenceEqual(hv.DoanChon))
            {
                return; // bam ma khong keo: vung chon khong doi
            }
            // Deferred with `BeginInvoke` so the view finishes its own mouse handling first; it
            // then runs only if that view is still the active `_hex`.
            base.BeginInvoke(new Action(() =>
            {
                if (ReferenceEquals(hv, _hex))
                {
                    HoTroChonSauKeo();
                }
            }));
        }

        /// <summary>
        /// Chay tro ly chon map sau khi nguoi dung keo chuot tren _hex; im lang khi vung chon rong,
        /// khong lien mach hoac khong tim thay cau truc map.
        /// </summary>
        internal string? HoTroChonSauKeo()
        {
            if (!_hoTroChonBatHan || _pr == null || _hex == null)
            {
                return null;
            }
            List<(long dau, long cuoi)> vung = _hex.DoanChon;
            // Requires exactly one block with its end beyond its start; a single-position
            // selection is ignored.
            if (vung.Count != 1 || vung[0].cuoi <= vung[0].dau)
            {
                return null;
            }
            KetQuaTroLyChon? kq = ApDungHoTroChon(vung[0].dau, vung[0].cuoi);
            if (kq == null)
            {
                return null;
            }
            string ketQua = BaoHoTroChon(kq);
            Bao(ketQua);
            return ketQua;
        }

        /// <summary>In duoc dang chu: tab Hex o che do hexdump va khong co khung doi dang lam.</summary>
        private bool InDuocChu => _page == 0 && _hexMode == 0 && KhungDoiDangLam == null && _hex != null;

        /// <summary>Ngu canh cho cac cho giu cho trong dong tieu de in.</summary>
        internal GiuChoIn.NguCanh NguCanhIn()
        {
            // Empty path when no image file is known; the creation date stays null if the file is
            // missing or cannot be read.
            string di = _img?.Path ?? "";
            DateTime? ngay = null;
            try { if (File.Exists(di)) ngay = File.GetCreationTime(di); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            return GiuChoIn.NguCanh.TuDuAn(_pr, di, _pr?.Image, _pr?.VersionMo ?? -1, ngay);
        }

        /// <summary>Lenh in va xem truoc: hop tuy chon in, roi in hoac mo xem truoc.</summary>
        internal void MoIn(bool xemTruoc)
        {
            string cap = xemTruoc ? "Print preview" : "Print";
            if (_pr == null || _pr.Image == null || _pr.Image.Length == 0)
            {
                Bao(string.Format("{0} — no project is open.", cap));
                return;
            }
            bool duocChu = InDuocChu;
            HexDo2d? hai2d = Hai2dLamViec;
            // A copy is edited so cancelling leaves `_tuyChonIn` unchanged; an unset row-header
            // option takes the working 2D view's current setting.
            TuyChonIn tc = _tuyChonIn.SaoChep();
            tc.DauHang ??= hai2d?.DuongPhu;
            TuyChonIn ketQua;
            // The range choices offered depend on text printing, an existing hexdump selection,
            // `Moc` (differences) and a 2D view.
            using (var hop = new HopInAn(tc, duocChu, duocChu && _hex.VungChon != null, Moc != null, hai2d != null))
            {
                DialogResult dr = HopInAnThay != null ? HopInAnThay(hop) : hop.ShowDialog(this);
                if (dr != DialogResult.OK || hop.KetQua == null)
                {
                    return;
                }
                // Options are kept for the next print as soon as the dialog returns OK, even if
                // printing then fails.
                _tuyChonIn = ketQua = hop.KetQua;
            }
            BanIn? ban = null;
            try
            {
                ban = TaoBanIn(ketQua, duocChu, out string? loi);
                if (ban == null)
                {
                    Bao($"{cap} — {loi}");
                    return;
                }
                // The document uses the chosen `_mayIn` settings and is disposed when the block
                // ends.
                PrintDocument doc = ban.TaoTaiLieu(_mayIn, ketQua.Le);
                using (doc)
                {
                    if (xemTruoc)
                    {
                        if (XemTruocInThay != null)
                        {
                            XemTruocInThay(ban, doc);
                        }
                        else
                        {
                            // Preview is at least 800×600, else two thirds of the form width and
                            // four fifths of its height: a 1500×1000 form gives 1000×800.
                            using (PrintPreviewDialog pp = new PrintPreviewDialog
                            {
                                Document = doc,
                                Width = Math.Max(800, Width * 2 / 3),
                                Height = Math.Max(600, Height * 4 / 5),
                            })
                            {
                                pp.ShowDialog(this);
                            }
                        }
                    }
                    else if (InThay != null)
                    {
                        InThay(ban, doc);
                    }
                    else
                    {
                        doc.Print();
                    }
                }
            }
            catch (InvalidPrinterException ex)
            {
                Bao(cap + " — " + $"no printer is available ({ex.Message}).");
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException
                || ex is OutOfMemoryException || ex is ArgumentException || ex is System.ComponentModel.Win32Exception || ex is ExternalException)
            {
                Bao($"{cap} — {ex.Message}");
            }
            finally
            {
                // Runs on every path, including the early return when `TaoBanIn` fails.
                ban?.Dispose();
            }
        }

        /// <summary>Dung ban in theo tuy chon: danh sach khac biet, hinh 2D/3D, anh cua so hoac cac hang hexdump.</summary>
        internal BanIn? TaoBanIn(TuyChonIn tc, bool chu, out string? loi)
        {
            loi = null;
            // Font size scales 8 pt by the zoom percent: zoom 150 gives 12 pt.
            var ban = new BanIn
            {
                Mau = tc.Mau,
                CoChu = 8f * tc.Zoom / 100f,
                HoChu = _hex?.Font?.FontFamily?.Name ?? "Consolas",
                TenTaiLieu = Path.GetFileName(_img?.Path ?? "MIROVIA Tune"),
                DuongDanTrang = _img?.Path ?? "",
            };
            GiuChoIn.NguCanh ngu = NguCanhIn();
            // Up to three user header lines, each included only when its flag is set, with
            // placeholders replaced from the print context.
            for (int i = 0; i < 3; i++)
            {
                if (tc.Dong[i])
                {
                    ban.TieuDe.Add(GiuChoIn.Thay(tc.ChuDong[i], ngu));
                }
            }
            if (tc.DongDauDuAn)
            {
                ban.TieuDe.AddRange(DongThongTinDuAn(ngu));
            }
            if (tc.Logo)
            {
                // A logo that cannot be loaded cancels the whole print with a reason; `ban` is
                // disposed before returning.
                try { ban.Logo = Image.FromFile(tc.DuongLogo); ban.LogoMm = new SizeF((float)tc.LogoRong, (float)tc.LogoCao); }
                catch (Exception ex) when (ex is IOException || ex is OutOfMemoryException || ex is ArgumentException
                    || ex is UnauthorizedAccessException || ex is ExternalException)
                {
                    ban.Dispose();
                    loi = $"the logo could not be read ({tc.DuongLogo}).";
                    return null;
                }
            }
            // The differences list ignores the chosen range and needs `Moc`.
            if (tc.KhacBiet)
            {
                if (Moc == null)
                {
                    ban.Dispose();
                    loi = "Select an Original version or connect two windows to print differences.";
                    return null;
                }
                NapBanInKhacBiet(ban);
                return ban;
            }
            if (!chu)
            {
                // Without text printing, a printable 3D view comes first, then the working 2D
                // view, then a bitmap of the visible control.
                HexDo3d? mat = Mat3dLamViec;
                if (mat != null && mat.InDuocNet)
                {
                    ban.VeHinh = mat.VeBanIn;
                    return ban;
                }
                HexDo2d? hai = Hai2dLamViec;
                if (hai != null)
                {
                    bool dauHang = tc.DauHang ?? hai.DuongPhu;
                    ban.VeHinh = (g, r) => hai.VeBanIn(g, r, dauHang);
                    return ban;
                }
                Control dinh = CuaSoInAnh();
                // At least 1×1 so a zero-sized control still yields a valid bitmap; `ban` owns it,
                // so a capture failure disposes `ban` and rethrows.
                var anh = new Bitmap(Math.Max(1, dinh.Width), Math.Max(1, dinh.Height));
                ban.Anh = anh;
                try
                {
                    dinh.DrawToBitmap(anh, new Rectangle(0, 0, anh.Width, anh.Height));
                }
                catch
                {
                    ban.Dispose();
                    throw;
                }
                return ban;
            }
            // Hexdump text printing takes its row drawing from `_hex`; by default every row from 0
            // to `tong` - 1 is printed.
            ban.Hang = _hex.HangIn;
            ban.NhatHang = _hex.NhatHangIn;
            ban.OMoiVach = _hex.OMoiVachIn;
            ban.KhungMap = _hex.KhungMapIn();
            long tong = _hex.SoHangIn;
            long hang1 = tong - 1;
            long hang0 = 0;
            switch (tc.Vung)
            {
                // Page range is passed on; the row range stays full.
                case VungIn.Trang:
                    ban.TrangTu = tc.TrangTu;
                    ban.TrangDen = tc.TrangDen;
                    break;
                case VungIn.ManHinh:
                    (long dau, int sl) = _hex.HangDangThay;
                    hang0 = dau;
                    // Visible rows, clamped to the last row.
                    hang1 = Math.Min(tong - 1, dau + sl - 1);
                    break;
                case VungIn.VungChon:
                    (long vDau, long vCuoi)? vung = _hex.VungChon;
                    if (vung == null)
                    {
                        ban.Dispose();
                        loi = "there is no selection.";
                        return null;
                    }
                    // Rows containing the first and last selected offsets.
                    hang0 = _hex.HangCuaOffset(vung.Value.vDau);
                    hang1 = _hex.HangCuaOffset(vung.Value.vCuoi);
                    break;
                case VungIn.DiaChi:
                    // Addresses are hex text in display form; subtracting `DisplayBase` gives
                    // image offsets. Example: base 0x80000 and address 80100 give offset 0x100.
                    long diaDau = long.Parse(tc.DiaChiTu, NumberStyles.HexNumber, CultureInfo.InvariantCulture) - _hex.DisplayBase;
                    long diaCuoi = long.Parse(tc.DiaChiDen, NumberStyles.HexNumber, CultureInfo.InvariantCulture) - _hex.DisplayBase;
                    // Refused only when the range lies wholly outside the image; partial overlaps
                    // are clamped to 0 and the last byte.
                    if (diaCuoi < 0 || diaDau >= _pr!.Image!.Length)
                    {
                        ban.Dispose();
                        loi = "the address range is outside the project.";
                        return null;
                    }
                    hang0 = _hex.HangCuaOffset(Math.Max(0, diaDau));
                    hang1 = _hex.HangCuaOffset(Math.Min(_pr.Image.Length - 1, diaCuoi));
                    break;
            }
            // Final clamp keeps every range choice inside the valid rows.
            ban.HangDau = Math.Max(0, hang0);
            ban.HangCuoi = Math.Min(tong - 1, hang1);
            return ban;
        }

        /// <summary>Nap bang khac biet vao ban in: tieu de, hang tieu de cot va cac hang canh theo do rong cot.</summary>
        private void NapBanInKhacBiet(BanIn ban)
        {
            (List<DongKhacBiet> ds, string? pham, OlsMap? map, int coO, int? leSoThuc) = DocKhacBiet(KhacBietDangMo ? _khacBiet : null);
            var nen = _hex.DisplayBase;
            var coSo = CoSoKhacBiet;
            // Each differences entry becomes an array of cell strings, one per column of
            // `CuaSoKhacBiet.Cot`.
            var hang = ds.Select(d => HangBang(d, coSo, nen)).ToArray();
            string[] cot = CuaSoKhacBiet.Cot;
            // Column width is the longest of the header and every cell: header "Address" (7) and
            // value "0x1234" (6) give 7.
            int[] rong = cot.Select(c => c.Length).ToArray();
            foreach (string[] h in hang)
            {
                for (int k = 0; k < rong.Length; k++)
                {
                    rong[k] = Math.Max(rong[k], h[k].Length);
                }
            }
            // Pads each cell on the right so columns line up in the printed table.
            string[] CanhCot(string[] o) => o.Select((s, k) => s.PadRight(rong[k])).ToArray();
            ban.TieuDe.Add("Differences list");
            if (pham != null)
            {
                ban.TieuDe.Add(pham);
            }
            // The header row is built with 0 for the `coO` argument; data rows use `coO` from the
            // differences list.
            ban.TieuDeBang = BanIn.ChuHang(BangKhacBiet(CanhCot(cot), 0));
            ban.HangCuoi = hang.Length - 1;
            // Rows are built on demand by index, from 0 to `HangCuoi`.
            ban.Hang = i => BangKhacBiet(CanhCot(hang[i]), coO);
        }

        /// <summary>Các dòng thông tin dự án cho phần đầu trang in.</summary>
        private static IEnumerable<string> DongThongTinDuAn(GiuChoIn.NguCanh c)
        {
            // The file line is always produced; the version is added only when it has a name.
            yield return "File: " + Path.GetFileName(c.DuongDan) + (c.TenVersion.Length > 0 ? "   Version: " + c.TenVersion : "");

            OlsThuocTinh? t = c.ThuocTinh;
            if (t == null) yield break;

            // Blank parts are skipped, so missing fields leave no double spaces and an empty
            // result produces no line.
            string vehicle = string.Join(" ", new[] { t.VehicleProducer, t.VehicleSeries, t.VehicleModel }.Where(s => !string.IsNullOrWhiteSpace(s)));
            string ecu = string.Join(" ", new[] { t.EcuProducer, t.EcuBuild }.Where(s => !string.IsNullOrWhiteSpace(s)));
            if (vehicle.Length > 0) yield return "Vehicle: " + vehicle;
            if (ecu.Length > 0 || t.EcuSoftwareVersion.Length > 0)
                yield return "ECU: " + ecu + (t.EcuSoftwareVersion.Length > 0 ? "   Software: " + t.EcuSoftwareVersion : "");
        }

        /// <summary>Control dang hien cua cua so hien tai, de chup bang DrawToBitmap.</summary>
        private Control CuaSoInAnh()
        {
            if (_page == 0)
            {
                // On page 0, mode 1 is the 2D view, 2 and above the 3D view, anything else the
                // hexdump; every other page captures `_host`.
                return _hexMode == 1 ? _hex2d : (_hexMode >= 2 ? _hex3d : (Control)_hex);
            }
            return _host;
        }

        /// <summary>Chon may in — _mayIn chi giu cho cac lan in sau, khong ghi xuong cau hinh.</summary>
        internal void ChonMayIn()
        {
            // The replacement delegate gets the current settings and its result becomes `_mayIn`,
            // even if null.
            if (ChonMayInThay != null)
            {
                _mayIn = ChonMayInThay(_mayIn);
                return;
            }
            try
            {
                // Starts from the last chosen printer, or new default settings; only OK replaces
                // `_mayIn`.
                using var dlg = new PrintDialog
                {
                    PrinterSettings = _mayIn ?? new System.Drawing.Printing.PrinterSettings(),
                    AllowSomePages = false,
                    UseEXDialog = true,
                };
                if (dlg.ShowDialog(this) == DialogResult.OK)
                {
                    _mayIn = dlg.PrinterSettings;
                }
            }
            catch (System.Drawing.Printing.InvalidPrinterException ex)
            {
                Bao($"Configure printer — no printer is available ({ex.Message}).");
            }
        }

        /// <summary>Luu vung chon cua hexdump ra file .blk.</summary>
        internal void LuuVungChon()
        {
            if (_pr == null || _hex == null)
            {
                Bao("Save selection — no file is open.");
                return;
            }
            if (_page != 0)
            {
                Bao("Save selection — works on the hexdump selection.");
                return;
            }
            // The export check is taken before the blk data and the file name are produced, and
            // tested after the file dialog, so bytes taken from a source that changed meanwhile
            // are never written.
            Func<bool> chot = ChotNguonXuat();
            byte[]? noi = _hex.TaoBlk(out string loi);
            if (noi == null)
            {
                Bao($"Save selection — {loi}");
                return;
            }
            string? duongDan = ChonTepBlkThay != null ? ChonTepBlkThay() : HoiTepBlk();
            if (string.IsNullOrEmpty(duongDan))
            {
                return;
            }
            if (!chot())
            {
                Bao("Save selection — The source project or version changed. Start the export again. Nothing written.");
                return;
            }
            // Overwriting a file that is open as a source is refused.
            if (LaNguonDangMo(duongDan, false))
            {
                Bao("Save selection — that file is open in MIROVIA Tune; choose another name.");
                return;
            }
            try
            {
                GhiFileAnToan.Ghi(duongDan, noi);
                Bao($"Selection saved: {Path.GetFileName(duongDan)} ({noi.Length} bytes).");
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                Bao($"Save selection — could not write {Path.GetFileName(duongDan)}: {ex.Message}");
            }
        }

        /// <summary>Hoi ten file .blk moi.</summary>
        private string? HoiTepBlk()
        {
            using var dlg = new SaveFileDialog
            {
                Filter = "OLS Block File (*.blk)|*.blk|All Files (*.*)|*.*",
                DefaultExt = "blk",
                AddExtension = true,
                OverwritePrompt = true,
            };
            return dlg.ShowDialog(this) == DialogResult.OK ? dlg.FileName : null;
        }

        private void MeoSauTabHex(int cu)
        {
            // Tips appear only when the mode actually changed: mode 1 offers tip 3, mode 2 tip 1.
            if (_hexMode == cu)
            {
                return;
            }
            if (_hexMode == 1)
            {
                MeoKhiVao(3);
            }
            else if (_hexMode == 2)
            {
                MeoKhiVao(1);
            }
        }

        private void MeoSauTabMap(int cu)
        {
            // Same rule for the map tab: mode 3 offers tip 3, mode 2 tip 1.
            if (_mapMode == cu)
            {
                return;
            }
            if (_mapMode == 3)
            {
                MeoKhiVao(3);
            }
            else if (_mapMode == 2)
            {
                MeoKhiVao(1);
            }
        }

        /// <summary>Hien meo so <paramref name="so"/> mot lan, tru khi nguoi dung da tat no hoac tat het meo.</summary>
        private void MeoKhiVao(int so)
        {
            var cauHinh = BeltaNix.App.CauHinh.HienTai;
            // Skipped when all tips are off or this number is in the switched-off list.
            if (cauHinh.MeoTatHet || cauHinh.MeoDaTat.Contains(so))
            {
                return;
            }
            // With the replacement delegate, a true result switches the tip off exactly as the
            // dialog's checkbox would.
            if (HopMeoThay != null)
            {
                if (HopMeoThay(so))
                {
                    TatMeo(so);
                }
                return;
            }
            if (!Visible || !IsHandleCreated)
            {
                return;
            }
            // Deferred so the tip box opens after the current event finishes; a hidden form or one
            // without a handle gets no tip.
            base.BeginInvoke(new Action(() =>
            {
                if (MoHopMeo(so))
                {
                    TatMeo(so);
                }
            }));
        }

        /// <summary>Mo meo tu menu Help, khong xet cau hinh tat meo.</summary>
        private void MoMeoTuMenu(int so)
        {
            // Opens even when the tip is switched off; ticking the box switches it off again.
            if (HopMeoThay != null ? HopMeoThay(so) : MoHopMeo(so))
            {
                TatMeo(so);
            }
        }

        /// <summary>Hop meo — tra true neu nguoi dung chon khong hien lai.</summary>
        private bool MoHopMeo(int so)
        {
            using var frm = new HopMeoNho(so);
            frm.ShowDialog(this);
            return frm.KhongHienLai.Checked;
        }

        private static void TatMeo(int so)
        {
            // Edits a copy and saves it, with a new list holding the tip number, instead of
            // changing the current configuration in place.
            var cauHinh = BeltaNix.App.CauHinh.HienTai.BanSao();
            cauHinh.MeoDaTat = new List<int>(cauHinh.MeoDaTat) { so };
            BeltaNix.App.CauHinh.Luu(cauHinh);
        }

        private void TatHetMeo()
        {
            var cauHinh = BeltaNix.App.CauHinh.HienTai.BanSao();
            cauHinh.MeoTatHet = true;
            BeltaNix.App.CauHinh.Luu(cauHinh);
        }
    }
}
