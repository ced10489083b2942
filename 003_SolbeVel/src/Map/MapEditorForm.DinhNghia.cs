using System.Buffers.Binary;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Runtime.InteropServices;
using BeltaNix.App;

namespace SolbeVel.Map
{
    internal sealed partial class MapEditorForm : Form
    {
        // -------------------------------------------------------------------------------------
        // Command line: a value command on the selected cells, or a name to open.
        // -------------------------------------------------------------------------------------

        /// <summary>Applies a command-line calculation to the selected hex cells (hex page) or to the
        /// selected cells of the current map. Returns the status text, or null when nothing was done.</summary>
        private string TinhDongLenh(LenhDong l)
        {
            var nhan = "Command line " + l.Goc;
            if (_page == 0)
            {
                var soThuc = _hex.SoThuc;
                if (!SanSangSuaHex(nhan, out var vung, soThuc, false)) return null;
                if (soThuc)
                    GhiVungHexSoThuc(vung, x => DongLenh.Ap(l, x), null);
                else
                    GhiVungHex(vung, (byte[])null, x => DongLenh.Tho(DongLenh.Ap(l, x)), false);
                return l.Goc + " on " + vung.Count + (vung.Count == 1 ? " cell." : " cells.");
            }
            if (!SanSangSuaMap(nhan, out var oChon)) return null;
            var map = _cur;
            // Snapshot is called before the cells change and Commit after, which makes the command
            // one undo step.
            Snapshot();
            var truoc = new List<double>(oChon.Count);
            foreach (var (r, c) in oChon) truoc.Add(_vals[r, c]);
            // The before-values are read in a separate pass first, because each write replaces the
            // cell value in place.
            foreach (var (r, c) in oChon) _vals[r, c] = HienDongLenh(map, DongLenh.Ap(l, _vals[r, c]));
            Commit();
            var sau = new List<double>(oChon.Count);
            foreach (var (r, c) in oChon) sau.Add(_vals[r, c]);
            return ThongKeMap(truoc, sau)
                ?? l.Goc + " on " + oChon.Count + (oChon.Count == 1 ? " cell of " : " cells of ") + map.Name + ".";
        }

        /// <summary>The smallest and largest change in percent between the values before and after,
        /// or null when no cell gives a percentage.</summary>
        internal static string ThongKeMap(IReadOnlyList<double> truoc, IReadOnlyList<double> sau)
        {
            double? nhoNhat = null;
            double? lonNhat = null;
            for (int i = 0; i < truoc.Count && i < sau.Count; i++)
            {
                var phanTram = HexView.PhanTramO(sau[i], truoc[i]);
                if (double.IsNaN(phanTram)) continue;
                // Ranking is by absolute size, but the value keeps its sign. For example, changes
                // of -12 and +3 give a minimum of 3.0% and a maximum of -12.0%.
                if (nhoNhat == null || Math.Abs(phanTram) < Math.Abs(nhoNhat.Value)) nhoNhat = phanTram;
                if (lonNhat == null || Math.Abs(phanTram) > Math.Abs(lonNhat.Value)) lonNhat = phanTram;
            }
            // When nhoNhat is still null, no cell gave a percentage, so lonNhat is null as well.
            if (nhoNhat == null) return null;
            return "Map statistic: Minimal change: " + nhoNhat.Value.ToString("F1", CultureInfo.InvariantCulture)
                + "%, Maximum change: " + lonNhat.Value.ToString("F1", CultureInfo.InvariantCulture) + "%";
        }

        // The value a command result ends up as in the map: rounded through the raw value the map can hold.
        private static double HienDongLenh(OlsMap m, double y)
        {
            // Float, bit and factor-0 maps, as well as NaN or infinite results, have no raw
            // round-trip, so they are only clamped.
            if (m.Float || m.Bit || m.Factor == 0 || double.IsNaN(y) || double.IsInfinity(y))
                return CatVeBoi(m, y, false);
            // The result is turned into a raw value, rounded and clamped, then converted back.
            // This way the status and statistics show what is actually stored.
            return ThanhHien(m, KepTho(m, DongLenh.Tho(m.ThoTuGiaTri(y))));
        }

        /// <summary>A command-line word that is no calculation: opens the map with that Id or name,
        /// jumps to the comment with that text, or opens the project file of that name.</summary>
        private string ChuDongLenh(string chu)
        {
            // The Id is matched before the name, case-insensitively, and maps with an empty Id are
            // skipped. A map wins over a comment with the same text.
            var map = _pr.Maps.FirstOrDefault(x => !string.IsNullOrEmpty(x.IdName)
                                                   && string.Equals(x.IdName, chu, StringComparison.OrdinalIgnoreCase))
                      ?? _pr.Maps.FirstOrDefault(x => string.Equals(x.Name, chu, StringComparison.OrdinalIgnoreCase));
            if (map != null)
            {
                SelectMap(map, true);
                return "opened map \"" + map.Name + "\".";
            }
            // Markers are skipped, and the comment text is trimmed before it is compared.
            var ghiChu = _pr.GhiChu?.FirstOrDefault(x => !x.LaMarker
                                                         && string.Equals((x.Chu ?? "").Trim(), chu, StringComparison.OrdinalIgnoreCase));
            if (ghiChu != null)
            {
                if (_page != 0) ShowPage(0);
                _hex.GotoOffset(ghiChu.Dau, 0);
                return "comment \"" + ghiChu.Chu.Trim() + "\" at " + Disp(ghiChu.Dau) + ".";
            }
            var tep = TimTepDongLenh(chu);
            if (tep != null)
            {
                OpenPath(tep);
                return "opening " + Path.GetFileName(tep) + ".";
            }
            return "\"" + chu + "\" is not understood (no map Id / name, comment or file of that name) — nothing changed."
                + (chu.StartsWith("-") ? " There is no subtraction: multiply instead (*0.9 lowers by 10 %)." : "");
        }

        // A full path that exists, or a file of that name (with or without .ols) in the project store.
        private static string TimTepDongLenh(string chu)
        {
            try
            {
                if (Path.IsPathRooted(chu)) return File.Exists(chu) ? chu : null;
                // A name with invalid characters is rejected before Path.Combine is called. Only
                // files that KhoProject accepts as store files are opened.
                if (chu.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) return null;
                foreach (var ten in new[] { chu, chu + ".ols" })
                {
                    var duong = Path.Combine(KhoProject.Goc, ten);
                    if (File.Exists(duong) && KhoProject.LaFileKho(duong)) return duong;
                }
            }
            catch (Exception e) when (e is ArgumentException or IOException or UnauthorizedAccessException)
            {
            }
            return null;
        }

        /// <summary>The open project-comment box, or null.</summary>
        internal HopGhiChuDuAn HopGhiChuDuAn =>
            _hopGhiChu == null || _hopGhiChu.IsDisposed ? null : _hopGhiChu;

        // -------------------------------------------------------------------------------------
        // The project comment. It lives in the project, so one box shows it for the whole
        // project — every map window shares it.
        // -------------------------------------------------------------------------------------

        /// <summary>The project's stored comment, with its line breaks normalised to CR LF.</summary>
        internal string ChuThichDuAn()
            => (_pr?.ThuocTinh?.ProjectComment ?? "").Replace("\r\n", "\n").Replace("\n", "\r\n");

        /// <summary>Brings up the (shared) project-comment window — or, if it's already open,
        /// refreshes it and brings it to the front. Nothing to be done with it when no project is open.</summary>
        internal void MoGhiChuDuAn()
        {
            if (_pr == null)
            {
                Bao("Project comment — no project is open.");
                return;
            }
            if (HopGhiChuDuAn is { } dang)
            {
                dang.MoTa.Text = ChuThichDuAn();
                dang.Activate();
                return;
            }
            var hop = new HopGhiChuDuAn();
            hop.MoTa.Text = ChuThichDuAn();
            // Select(0, 0) runs before the box is shown.
            hop.MoTa.Select(0, 0);                       // the text box would come up with the whole of it selected
            // The reference is cleared only if it still points to this box, so closing an old box
            // cannot drop a newer one.
            hop.FormClosed += (_, _) => { if (ReferenceEquals(_hopGhiChu, hop)) _hopGhiChu = null; } ;
            _hopGhiChu = hop;
            if (HienHopGhiChuThay != null)
            {
                HienHopGhiChuThay(hop);                  // the host shows it and owns it
            }
            else
            {
                hop.Show(this);
            }
        }

        // -------------------------------------------------------------------------------------
        // Definition edits: changes to map definitions, the project's map list, its folders and
        // its annotations go onto the undo stack as steps of their own.
        // -------------------------------------------------------------------------------------

        /// <summary>Pushes a definition step onto the undo stack. Unless the caller has already done
        /// so, it first checks that editing is allowed and asks for the edit licence.</summary>
        private void DayBuocDinhNghia(BuocDinhNghia dn, bool quyenDaKiem = false )
        {
            if (dn == null || _pr == null) return;
            // The project is captured before the licence prompt. If the source map or its history
            // changed while the prompt was open, chotMapCu fails and no step is pushed.
            if (!quyenDaKiem)
            {
                if (LyDoGhi(ViecGhi.SuaTho) != null) return;
                var duAn = _duAn;
                Func<bool> chotMapCu = ChotMapNguon();
                if (!GiayPhepApp.Hoi("Edit data").Mo) return;
                if (!chotMapCu())
                {
                    Bao("The source project or its edit history changed while confirming the map edit. Its undo step was not added.");
                    return;
                }
                // The captured project is reactivated, since the prompt may have let another
                // project become active.
                KichHoatDuAn(duAn, true);
            }
            DayBuoc((0, null, null, dn));
            CapNhatTieuDe();
        }

        /// <summary>Snapshot before a definition edit: the map records of the project file (when asked)
        /// and a copy of each given map's definition.</summary>
        private MocDinhNghia ChupMocDinhNghia(IEnumerable<OlsMap> mapPhien, bool khoi = true)
        {
            var moc = new MocDinhNghia();
            if (_hs?.Du != null)
            {
                if (khoi) moc.Khoi = OlsGhi.KhoiHienTai(_hs);
                moc.TrongFile = _hs.MapTrongFile.ToList();
            }
            // Each map's definition is copied now, so the step can later compare and restore it.
            if (mapPhien != null)
                // Distinct: the same map may be passed more than once.
                foreach (var m in mapPhien.Distinct())
                    moc.Phien.Add((m, m.SaoNong()));
            return moc;
        }

        /// <summary>Turns a snapshot into a definition step: the difference of the map records when
        /// the file is to be reread, and each map's definition before and after. With
        /// <c>loiDocLai</c> the project is reread while the undo history is kept.</summary>
        private BuocDinhNghia DongMocDinhNghia(MocDinhNghia moc, string nhan, bool loiDocLai)
        {
            var dn = new BuocDinhNghia { Nhan = nhan ?? "" };
            if (loiDocLai && moc?.Khoi != null && _hs?.Du != null)
                dn.Khoi = OlsGhi.SoKhoi(moc.Khoi, OlsGhi.KhoiHienTai(_hs));
            if (moc != null)
                foreach (var cap in moc.Phien)
                    dn.Phien.Add((cap.Map, cap.Truoc, cap.Map.SaoNong()));
            if (loiDocLai) HienLaiGiuHoanTac(moc?.TrongFile);
            return dn;
        }

        /// <summary>Undoes the definition step at the top of the undo stack.</summary>
        private void HoanTacDinhNghia()
        {
            var dn = _undo.Peek().Item4;
            // The step stays on the undo stack when it is refused, so the user can undo the newer
            // edit and try again.
            if (!ApBuocDinhNghia(dn, true)) return;
            // The byte count removed is the one CoBuoc reports for the popped entry, and redo adds
            // dn.SoByte back.
            _undoBytes -= CoBuoc(_undo.Pop());
            _redo.Push((0, null, null, dn));
            _btnUndo.Enabled = _undo.Count > 0;
            CapNhatTieuDe();
            UpdateStatus();
            _wb.Log("Undo: " + dn.Nhan + " — map definitions as before that command.");
        }

        // The mirror of HoanTacDinhNghia.
        private void LamLaiDinhNghia()
        {
            var dn = _redo.Peek().Item4;
            if (!ApBuocDinhNghia(dn, false)) return;
            _redo.Pop();
            _undo.Push((0, null, null, dn));
            _undoBytes += dn.SoByte;
            _btnUndo.Enabled = true;
            CapNhatTieuDe();
            UpdateStatus();
            _wb.Log("Redo: " + dn.Nhan + " — map definitions as after that command.");
        }

        // Applies a definition step backwards (undo) or forwards (redo). False when something changed
        // since the step and nothing was applied.
        private bool ApBuocDinhNghia(BuocDinhNghia dn, bool lui)
        {
            var ten = lui ? "Undo" : "Redo";
            // Project annotations: only applied when they are still as the step left them.
            if (dn.GhiChuTruoc != null
                && (_img?.DuAnRieng == null || !GhiChuGiong(_pr.GhiChu, lui ? dn.GhiChuSau : dn.GhiChuTruoc)))
            {
                Bao(ten + " — project annotations changed in another command or window. Nothing changed; undo the newer edit first.");
                return false;
            }

            var hayMolBlock = dn.Khoi != null && !dn.Khoi.Rong;
            List<(OlsMap map, System.Reflection.FieldInfo f, object giatri)> kiemDuoc = null;
            // Without a block change, only the fields the step changed are set back, and only when
            // each of them is still as the step left it.
            if (!hayMolBlock && _img?.DuAnRieng != null)
            {
                var daDang = new HashSet<OlsMap>(_pr.Maps);
                kiemDuoc = new List<(OlsMap map, System.Reflection.FieldInfo f, object giatri)>();
                foreach (var (m, truoc, saudayly) in dn.Phien)
                {
                    // tho: the state the map must be in now; an: the state it is brought to.
                    var tho   = lui ? saudayly : truoc;
                    // SaoChoViecNen is applied to the target state before its field values are
                    // copied into the live map.
                    var an = (lui ? truoc : saudayly).SaoChoViecNen();
                    foreach (var f in TRUONG_MAP)
                    {
                        // Fields the step did not change are skipped, so edits made since then to
                        // other fields of the same map survive the undo.
                        if (GiaTriDinhNghiaGiong(f.GetValue(truoc), f.GetValue(saudayly))) continue;   // not changed by the step
                        // A map that is no longer in the project list counts as changed, and the
                        // step is refused.
                        if (!daDang.Contains(m) || !GiaTriDinhNghiaGiong(f.GetValue(m), f.GetValue(tho)))
                        {
                            Bao(ten + " — map field " + f.Name + " changed in another command or window. Nothing changed; undo the newer edit first.");
                            return false;
                        }
                        kiemDuoc.Add((m, f, f.GetValue(an)));
                    }
                }
            }

            if (hayMolBlock)
            {
                if (_hs == null)
                {
                    Bao(ten + " — the map records of this step belong to a project file that is no longer open.");
                    return false;
                }
                // The map records are captured before the block patch is applied, so the reread
                // can pair old map objects with new ones by their place in the file.
                var cuTrongFile = _hs.MapTrongFile.ToList();
                try { OlsGhi.ApDoanKhoi(_hs, dn.Khoi, lui); }
                catch (Exception e) when (e is InvalidOperationException or ArgumentException or InvalidDataException)
                {
                    Bao(ten + " — " + e.Message);
                    return false;
                }
                foreach (var (m, truoc, saudayly) in dn.Phien)
                    ChepDinhNghia(lui ? truoc : saudayly, m);
                HienLaiGiuHoanTac(cuTrongFile);
            }
            else if (dn.Phien.Count > 0)
            {
                // Close each changed map's pane and open the panes again, so they show the new definition.
                var theoDoi = kiemDuoc?.ToLookup(cap => cap.map);
                // The open panes are captured before any of them are closed, so each one reopens
                // where it was.
                var mo = ChupKhungMo();
                foreach (var (m, truoc, saudayly) in dn.Phien)
                {
                    if (kiemDuoc != null)
                        foreach (var (_, f, giatri) in theoDoi[m])
                            f.SetValue(m, giatri);
                    else
                        ChepDinhNghia(lui ? truoc : saudayly, m);
                    DongKhungCua(m);
                }
                MoLaiKhung(mo, m => m);
            }

            if (lui)
            {
                // Undo of a removal: the maps go back to their places in the list.
                foreach (var (m, vi) in dn.BoKhoiDanhSach.OrderBy(x => x.Item2))
                    if (!_pr.Maps.Contains(m)) _pr.Maps.Insert(Math.Min(vi, _pr.Maps.Count), m);
            }
            else
            {
                // Redo of a removal.
                foreach (var (m, _) in dn.BoKhoiDanhSach) { _pr.Maps.Remove(m); DongKhungCua(m); }
            }
            if (lui)
            {
                foreach (var (m, _) in dn.ThemVaoDanhSach) { _pr.Maps.Remove(m); DongKhungCua(m); }
            }
            else
            {
                foreach (var (m, vi) in dn.ThemVaoDanhSach.OrderBy(x => x.Item2))
                    if (!_pr.Maps.Contains(m)) _pr.Maps.Insert(Math.Min(vi, _pr.Maps.Count), m);
            }
            if (lui)
            {
                // Undo of added folders: a folder goes only when no map and no other folder is in it.
                foreach (var (tm, _) in dn.ThuMucThem)
                    if (!_pr.Maps.Any(m => m.ThuMuc == tm.ChiSo)
                        && !_pr.ThuMuc.Any(x => !ReferenceEquals(x, tm) && x.Cha == tm.ChiSo)) _pr.ThuMuc.Remove(tm);
            }
            else
            {
                // Redo of added folders: back to their places.
                foreach (var (tm, vi) in dn.ThuMucThem.OrderBy(x => x.Item2))
                    if (!_pr.ThuMuc.Contains(tm)) _pr.ThuMuc.Insert(Math.Min(vi, _pr.ThuMuc.Count), tm);
            }
            if (dn.BoKhoiDanhSach.Count > 0 || dn.ThemVaoDanhSach.Count > 0 || dn.ThuMucThem.Count > 0
                || (!hayMolBlock && dn.Phien.Count > 0))
                FillTree();
            if (dn.GhiChuTruoc != null) DatGhiChuDuAn(lui ? dn.GhiChuTruoc : dn.GhiChuSau);
            return true;
        }

        // Closes the pane that shows the map, or the map itself when it is the current one.
        private void DongKhungCua(OlsMap m)
        {
            var o = PaneFor(m);
            if (o != null) ClosePane(o, true);
            else if (ReferenceEquals(_cur, m)) CloseMap();
        }

        // Copies every definition field from one map to another.
        private static void ChepDinhNghia(OlsMap tu, OlsMap vao)
        { foreach (var f in TRUONG_MAP) f.SetValue(vao, f.GetValue(tu)); }

        // Rereads the project after a definition step while keeping the undo and redo stacks, the
        // saved state, the sync attachments and answers, the parallel groups, the hidden maps, the
        // tree filter and the open panes. Old map objects are matched to the reread ones by their
        // place in the file, or else by name, address and size when that is unique.
        private void HienLaiGiuHoanTac(IReadOnlyList<OlsMap> cuTrongFile)
        {
            // Everything kept across the reread is captured before HienLaiSauVersion replaces the
            // project's objects; reading it afterwards would see the new, empty state.
            var undo = _undo.ToArray();
            var redo = _redo.ToArray();
            var truocbyte = _undoBytes;
            var truocFull = _undoFullSaid;
            var truocSua = _daSuaTuLanLuu;
            var mo = ChupKhungMo();
            var dongBoTruoc = _kemDongBo;
            var danhSachKhoiTruoc = _pr?.SyncBlock?.ToList();
            var daTraLoiTruoc = _khoiDaTraLoi == null ? null
                : new HashSet<SyncBlockOls>(_khoiDaTraLoi, ReferenceEqualityComparer.Instance);
            var anTruoc = new HashSet<OlsMap>(_mapAn, ReferenceEqualityComparer.Instance);
            var tuNong = _pr?.Maps.Select(m => (m, m.NhomSongSong)).ToList() ?? new();
            var locTruoc = _filter?.Text ?? "";
            // This is taken only when _dangTam is 0, and it is invoked after the panes are
            // reopened.
            var doImBanh = _dangTam == 0 ? GiuNoiQuaLenhVersionOls() : null;
            HienLaiSauVersion();
            // The reread would otherwise reset the unsaved-changes flag, even though the
            // definition step is still unsaved.
            _daSuaTuLanLuu = truocSua;
            if (dongBoTruoc != null)
                foreach (var (kl, kt) in dongBoTruoc)
                    _kemDongBo[kl] = kt;
            // Sync blocks already answered stay answered.
            if (danhSachKhoiTruoc != null && daTraLoiTruoc?.Count > 0)
            {
                var moi = _pr?.SyncBlock;
                if (moi != null && _khoiDaTraLoi != null)
                    for (var i = 0; i < moi.Count; i++)
                    {
                        // Blocks are paired by index when the count is unchanged, else by matching
                        // H1 and H2. Only blocks already answered before the reread are marked
                        // answered again.
                        var cu = moi.Count == danhSachKhoiTruoc.Count ? danhSachKhoiTruoc[i]
                            : danhSachKhoiTruoc.FirstOrDefault(x => x.H1 == moi[i].H1 && x.H2 == moi[i].H2);
                        if (cu != null && daTraLoiTruoc.Contains(cu)) _khoiDaTraLoi.Add(moi[i]);
                    }
            }
            var trongFileMoi = _hs.MapTrongFile;
            var doi = new Dictionary<OlsMap, OlsMap>(ReferenceEqualityComparer.Instance);
            // With an equal record count, old and reread maps are paired by position. Otherwise a
            // map is paired only when its name, address, columns and rows match exactly one reread
            // map, and unmatched maps drop out.
            if (cuTrongFile != null && cuTrongFile.Count == trongFileMoi.Count)
            {
                for (int i = 0; i < trongFileMoi.Count; i++)
                    doi[cuTrongFile[i]] = trongFileMoi[i];
            }
            else if (cuTrongFile != null)
            {
                var ap = trongFileMoi
                    .GroupBy(x => (x.Name, x.Addr, x.Cols, x.Rows))
                    .Where(g => g.Count() == 1)
                    .ToDictionary(g => g.Key, g => g.First());
                foreach (var o in cuTrongFile)
                    if (ap.TryGetValue((o.Name, o.Addr, o.Cols, o.Rows), out var m2)) doi[o] = m2;
            }

            OlsMap MapMoi(OlsMap o) => o != null && doi.TryGetValue(o, out var m) ? m : null;
            var dangMo = new HashSet<OlsMap>(_pr.Maps, ReferenceEqualityComparer.Instance);
            var xepDoi = false;
            foreach (var (m, nhom) in tuNong)
            {
                var nguon = MapMoi(m);
                // Parallel groups and hidden flags are carried over only to matched maps that are
                // still in the project list. The tree is refilled once, and only if something
                // differed.
                if (nguon == null || !dangMo.Contains(nguon)) continue;
                if (nguon.NhomSongSong != nhom) { nguon.NhomSongSong = nhom; xepDoi = true; }
                var an = anTruoc.Contains(m);
                if (an != _mapAn.Contains(nguon))
                {
                    if (an) _mapAn.Add(nguon);
                    else _mapAn.Remove(nguon);
                    xepDoi = true;
                }
            }
            if (locTruoc.Length > 0 && _filter != null && _filter.Text != locTruoc)
            {
                _filter.Text = locTruoc;
                xepDoi = true;
            }
            if (xepDoi) FillTree();

            _undo.Clear(); _redo.Clear();
            // The arrays from ToArray list the top of each stack first, so pushing them back from
            // the last element to the first restores the original order. Entries whose map has no
            // reread counterpart keep their step with a null map.
            for (int i = undo.Length - 1; i >= 0; i--)
            {
                var (f, mode, m, dn) = undo[i];
                _undo.Push((f, mode, MapMoi(m), dn));
            }
            for (int i = redo.Length - 1; i >= 0; i--)
            {
                var (f, mode, m, dn) = redo[i];
                _redo.Push((f, mode, MapMoi(m), dn));
            }
            _undoBytes = truocbyte;
            _undoFullSaid = truocFull;
            _btnUndo.Enabled = _undo.Count > 0;
            MoLaiKhung(mo, MapMoi);
            doImBanh?.Invoke();
            CapNhatTieuDe();
        }

        // The maps of the open panes, the current map when a map page is shown, the page and the hex cursor.
        private (List<OlsMap> bans, OlsMap dangBan, int page, long cursor) ChupKhungMo()
            => (_panes.Select(p => p.Map).ToList(), _page != 0 ? _cur : null, _page,
                _hex?.CursorOffset ?? -1);
    }
}
