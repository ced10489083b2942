/*
 * Saves and restores sessions of open projects. Each open project becomes a MucGanDay entry
 * holding its full path, its chosen version and, optionally, the comparison reference with its
 * SHA-256 hash, offset and tolerance; the entries go into one of ten PhienLamViec slots of
 * CauHinh.HienTai, which LuuCauHinhPhien writes to disk. Reference bytes that may not be found
 * again are stored as hash-named .bin files and rehashed when read back. MoPhien opens the entries
 * one by one through chained _wb.RunLong continuations, and the _theHePhien counter stops any
 * older chain once a newer load begins. Entries not yet opened stay in _phienCho, so saving the
 * session during a load keeps them.
 */
using BeltaNix.App;
using SolbeVel.DinhDang;
using SolbeVel.SoSanh;

namespace SolbeVel.Map;

sealed partial class MapEditorForm : Form
{
    MucGanDay MucPhienCuaDuAnLamViec()
    {
        // Path precedence: _luuRa wins; without DuAnRieng the project path is used, then the image
        // path; with DuAnRieng the image path is used.
        string path = _luuRa ?? (_img?.DuAnRieng == null ? _pr?.Path ?? _img?.Path : _img.Path);
        // A null result makes ChupBoDangMo leave this project out of the session.
        if (string.IsNullOrEmpty(path) || _tt == null) return null;
        string full;
        // A malformed path also yields null instead of throwing, so one bad project cannot stop
        // the whole capture.
        try { full = Path.GetFullPath(path); }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException) { return null; }
        // The open version index counts only when the project has versions and the index falls
        // inside _tt.Versions. For example, ChiSoDangMo 2 with three versions gives 2, but with
        // two versions it gives -1, which means the original image.
        int version = _pr != null && _pr.Versions.Count > 0 && _tt.ChiSoDangMo >= 0 && _tt.ChiSoDangMo < _tt.Versions.Count
            ? _tt.ChiSoDangMo : -1;
        // A null version name becomes "", so the label falls back to "Original".
        string tenVersion = version >= 0 ? _tt.Versions[version] ?? "" : "";
        MucGanDay muc = new()
        {
            DuongDan = full, Version = version, TenVersion = tenVersion,
            Chu = Path.GetFileName(full) + " (" + (tenVersion.Length > 0 ? tenVersion : "Original") + ")"
        };
        SolbeVel.SoSanh.MocDoiChieu moc = _moc;
        // An original-image reference is never recorded, so restoring the session leaves no
        // reference selected for it.
        if (moc != null && !moc.LaOriginal)
        {
            byte[] anhMoc = moc.Anh;
            // A reference from another project is kept only if DuongDanMocDocDuoc accepts its
            // path, because DocMocPhien must reopen that path later.
            if (anhMoc != null && anhMoc.Length > 0
                && (!moc.ProjectKhac || DuongDanMocDocDuoc(moc.DuongDanProject)))
            {
                muc.TenMoc = moc.Ten;
                // Gives 64 hex characters. KhoiPhucMocPhien and DocMocPhien treat that length as
                // the sign that an entry carries a reference.
                muc.BamMoc = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(moc.Anh));
                muc.LechMoc = _lechMoc;
                muc.DungSaiMoc = _dungSaiMoc;
                // The condition below first tests whether the bytes are the same array, and only
                // then compares the name together with the byte content.
                if (moc.ProjectKhac) muc.DuongDanMocNgoai = moc.DuongDanProject;
                // External-project reference, or an .ols version not in the current project:
                // persist the snapshot.
                if (moc.ProjectKhac || !_pr.Versions.Any(v => v.Image == moc.Anh
                        || (v.Name == moc.Ten && moc.Anh.AsSpan().SequenceEqual(v.Image))))
                    LuuAnhMocPhien(muc, moc.Anh);
            }
        }
        return muc;
    }

    /// <summary>
    /// Relative paths are rejected. Only a fully qualified path with the .ols extension or the
    /// LaDuoiProjectRieng extension passes.
    /// </summary>
    static bool DuongDanMocDocDuoc(string path) =>
        !string.IsNullOrEmpty(path) && Path.IsPathFullyQualified(path)
        && (LaDuoiProjectRieng(path) || string.Equals(Path.GetExtension(path), ".ols", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The loader is chosen by extension and matches the two extensions that DuongDanMocDocDuoc
    /// accepts.
    /// </summary>
    static OlsProject DocProjectMoc(string path) =>
        LaDuoiProjectRieng(path) ? TepDuAn.Mo(path).Du : Ols.Load(path);

    /// <summary>A session reference still denotes the version saved with the project: name and
    /// the actual bytes, SHA-256.</summary>
    static bool MocPhienKhop(MucGanDay muc, SolbeVel.SoSanh.MocDoiChieu moc) =>
        moc.Ten == muc.TenMoc && Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(moc.Anh)) == muc.BamMoc;

    /// <summary>Disk storage for a persisted reference: content-addressed (bam.bin)
    /// in the settings folder — so sessions over the same version share one copy, and
    /// the session file itself stays small.</summary>
    static string TepAnhMocPhien(string bam) =>
        Path.Combine(CauHinh.ThuMucAnhMocPhien(CauHinh.DuongDan), bam + ".bin");

    /// <summary>
    /// Sets CoAnhMocNgoai only when the snapshot is on disk, whether newly written or already
    /// present. When the snapshot is too large or the write fails, the field stays unset and
    /// DocAnhMocPhien later returns null.
    /// </summary>
    void LuuAnhMocPhien(MucGanDay muc, byte[] anh)
    {
        // Oversized snapshots are skipped silently, and the entry keeps its hash without a stored
        // copy.
        if (anh.Length > CO_ANH_MOC_TOI_DA) return;
        try
        {
            string tep = TepAnhMocPhien(muc.BamMoc);
            bool daCo = false;
            if (File.Exists(tep))
            {
                using FileStream fs = File.OpenRead(tep);
                // The short-circuit skips hashing when the length already differs. A file of the
                // right length whose hash differs is rewritten.
                daCo = fs.Length == anh.Length
                    && Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(fs)) == muc.BamMoc;
            }
            if (!daCo)
            {
                // The settings subfolder may not exist yet on the first save.
                Directory.CreateDirectory(Path.GetDirectoryName(tep));
                GhiFileAnToan.Ghi(tep, anh);
            }
            // This records the byte count that DocAnhMocPhien later requires the file to match
            // exactly.
            muc.CoAnhMocNgoai = anh.Length;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Only a log line is written, and the session entry is still returned with its
            // reference name and hash.
            _wb.Log("Session reference snapshot could not be saved: " + e.Message);
        }
    }

    static byte[] DocAnhMocPhien(MucGanDay muc)
    {
        // A size of 0 means there is no snapshot. The hash must be all hex digits because it
        // becomes part of the file name.
        if (muc.CoAnhMocNgoai <= 0 || muc.CoAnhMocNgoai > CO_ANH_MOC_TOI_DA || !muc.BamMoc.All(Uri.IsHexDigit)) return null;
        try
        {
            using FileStream fs = File.OpenRead(TepAnhMocPhien(muc.BamMoc));
            // A file whose length differs from the recorded size is ignored instead of being read
            // partly.
            if (fs.Length != muc.CoAnhMocNgoai) return null;
            byte[] anh = new byte[muc.CoAnhMocNgoai];
            fs.ReadExactly(anh);
            // The content is rehashed, so a changed or damaged file returns null rather than the
            // wrong bytes.
            return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(anh)) == muc.BamMoc ? anh : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>Restore a session reference: an own version is looked up among the current
    /// references by name and bytes; otherwise the reference read beforehand (DocMocPhien) is
    /// used when it has the length of the current image.</summary>
    void KhoiPhucMocPhien(MucGanDay muc, SolbeVel.SoSanh.MocDoiChieu anhLuu)
    {
        // Returns early for entries without a name or with a hash that is not 64 characters long.
        if (string.IsNullOrEmpty(muc.TenMoc) || muc.BamMoc?.Length != 64) return; // no reference
        if (string.IsNullOrEmpty(muc.DuongDanMocNgoai))
        {
            // own version: unique match only
            SolbeVel.SoSanh.MocDoiChieu[] khop = DanhSachMoc().Where(m => !m.LaOriginal && MocPhienKhop(muc, m)).Take(2).ToArray();
            if (khop.Length == 1)
            {
                DoiMoc(khop[0], null, muc.LechMoc, muc.DungSaiMoc);
                return;
            }
        }
        // The fallback is used only when anhLuu has the same length as the current project image,
        // because SoSanh.So compares the two byte for byte.
        if (anhLuu != null && anhLuu.Anh.Length == _pr?.Image?.Length)
        {
            // ByteLech is recomputed against the current image instead of being taken from the
            // session.
            anhLuu.ByteLech = SolbeVel.SoSanh.SoSanh.So(anhLuu.Anh, _pr.Image).TongByteLech;
            DoiMoc(anhLuu, null, muc.LechMoc, muc.DungSaiMoc);
        }
    }

    /// <summary>
    /// Static and run on the RunLong background step of MoMucPhien, so it touches no form state.
    /// </summary>
    static SolbeVel.SoSanh.MocDoiChieu DocMocPhien(MucGanDay muc)
    {
        string duongDan = muc.DuongDanMocNgoai;
        if (string.IsNullOrEmpty(muc.TenMoc) || muc.BamMoc?.Length != 64) return null;
        bool projectKhac = !string.IsNullOrEmpty(duongDan);
        // A stored external path that is no longer readable drops the reference entirely.
        if (projectKhac && !DuongDanMocDocDuoc(duongDan)) return null;
        // First try the stored snapshot: the reference version is recreatable without its
        // project. No snapshot → look it up in the external project.
        byte[] anh = DocAnhMocPhien(muc);
        if (anh != null)
            return new SolbeVel.SoSanh.MocDoiChieu
            {
                Ten = muc.TenMoc, Anh = anh, ChiSo = -1, ProjectKhac = projectKhac,
                DuongDanProject = duongDan ?? "",
                KhoaProject = projectKhac ? "session:" + duongDan : "",
                TenProject = Path.GetFileName(duongDan) ?? ""
            };
        // An own-version entry without a snapshot returns null here, and KhoiPhucMocPhien then
        // looks among the current references instead.
        if (!projectKhac) return null;
        // Loading can throw. MoMucPhien catches the exception, logs it and opens the project
        // without a reference.
        List<OlsVersion> versions = DocProjectMoc(duongDan).Versions;
        // Candidates are built from the external project's versions and filtered by name and hash,
        // and exactly one match is required.
        SolbeVel.SoSanh.MocDoiChieu[] tot = ChonMoc.TuProject(
            versions.Select(v => v.Image).ToArray(), versions.Select(v => v.Name).ToArray(), null, "")
            .Where(m => MocPhienKhop(muc, m)).Take(2).ToArray();
        if (tot.Length != 1) return null;
        SolbeVel.SoSanh.MocDoiChieu hit = tot[0];
        hit.ProjectKhac = true;
        hit.DuongDanProject = duongDan;
        hit.KhoaProject = "session:" + duongDan;
        hit.TenProject = Path.GetFileName(duongDan);
        // hit.ChiSo indexes the versions list passed to TuProject, so the timestamps come from the
        // matching version.
        hit.TaoLuc = versions[hit.ChiSo].TaoLuc; hit.SuaLuc = versions[hit.ChiSo].SuaLuc;
        return hit;
    }

    (List<MucGanDay> ds, int lamViec) ChupBoDangMo(DuAnMo lamViec = null)
    {
        // Defaults to the current working project.
        lamViec ??= _duAn;
        List<MucGanDay> ds = [];
        int pos = -1;
        foreach (DuAnMo d in _cacDuAn)
        {
            MucGanDay muc = TrongDuAn(d, MucPhienCuaDuAnLamViec);
            if (muc is null) continue;
            // pos counts only the entries that were kept. For example, with projects A, B and C,
            // where B gives null and C is the working project, ds is [A, C] and pos is 1.
            if (d == lamViec) pos = ds.Count;
            ds.Add(muc);
        }
        return (ds, pos);
    }

    void GhiPhienDangDung(DuAnMo lamViec = null)
    {
        CauHinh c = CauHinh.HienTai;
        var (ds, pos) = ChupBoDangMo(lamViec);
        // Entries still waiting from an unfinished load are added as copies, so switching away
        // mid-load does not lose them.
        if (_phienCho != null) ds.AddRange(_phienCho.Select(m => m.BanSao()));
        // Only the in-memory slot changes here. LuuCauHinhPhien writes it to disk.
        PhienLamViec ph = c.Phien[c.PhienDangDung];
        ph.DuAn = ds;
        ph.LamViec = pos;
    }

    void LuuCauHinhPhien()
    {
        string loi = CauHinh.Luu(CauHinh.HienTai);
        // A failed save is logged, not thrown.
        if (loi != null) _wb.Log("Sessions not saved: " + loi);
    }

    void GhiPhienKhiThoat()
    {
        // The slot must be filled before the configuration is written.
        GhiPhienDangDung();
        LuuCauHinhPhien();
    }

    void CapNhatNutPhien() => _hangNut?.Invalidate();

    internal ContextMenuStrip DungMenuPhien()
    {
        // The menu object is reused, but its items are rebuilt on every open so that names and the
        // check mark stay current.
        _menuPhien ??= new ContextMenuStrip { Renderer = SolbeVel.Ui.KieuThanh };
        // ToList takes a copy because items are removed during the loop.
        foreach (ToolStripItem goc in _menuPhien.Items.Cast<ToolStripItem>().ToList())
        {
            _menuPhien.Items.Remove(goc);
            goc.Dispose();
        }
        CauHinh c = CauHinh.HienTai;
        for (int i = 0; i < 10; i++)
        {
            // The for variable is shared across iterations, so each click handler needs its own
            // copy.
            int so = i;
            // A single & would be read as a mnemonic marker, so it is doubled.
            ToolStripMenuItem muc = new(c.Phien[i].DongMenu.Replace("&", "&&"))
            {
                Checked = i == c.PhienDangDung
            };
            // ModifierKeys is read when the click happens, so the keys held then choose the
            // action.
            muc.Click += (s, e) => ChonPhien(so, ModifierKeys);
            _menuPhien.Items.Add(muc);
        }
        _menuPhien.Items.Add(new ToolStripSeparator());
        ToolStripMenuItem sua = new("Edit...");
        sua.Click += (s, e) => SuaDanhSachPhien();
        ToolStripMenuItem xoa = new("Reset session list");
        xoa.Click += (s, e) => DatLaiDanhSachPhien();
        ToolStripMenuItem giaiThich = new("What are sessions?");
        giaiThich.Click += (s, e) => GiaiThichPhien();
        _menuPhien.Items.AddRange([sua, xoa, giaiThich]);
        return _menuPhien;
    }

    void MoMenuPhien()
    {
        if (_hangNut is null) return;
        ContextMenuStrip menu = DungMenuPhien();
        // The menu opens under the toolbar button named "Session".
        Rectangle nut = _hangNut.OCua(_hangNut.CacNut.ToList().FindIndex(x => x.Ten == "Session"));
        menu.Show(_hangNut, new Point(nut.Left, nut.Bottom));
    }

    internal void ChonPhien(int i, Keys phim)
    {
        if (i is < 0 or >= 10) return;
        // Shift with Ctrl swaps slots, Shift alone renames, Ctrl alone copies the open projects
        // into the slot, and no modifier switches.
        bool shift = (phim & Keys.Shift) == Keys.Shift;
        bool ctrl = (phim & Keys.Control) == Keys.Control;
        if (shift && ctrl) DoiChoPhien(i);
        else if (shift) DoiTenPhien(i);
        else if (ctrl) ChepVaoPhien(i);
        else DoiPhien(i);
    }

    internal bool DoiPhien(int i)
    {
        if (i is < 0 or >= 10) return false;
        DuAnMo cu = _duAn;
        // If the save prompt is cancelled, nothing changes and false is returned.
        if (!HoiLuuGop("switching to another session", 0, DialogResult.None, null)) return false;
        CauHinh c = CauHinh.HienTai;
        // The working project taken before the prompt marks the working entry. The old slot is
        // saved before the projects close, and the new index is stored before MoPhien starts.
        GhiPhienDangDung(cu);
        GhiGanDayKhiThoat();
        DongHetDuAn();
        c.PhienDangDung = i;
        LuuCauHinhPhien();
        CapNhatNutPhien();
        MoPhien(c.Phien[i]);
        return true;
    }

    void DoiTenPhien(int i)
    {
        CauHinh c = CauHinh.HienTai;
        string ten = HoiTenPhien(c.Phien[i].Ten);
        if (ten is null) return;
        c.Phien[i].Ten = ten;
        LuuCauHinhPhien();
        CapNhatNutPhien();
    }

    string HoiTenPhien(string cu)
    {
        using HopDoiTenThuocTinh hop = new(cu);
        // A substitute HopDoiTenThay is used when set. Blank names and cancelled dialogs return
        // null, and the accepted name is returned untrimmed.
        return (HopDoiTenThay is not null ? HopDoiTenThay(hop) : hop.ShowDialog(this)) == DialogResult.OK && hop.TenMoi is { } ten && ten.Trim().Length > 0 ? ten : null;
    }

    void ChepVaoPhien(int i)
    {
        CauHinh c = CauHinh.HienTai;
        // The active slot and the open projects stay unchanged. Only slot i is overwritten.
        var (ds, pos) = ChupBoDangMo();
        c.Phien[i].DuAn = ds;
        c.Phien[i].LamViec = pos;
        LuuCauHinhPhien();
        Bao("The list of open projects was copied to the session \"" + c.Phien[i].Ten + "\".");
    }

    void DoiChoPhien(int i)
    {
        CauHinh c = CauHinh.HienTai;
        int cu = c.PhienDangDung;
        // Swapping a slot with itself does nothing.
        if (i == cu) return;
        // The current state is captured first so that it moves with the slot. After the swap that
        // content sits at i, which becomes the active index.
        GhiPhienDangDung();
        (c.Phien[cu], c.Phien[i]) = (c.Phien[i], c.Phien[cu]);
        c.PhienDangDung = i;
        LuuCauHinhPhien();
        CapNhatNutPhien();
    }

    internal void SuaDanhSachPhien()
    {
        CauHinh c = CauHinh.HienTai;
        using HopDanhSachPhien hop = new(c.Phien.Select(p => p.Ten)) { HoiTen = HoiTenPhien };
        if ((HopDanhSachPhienThay is not null ? HopDanhSachPhienThay(hop) : hop.ShowDialog(this)) != DialogResult.OK) return;
        List<PhienLamViec> cu = c.Phien.ToList();
        // ThuTu holds the old indices in their new order, and Ten holds the names by new position.
        // For example, ThuTu [2,0,1] puts old slot 2 first.
        c.Phien = hop.ThuTu.Select((goc, k) =>
        {
            PhienLamViec p = cu[goc];
            p.Ten = hop.Ten[k];
            return p;
        }).ToList();
        // The active index follows its session. With active 0 and ThuTu [2,0,1], IndexOf gives 1.
        c.PhienDangDung = hop.ThuTu.IndexOf(c.PhienDangDung);
        LuuCauHinhPhien();
        CapNhatNutPhien();
    }

    internal void DatLaiDanhSachPhien()
    {
        CauHinh.HienTai.DatLaiPhien();
        // After the reset, the currently open projects are written into the active slot so that
        // they are not lost.
        GhiPhienDangDung();
        LuuCauHinhPhien();
        CapNhatNutPhien();
    }

    void GiaiThichPhien()
    {
        if (GiaiThichPhienThay is not null) GiaiThichPhienThay(CAU_PHIEN);
        else MessageBox.Show(this, CAU_PHIEN, "What are sessions?", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    internal void MoPhienKhiKhoiDong(Action sau = null)
    {
        CauHinh c = CauHinh.HienTai;
        CapNhatNutPhien();
        MoPhien(c.Phien[c.PhienDangDung], sau);
    }

    void MoPhien(PhienLamViec p, Action sau = null)
    {
        // The entries are copied, so edits to the slot during the load do not change the list
        // being opened.
        List<MucGanDay> ds = (p?.DuAn ?? []).Select(m => m.BanSao()).ToList();
        int lamViec = p?.LamViec ?? -1;
        DuAnMo[] moRa = new DuAnMo[ds.Count];
        List<string> bo = [];
        // Raising the generation makes any earlier load chain stop at its next check.
        int theHe = ++_theHePhien;
        _phienCho = new(ds);
        // Callbacks accumulate across overlapping loads and run once, when the last chain
        // finishes.
        _sauPhien += sau;
        Buoc(0);

        void Buoc(int i)
        {
            // A disposed form or a newer load ends this chain.
            if (IsDisposed || theHe != _theHePhien) return;
            // Only the entries not yet handled stay pending.
            _phienCho = new(ds.Skip(i));
            // At this point _phienCho is empty, because Skip(ds.Count) leaves nothing.
            if (i == ds.Count)
            {
                SauKhiHetMuon(() =>
                {
                    if (IsDisposed || theHe != _theHePhien) return;
                    if (bo.Count > 0) Bao("The following session projects are missing and were skipped:\r\n" + string.Join("\r\n", bo));
                    // An in-range saved index is used even if that project failed to open. Only an
                    // out-of-range index falls back to the last project that opened.
                    DuAnMo dangMo = lamViec >= 0 && lamViec < moRa.Length ? moRa[lamViec] : moRa.LastOrDefault(d => d is not null);
                    if (dangMo is not null) KichHoatDuAn(dangMo, true);
                    else
                    {
                        // With no project to activate, the empty views are refreshed.
                        FillModules();
                        FillTree();
                        CapNhatKhoaGhi();
                        ShowPage(0);
                    }
                    // The field is cleared before the callbacks run, so a callback that starts a
                    // new load keeps the callback it adds.
                    Action phien = _sauPhien;
                    _sauPhien = null;
                    phien?.Invoke();
                });
                return;
            }
            // Entries open strictly one after another. Only entries whose file is missing are
            // listed for the user, and other failures are skipped quietly.
            MoMucPhien(ds[i], theHe, d => { moRa[i] = d; if (d is null && !File.Exists(ds[i].DuongDan)) bo.Add(ds[i].DuongDan); Buoc(i + 1); });
        }
    }

    void MoMucPhien(MucGanDay muc, int theHe, Action<DuAnMo> sau)
    {
        string duongDan = muc.DuongDan;
        // Reading a reference is needed only for an external path or a stored snapshot.
        bool coMoc = !string.IsNullOrEmpty(muc.DuongDanMocNgoai) || muc.CoAnhMocNgoai > 0;
        bool coFile = false; SolbeVel.SoSanh.MocDoiChieu anhLuu = null;
        _wb.RunLong(coMoc ? "Restore reference" : "Open " + Path.GetFileName(duongDan), () =>
        {
            coFile = File.Exists(duongDan);
            if (!coFile || !coMoc) return;
            // Any failure while reading the reference is logged, and the project still opens
            // without it.
            try { anhLuu = DocMocPhien(muc); }
            catch (Exception e) { _wb.Log("Session reference could not be restored: " + e.Message); }
        }, () => SauKhiHetMuon(() =>
        {
            if (IsDisposed || theHe != _theHePhien) return;
            if (!coFile) { _wb.Log("The selected file and / or version doesn't exist any more. (" + duongDan + ")"); sau(null); return; }
            MoMucPhienVoiMoc(muc, anhLuu, theHe, sau);
        }));
    }

    void MoMucPhienVoiMoc(MucGanDay muc, SolbeVel.SoSanh.MocDoiChieu anhLuu, int theHe, Action<DuAnMo> sau)
    {
        string duongDan = muc.DuongDan;
        // An already open project is activated instead of being loaded a second time.
        DuAnMo cu = DuAnCuaDuongDan(duongDan);
        if (cu is not null)
        {
            KichHoatDuAn(cu, true);
            int chiSo = muc.Version >= 0 ? VersionCuaDong(_pr, muc) : _pr.VersionMo;
            // A missing version, or a version window that does not open, counts as a failed entry.
            if (muc.Version >= 0 && (chiSo < 0 || !MoCuaSoVersion(chiSo))) { sau(null); return; }
            KhoiPhucMocPhien(muc, anhLuu);
            sau(_duAn);
            return;
        }
        bool ols = string.Equals(Path.GetExtension(duongDan), ".ols", StringComparison.OrdinalIgnoreCase);
        // Captured on the UI thread before the background step. When set, it replaces MoAnh.
        Func<string, LoadedImage> docThay = DocAnhThay;
        LoadedImage img = null; HoSoOls hs = null; Exception err = null;
        _wb.RunLong("Open " + Path.GetFileName(duongDan), () =>
        {
            try
            {
                img = docThay is not null ? docThay(duongDan)
                    : MoAnh(duongDan, -1, CachGhepVung.NoiTiep, out hs, ols ? LoaiFile.Ols : LoaiFile.Raw);
            }
            catch (Exception e) { err = e; }
        }, () => SauKhiHetMuon(() =>
        {
            if (IsDisposed || theHe != _theHePhien) return;
            DuAnMo moRa = null;
            try
            {
                // the persisted version must survive the version-choice flow: restore it silently
                if (err is null)
                {
                    OlsProject du = hs?.Du ?? img?.DuAnRieng?.Du;
                    if (du is { Versions.Count: > 0 })
                    {
                        int chiSo = muc.Version >= 0 ? VersionCuaDong(du, muc) : -1;
                        // Returning here still runs the finally block, which reports null for this
                        // entry.
                        if (muc.Version >= 0 && chiSo < 0) { _wb.Log("The selected file and / or version doesn't exist any more. (" + duongDan + ", version " + muc.TenVersion + ")"); return; }
                        if (img.DuAnRieng is not null)
                        {
                            // The image is cloned, so edits to the working image do not change the
                            // stored version bytes.
                            if (chiSo >= 0) { du.VersionMo = chiSo; du.Image = (byte[])du.Versions[chiSo].Image.Clone(); img.Image = du.Image; }
                        }
                        else if (!MoKhongHoiVersion(duongDan, hs, ref img, chiSo)) return;
                    }
                }
                // The reference is restored only after FinishLoad succeeds and _duAn is the new
                // project.
                if (FinishLoad(duongDan, img, hs, err, true, null, true)) { moRa = _duAn; KhoiPhucMocPhien(muc, anhLuu); }
            }
            finally { sau(moRa); }
        }));
    }

    void DongHetDuAn()
    {
        // The working project's data is cleared, then projects are removed until only one is left,
        // and its data is cleared too.
        while (true)
        {
            if (_pr != null) BoDuLieuDuAnLamViec();
            if (_cacDuAn.Count <= 1) break;
            BoDuAnLamViec();
        }
        FillModules();
        FillTree();
        CapNhatKhoaGhi();
        ShowPage(0);
    }

    bool LaProjectRieng => _img?.DuAnRieng != null || LaDuoiProjectRieng(_luuRa);

    /// <summary>
    /// The comparison ignores case. A null or extensionless path gives false.
    /// </summary>
    static bool LaDuoiProjectRieng(string path) => string.Equals(Path.GetExtension(path), ".rignostune", StringComparison.OrdinalIgnoreCase);
}
