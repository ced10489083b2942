namespace SolbeVel.Map;

/// <summary>Danh sách map (cây) bên trái: ô tìm, cột, nút trên dòng dự án, menu ▼ và các lời giải thích.</summary>
internal sealed partial class MapEditorForm
{
    private TextBox _filter;
    private Control _treeHead;
    private ContextMenuStrip? _menuTamGiac;
    /// <summary>The divider being dragged in the column header (1..3), 0 = none.</summary>
    private int _keoCot;
    private CotSapMap? _bamCotSap;
    /// <summary>Column widths the user dragged (address, name, size) in 96-dpi pixels; 0 = automatic.</summary>
    private int _cotRongA, _cotRongM, _cotRongS;
    /// <summary>Nesting depth of write batches, and whether the tree waits for the outer one to end.</summary>
    private int _loGhi;
    private bool _loCay, _henLocLai;
    private System.Windows.Forms.Timer? _henDungCay;
    private long _lanDungCayMs;
    /// <summary>Test hooks: the map list help text, the search history drop-down.</summary>
    internal Action<string>? GiaiThichDanhSachMapThay;
    internal Action? MoThaTimThay;

    /// <summary>Below this many maps the tree is refilled at once while typing in the search field;
    /// the same 1000 is the autosave clock period in ms.</summary>
    private const int NGUONG_MAP = 1000;
    /// <summary>How long the refill waits after the last key in a large tree.</summary>
    private const int HEN_DUNG_CAY_MS = 300;
    private const string CHUA_THU_MUC = "Not available yet: map folders cannot be created, moved, deleted or edited in MIROVIA Tune.";
    private const string LY_DO_COT_KHONG_CO = "Not available yet: MIROVIA Tune does not show this column.";
    private const string LY_DO_MO_RONG = "Not available yet: a project expands by a click on the expand icon of its line.";
    private const string LY_DO_KEO_THU_MUC = "Not available yet: folders cannot be moved by drag and drop.";
    private const string LY_DO_NGON_NGU = HopCapNhatDuAn.LY_DO_NGON_NGU;
    private const string LY_DO_SUA_TRUC_TIEP = "Not available yet: names are changed in the map properties (Alt+Enter), not directly in the list.";
    private const string LY_DO_TU_CUON = "The map list never scrolls by itself in MIROVIA Tune; this cannot be changed yet.";
    private const string CAU_MENU_TIEU_DE = "Map selection — the commands of the list are in the ▼ menu above it and in the right-click menu of a line.";
    private const string CAU_DANH_SACH_MAP =
        "The map list shows one line per open project with its Hexdump, My maps and Potential maps.\r\n\r\n"
        + "• Click a map to select it, double-click (or Enter) to open its window; Ctrl / Shift add to the selection.\r\n"
        + "• The search field filters by name (and, with the option, only the current project); Alt+Down opens its history.\r\n"
        + "• The buttons above the list filter by bit width, changes, size, markers and duplicates; Off clears every filter.\r\n"
        + "• Click a column header to sort, drag its edge to resize it, right-click it to choose the columns.\r\n"
        + "• A folder shows (changed/total) maps; changed maps differ from the reference (Original or reference version).\r\n"
        + "• The ✕ on a project line closes that project, the arrow beside it folds it.";

    /// <summary>A map is shown faint in the list while it is hidden (the list then shows hidden maps too).</summary>
    private bool MapHienNhat(OlsMap m) => _mapAn.Contains(m);

    /// <summary>The column divider at x in the header: 1 address|name, 2 name|size, 3 after size; 0 none.</summary>
    private int VachCotTai(int x)
    {
        var c = CotChoTest();
        var ch = BeltaNix.App.CauHinh.HienTai;
        int gan = Ui.Dp(this, 3);
        if (!ch.AnCotDiaChi && Math.Abs(x - c.cotTen) <= gan) return 1;
        if (!ch.AnCotTen && Math.Abs(x - c.cotCo) <= gan) return 2;
        if (!ch.AnCotCo && Math.Abs(x - c.cho) <= gan) return 3;
        return 0;
    }

    /// <summary>Drag of divider <paramref name="vach"/> to x: the column left of it takes the new width
    /// (header redrawn at once, the rows when the drag ends).</summary>
    private void DatRongCotCay(int vach, int x)
    {
        var c = CotChoTest();
        int trai = vach switch { 1 => c.cotDiaChi, 2 => c.cotTen, 3 => c.cotCo, _ => x };
        int rong96 = (int)Math.Round(Math.Max(Ui.Dp(this, 24), x - trai) * 96.0 / DeviceDpi);
        switch (vach)
        {
            case 1: _cotRongA = rong96; break;
            case 2: _cotRongM = rong96; break;
            case 3: _cotRongS = rong96; break;
            default: return;
        }
        _treeHead?.Invalidate();
    }

    /// <summary>End of a column drag: the rows take the new widths (kept for this session).</summary>
    private void LuuRongCotCay()
    {
        DoiCotCay();
        _wb.Log($"Map list columns: address {_cotRongA}, name {_cotRongM}, size {_cotRongS} (96-dpi pixels, 0 = automatic).");
    }

    /// <summary>Whether p hits the icon of a project line: ✕ (close) at the right end, the fold arrow left of it.</summary>
    private bool TrungBieuTuongGoc(BieuTuongGocCay icon, TreeNode goc, Point p)
    {
        if (_tree == null || goc == null) return false;
        int s = Ui.Dp(this, 16), le = Ui.Dp(this, 2);
        int x = _tree.ClientSize.Width - le - s - (icon == BieuTuongGocCay.Gap ? s + le : 0);
        return new Rectangle(x, goc.Bounds.Top + (goc.Bounds.Height - s) / 2, s, s).Contains(p);
    }

    /// <summary>The drop-down arrow drawn at the right end of the search box (the 19 dp the field leaves free).</summary>
    private Rectangle ONutThaTim()
        => _khungTim == null ? Rectangle.Empty : new Rectangle(_khungTim.Width - Ui.Dp(this, 19), 0, Ui.Dp(this, 19), _khungTim.Height);

    /// <summary>Opens (or closes) the search history under the search box.</summary>
    private void MoThaTim()
    {
        if (MoThaTimThay != null) { MoThaTimThay(); return; }
        if (_thaTim == null || _khungTim == null) return;
        if (_thaTim.Visible) { _thaTim.Close(); return; }
        if (_thaTim.Items.Count == 0) { Bao("The search field has no history yet."); return; }
        _thaTim.Show(_khungTim, new Point(0, _khungTim.Height));
    }

    /// <summary>Why a display mode cannot be used now; null = it can.</summary>
    private string? LyDoKhongCheDo(CheDoXem v)
    {
        if (_pr?.Image == null) return "No file is open.";
        return v switch
        {
            CheDoXem.Chenh or CheDoXem.PhanTram or CheDoXem.Org when Moc == null
                => "This file has no Original version and no reference version is chosen — there is nothing to compare with.",
            CheDoXem.OrgOrg when _pr.Original == null => "This file has no Original version.",
            CheDoXem.OrgOrg when _moc is null or { LaOriginal: true }
                => "Only while a reference version is chosen (View ▸ Choose reference version…).",
            _ => null,
        };
    }

    /// <summary>The View and Window menu items whose checks and greys follow the state when the menu opens.</summary>
    private sealed partial class mj
    {
        internal MapEditorForm epn;
        internal ToolStripMenuItem vTrangThai, vHoTroChon, vDanhDau, vTi11, vNoi, vLuoi, vPct, vDelta, vX1, vOrg, vOrgOrg;
        internal ToolStripItem[] vPhai;
        internal ToolStripMenuItem mKieuChon, mWindow, wTab, wTachNgang, wTachDoc, wMax, wNgang, wDoc, wSel;
    }
}
