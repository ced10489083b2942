using SolbeVel.SoSanh;
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace SolbeVel.Map
{
    /// Trình chỉnh sửa Map ngay trong cửa sổ chính: mỗi Map mở vào một khung trên sàn làm việc.
    internal sealed partial class MapEditorForm : Form
    {
        // Bảng Map thô: nền tối, chữ trắng, không kẻ viền ô.
        private DataGridView NewGrid()
        {
            var t = SolbeVel.Ui.Grid<BangSoMap>(false);
            t.PhimLenh = PhimLenhBang;
            t.LanChuotThay = (delta, phim) => LanBangMap(t, delta, phim);
            t.AllowUserToResizeColumns = true;
            t.BackgroundColor = DkBack;
            t.Tag = MiroviaTheme.MapTable;                       // lưới bảng Map theo chế độ ngày/đêm
            t.GridColor = DkBack;               // khe lưới cùng màu nền ô
            t.CellBorderStyle = DataGridViewCellBorderStyle.None;
            t.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.None;
            t.DefaultCellStyle.BackColor = DkBack;
            t.DefaultCellStyle.ForeColor = WoMapChu;
            t.DefaultCellStyle.SelectionBackColor = MiroviaTheme.Enabled ? MiroviaTheme.Selection : Color.White;
            t.DefaultCellStyle.SelectionForeColor = MiroviaTheme.Enabled ? MiroviaTheme.SelectedInk : DaoMau(WoMapChu);
            var mapFont = SolbeVel.Ui.MonoDuLieu(_hexFontPt, DeviceDpi);
            t.DefaultCellStyle.Font = mapFont;
            t.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;   // giá trị căn phải trong ô
            t.DefaultCellStyle.Padding = new Padding(0);
            t.AlternatingRowsDefaultCellStyle.BackColor = DkBack;
            t.ColumnHeadersDefaultCellStyle.BackColor = DkBack;
            t.ColumnHeadersDefaultCellStyle.ForeColor = WoMapChu;
            t.ColumnHeadersDefaultCellStyle.SelectionBackColor = DkBack;
            t.ColumnHeadersDefaultCellStyle.Font = mapFont;                      // tiêu đề cùng phông dữ liệu
            t.ColumnHeadersDefaultCellStyle.WrapMode = DataGridViewTriState.False;
            // Đổi DPI theo cửa sổ cha thì tính lại cỡ bảng.
#if !MONO_WINFORMS
            t.DpiChangedAfterParent += (_, _) => CoBangSauDoiDpi(t);
#endif
            DatCoBangChuan(t);
            t.CellPainting += VeOBangChuan;
            t.Paint += VeTrucBangChuan;
            t.Paint += VeChamVisualizer;
            // Chỗ nền lưới lộ do cuộn ngang/dọc — Invalidate theo mọi Scroll.
            t.Scroll += (s, e) => ((Control)t).Invalidate();
            t.CurrentCellChanged += (s, e) => ((Control)t).Invalidate();   // ô chọn đổi = vẽ lại
            t.ReadOnly = LyDoGhi(BeltaNix.App.ViecGhi.SuaMap) != null;   // không được sửa Map thì khóa gõ
            t.CellEndEdit += (s, e) =>
            {
                var du = DuAnCuaControl(t);
                // An edit that ends in a grid belonging to another open project, outside any
                // temporary switch (_dangTam == 0), is replayed inside that project. OnCellEdited
                // then writes to the right data. It runs only if that grid is still the current
                // table after the switch.
                if (du != null && !ReferenceEquals(du, _duAn) && _dangTam == 0 && _cacDuAn.Contains(du))
                { TrongDuAn(du, () => { ActivateGrid(t); if (ReferenceEquals(t, _table)) OnCellEdited(e.RowIndex, e.ColumnIndex); }); return; }
                ActivateGrid(t);
                OnCellEdited(e.RowIndex, e.ColumnIndex);
            };
            t.Enter += (s, e) => { ActivateGrid(t); KichHoat(1); };   // vào lưới = khung của lưới thành khung đang dùng
            t.CellClick += (s, e) => { ActivateGrid(t); KichHoat(1); };
            // Đổi ô trên bảng đang dùng thì cập nhật thanh trạng thái.
            t.CurrentCellChanged += (s, e) => { if (ReferenceEquals(t, _table) && _page != 0) UpdateStatus(); };
            // _dangDongBoLat guards against feedback loops. Moving the cursor from the synced view
            // changes CurrentCell, which would move that view again.
            t.CurrentCellChanged += (s, e) => { if (ReferenceEquals(t, _table) && LatDangHien && !_dangDongBoLat) DatConTroLat(null); };
            t.CurrentCellChanged += (s, e) => { if (ReferenceEquals(t, _table) && !_dangDongBoLat) KhungDoiTheoBang(); };
            t.SelectionChanged += (s, e) => { if (ReferenceEquals(t, _table) && _page != 0) BaoVungChonBang(); };
            t.KeyDown += (s, e) =>
            {
                // While a cell editor is open, keys belong to the editor, so shortcuts such as
                // Delete or Ctrl+- edit text instead.
                if (t.IsCurrentCellInEditMode) return;            // đang gõ trong ô: không bắt phím
                // Ctrl+Alt branches must come before the plain Ctrl+Add/Subtract branches. Those
                // do not test Alt for Add only via !e.Alt, and order decides which handler wins.
                if (e.Control && e.Alt && e.KeyCode is Keys.Add or Keys.Oemplus)
                    BoChonTheoMoc(1);                                   // Ctrl+Alt+Numpad+
                else if (e.Control && e.Alt && !e.Shift && e.KeyCode is Keys.Subtract or Keys.OemMinus)
                    BoChonTheoMoc(-1);                                  // Ctrl+Alt+Numpad−
                else if (e.Control && e.Alt && !e.Shift && e.KeyCode is Keys.D0 or Keys.NumPad0)
                    BoChonTheoMoc(2);                                   // Ctrl+Alt+0
                else if (e.Control && !e.Alt && !e.Shift && e.KeyCode == Keys.F11)
                    DatMapVeGoc();                                  // Ctrl+F11: đưa Map về dữ liệu gốc
                else if (!e.Control && !e.Alt && !e.Shift && e.KeyCode == Keys.Delete)
                    ChonTrongBang("nothing", false);                    // Delete
                else if (e.Control && !e.Alt && e.KeyCode is Keys.Add or Keys.Oemplus)
                    GridBump(+1, ctrl: true);                           // Ctrl+Numpad+: tăng giá trị ô
                else if (e.Control && !e.Alt && e.KeyCode is Keys.Subtract or Keys.OemMinus)
                    GridBump(-1, ctrl: true);                           // Ctrl+Numpad−: giảm giá trị ô
                else if (e.Control && !e.Alt && e.Shift && e.KeyCode == Keys.A)
                    DoChangeRelative(false);                       // Ctrl+Shift+A
                else if (e.Control && !e.Alt && e.Shift && e.KeyCode == Keys.P)
                    DoChangeRelative(true);                        // Ctrl+Shift+P
                else if (e.Control && !e.Alt && e.Shift && e.KeyCode == Keys.M)
                    DoiLienMachChuNhat();                          // Ctrl+Shift+M
                else return;
                // Only handled shortcuts reach here; the final else returns. Other keys still
                // reach the grid's default handling.
                e.Handled = true; e.SuppressKeyPress = true;
            };
            t.CellMouseClick += (s, e) => MoMenuBang(t, e);
            GanKieuChon(t);
            GanLichSuChon(t);
            return t;
        }

        /// Lưới được dùng thì khung chứa nó thành khung đang dùng.
        private void ActivateGrid(DataGridView g)
        {
            var pane = _panes.FirstOrDefault(x => ReferenceEquals(x.Grid, g));
            // ActivatePane runs only on an actual change, since Enter and CellClick fire
            // repeatedly on the same grid.
            if (pane != null && !ReferenceEquals(pane, _active)) ActivatePane(pane);   // chỉ khi khác khung đang dùng
        }

        private static void MauCotTruc(DataGridViewColumn head)
        {
            head.DefaultCellStyle.BackColor = DkBack;
            head.DefaultCellStyle.ForeColor = WoMapChu;
            head.DefaultCellStyle.SelectionBackColor = DkBack;
            head.DefaultCellStyle.SelectionForeColor = WoMapChu;
        }

        // ---------- Quản lý nhiều khung MapPane ----------
        /// Mở một Map vào khung mới của lưới sàn. Map đã có khung thì trả khung cũ. Hết chỗ → thu khung cũ nhất
        /// (ưu tiên khung chưa sửa) thành tab; tối đa 16 khung — quá thì đóng khung cũ nhất.
        private MapEditorForm.MapPane OpenPane(OlsMap m)
        {
            var tonTai = PaneFor(m);
            // A map never gets two panes. Edits in one would not be shown in the other.
            if (tonTai != null) return tonTai;        // 1 Map = 1 khung
            // Limits are enforced before the new pane is built and added. This way it is never
            // itself folded or closed on arrival.
            EnforcePaneLimits();
            MapEditorForm.MapPane p;
            // The pane is built under a temporary classic theme, then the dark theme is applied
            // once to the whole tree if enabled.
            using (MiroviaTheme.TamCoDien())
                p = DungKhung(m);
            if (MiroviaTheme.Enabled) MiroviaTheme.Apply(p);
            _panes.Add(p);
            PaneTitle(p);
            RelayoutPanes();
            return p;
        }

        /// Dựng khung một Map: Padding 1 tạo viền mỏng + thanh tiêu đề (nhãn + Fold/Max/Shut) + bảng Map thô.
        private MapEditorForm.MapPane DungKhung(OlsMap m)
        {
            // Serial grows with each pane and never repeats. Limit enforcement uses it as open
            // order, lowest being oldest.
            var p = new MapEditorForm.MapPane { Map = m, Serial = ++_paneSerial, ColumnCount = 1, RowCount = 2, Margin = new Padding(2), BackColor = DkLine, Padding = new Padding(1) };
            p.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            p.RowStyles.Add(new RowStyle(SizeType.AutoSize));     // hàng 0: thanh tiêu đề
            p.RowStyles.Add(new RowStyle(SizeType.Percent, 100F)); // hàng 1: bảng Map thô
            // Thanh tiêu đề 4 cột: nhãn tên giãn ngang + ba nút.
            p.Bar = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 4, RowCount = 1, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, BackColor = WoTieuDeOff, Margin = new Padding(0) };
            p.Bar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));     // cột 0: tên giãn ngang, nút đẩy sát phải
            p.Bar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));          // cột 1: "—"
            p.Bar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));          // cột 2: "☐"
            p.Bar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));          // cột 3: "✕"
            p.Title = new Label { Dock = DockStyle.Fill, AutoSize = false, Font = Ui.Body, ForeColor = Color.White, BackColor = WoTieuDeOff,
                TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true, UseMnemonic = false, Margin = new Padding(0), Padding = new Padding(SolbeVel.Ui.Dp(this, 6), 0, 0, 0),
                Cursor = Cursors.Hand };
            p.Title.Height = SolbeVel.Ui.Dp(this, 22);
            p.Title.MouseDown += (_, _) => ActivatePane(p);    // bấm tiêu đề = đưa khung lên đang dùng
            p.Title.DoubleClick += (_, _) => PhongToPane(p);   // đúp vào tiêu đề = phóng to khung
            p.Bar.Controls.Add(p.Title, 0, 0);
            p.Fold = PaneBtn("—", "Minimize — collapse this window to the tab row at the bottom, like a minimized window. Click again to restore it.",
                (_, _) => FoldPane(p, !p.Collapsed));
            p.Bar.Controls.Add(p.Fold, 1, 0);
            p.Max = PaneBtn("☐", "Maximize — this window takes the whole area, the others collapse to the bottom. Click again to restore.",
                (_, _) => PhongToPane(p));
            p.Bar.Controls.Add(p.Max, 2, 0);
            p.Shut = PaneBtn("✕", "Close — close this window only. The map stays in the list, the ROM image is not touched.",
                (_, _) => ClosePane(p, true));
            p.Shut.FlatAppearance.MouseOverBackColor = WoNutDongRe;
            p.Bar.Controls.Add(p.Shut, 3, 0);
            p.Controls.Add(p.Bar, 0, 0);
            p.Grid = NewGrid();
            p.Grid.Dock = DockStyle.Fill;                      // the table fills row 1, not the grid's default size
            p.Kieu = Moc != null
                ? HienChenh.KieuMacDinh(m) : KieuHienO.Goc; p.Them = HienChenh.MoBoHeSo(m) ? CheDoXem.SoSanh : CheDoXem.Thuc;
            p.CotBar = CotBarKhiMo(m);
            p.Grid.ReadOnly = KhoaGoO(p);
            p.Controls.Add(p.Grid, 0, 1);
            PaneTitle(p);
            return p;
        }

        /// Giới hạn khung: THU bớt để chừa chỗ, rồi MỚI đóng hẳn khung ít quan trọng nhất.
        private void EnforcePaneLimits()
        {
            int fit = FitPanes();
            // Fold the oldest clean open window first (unsaved windows sort after clean ones, then
            // by open order) until one slot is free below the fit count. The second condition
            // stops the loop once nothing is left open, even when the fit count is 2 or more.
            while (_panes.Count(x => !x.Collapsed) >= fit && _panes.Any(x => !x.Collapsed))
            {
                var thu = _panes.Where(x => !x.Collapsed).OrderBy(x => x.Dirty ? 1 : 0).ThenBy(x => x.Serial).First();
                FoldPane(thu, true);
                _wb.Log("Minimized window \"" + thu.Map.Name + "\" — the screen only has room for " + fit + " open windows at once. Click ▸ on its title bar to restore it.");
            }
            // The hard cap counts folded windows too, so a new map can push out a folded one. The
            // same order applies: clean windows before unsaved ones, oldest first. The count is
            // checked with >= so that 15 remain and the pane being opened becomes the 16th.
            while (_panes.Count >= 16)
            {
                var dong = _panes.OrderBy(x => x.Dirty ? 1 : 0).ThenBy(x => x.Serial).First();
                _wb.Log("Closed window \"" + dong.Map.Name + "\" — limit of 16 windows. The map stays in the list; double-click it in the tree to reopen.");
                ClosePane(dong, false);
            }
        }

        /// Vùng đặt khung: lưới sàn nếu đủ lớn, không thì vùng giữa trừ phần dành cho dãy tab.
        private Size PaneArea()
        {
            var grid = _paneGrid?.ClientSize ?? Size.Empty;
            // The floor grid is used only once it can hold one minimum-size window. Otherwise the
            // host estimate reserves 120 dp for the tab row.
            if (grid.Width >= PaneMinW && grid.Height >= PaneMinH) return grid;
            var host = _host?.ClientSize ?? Size.Empty;
            if (host.Width > 0 && host.Height > 0)
                return new Size(host.Width, Math.Max(0, host.Height - SolbeVel.Ui.Dp(this, 120)));
            return Size.Empty;
        }

        /// Số khung có thể mở cùng lúc ở kích thước tối thiểu.
        private int FitPanes()
        {
            var area = PaneArea();
            // Before the work area has a size, assume 4, so opening early does not fold or close
            // everything.
            if (area.Width <= 0 || area.Height <= 0) return 4;
            int cols = Math.Max(1, area.Width / PaneMinW);
            int rows = Math.Max(1, area.Height / PaneFitH);
            // Clamped to 2..16. Example: 1300×700 area with PaneMinW 400 gives 3 columns. At least
            // two windows can always stay open, matching the 16-window hard cap.
            return Math.Max(2, Math.Min(16, cols * rows)); // ít nhất hai
        }

        /// Số cột lưới khung: theo số khung mở, không quá số cột vừa bề rộng sàn.
        private int WantCols()
        {
            int n = _panes.Count(p => !p.Collapsed);
            if (n <= 1) return 1;
            int ideal = n <= 4 ? 2 : n <= 9 ? 3 : 4;                     // 2–4 khung → 2 cột; 5–9 → 3; hơn nữa → 4
            // Capped by how many minimum-width columns fit on screen. Example: 6 open windows
            // would want 3 columns, but only 2 fit in a 900-wide area with PaneMinW 400.
            int cliW = PaneArea().Width; int byScreen = cliW > 0 ? Math.Max(1, cliW / PaneMinW) : 1;
            return Math.Max(1, Math.Min(ideal, byScreen));
        }

        /// Bố trí lại: các khung mở xếp lưới chia đều (quá thấp thì cuộn), khung thu gọn thành dãy tab dưới đáy.
        private void RelayoutPanes()
        {
            // The _paneLaying guard stops re-entry. Folding, activating or resizing during this
            // pass can call back into RelayoutPanes.
            if (_paneGrid == null || _paneDock == null || _paneEmpty == null || _paneLaying) return;
            _paneLaying = true;
            _paneGrid.SuspendLayout(); _paneDock.SuspendLayout();
            try
            {
                var open = _panes.Where(p => !p.Collapsed).ToList();
                var folded = _panes.Where(p => p.Collapsed).ToList();
                // Both containers are emptied and rebuilt from _panes on every pass. _panes stays
                // the single source of order, and a pane always sits in exactly one of the two
                // containers.
                _paneGrid.Controls.Clear(); _paneDock.Controls.Clear();
                _paneGrid.RowStyles.Clear(); _paneGrid.ColumnStyles.Clear();
                int cols = WantCols();
                // Ceiling division, with at least one row even when nothing is open, so the
                // empty-state label has a cell. Example: 5 open windows in 3 columns gives
                // (5+3-1)/3 = 2 rows.
                int rows = Math.Max(1, (Math.Max(open.Count, 1) + cols - 1) / cols);
                _paneCols = cols;
                _paneGrid.ColumnCount = cols; _paneGrid.RowCount = rows;
                int rowCap = SolbeVel.Ui.Dp(this, 120);
                // Rows switch from equal percentages to a fixed height only when rows × 120 dp
                // would not fit. This keeps every window at least that tall, and the grid scrolls
                // instead. A zero client height, before first layout, never turns scrolling on.
                bool scrollRows = _paneGrid.ClientSize.Height > 0 && rows * rowCap > _paneGrid.ClientSize.Height;
                if (_paneGrid.AutoScroll != scrollRows) _paneGrid.AutoScroll = scrollRows;
                for (int c = 0; c < cols; c++) _paneGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F / cols));
                for (int r = 0; r < rows; r++) _paneGrid.RowStyles.Add(scrollRows
                    ? new RowStyle(SizeType.Absolute, rowCap) : new RowStyle(SizeType.Percent, 100F / rows));
                if (open.Count == 0)
                {
                    _paneEmpty.Text = folded.Count > 0
                        ? "All windows are minimized — click ▸ on a tab in the bottom row to restore one.\r\nOr double-click a map in the tree on the left to open a new window."
                        : "No window is open — double-click a map in the tree on the left.\r\nEach map opens in its own window; several open maps are tiled side by side.";
                    _paneEmpty.Visible = true; _paneGrid.Controls.Add(_paneEmpty, 0, 0);
                }
                else
                {
                    _paneEmpty.Visible = false;
                    int tabMax = SolbeVel.Ui.Dp(this, DEM_TAT_GIAY);
                    for (int i = 0; i < open.Count; i++)
                    {
                        var p = open[i];
                        p.AutoSize = false; p.Dock = DockStyle.Fill; p.MinimumSize = Size.Empty;
                        p.Grid.Visible = true;
                        p.Title.AutoSize = false; p.Title.Dock = DockStyle.Fill; p.Title.Height = tabMax;
                        SetRow1(p, SizeType.Percent, 100F);
                        _paneGrid.Controls.Add(p, i % cols, i / cols);
                    }
                }
                // Dãy tab thu gọn dưới đáy.
                var sz = new Size(SolbeVel.Ui.Dp(this, 150), 0);         // chiều rộng tối thiểu mỗi tab
                foreach (var p in folded)
                {
                    p.Dock = DockStyle.None; p.AutoSize = true; p.AutoSizeMode = AutoSizeMode.GrowAndShrink; p.MinimumSize = sz;
                    p.Grid.Visible = false;
                    p.Title.Dock = DockStyle.None; p.Title.AutoSize = true;
                    SetRow1(p, SizeType.Absolute, 0F);
                    _paneDock.Controls.Add(p);
                }
                _paneDock.Visible = folded.Count > 0;
                LayoutDockRow();
            }
            finally { _paneDock.ResumeLayout(); _paneGrid.ResumeLayout(); _paneLaying = false; }
            // Titles are refreshed after layout resumes, since title text can depend on whether a
            // pane ended up open or folded.
            foreach (var p in _panes) PaneTitle(p);
        }

        /// Chiều cao hàng dãy tab: vừa nội dung, tối đa khoảng 3/10 sàn nhưng không thấp hơn một hàng tab.
        private void LayoutDockRow()
        {
            if (_paneRoot == null || _paneDock == null || _paneRoot.RowStyles.Count < 2) return;
            int next = 0;
            if (_paneDock.Visible)
            {
                int width = Math.Max(1, _paneRoot.ClientSize.Width);
                int preferred = _paneDock.GetPreferredSize(new Size(width, 0)).Height;
                // Preferred height at near-unbounded width is the height of one unwrapped line of
                // tabs. int.MaxValue / 2 avoids overflow inside the layout math.
                int natural = _paneDock.GetPreferredSize(new Size(int.MaxValue / 2, 0)).Height;
                int roomH = _paneRoot.ClientSize.Height;
                int cap = natural;
                // The tab row may grow to 3/10 of the root height, or to the height minus 120 dp
                // if that is smaller, but never below its natural single-line height. Example:
                // root 800 high gives min(240, 680) = 240.
                if (roomH > 0) cap = Math.Max(natural, Math.Min(roomH * 3 / 10, roomH - SolbeVel.Ui.Dp(this, 120)));
                next = Math.Max(0, Math.Min(preferred, cap));
            }
            var cur = _paneRoot.RowStyles[1];
            // Replace the row style only on a real change, with a half-pixel tolerance for float
            // heights. Assigning a new style forces another layout pass.
            if (cur.SizeType != SizeType.Absolute || Math.Abs(cur.Height - next) > .5F)
                _paneRoot.RowStyles[1] = new RowStyle(SizeType.Absolute, next);
        }

        /// Đặt loại + chiều cao hàng 1 (bảng) của khung, chỉ khi khác.
        private static void SetRow1(MapEditorForm.MapPane p, SizeType type, float height)
        {
            var cur = p.RowStyles[1];
            if (cur.SizeType == type && cur.Height == height) return;
            p.RowStyles[1] = new RowStyle(type, height);
        }

        /// Thu khung thành tab hoặc mở lại. Thu khung đang dùng ⇒ giao lại cho khung khác;
        /// mở lại khi bảng đang hiện mà khung chưa nạp ⇒ nạp nội dung.
        private void FoldPane(MapEditorForm.MapPane p, bool collapsed)
        {
            if (p == null || p.Collapsed == collapsed) return;
            p.Collapsed = collapsed;
            RelayoutPanes();
            if (collapsed)
            {
                // Folding the active pane must hand activity elsewhere, so edits and status never
                // target a hidden grid.
                if (ReferenceEquals(p, _active)) HandOffActive();
            }
            else if (!p.Filled && BangDangHien) FillPane(p);
        }

        /// Đóng mọi khung đang thu gọn.
        internal void DongKhungDaThu()
        {
            var closed = _panes.Where(p => p.Collapsed).ToList();
            foreach (var p in closed) ClosePane(p, false);
            // ClosePane is called with false here, so layout runs once at the end instead of per
            // pane.
            if (closed.Count > 0) RelayoutPanes();
            Bao(closed.Count == 0 ? "No map window is minimized." : "Closed " + closed.Count + " minimized map windows.");
        }

        /// Số khung (mở, thu gọn).
        internal (int open, int folded) DemKhung => (_panes.Count(p => !p.Collapsed), _panes.Count(p => p.Collapsed));

        /// Cho bài kiểm: thu khung đang dùng về dãy tab.
        internal void ThuKhungChoTest() => FoldPane(_active!, true);

        /// Cho bài kiểm: đóng khung đang dùng.
        internal void DongKhungChoTest() => ClosePane(_active!, true);

        /// Kích thước tối ưu: co khung đang dùng vừa đủ bảng Map, không vượt ô lưới của nó.
        private void KichThuocToiUu()
        {
            var p = _active;
            if (p == null || p.Collapsed || p.Map == null) { Bao("Optimal size — open a map window first."); return; }
            if (_mapMode != 1) ShowPage(1);
            if (!p.Filled) FillPane(p);
            // Layout is forced first so the cell size and the pane size read below are current,
            // not from before the fill.
            _paneGrid!.PerformLayout();
            p.PerformLayout();
            var wantCell = OLuoiCua(p);        // chỗ dành cho khung trong lưới sàn
            // Before the pane has a grid cell, fall back to its current size.
            if (wantCell.Width <= 0 || wantCell.Height <= 0) wantCell = p.Size;
            var wantPane = CoKhungDuBang(p);   // cỡ khung để thấy đủ bảng
            bool needV = wantPane.Height > wantCell.Height, needH = wantPane.Width > wantCell.Width;
            // Chỉ một chiều tràn thì thanh cuộn chiều đó chiếm chỗ ở chiều kia.
            if (needV && !needH) wantPane.Width += SystemInformation.VerticalScrollBarWidth;
            if (needH && !needV) wantPane.Height += SystemInformation.HorizontalScrollBarHeight;
            // Undocking is needed, or Fill would stretch the pane back to the whole cell. The next
            // RelayoutPanes docks it again.
            p.Dock = DockStyle.None; p.Anchor = AnchorStyles.Top | AnchorStyles.Left; p.AutoSize = false;
            // Size is clamped to the cell and kept at least 1×1.
            p.Size = new Size(Math.Max(1, Math.Min(wantPane.Width, wantCell.Width)), Math.Max(1, Math.Min(wantPane.Height, wantCell.Height)));
            p.PerformLayout(); p.Grid.PerformLayout(); p.Invalidate(true);
            Bao(wantPane.Width <= wantCell.Width && wantPane.Height <= wantCell.Height
                ? "Optimal size — the map window now shows every cell."
                : "Optimal size — the table is larger than the work area; the window uses all the space, scroll to see the rest.");
        }
    }
}
