using BeltaNix.App;
using SolbeVel.DinhDang;

namespace SolbeVel.Map;

internal sealed partial class MapEditorForm : Form
{
    /// <summary>Imports a file (optionally one dropped onto the window) as a new project in the project
    ///  store and opens it. When the import dialog picks an existing project, that project is activated
    ///  or opened instead.</summary>
    internal void NhapDuAnMoi(string? file = null, bool tuKeoTha = false)
    {
        using var dlg = new HopNhapDuAn(file, tuKeoTha, _wb, null, HoiCachGhepThay)
        {
            HopTimChecksumThay = HopTimChecksumThay,
        };
        string kho;
        for (;;)
        {
            // A test hook can replace the modal dialog. Cancelling, or having no image loaded,
            // ends the import with nothing written.
            if ((HopNhapDuAnThay?.Invoke(dlg) ?? dlg.ShowDialog(this)) != DialogResult.OK || dlg.Anh == null) return;
            try
            {
                // The source is opened against the hash recorded by the dialog. If the file no
                // longer matches, NguonKhongConKhop is thrown and the loop shows the dialog again.
                using var nguon = ImportProjectProperties.MoNguonDaKiem(dlg.TepChon, dlg.SourceHash);
                HoSoDuAn kq;
                LoadedImage anh;
                // When the dialog picks an existing project, that project is switched to or opened
                // and no new project is created.
                if (dlg.KetQuaTuongTu == HopNhapDuAn.LuaChonTuongTu.MoDuAnCu)
                {
                    var duAn = DuAnCuaDuongDan(dlg.DuAnCuChon);
                    if (duAn != null)
                    {
                        KichHoatDuAn(duAn, true);
                        _wb.Log("Import cancelled — switched to the open project " + System.IO.Path.GetFileName(dlg.DuAnCuChon) + ".");
                        return;
                    }
                    _wb.Log("Import cancelled — opened the project " + System.IO.Path.GetFileName(dlg.DuAnCuChon) + " from the project store.");
                    OpenPath(dlg.DuAnCuChon);
                    return;
                }
                kq = ImportProjectProperties.Create(dlg.Anh, dlg.ImportedProperties, dlg.TepChon, nguon);
                anh = new LoadedImage { Image = kq.Du.Image, Project = kq.Du, Kind = "rignostune" };
                kho = KhoProject.NhapNoiDung(TepDuAn.TaoNoiDung(kq), ".rignostune", dlg.TepChon,
                    kq.Du.Original, anh, null);
                _wb.Log("Imported into the project store (Default): " + System.IO.Path.GetFileName(kho) + " ← " + dlg.TepChon);
                break;
            }
            catch (ImportProjectProperties.NguonKhongConKhop e)
            {
                _wb.Log(e.Message);
                // The dialog is asked to pick the source again, and the loop shows it once more
                // instead of ending the import.
                dlg.YeuCauChonLaiNguon(e.Message);
            }
            catch (Exception e) when (e is IOException or InvalidDataException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
            {
                _wb.Log("Could not create the imported project: " + e.Message);
                // This path returns before OpenPath, so the workspace is left as it was.
                Bao("Could not save the imported project. The current workspace and source are unchanged. " + e.Message);
                return;
            }
        }
        // The new project is opened only after the loop breaks with a stored path. The callback
        // marks it as just created.
        OpenPath(kho, -1, LoaiFile.BinMapPack, true, () =>
        {
            _vuaTao = true;
        });
    }

    /// <summary>Import file → new version: the imported image is added as a new version of the open
    ///  project (.ols or native). Native projects are saved as a .rignostune project; for .ols projects
    ///  Save writes a new .ols file and the open file is left unchanged.
    ///  Returns false when there is no editable project or the project cannot take a new version.</summary>
    internal bool NhapFileThanhVersion(string? file = null)
    {
        var native = _img?.DuAnRieng;
        if (native == null && _hs?.Du == null) return false;
        var ly = native == null ? OlsGhi.LyDoKhongDoiCoVersion(_hs) : null;
        if (ly != null)
        {
            Bao("Import file → new version: " + ly + " Open the file as a separate project instead of adding a version.");
            return false;
        }
        var duAnDich = _duAn;
        var hsDich = _hs;
        OlsProject? duDich = native?.Du ?? _hs!.Du;
        using var dlg = new HopNhapVersion(duDich!, HopNhapVersion.DocMacDinh, native != null);
        if (file != null) dlg.DuongDan.Text = file;
        // Cancelling still returns true. False is kept for "no editable project or cannot take a
        // version".
        if ((HopNhapVersionThay?.Invoke(dlg) ?? dlg.ShowDialog(this)) != DialogResult.OK || dlg.Anh == null) return true;
        // The target project was captured before the modal dialog. If it was closed or reloaded
        // meanwhile, nothing is imported into whatever project is open now.
        if (!_cacDuAn.Contains(duAnDich)
            || !TrongDuAn(duAnDich, () => native == null ? ReferenceEquals(_hs, hsDich) && ReferenceEquals(_hs?.Du, duDich)
                : ReferenceEquals(_img?.DuAnRieng, native) && ReferenceEquals(_pr, duDich)))
        {
            Bao("Import file: the target project was closed or reloaded. Start the import again on the intended project.");
            return true;
        }
        // The captured project is activated before writing, so the new version and the windows
        // that follow belong to it.
        KichHoatDuAn(duAnDich, true);
        var ten = dlg.TenDayDu;
        // The version count before the import is the index of the new version. The version window
        // is opened with that index.
        var soTruoc = duDich!.Versions.Count;
        try
        {
            if (native != null)
            {
                TepDuAn.NhapThanhVersionMoi(native, dlg.Anh.Image, ten, dlg.MoTa.Text ?? "");
                DongBoVersionRieng();
                if (!MoCuaSoVersionRieng(soTruoc)) throw new InvalidOperationException("The imported version could not be opened.");
                _mocProjectRieng = [];
                CapNhatTieuDe();
                UpdateStatus();
                _wb.Log("Import file → native version \"" + ten + "\" (" + System.IO.Path.GetFileName(dlg.DuongDan.Text) + "), now open; source files unchanged.");
                Bao("New version \"" + ten + "\" imported — Save writes a .rignostune project; the source files are kept.");
                return true;
            }
            // snapshot before the write
            var truoc = _hs!.MapTrongFile.ToList();
            // The version-command hold is set up before the .ols write and released only after the
            // undo view is rebuilt.
            Action? huyLenhVersion = GiuNoiQuaLenhVersionOls();
            OlsGhi.NhapThanhVersionMoi(_hs, dlg.Anh.Image, ten, dlg.MoTa.Text ?? "");
            // The snapshot taken before the write lets the map list be shown again with its undo
            // state kept.
            HienLaiGiuHoanTac(truoc);
            huyLenhVersion?.Invoke();
            if (!MoCuaSoVersion(soTruoc)) throw new InvalidOperationException("The imported version could not be opened.");
            // The image differs from the file on disk only in memory until Save writes a new .ols.
            _hs.ThoKhacLucLuu = true;
            CapNhatTieuDe();
            UpdateStatus();
        }
        catch (Exception e) when (e is InvalidOperationException or ArgumentException or InvalidDataException)
        {
            NhatKyLoi.GhiDaXuLy(e, "import file as new version");
            _wb.Log("⚠ Import file → new version: " + e.Message);
            Bao("Could not import as a new version: " + e.Message);
            return true;
        }
        _wb.Log("Import file → new version \"" + ten + "\" (" + System.IO.Path.GetFileName(dlg.DuongDan.Text)
                + "), now open — MIROVIA Tune changes the project in memory — the file on disk changes only on Save"
                + " (a new .ols file is written; the open file is left as is).");
        Bao("New version \"" + ten + "\" from " + System.IO.Path.GetFileName(dlg.DuongDan.Text) + " — Save writes a new .ols file.");
        return true;
    }

    /// <summary>Takes a snapshot of the current project, the chosen maps and the undo/redo stacks; the
    ///  returned check stays true only while the source, the project, the maps and both stacks are
    ///  unchanged.</summary>
    private System.Func<bool> ChotMapNguon(IEnumerable<OlsMap>? maps = null)
    {
        var duAn = _duAn;
        var conAnh = ChotNguonXuat();
        // value edits touch the chosen maps, so the stacks and the map set guard the write.
        var ds = maps?.ToArray() ?? [];
        var undo = _undo.ToArray();
        var redo = _redo.ToArray();
        // The check compares the stacks element by element against the copies. Any undo, redo or
        // new edit made while the dialog is open makes the write refuse.
        return () => conAnh() && TrongDuAn(duAn, () => ds.All(_pr!.Maps.Contains) && _undo.SequenceEqual(undo) && _redo.SequenceEqual(redo));
    }

    /// <summary>The multi-edit dialog for a whole chosen set (the Hexdump popup's "Edit multiple maps..."
    ///  uses this for the maps covered by the current hexdump selection).</summary>
    private void MoSuaNhieuMap(IReadOnlyList<OlsMap> maps)
    {
        if (maps == null || maps.Count == 0) return;
        var duAnSua = _duAn;
        var conNguonSua = ChotMapNguon(maps);
        var soMap = maps.Count;
        (long, long)? khiHienHopThoai() => conNguonSua() ? TrongDuAn(duAnSua, () => _hex?.VungChon) : null;
        using var dlg = new HopSuaNhieuMap(soMap, khiHienHopThoai, _pr?.Maps.Select(x => x.Unit).Where(u => !string.IsNullOrWhiteSpace(u)).Distinct(StringComparer.Ordinal));
        if ((HopSuaNhieuMapThay?.Invoke(dlg) ?? dlg.ShowDialog(this)) != DialogResult.OK) return;
        // The source is checked again after the modal dialog, because the project or stacks may
        // have changed while it was open.
        if (!KiemNguonSua(duAnSua, conNguonSua, "Edit multiple maps")) return;
        dlg.NhoLuaChon();
        if (!dlg.DocChon(out var chon, out var loi)) { Bao("Edit multiple maps: " + loi); return; }
        Bao(SuaNhieuMap(maps, chon));
    }

    /// <summary>Edit multiple maps from the hexdump right-click, on the maps covered by the current
    ///  hexdump selection. No selection / no map → message only.</summary>
    internal void SuaNhieuMapTuHexdump()
    {
        var maps = MapTrongVungChon();
        if (maps.Count == 0)
        {
            Bao(_hex?.VungChon is { } ? "Edit multiple maps — no map lies in the selection." : "Edit multiple maps — nothing is selected in the hexdump.");
            return;
        }
        MoSuaNhieuMap(maps);
    }

    /// <summary>The multi-edit worker: values and properties together, whatever is ticked. Returns the
    ///  outcome message.</summary>
    internal string SuaNhieuMap(IReadOnlyList<OlsMap> maps, SuaNhieuChon chon)
    {
        if (_pr?.Image == null) return "Edit multiple maps: the project has no data.";
        if (!chon.CoPhepGiaTri && !chon.CoPhepThuocTinh) return "Edit multiple maps: no operation is ticked — nothing changed.";
        if (!chon.ApLenMap && !(chon.CoPhepThuocTinh && (chon.ApLenX || chon.ApLenY))) return "Edit multiple maps: Apply on ▸ Map is off — nothing changed.";
        var dn = new BuocDinhNghia { Nhan = maps.Count + " map(s) changed" };
        var cau = new List<string>();
        if (!chon.ApLenMap && chon.CoPhepGiaTri) cau.Add("Apply on ▸ Map is off — map values are not changed.");
        var datSo = chon.DatSo;
        // A negative "set to" value is dropped with a note. The other ticked operations still run.
        if (datSo is < 0) { cau.Add("Set to this decimal value " + datSo.Value + ": negative values change nothing."); datSo = null; }
        int soOMap = 0, soTrucMap = 0;
        // This set is shared across all maps, so an axis shared by several maps is written only
        // once.
        var daÁp = new HashSet<uint>();
        // what Paste from clipboard writes: the clipboard's block (cells, map properties, or both) at the chosen anchor.
        byte[]? MocNguon = Moc;
        KhoiChep? khoi = null;
        int dongDau = 0, cotDau = 0;
        if (chon.DanClip)
        {
            khoi = DocKhoiChep(LayClipboard());
            if (khoi == null) cau.Add("Paste clipboard here: The clipboard holds no compatible copied cells or map properties for this window (plain text is not pasted).");
            else
            {
                dongDau = chon.DanY ?? khoi.Hang0;
                cotDau = chon.DanX ?? khoi.Cot0;
                // Pasting with both X and Y below zero is refused. With exactly one below zero,
                // only axes are pasted, further down.
                if (dongDau < 0 && cotDau < 0) { cau.Add("Paste clipboard here: X and Y cannot both be -1 — nothing pasted."); khoi = null; }
            }
        }
        // When value editing is off or does not apply to maps, this loop is skipped and only
        // properties can change.
        IEnumerable<OlsMap> mapGhi = chon.CoPhepGiaTri && chon.ApLenMap ? maps : [];
        foreach (var m in mapGhi)
        {
            var ten = "map \"" + m.Name + "\"";
            // This is the address as shown to the user, offset by NenDiaChiMap. The range filter
            // compares against it.
            long nghiDia = NenDiaChiMap + (long)m.Addr;
            if (chon.TuDiaChi.HasValue && (nghiDia < chon.TuDiaChi.Value || chon.DenDiaChi is { } den && nghiDia > den))
            { cau.Add(ten + ": outside the address range — skipped."); continue; }
            string? loi = KiemLaiSuaMap(m);
            if (loi != null) { cau.Add(ten + ": not written — " + loi); continue; }
            if (m.Bit || m.ByteLen <= 0) { cau.Add(ten + ": bit map — cannot be edited in bulk yet."); continue; }
            if (m.Float) { cau.Add(ten + ": floating-point map — cannot be edited in bulk yet."); continue; }
            // The bounds are checked in long before the int cast in BlockCopy, so a map reaching
            // past the image end is skipped.
            if ((long)m.Addr + m.ByteLen > _pr.Image.Length) { cau.Add(ten + ": reaches beyond the end of the image — skipped."); continue; }
            var buf = new byte[m.ByteLen];
            Buffer.BlockCopy(_pr.Image, (int)m.Addr, buf, 0, m.ByteLen);
            // Reciprocal maps get a note but still take "Set to original" and paste. Only Set, Add
            // and Round are left out for them.
            if (m.NghichDao && (datSo.HasValue || chon.DatHex.HasValue || chon.Cong.HasValue || chon.LamTron.HasValue))
                cau.Add(ten + ": shows reciprocal values (factor ÷ raw) — Set / Add / Round are not supported for it yet, its cells keep their values.");
            // "Set to original" runs first, so Set, Add, Round and paste all work on the restored
            // bytes.
            if (chon.DatGoc)
            {
                if (MocNguon == null || (long)m.Addr + m.ByteLen > MocNguon.Length || !DuMoc(m.Addr, m.ByteLen))
                    cau.Add(ten + ": the comparison base does not cover this range — Set to original skipped.");
                else
                    Buffer.BlockCopy(MocNguon, (int)m.Addr, buf, 0, m.ByteLen);
            }
            if (!m.NghichDao)
            {
                if (datSo.HasValue) DatMoiO(m, buf, datSo.Value);
                if (chon.DatHex.HasValue) DatMoiO(m, buf, chon.DatHex.Value);
                if (chon.Cong.HasValue) CongMoiO(m, buf, chon.Cong.Value, chon.CongPhanTram);
                if (chon.LamTron is { } ham) LamTronMoiO(m, buf, ham, chon.LamTronChuSo, chon.LamTronGiaTri);
            }
            if (khoi != null && dongDau >= 0 && cotDau >= 0) DanOMoiMap(m, buf, khoi, dongDau, cotDau, cau, ten);
            bool thayDoi = false;
            // Only maps whose bytes really differ are written. An unchanged map adds no undo entry
            // and is not counted.
            for (int i = 0; i < buf.Length; i++) if (_pr.Image[(long)m.Addr + i] != buf[i]) { thayDoi = true; break; }
            if (!thayDoi) cau.Add(ten + ": no cell changed.");
            else
            {
                // A write lock refuses just this map. The loop goes on with the next one.
                try { SearchReplace(m.Addr, buf); soOMap++; }
                catch (KhoaGhiException e) { cau.Add(ten + ": not written — " + e.Message); }
            }
            if (datSo.HasValue && !m.NghichDao)
            {
                if (chon.ApLenX) soTrucMap += DatTruc(m.X, datSo.Value, daÁp, cau, ten + " X axis");
                if (chon.ApLenY) soTrucMap += DatTruc(m.Y, datSo.Value, daÁp, cau, ten + " Y axis");
            }
            if (khoi != null)
            {
                // A negative anchor row or column means the block is pasted onto the axis instead
                // of the cells.
                if (dongDau < 0 || cotDau < 0) soTrucMap += DanTrucMoiMap(m, khoi, dongDau, cotDau, daÁp, cau, ten);
            }
        }
        var ketQua = chon.ApLenMap ? !chon.CoPhepGiaTri ? "Edit multiple maps:"
            : "Edit multiple maps: " + soOMap + "/" + maps.Count + " maps changed"
                + (soTrucMap > 0 ? ", " + soTrucMap + (soTrucMap == 1 ? " axis" : " axes") : "")
                + " (Ctrl+Z: first the step \"" + maps.Count + " map(s) changed\", then one map at a time)."
            : "Edit multiple maps: Apply on ▸ Map is off — only the ticked axes:";
        // map-properties pass
        if (chon.CoPhepThuocTinh) ketQua += " " + SuaThuocTinhNhieuMap(maps, chon, cau, dn);
        // The combined undo step is pushed only when something changed, so a no-op run leaves the
        // undo stack untouched.
        if (soOMap > 0 || soTrucMap > 0 || dn.Khoi != null || dn.Phien.Count > 0 || dn.BoKhoiDanhSach.Count > 0) DayBuocDinhNghia(dn);
        return cau.Count == 0 ? ketQua : ketQua + "  " + string.Join("  ·  ", cau);
    }

    /// <summary>The "Map properties" part of "Edit multiple maps": every ticked property is set on the
    ///  chosen maps of the project itself and on the chosen map definitions of the opened .ols file.
    ///  Notes go into <paramref name="cau"/>, undo data into <paramref name="dn"/>.</summary>
    private string SuaThuocTinhNhieuMap(IReadOnlyList<OlsMap> maps, SuaNhieuChon chon, List<string> cau, BuocDinhNghia dn)
    {
        // ---- the project's own store: the selection first ...
        var chonTrongDuAn = maps.Where(_pr!.Maps.Contains).Distinct().ToList();
        // The write permission is asked only when there are project maps, and a refusal drops all
        // of them with one note.
        var ly = chonTrongDuAn.Count > 0 ? LyDoGhi(ViecGhi.SuaTho) : null;
        if (ly != null) { cau.Add("map properties: " + ly); chonTrongDuAn.Clear(); }
        var moi = new List<string>();
        string? doDapUng = null;   // the first reason one map's own check refuses — named in the outcome
        int rongMoiMap = 0;   // maps that nothing ticked applies to
        foreach (var m in chonTrongDuAn)
        {
            var loi = KiemTinhMapPhien(m, true, null, chon, out var tt);
            // A map with nothing applicable is counted, so the unit-conversion note can report how
            // many were not converted.
            if (loi == null && TrongRong(tt)) { rongMoiMap++; continue; }   // nothing ticked applies to it
            // The deep copy is taken before the change. The (before, after) pair becomes the undo
            // data for this map.
            var cu = m.SaoNong();
            loi ??= SuaThuocTinhMapPhien(m, tt);
            if (loi != null) { doDapUng ??= "'" + m.Name + "': " + loi; continue; }
            dn.Phien.Add((m, cu, m.SaoNong()));
            LamMoiKhungSauDinhNghia(m);
            moi.Add(m.Name);
        }
        // ---- ... then the definition file of the opened .ols image, if any
        var chonNgoaiDuAn = _hs == null ? [] : maps.Where(m => !_pr.Maps.Contains(m))
            .Select(m => m.RecordAt).Distinct().OrderByDescending(x => x).ToList();
        // A negative RecordAt marks a map with no record in the .ols file, so its properties
        // cannot be stored there.
        int chuaLuu = maps.Count(m => !_pr.Maps.Contains(m) && m.RecordAt < 0);
        if (chonNgoaiDuAn.Count > 0 && OlsGhi.LyDoKhongSuaBanGhi(_hs!) is { } lyOls) { cau.Add("map properties: " + lyOls); chonNgoaiDuAn.Clear(); }
        // The block before the edit is kept, so the difference from the block after the edits is
        // the undo data.
        var anhCu = chonNgoaiDuAn.Count > 0 ? OlsGhi.KhoiHienTai(_hs!) : null;
        var truocOls = chonNgoaiDuAn.Count > 0 ? _hs!.MapTrongFile.ToList() : null;
        bool coBen = false, coApp = false;
        foreach (var r in chonNgoaiDuAn)
        {
            var cu = _hs!.Du.Maps.FirstOrDefault(x => x.RecordAt == r);
            if (cu == null) continue;
            var bgCu = _hs.Du.BanGhiMap?.Find(b => b.ViTri == r);
            bool cuLeading = bgCu?.CoOLeading == true;
            // The Leading note is given only for records that have no Leading slot to take the
            // value.
            if (chon.Leading.HasValue && !cuLeading) coBen = true;
            var loiOls = KiemTinhMapPhien(cu, cuLeading, bgCu, chon, out var ttOls);
            if (loiOls == null && TrongRong(ttOls)) { rongMoiMap++; continue; }
            loiOls ??= SuaThuocTinhMapApp(cu, ttOls, out _);
            if (loiOls != null) { doDapUng ??= "'" + cu.Name + "': " + loiOls; continue; }
            moi.Add(cu.Name);
            coApp = true;
        }
        if (coApp)
        {
            // The .ols undo data is stored only when at least one record changed.
            dn.Khoi = OlsGhi.SoKhoi(anhCu, OlsGhi.KhoiHienTai(_hs!));
            HienLaiGiuHoanTac(truocOls);
        }
        else if (moi.Count > 0) FillTree();
        if (coBen) cau.Add("Leading: this project format stores no Leading per map — not changed.");
        var dc = chon.DoiDonVi is { } p ? HopSuaNhieuMap.CHUYEN_DON_VI[p]
            : chon.DoiHeSo is { } q ? HopSuaNhieuMap.CHUYEN_HE_SO[q]
            : default(HopSuaNhieuMap.ChuyenDonVi);
        if (dc.Nguon != null && rongMoiMap > 0) cau.Add(dc.KhongDoi ? "Convert " + dc.Nguon + " to " + dc.Dich + " changes nothing." : rongMoiMap + " map(s) do not use " + dc.Nguon + " in the map or in a ticked axis — not converted.");
        if (doDapUng != null) cau.Add(doDapUng);
        if (chuaLuu > 0) cau.Add(chuaLuu + " map(s) not defined in the file (A2L, map pack, auto-detected…) — their properties are not stored in the .ols.");
        return moi.Count == 0 ? "no map definition changed." : "properties of " + moi.Count + (moi.Count == 1 ? " map" : " maps") + " changed" + (coApp ? " — Save writes them to the project." : ".");
    }

    /// <summary>Unit conversion on a map's properties: when the map's unit (and, for each ticked axis, the
    ///  axis unit) equals the source unit, the factor is scaled by K, the offset is scaled by K and shifted
    ///  by C, and the unit becomes the target unit.</summary>
    private static void ApChuyenDonVi(HopSuaNhieuMap.ChuyenDonVi c, OlsMap m, ThuocTinhMap tt, SuaNhieuChon chon, bool map = true)
    {
        bool Khop(string u) => string.Equals(u, c.Nguon, StringComparison.OrdinalIgnoreCase);
        // Identity or unfinished conversions leave the properties untouched.
        if (c.KhongDoi || c.ChuaDo) return;
        // The unit, factor and offset are taken from the pending values first, and from the map
        // only when nothing is pending. For example, with K = 1.8 and C = 32, a factor of 0.1
        // becomes 0.18 and an offset of 10 becomes 10·1.8+32 = 50.
        if (map && Khop(tt.DonVi ?? m.Unit)) { tt.HeSo = (tt.HeSo ?? m.Factor) * c.K; tt.DoDoi = (tt.DoDoi ?? m.Offset) * c.K + c.C; tt.DonVi = c.Dich; }
        foreach (var (bat, truc, laX) in (System.ReadOnlySpan<(bool, OlsAxis?, bool)>)[(chon.ApLenX, m.X, true), (chon.ApLenY, m.Y, false)])
        {
            if (!bat || truc == null) continue;
            var donVi = (laX ? tt.X : tt.Y)?.DonVi ?? truc.Unit;
            if (!Khop(donVi)) continue;
            // The axis entry is created only when the axis unit matches, so unmatched axes stay
            // null and count as empty.
            var z = laX ? tt.X ??= new ThuocTinhTruc() : tt.Y ??= new ThuocTinhTruc();
            z.HeSo = (z.HeSo ?? truc.Factor) * c.K; z.DoDoi = (z.DoDoi ?? truc.Offset) * c.K + c.C; z.DonVi = c.Dich;
        }
    }

    /// <summary>
    /// TrongRong is true when no property, axis included, has a pending value. Such a map needs no
    /// write.
    /// </summary>
    private static bool TrongRong(ThuocTinhMap t) => t.Ten == null && t.DonVi == null && t.Id == null && t.MoTa == null && t.ChuThich == null
        && t.HeSo == null && t.DoDoi == null && t.DiaChi == null && t.Cot == null && t.Hang == null && t.ToChuc == null && t.CoDau == null && t.Delta == null && t.Precision == null
        && t.CoSo == null && t.BenPhai == null && t.CheDoXem == null && t.ThuMuc == null && t.Kieu == null && t.VungMin == null && t.VungMax == null && t.Leading == null && t.Marker == null
        && TrucRong(t.X) && TrucRong(t.Y);
    private static bool TrucRong(ThuocTinhTruc? t) => t == null || (t.Ten == null && t.DonVi == null && t.HeSo == null && t.DoDoi == null && t.DiaChi == null && t.ToChuc == null
        && t.CoDau == null && t.NguocChieu == null && t.Precision == null && t.CoSo == null && t.Nguon == null);

    /// <summary>For a value organisation code of one of the pairs 2/3, 4/5 and 6/7, the member of that pair
    ///  chosen by <paramref name="loHi"/>; null for any other code.</summary>
    private static uint? DoiEndian(uint toChuc, bool loHi) => toChuc switch
    {
        2 or 3 => (uint)(loHi ? 3 : 2),
        4 or 5 => (uint)(loHi ? 5 : 4),
        6 or 7 => (uint)(loHi ? 7 : 6),
        _ => null,
    };

    /// <summary>Rounds each cell's engineering value with the chosen rounding function and writes the raw
    ///  value back, clamped to the cell size.</summary>
    internal static void LamTronMoiO(OlsMap m, byte[] buf, int ham, int chuSo, double giaTri)
    {
        for (int i = 0; i < m.Count; i++)
        {
            int ofs = i * m.Elem;
            double v = m.VatLy(Raw.Get(buf, ofs, m.Elem, m.Be, m.Signed));
            double r = HopLamTron.ApDung(ham, v, chuSo, giaTri);
            // Cells that rounding leaves unchanged are never rewritten, so their raw bytes stay
            // bit-for-bit as they were. That holds even when the engineering value would not
            // convert back to the same raw value.
            if (r != v)   // unchanged by rounding: the cell is left alone
            {
                double raw = OlsMap.VeTho(m.ThoTuGiaTri(r));
                // Clamping to ±9.2e18 before the cast keeps the conversion in range, since casting
                // an out-of-range double to long gives an undefined value. Raw.Clamp then fits the
                // value to the cell's byte width and signedness.
                long l = raw >= 9.2e18 ? long.MaxValue : raw <= -9.2e18 ? long.MinValue : (long)raw;
                Raw.Set(buf, ofs, m.Elem, m.Be, Raw.Clamp(l, m.Elem, m.Signed));
            }
        }
    }
}
