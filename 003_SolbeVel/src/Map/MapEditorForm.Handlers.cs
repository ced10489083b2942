/*
 * Menu, toolbar, side-panel and drag-drop events of the map editor are routed into small handler
 * objects that keep only the references they need (usually an owner form) and forward the work to
 * methods on that form. The mj handlers send most selection commands one of two ways, chosen by
 * IsMapTableActive: to the table grid when it is active, otherwise to the hex view. Menu-opening
 * handlers rebuild or re-sync their items every time the menu opens, so checks, enabled states and
 * tooltips follow the current views. Edit helpers such as VersionEdit and MultiEditState report
 * failure as a message string and success as null. DropQueue opens dropped paths in order, but
 * holds a definition file back while the form is busy and retries it from a timer.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using BeltaNix.App;
using static BeltaNix.App.UiLanguage;

namespace SolbeVel.Map
{
    internal sealed partial class MapEditorForm : Form
    {
        private sealed partial class mj
        {
            /// <summary>
            /// The four jump handlers differ only in the argument they pass to NhayKhacTheoCuaSo:
            /// 0, -1, 1 and 2.
            /// </summary>
            internal void OnJumpOtherSame()
            {
                epn.NhayKhacTheoCuaSo(0);
            }

            internal void OnJumpOtherPrevious()
            {
                epn.NhayKhacTheoCuaSo(-1);
            }

            internal void OnJumpOtherNext()
            {
                epn.NhayKhacTheoCuaSo(1);
            }

            internal void OnJumpOtherSecond()
            {
                epn.NhayKhacTheoCuaSo(2);
            }

            /// <summary>
            /// Zoom in and zoom out pass +1 and -1 to the same ZoomCuaSo call.
            /// </summary>
            internal void OnZoomIn()
            {
                epn.ZoomCuaSo(1);
            }

            internal void OnZoomOut()
            {
                epn.ZoomCuaSo(-1);
            }

            internal void OnDetectMap()
            {
                // Ctrl is read from Control.ModifierKeys when the command runs, so holding Ctrl
                // while clicking changes how DetectMap works; Bao then shows the string it
                // returns.
                epn.Bao(epn.DetectMap((Control.ModifierKeys & Keys.Control) != 0));
            }

            internal void OnSelectionHelp()
            {
                epn.Bao(epn.HoTroChonMap());
            }

            /// <summary>
            /// Runs each time the View menu opens, so checks and enabled states show the current
            /// views rather than their state when the menu was built.
            /// </summary>
            internal void OnViewMenuOpening(object s, EventArgs e)
            {
                vTrangThai.Checked = epn._status is not null && epn._status.Visible;
                if (vHoTroChon is not null)
                    vHoTroChon.Checked = epn._hoTroChonBatHan;
                vDanhDau.Checked = epn._danhDauMap;
                // Without a hex view, only the status, selection-help and marker toggles are
                // synced, and the 2d/3d items keep their last state.
                if (epn._hex == null)
                    return;
                HexDo2d hai = epn.Hai2dLamViec;
                // The 3d view is only used when there is no working 2d view, so when both exist
                // the 2d view decides the items below.
                HexDo3d mat = hai is null ? epn.Mat3dLamViec : null;
                vTi11.Enabled = hai is not null;
                vNoi.Enabled = hai is not null || mat is not null;
                vLuoi.Enabled = hai is not null || mat is not null;
                // The same two menu items serve both views; their tooltips switch text, and
                // RefreshTheme is called afterwards so the icons match the new state.
                vNoi.ToolTipText = mat is null ? "Connects the 2d dots with straight lines." : "Fills the 3d surfaces with colours.";
                vLuoi.ToolTipText = mat is null ? "Shows rowmarkers in the 2d view." : "Shows helping lines in the 3d view.";
                MapIcons.RefreshTheme(vNoi);
                MapIcons.RefreshTheme(vLuoi);
                // Checks come from the 3d view first, then the 2d view, and are false when neither
                // exists.
                vNoi.Checked = mat is not null ? mat.ToMat : hai is not null && hai.NoiDiem;
                vLuoi.Checked = mat is not null ? mat.DuongPhu : hai is not null && hai.DuongPhu;
                CheDoXem cd = epn.CheDoCua(epn.KhungLamViec);
                // Each view-mode item is enabled only when LyDoKhongCheDo returns null for it. It
                // is checked only when it is enabled and matches the mode of KhungLamViec, so a
                // disabled item never shows a check, even if it is the current mode.
                foreach ((ToolStripMenuItem mi, CheDoXem v) in new[]
                {
                    (vPct, CheDoXem.PhanTram),
                    (vDelta, CheDoXem.Chenh),
                    (vX1, CheDoXem.X1),
                    (vOrg, CheDoXem.Org),
                    (vOrgOrg, CheDoXem.OrgOrg)
                })
                {
                    mi.Enabled = epn.LyDoKhongCheDo(v) == null;
                    mi.Checked = mi.Enabled && cd == v;
                }

                epn.DanhDauBenPhai(vPhai);
            }

            /// <summary>
            /// True only when a nonzero page is shown, the table exists and _cur is set; every
            /// table-or-hex selection handler below branches on this.
            /// </summary>
            internal bool IsMapTableActive()
            {
                return epn._page != 0 && epn._table != null && epn._cur != null;
            }

            internal void OnSelectModeOpening(object s, EventArgs e)
            {
                mKieuChon.DropDownItems.Clear();
                // The drop-down is cleared and refilled on every opening because table mode and
                // hex mode offer different selection modes; ApplyItems then runs on the newly
                // added items.
                mKieuChon.DropDownItems.AddRange(IsMapTableActive() ? epn.CheDoChonMap() : epn.CheDoChon());
                BeltaNix.App.UiLanguage.ApplyItems(mKieuChon.DropDownItems);
            }

            internal void OnSelectCursor()
            {
                // In table mode the selection shrinks to the current cell, if one exists.
                if (IsMapTableActive())
                {
                    epn._table.ClearSelection();
                    if (epn._table.CurrentCell is not null)
                        epn._table.CurrentCell.Selected = true;
                    return;
                }

                // In hex mode exactly one element is selected, from the cursor: with CursorOffset
                // 0x100 and Elem 2 the range is 0x100 to 0x101, both ends inclusive.
                epn._hex?.Chon(epn._hex.CursorOffset, epn._hex.CursorOffset + epn._hex.Elem - 1L);
            }

            internal void OnSelectRow()
            {
                // CtrlGiu is read once and passed as the keep flag to either the table or the hex
                // view.
                bool giu = epn.CtrlGiu;
                if (IsMapTableActive())
                    epn.ChonTrongBang("row", giu);
                else
                    epn._hex?.ChonHang(giu);
            }

            internal void OnSelectColumn()
            {
                bool giu = epn.CtrlGiu;
                if (IsMapTableActive())
                    epn.ChonTrongBang("column", giu);
                else
                    epn._hex?.ChonCot(giu);
            }

            internal void OnSelectScreen()
            {
                if (IsMapTableActive())
                {
                    // Screen, invert and nothing always pass false for the keep flag in table
                    // mode; the string names the command for ChonTrongBang.
                    epn.ChonTrongBang("screen", false);
                    return;
                }

                epn._hex?.ChonManHinh();
            }

            internal void OnInvertScreen()
            {
                if (IsMapTableActive())
                {
                    epn.ChonTrongBang("invert", false);
                    return;
                }

                epn._hex?.DaoChonManHinh();
            }

            internal void OnSelectFromClipboard()
            {
                epn.Bao(epn.ChonTuClipboard());
            }

            internal void OnSelectNothing()
            {
                if (IsMapTableActive())
                {
                    epn.ChonTrongBang("nothing", false);
                    return;
                }

                epn._hex?.BoChon();
            }

            internal void OnReportSelection()
            {
                epn.Bao(epn.TraVungChon());
            }

            internal void OnSetSelectionStart()
            {
                // true sets the start mark of the selection and false sets the end mark.
                epn._hex?.DatMocChon(true);
            }

            internal void OnSetSelectionEnd()
            {
                epn._hex?.DatMocChon(false);
            }

            internal void OnFindNext()
            {
                // Find, map, note and marker stepping all take +1 for forward and -1 for backward.
                epn.DoTimTiep(1);
            }

            internal void OnFindPrevious()
            {
                epn.DoTimTiep(-1);
            }

            internal void OnPreviousMap()
            {
                epn.DoStepMap(-1);
            }

            internal void OnNextMap()
            {
                epn.DoStepMap(1);
            }

            internal void OnPreviousNote()
            {
                epn.DoStepNote(-1);
            }

            internal void OnNextNote()
            {
                epn.DoStepNote(1);
            }

            internal void OnPreviousMarker()
            {
                epn.DoStepMarker(-1);
            }

            internal void OnNextMarker()
            {
                epn.DoStepMarker(1);
            }

            internal void OnCheckUpdates()
            {
                // The dialog is shown modally with epn as its owner and is disposed by using once
                // ShowDialog returns.
                using var h = new HopCapNhatPhanMem();
                h.ShowDialog(epn);
            }

            internal void OnToggleTabs()
            {
                // After the tab mode is toggled, the current page is shown again so the window
                // area is laid out anew.
                epn._vung?.DaoCheDoThe();
                epn.ShowPage(epn._page);
            }

            internal void OnSplitHorizontal()
            {
                // The page is shown again only when TachThe reports that a split took place.
                if (epn._vung?.TachThe(true) == true)
                    epn.ShowPage(epn._page);
            }

            internal void OnSplitVertical()
            {
                if (epn._vung?.TachThe(false) == true)
                    epn.ShowPage(epn._page);
            }

            internal void OnMaximize()
            {
                // Maximize and both tile modes go through DatXep; cascade instead calls XepChong
                // directly and then shows the page again.
                epn.DatXep(VungMdi.Xep.PhongTo);
            }

            internal void OnCascade()
            {
                epn._vung?.XepChong();
                epn.ShowPage(epn._page);
            }

            internal void OnTileHorizontal()
            {
                epn.DatXep(VungMdi.Xep.Ngang);
            }

            internal void OnTileVertical()
            {
                epn.DatXep(VungMdi.Xep.Doc);
            }

            internal void OnToggleFloating()
            {
                // DaoCuaSoNoi returns false when it had nothing to toggle, and only then is the
                // message shown.
                if (!epn.DaoCuaSoNoi())
                    epn.Bao("Toggle floating windows — no floating window is open.");
            }

            internal void OnOpenTriView()
            {
                epn.MoTriView(false);
            }

            /// <summary>
            /// With _vung null, tab mode stays unchecked, both split items are disabled and none of
            /// the arrange items is checked.
            /// </summary>
            internal void OnWindowMenuOpening(object s, EventArgs e)
            {
                wTab.Checked = epn._vung?.CheDoThe == true;
                bool tach = epn._vung?.TachDuoc == true;
                wTachNgang.Enabled = wTachDoc.Enabled = tach;
                // Maximize is shown as checked only when the arrangement is PhongTo and tab mode
                // is off.
                wMax.Checked = epn._vung?.KieuXep == VungMdi.Xep.PhongTo && epn._vung?.CheDoThe != true;
                wNgang.Checked = epn._vung?.KieuXep == VungMdi.Xep.Ngang;
                wDoc.Checked = epn._vung?.KieuXep == VungMdi.Xep.Doc;
                // wSel mirrors whether the first panel of _split is visible.
                wSel.Checked = !epn._split.Panel1Collapsed;
                epn.DanhSachCuaSo(mWindow);
            }

            internal void OnHelpWelcome()
            {
                // Help commands pass a topic key to MoTroGiup; Contents passes null instead.
                epn.MoTroGiup("welcome");
            }

            internal void OnHelpContents()
            {
                epn.MoTroGiup(null);
            }

            internal void OnHelpChanges()
            {
                epn.MoTroGiup("changes");
            }

            internal void OnToggleAssistant()
            {
                epn.DaoTroLy();
            }

            internal void OnHelpContextMenus()
            {
                epn.MoTroGiup("context-menus");
            }

            internal void OnHelpDragDrop()
            {
                epn.MoTroGiup("drag-drop");
            }

            internal void OnHelpDialogs()
            {
                epn.MoTroGiup("dialogs");
            }

            internal void OnHelpKeyboard()
            {
                epn.MoTroGiup("keyboard");
            }

            internal void OnHelpMouse()
            {
                epn.MoTroGiup("mouse");
            }

            internal void OnHelpSelection()
            {
                epn.MoTroGiup("selection");
            }

            internal void OnTip1()
            {
                // The four tip commands differ only in the number they pass to MoMeoTuMenu.
                epn.MoMeoTuMenu(1);
            }

            internal void OnTip2()
            {
                epn.MoMeoTuMenu(2);
            }

            internal void OnTip3()
            {
                epn.MoMeoTuMenu(3);
            }

            internal void OnTip4()
            {
                epn.MoMeoTuMenu(4);
            }

            internal void OnInfo()
            {
                // As with detect, Ctrl held at the moment of the command becomes the flag for
                // LenhThongTin.
                epn.LenhThongTin((Control.ModifierKeys & Keys.Control) != 0);
            }

            internal void OnHelpTopic(string topic)
            {
                epn.MoTroGiup(topic);
            }
        }

        /// <summary>
        /// Builds toolbar buttons that mirror existing menu items, so each button follows the state
        /// of its item.
        /// </summary>
        private sealed class ButtonRowBuilder
        {
            public HangNutMapSel h;

            public MapEditorForm owner;

            internal void AddButton(string ten, int x, int y, int w, int cao, Func<Luoi> hinh, string goiY, int co = 16)
            {
                // The menu item is looked up by name in _mucNut, so a button can only be added for
                // an item already registered there.
                ToolStripItem it = owner._mucNut[ten];
                // Sang and LyDo read Enabled and ToolTipText when they are called, not when the
                // button is built, so the button always shows the item's current state. Lam
                // ignores the key and performs the item's click, so button and menu run the same
                // handler.
                h.Them(new HangNutMapSel.Nut
                {
                    Ten = ten,
                    O96 = new Rectangle(x, y, w, cao),
                    Hinh = hinh,
                    CoHinh96 = co,
                    GoiY = goiY,
                    Muc = it,
                    Sang = () => it.Enabled,
                    LyDo = () => it.ToolTipText,
                    Lam = (Keys _) => it.PerformClick()
                });
            }

            /// <summary>
            /// The key argument is ignored; it is there only so the signature fits the callback.
            /// </summary>
            internal void OnRecentMenu(Keys a)
            {
                owner.MoMenuGanDay();
            }

            internal string CurrentSessionName()
            {
                return owner.TenPhienDangDung;
            }

            internal void OnSessionMenu(Keys a)
            {
                owner.MoMenuPhien();
            }
        }

        /// <summary>
        /// Event handlers for the side panel: title, search box, tree column header and tree.
        /// </summary>
        private sealed class SidePanelHandlers
        {
            public TieuDeKhung title;

            public Panel khungTim;

            public ContextMenuStrip menu;

            public MapEditorForm owner;

            internal void OnTitleMenu()
            {
                owner.Bao(CAU_MENU_TIEU_DE);
            }

            internal void OnTitleEnter(object s, EventArgs e)
            {
                // LamViec is set on focus entry and cleared on exit.
                title.LamViec = true;
            }

            internal void OnTitleLeave(object s, EventArgs e)
            {
                title.LamViec = false;
            }

            internal void OnSearchPaint(object s, PaintEventArgs e)
            {
                owner.VeKhungTim(e.Graphics);
            }

            /// <summary>
            /// Places the filter box 5 dp from the left and centres it vertically, keeping top and
            /// width at least 1. Example with Ui.Dp returning its argument: a panel 200 wide and 30
            /// high, with a filter 20 high, gives top (30-20)/2 = 5 and width 200-5-19 = 176.
            /// </summary>
            internal void LayoutFilter()
            {
                int left = Ui.Dp(owner, 5);
                owner._filter.SetBounds(left, Math.Max(1, (khungTim.Height - owner._filter.Height) / 2), Math.Max(1, khungTim.Width - left - Ui.Dp(owner, 19)), owner._filter.Height);
            }

            internal void OnSearchResize(object s, EventArgs e)
            {
                LayoutFilter();
            }

            internal void OnFilterLayoutChanged(object s, EventArgs e)
            {
                // Layout runs again only when the filter is off centre, so the SetBounds in
                // LayoutFilter, which can raise this event again, does not repeat once the box is
                // in place.
                if (owner._filter.Top != Math.Max(1, (khungTim.Height - owner._filter.Height) / 2))
                    LayoutFilter();
            }

            internal void OnSearchMouseDown(object s, MouseEventArgs e)
            {
                // A press inside the rectangle from ONutThaTim opens the drop-down; a press
                // anywhere else in the panel moves focus to the filter.
                if (owner.ONutThaTim().Contains(e.Location))
                    owner.MoThaTim();
                else
                    owner._filter.Focus();
            }

            internal void OnFilterEnter(object s, EventArgs e)
            {
                owner.OTimDoiTieuDiem(true);
            }

            internal void OnFilterLeave(object s, EventArgs e)
            {
                // DungCayDangHen runs before OTimDoiTieuDiem(false) when focus leaves.
                owner.DungCayDangHen();
                owner.OTimDoiTieuDiem(false);
            }

            internal void OnFilterKeyDown(object s, KeyEventArgs e)
            {
                // Every key goes to OTimGoPhim first. Alt+Down, or F4 without Alt or Ctrl, also
                // opens the drop-down, and the key is suppressed so the text box never gets it.
                owner.OTimGoPhim(e.KeyCode);
                if ((e.Alt && e.KeyCode == Keys.Down) || (e.KeyCode == Keys.F4 && !e.Alt && !e.Control))
                {
                    owner.MoThaTim();
                    e.Handled = e.SuppressKeyPress = true;
                }
            }

            internal void OnFilterTextChanged(object s, EventArgs e)
            {
                owner.OTimDoiChu();
            }

            /// <summary>
            /// On a left press the handler records the column edge under the pointer (a value above
            /// 0 means a resize drag) and the sort column under it. It then captures the mouse so
            /// moves and the release still reach the header outside its bounds.
            /// </summary>
            internal void OnHeaderMouseDown(object s, MouseEventArgs e)
            {
                if (e.Button == MouseButtons.Left)
                {
                    owner._keoCot = owner.VachCotTai(e.X);
                    owner._bamCotSap = owner.CotSapTai(e.X);
                    owner._treeHead.Capture = true;
                }
            }

            internal void OnHeaderMouseMove(object s, MouseEventArgs e)
            {
                // While a resize drag is active, the column width follows the pointer; otherwise
                // the cursor turns to VSplit over a column edge.
                if (owner._keoCot > 0)
                    owner.DatRongCotCay(owner._keoCot, e.X);
                else
                    owner._treeHead.Cursor = owner.VachCotTai(e.X) > 0 ? Cursors.VSplit : Cursors.Default;
            }

            internal void OnHeaderMouseUp(object s, MouseEventArgs e)
            {
                // Capture is released first, whatever button ends the gesture.
                owner._treeHead.Capture = false;
                if (e.Button == MouseButtons.Right)
                {
                    // A right release opens the Columns submenu of the menu from DungMenuTamGiac
                    // at the pointer, found by its item name.
                    owner.DungMenuTamGiac().Items.OfType<ToolStripMenuItem>().First(x => x.Name == "Columns").DropDown.Show(owner._treeHead, e.Location);
                }
                else if (owner._keoCot > 0)
                {
                    // A finished resize drag is cleared and the widths are saved only now, not on
                    // every move.
                    owner._keoCot = 0;
                    owner.LuuRongCotCay();
                }
                else if (e.Button == MouseButtons.Left)
                {
                    CotSapMap? coTa = owner.CotSapTai(e.X);
                    // Sorting happens only when the press and the release land on the same sort
                    // column, so dragging off a header cancels the sort.
                    if (coTa is CotSapMap ct && ct == owner._bamCotSap)
                        owner.SapXepMapList(ct);
                }

                // The pressed sort column is always cleared, so the next release cannot match a
                // stale press.
                owner._bamCotSap = null;
            }

            internal void OnTreeRedraw(object s, EventArgs e)
            {
                // Tree and header are repainted together so column contents and column headers
                // stay in step.
                owner._tree.Invalidate();
                owner._treeHead.Invalidate();
            }

            internal void OnTreeKeyDown(object s, KeyEventArgs e)
            {
                // Enter, Ctrl+A and Ctrl+C are handled here and suppressed; any other key reaches
                // the tree's default handling.
                if (e.KeyCode == Keys.Enter)
                {
                    owner.DaoCuaSoCay(owner._tree.SelectedNode);
                    e.Handled = e.SuppressKeyPress = true;
                    return;
                }

                if (e.Control && e.KeyCode == Keys.A)
                {
                    owner.ChonHetMapCay();
                    e.Handled = e.SuppressKeyPress = true;
                    return;
                }

                if (e.Control && e.KeyCode == Keys.C)
                {
                    owner.BaoChuaCoCopyMapCay();
                    e.Handled = e.SuppressKeyPress = true;
                }
            }

            internal void OnTreeMouseDown(object s, MouseEventArgs e)
            {
                // Only left presses on nodes tagged "root" are handled here; the icon hit tests
                // decide the rest.
                if (e.Button != MouseButtons.Left)
                    return;
                TreeNode goc = owner._tree.GetNodeAt(e.Location);
                if (goc?.Tag as string != "root")
                    return;
                // A hit on the Gap icon toggles expansion directly and does nothing more.
                if (owner.TrungBieuTuongGoc(BieuTuongGocCay.Gap, goc, e.Location))
                {
                    if (goc.IsExpanded)
                        goc.Collapse();
                    else
                        goc.Expand();
                    return;
                }

                if (!owner.TrungBieuTuongGoc(BieuTuongGocCay.Dong, goc, e.Location))
                    return;
                DuAnMo du = owner.DuAnCuaNut(goc);
                if (du == null)
                    return;
                // The node's project is activated before DongDuAn is called, because DongDuAn
                // takes no argument and acts on the active project.
                owner.KichHoatDuAn(du, true);
                owner.DongDuAn();
            }

            internal void OnTreeAfterSelect(object s, TreeViewEventArgs e)
            {
                // _dongBoChon is cleared when DongFocusDaBoChon returns false for the new node.
                if (!owner.DongFocusDaBoChon(e.Node))
                    owner._dongBoChon = null;
                // Preview runs here only for keyboard selection; mouse clicks preview in
                // OnTreeNodeClick.
                if (e.Action == TreeViewAction.ByKeyboard)
                    owner.XemTruocDongCay(e.Node);
            }

            internal void OnTreeBeforeExpand(object s, TreeViewCancelEventArgs e)
            {
                owner.NapThuMuc(e.Node);
            }

            internal void OnTreeNodeClick(object s, TreeNodeMouseClickEventArgs e)
            {
                // Clicks on the plus/minus glyph are ignored, so expanding or collapsing a node
                // does not select it or sync the hex view.
                if (owner._tree.HitTest(e.Location).Location == TreeViewHitTestLocations.PlusMinus)
                    return;
                owner.BamChonCay(e.Node, e.Button, ModifierKeys, true);
                owner.DongBoHexTheoCay(e.Node, e.Button, ModifierKeys);
                if (e.Button == MouseButtons.Left)
                    owner.XemTruocDongCay(e.Node);
                // A right click also makes the node the selected one, so the context menu built
                // next works on the clicked node.
                if (e.Button == MouseButtons.Right)
                    owner._tree.SelectedNode = e.Node;
            }

            internal void OnTreeNodeDoubleClick(object s, TreeNodeMouseClickEventArgs e)
            {
                if (e.Button != MouseButtons.Left)
                    return;
                owner.DaoCuaSoCay(e.Node);
                // Group nodes that are still in a tree and have children are also expanded or
                // collapsed on a double-click.
                if (MapEditorForm.LaDongNhom(e.Node) && e.Node.TreeView != null && e.Node.Nodes.Count > 0)
                    e.Node.Toggle();
            }

            internal void OnTreeMenuOpening(object s, CancelEventArgs e)
            {
                // The menu is rebuilt on every opening and cancelled when it ends up empty, so no
                // blank menu appears.
                owner.BuildTreeMenu(menu);
                BeltaNix.App.UiLanguage.ApplyItems(menu.Items);
                e.Cancel = menu.Items.Count == 0;
            }
        }

        private sealed class ToolStripSizer
        {
            public ToolStrip ts;

            internal void UpdateHeight()
            {
                // With MiroviaTheme.Khung set, height is the larger of 24 dp and the font height
                // plus 6 dp; otherwise it is the font height plus at least 1 pixel. Example: font
                // height 15 gives 15 + max(1, 15/12 = 1) = 16; under Khung, with Ui.Dp returning
                // its argument, max(24, 21) = 24.
                ts.Height = MiroviaTheme.Khung ? Math.Max(Ui.Dp(ts, 24), ts.Font.Height + Ui.Dp(ts, 6)) : ts.Font.Height + Math.Max(1, ts.Font.Height / 12);
            }

            internal void OnFontChanged(object s, EventArgs e)
            {
                UpdateHeight();
            }

            internal void OnLayoutChanged(object s, EventArgs e)
            {
                UpdateHeight();
            }
        }

        private sealed class NumberFormat
        {
            public Func<int, int, double> giaTri;

            public int soLe;

            /// <summary>
            /// Unpacks the tuple into the two arguments of giaTri.
            /// </summary>
            internal double ValueAt((int firstIndex, int row) x)
            {
                return giaTri(x.firstIndex, x.row);
            }

            internal string Format(double x)
            {
                // The decimal count is clamped to 0..15, so soLe 20 formats as "F15" and -2 as
                // "F0"; with soLe 2, 3.14159 gives "3.14". The invariant culture always uses '.'
                // as the separator.
                return x.ToString("F" + Math.Max(0, Math.Min(15, soLe)), CultureInfo.InvariantCulture);
            }
        }

        private sealed class GridSelection
        {
            public DataGridView t;

            internal bool IsPaneOfGrid(MapPane x)
            {
                // Compares references: true only for the pane whose Grid is this exact
                // DataGridView.
                return x.Grid == t;
            }

            internal bool IsSelected(int row, int column)
            {
                // Out-of-range cells give false instead of throwing; column 0 is excluded by
                // column > 0, so cells in it never count as selected.
                return row >= 0 && row < t.Rows.Count && column > 0 && column < t.Columns.Count && t.Rows[row].Cells[column].Selected;
            }
        }

        private sealed class VersionEdit
        {
            public DuAnMo nguonHop;

            public Func<bool> conNguonHop;

            public int k;

            public MapEditorForm owner;

            /// <summary>
            /// Returns null on success or a message on failure. KiemNguonSua is checked first, so
            /// nothing is written once the source has changed.
            /// </summary>
            internal string Apply(ThongTinVersion tt)
            {
                if (!owner.KiemNguonSua(nguonHop, conNguonHop, "Properties: Version"))
                    return "The source project, version or edit history changed. Nothing changed. Open the dialog again.";

                try
                {
                    OlsGhi.SuaThongTinVersion(owner._hs, k, tt);
                    return null;
                }
                catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or InvalidDataException)
                {
                    return ex.Message;
                }
            }
        }

        private sealed class ProjectRecovery
        {
            public string nguon;

            public KetQuaCuuDuAn kq;

            internal KetQuaCuuDuAn Recover()
            {
                // At most 536870912 bytes (512 MiB) are read. The Ols recovery path runs when
                // either the content passes Ols.Looks or the extension is .ols in any case; Cuu
                // runs only when both checks fail.
                byte[] du = TepDuAn.DocTepGioiHan(nguon, 536870912L, "project file");
                return !Ols.Looks(du) && !string.Equals(Path.GetExtension(nguon), ".ols", StringComparison.OrdinalIgnoreCase) ? TepDuAn.Cuu(du, 536870912L) : TepDuAn.CuuOls(du, nguon);
            }

            internal void Run()
            {
                // The result is kept in kq so the caller can read it once Run has finished.
                kq = Recover();
            }
        }

        private sealed class MultiEditState
        {
            public SuaNhieuChon chon;

            public MapEditorForm owner;

            /// <summary>
            /// Returns the first error string and skips any later steps, or null once every
            /// requested change is in tt. When ApLenMap is false, all map-level fields stay null,
            /// so only axis, address and conversion changes apply.
            /// </summary>
            internal string BuildMapProperties(OlsMap m, bool coLeading, BanGhiMapOls r, out ThuocTinhMap tt)
            {
                bool ha = chon.ApLenMap;
                tt = new ThuocTinhMap
                {
                    Marker = ha ? chon.Co : null,
                    CheDoXem = ha ? chon.Xem : null,
                    BenPhai = ha ? chon.BenPhai : null,
                    CoSo = ha ? chon.CoSo : null,
                    Precision = ha ? chon.Precision : null,
                    Leading = ha ? (coLeading ? chon.Leading : null) : null,
                    DonVi = ha ? chon.DonVi : null,
                    HeSo = ha ? chon.HeSo : null,
                    DoDoi = ha ? chon.DoDoi : null
                };
                // The data organisation changes only when DoiEndian returns a value for this map's
                // DataOrg.
                if (ha && chon.LoHi is bool loHi && MapEditorForm.DoiEndian(m.DataOrg, loHi) is uint tc)
                    tt.ToChuc = tc;
                if (chon.ApLenX)
                    tt.X = BuildAxisProperties(m.X);
                if (chon.ApLenY)
                    tt.Y = BuildAxisProperties(m.Y);
                // The address change runs even when ApLenMap is off; it receives ha and may fail
                // with a message.
                if (chon.DiaChiCong is bool diaTuong && owner.DatDiaChiMoi(m, diaTuong, chon, tt, ha) is string diaLoi)
                    return diaLoi;
                // Copying is skipped when source and target are the same, for example 3 and 3.
                if (ha && chon.ChuNguon is int chuNguon && chon.ChuDich is int chuDich && chuNguon != chuDich)
                    MapEditorForm.ChepChuMap(m, chuNguon, chuDich, chon.ChuDoiCho, tt);
                if (ha && chon.CoDoi2d && MapEditorForm.Doi2dMoi(m, r, chon, tt) is string loi2d)
                    return loi2d;
                // Unit and factor conversions run last, each only when its index was chosen, and
                // they use the lookup tables in HopSuaNhieuMap.
                if (chon.DoiDonVi is int donVi)
                    MapEditorForm.ApChuyenDonVi(HopSuaNhieuMap.CHUYEN_DON_VI[donVi], m, tt, chon, ha);
                if (chon.DoiHeSo is int heSo)
                    MapEditorForm.ApChuyenDonVi(HopSuaNhieuMap.CHUYEN_HE_SO[heSo], m, tt, chon, ha);
                return null;
            }

            internal ThuocTinhTruc BuildAxisProperties(OlsAxis a)
            {
                // Returns null both for a missing axis and when no field would change, so the
                // caller leaves that axis untouched.
                if (a == null)
                    return null;
                var tt = new ThuocTinhTruc
                {
                    CoSo = chon.CoSo,
                    Precision = chon.Precision,
                    DonVi = chon.DonVi,
                    HeSo = chon.HeSo,
                    DoDoi = chon.DoDoi
                };
                if (chon.LoHi is bool loHi && MapEditorForm.DoiEndian(a.DataOrg, loHi) is uint tc)
                    tt.ToChuc = tc;
                return tt.CoSo != null || tt.Precision != null || tt.DonVi != null || tt.HeSo != null || tt.DoDoi != null || tt.ToChuc != null ? tt : null;
            }

            internal bool IsOwnMap(OlsMap m)
            {
                // A map counts as own when this session created it, or when the project is
                // LaProjectRieng and _pr.Maps contains it.
                return owner.LaMapTaoTrongPhien(m) || (owner.LaProjectRieng && owner._pr.Maps.Contains(m));
            }

            internal bool IsInFile(OlsMap m)
            {
                return owner._hs.LaMapTrongFile(m);
            }

            internal bool IsForeign(OlsMap m)
            {
                // Foreign means neither own nor in the file; a null _hs counts as not in the file.
                return !IsOwnMap(m) && (owner._hs == null || !owner._hs.LaMapTrongFile(m));
            }
        }

        private sealed class RecordMatch
        {
            public int rec;

            public MultiEditState edit;

            internal bool IsMapAtRecord(OlsMap x)
            {
                // A map matches only if it sits at record rec and is also in the file, so a map at
                // the same position elsewhere does not match.
                return x.RecordAt == rec && edit.owner._hs.LaMapTrongFile(x);
            }

            internal bool IsRecordAt(BanGhiMapOls x)
            {
                return x.ViTri == rec;
            }
        }

        private sealed class DropQueue
        {
            public Queue<string> con;

            public Control dich;

            public DuAnMo duAnDich;

            public MapEditorForm owner;

            /// <summary>
            /// Busy while any background read is running, while _dangTam is above 0, or while a
            /// modal dialog is open.
            /// </summary>
            internal bool IsBusy()
            {
                return owner._dangDocNen.Count > 0 || owner._dangTam > 0 || owner.DangCoHopModal();
            }

            internal void Drain()
            {
                // Peek before Dequeue: a deferred path stays at the head, and every path behind it
                // waits too, so files still open in drop order.
                while (con.Count > 0)
                {
                    string p = con.Peek();
                    if (MapEditorForm.LaFileDinhNghia(p) && IsBusy())
                    {
                        // While busy, a timer polls every BONG_NHIEU_MAP ms; once the form is
                        // disposed or no longer busy, the timer stops, disposes itself and, unless
                        // the form is gone, drains the queue again.
                        var hen = new System.Windows.Forms.Timer { Interval = BONG_NHIEU_MAP };
                        hen.Tick += delegate
                        {
                            if (owner.IsDisposed || !IsBusy())
                            {
                                hen.Stop();
                                hen.Dispose();
                                if (!owner.IsDisposed)
                                    Drain();
                            }
                        };
                        hen.Start();
                        return;
                    }

                    con.Dequeue();
                    // When ThaFileThay is set, it takes the path in place of MoFileKeoTha.
                    if (owner.ThaFileThay is not null)
                        owner.ThaFileThay(p);
                    else
                        owner.MoFileKeoTha(p, dich, duAnDich);
                }
            }
        }

        private sealed class DropRetry
        {
            public System.Windows.Forms.Timer hen;

            public DropQueue queue;

            /// <summary>
            /// Same retry rule as the timer inside Drain: stop and dispose on disposal or idle, and
            /// drain again only if the form still exists.
            /// </summary>
            internal void OnTick(object s, EventArgs e)
            {
                if (queue.owner.IsDisposed || !queue.IsBusy())
                {
                    hen.Stop();
                    hen.Dispose();
                    if (!queue.owner.IsDisposed)
                        queue.Drain();
                }
            }
        }

        private sealed class PackLookup
        {
            public Func<bool> hasImageCheck;

            public string path;

            public MapEditorForm owner;

            internal bool HasImageIn(DuAnMo d)
            {
                // HasImage is stored in hasImageCheck on first use through ??= and then evaluated
                // inside TrongDuAn for project d.
                return owner.TrongDuAn(d, hasImageCheck ??= HasImage);
            }

            internal bool HasImage()
            {
                // The null-conditional chain makes the comparison false when _pr or Image is null,
                // so only a non-empty image counts.
                return owner._pr?.Image?.Length > 0;
            }

            internal double MatchIn(DuAnMo d)
            {
                // Gives TiLeGiong for the path, or -1.0 when KpPack.Doc returns null; this variant
                // runs inside TrongDuAn for project d, while Match uses the current _pr directly.
                return owner.TrongDuAn(d, () => KpPack.Doc(path, owner._pr.Image, out _, 0L, 0L, false)?.TiLeGiong ?? -1.0);
            }

            internal double Match()
            {
                return KpPack.Doc(path, owner._pr.Image, out _, 0L, 0L, false)?.TiLeGiong ?? -1.0;
            }
        }

        private sealed partial class ot
        {
            public MapEditorForm exw;

            public bool locHinhHex;

            public bool coTruocLocVung;

            public Func<int, int, bool> giuVung;
        }
    }
}
