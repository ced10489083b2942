/*
 * Handles the tip-of-the-day dialog, finds the maps under the hex cursor, imports map definitions
 * from another .ols project or a .kp map pack, and lists the other open projects as sources of
 * changes. Both import commands capture the current project and a ChotMapNguon snapshot before
 * their file dialog. They pass that pair to KiemNguonSua after the dialog, and any refusal stops
 * the import before it edits anything. A pack import can copy values into the image, add
 * definitions to the folder tree, or both. Values are written first, and when they cannot be
 * written the structure is not added. Folder placement goes through GanThuMucNhap, ThuMucTheoDuong
 * and ThuMucCon, which create missing folders in _pr.ThuMuc.
 */
using System.Drawing.Drawing2D;
using SolbeVel;

namespace SolbeVel.Map
{
    /// <summary>
    /// OLS Map Editor and Workbench in one window
    /// </summary>
    internal sealed partial class MapEditorForm : Form
    {
        #region Tip of the day / map under the cursor
        /// <summary>
        /// Shows the tip dialog, or calls the HopMeoNgayThay hook instead when one is set. It then
        /// saves the choices and the next tip number. When the hook is used, the progress setting
        /// stays as the configuration had it.
        /// </summary>
        private void MoMeoNgay()
        {
            var cfg = BeltaNix.App.CauHinh.HienTai;
            int beamSo = HopMeoNgay.ChuanSo(cfg.MeoNgaySo);
            bool khiMo; bool khiTienTrinh; int so;
            if (HopMeoNgayThay != null) { (khiMo, so) = HopMeoNgayThay(beamSo, cfg.MeoNgayKhiMo); khiTienTrinh = cfg.MeoNgayKhiTienTrinh; }
            else using (var bang = new HopMeoNgay(beamSo, cfg.MeoNgayKhiMo, cfg.MeoNgayKhiTienTrinh))
            { bang.ShowDialog(this); khiMo = bang.KhiMo.Checked; khiTienTrinh = bang.TienTrinh.Checked; so = bang.So; }
            // The current configuration is re-read after the dialog and copied with BanSao, and
            // the copy is passed to Luu, so HienTai itself is not changed here.
            var moi = BeltaNix.App.CauHinh.HienTai.BanSao();
            moi.MeoNgayKhiMo = khiMo;
            moi.MeoNgayKhiTienTrinh = khiTienTrinh;
            // Stores the tip after the one just shown, through ChuanSo, so the next opening moves
            // on by one.
            moi.MeoNgaySo = HopMeoNgay.ChuanSo(so + 1);
            BeltaNix.App.CauHinh.Luu(moi);
        }
        internal void MeoNgayLucMo()
        {
            // Runs only when the show-at-startup setting is on.
            if (BeltaNix.App.CauHinh.HienTai.MeoNgayKhiMo) MoMeoNgay();
        }
        /// <summary>kiểm tra: mở đúng bảng.</summary>
        internal void MoMeoNgayChoTest() => MoMeoNgay();
        internal void MoMeoTuMenuChoTest(int so) => MoMeoTuMenu(so);
        internal void TatHetMeoChoTest() => TatHetMeo();
        /// <summary>
        /// Every map whose cells cover the given offset — the cells the user actually sees
        /// under the cursor.
        /// </summary>
        internal List<OlsMap> CacMapMoDuoc(long off)
        {
            // With no project open there are no maps, so the caller sees the zero-map case.
            if (_pr == null) return new List<OlsMap>();
            // End offset (exclusive) of the element under the cursor, at least one byte wide. For
            // example, off 0x100 with Elem 2 gives het 0x102, and a map at Addr 0x101 with ByteLen
            // 4 overlaps [0x100, 0x102) and is listed. The long casts keep Addr + ByteLen from
            // wrapping.
            long het = off + Math.Max(1, _hex?.Elem ?? 1);
            // The order puts maps with RecordAt > 0 first, by ascending RecordAt, then maps with
            // RecordAt <= 0. The original list index breaks ties, so the order is stable.
            return _pr.Maps.Select((m, i) => (m, i))
                .Where(x => (long)x.m.Addr < het && (long)x.m.Addr + x.m.ByteLen > off)
                .OrderBy(x => x.m.RecordAt <= 0 ? 1 : 0)      // read from the .ols project before any estimate
                .ThenBy(x => x.m.RecordAt).ThenBy(x => x.i)
                .Select(x => x.m).ToList();
        }
        /// <summary>
        /// The three label parts of a select-map menu item:
        /// name; folder name; address key.
        /// </summary>
        internal (string name, string folder, string key) DongMenuChonMap(OlsMap m)
        {
            // Maps with CatOf 1 are labelled "Potential maps". Any other map whose folder index is
            // not found keeps "My maps".
            string folder = "My maps";
            if (CatOf(m) == 1) folder = "Potential maps";
            else
            {
                var t = _pr?.ThuMuc.FirstOrDefault(z => z.ChiSo == m.ThuMuc);
                // A root folder with built-in id 9000 or 9002 shows its display name TenHien, and
                // every other folder shows its stored name.
                if (t != null) folder = t.Cha == -1 && (t.IdDungSan == 9000 || t.IdDungSan == 9002) ? t.TenHien : t.Ten;
            }
            // A null IdName becomes an empty key, which the menu then leaves out.
            return (m.Name, folder, m.IdName ?? "");
        }
        private void DupNgoaiMap2d(long off)
        {
            // Hex properties open only when no map covers the double-clicked offset.
            if (CacMapMoDuoc(off).Count == 0) MoThuocTinhHex();
        }
        /// <summary>
        /// Open the map under the cursor: 1 map → open; 2+ → show the choice menu; 0 → <c>false</c>
        /// (caller opens Hex properties).
        /// </summary>
        internal bool MoMapOConTro(Action<OlsMap> mo)
        {
            // Without a hex view there is no cursor offset, so the caller falls back.
            if (_hex == null) return false;
            var ds = CacMapMoDuoc(_hex.CursorOffset);
            if (ds.Count == 0) return false;
            if (ds.Count == 1) mo(ds[0]);
            else (HienMenuChonMap ?? HienMenuChonMapThat)(ds, mo);
            return true;
        }
        private void HienMenuChonMapThat(IReadOnlyList<OlsMap> ds, Action<OlsMap> mo)
        {
            var menu = new ContextMenuStrip { ShowImageMargin = false };
            foreach (var m in ds)
            {
                var (name, folder, key) = DongMenuChonMap(m);
                // Doubles each '&' so WinForms shows it literally instead of treating it as a
                // mnemonic marker.
                var it = new ToolStripMenuItem(name.Replace("&", "&&"))
                {
                    ShortcutKeyDisplayString = "[" + folder + "]" + (key.Length > 0 ? "    " + key : "")
                };
                var chon = m;
                it.Click += (_, __) => mo(chon);
                menu.Items.Add(it);
            }
            // Disposal is queued with BeginInvoke rather than done inside the strip's own Closed
            // handler.
            menu.Closed += (_, __) => BeginInvoke(menu.Dispose);
            menu.Show(Cursor.Position);
        }
        #endregion
        #region Import maps / map pack
        private void NhapMapTuOls()
        {
            // Needs a loaded, non-empty image to check the imported addresses against.
            if (_pr?.Image == null || _pr.Image.Length == 0)
            { Bao("Import maps from .OLS project: open a project first."); return; }
            var duAn = _duAn; var chotMap = ChotMapNguon(_pr.Maps);
            // The ChonOlsNhapMapThay hook replaces the file dialog, and an empty or null result
            // cancels quietly.
            string? nguon = ChonOlsNhapMapThay != null ? ChonOlsNhapMapThay() : HoiFileOlsNguon();
            if (string.IsNullOrEmpty(nguon)) return;
            if (!KiemNguonSua(duAn, chotMap, "Import maps from .OLS project")) return;
            Bao(NhapMapTuOls(nguon));
        }
        private string? HoiFileOlsNguon()
        {
            using var dlg = new OpenFileDialog
            {
                Title = "Import maps from .OLS project",
                Filter = "OLS project (*.ols)|*.ols|All files (*.*)|*.*",
                CheckFileExists = true
            };
            return dlg.ShowDialog(this) == DialogResult.OK ? dlg.FileName : null;
        }
        /// <summary>
        /// Returns the user message instead of showing it, so callers decide how to report. Only
        /// the open project's map list and folder list change, never the image or the source file.
        /// </summary>
        internal string NhapMapTuOls(string path)
        {
            if (_pr?.Image == null) return "Import maps from .OLS project: open a project first.";
            OlsProject nguon;
            // A read failure returns a message before anything is touched.
            try { nguon = Ols.Load(path); }
            catch (Exception ex) { return "Import maps from .OLS project: " + Path.GetFileName(path) + " could not be read — " + ex.Message; }
            // Existing definitions are keyed by (address, byte length). Add also records each
            // imported map, so repeats inside the source count as duplicates too.
            var daCo = new HashSet<(uint, int)>(_pr.Maps.Select(x => (x.Addr, x.ByteLen)));
            int nhap = 0, trung = 0, ngoai = 0;
            foreach (var m in nguon.Maps)
            {
                // Maps with no length or running past the image end count as outside. For example,
                // a 0x10000-byte image and a map at 0xFFF0 with length 0x20 end at 0x10010, so
                // that map is skipped.
                if (m.ByteLen <= 0 || (long)m.Addr + m.ByteLen > _pr.Image.Length) { ngoai++; continue; }
                if (!daCo.Add((m.Addr, m.ByteLen))) { trung++; continue; }
                var c = SaoDinhNghia(m, 0L, _pr.Image);
                // Only source folders with IdDungSan 0 (user folders) are carried over by name.
                // Maps in built-in folders keep whatever folder SaoDinhNghia gave them.
                string? tenThuMuc = nguon.ThuMuc?.FirstOrDefault(x => x.ChiSo == m.ThuMuc && x.IdDungSan == 0)?.Ten;
                if (!string.IsNullOrEmpty(tenThuMuc))
                {
                    // The folder is matched by name among this project's user folders. If none
                    // matches, a new one takes the next free index: the largest index plus one, or
                    // 1 when the list is empty.
                    var dich = _pr.ThuMuc.FirstOrDefault(x => x.IdDungSan == 0 && x.Ten == tenThuMuc);
                    if (dich == null)
                    {
                        dich = new OlsThuMuc
                        {
                            ChiSo = _pr.ThuMuc.Count == 0 ? 1 : _pr.ThuMuc.Max(x => x.ChiSo) + 1,
                            Ten = tenThuMuc
                        };
                        _pr.ThuMuc.Add(dich);
                    }
                    c.ThuMuc = dich.ChiSo;
                }
                _pr.Maps.Add(c);
                nhap++;
            }
            // The tree is rebuilt only when something was added.
            if (nhap > 0) FillTree();
            string ten = Path.GetFileName(path);
            _wb.Log("── Import maps from .OLS project: " + ten);
            _wb.Log("   " + nhap + " map definition(s) imported, " + trung + " kept (same address and size already here), " + ngoai + " skipped (outside this image). The image was not changed; the source project was only read.");
            var cau = new List<string> { "Import maps from .OLS project: " + nhap + " map definition(s) imported from " + ten + "." };
            if (trung > 0) cau.Add(trung + " already here (same address and size) — kept.");
            if (ngoai > 0) cau.Add(ngoai + " outside this image — skipped.");
            cau.Add("No byte of the image was changed.");
            // The storage note depends on whether an .ols record (_hs) backs this project.
            if (nhap > 0) cau.Add(_hs != null ? CauMapChuaVaoFile(MapChuaVaoFile.Count)
                : "The definitions live in this session only — this image cannot store map definitions.");
            return string.Join(" ", cau);
        }
        private void PackImport()
        {
            // ChotMapNguon gets an empty map list here, unlike the .ols import.
            if (_pr == null || _pr.Image.Length == 0) { Bao("Import map pack — open a project (or ROM image) first, then import the map pack into it."); return; }
            var duAn = _duAn; var chotMap = ChotMapNguon(Array.Empty<OlsMap>());
            // The ChonMapPackThay hook replaces the file dialog. When the hook is unset, the
            // dialog supplies the path or cancels.
            string? path = ChonMapPackThay != null ? ChonMapPackThay() : null;
            if (ChonMapPackThay == null)
            {
                using var dlg = new OpenFileDialog { Title = "Open", Filter = "OLS Map Pack (*.kp)|*.kp|All Files (*.*)|*.*" };
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                path = dlg.FileName;
            }
            if (string.IsNullOrEmpty(path)) return;
            if (!KiemNguonSua(duAn, chotMap, "Import map pack")) return;
            NhapMapPackTu(path);
        }
        internal void NhapMapPackTu(string path)
        {
            if (_pr == null || _pr.Image.Length == 0)
            { Bao("File " + Path.GetFileName(path) + " is a map pack — open a project (or ROM image) first, then import it."); return; }
            var duAn = _duAn; var chotMap = ChotMapNguon(Array.Empty<OlsMap>());
            // Returns null on failure with the reason in loi. nguon is non-null when the .kp
            // carries an OLS project, which limits the import to definitions.
            var kq = KpPack.DocChoNhap(path, _pr.Image, out string loi, out var nguon);
            if (kq == null) { _wb.Log("Could not import map pack " + Path.GetFileName(path) + ": " + loi); Bao("Import map pack — " + Path.GetFileName(path) + ": " + loi); return; }
            // The reason value-writing is blocked is shown in the import dialog, a fixed message
            // when no .ols record is open.
            string loi_g = _hs == null ? "Opened read-only — no .ols record to write values to (open the project with Project ▸ Open…)."
                : LyDoGhi(BeltaNix.App.ViecGhi.SuaTho);
            using var bang = new HopNhapMapPack(path, _pr.Image, kq, loi_g, nguon);
            // The import stops unless the dialog returns OK with a result. The HopNhapMapPackThay
            // hook stands in for ShowDialog.
            if ((HopNhapMapPackThay != null ? HopNhapMapPackThay(bang) : bang.ShowDialog(this)) != DialogResult.OK || bang.KetQua == null) return;
            if (!KiemNguonSua(duAn, chotMap, "Import map pack")) return;
            var p = bang.KetQua;
            // Values are copied only when their box is both checked and enabled.
            bool coCauTruc = bang.CauTruc.Checked, coGiaTri = bang.GiaTri.Checked && bang.GiaTri.Enabled;
            // Stored in a static so the next import dialog starts with the same choice.
            HopNhapMapPack.NhoTranhTrung = bang.TranhTrung.Checked;
            // The parent folder path is trimmed of spaces and of backslashes at both ends, so
            // "\A\B\" becomes "A\B".
            var cha = (bang.ThuMucCha.Text ?? "").Trim().Trim('\\');
            _wb.Log("── Import map pack: " + Path.GetFileName(path) + " · v" + p.PhienBan + " · " + p.SoMapPack + " map" +
                    (p.Offset1 != 0 || p.Offset2 != 0 ? " · offset +" + KetQuaKpPack.DiaChiChuan(p.Offset1) + " −" + KetQuaKpPack.DiaChiChuan(p.Offset2) : ""));
            // The prefix is applied before the duplicate check, so duplicates are compared using
            // the prefixed names.
            p.GanTienTo(bang.TienTo.Text);
            if (bang.TranhTrung.Checked)
            {
                // Duplicates are checked only against maps whose CatOf is 0.
                int bo = p.BoMapTrung(_pr.Maps.Where(m => CatOf(m) == 0), false, bang.BoChu.Checked);
                if (bo > 0) _wb.Log("   Avoid duplicates: " + bo + " duplicate map(s) skipped" + (bang.BoChu.Checked ? " (Ignore texts)" : "") + ".");
            }
            // When every pack map was a duplicate, nothing is written: neither values nor
            // structure.
            if (p.Maps.Count == 0)
            { _wb.Log("   No maps left to import."); Bao("Import map pack: " + Path.GetFileName(path) + " · no new maps (Avoid duplicates)."); return; }
            // Values are copied before the structure, and a failed copy ends the import with no
            // definitions added.
            if (coGiaTri && !NhapGiaTri(p)) return;
            if (coCauTruc)
            {
                // When OlsGhi.NhanMapPack refuses a plain pack (no project inside) for the .ols
                // record, the import stops before any map is added.
                if (_hs != null && nguon == null) { try { OlsGhi.NhanMapPack(_hs, p); } catch (Exception ex) when (ex is InvalidOperationException or ArgumentException) { _wb.Log("⚠ Pack definitions not accepted: " + ex.Message); Bao("Import map pack — " + ex.Message); return; } }
                // Counts taken before adding, so the undo step can record where each new map and
                // folder landed.
                int soDinhNghia = _pr.Maps.Count, soThuMuc = _pr.ThuMuc.Count;
                GanThuMucNhap(p, cha);
                _pr.Maps.AddRange(p.Maps);
                if (nguon != null)
                {
                    var b = new BuocDinhNghia { Nhan = "Import map structure — " + p.Maps.Count + " map(s)" };
                    for (int i = 0; i < p.Maps.Count; i++) b.ThemVaoDanhSach.Add((p.Maps[i], soDinhNghia + i));
                    // Folders created by GanThuMucNhap are listed from last to first, each with
                    // its index.
                    for (int i = _pr.ThuMuc.Count - 1; i >= soThuMuc; i--) b.ThuMucThem.Add((_pr.ThuMuc[i], i));
                    DayBuocDinhNghia(b, true);
                    _wb.Log("   This .kp contains an OLS project. Only map definitions can be imported. The target image was not changed.");
                }
                _wb.Log("   Added " + p.Maps.Count + " map(s) to " + (cha.Length > 0 ? "folder " + cha : "My maps") + (p.SoMapNgoai > 0 && !bang.CaMapNgoai.Checked ? " (" + p.SoMapNgoai + " map(s) outside the image not imported)" : "") + ".");
                if (_hs != null)
                {
                    if (nguon == null) _wb.Log("   " + (p.LyDoKhoaGhi ?? "Pack base check passed — cells of these maps can be edited; Save writes a new .ols file."));
                    _wb.Log("   ⚠ " + CauMapChuaVaoFile(MapChuaVaoFile.Count));
                }
                // The filter is cleared so the rebuilt tree is unfiltered.
                _filter.Text = ""; FillTree();
            }
            CapNhatKhoaGhi(); UpdateStatus();
            Bao("Import map pack: " + Path.GetFileName(path) + (coCauTruc ? " · " + p.Maps.Count + " map" : "") + (coGiaTri ? " · values copied" : "") + "." + (coCauTruc && _hs != null ? " " + CauMapChuaVaoFile(MapChuaVaoFile.Count) : ""));
        }
        /// <summary>
        /// Places the folders and maps of <paramref name="pack"/> in the project's folder tree.
        /// With a parent folder path the pack's folders go under it (created if missing); without one the
        /// pack's root folders map onto the project's matching root folders.
        /// </summary>
        private void GanThuMucNhap(KetQuaKpPack pack, string cha)
        {
            bool coCha = cha.Length > 0;
            // With a parent path, the root for pack folders is that path's folder (created if
            // needed). Without one, it is -1, the tree's top level.
            int goc = coCha ? ThuMucTheoDuong(cha) : -1;
            var dich = new Dictionary<int, int?>();     // pack folder index → project folder index (null = My maps)
            // Recursive, memoized mapping of one pack folder. The parent is resolved first, then
            // the child is found or created under it. buoc counts the depth, so a parent cycle
            // gives up with null once the depth exceeds the folder count.
            int? Dich(OlsThuMuc t, int buoc)
            {
                if (dich.TryGetValue(t.ChiSo, out var d)) return d;
                if (buoc > pack.ThuMuc.Count) return null;   // prevent a parent loop
                int? cha2 = goc;
                if (t.Cha != -1)
                {
                    var cha0 = pack.ThuMuc.FirstOrDefault(x => x.ChiSo == t.Cha);
                    if (cha0 != null) cha2 = Dich(cha0, buoc + 1);
                }
                // Without a parent path, built-in root folders 9000–9002 land on the project's
                // root of the same id, or null when the project has none.
                if (!coCha && t.Cha == -1 && t.IdDungSan is 9000 or 9001 or 9002)
                    d = _pr!.ThuMuc.FirstOrDefault(x => x.Cha == -1 && x.IdDungSan == t.IdDungSan)?.ChiSo;
                else d = cha2 == null ? null : ThuMucCon(cha2.Value, t.Ten, coCha ? 0 : t.IdDungSan);
                return dich[t.ChiSo] = d;
            }
            // Every pack folder is mapped, so folders are created even when no map uses them.
            foreach (var tm in pack.ThuMuc) Dich(tm, 0);
            int root = _pr!.ThuMuc.FirstOrDefault(x => x.IdDungSan == 9000 && x.Cha == -1)?.ChiSo ?? -1;   // "My maps"
            foreach (var m in pack.Maps)
            {
                var tm = pack.ThuMucTrongPack(m);
                // Maps with no pack folder go to the parent-path folder, or else to My maps. An
                // unresolved folder also falls back to My maps, which is -1 if that root is
                // missing.
                m.ThuMuc = tm == null ? (coCha ? goc : root) : (Dich(tm, 0) ?? root);
            }
        }
        /// <summary>
        /// Path <c>"My maps\folder\subfolder"</c> → project folder index (folders created where missing).
        /// </summary>
        private int ThuMucTheoDuong(string duong)
        {
            // Starts at the top level (-1). Each non-empty segment is found or created under the
            // previous one, so "A\\B" walks A then B, and an empty path returns -1.
            int w = -1;
            foreach (var ten in duong.Split('\\', StringSplitOptions.RemoveEmptyEntries))
                w = ThuMucCon(w, ten, 0);
            return w;
        }
        /// <summary>
        /// Child folder of <paramref name="cha"/> with the given name (or built-in id); created if missing.
        /// </summary>
        private int ThuMucCon(int cha, string ten, int id)
        {
            // A non-zero id matches a built-in folder by id. Id 0 matches a user folder by exact
            // name under the same parent.
            var m = _pr!.ThuMuc.FirstOrDefault(x => x.Cha == cha &&
                (id != 0 ? x.IdDungSan == id : x.IdDungSan == 0 && x.Ten == ten));
            if (m == null)
            {
                m = new OlsThuMuc
                {
                    ChiSo = _pr.ThuMuc.Count == 0 ? 0 : _pr.ThuMuc.Max(x => x.ChiSo) + 1,
                    IdDungSan = id, Ten = ten, Cha = cha,
                    DoSau = cha == -1 ? 0 : (_pr.ThuMuc.FirstOrDefault(x => x.ChiSo == cha)?.DoSau ?? -1) + 1
                };
                _pr.ThuMuc.Add(m);
            }
            return m.ChiSo;
        }
        /// <summary>
        /// Folder tree of the Map Editor's open project.
        /// </summary>
        internal IReadOnlyList<OlsThuMuc>? CayThuMuc => _pr?.ThuMuc;
        /// <summary>
        /// Folder path of a map; falls back to the "My maps" folder.
        /// </summary>
        internal string DuongDanThuMuc(OlsMap m)
            => OlsThuMuc.DuongDan(_pr?.ThuMuc, m.ThuMuc)
               ?? _pr?.ThuMuc.FirstOrDefault(t => t.IdDungSan == 9000 && t.Cha == -1)?.TenHien
               ?? "My maps";

        /// <summary>Copies the pack's values into the image as one undoable edit.</summary>
        /// <returns><c>true</c> = values copied; <c>false</c> = nothing changed</returns>
        private bool NhapGiaTri(KetQuaKpPack pack)
        {
            // Values can only be written through an .ols record, so without one nothing changes.
            if (_hs == null) return false;
            var img = _pr!.Image;
            // The whole image is snapshotted first so the edit is one undo step. A write lock
            // raises KhoaGhiException, and the copy is abandoned.
            try { SnapshotRaw(0, img.Length); }
            catch (BeltaNix.App.KhoaGhiException) { return false; }
            int diff;
            // A rejected pack rolls history back to the snapshot, leaving the image unchanged.
            try { diff = OlsGhi.NhapGiaTriMapPack(_hs, pack); }
            catch (Exception ex) when (ex is InvalidOperationException or ArgumentException)
            { TraLaiLichSuTruocBuoc(); _wb.Log("⚠ Pack values not copied: " + ex.Message + " — no byte of the image changed."); Bao("Import map pack — values not copied: " + ex.Message); return false; }
            // When no byte differs, the snapshot is dropped so no empty undo step remains. This
            // still returns true, and the log reports 0 bytes changed.
            if (diff == 0) BoPhieuVuaChup();
            else AfterImageEdit(0, img.Length);
            // The open map's cells are re-read so the grid shows the copied values.
            if (_cur != null) { UseVals(_cur.Read(_pr.Image)); RefreshCells(); }
            _wb.Log("   Pack values copied: " + diff.ToString("N0") + " byte(s) changed.");
            return true;
        }
        #endregion
        #region Change sources
        /// <summary>
        /// Original image of the open project: the first version's image when it has the same size,
        /// else <see cref="OlsProject.Original"/> when it has the same size, else the current image.
        /// </summary>
        private byte[]? AnhGocDuAn()
        {
            if (_pr == null) return null;
            // For example, a 1 MiB current image with a 1 MiB first version uses that version. If
            // the first version's size differs, Original is used when it matches the current size,
            // else the current image.
            if (_pr.Versions.Count > 0 && _pr.Versions[0].Image?.Length == _pr.Image.Length) return _pr.Versions[0].Image;
            return _pr.Original?.Length == _pr.Image.Length ? _pr.Original : _pr.Image;
        }
        /// <summary>
        /// The other open projects as sources of changes to import.
        /// </summary>
        internal List<NguonNhapThayDoi> CacNguonNhapThayDoi()
        {
            var ds = new List<NguonNhapThayDoi>();
            foreach (var duAn in CacDuAn)
            {
                // The working project is not offered as a source for itself.
                if (ReferenceEquals(duAn, DuAnLamViec)) continue;
                // The lambda reads the form's fields (_pr, _tt, CurrentPath) while TrongDuAn runs
                // it for duAn. The map and folder lists are copied with ToList.
                var nguon = this.TrongDuAn<NguonNhapThayDoi>(duAn, () =>
                {
                    // A project with no image yields null, which is dropped below.
                    if (_pr?.Image == null || _pr.Image.Length == 0) return null!;
                    return new NguonNhapThayDoi
                    {
                        Ten = _tt?.DongGanDay ?? Path.GetFileName(CurrentPath ?? "") + " (Original)",
                        Goc = AnhGocDuAn(),
                        Ban = _pr.Image,
                        Maps = _pr.Maps.ToList(),
                        ThuMuc = _pr.ThuMuc.ToList(),
                        TenVersion = _tt?.VersionDangMo ?? "Original",
                        DuAn = duAn,
                        ConNguon = ChotMapNguon(_pr.Maps)
                    };
                });
                if (nguon != null) ds.Add(nguon);
            }
            return ds;
        }
        #endregion
    }
}
