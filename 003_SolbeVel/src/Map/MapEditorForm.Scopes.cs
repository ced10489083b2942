/*
 * Nested helper classes hold the state that the map editor's callbacks capture, each exposing
 * small methods the form calls later. hz checks whether an axis of a transferred map differs
 * between the source and the target image, asks the user when needed, and writes source axis bytes
 * into the target. The baseline classes gather comparison baselines from open projects,
 * fingerprinting each version with SHA-256 so a later check can spot changes. Other scopes persist
 * tree options, match paths, snapshot open projects before exit, compute connect offsets, and
 * rebuild a two-window connection while restoring each window's saved view.
 */
using System.Security.Cryptography;

namespace SolbeVel.Map;

internal sealed partial class MapEditorForm : Form {
    private sealed partial class hz {
        /// <summary>
        /// Returns false only when the user cancels or skips; true means carry on, with chep saying
        /// whether the source axis bytes in diemNguon must be copied. tatCa is shared across calls
        /// through ref: 1 answers Co for every later axis, 2 answers Khong, and any other value
        /// asks.
        /// </summary>
        internal bool CheckAxis(OlsAxis t, string ten, ref int tatCa, out byte[] diemNguon, out bool chep)
        {
            diemNguon = null;
            chep = false;
            // Every early return leaves diemNguon null and chep false, so nothing is copied and no
            // question is asked.
            if (!noiDung || edg._khongHoiTrucX || t == null || t.Nhung || t.Addr == 0 || t.Elem <= 0 || t.Count <= 0) {
                return true;
            }

            diemNguon = DiemTruc(nguon, t, t.Addr);
            // The target is read only when the source read worked; the checked addition throws
            // OverflowException instead of wrapping when Addr plus lech overflows.
            byte[] anh = ((diemNguon != null) ? DiemTruc(edg._pr.Image, t, checked((long)t.Addr + lech)) : null);
            // Equal or unreadable axis values need no decision.
            if (diemNguon == null || anh == null || diemNguon.AsSpan().SequenceEqual(anh)) {
                return true;
            }

            // With a zero offset the differing target values are copied without asking.
            if (lech == 0L) {
                chep = true;
                return true;
            }

            // bu is an offset at which identical axis values were found in the target, or null;
            // the question text switches on it.
            long? bu = TimTrucGanNhat(edg._pr.Image, t, diemNguon, lech);
            TraLoiTrung traLoiTrung = ((tatCa == 1) ? TraLoiTrung.Co : ((tatCa == 2) ? TraLoiTrung.Khong : edg.HoiTrucX("When transferring the map it was detected that the " + ten + " axis values in the target window are different. " + ((!bu.HasValue) ? ("No identical " + ten + " axis values were found in the target window. Keep the target's " + ten + " axis values?") : ("Identical " + ten + " axis values were found for the offset " + DeltaText(bu.GetValueOrDefault()) + ". Would you like to use these instead?")) + "\r\n(No: the " + ten + " axis values of " + what + " are copied as well.)")));
            // Remembering CoHet or KhongHet in tatCa makes every later axis in the same run take
            // that answer without a prompt.
            if (traLoiTrung == TraLoiTrung.CoHet) {
                tatCa = 1;
                traLoiTrung = TraLoiTrung.Co;
            }
            else if (traLoiTrung == TraLoiTrung.KhongHet) {
                tatCa = 2;
                traLoiTrung = TraLoiTrung.Khong;
            }

            // Huy also sets edg._huyLuotChuyen.
            if (traLoiTrung == TraLoiTrung.Huy) {
                edg._huyLuotChuyen = true;
                cau.Add(what + ": cancelled — nothing transferred.");
                return false;
            }

            if (traLoiTrung == TraLoiTrung.BoQua) {
                cau.Add(what + ": skipped.");
                return false;
            }

            // Only Khong leads to copying; Co keeps the target's own axis values.
            chep = traLoiTrung == TraLoiTrung.Khong;
            return true;
        }

        /// <summary>
        /// Element i of the packed diem (Elem bytes each) goes to offset i*Buoc of a block read
        /// from the target image, so bytes between strided elements keep the image's contents. For
        /// example Count=3, Elem=2, Buoc=4 gives length 2*4+2 = 10, with elements written at 0, 4
        /// and 8, while bytes 2-3 and 6-7 stay unchanged.
        /// </summary>
        internal void CopyAxis(OlsAxis t, byte[] diem, string ten)
        {
            long start = checked((long)t.Addr + lech);
            long length = checked((long)(t.Count - 1) * (long)t.Buoc + t.Elem);
            byte[] block = new byte[length];
            Buffer.BlockCopy(edg._pr.Image, (int)start, block, 0, (int)length);
            for (int i = 0; i < t.Count; i++) {
                Buffer.BlockCopy(diem, i * t.Elem, block, i * t.Buoc, t.Elem);
            }

            // The block, its start and length, and -start go to edg.ChepTuAnh, and the returned
            // text is added to cau.
            cau.Add(edg.ChepTuAnh(block, tenNguon, start, length, -start, what + " " + ten));
        }
    }

    /// <summary>
    /// Each setter changes one field of ch, saves, then refreshes the tree or its columns.
    /// </summary>
    private sealed class TreeOptionsScope {
        public BeltaNix.App.CauHinh ch;

        public MapEditorForm form;

        internal void Save()
        {
            // Luu returns a string when saving fails; it is only logged, so the change stays in
            // effect for this session.
            if (BeltaNix.App.CauHinh.Luu(ch) is string text) {
                form._wb.Log("Map selection options not saved: " + text);
            }
        }

        internal void SetSearchWorkingOnly(bool v)
        {
            ch.TimChiDuAnLamViec = v;
            Save();
            // Search settings change which nodes appear, so the tree is filled again.
            form.FillTree();
        }

        internal void SetHideEmptyFolders(bool v)
        {
            ch.AnThuMucRongKhiTim = v;
            Save();
            form.FillTree();
        }

        internal void SetTreeFactorSign(bool v)
        {
            ch.DauHeSoCay = v;
            Save();
            // The sign setting only changes drawing, so a repaint is enough; _tree may be null.
            form._tree?.Invalidate();
        }

        internal void SetShowAddressColumn(bool v)
        {
            // The stored flag means hidden, so the shown value is inverted; the group column is
            // the one column stored as shown.
            ch.AnCotDiaChi = !v;
            Save();
            form.DoiCotCay();
        }

        internal void SetShowNameColumn(bool v)
        {
            ch.AnCotTen = !v;
            Save();
            form.DoiCotCay();
        }

        internal void SetShowFlagColumn(bool v)
        {
            ch.AnCotCo = !v;
            Save();
            form.DoiCotCay();
        }

        internal void SetShowGroupColumn(bool v)
        {
            ch.HienCotNhom = v;
            Save();
            form.DoiCotCay();
        }
    }

    private sealed class HexFilterScope {
        public HexView hex;

        /// <summary>
        /// False whenever the filter for chieu is 0. Otherwise a zero tolerance, a bit map or a
        /// NghichDao map counts the cell as changed, and only other maps go through the tolerance
        /// test against AnhMocSoSanh.
        /// </summary>
        internal bool IsCellChanged(OlsMap map, int r, int c, int chieu)
        {
            return hex.LocChieuDoi(chieu) != 0 && (hex.DungSaiMoc == 0 || map.Bit || map.NghichDao || VuotDungSaiOMap(map, r, c, hex.Data, hex.AnhMocSoSanh, hex.DungSaiMoc));
        }

        internal int[] AxisChanges(OlsMap map, bool laX)
        {
            return ChieuTrucMoc(hex, map, laX);
        }
    }

    /// <summary>
    /// Shared by the baseline callbacks: image is the reference every candidate must match in
    /// length, live and foreign collect the candidates, and chosen is the one picked.
    /// </summary>
    private sealed class BaselineScope {
        public DuAnMo target;

        public MapEditorForm form;

        public byte[] image;

        public Dictionary<SolbeVel.SoSanh.MocDoiChieu, MocSong> live;

        /// <summary>
        /// Item1 is the baseline, Item2 the project window, Item3 the project, Item4 the version,
        /// Item5 the version name at capture and Item6 the SHA-256 hex of the version image.
        /// </summary>
        public List<(SolbeVel.SoSanh.MocDoiChieu, DuAnMo, OlsProject, OlsVersion, string, string)> foreign;

        public MocSong captureLive;

        public SolbeVel.SoSanh.MocDoiChieu chosen;

        public Func<DuAnMo, bool> otherProjectFilter;

        public Func<SolbeVel.SoSanh.MocDoiChieu, bool> sameSizeFilter;

        internal bool IsOtherProject(DuAnMo d)
        {
            // A project counts as other when it is a different object and not in target's group; a
            // target without group compares by identity only.
            return d != target && (target.Nhom == null || d.Nhom != target.Nhom);
        }

        internal bool HasSameSize(SolbeVel.SoSanh.MocDoiChieu m)
        {
            return m.Anh.Length == image.Length;
        }

        internal IReadOnlyList<SolbeVel.SoSanh.MocDoiChieu> ReadFromFile(string path)
        {
            return DocMocTuTep(path, image);
        }

        internal byte[] CaptureLiveImage()
        {
            // A copy is returned only while the form still shows the captured project, the same
            // open version, and an image the same length as image; otherwise null. Cloning keeps
            // later edits out of the captured bytes.
            if (form._pr != captureLive.DuAn || form._pr.VersionMo != captureLive.Version || form._pr.Image?.Length != image.Length) {
                return null;
            }

            return (byte[])form._pr.Image.Clone();
        }

        internal bool IsChosen((SolbeVel.SoSanh.MocDoiChieu, DuAnMo, OlsProject, OlsVersion, string, string) x)
        {
            return x.Item1 == chosen;
        }
    }

    private sealed class OpenProjectScope {
        public DuAnMo source;

        public BaselineScope scope;

        /// <summary>
        /// Adds the live working image as a baseline (ChiSo -1) when its size matches, then every
        /// same-sized version of the form's project to foreign with a hash of its bytes. Nothing is
        /// collected when the form has no project.
        /// </summary>
        internal void Collect()
        {
            if (scope.form._pr == null) {
                return;
            }

            if (scope.form._pr.Image?.Length == scope.image.Length) {
                // The shown path prefers _luuRa, then the image path, then the project path.
                string text = scope.form._luuRa ?? scope.form._img?.Path ?? scope.form._pr.Path;
                SolbeVel.SoSanh.MocDoiChieu mocDoiChieu = new SolbeVel.SoSanh.MocDoiChieu {
                    Ten = "Live working image",
                    Anh = scope.form._pr.Image,
                    ChiSo = -1,
                    ProjectKhac = true,
                    KhoaProject = "open:" + source.So,
                    DuongDanProject = text,
                    TenProject = Path.GetFileName(text) + " (" + scope.form.VersionNoi() + ") #" + source.So,
                    ByteLech = SolbeVel.SoSanh.SoSanh.So(scope.form._pr.Image, scope.image).TongByteLech
                };
                // live maps the live baseline to the project and version it came from, which
                // CaptureLiveImage later checks.
                scope.live.Add(mocDoiChieu, new MocSong(source, scope.form._pr, scope.form._pr.VersionMo));
            }

            List<SolbeVel.SoSanh.MocDoiChieu> list = SolbeVel.SoSanh.ChonMoc.TuProject((from v in scope.form._pr.Versions
                select v.Image).ToArray(), (from v in scope.form._pr.Versions
                select v.Name).ToArray(), scope.image);
            foreach (SolbeVel.SoSanh.MocDoiChieu item in list.Where((SolbeVel.SoSanh.MocDoiChieu m) => m.Anh.Length == scope.image.Length)) {
                // ChiSo is used as an index into Versions, matching the order of the arrays passed
                // to TuProject.
                OlsVersion olsVersion = scope.form._pr.Versions[item.ChiSo];
                item.ProjectKhac = true;
                item.KhoaProject = "open:" + source.So;
                // Here a _luuRa holding only whitespace also falls back to the image or project
                // path.
                string duongDan = (string.IsNullOrWhiteSpace(scope.form._luuRa) ? (scope.form._img?.Path ?? scope.form._pr.Path) : scope.form._luuRa);
                item.TenProject = Path.GetFileName(duongDan) + " (" + scope.form.VersionNoi() + ") #" + source.So;
                item.DuongDanProject = duongDan;
                item.TaoLuc = olsVersion.TaoLuc;
                item.SuaLuc = olsVersion.SuaLuc;
                // The stored hash lets ForeignCheckScope detect later changes to this version's
                // bytes.
                scope.foreign.Add((item, source, scope.form._pr, olsVersion, olsVersion.Name, Convert.ToHexString(SHA256.HashData(item.Anh))));
            }
        }
    }

    private sealed class ForeignCheckScope {
        public (SolbeVel.SoSanh.MocDoiChieu, DuAnMo, OlsProject, OlsVersion, string, string) capture;

        public BaselineScope scope;

        internal bool IsUnchanged()
        {
            // Every identity, name, timestamp and length check must hold before the version image
            // is hashed again; any mismatch, including an index past the end of Versions, returns
            // false.
            if (scope.form._pr == capture.Item3 && scope.chosen.ChiSo < scope.form._pr.Versions.Count && scope.form._pr.Versions[scope.chosen.ChiSo] == capture.Item4 && capture.Item4.Name == capture.Item5 && capture.Item4.TaoLuc == scope.chosen.TaoLuc && capture.Item4.SuaLuc == scope.chosen.SuaLuc && capture.Item4.Image != null && capture.Item4.Image.Length == scope.image.Length) {
                return Convert.ToHexString(SHA256.HashData(capture.Item4.Image)) == capture.Item6;
            }

            return false;
        }
    }

    private sealed class SameFileScope {
        public string dich;

        internal bool AnyMatches(params string[] nguon)
        {
            // An empty nguon array and null or empty paths give false.
            return nguon.Any((string p) => !string.IsNullOrEmpty(p) && CungFile(p, dich));
        }
    }

    private sealed class ProjectPathScope {
        public MapEditorForm form;

        /// <summary>
        /// day is compared with Path.GetFullPath output using a case-insensitive ordinal
        /// comparison.
        /// </summary>
        public string day;

        public Func<bool> matchesCurrent;

        internal bool IsProject(DuAnMo d)
        {
            // The delegate is created on first use and cached in matchesCurrent for later calls.
            return form.TrongDuAn(d, matchesCurrent ?? (matchesCurrent = new Func<bool>(MatchesCurrent)));
        }

        internal bool MatchesCurrent()
        {
            // The image path, or the project path when there is no image, is tried first; _luuRa
            // is tried only when the image has DuAnRieng.
            if (!MatchesPath(form._img?.Path ?? form._pr?.Path)) {
                if (form._img?.DuAnRieng != null) {
                    return MatchesPath(form._luuRa);
                }

                return false;
            }

            return true;
        }

        internal bool MatchesPath(string p)
        {
            if (string.IsNullOrEmpty(p)) {
                return false;
            }

            // GetFullPath throws on malformed paths, which count as no match.
            try {
                return string.Equals(Path.GetFullPath(p), day, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception) {
                return false;
            }
        }
    }

    private sealed class ExitCheckScope {
        public MapEditorForm form;

        /// <summary>
        /// Each entry holds the project, the form's _hs or else _img, whether no project is loaded,
        /// the unsaved-changes flag, and the map count.
        /// </summary>
        public (DuAnMo, object, bool, bool, int)[] boDuAn;

        public Func<HopLuuKhiThoat.Dong> rowFactory;

        public Func<int> pendingCount;

        internal (DuAnMo, object, bool, bool, int) Snapshot(DuAnMo d)
        {
            return form.TrongDuAn(d, () => (d, form._hs ?? ((object)form._img), form._pr == null, form.CoDoiChuaLuu, form._pr?.Maps.Count ?? 0));
        }

        internal bool IsUnchanged()
        {
            // Any added, removed or changed project fails the check and the user is told to start
            // over.
            if (form._cacDuAn.Count == boDuAn.Length && boDuAn.All(IsSame)) {
                return true;
            }

            form._wb.Log("The open projects changed. Start the request again to confirm the current projects. The remaining projects stay open.");
            form.Bao("The open projects changed. Start the request again to confirm the current projects. The remaining projects stay open.");
            return false;
        }

        internal bool IsSame((DuAnMo, object, bool, bool, int) x)
        {
            if (form._cacDuAn.Contains(x.Item1)) {
                // The unsaved flag fails only when it was false at snapshot time and is true now;
                // saving in between is accepted.
                return form.TrongDuAn(x.Item1, () => (form._hs ?? ((object)form._img)) == x.Item2 && (form._pr == null) == x.Item3 && (x.Item4 || !form.CoDoiChuaLuu) && (form._pr?.Maps.Count ?? 0) == x.Item5);
            }

            return false;
        }

        internal HopLuuKhiThoat.Dong RowFor(DuAnMo d)
        {
            return form.TrongDuAn(d, BuildRow);
        }

        internal HopLuuKhiThoat.Dong BuildRow()
        {
            HopLuuKhiThoat.Dong dong = new HopLuuKhiThoat.Dong();
            string dongGanDay = form._tt?.DongGanDay;
            if (dongGanDay == null) {
                // Without a recent line from _tt, the row shows the current file name followed by
                // " (Original)"; a null path gives an empty name.
                dongGanDay = Path.GetFileName(form.CurrentPath ?? "") + " (Original)";
            }

            dong.DuAn = dongGanDay;
            dong.File = Path.GetFileName(form.CurrentPath ?? "");
            dong.NoiDung = true;
            return dong;
        }

        internal int CountPending()
        {
            return form.MapChuaVaoFile.Count;
        }
    }

    private sealed class SnapshotScope {
        public DuAnMo d;

        public ExitCheckScope scope;

        /// <summary>
        /// Builds the same tuple as ExitCheckScope.Snapshot, with the project taken from the field
        /// d.
        /// </summary>
        internal (DuAnMo, object, bool, bool, int) Snapshot()
        {
            return (d, scope.form._hs ?? ((object)scope.form._img), scope.form._pr == null, scope.form.CoDoiChuaLuu, scope.form._pr?.Maps.Count ?? 0);
        }
    }

    private sealed class CompareScope {
        public (DuAnMo, object, bool, bool, int) x;

        public ExitCheckScope scope;

        internal bool IsSame()
        {
            // Applies the same comparison as ExitCheckScope.IsSame to the stored tuple x.
            return (scope.form._hs ?? ((object)scope.form._img)) == x.Item2 && (scope.form._pr == null) == x.Item3 && (x.Item4 || !scope.form.CoDoiChuaLuu) && (scope.form._pr?.Maps.Count ?? 0) == x.Item5;
        }
    }

    private sealed class ConnectScope {
        public Dictionary<DuAnMo, Func<bool>> conAnh;

        public MapEditorForm form;

        public DuAnMo ganNhat;

        public HopChonNoi h;

        public DuAnMo nguon;

        public Func<Func<bool>> sourceLock;

        public Func<(string, string, bool, bool)> originInfo;

        internal bool IsAlive(DuAnMo d)
        {
            // A project is alive only when it is non-null, registered in conAnh, and its
            // registered check returns true.
            return d != null && conAnh.TryGetValue(d, out var value) && value();
        }

        internal Func<bool> LockSource()
        {
            return form.ChotNguonXuat();
        }

        internal (string, string, bool, bool) OriginInfo()
        {
            return (form.DongGocNoi(), form.VersionNoi(), form.CoVersionTruoc(), form.ChiSoVersionCha() >= 0);
        }

        internal bool IsLatest(HopChonNoi.MucNoi m)
        {
            return m.Khoa == ganNhat;
        }

        internal long? ComputeOffset(HopChonNoi.MucNoi m, int cach)
        {
            // An unparsable text leaves the value at 0, since TryParse sets its out value to 0 on
            // failure.
            int.TryParse(h.OTruoc.Text.Trim(), out var truoc);
            int.TryParse(h.OSau.Text.Trim(), out var sau);
            // Returns null unless the selected item's Khoa is a project and both it and nguon are
            // still alive.
            if (m.Khoa is DuAnMo doiTac && IsAlive(nguon) && IsAlive(doiTac)) {
                return form.TrongDuAn(nguon, () => form.OffsetNoi(doiTac, cach, truoc, sau));
            }

            return null;
        }

        internal void ReportNotFound()
        {
            // A vanished source or selection gets a different message than a region that was not
            // found.
            if (!IsAlive(nguon) || !IsAlive(h.DangChon?.Khoa as DuAnMo)) {
                form.Bao("The source or selected project changed. Open Connect windows again.");
            }
            else {
                form.BaoKhongThayVung();
            }
        }
    }

    private sealed class OffsetScope {
        public DuAnMo doiTac;

        public int cach;

        public int truoc;

        public int sau;

        public ConnectScope scope;

        /// <summary>
        /// Forwards the values captured in the fields to OffsetNoi.
        /// </summary>
        internal long? Compute()
        {
            return scope.form.OffsetNoi(doiTac, cach, truoc, sau);
        }
    }

    private sealed class ReconnectScope {
        public DuAnMo source;

        public MapEditorForm form;

        public DuAnMo a;

        public DuAnMo b;

        public KetNoiDuAn old;

        public bool paused;

        public bool sticky;

        public long delta;

        public int modeA;

        public int modeB;

        public Action restoreA;

        public Action restoreB;

        public Func<bool> readSyncA;

        public Func<bool> readSyncB;

        public Func<bool> enableSyncA;

        public Func<bool> enableSyncB;

        public Action restoreCompare;

        public Action applyModeA;

        public Action applyModeB;

        /// <summary>
        /// True for source itself, or for a project sharing source's non-null group.
        /// </summary>
        internal bool IsGroupMember(DuAnMo d)
        {
            if (d != source) {
                if (source.Nhom != null) {
                    return source.Nhom == d.Nhom;
                }

                return false;
            }

            return true;
        }

        internal long CurrentDelta()
        {
            return form._delta;
        }

        internal bool IsSticky()
        {
            // With no sticky checkbox the setting counts as on.
            return form._cmpSticky?.Checked ?? true;
        }

        internal int ModeA()
        {
            return form._hexMode;
        }

        /// <summary>
        /// Identical to ModeA; the result is whatever _hexMode holds when it is called.
        /// </summary>
        internal int ModeB()
        {
            return form._hexMode;
        }

        /// <summary>
        /// Same capture as CaptureCurrentView, but run through form.TrongDuAn for the given window;
        /// it returns the Restore action to replay later.
        /// </summary>
        internal Action CaptureView(DuAnMo window)
        {
            return form.TrongDuAn(window, delegate {
                ViewState state = new ViewState();
                state.owner = this;
                state.moc = form._moc;
                state.song = form._mocSong;
                state.lechMoc = form._lechMoc;
                state.dungSai = form._dungSaiMoc;
                state.peer = form._mocNoi != null;
                state.kind = form._kieuMoc;
                state.view = CachXemHex.Chup(form._hex);
                state.cursor = form._hex.CursorOffset;
                state.top = form._hex.TopRow;
                state.mode = form._hexMode;
                state.start2 = form._hex2d.DauOff;
                state.x = form._hex2d.ZoomX;
                state.y = form._hex2d.ZoomY;
                state.start3 = form._hex3d.Dau;
                state.rot = form._hex3d.Xoay;
                state.defaultAngle = form._hex3d.HuongMacDinh;
                state.zoom = form._hex3d.ZoomZ;
                state.floor = form._hex3d.SanHex;
                state.perspective = form._hex3d.PhoiCanh;
                return new Action(state.Restore);
            });
        }

        internal Action CaptureCurrentView()
        {
            ViewState state = new ViewState();
            state.owner = this;
            state.moc = form._moc;
            state.song = form._mocSong;
            state.lechMoc = form._lechMoc;
            state.dungSai = form._dungSaiMoc;
            state.peer = form._mocNoi != null;
            state.kind = form._kieuMoc;
            state.view = CachXemHex.Chup(form._hex);
            state.cursor = form._hex.CursorOffset;
            state.top = form._hex.TopRow;
            state.mode = form._hexMode;
            state.start2 = form._hex2d.DauOff;
            state.x = form._hex2d.ZoomX;
            state.y = form._hex2d.ZoomY;
            state.start3 = form._hex3d.Dau;
            state.rot = form._hex3d.Xoay;
            state.defaultAngle = form._hex3d.HuongMacDinh;
            state.zoom = form._hex3d.ZoomZ;
            state.floor = form._hex3d.SanHex;
            state.perspective = form._hex3d.PhoiCanh;
            return new Action(state.Restore);
        }

        /// <summary>
        /// Does nothing if a connection already exists, if a or b is no longer open, or if
        /// NoiHaiDuAn does not produce a connection of a and b in that order.
        /// </summary>
        internal void Reconnect()
        {
            ReconnectState state = new ReconnectState();
            state.owner = this;
            if (form._ketNoi != null || !form._cacDuAn.Contains(a) || !form._cacDuAn.Contains(b)) {
                return;
            }

            form.NoiHaiDuAn(a, b);
            state.current = form._ketNoi;
            if (state.current == null || state.current.A != a || state.current.B != b) {
                return;
            }

            // The new connection takes the previous connection's view mode and manual setting and
            // the saved pause state.
            state.current.CachXemB = old.CachXemB;
            state.current.ThuCong = old.ThuCong;
            state.current.TamDung = paused;
            // Each window's _cmpSync is saved here and written back in the finally block.
            state.syncA = form.TrongDuAn(a, readSyncA ?? (readSyncA = new Func<bool>(ReadSyncA)));
            state.syncB = form.TrongDuAn(b, readSyncB ?? (readSyncB = new Func<bool>(ReadSyncB)));
            bool dangCan2d = form._dangCan2d;
            bool dangCan3d = form._dangCan3d;
            bool dongBoCheDoNoi = form._dongBoCheDoNoi;
            // These three flags and the _lenhNoiDangDoi counter stay raised while windows are
            // rearranged, and the finally block restores them even if a step throws.
            form._dangCan2d = (form._dangCan3d = (form._dongBoCheDoNoi = true));
            form._lenhNoiDangDoi++;
            form.TrongDuAn(a, enableSyncA ?? (enableSyncA = new Func<bool>(EnableSyncA)));
            form.TrongDuAn(b, enableSyncB ?? (enableSyncB = new Func<bool>(EnableSyncB)));
            try {
                form.TrongDuAn(a, restoreCompare ?? (restoreCompare = new Action(RestoreCompare)));
                form.TrongDuAn(a, applyModeA ?? (applyModeA = new Action(ApplyModeA)));
                form.TrongDuAn(b, applyModeB ?? (applyModeB = new Action(ApplyModeB)));
                form.TrongDuAn(a, new Action(state.ApplyHorizontalBar));
                // Mode 1 stacks the windows top and bottom and links 2D scrolling; modes 2 and 3
                // place them side by side and link 3D scrolling; other modes only place them side
                // by side.
                form._vung?.DatHuongThanhNoi(state.current.ThuCong && modeA == 1, Ui.Dp(form, 64));
                if (modeA == 1) {
                    form._vung?.XepTrenDuoi(state.current.CuaSoA, state.current.CuaSoB);
                    form.NoiCuon2d(state.current);
                }
                else {
                    form._vung?.XepCanhNhau(state.current.CuaSoA, state.current.CuaSoB, Ui.Dp(form, 16));
                    if (modeA == 2 || modeA == 3) {
                        form.NoiCuon3d(state.current);
                    }
                }

                // Restoring the captured views last makes the saved cursor, zoom and baseline what
                // remains after the layout steps.
                form.TrongDuAn(a, restoreA);
                form.TrongDuAn(b, restoreB);
            }
            finally {
                form.TrongDuAn(a, new Func<bool>(state.RestoreSyncA));
                form.TrongDuAn(b, new Func<bool>(state.RestoreSyncB));
                form._lenhNoiDangDoi--;
                form._dangCan2d = dangCan2d;
                form._dangCan3d = dangCan3d;
                form._dongBoCheDoNoi = dongBoCheDoNoi;
            }

            // source is activated if still open, otherwise a; the tree and status are refreshed
            // afterwards.
            form.KichHoatDuAn(form._cacDuAn.Contains(source) ? source : a, laCuaSo: true);
            form.FillTree();
            form.UpdateStatus();
        }

        internal bool ReadSyncA()
        {
            return form._cmpSync;
        }

        internal bool ReadSyncB()
        {
            return form._cmpSync;
        }

        internal bool EnableSyncA()
        {
            return form._cmpSync = true;
        }

        internal bool EnableSyncB()
        {
            return form._cmpSync = true;
        }

        internal void RestoreCompare()
        {
            // Restores the sticky flag, delta and, if the button exists, the pause button state
            // captured before reconnecting.
            form._cmpSticky.Checked = sticky;
            form.SetDelta(delta);
            if (form._nutTamDung != null) {
                form._nutTamDung.Checked = paused;
            }
        }

        internal void ApplyModeA()
        {
            form.DatCheDoHex(modeA, hienTrang: false);
        }

        internal void ApplyModeB()
        {
            form.DatCheDoHex(modeB, hienTrang: false);
        }
    }

    private sealed class ViewState {
        public CachXemHex view;

        public SolbeVel.SoSanh.MocDoiChieu moc;

        public MocSong song;

        public long lechMoc;

        public int dungSai;

        public SolbeVel.SoSanh.KieuSoSanh kind;

        public bool peer;

        public int mode;

        public long cursor;

        public long top;

        public double x;

        public int y;

        public long start2;

        public long start3;

        public int rot;

        public bool defaultAngle;

        public double zoom;

        public double floor;

        public double perspective;

        public ReconnectScope owner;

        /// <summary>
        /// The baseline is set before ApDungMoc applies it, and a missing peer clears _mocNoi
        /// first. TopRow is assigned after GotoOffset, so the stored top row is what remains; the
        /// 2D zoom is set before scrolling to start2.
        /// </summary>
        internal void Restore()
        {
            view.TraLai(owner.form._hex);
            owner.form.DatMocDaChon(moc, song, lechMoc, dungSai);
            owner.form._kieuMoc = kind;
            if (!peer) {
                owner.form._mocNoi = null;
            }

            owner.form.ApDungMoc();
            owner.form.DatCheDoHex(mode, hienTrang: false);
            owner.form._hex.GotoOffset(cursor, 0);
            owner.form._hex.TopRow = top;
            owner.form._hex2d.ZoomX = x;
            owner.form._hex2d.ZoomY = y;
            owner.form._hex2d.CuonToi(start2);
            owner.form._hex3d.VaoTu(start3);
            owner.form._hex3d.Xoay = rot;
            owner.form._hex3d.HuongMacDinh = defaultAngle;
            owner.form._hex3d.ZoomZ = zoom;
            owner.form._hex3d.SanHex = floor;
            owner.form._hex3d.DatPhoiCanh(perspective);
        }
    }

    private sealed class ReconnectState {
        public KetNoiDuAn current;

        public bool syncA;

        public bool syncB;

        public ReconnectScope owner;

        internal void ApplyHorizontalBar()
        {
            // The horizontal bar is shown only for a manual connection in mode 1.
            owner.form.DatThanhNoiNgang(current.ThuCong && owner.modeA == 1);
        }

        internal bool RestoreSyncA()
        {
            // Writes the saved value back and returns it, matching the Func<bool> shape TrongDuAn
            // is given.
            return owner.form._cmpSync = syncA;
        }

        internal bool RestoreSyncB()
        {
            return owner.form._cmpSync = syncB;
        }
    }
}
