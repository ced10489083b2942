using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Windows.Forms;
using WinFormsTimer = System.Windows.Forms.Timer;
namespace SolbeVel.Map;

internal sealed partial class MapEditorForm : Form
{
  /// <summary>
  /// The pixel size of a cell in <paramref name="p"/>'s window on the "library wall". Empty if the
  /// window is not currently in <see cref="_paneGrid"/>.
  /// </summary>
  private Size OLuoiCua(MapPane p) {
    if (_paneGrid == null || p == null || p.Parent != _paneGrid)
      return Size.Empty;
    var pos = _paneGrid.GetCellPosition(p);
    var cols = _paneGrid.GetColumnWidths();
    var rows = _paneGrid.GetRowHeights();
    // A cell position outside the measured columns or rows gives Empty instead of an index error.
    if (pos.Column < 0 || pos.Column >= cols.Length || pos.Row < 0 || pos.Row >= rows.Length)
      return Size.Empty;
    return new Size(
      Math.Max(0, cols[pos.Column] - p.Margin.Horizontal),
      Math.Max(0, rows[pos.Row] - p.Margin.Vertical));
  }

  /// <summary>
  /// The size <paramref name="p"/> needs to show its whole grid and its bar.
  /// </summary>
  private Size CoKhungDuBang(MapPane p) {
    var g = p.Grid;
    var w = g.Columns.Cast<DataGridViewColumn>().Where(c => c.Visible).Sum(c => c.Width);
    var h = (g.ColumnHeadersVisible ? g.ColumnHeadersHeight : 0) + g.Rows.GetRowsHeight(DataGridViewElementStates.Visible);
    if (p.CotBar && p.Vals != null) {
      // The bar adds a fixed 15 dp plus 7 dp for each value column, counting no more columns than
      // the grid has beyond the axis.
      w += Ui.Dp(g, 15) + Math.Min(p.Vals.GetLength(1), Math.Max(0, g.Columns.Count - 1)) * Ui.Dp(g, 7);
    }
    // The last column edge and the last row bottom.
    w += 1;
    h += 1;
    // The taller of the bar's current height and its preferred height at this width is used, so a
    // wrapping bar is not cut off.
    var barH = Math.Max(p.Bar?.Height ?? 0, p.Bar?.GetPreferredSize(new Size(w, 0)).Height ?? 0);
    return new Size(
      w + g.Margin.Horizontal + p.Padding.Horizontal,
      h + g.Margin.Vertical + barH + p.Padding.Vertical);
  }

  private void ClosePane(MapPane p, bool relayout = true) {
    // Remove returning false means the pane was already closed, so a second call does nothing.
    if (p == null || !_panes.Remove(p)) return;
    if (_duAn?.KhungMapTriView == p)
      _duAn.KhungMapTriView = null;
    if (_phongTo == p) {
      _phongTo = null;
      _thuViPhongTo.Clear();
    } else {
      _thuViPhongTo.Remove(p);
    }
    // This is read before the pane is disposed, because the hand-off must run only after the pane
    // is out of _panes.
    var wasActive = _active == p;
    _paneGrid.Controls.Remove(p);
    _paneDock.Controls.Remove(p);
    ForgetPaneTips(p);
    // Values are dropped before Dispose, so a closed pane no longer holds its table array.
    p.Vals = null;
    try {
      p.Dispose();
    } catch { }
    if (wasActive) {
      _active = null;
      HandOffActive();
    }
    if (relayout) RelayoutPanes();
  }

  /// <summary>
  /// Hands the map over to the newest pane that is still opened out. With none opened, the
  /// working map is cleared, or closed when no pane is left at all.
  /// </summary>
  private void HandOffActive() {
    // The newest pane is the one with the highest Serial; folded panes are passed over.
    var next = _panes.Where(x => !x.Collapsed).OrderByDescending(x => x.Serial).FirstOrDefault();
    if (next != null) {
      ActivatePane(next);
      return;
    }
    _active = null;
    if (_panes.Count > 0) {
      ClearWorkingMap();
    } else {
      CloseMap();
    }
  }

  private void ForgetPaneTips(MapPane p) {
    if (p == null || _paneTip == null) return;
    try {
      if (p.Title  != null) _paneTip.SetToolTip(p.Title,  null);
      if (p.Fold   != null) _paneTip.SetToolTip(p.Fold,   null);
      if (p.Max    != null) _paneTip.SetToolTip(p.Max,    null);
      if (p.Shut   != null) _paneTip.SetToolTip(p.Shut,   null);
    } catch { }
  }

  /// <summary>
  /// <paramref name="p"/> becomes the active pane, so the table, the 3D view, the graph and
  /// the hex follow it. Its values are read again from the image, and its grid is redrawn
  /// when they changed.
  /// </summary>
  private void ActivatePane(MapPane p) {
    if (p == null || p.Map == null) return;
    if (p.Collapsed) FoldPane(p, false);
    var prev = _active;
    _active = p;
    _cur = p.Map;
    // Values are read again from the image when there is one, so edits made while the pane was
    // inactive show up.
    var vals = _pr?.Image != null ? p.Map.Read(_pr.Image) : p.Vals;
    // A pane with no values yet always counts as fresh.
    var fresh = p.Vals == null || !SameVals(p.Vals, vals);
    p.Vals = vals;
    _vals = p.Vals;
    _table = p.Grid;
    // The 2D view is stale only when the pane has never been filled.
    _stale2d = !p.Filled;
    _stale3d = true;
    _hex.CurrentMap = p.Map;
    // The hex view does not jump while it is following the 3D view.
    if (!_dangTheoTriView) _hex.GotoOffset(p.Map.Addr, p.Map.ByteLen);
    ShowMapInfo();
    ShowCols();
    if (prev != null) PaneTitle(prev);
    PaneTitle(p);
    // A visible table fills an unfilled pane; an already filled one is redrawn only when its
    // values changed.
    if (BangDangHien && !p.Filled)
      FillPane(p);
    else if (fresh && p.Filled)
      RefreshPane(p);
    if (MatDangHien) {
      _s3d.SetMap(_cur, _vals, GocMapDangLam(), MienMocDoThi);
      _stale3d = false;
      DatConTroLat(null);
    }
    if (DoThiDangHien) CapNhatDoThi();
    CapNhatKhungDoi();
    _tree?.Invalidate();
    UpdateStatus();
    XemTruocMapDangSua();
  }

  private static bool SameVals(double[,] a, double[,] b) {
    if (a == b) return true;
    if (a == null || b == null) return false;
    var r = a.GetLength(0);
    var c = a.GetLength(1);
    // Arrays of different shape are never equal, even when the overlapping cells match.
    if (r != b.GetLength(0) || c != b.GetLength(1)) return false;
    for (var i = 0; i < r; i++)
      for (var j = 0; j < c; j++)
        if (a[i, j] != b[i, j]) return false;
    return true;
  }

  private void PaneTitle(MapPane p) {
    if (p?.Map == null) return;
    var on = p == _active;
    var m = p.Map;
    p.Fold.Text = p.Collapsed ? "❐" : "—";
    p.Max.Text  = PhongToThat(p) ? "❐" : "☐";  // restore / maximize the pane across the whole library wall
    p.Title.Text = m.Name + (_changed.Contains(m) ? " *" : "") +
                   (p.Collapsed ? "  · " + Disp(m.Addr) : "");
    // Hovering the bar brings back what a folded title no longer shows.
    PaneTip.SetToolTip(p.Title,
      m.Name + "\r\n" + m.Cols + "×" + m.Rows + " · " + (m.Float ? "f" : "u") +
      (m.Elem * 8) + (m.Be ? " BE" : " LE") + " · " + Disp(m.Addr) +
      "\r\nClick to select this window · double-click the title to minimize");
    var bg = SolbeVel.MiroviaTheme.Enabled
      ? (on ? SolbeVel.MiroviaTheme.Caption : SolbeVel.MiroviaTheme.CaptionInactive)
      : (on ? WoTieuDeOn : WoTieuDeOff);
    p.BackColor = bg;
    p.Bar.BackColor = bg;
    p.Title.BackColor = bg;
    if (SolbeVel.MiroviaTheme.Enabled) p.Title.ForeColor = on ? SolbeVel.MiroviaTheme.CaptionInk : SolbeVel.MiroviaTheme.Muted;
    foreach (Button b in new Button[] { p.Fold, p.Max, p.Shut }) b.BackColor = bg;
    if (SolbeVel.MiroviaTheme.Enabled) foreach (Button b in new Button[] { p.Fold, p.Max, p.Shut }) b.ForeColor = on ? SolbeVel.MiroviaTheme.CaptionInk : SolbeVel.MiroviaTheme.Muted;
    else foreach (Control ctl in new Control[] { p.Title, p.Fold, p.Max, p.Shut }) ctl.ForeColor = Color.White;
  }

  /// <summary>Restyles every pane once: its title, its axis column and, when filled, its cells.</summary>
  private void ToLaiCacKhung() {
    // One pass per pane restyles it; the axis column is recoloured only when the grid has columns.
    foreach (var p in _panes) {
      PaneTitle(p);
      if (p.Grid.Columns.Count > 0) MauCotTruc(p.Grid.Columns[0]);
      if (p.Filled) PaintPane(p);
      p.Grid.Invalidate();
    }
  }

  /// <summary>
  /// Fills every opened pane that was not filled yet.
  /// </summary>
  private void FillOpenPanes() {
    foreach (var p in _panes.Where(x => !x.Collapsed && !x.Filled).ToList())
      FillPane(p);
    // After filling, the 2D view is still stale only if the active pane is folded and so was
    // skipped.
    _stale2d = _active != null && !_active.Filled;
  }

  private void FillPane(MapPane p) {
    if (p?.Map == null || _pr == null) return;
    var m = p.Map;
    // Values already held by the pane are kept, so an unsaved read is not replaced here.
    if (p.Vals == null) p.Vals = m.Read(_pr.Image);
    if (p == _active) _vals = p.Vals;
    var vals = p.Vals;
    // A map that could not be read shows its message in a single column and is still marked
    // filled, so it is not tried again on each activation.
    if (m.KhongDocDuoc != null) {
      var g = p.Grid;
      if (g is BangSoMap bsm) bsm.SoKyTuO = 0;
      g.SuspendLayout();
      g.Rows.Clear();
      g.Columns.Clear();
      g.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Could not be read", ReadOnly = true, AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill, SortMode = DataGridViewColumnSortMode.NotSortable });
      g.Rows.Add(m.KhongDocDuoc);
      g.ResumeLayout();
      p.Cut = "   ⚠ could not be read";
      p.Filled = true;
      if (p == _active) {
        ShowMapInfo();
        _stale2d = false;
        ShowCols();
      }
      return;
    }
    // Rows are capped so rows × cols stays near MaxCells, but never below one row; e.g. with
    // MaxCells 10000 and 300 columns, 33 rows are shown. A zero column count is treated as one to
    // avoid dividing by zero.
    var rows = Math.Min(m.Rows, Math.Max(1, MaxCells / Math.Max(1, m.Cols)));
    // Columns are capped at MaxCells on their own, so a single very wide row still shows at most
    // MaxCells cells.
    var cols = Math.Min(m.Cols, MaxCells);
    p.Cut = rows < m.Rows || cols < m.Cols ? "   ⚠ table too large, showing only " + rows + "×" + cols : "";
    if (p == _active) ShowMapInfo();
    var grid = p.Grid;
    grid.SuspendLayout();
    grid.Rows.Clear();
    grid.Columns.Clear();
    DatCoBangChuan(grid);
    var axisCol = new DataGridViewTextBoxColumn {
      HeaderText = "",
      ReadOnly = true,
      Frozen = true,
      AutoSizeMode = DataGridViewAutoSizeColumnMode.None,
      SortMode = DataGridViewColumnSortMode.NotSortable,
      MinimumWidth = RongCotTrucY(grid, m),
    };
    MauCotTruc(axisCol);
    var dau = KieuDauBang(m);
    var tranPhai = dau == 3 && m.HangCoNhan;
    // The axis stands back from the cell text with its padding; labelled rows sit to the left.
    axisCol.DefaultCellStyle.Alignment = tranPhai ? DataGridViewContentAlignment.MiddleLeft : DataGridViewContentAlignment.MiddleRight;
    axisCol.DefaultCellStyle.Padding = new Padding(0, 0, Ui.Dp(grid, 10), 0);
    grid.Columns.Add(axisCol);
    // The fixed number of characters per cell, when the map has one.
    var soKyTuO = SoKyTuOChuan(m);
    if (grid is BangSoMap bangSo) bangSo.SoKyTuO = soKyTuO;
    // The least width a value column may take.
    var rongCot = RongCotChuan(grid, m);
    var cotTruc = m.X ?? m.SoThuTuCot;
    var hangTruc = m.Y ?? m.SoThuTuHang;
    for (var i = 0; i < cols; i++) {
      var ten = dau == 1 ? ""
        : m.CotCoNhan ? NhanDiem(m.NhanCot, i)
        : cotTruc != null && i < cotTruc.Values.Length ? SoTruc(cotTruc.Values[i], cotTruc.Precision) : (m.GuongCot ? m.Cols - 1 - i : i).ToString();
      grid.Columns.Add(new DataGridViewTextBoxColumn {
        HeaderText = ten,
        AutoSizeMode = DataGridViewAutoSizeColumnMode.None,
        SortMode = DataGridViewColumnSortMode.NotSortable,
        MinimumWidth = Math.Max(2, rongCot),
      });
    }
    // The range is gathered over the whole map rather than over the shown part.
    p.Lo = double.MaxValue;
    p.Hi = double.MinValue;
    for (var r = 0; r < m.Rows; r++)
      for (var c = 0; c < m.Cols; c++) {
        p.Lo = Math.Min(p.Lo, vals[r, c]);
        p.Hi = Math.Max(p.Hi, vals[r, c]);
      }
    var line = new object[cols + 1];
    var coChu = ChuTheoKieu(p);
    var rongSo = 0;
    for (var i = 0; i < rows; i++) {
      line[0] = dau <= 2 ? "" : tranPhai ? NhanDiem(m.NhanHang, i) : hangTruc != null && i < hangTruc.Values.Length ? SoTruc(hangTruc.Values[i], hangTruc.Precision) : (m.GuongHang ? m.Rows - 1 - i : i).ToString();
      for (var j = 0; j < cols; j++) {
        var chu = coChu == null ? null : coChu[i, j];
        chu ??= SoO(vals[i, j], m.Precision);
        line[j + 1] = chu;
        if (chu != null && chu.Length > rongSo) rongSo = chu.Length;
      }
      grid.Rows.Add(line);
    }
    PaintPane(p);
    try {
      // Up to 8000 cells every cell is measured; larger grids measure only the displayed cells to
      // keep filling fast.
      var dayNho = rows * cols <= 8000;
      if (soKyTuO > 0) {
        // The axis keeps its own width; the cells get the character count plus one for the gap.
        grid.AutoResizeColumn(0, dayNho ? DataGridViewAutoSizeColumnMode.AllCellsExceptHeader : DataGridViewAutoSizeColumnMode.DisplayedCellsExceptHeader);
        var tranChu = m.Leading != null && KieuDauBang(m) == 1 && rongSo > soKyTuO;
        if (grid is BangSoMap b) b.TranPhai = tranChu;
        // Each value column is the character count plus one for the gap, times the character
        // width; e.g. 6 characters at 7 px give 49 px. When text overflows, only the fixed count
        // is used and the grid is told to trim from the right.
        var rongCot2 = ((tranChu ? soKyTuO : Math.Max(soKyTuO, rongSo)) + 1) * RongKyTuBang(grid);
        for (var i = 1; i < grid.Columns.Count; i++)
          grid.Columns[i].Width = rongCot2;
      } else {
        grid.AutoResizeColumns(dayNho ? DataGridViewAutoSizeColumnsMode.AllCellsExceptHeader : DataGridViewAutoSizeColumnsMode.DisplayedCellsExceptHeader);
      }
      if (tranPhai) {
        // The labelled axis is as wide as its widest label plus two characters.
        var rongSoChi = 0;
        for (var i = 0; i < rows; i++) rongSoChi = Math.Max(rongSoChi, TextRenderer.MeasureText(NhanDiem(m.NhanHang, i), grid.DefaultCellStyle.Font ?? Ui.Mono, Size.Empty, TextFormatFlags.NoPadding).Width);
        // The axis keeps the wider of its auto size and the widest label plus two characters.
        grid.Columns[0].Width = Math.Max(grid.Columns[0].Width, rongSoChi + 2 * RongKyTuBang(grid));
      }
    } catch { }
    grid.ResumeLayout();
    p.Filled = true;
    if (p == _active) {
      _stale2d = false;
      ShowCols();
    }
  }

  private void PaintPane(MapPane p) {
    if (p?.Map == null || p.Grid.Columns.Count == 0 || _pr == null) return;
    var m = p.Map;
    var grid = p.Grid;
    var vals = p.Vals;
    if (SolbeVel.MiroviaTheme.Enabled && grid.BackgroundColor != SolbeVel.MiroviaTheme.MapCanvas) SolbeVel.MiroviaTheme.Apply(grid);
    double[,] orig = null;
    // The original is read only when the map's whole byte range lies inside it; the cast to long
    // keeps Addr + ByteLen from wrapping.
    if (Moc != null && (long)m.Addr + m.ByteLen <= Moc.LongLength)
      orig = m.Read(Moc);
    // Only cells inside the original's valid range count as changed.
    var over = MienMocLechHieuLuc;
    // Heat colouring is skipped for grids of more than 8000 cells, the same limit that FillPane
    // uses for full auto-sizing.
    var heat = _heat != null && _heat.Checked && grid.Rows.Count * grid.Columns.Count <= 8000;
    for (var r = 0; r < grid.Rows.Count; r++)
      for (var c = 1; c < grid.Columns.Count; c++) {
        var cell = grid.Rows[r].Cells[c];
        var v = vals[r, c - 1];
        // The column index is shifted by one because column 0 of the grid holds the axis labels
        // and has no value behind it.
        var changed = orig != null && (over == null || OMapDuMoc(m, (r, c - 1), over.Value)) && ToTheoMode(m, r, c - 1, Moc, v - orig[r, c - 1]);
        cell.Tag = changed;
        // Cells that are neither heat-coloured nor changed drop any earlier style, so a colour
        // left from an earlier paint does not stay.
        if (!heat && !changed) {
          if (cell.HasStyle) cell.Style = new DataGridViewCellStyle();
          continue;
        }
        if (heat) {
          // When all values are equal, Hi equals Lo and every cell takes the middle colour (0.5)
          // instead of dividing by zero.
          cell.Style.BackColor = Heat(p.Hi > p.Lo ? (v - p.Lo) / (p.Hi - p.Lo) : 0.5);
          cell.Style.ForeColor = SolbeVel.MiroviaTheme.Enabled ? SolbeVel.MiroviaTheme.HeatInk(cell.Style.BackColor) : changed ? Ui.Danger : Color.Black;
          cell.Style.SelectionBackColor = SolbeVel.MiroviaTheme.Enabled ? SolbeVel.MiroviaTheme.Selection : Color.FromArgb(42, 98, 184);
          cell.Style.SelectionForeColor = Color.White;
        } else {
          // This branch is reached only when changed is true, and that requires orig, so orig is
          // never null here.
          var fg = v < orig[r, c - 1] ? DkGiam : DkTang;
          cell.Style.BackColor = SolbeVel.MiroviaTheme.Enabled ? (SolbeVel.MiroviaTheme.Dark ? Color.FromArgb(68, 58, 36) : Color.FromArgb(255, 242, 216)) : DkBack;
          cell.Style.ForeColor = fg;
          cell.Style.SelectionBackColor = SolbeVel.MiroviaTheme.Enabled ? SolbeVel.MiroviaTheme.Selection : Color.White;
          cell.Style.SelectionForeColor = SolbeVel.MiroviaTheme.Enabled ? SolbeVel.MiroviaTheme.SelectedInk : DaoMau(fg);
        }
        cell.Style.Font = grid.DefaultCellStyle.Font ?? Ui.Mono;
      }
  }

  /// <summary>Redraw an already-read window's cells (its view changed since it was filled).</summary>
  private void RefreshPane(MapPane p) {
    if (p == null || !p.Filled || p.Vals == null) return;
    var grid = p.Grid;
    var vals = p.Vals;
    var coChu = ChuTheoKieu(p);
    for (var r = 0; r < grid.Rows.Count; r++)
      for (var c = 1; c < grid.Columns.Count; c++) {
        var cell = grid.Rows[r].Cells[c];
        var chu = coChu == null ? null : coChu[r, c - 1];
        chu ??= SoO(vals[r, c - 1], p.Map.Precision);
        cell.Value = chu;
      }
    PaintPane(p);
  }

  /// <summary>
  /// After bytes of the image changed, reads the panes whose range they touch again and redraws
  /// the filled, opened ones whose values differ.
  /// </summary>
  private void RefreshPanesOver(uint addr, int len) {
    foreach (var p in _panes) {
      // Skips panes whose byte range [Addr, Addr + ByteLen) does not overlap the changed range
      // [addr, addr + len).
      if (p.Map == null || addr >= p.Map.Addr + p.Map.ByteLen || addr + len <= p.Map.Addr) continue;
      var vals = p.Map.Read(_pr.Image);
      var changed = !SameVals(p.Vals, vals);
      // The active pane takes its values through UseVals so that the working values follow it too;
      // other panes only store them.
      if (p == _active)
        UseVals(vals);
      else
        p.Vals = vals;
      if (p.Filled && !p.Collapsed) {
        if (changed) RefreshPane(p);
      } else {
        // Folded or unfilled panes are marked unfilled so that they are built from scratch when
        // next shown.
        p.Filled = false;
      }
    }
    if (_active != null) _stale2d = !_active.Filled;
    foreach (var p in _panes) PaneTitle(p);
  }

  /// <summary>
  /// Closes the panes whose map is no longer in the project. Returns the number of windows closed.
  /// </summary>
  private int ClosePanesOfDroppedMaps(string why) {
    if (_pr == null || _panes.Count == 0) return 0;
    var live = new HashSet<OlsMap>(_pr.Maps);
    // The active pane is ordered last, so handing off the active pane sees the other dropped panes
    // already removed.
    var extra = _panes.Where(p => p.Map == null || !live.Contains(p.Map)).OrderBy(p => p == _active ? 1 : 0).ToList();
    if (extra.Count == 0) return 0;
    // The active pane closes last; the layout is redone once, after all of them are closed.
    foreach (var p in extra) ClosePane(p, relayout: false);
    RelayoutPanes();
    _wb.Log($"Closed {extra.Count} windows — {why}: the map definitions shown there are no longer in the list. The ROM image is not touched.");
    return extra.Count;
  }

  /// <summary>
  /// Closes every pane on the library wall and falls back to the idle table.
  /// </summary>
  private void CloseAllPanes() {
    // The 3D view link is cleared first, so it cannot point at a disposed pane.
    if (_duAn != null) _duAn.KhungMapTriView = null;
    foreach (var p in _panes.ToList()) {
      _paneGrid?.Controls.Remove(p);
      _paneDock?.Controls.Remove(p);
      ForgetPaneTips(p);
      p.Vals = null;
      try { p.Dispose(); } catch { }
    }
    _panes.Clear();
    _phongTo = null;
    _thuViPhongTo.Clear();
    _active = null;
    // With no panes left, the idle table becomes the current table.
    _table = _tableIdle;
    RelayoutPanes();
  }

  protected override void Dispose(bool disposing) {
    if (disposing) {
      try { _tableIdle?.Dispose(); } catch { }
      try { _paneTip?.Dispose(); } catch { }
    }
    base.Dispose(disposing);
  }

  /// <summary>
  /// For a menu entry that has nothing to be done with yet: it shows the item with its
  /// accelerator and a note, greyed out.
  /// </summary>
  private static ToolStripMenuItem Xam(string ten, string phim, string lyDo = null, string help = null) {
    var mi = Lenh(ten, null, Keys.None, phim, lyDo, help);
    mi.Enabled = false;
    return mi;
  }

  /// <summary>
  /// For entries the tool does not have yet: greyed out, with a note saying so.
  /// </summary>
  private static ToolStripMenuItem ChuaCo(string ten, string phim = null) => Xam(ten, phim, "Not available yet.");

  /// <summary>
  /// A menu entry that writes to the image, built by LenhGhi.
  /// </summary>
  private ToolStripMenuItem Ghi(string ten, string phim = null, BeltaNix.App.ViecGhi viec = BeltaNix.App.ViecGhi.SuaTho, Action lam = null)
    => LenhGhi(ten, lam, viec, Keys.None, phim, null);

  private ContextMenuStrip DungMenu(List<ToolStripItem> ds) {
    // Only one context menu is kept; the previous one is disposed before a new one replaces it.
    _menuVua?.Dispose();
    var m = new ContextMenuStrip { Renderer = SolbeVel.Ui.KieuThanh, Font = StripFont(), ShowItemToolTips = true };
    m.Items.AddRange(ds.ToArray());
    BeltaNix.App.HelpContext.BindMenus(m, topic => MoTroGiup(topic), "context-menus");
    BeltaNix.App.UiLanguage.ApplyItems(m.Items);
    return _menuVua = m;
  }

  /// <summary>A menu entry that sets the hex view's right side to <paramref name="bp"/>.</summary>
  private ToolStripMenuItem CheDoBenPhai(string ten, BenPhai bp, string goiY = null) {
    var mi = Lenh(ten, () => DatBenPhai(bp), Keys.None, null, goiY);
    mi.Tag = bp;
    return mi;
  }

  /// <summary>Ticks the entry whose <see cref="BenPhai"/> is the one <see cref="_hex"/> shows.</summary>
  private void DanhDauBenPhai(ToolStripItem[] ds) {
    foreach (var o in ds) {
      var mi = o as ToolStripMenuItem;
      if (mi == null) continue;
      if (mi.Tag is not BenPhai bp) continue;
      // Only entries tagged with a BenPhai take part; others are left unticked and unchanged.
      mi.Checked = _hex.RightSide == bp;
    }
  }
}
