using BeltaNix.App;

namespace SolbeVel.Map;

/// <summary>The window's frame: menu, toolbar, status strip, the Map selection pane on the left
/// (title, button row, search, filter row, column header, tree), the work area with its windows,
/// the preview and assistant columns; drag and drop; the first project slot.</summary>
internal sealed partial class MapEditorForm
{
    private SplitContainer _split = null!;
    private VungMdi _vung = null!;
    private HexView _hex = null!;
    private HexDo2d _hex2d = null!;
    private int _hexMode;
    private Control _host = null!, _page2d = null!, _page3d = null!, _pageText = null!;
    private DoThi2D _g2d = null!;
    private Surface3D _s3d = null!;
    private SplitContainer _tachDoi = null!, _tachDoiHex = null!;
    private TableLayoutPanel _xepDoi = null!, _xepDoiHex = null!;
    private KhungDoiMot? _doiLam;
    private bool _dangDongBoLat, _loading, _mapPaneUpdating, _mapPanePending, _paneLaying;
    private DataGridView _tableIdle = null!;
    private ComboBox _op = null!;
    private TextBox _amount = null!, _colsBox = null!;
    private CheckBox _onlySel = null!, _heat = null!;
    private MapPane? _active, _phongTo;
    private TableLayoutPanel? _paneGrid;
    private FlowLayoutPanel? _paneDock;
    private Label? _paneEmpty;
    private ToolTip? _paneTip;
    private long _paneSerial;
    private ContextMenuStrip? _menuVua;
    private NutKiHieu? _bNoiMat, _bLuoi, _bPhai, _bThuTu, _bMoc, _bTimLui, _bTimToi, _bMapSel, _bDanhDauMap, _b8;
    private ToolStripButton? _c8, _c16, _c32;
    private ToolStripItem[]? _nutKhac;
    private OSoXoay? _oCo1, _oCo2;
    private string? _chuTimMo;

    // The preview column at the right of the work area (P).
    private Panel? _khungXemTruoc;
    private Splitter? _tachXemTruoc;
    private Surface3D? _xemTruoc;
    private bool _xemTruocBat;

    // The assistant column; shown and hidden by its menu entry and toolbar button.
    private Panel? _khungTroLy;
    private Splitter? _tachTroLy;

    /// <summary>The menu, the toolbar and the status strip around the map list and the work area.
    /// Docked controls added later sit further out, so the fill goes first and the menu last.</summary>
    private Control BuildContent()
    {
        var goc = new Panel { Dock = DockStyle.Fill, BackColor = Ui.PanelBg, Margin = new Padding(0) };
        var menu = BuildMenu();
        MainMenuStrip = _menu;
        var thanh = BuildSymbolBar();
        var trangThai = BuildStatusStrip();
        _split = new DpiSplitContainer
        {
            Dock = DockStyle.Fill, Orientation = Orientation.Vertical, FixedPanel = FixedPanel.Panel1,
            BackColor = Ui.ChromeEdge, SplitterWidth = Math.Max(4, Ui.Dp(this, 5)),
        };
        _split.Panel1.Controls.Add(BuildMapSelection());
        _split.Panel2.Controls.Add(BuildWindows());
        DungKhungXemTruoc(_split.Panel2);
        goc.Controls.Add(_split);
        goc.Controls.Add(trangThai);
        goc.Controls.Add(thanh);
        goc.Controls.Add(menu);
        return goc;
    }

    /// <summary>The Map selection pane: title, header button row, search box, filter row, column
    /// header and the tree, wired through <see cref="SidePanelHandlers"/>.</summary>
    private Control BuildMapSelection()
    {
        var ben = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 6, BackColor = Ui.WoNenKhung, Margin = new Padding(0), Padding = new Padding(0) };
        ben.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        var menu = new ContextMenuStrip { Renderer = Ui.KieuThanh, ShowItemToolTips = true };
        _tieuDe = new TieuDeKhung { Dock = DockStyle.Fill, Text = "Map selection", Margin = new Padding(0), Font = StripFont() };
        _khungTim = new Panel { Dock = DockStyle.Fill, BackColor = Ui.WoNenKhung, Margin = new Padding(Ui.Dp(this, 5), 0, Ui.Dp(this, 11), Ui.Dp(this, 2)) };
        var h = new SidePanelHandlers { title = _tieuDe, khungTim = _khungTim, menu = menu, owner = this };
        _tieuDe.BamMenu += h.OnTitleMenu;
        _tieuDe.BamDong += DaoMapSelection;
        ben.Enter += h.OnTitleEnter;
        ben.Leave += h.OnTitleLeave;

        _filter = new TextBox { BorderStyle = BorderStyle.None, Font = StripFont(), BackColor = Ui.WoNenKhung };
        _khungTim.Controls.Add(_filter);
        _khungTim.Paint += h.OnSearchPaint;
        _khungTim.Resize += h.OnSearchResize;
        _khungTim.MouseDown += h.OnSearchMouseDown;
        _filter.SizeChanged += h.OnFilterLayoutChanged;
        _filter.Enter += h.OnFilterEnter;
        _filter.Leave += h.OnFilterLeave;
        _filter.KeyDown += h.OnFilterKeyDown;
        _filter.TextChanged += h.OnFilterTextChanged;

        _treeHead = new Panel { Dock = DockStyle.Fill, Height = Ui.Dp(this, 18), BackColor = Ui.WoNenKhung, Margin = new Padding(0), Font = CayChu };
        _treeHead.MouseDown += h.OnHeaderMouseDown;
        _treeHead.MouseMove += h.OnHeaderMouseMove;
        _treeHead.MouseUp += h.OnHeaderMouseUp;
        _treeHead.Paint += (_, e) => VeDauCay(e.Graphics);

        _tree = new CayMapSelection
        {
            Dock = DockStyle.Fill, BorderStyle = BorderStyle.None, Font = CayChu, HideSelection = false,
            FullRowSelect = true, ShowNodeToolTips = true, Margin = new Padding(0), ContextMenuStrip = menu,
        };
        _tree.KeyDown += h.OnTreeKeyDown;
        _tree.MouseDown += h.OnTreeMouseDown;
        _tree.AfterSelect += h.OnTreeAfterSelect;
        _tree.BeforeExpand += h.OnTreeBeforeExpand;
        _tree.AfterExpand += h.OnTreeRedraw;
        _tree.AfterCollapse += h.OnTreeRedraw;
        _tree.Resize += h.OnTreeRedraw;
        _tree.NodeMouseClick += h.OnTreeNodeClick;
        _tree.NodeMouseDoubleClick += h.OnTreeNodeDoubleClick;
        menu.Opening += h.OnTreeMenuOpening;
        DungGoiYDongMap();

        _hangNut = DungHangNut();
        ben.RowStyles.Add(new RowStyle(SizeType.Absolute, Ui.Dp(this, TieuDeKhung.CAO_96)));
        ben.RowStyles.Add(new RowStyle(SizeType.Absolute, Ui.Dp(this, HangNutMapSel.CAO_96) + _hangNut.Margin.Vertical));
        ben.RowStyles.Add(new RowStyle(SizeType.Absolute, Ui.Dp(this, 24)));
        ben.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        ben.RowStyles.Add(new RowStyle(SizeType.Absolute, Ui.Dp(this, 18)));
        ben.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        ben.Controls.Add(_tieuDe, 0, 0);
        ben.Controls.Add(_hangNut, 0, 1);
        ben.Controls.Add(_khungTim, 0, 2);
        ben.Controls.Add(BuildHangLoc(), 0, 3);
        ben.Controls.Add(_treeHead, 0, 4);
        ben.Controls.Add(_tree, 0, 5);
        h.LayoutFilter();
        return ben;
    }

    /// <summary>The column titles of the map list over their columns, with the sort arrow.</summary>
    private void VeDauCay(Graphics g)
    {
        var c = CotChoTest();
        var ha = CauHinh.HienTai;
        void Cot(string chu, bool an, int tu, int den)
        {
            int le = Ui.Dp(this, 3);
            if (an || den - tu <= le) return;
            TextRenderer.DrawText(g, chu, _treeHead.Font, new Rectangle(tu + le, 0, den - tu - le, _treeHead.Height), Ui.ChromeText,
                TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine);
        }
        Cot("Address", ha.AnCotDiaChi, c.cotDiaChi, c.cotTen);
        Cot("Name", ha.AnCotTen, c.cotTen, c.cotCo);
        Cot("Size", ha.AnCotCo, c.cotCo, c.cho);
        VeMuiTenSapMap(g, _treeHead.Height);
    }

    /// <summary>Ctrl+K: shows or hides the Map selection pane.</summary>
    internal void DaoMapSelection()
    {
        _split.Panel1Collapsed = !_split.Panel1Collapsed;
        if (!_split.Panel1Collapsed) HenKhungMapSelection();
        DongBoNutDieuHuong();
    }

    /// <summary>The twin-pane split under a map or hexdump window: the window's own views on top,
    /// the twin panes stacked below (collapsed while there are none).</summary>
    private Control BocKhungDoi(TableLayoutPanel holder) => BocKhung(holder, out _tachDoi, out _xepDoi);

    private Control BocKhungDoiHex(TableLayoutPanel holder) => BocKhung(holder, out _tachDoiHex, out _xepDoiHex);

    private Control BocKhung(Control tren, out SplitContainer tach, out TableLayoutPanel xep)
    {
        tach = new DpiSplitContainer
        {
            Dock = DockStyle.Fill, Orientation = Orientation.Horizontal, BackColor = DkBack,
            Panel1MinSize = Ui.Dp(this, 60), Panel2MinSize = Ui.Dp(this, 60), Panel2Collapsed = true,
            SplitterWidth = Math.Max(4, Ui.Dp(this, 5)), Margin = new Padding(0),
        };
        xep = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, BackColor = DkBack, Margin = new Padding(0), Padding = new Padding(0) };
        xep.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        tach.Panel1.Controls.Add(tren);
        tach.Panel2.Controls.Add(xep);
        return tach;
    }

    /// <summary>The shown view of the hexdump window: Text, 2d or 3d/slices.</summary>
    private Control HexDangHien => _hexMode == 0 ? _hex : _hexMode == 1 ? _hex2d : _hex3d;

    /// <summary>The hexdump view has the keyboard.</summary>
    private bool HexCoFocus => _hex != null && HexDangHien is { Focused: true };

    /// <summary>A map table (not the idle one) has the keyboard, and no cell is being typed.</summary>
    private bool BangCoFocus => _table is { Focused: true } t && !ReferenceEquals(t, _tableIdle);

    /// <summary>The first project: the clean value of every per-project field is kept (a new project
    /// starts from it), the fields become project 1 and its windows are hooked up.</summary>
    private void KhoiTaoNhieuDuAn()
    {
        foreach (var fi in FiDuAn) _bienSach[fi.Name] = fi.GetValue(this);
        _duAn = new DuAnMo(++_demDuAn);
        _cacDuAn.Add(_duAn);
        NoiCuaSoDuAn();
    }

    /// <summary>Files dropped on <paramref name="c"/> (the window, or any part of it) open by their
    /// type, in the project whose window they were dropped on; definition files wait while the editor
    /// is busy.</summary>
    private void GanNhanThaFile(Control c)
    {
        if (!_noiNhanTha.Add(c)) return;
        c.AllowDrop = true;
        c.DragEnter += (_, e) => e.Effect = e.Data?.GetDataPresent(DataFormats.FileDrop) == true ? DragDropEffects.Copy : DragDropEffects.None;
        c.DragDrop += (_, e) =>
        {
            if (e.Data?.GetData(DataFormats.FileDrop) is not string[] tep || tep.Length == 0) return;
            // The innermost control under the drop point tells the project.
            Control dich = c;
            var p = c.PointToClient(new Point(e.X, e.Y));
            while (dich.GetChildAtPoint(p) is { } con) { p = con.PointToClient(dich.PointToScreen(p)); dich = con; }
            // Opened after the drop returns, so the dragging program is not held by a dialog.
            var hang = new DropQueue { con = new Queue<string>(tep), dich = dich, duAnDich = DuAnCuaControl(dich) ?? _duAn, owner = this };
            BeginInvoke((Action)hang.Drain);
        };
    }

    /// <summary>The preview column at the right of <paramref name="cha"/>: a 3d view of the map or
    /// selection being looked at, behind a splitter.</summary>
    private void DungKhungXemTruoc(Control cha)
    {
        _xemTruoc = new Surface3D { Dock = DockStyle.Fill, Margin = new Padding(0), CoChuToiUu = true };
        var tieuDe = new TieuDeKhung { Dock = DockStyle.Top, Text = "Preview", CoMenu = false, Font = StripFont() };
        tieuDe.BamDong += DaoXemTruoc;
        _khungXemTruoc = new Panel { Dock = DockStyle.Right, Width = Ui.Dp(this, 300), BackColor = DkBack, Visible = false };
        _khungXemTruoc.Controls.Add(_xemTruoc);
        _khungXemTruoc.Controls.Add(tieuDe);
        _tachXemTruoc = new Splitter { Dock = DockStyle.Right, Width = Math.Max(4, Ui.Dp(this, 5)), BackColor = Ui.ChromeEdge, MinSize = Ui.Dp(this, 120), Visible = false };
        // Added after the work area, so both dock outside it; the column last, outermost.
        cha.Controls.Add(_tachXemTruoc);
        cha.Controls.Add(_khungXemTruoc);
    }

    /// <summary>P: shows or hides the preview column; shown, it takes the map being edited or the
    /// hexdump's selection at once.</summary>
    internal void DaoXemTruoc()
    {
        if (_khungXemTruoc == null || _tachXemTruoc == null) return;
        _xemTruocBat = !_xemTruocBat;
        _khungXemTruoc.Visible = _tachXemTruoc.Visible = _xemTruocBat;
        if (!_xemTruocBat) { Bao("Preview hidden."); return; }
        if (_page != 0 && _cur != null && _vals != null) HienXemTruoc(_cur, _vals);
        else XemTruocVungChon();
        Bao("Preview: the map being edited, the map list's selection or the hexdump selection, as a 3d view.");
    }

    /// <summary>After a hexdump cursor move: the selection (as rows of the hexdump's width) or, without
    /// one, the map under the cursor goes to the preview.</summary>
    private void XemTruocVungChon()
    {
        if (!_xemTruocBat || _pr?.Image is not { Length: > 0 } anh || _hex == null) return;
        if (_hex.VungChon is (long tu, long den) && den >= tu)
        {
            int coO = Math.Max(1, _hex.Elem);
            long dai = den - tu + 1;
            int cot = (int)Math.Max(1, Math.Min(_hex.PerRow / coO, dai / coO));
            int hang = (int)Math.Min(512, dai / ((long)cot * coO));
            if (hang < 1 || tu + (long)hang * cot * coO > anh.Length) return;
            var m = new OlsMap
            {
                Name = "Selection " + Disp(tu), Addr = (uint)tu, Rows = hang, Cols = cot, Elem = coO,
                Be = _hex.Be, Signed = _hex.Signed, Float = _hex.SoThuc, Precision = 0,
            };
            HienXemTruoc(m, m.Read(anh));
        }
        else if (_hex.MapTaiConTro is { KhongDocDuoc: null } m && (long)m.Addr + m.ByteLen <= anh.Length)
            HienXemTruoc(m, m.Read(anh));
    }

    private void HienXemTruoc(OlsMap m, double[,] vals)
    {
        if (_xemTruoc == null) return;
        var moc = Moc;
        _xemTruoc.SetMap(m, vals, moc != null && (long)m.Addr + m.ByteLen <= moc.Length ? m.Read(moc) : null);
    }

    /// <summary>Device pixels for <paramref name="v"/> at 96 dpi on <paramref name="c"/>'s screen.</summary>
    private static int Dp(Control c, int v) => Ui.Dp(c, v);

    internal Func<HopSuaGhiChu, DialogResult>? HopSuaGhiChuThay;

    /// <summary>Previews the map of a map-list row (the map being edited with its current values).</summary>
    private void XemTruocDongCay(TreeNode? node)
    {
        if (!_xemTruocBat || node?.Tag is not OlsMap m || _pr?.Image is not { Length: > 0 } anh) return;
        if (ReferenceEquals(m, _cur) && _vals != null) HienXemTruoc(m, _vals);
        else if (m.KhongDocDuoc == null && (long)m.Addr + m.ByteLen <= anh.Length) HienXemTruoc(m, m.Read(anh));
    }

    /// <summary>The assistant column at the right of the work area, hidden until its menu entry or
    /// toolbar button shows it; its ✕ hides it again.</summary>
    private (Control splitRight, Control aiPanel) DungKhungTroLy()
    {
        var tieuDe = new TieuDeKhung { Dock = DockStyle.Top, Text = "AI assistant", CoMenu = false, Font = StripFont() };
        _khungTroLy = new Panel { Dock = DockStyle.Right, Width = Ui.Dp(this, 320), BackColor = Ui.PanelBg, Visible = false };
        _khungTroLy.Controls.Add(tieuDe);
        _tachTroLy = new Splitter { Dock = DockStyle.Right, Width = Math.Max(4, Ui.Dp(this, 5)), BackColor = Ui.ChromeEdge, MinSize = Ui.Dp(this, 160), Visible = false };
        tieuDe.BamDong += () => _khungTroLy.Visible = _tachTroLy.Visible = false;
        return (_tachTroLy, _khungTroLy);
    }
}
