namespace SolbeVel.Map;

/// <summary>Dự án làm việc và các lệnh chung: đóng dự án, trợ giúp, việc nền, thả tệp, sửa nhiều map
/// (địa chỉ, chữ, đổi 2d), chọn version khi mở.</summary>
internal sealed partial class MapEditorForm
{
    private OlsProject? _pr;
    private IWorkbench _wb;
    private MapGroupForm? _group;
    /// <summary>The map pane area (BuildPanes): the pane grid and the dock row under it.</summary>
    private TableLayoutPanel _paneRoot;
    /// <summary>Test hooks: the save question when closing a project; a dropped file; the
    /// "no similar area" notice; the Connect windows dialog.</summary>
    internal Func<string, DialogResult>? HoiLuuThay;
    internal Action<string>? ThaFileThay;
    internal Action<TaskDialogPage>? BaoKhongThayVungThay;
    internal const string O_KHONG_HIEN_LAI = "Do not show this message again";

    /// <summary>Help (F1): the topic given, else the topic of the active dialog, else the contents.</summary>
    internal void MoTroGiup(string? chuDe = null) => BeltaNix.App.MiroviaHelp.Show(this, chuDe ?? BeltaNix.App.MiroviaHelp.Context(ActiveForm ?? this));

    /// <summary>Project ▸ Close: asks to save changes (Cancel keeps it open), disconnects it, and removes
    /// it — the last project is only emptied.</summary>
    internal void DongDuAn()
    {
        if (_pr == null) { Bao("No project is open."); return; }
        string ten = TenDuAnRo();
        if (CoDoiChuaLuu)
        {
            string cau = "Save the changes of " + ten + " before closing?";
            var tl = HoiLuuThay?.Invoke(cau) ?? MessageBox.Show(this, cau, "Close project", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
            if (tl == DialogResult.Cancel || tl == DialogResult.Yes && !LuuDuTruocKhiBo()) return;
        }
        if (MapChuaVaoFile.Count > 0 && !HoiMatMapNgoai("closing the project")) return;
        NgatNoiNeuLienQuan(_duAn);
        if (_cmpB != null) CloseCompare();
        BoDuLieuDuAnLamViec();
        if (_cacDuAn.Count > 1) BoDuAnLamViec();
        else { FillModules(); FillTree(); CapNhatKhoaGhi(); ShowPage(0); }
        _wb.Log("Project closed: " + ten + ".");
    }

    /// <summary>The recent projects menu under its button of the button row.</summary>
    private void MoMenuGanDay()
    {
        if (_hangNut is null) return;
        ContextMenuStrip menu = DungMenuGanDay();
        if (menu.Items.Count == 0) { Bao("No recent projects yet."); return; }
        Rectangle nut = _hangNut.OCua(_hangNut.CacNut.ToList().FindIndex(x => x.Ten == "OpenRecent"));
        menu.Show(_hangNut, new Point(nut.Left, nut.Bottom));
    }

    /// <summary>Runs <paramref name="viec"/> in the background (on copies the caller made) and hands the
    /// result to <paramref name="xong"/> in the project that started it — dropped when that project was
    /// closed meanwhile.</summary>
    private void ChayNenChoDuAn<T>(string tieuDe, Func<T> viec, Action<T> xong)
    {
        var duAn = _duAn;
        T kq = default!;
        Exception? loi = null;
        _wb.RunLong(tieuDe, () => { try { kq = viec(); } catch (Exception ex) { loi = ex; } }, () =>
        {
            if (IsDisposed) return;
            if (loi != null) { _wb.Log(tieuDe + " failed: " + loi.Message); return; }
            if (duAn != null && !_cacDuAn.Contains(duAn)) { _wb.Log(tieuDe + ": the project was closed meanwhile — the result is dropped."); return; }
            if (duAn != null && !ReferenceEquals(duAn, _duAn)) TrongDuAn(duAn, () => xong(kq));
            else xong(kq);
        });
    }

    /// <summary>Map definition files (XDF / E2M, A2L, .ecfg, map packs): they apply to the project they
    /// are dropped on.</summary>
    internal static bool LaFileDinhNghia(string p)
    {
        string duoi = Path.GetExtension(p).ToLowerInvariant();
        return duoi is ".xdf" or ".e2m" or ".kp" or ".a2l" || File.Exists(p) && (DefinitionImport.LooksXdf(p) || A2l.Looks(p) || EcfgMeta.Looks(p));
    }

    /// <summary>Opens a dropped file by its kind; a definition file goes to the project it was dropped on.</summary>
    private void MoFileKeoTha(string p, Control dich, DuAnMo duAnDich)
    {
        if (!File.Exists(p)) { _wb.Log("Dropped item is not a file — not opened: " + p); return; }
        if (LaFileDinhNghia(p) && duAnDich != null && _cacDuAn.Contains(duAnDich) && !ReferenceEquals(duAnDich, _duAn))
            KichHoatDuAn(duAnDich, true);
        _wb.Log("Dropped on " + (dich?.Name is { Length: > 0 } ten ? ten : "the window") + ": " + Path.GetFileName(p));
        OpenAny(p);
    }

    /// <summary>Edit multiple maps ▸ Copy/swap text fields (Name, Description, Unit, Id).</summary>
    internal static void ChepChuMap(OlsMap m, int chuNguon, int chuDich, bool chuDoiCho, ThuocTinhMap tt)
    {
        string Doc(int i) => i switch { 0 => m.Name, 1 => m.Desc, 2 => m.Unit, _ => m.IdName };
        void Dat(int i, string v) { switch (i) { case 0: tt.Ten = v; break; case 1: tt.MoTa = v; break; case 2: tt.DonVi = v; break; default: tt.Id = v; break; } }
        string nguon = Doc(chuNguon), dich = Doc(chuDich);
        Dat(chuDich, nguon);
        if (chuDoiCho) Dat(chuNguon, dich);
    }

    /// <summary>Edit multiple maps ▸ Address: adds to the start (wrapping at 32 bit) or sets it; the axes
    /// (with Apply on X / Y) move by the same amount. Returns why it cannot, or null.</summary>
    internal string? DatDiaChiMoi(OlsMap m, bool cong, SuaNhieuChon chon, ThuocTinhMap tt, bool ha)
    {
        uint moi = cong ? unchecked((uint)(m.Addr + chon.DiaChiSo)) : (uint)chon.DiaChiSo;
        long lech = (long)moi - m.Addr;
        long co = _pr?.Image?.Length ?? long.MaxValue;
        if (ha && moi + (long)m.ByteLen > co) return "\"" + m.Name + "\": the new address 0x" + moi.ToString("X") + " lies outside the image — nothing changed.";
        if (ha) tt.DiaChi = moi;
        foreach (var (truc, apLen, laX) in new[] { (m.X, chon.ApLenX, true), (m.Y, chon.ApLenY, false) })
        {
            if (!apLen || truc == null || truc.Nhung || truc.Addr == 0) continue;
            long diaTruc = truc.Addr + lech;
            if (diaTruc < 0 || diaTruc + truc.DoDaiByte > co) return "\"" + m.Name + "\": its " + (laX ? "X" : "Y") + " axis would lie outside the image — nothing changed.";
            var t = laX ? tt.X ??= new ThuocTinhTruc() : tt.Y ??= new ThuocTinhTruc();
            t.DiaChi = (uint)diaTruc;
        }
        return null;
    }

    /// <summary>Edit multiple maps ▸ Swap 2d maps: type two-dimensional ⇄ 2D inverse, X/Y size, the
    /// whole axis definitions or only the axis addresses. Returns why it cannot, or null.</summary>
    internal static string? Doi2dMoi(OlsMap m, BanGhiMapOls r, SuaNhieuChon chon, ThuocTinhMap tt)
    {
        int cot = r?.Cot ?? m.Cols, hang = r?.Hang ?? m.Rows;
        uint kieu = r != null && r.Kieu != 0 ? r.Kieu : m.Type;
        if (cot <= 1 || hang <= 1) return "\"" + m.Name + "\" is not a two-dimensional map — not swapped.";
        if (chon.DoiKieu)
        {
            if (kieu is not (4 or 5)) return "\"" + m.Name + "\": only two-dimensional and 2D inverse maps change type — not swapped.";
            tt.Kieu = kieu == 4 ? 5u : 4u;
        }
        if (chon.DoiCoXY) { tt.Cot = hang; tt.Hang = cot; }
        if (chon.DoiTrucTron || chon.DoiDiaChiTruc)
        {
            if (m.X == null || m.Y == null) return "\"" + m.Name + "\" does not have both axes — not swapped.";
            tt.X ??= new ThuocTinhTruc(); tt.Y ??= new ThuocTinhTruc();
            tt.X.DiaChi = m.Y.Addr; tt.Y.DiaChi = m.X.Addr;
            if (chon.DoiTrucTron)
                foreach (var (dich, tu) in new[] { (tt.X, m.Y), (tt.Y, m.X) })
                {
                    dich.Ten = tu.Name; dich.DonVi = tu.Unit; dich.HeSo = tu.Factor; dich.DoDoi = tu.Offset;
                    dich.Nguon = tu.DataSrc; dich.ToChuc = tu.DataOrg; dich.NguocChieu = tu.Guong; dich.Precision = tu.Precision;
                }
        }
        return null;
    }

    /// <summary>An .ols with several versions: asks which one to open (<paramref name="chon"/> ≥ 0 opens
    /// that one without asking). False when the choice was cancelled.</summary>
    private bool ChonVersionKhiMo(string path, HoSoOls hs, ref LoadedImage img, int chon = -1)
    {
        if (hs?.Du == null || hs.Du.Versions.Count <= 1 && chon < 0) return true;
        int k = chon;
        if (k < 0)
        {
            using var h = new HopChonVersion(hs, hs.Du, Path.GetFileName(path), khiMo: true);
            if ((HopChonVersionThay?.Invoke(h) ?? h.ShowDialog(this)) != DialogResult.OK) return false;
            k = h.ChiSoChon;
        }
        if (k < 0 || k >= hs.Du.Versions.Count) return false;
        if (k == hs.Du.VersionMo) return true;
        OlsGhi.MoVersion(hs, k);
        Ols.DecideEndian(hs.Du);
        img = new LoadedImage { Path = path, Kind = "ols", Image = hs.Du.Image, Original = hs.Du.Original, Project = hs.Du };
        return true;
    }
}
