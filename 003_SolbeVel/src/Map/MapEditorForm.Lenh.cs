using BeltaNix.App;

namespace SolbeVel.Map;

/// <summary>Menu plumbing: command items, write commands, sub-menus and the menu state refreshed
/// when a drop-down opens.</summary>
internal sealed partial class MapEditorForm
{
    private MenuStrip? _menu;
    private ContextMenuStrip? _menuBenPhai;
    private ToolStripMenuItem? _mucTroLy;

    private const string THANH_GOP = "Not available: MIROVIA Tune shows one combined symbol bar; its parts cannot be shown or hidden one by one.";
    private const string CHUA_CO_KP = "Not available yet: newer .kp files use an encrypted block that MIROVIA Tune cannot create.";
    private const string GOI_Y_MO_VERSION = "Open: Version — the versions of the open project (Original and its versions) with their dates and comments; the chosen version opens in its own window. The file on disk is not written.";
    private const string GOI_Y_TIM_GIONG = "Searches the project store for projects whose image resembles the open one (software and ECU numbers, content); the most similar come first.";

    /// <summary>
    /// A menu command. The English text is kept as the item's Name (translation changes only the
    /// Text), so code can find the item again. <paramref name="KMuc"/> is the key shown beside the
    /// text, <paramref name="KGoiY"/> (or <paramref name="help"/>) the tooltip. Each run is recorded
    /// in the recent-command list of the problem report.
    /// </summary>
    private static ToolStripMenuItem Lenh(string ten, Action? lam, Keys phim = Keys.None, string? KMuc = null, string? KGoiY = null, string? help = null)
    {
        var mi = new ToolStripMenuItem(ten) { Name = ten, ToolTipText = KGoiY ?? help };
        // Keys that a menu cannot register (a letter without modifier) are only shown.
        if (phim != Keys.None && ToolStripManager.IsValidShortcut(phim)) mi.ShortcutKeys = phim;
        if (KMuc != null) mi.ShortcutKeyDisplayString = KMuc;
        if (lam != null)
            mi.Click += (_, _) => { BaoLoi.LenhGanDay.Ghi(DateTime.Now, ten); lam(); };
        return mi;
    }

    /// <summary>
    /// A command that writes: it carries a <see cref="LenhGhiTag"/> so the write lock can grey it
    /// with its reason, and the lock is asked again when it runs (a key can reach an item whose
    /// state is older than the open project). <paramref name="KViec"/> picks the write kind by the
    /// active window.
    /// </summary>
    private ToolStripMenuItem LenhGhi(string ten, Action? lam, ViecGhi viec, Keys phim = Keys.None, string? KMuc = null, Func<ViecGhi>? KViec = null)
    {
        var the = new LenhGhiTag(viec, lam != null, KViec);
        var mi = Lenh(ten, lam == null ? null : () =>
        {
            if (LyDoGhi(the.Viec) is { } lyDo) { Bao(ten.Replace("&&", "\x01").Replace("&", "").Replace("\x01", "&").TrimEnd('…') + " — " + lyDo); return; }
            lam();
        }, phim, KMuc);
        mi.Tag = the;
        DatTrangThaiGhi(mi);
        return mi;
    }

    /// <summary>A sub-menu holding <paramref name="con"/>; its tooltips are shown.</summary>
    private static ToolStripMenuItem MenuCon(string ten, params ToolStripItem[] con)
    {
        var m = new ToolStripMenuItem(ten) { Name = ten };
        m.DropDownItems.AddRange(con);
        m.DropDown.ShowItemToolTips = true;
        return m;
    }

    /// <summary>A sub-menu that is not available: greyed, the reason as its tooltip and as its only
    /// (greyed) entry.</summary>
    private static ToolStripMenuItem MenuConXam(string ten, string? lyDo = null)
    {
        lyDo ??= "Not available yet.";
        var m = MenuCon(ten, new ToolStripMenuItem(lyDo) { Enabled = false });
        m.Enabled = false;
        m.ToolTipText = lyDo;
        return m;
    }

    /// <summary>Write kind of a command that acts on the active window: raw bytes in the hexdump,
    /// map cells in a map window.</summary>
    private ViecGhi ViecTheoCuaSo() => _page == 0 ? ViecGhi.SuaTho : ViecGhi.SuaMap;

    /// <summary>The item of the main menu (inside the top menu <paramref name="trong"/>) whose
    /// Name is the English text it was built with.</summary>
    private ToolStripMenuItem? MucMenu(string? ten, string? trong = null)
    {
        if (_menu == null || string.IsNullOrEmpty(ten)) return null;
        var goc = trong == null ? _menu.Items : MucMenu(trong)?.DropDownItems;
        return goc == null ? null : TimMuc(goc, ten!);
    }

    private static ToolStripMenuItem? TimMuc(ToolStripItemCollection ds, string ten)
    {
        foreach (ToolStripItem it in ds)
        {
            if (it is not ToolStripMenuItem mi) continue;
            if (string.Equals(mi.Name, ten, StringComparison.Ordinal)) return mi;
            if (mi.HasDropDownItems && TimMuc(mi.DropDownItems, ten) is { } con) return con;
        }
        return null;
    }

    /// <summary>The main menu's closure object: this form plus the items that its View, Window and
    /// Selection handlers refresh.</summary>
    private mj MenuMj()
    {
        string phai = "&Right side";
        return new mj
        {
            epn = this,
            vTrangThai = MucMenu("Status bar", "&View"),
            vHoTroChon = MucMenu(LENH_HO_TRO_CHON, "&View"),
            vDanhDau = MucMenu("Mark current map", "&View"),
            vTi11 = MucMenu("Scale of &1:1", "&View"),
            vNoi = MucMenu("Connect dot&s", "&View"),
            vLuoi = MucMenu("Sho&w helping lines", "&View"),
            vPct = MucMenu("&Percent", "&View"),
            vDelta = MucMenu("&Delta", "&View"),
            vX1 = MucMenu("&Ignore factor / offset", "&View"),
            vOrg = MucMenu("Original values", "&View"),
            vOrgOrg = MucMenu("Original Original values", "&View"),
            vPhai = MucMenu(phai, "&View")?.DropDownItems.OfType<ToolStripMenuItem>().ToArray() ?? [],
            mKieuChon = MucMenu("Selection mode", "Sele&ction"),
            mWindow = MucMenu("&Window"),
            wTab = MucMenu("Tab mode", "&Window"),
            wTachNgang = MucMenu("Split window horizontally", "&Window"),
            wTachDoc = MucMenu("Split window vertically", "&Window"),
            wMax = MucMenu("Maximize", "&Window"),
            wNgang = MucMenu("Tile horizontally", "&Window"),
            wDoc = MucMenu("Tile vertically", "&Window"),
            wSel = MucMenu("Map selection…", "&Window"),
        };
    }

    /// <summary>View and Window menus: checks and enabled states follow the active window.</summary>
    private void HienThiMenu(object? s, EventArgs e)
    {
        var j = MenuMj();
        if (ReferenceEquals(s, j.mWindow)) j.OnWindowMenuOpening(s!, e);
        else j.OnViewMenuOpening(s!, e);
    }

    /// <summary>Edit menu: every write command gets its lock state again, and Paste is greyed
    /// while the clipboard holds nothing it can paste.</summary>
    private void ChueChinhSuaMenu(object? s, EventArgs e)
    {
        if (s is not ToolStripMenuItem m) return;
        void Qua(ToolStripItemCollection ds)
        {
            foreach (ToolStripItem it in ds)
            {
                if (it is not ToolStripMenuItem mi) continue;
                if (mi.Tag is LenhGhiTag)
                {
                    DatTrangThaiGhi(mi);
                    if (mi.Name == "&Paste") XamKhiKhongCoO(mi);
                }
                if (mi.HasDropDownItems) Qua(mi.DropDownItems);
            }
        }
        Qua(m.DropDownItems);
    }

    /// <summary>The selection-mode sub-menu is filled for the active window each time it opens.</summary>
    private void DungNhapKieuChon(ToolStripMenuItem m)
    {
        var j = new mj { epn = this, mKieuChon = m };
        j.OnSelectModeOpening(m, EventArgs.Empty);
    }

    // ---- Project menu refresh (each time it opens) ----

    /// <summary>Export file is offered while a project with an image is the working one.</summary>
    private DuAnMo? vViec => _pr?.Image is { Length: > 0 } ? _duAn : null;

    private ToolStripItem vExportFile => _mucNut["ExportFile"];

    /// <summary>Export, Send mail and the map list export need an open image.</summary>
    private void RefreshExportMenu()
    {
        string? lyDo = _pr?.Image is { Length: > 0 } ? null : "No project is open.";
        foreach (var ten in new[] { "ExportFile", "SendMail" })
            if (_mucNut.TryGetValue(ten, out var it))
            {
                if (lyDo != null) { it.Enabled = false; it.ToolTipText = lyDo; }
                else if (it is ToolStripMenuItem mi && mi.Tag is LenhGhiTag) DatTrangThaiGhi(mi);
            }
    }

    /// <summary>Save: greyed without a project, or with the save lock's reason.</summary>
    private void RefreshSaveItem()
    {
        if (!_mucNut.TryGetValue("Save", out var it) || it is not ToolStripMenuItem mi) return;
        if (_pr == null) { mi.Enabled = false; mi.ToolTipText = "No project is open."; return; }
        DatTrangThaiGhi(mi);
        if (mi.Enabled) mi.ToolTipText = CoDoiChuaLuu ? "The project has unsaved changes — Save writes them to a new file." : "No unsaved changes.";
    }

    /// <summary>The toolbar Save: usable while the save lock allows it; its tooltip tells whether
    /// there are unsaved changes.</summary>
    private void RefreshSaveStatus()
    {
        if (_tbSave == null) return;
        string? lyDo = _pr == null ? "no project is open." : LyDoGhi(ViecGhi.Luu);
        _tbSave.Enabled = lyDo == null;
        _tbSave.ToolTipText = "Save (Ctrl+S) — " + (lyDo ?? (CoDoiChuaLuu ? "unsaved changes; writes a new file, the open file is left as is." : "no unsaved changes."));
    }

    /// <summary>The recent projects are listed in the Project menu above Exit.</summary>
    private void Sa(object? s, EventArgs? e)
    {
        if (_mucNut.TryGetValue("Open", out var mo) && mo.OwnerItem is ToolStripMenuItem mProject && mProject.DropDownItems.Count > 0)
            DungGanDay(mProject, mProject.DropDownItems[mProject.DropDownItems.Count - 1]);
    }

    /// <summary>
    /// True when the project and the state pinned by <paramref name="conNguon"/> are unchanged since
    /// a dialog opened; otherwise nothing is done and the user is told why.
    /// </summary>
    internal bool KiemNguonSua(DuAnMo? duAn, Func<bool> conNguon, string viec)
    {
        // Inside a borrowed project (_dangTam > 0) the working project may differ; outside, the
        // command acts on the working project, so it must still be the one pinned.
        bool duAnCon = duAn == null ? _duAn == null : _cacDuAn.Contains(duAn) && (_dangTam > 0 || ReferenceEquals(duAn, _duAn));
        if (duAnCon && conNguon()) return true;
        Bao(viec + " — the project or its data changed while the dialog was open. Nothing changed; open the dialog again.");
        return false;
    }
}

/// <summary>The "open" entries of the Project menu follow the working project.</summary>
internal static class MucMoDuAn
{
    /// <summary>Open: Version needs a project with versions; Close needs an open project.</summary>
    internal static void RefreshOpenItems(this DuAnMo duAn, MapEditorForm f) => f.CapNhatMucMo(duAn);
}
