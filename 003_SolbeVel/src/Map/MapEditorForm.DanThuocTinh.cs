/*
 * Pastes copied map properties, and optionally cell and axis values, onto one or several maps, and
 * runs the "copy memory ranges" dialog. Maps created this session, or any map in a standalone
 * project, are edited in memory under an undo step. Maps defined as records in the open .ols are
 * rewritten one record at a time, from the highest record offset down. Value pasting copies the
 * target's current bytes from the image, writes raw values into that copy, and calls SearchReplace
 * only if some byte differs. The range dialog converts between displayed addresses (project base
 * plus file offset) and file offsets. It recomputes the target end and the byte difference on
 * every input change.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;
using BeltaNix.App;

namespace SolbeVel.Map;

internal sealed partial class MapEditorForm
{
    // Sau khi đổi định nghĩa map: vẽ lại khung của map đó, và nếu là khung đang làm thì cả mặt 3D/đồ thị.
    void LamMoiKhungSauDinhNghia(OlsMap m)
    {
        // A map with no pane has nothing to redraw, so the method returns before touching the 3D
        // view or the graph.
        MapPane? p = PaneFor(m);
        if (p is null) return;
        // Whether the pane was filled is read before clearing its cached values, so only a pane
        // that was showing data is refilled, and not while collapsed.
        bool daDo = p.Filled;
        p.Vals = null; p.Filled = false;
        PaneTitle(p);
        if (daDo && !p.Collapsed) FillPane(p);
        if (!ReferenceEquals(p, _active)) return;
        // For the active pane, the values come from the refill above, or are read fresh from the
        // image when the pane was not refilled.
        _vals = p.Vals ??= m.Read(_pr!.Image);
        // The 3D surface is rebuilt now only if it is visible; otherwise the stale flag stays set.
        _stale3d = true;
        if (MatDangHien)
        {
            _s3d!.SetMap(m, _vals, GocMapDangLam(), MienMocDoThi);
            _stale3d = false;
            DatConTroLat(null);
        }
        if (DoThiDangHien) CapNhatDoThi();
        CapNhatKhungDoi();
    }

    // --- dán thuộc tính lên nhiều map ----------------------------------------

    internal string DanThuocTinhNhieuMap(GoiThuocTinhMap g, IReadOnlyList<OlsMap> maps)
    {
        // A null or empty list returns this message without changing anything.
        if (maps is null || maps.Count == 0) return "Paste map properties — no map touches the selection.";
        // The package is serialized once, so each target below works on its own deserialized copy
        // of g.
        string json = JsonSerializer.Serialize(g);
        var ghiChu = new List<string>();
        // Ghi collects distinct non-empty notes in first-seen order; they are appended to the
        // final message.
        void Ghi(string? s) { if (!string.IsNullOrEmpty(s) && !ghiChu.Contains(s)) ghiChu.Add(s); }
        // In a standalone project every map counts as a session map, so TrongFile and BoQua are
        // false for all of them.
        bool TrongPhien(OlsMap m) => LaMapTaoTrongPhien(m) || LaProjectRieng;
        bool TrongFile(OlsMap m) => !TrongPhien(m) && _hs!.LaMapTrongFile(m);
        bool BoQua(OlsMap m) => !TrongPhien(m) && (_hs is null || !_hs.LaMapTrongFile(m));
        // Sorted record offsets of every file-defined map; it is taken before and after writing so
        // old maps can be matched to their rewritten replacements by rank.
        List<int> ThuTuBanGhi() => _hs!.Du.Maps.Where(x => _hs.LaMapTrongFile(x))
            .Select(x => x.RecordAt).OrderBy(x => x).ToList();
        long DaiAnh() => _pr?.Image?.Length ?? long.MaxValue;

        var doi = new List<string>();
        int daGiong = 0;
        string? loiDau = null;
        // Ghi bản ghi từ cuối file lên: sửa một bản ghi không dời vị trí các bản ghi đứng trước.
        List<int> banGhi = _hs is null ? new List<int>()
            : maps.Where(TrongFile).Select(m => m.RecordAt).Distinct().OrderByDescending(x => x).ToList();
        // Counted over the raw list, so a map passed twice is counted twice.
        int boQua = maps.Count(BoQua);
        if (banGhi.Count > 0)
        {
            // A reason against editing records aborts the whole paste before any map, session maps
            // included, is changed.
            string? lyDo = OlsGhi.LyDoKhongSuaBanGhi(_hs!);
            if (lyDo is not null) return "Paste map properties — " + lyDo;
        }
        List<int>? thuTuTruoc = banGhi.Count > 0 ? ThuTuBanGhi() : null;
        // In a standalone project one undo step gathers a before and after clone of each changed
        // session map.
        BuocDinhNghia? buoc = LaProjectRieng ? new BuocDinhNghia { Nhan = "Paste map properties" } : null;

        foreach (OlsMap p in maps.Where(TrongPhien).Distinct())
        {
            var q = JsonSerializer.Deserialize<GoiThuocTinhMap>(json)!;
            Ghi(BoThuMucKhacDuAn(q) + BoChuaHoTro(q, p, DaiAnh()));
            ThuocTinhMap? tt = ThuocTinhTuGoi(q, p, DaiAnh(), true);
            // A null result means nothing differs, so the map counts as already having these
            // properties.
            if (tt is null) { daGiong++; continue; }
            OlsMap? truoc = buoc is null ? null : p.SaoNong();
            string? loi = SuaThuocTinhMapPhien(p, tt);
            // Only the first error is kept for the message; the failing map is skipped and the
            // loop goes on.
            if (loi is not null) { loiDau ??= "'" + p.Name + "': " + loi; continue; }
            if (truoc is not null) buoc!.Phien.Add((p, truoc, p.SaoNong()));
            LamMoiKhungSauDinhNghia(p);
            doi.Add(p.Name);
        }

        // The snapshot is taken before any record is rewritten; its TrongFile part is handed to
        // HienLaiGiuHoanTac.
        MocDinhNghia? moc = banGhi.Count > 0 ? ChupMocDinhNghia(null, false) : null;
        bool daGhiFile = false;
        foreach (int rec in banGhi)
        {
            // The map is looked up again by record offset on each pass, because rewriting a record
            // replaces the map object.
            OlsMap? y = _hs!.Du.Maps.FirstOrDefault(x => x.RecordAt == rec);
            if (y is null) continue;
            var z = JsonSerializer.Deserialize<GoiThuocTinhMap>(json)!;
            Ghi(BoThuMucKhacDuAn(z) + BoChuaHoTro(z, y, DaiAnh()));
            ThuocTinhMap? tt = ThuocTinhTuGoi(z, y, DaiAnh(), false);
            if (tt is null) { daGiong++; continue; }
            string? loi = SuaThuocTinhMapApp(y, tt, out _);
            if (loi is not null) { loiDau ??= "'" + y.Name + "': " + loi; continue; }
            doi.Add(y.Name);
            daGhiFile = true;
        }

        // After a file write the view is redrawn with undo kept; with only session changes, just
        // the tree and title are refreshed.
        if (daGhiFile) HienLaiGiuHoanTac(moc?.TrongFile);
        else if (doi.Count > 0) { FillTree(); CapNhatTieuDe(); }
        if (buoc is not null && buoc.Phien.Count > 0) DayBuocDinhNghia(buoc, true);

        // Values are pasted only after all property edits, so each target's address and layout are
        // already the new ones.
        if (g.Chon.GiaTri && g.GiaTriO is not null)
        {
            // Bản ghi đã ghi lại thì map cũ bị thay: tìm map mới theo thứ tự bản ghi trước/sau.
            List<int>? thuTuSau = thuTuTruoc is not null ? ThuTuBanGhi() : null;
            foreach (OlsMap m0 in maps)
            {
                // A file map is found by rank: with old order [0x40, 0x90, 0x120] and new order
                // [0x40, 0x98, 0x128], the map first at 0x90 has rank 1, so the target is the map
                // now at 0x98.
                OlsMap? dich = TrongPhien(m0) ? m0
                    : _hs is not null ? _pr?.Maps.Find(x =>
                    {
                        int i = thuTuTruoc?.IndexOf(m0.RecordAt) ?? -1;
                        return i >= 0 && thuTuSau is not null && i < thuTuSau.Count
                            && x.RecordAt == thuTuSau[i] && _hs.LaMapTrongFile(x);
                    }) : null;
                if (dich is null) continue;
                // Every matched target gets values, including maps whose properties were
                // unchanged, and its name is listed once.
                Ghi(DanGiaTri(g, dich));
                if (!doi.Contains(dich.Name)) doi.Add(dich.Name);
            }
        }

        // At most five names are listed; with seven changed maps the first five are followed by ",
        // …".
        string n = doi.Count == 0 ? "Paste map properties — no map was changed."
            : "Pasted the properties of '" + g.Nguon + "' onto " + doi.Count + (doi.Count == 1 ? " map" : " maps")
              + " (" + string.Join(", ", doi.Take(5)) + (doi.Count > 5 ? ", …" : "") + ")"
              + (daGhiFile || LaProjectRieng ? " — Save writes them to the project." : ".");
        if (daGiong > 0) n += " " + daGiong + " already had these properties.";
        if (boQua > 0)
            n += " " + boQua + " not defined in the file (A2L, map pack, auto-detected…) skipped — their properties are not stored in the .ols.";
        if (loiDau is not null) n += " Not changed: " + loiDau;
        return n + string.Concat(ghiChu);
    }

    // Dán giá trị ô (và trục) đã chép vào map đích. Trả về ghi chú để nối vào câu báo, hoặc null.
    string? DanGiaTri(GoiThuocTinhMap g, OlsMap? m)
    {
        TuyChonGoi c = g.Chon;
        // Returns null when values were not chosen, none were copied, or there is no target.
        if (!c.GiaTri || g.GiaTriO is null || m is null) return null;
        string? khoa = KiemLaiSuaMap(m);
        if (khoa is not null) return " Contents not written to '" + m.Name + "': " + khoa;
        // Axes are handled first and on their own; their notes ride along on every later return.
        string? truc = DanGiaTriTruc(g, m.X, g.GiaTriX, c.DuLieuX, "X") + DanGiaTriTruc(g, m.Y, g.GiaTriY, c.DuLieuY, "Y");
        if (truc == "") truc = null;
        if (!c.DuLieuMap) return truc;
        if (m.Bit || m.Float || m.NghichDao || m.KhongDocDuoc is not null)
            return " Contents not pasted onto '" + m.Name + "': floating-point, bit or reciprocal target maps are not supported yet." + truc;
        if (m.Factor == 0d) return " Contents not pasted onto '" + m.Name + "': its factor is 0." + truc;
        // The end check adds in long, so a large address plus length cannot wrap around.
        if (_pr?.Image is null || (long)m.Addr + m.ByteLen > _pr.Image.Length)
            return " Contents not pasted: '" + m.Name + "' reaches beyond the image." + truc;
        // The replacement value applies only in mode 0 (Absolute); in other modes this note is
        // added and the value is ignored.
        if (c.GiaTriThay.HasValue && c.GiaTriKieu != 0)
            truc = " The replacement value ('If something is pasted, use this value instead') is used with Absolute only — ignored." + truc;
        if (c.GiaTriKieu != 0 && g.GiaTriGoc is null)
            return " Contents not pasted: Difference / Percentual need the original values of the source map, which this project does not have." + truc;

        var moi = new byte[m.ByteLen];
        // The buffer starts as the target's current bytes, so cells that are not pasted keep their
        // contents.
        Buffer.BlockCopy(_pr.Image, (int)m.Addr, moi, 0, m.ByteLen);
        double[,]? cu = c.GiaTriKieu != 0 ? m.Read(_pr.Image) : null;
        // Only the overlap of the source grid and the target grid is visited.
        int hang = Math.Min(g.GiaTriHang, m.Rows), cot = Math.Min(g.GiaTriCot, m.Cols);
        int dan = 0;
        for (int r = 0; r < hang; r++)
            for (int k = 0; k < cot; k++)
            {
                // The source index uses the source column count: with 4 source columns, row 1
                // column 2 is o = 6.
                int o = r * g.GiaTriCot + k;
                if (o >= g.GiaTriO.Length) continue;
                // Unless "Even unchanged" is on, only cells flagged as changed in GiaTriDoi are
                // pasted.
                if (!c.ChepCaKhongDoi && !(g.GiaTriDoi is not null && o < g.GiaTriDoi.Length && g.GiaTriDoi[o])) continue;
                double v = c.GiaTriThay is { } thay && c.GiaTriKieu == 0 ? thay : g.GiaTriO[o];
                // Difference mode adds the source's change: original 10, copied 12, target 50
                // gives 52.
                if (c.GiaTriKieu == 1) v = cu![r, k] + (v - g.GiaTriGoc![o]);
                else if (c.GiaTriKieu == 2)
                    v = cu![r, k] * (g.GiaTriGoc![o] == 0d ? (v == 0d ? 1 : 2) : v / g.GiaTriGoc[o]);
                if (!double.IsFinite(v)) continue;
                // Physical to raw is (v - Offset) / Factor: Factor 0.5, Offset 0, v 12.3 gives
                // 24.6, which ThoContents truncates to 24.
                double tho = ThoContents((v - m.Offset) / m.Factor);
                // Values beyond ±9e18 are skipped, since they cannot be converted to a long.
                if (!double.IsFinite(tho) || Math.Abs(tho) > 9e18) continue;
                // The cell index times the element size gives the byte offset inside the map; Be
                // selects the byte order.
                Raw.Set(moi, m.Cell(r, k) * m.Elem, m.Elem, m.Be, (long)tho);
                dan++;
            }
        // Zero pasted cells means the filters above excluded every cell.
        if (dan == 0)
            return " Contents: no cell to paste (Even unchanged is off and no source cell differs from the original)." + truc;

        bool khac = false;
        for (int s = 0; s < moi.Length && !khac; s++) khac = _pr.Image[(long)m.Addr + s] != moi[s];
        if (!khac) return " Contents: the values of '" + m.Name + "' were already equal." + truc;
        // The whole map buffer is passed to SearchReplace; a write lock ends the paste with its
        // message.
        try { SearchReplace(m.Addr, moi); }
        catch (KhoaGhiException ex) { return " Contents not written to '" + m.Name + "': " + ex.Message + truc; }
        return " Contents: " + dan + " cells pasted into '" + m.Name + "' (Ctrl+Z undoes)." + truc;
    }

    // Giá trị thô: gần số nguyên (lệch < 0.01) thì làm tròn, không thì cắt phần lẻ.
    internal static double ThoContents(double x)
    {
        double tron = Math.Round(x);
        return Math.Abs(x - tron) < 0.01 ? tron : Math.Truncate(x);
    }

    /// <summary>
    /// Returns an empty string when there is nothing to do or no byte changes, so the concatenation
    /// in DanGiaTri adds nothing.
    /// </summary>
    string DanGiaTriTruc(GoiThuocTinhMap g, OlsAxis? a, double[]? nguon, bool tich, string ten)
    {
        TuyChonGoi c = g.Chon;
        if (!tich || nguon is null || a is null) return "";
        // This guard is why the loop below needs no changed-cell filter and no mode arithmetic.
        if (c.GiaTriKieu != 0 || !c.ChepCaKhongDoi || c.GiaTriThay.HasValue)
            return " " + ten + "-axis values not pasted: only Absolute with Even unchanged (and no replacement value) is supported for axes yet.";
        if (a.Nhung || a.DataSrc != 1 || a.Float || a.Guong || a.Factor == 0d || a.Elem < 1 || a.Count < 1)
            return " " + ten + "-axis values not pasted: the target axis is not a plain ROM axis (embedded, calculated, mirrored or floating-point).";
        long dau = a.Addr;
        // The span runs from the first point to the end of the last: Count 8, Buoc 2, Elem 2 gives
        // 7 * 2 + 2 = 16 bytes.
        long dai = (long)(a.Count - 1) * a.Buoc + a.Elem;
        if (_pr?.Image is null || dau < 0 || dau + dai > _pr.Image.Length)
            return " " + ten + "-axis values not pasted: the axis lies outside the image.";
        var moi = new byte[dai];
        Buffer.BlockCopy(_pr.Image, (int)dau, moi, 0, (int)dai);
        // Only the first min(source points, axis points) are written; the remaining points keep
        // their bytes.
        int so = Math.Min(nguon.Length, a.Count);
        for (int j = 0; j < so; j++)
        {
            double tho = ThoContents((nguon[j] - a.Offset) / a.Factor);
            if (double.IsFinite(tho) && !(Math.Abs(tho) > 9e18))
                Raw.Set(moi, j * a.Buoc, a.Elem, a.Be, (long)tho);
        }
        bool khac = false;
        for (int l = 0; l < moi.Length && !khac; l++) khac = _pr.Image[dau + l] != moi[l];
        if (!khac) return "";
        try { SearchReplace(dau, moi); }
        catch (KhoaGhiException ex) { return " " + ten + "-axis values not written: " + ex.Message; }
        return " " + ten + "-axis: " + so + " points pasted.";
    }

    internal string DanThuocTinhMap(GoiThuocTinhMap g, OlsMap? mapDich = null, bool quyenDaKiem = false)
    {
        OlsMap? b = mapDich ?? _cur;
        // Without an explicit target, the current map is used only while the map window page is
        // shown.
        if (b is null || mapDich is null && _page == 0)
            return "Paste map properties — open the map window to paste into.";
        if (_pr?.Maps.Contains(b) != true)
            return "Paste map properties — the target map no longer belongs to the active project.";
        // Session maps skip the .ols checks below; all other maps need an .ols project, a record
        // of their own and permission to edit records.
        bool trongPhien = LaMapTaoTrongPhien(b) || LaProjectRieng;
        if (!trongPhien)
        {
            if (_hs is null)
                return "Paste map properties — the open file is not an .ols project; there is no map record to write.";
            if (!_hs.LaMapTrongFile(b))
                return "Paste map properties — map '" + b.Name + "' is not defined in the file (A2L, map pack, auto-detected…): its properties are not stored in the .ols.";
            string? lyDo = OlsGhi.LyDoKhongSuaBanGhi(_hs);
            if (lyDo is not null) return "Paste map properties — " + lyDo;
        }
        long dai = _pr?.Image?.Length ?? long.MaxValue;
        string ghiChu = BoThuMucKhacDuAn(g) + BoChuaHoTro(g, b, dai);
        ThuocTinhMap? tt = ThuocTinhTuGoi(g, b, dai, trongPhien);
        bool coGiaTri = g.Chon.GiaTri && g.GiaTriO is not null;
        // When the properties are equal and no values were copied, nothing is changed.
        if (tt is null && !coGiaTri)
            return "Paste map properties — nothing to change: the copied properties already equal those of '" + b.Name + "'." + ghiChu;
        // The message uses the name the map had before the edit.
        string ten = b.Name;
        if (tt is null)
            return "Pasted the contents of '" + g.Nguon + "' onto '" + ten + "'." + DanGiaTri(g, b) + ghiChu;
        if (trongPhien)
        {
            // The undo snapshot covers just this map and is closed into a step only after the edit
            // succeeds.
            MocDinhNghia moc = ChupMocDinhNghia(new[] { b }, false);
            string? loi = SuaThuocTinhMapPhien(b, tt);
            if (loi is not null) return "Paste map properties — " + loi;
            BuocDinhNghia buoc = DongMocDinhNghia(moc, "1 map(s) changed", false);
            SauSuaMapPhien(b);
            DayBuocDinhNghia(buoc, quyenDaKiem);
        }
        else
        {
            MocDinhNghia moc = ChupMocDinhNghia(null, true);
            string? loi = SuaThuocTinhMapApp(b, tt, out var moi);
            if (loi is not null) return "Paste map properties — " + loi;
            SauSuaThuocTinhMap(moi, moc, "1 map(s) changed", quyenDaKiem, true);
            // Rewriting the record yields a new map object; the project's map at that record is
            // looked up so values go to the live object, falling back to moi.
            b = _pr?.Maps.Find(x => x.RecordAt == moi.RecordAt && _hs!.LaMapTrongFile(x)) ?? moi;
        }
        string? giaTri = coGiaTri ? DanGiaTri(g, b) : null;
        return "Pasted the properties of '" + g.Nguon + "' onto '" + ten + "'"
            + (trongPhien && !LaProjectRieng ? " (this session only)." : " — Save writes them to the project.")
            + giaTri + ghiChu;
    }

    /// <summary>
    /// A closed, disposed dialog reads as null, so callers never use it.
    /// </summary>
    internal HopChepVungNho? HopChepVungNho =>
        _hopChepVung is { IsDisposed: false } h ? h : null;

    // --- phải: copy memory ranges ------------------------------------------

    internal void MoChepVungNho()
    {
        if (_pr is null || _pr.Image.Length == 0)
        {
            Bao("Copy memory ranges — no file is open."); return;
        }
        // Only one dialog exists at a time; a second request brings the open one forward.
        if (HopChepVungNho is { } dang) { dang.Activate(); return; }

        var h = new HopChepVungNho();
        var cacDuAn = CacDuAnCoAnh().Select(
            d => new DuAnTrongHop(d, TenDuAnTrongHop(d))).ToArray();
        h.NguonDuAn.Items.AddRange(cacDuAn);
        h.DichDuAn.Items.AddRange(cacDuAn);
        bool coDuAnKhac = cacDuAn.Length > 1;
        // The other-project options are enabled only when more than one project has an image.
        h.NguonDuAnKhac.Enabled = h.DichDuAnKhac.Enabled = coDuAnKhac;
        // Defaults: the whole image of the current project as source, with target start 0, both
        // shown in displayed addresses.
        h.NguonTu.Text = ChuDiaChiVung(0, _duAn);
        h.NguonDen.Text = ChuDiaChiVung(_pr.Image.Length - 1, _duAn);
        h.DichTu.Text = ChuDiaChiVung(0, _duAn);
        if (coDuAnKhac)
        {
            h.DichDuAnKhac.Checked = true; h.DichDuAn.Enabled = true;
            // With several projects, the first project that is not the current one is preselected
            // as the target.
            h.DichDuAn.SelectedIndex = Array.FindIndex(cacDuAn, x => !ReferenceEquals(x.DuAn, _duAn));
        }

        h.NguonDuAnKhac.CheckedChanged += (_, _) =>
        { h.NguonDuAn.Enabled = h.NguonDuAnKhac.Checked;
            // Ticking "other" for the source clears the selection, so until a project is picked,
            // DuAnChepVung returns null and the dialog shows no range.
            if (h.NguonDuAnKhac.Checked) h.NguonDuAn.SelectedIndex = -1; CapNhatChepVung(); };
        h.DichDuAnKhac.CheckedChanged += (_, _) =>
        { h.DichDuAn.Enabled = h.DichDuAnKhac.Checked;
            if (h.DichDuAnKhac.Checked && h.DichDuAn.SelectedIndex < 0) h.DichDuAn.SelectedIndex = -1;
            CapNhatChepVung(); };
        h.NguonDuAn.SelectedIndexChanged += (_, _) => CapNhatChepVung();
        h.DichDuAn.SelectedIndexChanged += (_, _) => CapNhatChepVung();
        foreach (var o in new[] { h.NguonTu, h.NguonDen, h.DichTu })
            // TextChanged thay vì KeyUp: đổi bằng chuột/dán cũng cập nhật ngay.
            o.TextChanged += (_, _) => CapNhatChepVung();
        h.NguonTuConTro.Click += (_, _) => LayConTroChepVung(0);
        h.NguonDenConTro.Click += (_, _) => LayConTroChepVung(1);
        h.DichTuConTro.Click += (_, _) => LayConTroChepVung(2);
        h.TuDong.Click += (_, _) => TimDichChepVung();
        h.ChepVaoClipboard.Click += (_, _) => ChepVungVaoClipboard();
        // Copying into the target runs through GiayPhepApp.ChayLenh, which is given Bao for its
        // messages.
        h.ChepSangDich.Click += (_, _) => GiayPhepApp.ChayLenh(
            "Copy memory ranges", ChepVungSangDich, Bao);
        // The field is cleared only if it still refers to this dialog.
        h.FormClosed += (_, _) => { if (ReferenceEquals(_hopChepVung, h)) _hopChepVung = null; };

        _hopChepVung = h;
        CapNhatChepVung();
        // When the HienHopChepVungThay hook is set, it shows the dialog instead of the modeless
        // Show.
        if (HienHopChepVungThay is { } hienThay) hienThay(h); else h.Show(this);
    }

    DuAnMo[] CacDuAnCoAnh()
    {
        if (_cacDuAn.Count == 0) return [_duAn];
        // Each project is checked in its own context, and only those with a non-empty image are
        // kept.
        return _cacDuAn.Where(d => TrongDuAn(d, () => _pr is not null && _pr.Image.Length != 0)).ToArray();
    }

    string TenDuAnTrongHop(DuAnMo d)
        => TrongDuAn(d, () => _tt?.DongGocCay ?? Path.GetFileName(_pr!.Path) + " (Original)")
         + (ReferenceEquals(d, _duAn) ? " (Current version)" : "");

    DuAnMo? DuAnChepVung(bool nguon)
    {
        HopChepVungNho? h = HopChepVungNho;
        if (h is null) return null;
        var chon = nguon ? h.NguonDuAnKhac : h.DichDuAnKhac;
        var combo = nguon ? h.NguonDuAn : h.DichDuAn;
        // Unticked means the current project; a ticked choice counts only while it is still among
        // the open projects.
        if (!chon.Checked) return _duAn;
        var d = (combo.SelectedItem as DuAnTrongHop)?.DuAn;
        return d is not null && _cacDuAn.Contains(d) ? d : null;
    }

    // Image của project đó, hoặc null nếu project chưa mở file (nhóm đã lưu trong Group Manager).
    byte[]? AnhCua(DuAnMo? d) => d is null ? null : TrongDuAn(d, () => _pr?.Image);

    /// <summary>
    /// A null project has base 0.
    /// </summary>
    long NenCua(DuAnMo? d) => d is null ? 0 : TrongDuAn(d, DiaChiGocVersion);

    internal void LayConTroChepVung(int o)
    {
        HopChepVungNho? h = HopChepVungNho;
        if (h is null || _hex is null) return;
        // Codes 0, 1 and 2 select source start, source end and target start; the hex cursor is
        // shown in the current project's addresses.
        var noi = o == 0 ? h.NguonTu : o == 1 ? h.NguonDen : h.DichTu;
        noi.Text = ChuDiaChiVung(_hex.CursorOffset, _duAn);
    }

    // Số hex không 0x. Địa chỉ máy = flashOffset + offset trong file, nên dịch ngược ra offset file.
    string ChuDiaChiVung(long off, DuAnMo? d)
        => (NenCua(d) + off).ToString("X", CultureInfo.InvariantCulture);

    bool DocDiaChiVung(string chu, DuAnMo? d, out long off)
    {
        off = 0;
        string s = (chu ?? "").Trim();
        if (s.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) s = s[2..];
        // At most 15 hex digits, so the value always fits a positive long.
        if (s.Length == 0 || s.Length > 15
            || !long.TryParse(s, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out long a))
            return false;
        // With base 0x80000, "0x80100" gives offset 0x100; text below the base gives a negative
        // offset.
        off = a - NenCua(d);
        return true;
    }

    bool DocVungChep(out DuAnMo? nguon, out DuAnMo? dich, out long tu, out long den, out long tuDich)
    {
        tu = den = tuDich = 0;
        HopChepVungNho? h = HopChepVungNho;
        nguon = DuAnChepVung(true); dich = DuAnChepVung(false);
        if (h is null || nguon is null || dich is null) return false;
        // The non-short-circuit & parses all three fields even after one fails.
        bool ok = DocDiaChiVung(h.NguonTu.Text, nguon, out tu)
               & DocDiaChiVung(h.NguonDen.Text, nguon, out den)
               & DocDiaChiVung(h.DichTu.Text, dich, out tuDich);
        return ok;
    }

    internal static (long khac, long soSanh) ChenhLechVung(byte[]? a, byte[]? b, long tu, long den, long dich)
    {
        // A missing image or a negative start compares nothing.
        if (a is null || b is null || tu < 0 || dich < 0) return (0, 0);
        // The compared length is the shortest of the inclusive range den - tu + 1 (the bytes a copy
        // writes), the bytes left in the target and the bytes left in the source. With tu 0x100
        // and den 0x1FF, that is 0x100 bytes.
        long soSanh = Math.Min(den - tu + 1, Math.Min(b.Length - dich, a.Length - tu));
        // A reversed range, or a start past the end of either image, gives zero bytes compared.
        if (soSanh <= 0) return (0, 0);
        long khac = 0;
        for (long i = 0; i < soSanh; i++)
            if (a[tu + i] != b[dich + i]) khac++;
        return (khac, soSanh);
    }

    // Ảnh = ảnh project của ô đó.
    void CapNhatChepVung()
    {
        HopChepVungNho? h = HopChepVungNho;
        if (h is null) return;
        if (!DocVungChep(out DuAnMo? nguon, out DuAnMo? dich, out long tu, out long den, out long tuDich))
        { h.DichDen.Text = ""; h.ChenhLech.Text = "Difference between source and target area: 0 bytes (0%)"; return; }
        // The target end keeps the source length: source 0x100 to 0x1FF with target start 0x400
        // ends at 0x4FF.
        long toi = tuDich + (den - tu);
        // A target end whose displayed address would be negative is shown blank.
        h.DichDen.Text = toi + NenCua(dich) < 0 ? "" : ChuDiaChiVung(toi, dich);
        var (khac, soSanh) = ChenhLechVung(AnhCua(nguon), AnhCua(dich), tu, den, tuDich);
        h.ChenhLech.Text = "Difference between source and target area: " + khac + " bytes ("
            + (soSanh == 0 ? 0 : khac * 100 / soSanh) + "%)";
    }

    void BaoChepVung(string cau)
    {
        // When the BaoChepVungThay hook is set, it receives the message instead of a message box.
        if (BaoChepVungThay is { } t) t(cau);
        else MessageBox.Show(this, cau, "MIROVIA Tune", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }
}
