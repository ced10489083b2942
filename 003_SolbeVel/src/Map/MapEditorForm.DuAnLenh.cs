using BeltaNix.App;
using SolbeVel.DinhDang;
using SolbeVel.SoSanh;

namespace SolbeVel.Map;

/// <summary>The handlers of the Project menu: close variants, save, imports and exports of
/// definitions and properties, import changes, printing and rescue.</summary>
internal sealed partial class MapEditorForm
{
    /// <summary>Test hooks (null in the program).</summary>
    internal Func<string, DialogResult>? HopXoaDuAnThay;
    internal Func<string?>? ChonFileCsvThay;
    internal Func<string, string?>? ChonFileIniThay;
    internal Func<HopNhapThayDoi, DialogResult>? HopNhapThayDoiThay;
    internal Func<HopBoHangCot, DialogResult>? HopBoHangCotThay;
    internal Func<string?>? ChonFileCuuThay;
    internal Func<HopCuuDuAn, DialogResult>? HopCuuThay;
    internal Func<string, string?>? ChonNoiLuuCuuThay;
    internal Func<string?>? ChonThuMucCuuThay;
    internal Action<string>? BaoCuuThay;

    // ---- Close ----

    /// <summary>Close all with saving: one question for every project with unsaved changes
    /// (Cancel keeps everything open), then all projects close.</summary>
    private void DongMoiDuAn()
    {
        if (!HoiLuuGop("closing all projects")) return;
        DongHetDuAn();
    }

    /// <summary>Close all without saving: unsaved changes are discarded.</summary>
    private void DongMoiDuAnKhongHoi()
    {
        int n = _cacDuAn.Count(d => TrongDuAn(d, () => CoDoiChuaLuu));
        if (n > 0) _wb.Log("Close all without saving — the unsaved changes of " + n + " project(s) are discarded.");
        DongHetDuAn();
    }

    private void DongMoiDuAnTru() => DongCacDuAnKhac(true);
    private void DongMoiDuAnTruKhongHoi() => DongCacDuAnKhac(false);

    /// <summary>Closes every project except the working one; with <paramref name="hoi"/> each one
    /// with unsaved changes asks "Save changes?" first (Cancel stops).</summary>
    private void DongCacDuAnKhac(bool hoi)
    {
        var giu = _duAn;
        if (giu == null) return;
        const string viec = "closing the other projects";
        foreach (var d in _cacDuAn.Where(x => !ReferenceEquals(x, giu)).ToList())
        {
            if (!_cacDuAn.Contains(d)) continue;
            KichHoatDuAn(d, true);
            if (hoi && !HoiLuuMotDuAn(viec)) break;
            if (!hoi && CoDoiChuaLuu) _wb.Log("Unsaved changes discarded (" + viec + "): " + TenDuAnChuan + ".");
            BoDuAnLamViec();
        }
        if (_cacDuAn.Contains(giu) && !ReferenceEquals(_duAn, giu)) KichHoatDuAn(giu, true);
    }

    /// <summary>"Save changes?" for the working project: Yes saves (a failed save stops), No
    /// discards, Cancel stops. True = the project may close.</summary>
    private bool HoiLuuMotDuAn(string viec)
    {
        int m = MapChuaVaoFile.Count;
        if (!CoDoiChuaLuu && m == 0) return true;
        string cau = "Save changes to " + TenDuAnChuan + "?" + (m > 0 ? "\r\n\r\n" + CauMapChuaLuu(m) : "");
        var tl = HoiLuuThay != null ? HoiLuuThay(cau) : MessageBox.Show(this, cau, "MIROVIA Tune — " + viec, MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
        if (tl == DialogResult.Cancel) return false;
        if (tl == DialogResult.No) { _wb.Log("Unsaved changes discarded (" + viec + "): " + TenDuAnChuan + "."); return true; }
        return LuuDuTruocKhiBo();
    }

    /// <summary>Close + delete project: after a question, the project's file goes into the trash of
    /// the project store and the project closes without saving.</summary>
    private void DongVaXoaDuAn()
    {
        const string TEN = "Close + delete project";
        if (_pr == null) { Bao(TEN + " — no project is open."); return; }
        string path = _img?.Path ?? _pr.Path;
        string ten = Path.GetFileName(path);
        if (string.IsNullOrEmpty(path) || !KhoProject.NamTrongKho(path))
        { Bao(TEN + " — " + ten + " is not in the project store; only projects of the store are deleted here."); return; }
        if (_cacDuAn.Any(d => !ReferenceEquals(d, _duAn) && ReferenceEquals(d, DuAnCuaDuongDan(path))))
        { Bao(TEN + " — " + ten + " is still open in another window; close that one first."); return; }
        string cau = "Close \"" + ten + "\" and move its file into the trash of the project store?"
            + (CoDoiChuaLuu ? "\r\n\r\nIts unsaved changes are discarded." : "");
        var tl = HopXoaDuAnThay != null ? HopXoaDuAnThay(cau) : MessageBox.Show(this, cau, TEN, MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
        if (tl != DialogResult.Yes) return;
        DuaVaoThungRac(path);
        BoDuAnHienTai();
    }

    /// <summary>Closes the working project without a question; the last one is emptied instead.</summary>
    private void BoDuAnHienTai()
    {
        if (_cacDuAn.Count > 1) { BoDuAnLamViec(); return; }
        if (_pr != null) BoDuLieuDuAnLamViec();
        FillModules();
        FillTree();
        CapNhatKhoaGhi();
        ShowPage(0);
    }

    /// <summary>Empties the working project's window: its image, project record, maps, undo
    /// history, comments, reference and connection are dropped; the windows stay for the next file.</summary>
    private void BoDuLieuDuAnLamViec()
    {
        NgatNoiNeuLienQuan(_duAn);
        CloseCompare();
        CloseAllPanes();
        ClearWorkingMap();
        _moc = null; _lechMoc = 0; _anhMocLech = null;
        _hex.DungSaiMoc = _dungSaiMoc = 0;
        NgatMocSongCuaNguon();
        _img = null; _pr = null; _hs = null; _tt = null;
        _luuRa = null; _mocProjectRieng = null; _anhLucMo = null;
        _daSuaTuLanLuu = false; _vuaTao = false;
        _mapDaLuuRieng = new HashSet<OlsMap>();
        _mapTrongFile = new HashSet<OlsMap>(ReferenceEqualityComparer.Instance);
        _mapAn.Clear(); _changed.Clear();
        _undo.Clear(); _redo.Clear(); _undoBytes = 0;
        _btnUndo.Enabled = false;
        _notes.Clear(); _markers.Clear();
        HoanDuong = new HoanDuongDuAn();
        _hex.SetData(null, null, 0);
        _hex.GhiChu = null;
        TheNoiDung.DuAnDoi("(empty project)");
        CapNhatTieuDe();
        UpdateStatus();
    }

    // ---- Save ----

    /// <summary>Save (a new file; the open original is never overwritten). With
    /// <paramref name="khongHoi"/> the questions of the save are answered without dialogs.</summary>
    private void LuuVaoFile(bool khongHoi)
    {
        if (_pr == null) { Bao("Save — no project is open."); return; }
        var duAn = _duAn;
        GiayPhepApp.ChayLenh("Save", () =>
        {
            if ((khongHoi ? TuTraLoiKhiLuu(DoSave) : DoSave()) && duAn != null) QuenTuLuuSauKhiLuu(duAn);
        }, Bao);
    }

    // ---- Import / export ----

    /// <summary>Import file: as a new version of the open project, or a file and then its format.</summary>
    private void DoImportWizard() => DoImportFile();

    /// <summary>Update map list from CSV/JSON: a map table of a MIROVIA project.</summary>
    private void MoCapNhatDanhSachMap()
    {
        if (_img?.DuAnRieng == null) { Bao("Update map list from CSV/JSON — open a MIROVIA project first."); return; }
        string? path = ChonFileCsvThay != null ? ChonFileCsvThay() : ChonFileMo("Update map list from CSV/JSON", "Map table (*.csv;*.json)|*.csv;*.json|All files (*.*)|*.*");
        if (!string.IsNullOrEmpty(path)) CapNhatDanhSachMapTu(path!);
    }

    /// <summary>Export project properties: the .ini lines of Export (properties plus the comment of
    /// the open version).</summary>
    private void XuatThuocTinhDuAn()
    {
        const string TEN = "Export project properties";
        if (_pr?.ThuocTinh == null)
        { Bao(TEN + " — this project has no readable Project properties" + (string.IsNullOrEmpty(_pr?.LyDoThuocTinh) ? " (only .ols files have them)." : ": " + _pr!.LyDoThuocTinh)); return; }
        string goiY = Path.GetFileNameWithoutExtension(_pr.Path ?? _img?.Path ?? "project") + ".ini";
        string? path = ChonFileIniThay != null ? ChonFileIniThay(goiY) : ChonFileLuu(TEN, "Project properties (*.ini)|*.ini|All files (*.*)|*.*", goiY);
        if (string.IsNullOrEmpty(path)) return;
        if (LaFileDangMo(path!)) { Bao(TEN + " — " + CAU_FILE_DANG_MO); return; }
        string chuThich = _pr.VersionMo >= 0 && _pr.VersionMo < _pr.Versions.Count ? _pr.Versions[_pr.VersionMo].ChuThich : "";
        try { GhiFileAnToan.Ghi(path, IniThuocTinh.Xuat(_pr.ThuocTinh, chuThich)); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { Bao(TEN + " — " + e.Message); return; }
        _wb.Log(TEN + ": " + path);
        Bao(TEN + ": " + Path.GetFileName(path) + " written.");
    }

    /// <summary>Import XDF / E2M: a definition file, previewed and applied to the open calibration.</summary>
    private void NhapXdfE2m()
    {
        string? path = ChonFileNhap("Import XDF / E2M", "Definitions (*.xdf;*.e2m)|*.xdf;*.e2m|All files (*.*)|*.*");
        if (!string.IsNullOrEmpty(path)) NhapXdfE2mTu(path!);
    }

    /// <summary>Import Damos && ASAP2: an A2L for the open image, through the Damos dialog.</summary>
    private void NhapA2l()
    {
        string? path = ChonFileNhap("Import Damos & ASAP2", "ASAP2 (*.a2l)|*.a2l|All files (*.*)|*.*");
        if (!string.IsNullOrEmpty(path)) LoadA2l(path!, hoiOffset: true);
    }

    /// <summary>
    /// Import changes: the wizard compares another open project with its original. Automatic: the
    /// marked maps and ranges are written into this image (one undo step) and, when chosen, the
    /// marked maps' definitions are added. Manual: the two projects are connected for comparing.
    /// </summary>
    private void NhapThayDoiChuan()
    {
        const string TEN = "Import changes";
        if (_pr?.Image is not { Length: > 0 }) { Bao(TEN + " — open the project that receives the changes first."); return; }
        var duAn = _duAn; var chot = ChotMapNguon(_pr.Maps);
        byte[] dichGoc = AnhGocDuAn()!;
        using var hop = new HopNhapThayDoi(CacNguonNhapThayDoi(), dichGoc, _pr.Maps.ToList());
        hop.MoThemNguon = (tuongTu, traLoi) =>
        {
            Action xong = () => { if (duAn != null && _cacDuAn.Contains(duAn)) KichHoatDuAn(duAn, true); traLoi(CacNguonNhapThayDoi()); };
            if (tuongTu) TimDuAnGiong(xong); else DoOpen(xong);
        };
        if ((HopNhapThayDoiThay != null ? HopNhapThayDoiThay(hop) : hop.ShowDialog(this)) != DialogResult.OK) return;
        if (!KiemNguonSua(duAn, chot, TEN) || hop.NguonChon is not { } nguon) return;
        if (hop.CheDoBangTay)
        {
            var c = CauHinh.HienTai;
            long o = OffsetNoi(nguon.DuAn, c.NoiCachOffset, c.NoiByteTruoc, c.NoiByteSau) ?? OffsetNoi(nguon.DuAn, 3, 0, 0) ?? 0;
            NoiTheoLuaChon(_duAn, nguon.DuAn, o, c.NoiSoTrai, c.NoiSoPhai);
            // A manual connection is prepared in 2d, the two windows one above the other (KetNoiDuAn.ThuCong).
            if (_ketNoi is { } kn) { kn.ThuCong = true; TrongDuAn(kn.A, () => DatCheDoHex(1, tuLenhXem: true)); }
            _wb.Log(TEN + " (manual): connected with " + nguon.Ten + " — transfer the changes with the Connect bar.");
            return;
        }
        if (nguon.ConNguon != null && !nguon.ConNguon()) { Bao(TEN + " — the source project changed while the wizard was open. Nothing imported."); return; }
        var maps = hop.MapDaChon.ToList();
        int soByte = 0, soMap = 0;
        if (hop.ChepGiaTri.Checked)
        {
            KetQuaChepNhap kq;
            try { kq = NhapThayDoi.Chep(maps, hop.VungDaChon, hop.CheDoChon, nguon.Goc, nguon.Ban, dichGoc, _pr.Image); }
            catch (ArgumentException e) { Bao(TEN + " — " + e.Message); return; }
            foreach (var g in kq.GhiChu) _wb.Log("   " + g);
            soByte = GhiAnhMoi(kq.Anh);
            if (soByte < 0) return;
        }
        if (hop.NhapMap.Enabled && hop.NhapMap.Checked)
        {
            var buoc = new BuocDinhNghia { Nhan = TEN + " — map definitions" };
            foreach (var x in maps.Where(x => x.Dich == null && x.Offset is { } && x.Nguon != null))
            {
                var m = NhapThayDoi.DoiDiaChi(x.Nguon!, x.Offset!.Value);
                if (m == null || (long)m.Addr + m.ByteLen > _pr.Image.Length) continue;
                string? duong = OlsThuMuc.DuongDan(nguon.ThuMuc, x.Nguon!.ThuMuc);
                m.RecordAt = 0;
                m.ThuMuc = string.IsNullOrEmpty(duong) ? -1 : ThuMucTheoDuong(duong!);
                buoc.ThemVaoDanhSach.Add((m, _pr.Maps.Count));
                _pr.Maps.Add(m); _mapTaoTrongPhien.Add(m);
                _img?.DuAnRieng?.MapTuChon.Add(m);
                soMap++;
            }
            if (soMap > 0) { DayBuocDinhNghia(buoc, true); FillTree(); CapNhatKhoaGhi(); }
        }
        string bao = TEN + " from " + nguon.Ten + ": " + soByte + " byte(s) changed" + (soMap > 0 ? ", " + soMap + " map definition(s) added" : "") + " (Ctrl+Z undoes it).";
        _wb.Log(bao);
        Bao(bao);
    }

    /// <summary>Writes the bytes where <paramref name="moi"/> differs from the image as one undo step;
    /// the number of changed bytes, or -1 when the write was refused.</summary>
    private int GhiAnhMoi(byte[] moi)
    {
        var anh = _pr!.Image;
        int dau = -1, cuoi = -1, n = 0;
        for (int i = 0; i < anh.Length && i < moi.Length; i++)
            if (anh[i] != moi[i]) { if (dau < 0) dau = i; cuoi = i; n++; }
        if (n == 0) return 0;
        int dai = cuoi - dau + 1;
        try { SnapshotRaw((uint)dau, dai); }
        catch (KhoaGhiException) { return -1; }
        if (!GhiTho(dau, moi.AsSpan(dau, dai).ToArray())) return -1;
        AfterImageEdit((uint)dau, dai);
        if (_cur != null) { UseVals(_cur.Read(_pr.Image)); RefreshCells(); }
        return n;
    }

    // ---- Print ----

    /// <summary>Print the active window, or show the print preview.</summary>
    private void InCuaSo(bool xemTruoc) => MoIn(xemTruoc);
    private void Inphutruoc() => InCuaSo(true);

    // ---- Rescue ----

    /// <summary>Rescue project: the readable parts of a damaged project are read (the file is only
    /// read), shown in a report and saved into a new file — a project, or its images.</summary>
    private void MoCuuDuAn()
    {
        const string TEN = "Rescue project";
        string? nguon = ChonFileCuuThay != null ? ChonFileCuuThay() : ChonFileMo(TEN, "Projects (*.rignostune;*.ols)|*.rignostune;*.ols|All files (*.*)|*.*");
        if (string.IsNullOrEmpty(nguon)) return;
        void BaoCuu(string s) { _wb.Log(TEN + ": " + s); if (BaoCuuThay != null) BaoCuuThay(s); else MessageBox.Show(this, s, TEN, MessageBoxButtons.OK, MessageBoxIcon.Information); }
        var doc = new ProjectRecovery { nguon = nguon! };
        Exception? loi = null;
        if (HopCuuThay != null) { try { doc.Run(); } catch (Exception e) { loi = e; } }
        else
        {
            using var cho = new HopDocBanCuu(doc.Run, "The damaged file is only read; nothing is written to it.");
            cho.ShowDialog(this);
            loi = cho.Loi;
        }
        if (loi != null || doc.kq == null) { BaoCuu(Path.GetFileName(nguon) + " could not be read: " + (loi?.Message ?? "no result")); return; }
        var kq = doc.kq;
        if (kq.NguyenVen) { BaoCuu(Path.GetFileName(nguon) + " is not damaged — open it with Project ▸ Open."); return; }
        if (!kq.CoGiDeCuu) { BaoCuu("Nothing of " + Path.GetFileName(nguon) + " could be rescued: " + kq.LyDoHong); return; }
        using var hop = new HopCuuDuAn(Path.GetFileName(nguon), kq);
        if ((HopCuuThay != null ? HopCuuThay(hop) : hop.ShowDialog(this)) != DialogResult.OK) return;
        string goc = Path.GetFileNameWithoutExtension(nguon) + " (rescued)";
        try
        {
            if (kq.HoSo != null)
            {
                string? dich = ChonNoiLuuCuuThay != null ? ChonNoiLuuCuuThay(goc + ".rignostune") : ChonFileLuu(TEN, "MIROVIA project (*.rignostune)|*.rignostune", goc + ".rignostune");
                if (string.IsNullOrEmpty(dich)) return;
                if (CungFile(dich!, nguon!) || LaFileDangMo(dich!)) { BaoCuu(CAU_FILE_DANG_MO); return; }
                TepDuAn.Luu(dich!, kq.HoSo);
                BaoCuu("The rescued project was saved to " + dich + ". Check the rescued data carefully before using it.");
            }
            else
            {
                string? thuMuc = ChonThuMucCuuThay != null ? ChonThuMucCuuThay() : ChonThuMuc(TEN + " — folder for the images");
                if (string.IsNullOrEmpty(thuMuc)) return;
                var ten = new List<string>();
                for (int i = 0; i < kq.AnhRoi.Count; i++)
                {
                    string f = Path.Combine(thuMuc!, goc + " image " + (i + 1) + ".bin");
                    GhiFileAnToan.Ghi(f, kq.AnhRoi[i]);
                    ten.Add(Path.GetFileName(f));
                }
                BaoCuu(ten.Count + " rescued image(s) saved in " + thuMuc + ": " + string.Join(", ", ten) + ".");
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidDataException)
        { BaoCuu("The rescued data could not be saved: " + e.Message); }
    }

    // ---- File choosers ----

    private const string CAU_FILE_DANG_MO = "The open file is not overwritten — it is the original, read-only. Choose another name.";

    private string? ChonFileMo(string tieuDe, string loc)
    {
        using var dlg = new OpenFileDialog { Title = tieuDe, Filter = loc, CheckFileExists = true };
        return dlg.ShowDialog(this) == DialogResult.OK ? dlg.FileName : null;
    }

    /// <summary>An input file, through the import hook in tests.</summary>
    private string? ChonFileNhap(string tieuDe, string loc) => ChonFileNhapThay != null ? ChonFileNhapThay(loc) : ChonFileMo(tieuDe, loc);

    private string? ChonFileLuu(string tieuDe, string loc, string ten)
    {
        using var dlg = new SaveFileDialog { Title = tieuDe, Filter = loc, FileName = ten };
        return dlg.ShowDialog(this) == DialogResult.OK ? dlg.FileName : null;
    }

    private string? ChonThuMuc(string moTa)
    {
        using var dlg = new FolderBrowserDialog { Description = moTa, ShowNewFolderButton = true };
        return dlg.ShowDialog(this) == DialogResult.OK ? dlg.SelectedPath : null;
    }

    /// <summary>True when <paramref name="path"/> is the file of an open project (never overwritten).</summary>
    private bool LaFileDangMo(string path)
        => _cacDuAn.Any(d => TrongDuAn(d, () => new[] { _pr?.Path, _img?.Path }.Any(p => !string.IsNullOrEmpty(p) && CungFile(p!, path))));

    /// <summary>Open: Version needs a project with versions (.ols or a MIROVIA project).</summary>
    internal void CapNhatMucMo(DuAnMo duAn)
    {
        if (!ReferenceEquals(duAn, _duAn) || !_mucNut.TryGetValue("OpenVersion", out var v)) return;
        bool co = _hs != null || _img?.DuAnRieng != null;
        v.Enabled = co;
        v.ToolTipText = co ? GOI_Y_MO_VERSION : "Open: Version — only .ols and MIROVIA projects have versions.";
    }
}
