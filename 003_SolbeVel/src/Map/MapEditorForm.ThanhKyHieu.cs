using BeltaNix.App;
using SolbeVel.SoSanh;

namespace SolbeVel.Map;

/// <summary>The symbol bar: its buttons, the commands behind them, the view-mode buttons
/// (Percent && Co.) with their hover preview, and the header-row buttons.</summary>
internal sealed partial class MapEditorForm
{
    private ThanhTayNam _thanh;
    private NutKiHieu _b16, _b32, _bFl, _bSign, _bDec, _bHexB, _bBin, _bHeat;
    private NutKiHieu _bZoom, _bTi11, _bUnzoom;
    private NutKiHieu _bPct, _bDelta, _bX1, _bOrig, _bOrgOrg;
    private NutKiHieu _tbSave, _tbMoVersion;
    private NutKiHieu? _nutTroLy;
    private ToolStripLabel _tbKhoa;
    private ToolStripComboBox _catMod;
    private ToolStripControlHost _oCoHost1, _oCoHost2;
    private ContextMenuStrip _menuGanDay;
    private TieuDeKhung _tieuDe;
    /// <summary>Hover preview of a view mode: the mode shown, the window it is shown in and that window's mode before.</summary>
    private CheDoXem? _xemThu;
    private object? _khungXemThu;
    private CheDoXem _cheDoTruocXemThu;

    internal const string GOI_Y_NUT_TRO_LY = "AI assistant (Shift+F1) — shows or hides the assistant pane on the right of the work area. Nothing is sent until you press Send.";

    /// <summary>Whether the AI assistant is offered. It needs a chat connection to a model, which
    /// this build does not have, so its pane, its Help entry and its toolbar button are left out.</summary>
    internal const bool CoTroLy = false;

    /// <summary>A bar button's click, recorded under its name for the problem report before it runs.</summary>
    internal EventHandler GhiLenhThanh(string chu, EventHandler lam)
        => (s, e) => { BaoLoi.LenhGanDay.Ghi(DateTime.Now, chu); lam(s, e); };

    /// <summary>A bar button's name from its tooltip: the text before " — ", without a trailing key "(…)".</summary>
    internal static string TenNutThanh(string goiY)
    {
        var ten = goiY ?? "";
        int i = ten.IndexOf(" — ", StringComparison.Ordinal);
        if (i >= 0) ten = ten.Substring(0, i);
        ten = ten.TrimEnd();
        int j = ten.LastIndexOf(" (", StringComparison.Ordinal);
        return j > 0 && ten.EndsWith(")", StringComparison.Ordinal) ? ten.Substring(0, j) : ten;
    }

    /// <summary>The view-mode buttons and the mode each one shows.</summary>
    internal IEnumerable<(NutKiHieu nut, CheDoXem cheDo)> NamNut()
    {
        yield return (_bPct, CheDoXem.PhanTram);
        yield return (_bDelta, CheDoXem.Chenh);
        yield return (_bX1, CheDoXem.X1);
        yield return (_bOrig, CheDoXem.Org);
        yield return (_bOrgOrg, CheDoXem.OrgOrg);
    }

    /// <summary>
    /// A view-mode button or key: switches the active window to the mode, or back to the plain
    /// values when it already shows it. A click during the hover preview keeps the mode.
    /// </summary>
    internal void BamCheDo(CheDoXem v)
    {
        bool xemThu = _xemThu == v && _khungXemThu != null;
        var khung = xemThu ? _khungXemThu : KhungLamViec;
        var truoc = xemThu ? _cheDoTruocXemThu : CheDoCua(khung);
        _xemThu = null;
        _khungXemThu = null;
        if (khung == null) return;
        if (LyDoKhongCheDo(v) is string lyDo) { Bao(lyDo); return; }
        DatCheDoKhung(khung, truoc == v ? CheDoXem.GiaTri : v);
    }

    /// <summary>Hovering a view-mode button shows its mode in the active window; leaving puts the window's mode back.</summary>
    private void XemThuCheDo(CheDoXem v, bool vao)
    {
        if (vao)
        {
            var khung = KhungLamViec;
            if (khung == null || LyDoKhongCheDo(v) != null || CheDoCua(khung) == v) return;
            _cheDoTruocXemThu = CheDoCua(khung);
            _khungXemThu = khung;
            _xemThu = v;
            DatCheDoKhung(khung, v);
        }
        else if (_xemThu == v && _khungXemThu is { } khung)
        {
            _xemThu = null;
            _khungXemThu = null;
            if (CheDoCua(khung) == v) DatCheDoKhung(khung, _cheDoTruocXemThu);
        }
    }

    /// <summary>Sets a window's view mode: a map window through its pane kinds, the hexdump through its own.</summary>
    private void DatCheDoKhung(object khung, CheDoXem v)
    {
        if (khung is MapPane p)
        {
            p.Them = v is CheDoXem.X1 or CheDoXem.Org or CheDoXem.OrgOrg ? v : HienChenh.MoBoHeSo(p.Map) ? CheDoXem.SoSanh : CheDoXem.Thuc;
            p.Kieu = v == CheDoXem.Chenh ? KieuHienO.Chenh : v == CheDoXem.PhanTram ? KieuHienO.PhanTram : KieuHienO.GiaTri;
            if (ReferenceEquals(p, _active)) RefreshCells();
            p.Grid?.Invalidate();
        }
        else if (khung is HexView h)
        {
            h.ShowOrig = v is CheDoXem.Org or CheDoXem.OrgOrg;
            h.GocGoc = v == CheDoXem.OrgOrg;
            h.KieuHien = v == CheDoXem.Chenh ? KieuHienO.Chenh : v == CheDoXem.PhanTram ? KieuHienO.PhanTram : KieuHienO.GiaTri;
        }
        DongBoNutChenh();
    }

    /// <summary>The glyph of the "Right window" button: the hexdump's right side, or the table's bar column.</summary>
    private Luoi VeBenPhai()
        => MapIcons.BenPhaiHinh(BangMapLamViec ? (_active!.CotBar ? BenPhai.Bar : BenPhai.Khong) : _hex?.RightSide ?? BenPhai.Khong);

    /// <summary>New (Ctrl+N): imports a file into the project store as a new project.</summary>
    internal void DoNewProject() => NhapDuAnMoi();

    /// <summary>Go to address (Ctrl+G); with Shift the address comes from the clipboard, without the dialog.</summary>
    internal void DoGoto() => MoDiToi((ModifierKeys & Keys.Shift) != 0);

    internal Func<HopThongTinApp, DialogResult>? HopAboutThay;

    /// <summary>Info: program information (version, licence, system), or with the key held the
    /// installed checksum plug-ins; the About dialog's account link opens Account && licence.</summary>
    internal void LenhThongTin(bool plugin)
    {
        if (plugin)
        {
            using var hopPlugin = new HopThongTinPlugin();
            hopPlugin.ShowDialog(this);
            return;
        }
        string giayPhep, taiKhoan;
        try
        {
            var kq = GiayPhepApp.GiayPhep.KetQua;
            (giayPhep, taiKhoan) = (HopGiayPhep.ChuTrangThai(kq), kq.TaiKhoan);
        }
        catch (Exception loi) { (giayPhep, taiKhoan) = ("The licence could not be read — " + loi.Message, ""); }
        using var hop = new HopThongTinApp(giayPhep, taiKhoan);
        if ((HopAboutThay?.Invoke(hop) ?? hop.ShowDialog(this)) == DialogResult.Retry || hop.MoDangKy) MoHopGiayPhep();
    }

    /// <summary>Shows or hides the assistant pane at the right of the work area.</summary>
    internal void DaoTroLy()
    {
        if (_khungTroLy == null) return;
        bool hien = !_khungTroLy.Visible;
        _khungTroLy.Visible = hien;
        if (_tachTroLy != null) _tachTroLy.Visible = hien;
        if (_nutTroLy != null) _nutTroLy.Checked = hien;
    }

    /// <summary>The menu command registered under a header button's name (<see cref="Nho{T}"/>).</summary>
    internal ToolStripItem? MucNutTen(string ten) => _mucNut.TryGetValue(ten, out var it) ? it : null;

    /// <summary>The header row's "Open recent project" arrow.</summary>
    private void BamGanDay(Keys phim) => MoMenuGanDay();

    /// <summary>The header row's session button.</summary>
    private void BamPhien(Keys phim) => MoMenuPhien();

    /// <summary>Open: Version (Ctrl+Shift+O): the versions of the project; the chosen one opens in
    /// a window of its own. Changes made in the dialog (duplicate, delete, swap…) are taken over.</summary>
    internal void MoChonVersion()
    {
        if (_pr == null) { Bao("Open: Version — open a project first."); return; }
        if (_img?.DuAnRieng != null) { MoChonVersionRieng(); return; }
        if (_pr.Versions.Count == 0) { Bao("This project has no versions to open."); return; }
        var nguon = _duAn;
        var hs = _hs;
        var mapTruoc = hs?.MapTrongFile.ToList();
        using var dlg = new HopChonVersion(hs, _pr, _tt?.Xe, false, VersionMoCuaSoKhac())
        {
            ConNguon = () => _cacDuAn.Contains(nguon) && ReferenceEquals(HoSoCua(nguon), hs),
        };
        var kq = HopChonVersionThay is null ? dlg.ShowDialog(this) : HopChonVersionThay(dlg);
        if (!dlg.ConNguon()) { Bao("The source project changed while the dialog was open. Open the dialog again."); return; }
        KichHoatDuAn(nguon, true);
        if (dlg.DaDoi && _hs != null) { HienLaiGiuHoanTac(mapTruoc); DongBoCuaSoKhac(); }
        if (kq == DialogResult.OK && dlg.CacChon.Count == 1) MoCuaSoVersion(dlg.ChiSoChon);
    }

    /// <summary>Properties: Version (Shift+Alt+Enter): name, folder, output, state… of the open version.</summary>
    internal void MoThuocTinhVersion()
    {
        if (_pr == null) { Bao("Properties: Version — open a project first."); return; }
        if (_img?.DuAnRieng != null) { MoThuocTinhVersionRieng(); return; }
        int k = _pr.VersionMo;
        if (k < 0 || k >= _pr.Versions.Count) { Bao("Open a version with Open: Version before editing version properties."); return; }
        var sua = new VersionEdit { nguonHop = _duAn, conNguonHop = ChotMapNguon(), k = k, owner = this };
        var nguon = _duAn;
        var mapTruoc = _hs?.MapTrongFile.ToList();
        uint phienBan = _hs != null ? OlsBanGhiVersion.Doc(_hs.Tho, out _)?.PhienBan ?? 0 : 0;
        using var dlg = new HopThuocTinhVersion(_pr, k, phienBan, _hs == null ? null : sua.Apply,
            _hs == null ? "Opened read-only — no .ols record to write to (open the project with Project ▸ Open…)." : null);
        if (HopThuocTinhVersionThay is null) dlg.ShowDialog(this);
        else HopThuocTinhVersionThay(dlg);
        if (!dlg.DaLuu || !_cacDuAn.Contains(nguon)) return;
        KichHoatDuAn(nguon, true);
        HienLaiGiuHoanTac(mapTruoc);
        DongBoCuaSoKhac();
        CapNhatTieuDe();
    }
}

/// <summary>Builds the header button row of the map selection (<see cref="MapEditorForm"/>.DungHangNut).</summary>
internal static class HangNutMapSelThem
{
    /// <summary>A header button standing for the menu command registered under the same name: its
    /// enabled state, its reason when off and its click all follow that command. Rectangle at 96 dpi.</summary>
    internal static HangNutMapSel Nut(this HangNutMapSel h, string ten, int x, int y, int w, int cao, Func<Luoi> hinh, string goiY)
    {
        ToolStripItem? Muc() => (h.FindForm() as MapEditorForm)?.MucNutTen(ten);
        return h.Them(new HangNutMapSel.Nut
        {
            Ten = ten, O96 = new Rectangle(x, y, w, cao), Hinh = hinh, GoiY = goiY,
            Sang = () => Muc()?.Enabled ?? false,
            LyDo = () => Muc()?.ToolTipText,
            Lam = _ => Muc()?.PerformClick(),
        });
    }
}
