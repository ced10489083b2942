using System;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using BeltaNix.App;
namespace SolbeVel.Map;
sealed partial class MapEditorForm : Form
{
private Control BuildWindows()
{
var window = new Panel
{
Dock = DockStyle.Fill,
BackColor = Ui.ChromeEdge,
Margin = new Padding(0),
};
// The map view and the HexDump are two child windows of one MDI zone.
_vung = new VungMdi { Dock = DockStyle.Fill };
// The linked partner window: with the setting off there is none.
_vung.DoiTacKichHoat = c =>
{
var kn = _ketNoi;
// No partner without a link or with the setting off; a window that is neither side of the link
// gets none.
if (kn == null || !CauHinh.HienTai.NoiDayCaHexdump) return null;
return c == kn.CuaSoA ? kn.CuaSoB : c == kn.CuaSoB ? kn.CuaSoA : null;
};
// A map opening in the zone snaps to where the source project's map sits.
_vung.BenKhiMo = BenCuaSoMapKhiNoi;
DungCuaSoDuAn(themNoi: false);
_vung.KichHoat(_wHex);
_vung.DoiLamViec += c =>
{
// Rebuilding the panes, not an activation: nothing to follow.
if (_dangTam > 0) return;
// Shift held with the left button over another project's window.
var dichKhung = DuAnCuaCuaSo(c);
// Shift with the left button over another project's window is handled before that project becomes
// active.
if (dichKhung != null && dichKhung != _duAn
&& (Control.ModifierKeys & Keys.Shift) != 0
&& (Control.MouseButtons & MouseButtons.Left) != 0)
ShiftBamHexKia(c, Control.MousePosition);
// The activated window's project becomes the selected one.
if (dichKhung != null && dichKhung != _duAn)
KichHoatDuAn(dichKhung, false);
// Only the map window brings its own mode; any other window activates mode 0.
KichHoat(ReferenceEquals(c, _wMap) ? _mapMode : 0);
};
// A change of arrangement repaginates the current page.
_vung.DoiKieuXep += () => ShowPage(_page);
BuildDock();
window.Controls.Add(_vung);
window.Controls.Add(_dockSplit);
window.Controls.Add(_dock);
window.Controls.Add(DungKhungDongLenh());
// The assistant: a collapsible right-hand column.
var (splitRight, aiPanel) = DungKhungTroLy();
window.Controls.Add(splitRight);
window.Controls.Add(aiPanel);
return window;
}
/// <summary>
/// The document windows: the map window and the HexDump window, added to
/// the MDI zone.
/// </summary>
private void DungCuaSoDuAn(bool themNoi)
{
_wMap = CuaSo(BuildMapWindow());
_wHex = CuaSo(BuildHexWindow());
GanSoSanhDoThi(_g2d, _s3d);
var wMap = _wMap;
var wHex = _wHex;
wMap.TieuDiemKhiBamKhung = TieuDiemCuaSoMap;
wHex.TieuDiemKhiBamKhung = () => HexDangHien;
wMap.Hien = false;
wHex.Hien = false;
// Each project's buttons close only that project's panels.
wMap.BamDong += (_, _) =>
{
KichHoatDuAn(DuAnCuaCuaSo(wMap));
CloseMap();
};
wHex.BamDong += (_, _) =>
{
KichHoatDuAn(DuAnCuaCuaSo(wHex));
DongDuAn();
};
// themNoi chooses ThemNoi over Them when adding the two windows.
if (themNoi) { _vung.ThemNoi(wMap); _vung.ThemNoi(wHex); }
else { _vung.Them(wMap); _vung.Them(wHex); }
}
/// <summary>One closable, movable view window.</summary>
private CuaSoCon CuaSo(Control ruot)
{
var w = new CuaSoCon("") { Font = StripFont() };
ruot.Dock = DockStyle.Fill;
w.NoiDung.Controls.Add(ruot);
return w;
}
// The Window menu's window list: rebuilt on each drop.
private void DanhSachCuaSo(ToolStripMenuItem mWindow)
{
// Old entries are found by their tag and disposed, so that rebuilding on each drop does not pile
// up items.
foreach (var x in mWindow.DropDownItems.Cast<ToolStripItem>()
.Where(x => Equals(x.Tag, "window-list")).ToList())
{ mWindow.DropDownItems.Remove(x); x.Dispose(); }
if (_vung == null) return;
// Every visible window; each caption names its project.
var cacCua = _vung.CacCuaSo.Where(c => c.Hien).ToList();
if (cacCua.Count == 0) return;
mWindow.DropDownItems.Add(new ToolStripSeparator { Tag = "window-list" });
for (int i = 0; i < cacCua.Count; i++)
{
var c = cacCua[i];
var it = new ToolStripMenuItem(
(i < 9 ? "&" + (i + 1) + " " : "") + c.TieuDe.Replace("&", "&&"))
{ Tag = "window-list", Checked = ReferenceEquals(c, _vung.DangLamViec) };
it.Click += (_, _) => _vung.KichHoat(c);
mWindow.DropDownItems.Add(it);
}
}
/// <summary>The mode tab strip of a window: Text, 2d, 3d and slices.</summary>
private ToolStrip DaiCheDo(bool choMap,
out ToolStripButton text, out ToolStripButton hai, out ToolStripButton ba,
out ToolStripButton lat)
{
if (choMap)
{
text = TabCheDo("Text", "Text — number table (T: next mode; Ctrl+click: twin pane)", (_, _) => BamTabMap(1));
hai = TabCheDo("2d", "2d — one curve per map row (Ctrl+click: twin pane)",
(_, _) => BamTabMap(3));
ba = TabCheDo("3d", "3d — mesh surface (Ctrl+click: twin pane)", (_, _) => BamTabMap(2));
lat = TabCheDo("≡", "Slices — every row (or column) of the map as one line, all at the same height; Ctrl+Shift+←/→: rotate by 90°, arrows: move the cursor (Ctrl+click: twin pane)", (_, _) => BamTabMap(4));
return DaiTab(text, hai, ba, lat);
}
text = TabCheDo("Text", "Text — hexdump (T: next mode; Ctrl+click: twin pane)", (_, _) => BamTabHex(0));
hai = TabCheDo("2d", "2d — one dot per cell, one line per row; Ctrl+wheel: horizontal zoom, Ctrl+Shift+wheel: next / previous difference (Ctrl+click: twin pane)", (_, _) => BamTabHex(1));
ba = TabCheDo("3d", "3d — mesh of a Columns × Columns block of cells from the current position; Ctrl+Shift+←/→: rotate, ↑/↓: tilt (Ctrl+click: twin pane)", (_, _) => BamTabHex(2));
lat = TabCheDo("≡", "Slices — every row (or column) of the Columns × Columns block as one line, all at the same height; Ctrl+Shift+←/→: rotate by 90°, arrows: move the cursor (Ctrl+click: twin pane)", (_, _) => BamTabHex(3));
return DaiTab(text, hai, ba, lat);
}
private ToolStripButton TabCheDo(string t, string goiY, EventHandler lam)
{
var b = new ToolStripButton(t)
{
DisplayStyle = ToolStripItemDisplayStyle.Text,
ForeColor = Ui.ChromeText,
AutoToolTip = false, ToolTipText = goiY,
Margin = Padding.Empty,
Padding = new Padding(SolbeVel.Ui.Dp(this, 3), 0, SolbeVel.Ui.Dp(this, 6), 0),
};
if (lam != null) b.Click += lam;
if (SolbeVel.MiroviaTheme.Khung)
{
MapIcons.GanHinh(b, t == "Text" ? MapIcons.TabText : t == "2d" ? MapIcons.Tab2d
: t == "3d" ? MapIcons.Tab3d : MapIcons.TabLat);
b.DisplayStyle = ToolStripItemDisplayStyle.ImageAndText;
}
return b;
}
private ToolStrip DaiTab(params ToolStripItem[] tabs)
{
var ts = new ToolStrip { Dock = DockStyle.Top, Renderer = Ui.KieuTab,
GripStyle = ToolStripGripStyle.Hidden, BackColor = DaiTabRenderer.Nen,
Font = new Font("Segoe UI", 7.5f), Padding = new Padding(2, 0, 2, 0),
LayoutStyle = ToolStripLayoutStyle.HorizontalStackWithOverflow, CanOverflow = false,
ShowItemToolTips = true };
ts.Items.AddRange(tabs);
// Fixed height, kept in step with font and DPI changes.
ts.AutoSize = false;
// AutoSize is off, so the height is set again on font and DPI change: 20 scaled units plus the
// vertical padding.
ts.FontChanged += (_, _) => ts.Height = SolbeVel.Ui.Dp(this, 20) + ts.Padding.Vertical;
#if !MONO_WINFORMS
ts.DpiChangedAfterParent += (_, _) => ts.Height = SolbeVel.Ui.Dp(this, 20) + ts.Padding.Vertical;
#endif
ts.Height = SolbeVel.Ui.Dp(this, 20) + ts.Padding.Vertical;
return ts;
}
private Control BuildMapWindow()
{
// The mode tabs are the only selector.
var holder = new TableLayoutPanel
{
Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2,
BackColor = DkBack, Margin = new Padding(0), Padding = new Padding(0),
};
holder.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
holder.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
holder.RowStyles.Add(new RowStyle(SizeType.AutoSize));
// The mode views share one host, switched by the tab strip below.
_host = new Panel { Dock = DockStyle.Fill, BackColor = DkBack, Margin = new Padding(0) };
_page2d = BuildPage2d(); _page3d = BuildPage3d();
// The 2d graph.
_g2d = new DoThi2D { Dock = DockStyle.Fill, Margin = new Padding(0) };
// A click on the graph activates its mode.
_g2d.MouseDown += (_, _) => KichHoat(3);
// Zoom changes on the graph update the zoom readout.
_g2d.BoVe.ZoomDoi += () => { if (_page == 3) DongBoOThanhView(); };
_g2d.BoVe.NhayKhacThay = NhayKhacTheoCuaSo;
// Graph cursor → table.
_g2d.NguonO.CursorMoved += () =>
{ if (DoThiDangHien && !_g2d.DangDat) DatOBangTheo2d(_g2d); };
foreach (var p in new Control[] { _page2d, _page3d, _g2d })
{
p.Dock = DockStyle.Fill; p.Visible = false; _host.Controls.Add(p);
}
// A click on the surface activates its mode.
_s3d.MouseDown += (_, _) => KichHoat(_mapMode == 4 ? 4 : 2);
// View changes on the surface update the zoom readout and the view buttons.
_s3d.BoVe.XemDoi += () => { if (_page == 2 || _page == 4) { DongBoOThanhView(); DongBoNutXem(); } };
// Surface cursor → table.
_s3d.NguonO.CursorMoved += () =>
{ if (MatDangHien && !_s3d.DangNap) DatOBangTheoLat(); };
_s3d.BoVe.DupChuot += MoThuocTinhHex;
holder.Controls.Add(_host, 0, 0);
holder.Controls.Add(DaiCheDo(
choMap: true,
out _mText, out _m2d, out _m3d, out _mLat), 0, 1);
return BocKhungDoi(holder);
}
private Control BuildHexWindow()
{
var holder = new TableLayoutPanel
{
Dock = DockStyle.Fill,
ColumnCount = 1,
RowCount = 2,
BackColor = DkBack,
Margin = new Padding(0),
Padding = new Padding(0),
};
holder.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
holder.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
holder.RowStyles.Add(new RowStyle(SizeType.AutoSize));
_pageText = BuildPageText();
_pageText.Dock = DockStyle.Fill;
// Enter or a click on the Text body activates the Text mode.
_hex.Enter += (_, _) => KichHoat(0);
_hex.MouseDown += (_, _) => KichHoat(0);
holder.Controls.Add(_pageText, 0, 0);
holder.Controls.Add(DaiCheDo(
choMap: false,
out _hText, out _h2d, out _h3d, out _hLat), 0, 1);
return BocKhungDoiHex(holder);
}
/// <summary>The map window is shown and not hidden behind a maximized one.</summary>
private bool CuaSoMapHien => _wMap != null && _wMap.Hien
&& _wMap.TrangThai != TrangThaiCuaSo.ThuNho
&& (_vung.KieuXep != VungMdi.Xep.PhongTo || ReferenceEquals(_vung.DangLamViec, _wMap));
private bool BangDangHien => CuaSoMapHien && _mapMode == 1;
private Control TieuDiemCuaSoMap()
{
// With the idle table shown, or no table at all, the map window has nothing to focus.
if (BangDangHien) return _table == null || ReferenceEquals(_table, _tableIdle) ? null : _table;
if (MatDangHien) return _s3d;
return DoThiDangHien ? _g2d : null;
}
/// <summary>Surface mode visible.</summary>
private bool MatDangHien => CuaSoMapHien && (_mapMode == 2 || _mapMode == 4);
private bool LatDangHien => CuaSoMapHien && _mapMode == 4;
private bool DoThiDangHien => CuaSoMapHien && _mapMode == 3;
/// <summary>The selected cell (row, column) of the table, without the offset column.</summary>
private (int row, int col)? OBangDangChon()
{
var cell = _table?.CurrentCell;
// Column 0 holds offsets, so a cell is reported only for column 1 onward, shifted down by one; no
// current cell gives null.
return cell != null && cell.RowIndex >= 0 && cell.ColumnIndex >= 1
? (cell.RowIndex, cell.ColumnIndex - 1) : null;
}
/// <summary>Surface cursor to a cell (default: the table's selected cell).</summary>
private void DatConTroLat((int row, int col)? o = null) => DatConTroTheoBang(_s3d, o);
/// <summary>Moves a surface view's cursor to a table cell.</summary>
private void DatConTroTheoBang(Surface3D mat, (int row, int col)? o = null)
{
if (mat == null || _cur == null) return;
var chon = o ?? OBangDangChon();
if (chon == null) return;
var (r, c) = chon.Value;
// Both indices are clamped into the current map, so a cell kept from a larger map still lands
// inside it; an empty map clamps to 0.
r = Math.Clamp(r, 0, Math.Max(0, _cur.Rows - 1));
c = Math.Clamp(c, 0, Math.Max(0, _cur.Cols - 1));
var bv = mat.NguonO;
// Cell to stream offset: row times bytes per row plus column times element size, with the element
// size floored at 1. Example: PerRow 32, Elem 2, cell (3,5) gives 3*32 + 5*2 = 106.
long pos = (long)r * bv.PerRow + (long)c * Math.Max(1, bv.Elem);
if (bv.CursorOffset == pos) return;
// Raised while the surface cursor moves so that the CursorMoved handler does not write the same
// cell back into the table.
_dangDongBoLat = true;
try { bv.GotoOffset(pos); } finally { _dangDongBoLat = false; }
}
/// <summary>Surface cursor → keep the table in sync.</summary>
private void DatOBangTheoLat() => DatOBangTheo(_s3d?.BoVe);
private void DatOBangTheo(HexDo3d bv)
{
// The flag is set while either side is moving the other's cursor, which breaks the table ↔ view
// feedback loop.
if (_dangDongBoLat || _table == null) return;
var o = bv?.OConTroLat;
if (o == null) return;
var (r, c) = o.Value;
// The surface may point past the table's rows or columns, as when the table has not been refilled
// yet; such a cell is ignored.
if (r >= _table.RowCount || c + 1 >= _table.ColumnCount) return;
// column 0 is the offset column
var cell = _table[c + 1, r];
// Skipped when the cell is already current, so selection events do not loop between the views.
if (ReferenceEquals(_table.CurrentCell, cell)) return;
_dangDongBoLat = true;
// Setting CurrentCell can throw InvalidOperationException while the grid is busy; the follow is
// then dropped and the guard still resets.
try { _table.CurrentCell = cell; }
catch (InvalidOperationException) { } finally { _dangDongBoLat = false; }
}
/// <summary>The 2d graph's point → keep the table in sync (same follow as the 3d).</summary>
private void DatOBangTheo2d(DoThi2D dt)
{
// Same guard and bounds as the surface follow, so 2d, 3d and table never echo each other.
if (_dangDongBoLat || _table == null) return;
var o = dt?.OConTro2d;
if (o == null) return;
var (r, c) = o.Value;
if (r >= _table.RowCount || c + 1 >= _table.ColumnCount) return;
var cell = _table[c + 1, r]; // column 0 is the offset: never the current
if (ReferenceEquals(_table.CurrentCell, cell)) return;
_dangDongBoLat = true;
try { _table.CurrentCell = cell; }
catch (InvalidOperationException) { } finally { _dangDongBoLat = false; }
}
/// <summary>Matrix of _cur read from the reference image, or null if it does not fit.</summary>
private double[,] GocMapDangLam()
=> _cur != null && Moc != null && (long)_cur.Addr + _cur.ByteLen <= Moc.Length
? _cur.Read(Moc) : null;
/// <summary>End address of the open image (0 when none).</summary>
private long CuoiAnhDiaChi => _pr?.Image != null ? (_img?.BaseAddr ?? 0) + _pr.Image.Length : 0;
/// <summary>
/// Refreshes the 2d graph from the current map.
/// </summary>
private void CapNhatDoThi()
{
if (_g2d == null) return;
if (_cur == null || _vals == null || _pr == null) { _g2d.Clear(); return; }
_g2d.SetMap(_cur, _vals, GocMapDangLam(), CuoiAnhDiaChi, MienMocDoThi);
_g2d.OChon = OBangDangChon();
}
/// <summary>Shows a page: the map modes 1–4 or the HexDump page 0, and
/// refreshes only the visible view.</summary>
private void ShowPage(int i)
{
// The selected cell and the old mode are taken before the switch, because the table may be hidden
// and refilled below.
var oCu = OBangDangChon();
int thucCu = _mapMode;
// Page 0 is the HexDump and leaves _mapMode as it was, so the map window keeps its last mode.
if (i >= 1 && i <= 4) _mapMode = i; // number / 3d / 2d / slices: the mode tabs
_page = i;
if (_page2d != null) _page2d.Visible = _mapMode == 1;
// Slices (4) reuse the 3d page and surface and only turn on its slice drawing.
if (_page3d != null) _page3d.Visible = _mapMode == 2 || _mapMode == 4;
if (_s3d != null) _s3d.BoVe.CheDoLat = _mapMode == 4;
if (_g2d != null) _g2d.Visible = _mapMode == 3;
ApXep();
if (BangDangHien) FillOpenPanes();
// A surface only refreshes while its page is seen.
if (MatDangHien && _stale3d && _cur != null)
{ _s3d.SetMap(_cur, _vals, GocMapDangLam(), MienMocDoThi); _stale3d = false; }
// The same cell stays marked across the switch.
if (MatDangHien && thucCu == 1) DatConTroLat(oCu);
else if (BangDangHien && (thucCu == 2 || thucCu == 4)) DatOBangTheoLat();
if (DoThiDangHien) CapNhatDoThi();
CapNhatLenhTheoCuaSo();
CapNhatCheDo();
CapNhatTieuDe();
UpdateStatus();
// i==0 is a HexDump mode, not a map mode.
if (i >= 1) XemTruocMapDangSua();
}
/// <summary>
/// HexDump mode: Text=0 / 2D=1 / 3D=2 / slices=3.
/// </summary>
private void DatCheDoHex(int m, bool hienTrang = true, bool tuLenhXem = false)
{
if (_hex2d == null || _hex3d == null) return;
bool doi = false;
if (m != _hexMode)
{
// The new view starts where the old one stood.
if (m == 2) _hex3d.VaoTu(_hexMode == 3 ? _hex3d.Dau
: _hexMode == 1 ? _hex2d.DauOff : _hex.DauHangTren);
else if (m == 3 && _hexMode != 2) _hex3d.VaoLatTu(
_hexMode == 1 ? _hex2d.DauOff : _hex.DauHangTren);
_hexMode = m;
if (m == 1)
_hex2d.VaoTuText();
_hex3d.CheDoLat = m == 3;
_hex.Visible = m == 0;
_hex2d.Visible = m == 1; _hex3d.Visible = m == 2 || m == 3;
doi = true;
}
DatDoThiNhung();
// With hienTrang false the mode only changes behind the scenes: no page switch, focus or twin
// follow.
if (!hienTrang) return;
ShowPage(0);
HexDangHien.Focus();
if (doi) DongBoCheDoNoi(m, tuLenhXem);
}
/// <summary>The current 2d view (twin pane, map graph or HexDump).</summary>
private HexDo2d Hai2dLamViec => _doiLam is { LaHex: false } ? (_doiLam.CheDo == 3 ? _doiLam.DoThi.BoVe : null)
: _doiLam is { LaHex: true } ? (_doiLam.CheDo == 1 ? _doiLam.Hex2d : null)
: _page == 3 && _g2d != null ? _g2d.BoVe : _page == 0 && _hexMode == 1 ? _hex2d : null;
/// <summary>The current 3D view.</summary>
private HexDo3d Ba3dLamViec => _doiLam is { LaHex: false } ? (_doiLam.CheDo is 2 or 4 ? _doiLam.Mat.BoVe : null)
: _doiLam is { LaHex: true } ? (_doiLam.CheDo is 2 or 3 ? _doiLam.Hex3d : null)
: (_page == 2 || _page == 4) && _s3d != null ? _s3d.BoVe : (_page == 0 && _hexMode is 2 or 3) ? _hex3d : null;
/// <summary>...and only in surface mode, not slices.</summary>
private HexDo3d Mat3dLamViec => Ba3dLamViec is { CheDoLat: false } ? Ba3dLamViec : null;
/// <summary>
/// Which view the zoom boxes follow and their current texts.
/// </summary>
internal (bool hex2d, bool hex3d, string chi1, string chi2, string chi3a, string chi3b) OZoomThanhCongCu
{
get
{
bool a = Hai2dLamViec != null;
// The 3d flag is set only when no 2d view is current, so at most one of the two is true.
bool b = !a && Ba3dLamViec != null;
return (a, b,
a ? _oCo1?.Chu : null, a ? _oCo2?.Chu : null,
b ? _oCo1?.Chu : null, b ? _oCo2?.Chu : null);
}
}
/// <summary>The zoom readout for the focused view.</summary>
private void DongBoOThanhView()
{
if (_oCo1 == null || _oCoHost1 == null) return;
var h2 = Hai2dLamViec;
// 2d takes the readout first; 3d is looked at only when there is no 2d view, and with neither the
// boxes show the HexDump font size in points.
var h3 = h2 == null ? Ba3dLamViec : null;
if (h2 != null)
{
_oCo1.DatChu("X:" + HexDo2d.ChuPhanTram(h2.ZoomX) + "%");
_oCo2.DatChu("Y:" + Math.Round(h2.ZoomYThat).ToString(CultureInfo.InvariantCulture) + "%");
}
else if (h3 != null)
{
_oCo1.DatChu(h3.ChuXoayHienThi);
_oCo2.DatChu(h3.ChuZHienThi);
}
else
{
// The font size is rounded so that a notch from XoayOThanhView steps whole points from the shown
// value.
int hienThi = (int)Math.Round(_hexFontPt);
_oCo1.DatSo(hienThi);
_oCo2.DatSo(hienThi);
}
_oCoHost1.ToolTipText = h2 != null ? GoiYX : h3 != null ? (h3.CheDoLat ? GoiYRotLat : GoiYRot) : GoiYCo;
_oCoHost2.ToolTipText = h2 != null ? GoiYY : h3 != null ? (h3.CheDoLat ? GoiYZLat : GoiYZ) : GoiYCo;
}
/// <summary>Zoom or rotate the focused view by one notch.</summary>
private void XoayOThanhView(bool oSau, int huong)
{
var h2 = Hai2dLamViec;
var h3 = h2 == null ? Ba3dLamViec : null;
if (h2 != null) h2.ZoomNac(huong, oSau);
else if (h3 != null) { if (oSau) h3.ZoomNac(huong); else h3.XoayNac(huong); }
else SetHexFont((float)Math.Round(_hexFontPt) + huong);
}
/// <summary>The view buttons follow the focused view's current states.</summary>
private void DongBoNutXem()
{
if (_bNoiMat == null) return;
var h2 = Hai2dLamViec;
// Mat3dLamViec is null in slice mode, so fill and grid buttons stay off there.
var h3 = h2 == null ? Mat3dLamViec : null;
_bNoiMat.VeLai(false);
_bLuoi.VeLai(false);
_bNoiMat.Enabled = _bLuoi.Enabled = h2 != null || h3 != null;
_bNoiMat.Checked = h3 != null ? h3.ToMat : (h2 != null && h2.NoiDiem);
_bLuoi.Checked = h3 != null ? h3.DuongPhu : (h2 != null && h2.DuongPhu);
if (_bPhai != null)
{ _bPhai.VeLai(false);
// The right-hand column button works only on the map table (off the HexDump page) or the HexDump
// Text mode.
_bPhai.Enabled = _hex != null && (_page != 0 ? BangMapLamViec : _hexMode == 0); }
}
/// <summary>Toggles the surface fill (3D) or the joined dots (2D) of the current view.</summary>
private void DaoNoiMat()
{
var h2 = Hai2dLamViec;
var h3 = h2 == null ? Mat3dLamViec : null;
if (h3 != null) h3.ToMat = !h3.ToMat;
else if (h2 != null) h2.NoiDiem = !h2.NoiDiem;
// The HexDump's 2D setting is stored with the project.
if (h2 != null && ReferenceEquals(h2, _hex2d)
&& _pr?.Hexdump is { CoCuaSo: true } wp) wp.NoiDiem = h2.NoiDiem;
DongBoNutXem();
}
/// <summary>Toggles the secondary grid lines of the current view.</summary>
private void DaoDuongPhu()
{
var h2 = Hai2dLamViec;
var h3 = h2 == null ? Mat3dLamViec : null;
if (h3 != null) h3.DuongPhu = !h3.DuongPhu;
else if (h2 != null) h2.DuongPhu = !h2.DuongPhu;
// The HexDump's grid settings are stored with the project.
if (_pr?.Hexdump is { CoCuaSo: true } wp)
{
if (h2 != null && ReferenceEquals(h2, _hex2d)) wp.LuoiPhu = h2.DuongPhu;
else if (h3 != null && ReferenceEquals(h3, _hex3d)) wp.LuoiPhu3d = h3.DuongPhu;
}
DongBoNutXem();
}
internal void DaoNoiMatChoTest() => DaoNoiMat();
internal void DaoDuongPhuChoTest() => DaoDuongPhu();
internal (bool, bool, bool, bool) NutXemChoTest =>
(_bNoiMat?.Enabled ?? false, _bNoiMat?.Checked ?? false,
_bLuoi?.Enabled ?? false, _bLuoi?.Checked ?? false);
/// <summary>Cycle the right-hand column: none → bar → ASCII → both → none.</summary>
internal static BenPhai BenPhaiKe(BenPhai bp) => bp switch
{
BenPhai.Khong => BenPhai.Bar,
BenPhai.Bar => BenPhai.Ascii,
BenPhai.Ascii => BenPhai.CaHai,
_ => BenPhai.Khong,
};
}
