using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace SolbeVel.Map;

/// <summary>
/// Map editor: list of all maps (left) and the selected one as a grid (right).
/// </summary>
internal sealed partial class MapEditorForm : Form
{
    private readonly List<MapPane> _thuViPhongTo = new();
    private readonly Dictionary<TreeNode, List<TreeNode>> _conChoNap = new();
    private readonly Dictionary<TreeNode, TreeNode> _choCuaNut = new();
    internal KieuChon KieuChonMap { get; private set; } = KieuChon.ChuNhat;   // how the map view picks cells
    private string _tieuDeGoiYMap = "", _noiDungGoiYMap = "";   // the help tip for the map's kind — cached
    private readonly HashSet<TreeNode> _chonCay = new();              // the chosen file rows behind an action spanning more than one
    private Dictionary<byte[], List<(uint abs, byte[] data)>> _kemDongBo = new(ReferenceEqualityComparer.Instance);   // saves that rode along, per block
    private HashSet<SyncBlockOls> _khoiDaTraLoi = new(ReferenceEqualityComparer.Instance);   // blocks already answered
    private LuaChonMapDieuKien _luaChonMap = new();   // the current answer to saving a map
    internal HoanDuongDuAn HoanDuong = new();
    private readonly Dictionary<DuAnMo, object> _dauChup = new();
    private readonly Dictionary<DuAnMo, string> _maChup = new();
    private Task _hangDoiKhoiPhuc = Task.CompletedTask;
    private readonly object _khoaHangKhoiPhuc = new();
    private List<KhungDoiMot> _dsDoi = new(), _dsDoiHex = new();
    private HashSet<OlsMap> _mapTaoTrongPhien = new(ReferenceEqualityComparer.Instance);   // "+" maps made this session
    private int _chonDoiLan = -1;
    private readonly List<Form> _noiDaAn = new();   // panes put away by Minimize
    private string _offsetChu = "";
    internal bool SuaTheoSoHien = BeltaNix.App.CauHinh.HienTai.SuaTheoSoHien;   // edits take the shown number's decimals when it is on
    private readonly List<double> _lichSuTuyetDoi = new();
    private string _tuongDoiW = "0";
    private TuyChonIn _tuyChonIn = new();
    internal TimeSpan TranKiemScript = TimeSpan.FromSeconds(3);
    private readonly ConditionalWeakTable<DataGridView, LichSuChonBang> _lichSuBang = new();
    /// <summary>Where the pop-up visualizer covers, per grid — so moving it leaves it there.</summary>
    private readonly Dictionary<DataGridView, Rectangle> _chamVisualizer = new();
    private readonly HashSet<TreeNode> _hexKhac = new();
    private int _hitAt = -1;
    private double _cmpShare = -1;
    private readonly Stack<UndoItem> _undo = new();
    private readonly HashSet<OlsMap> _changed = new();
    private readonly Dictionary<OlsMap, TreeNode> _node = new();
    private bool _stale2d = true, _stale3d = true;
    private bool _danhDauMap = true;
    /// <summary>
    /// The configured hexdump font size is held to 4..999 points; 2.5 becomes 4.
    /// </summary>
    private float _hexFontPt = Math.Max(4f, Math.Min(999f, (float)BeltaNix.App.CauHinh.HienTai.CoChuHex));
    /// <summary>Where the map pane's divider sits at 96 DPI. Dragging changes this; DPI changes keep it.</summary>
    private double _mapPaneWidth96 = 280;
    private bool _hideOnClose = true;
    private HashSet<OlsMap> _mapTrongFile = new(ReferenceEqualityComparer.Instance);
    private readonly Stack<UndoItem> _redo = new();
    private readonly SortedDictionary<long, string> _notes = new();
    private readonly List<long> _markers = new();
    private int _csUndo = -1;
    private List<(long Off, int Len)> _diffs = new();
    private int _diffAt = -1;
    private readonly List<MapPane> _panes = new();
    private int _paneCols = -1;
    private readonly HashSet<OlsMap> _mapAn = new();
    private bool _anHoatDong = true;
    private LuaChonChuyen _luaChuyen = new();
    private LuaChonChuyen _luaChuyenVung = new() { Kieu = 0, MoiO = false, CauTruc = false, CoThuMuc = false };
    private readonly Dictionary<DuAnMo, (long, long)> _loDai = new();
    private readonly List<DuAnMo> _cacDuAn = new();
    private readonly Dictionary<TreeNode, DuAnMo> _gocDuAn = new();
    private readonly List<Action> _choHetMuon = new();
    /// <summary>
    /// Half of long.MinValue leaves room to subtract from it without overflow.
    /// </summary>
    private long _phimTimLuc = long.MinValue / 2;
    private HashSet<OlsMap> _mapDaLuuRieng = new();
    private readonly Dictionary<DuAnMo, DateTime> _tuLuuTu = new();
    private readonly Dictionary<DuAnMo, (object Signature, bool OriginalEdited)> _tuLuuDau = new();
    private readonly HashSet<DuAnMo> _tuLuuBoQua = new();
    private readonly HashSet<string> _dangDocNen = new(StringComparer.OrdinalIgnoreCase);
    private int _mapMode = 1;
    private readonly HashSet<Control> _noiNhanTha = new();
    private readonly Dictionary<string, ToolStripItem> _mucNut = new();
    private readonly List<CongCu> _congCu = new();

    public MapEditorForm(IWorkbench workbench)
    {
        _wb = workbench;
        Text = "MIROVIA Tune" + (BeltaNix.App.UiLanguage.Vietnamese ? " — Trình sửa map" : " — Map editor");
        Font = Ui.Body;
        BackColor = Ui.PanelBg;
        ForeColor = Ui.Ink;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(1400, 860);
        MinimumSize = new Size(980, 620);
        WindowState = FormWindowState.Maximized;
        KeyPreview = true;
        Icon = LoadIcon();
        // Themed look: the native frame goes.
        if (MiroviaTheme.Khung)
        {
            FormBorderStyle = FormBorderStyle.None;   // before the content: its own title strip replaces the band
        }

        Controls.Add(BuildContent());   // before the look: the title strip needs the content
        if (MiroviaTheme.Khung) KhoiTaoGiaoDienMirovia();
        GanNhanThaFile(this);

        KhoiTaoNhieuDuAn();
        // Dpi scaling together with dimensions equal to the current DPI means the sizes already
        // set are not scaled a second time. Later DPI changes scale from here.
        AutoScaleMode = AutoScaleMode.Dpi;
        AutoScaleDimensions = new SizeF(DeviceDpi, DeviceDpi);   // already at the device's size

        // The order of the tests matters: the first match handles the key and returns. F1 and Esc
        // come first. The plain Ctrl+Down/Up fallback comes after the compare versions of the same
        // keys.
        KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.F1 && !e.Control && !e.Alt && !e.Shift)
            {
                MoTroGiup(null);
                e.Handled = e.SuppressKeyPress = true;
                return;
            }
            // ng means neither Ctrl nor Alt; Shift is tested on its own where it matters.
            var ng = !e.Control && !e.Alt;
            // Esc: close the active pane, or the map.
            if (e.KeyCode == Keys.Escape && _page != 0 && !TypingSomewhere())
            {
                if (_active != null) ClosePane(_active, true);
                else CloseMap();
                e.Handled = e.SuppressKeyPress = true;
                return;
            }
            // Shift+Enter: edit the note.
            if (e.Shift && ng && e.KeyCode == Keys.Return && !TypingSomewhere())
            {
                DoEditNote();
                e.Handled = true;
                return;
            }
            // View modes: Shift+D, Shift+S, Shift+1, Shift+O.
            if (e.Shift && ng)
            {
                // Every key here needs Shift without Ctrl or Alt. Ctrl+Shift+Alt+O below is a
                // separate binding that reaches the same mode.
                if (e.KeyCode == Keys.D || e.KeyCode == (Keys)RONG_THANH_NOI || e.KeyCode == Keys.D1 || e.KeyCode == Keys.O)
                {
                    if (!TypingSomewhere())
                    {
                        BamCheDo(
                            e.KeyCode == Keys.D ? CheDoXem.Hai
                          : e.KeyCode == (Keys)RONG_THANH_NOI ? CheDoXem.DuongNoi
                          : e.KeyCode == Keys.D1 ? CheDoXem.Mot
                          : CheDoXem.OrgOrg);
                        e.Handled = e.SuppressKeyPress = true;
                        return;
                    }
                }
            }
            if (e.Shift && e.Control && e.Alt && e.KeyCode == Keys.O && !TypingSomewhere())
            {
                BamCheDo(CheDoXem.OrgOrg);
                e.Handled = e.SuppressKeyPress = true;
                return;
            }
            // Alt+Backspace = undo.
            if (e.Alt && !e.Control && !e.Shift && e.KeyCode == Keys.Back
                && !TypingSomewhere())
            {
                // Undo runs only when LyDoGhi returns no reason against raw edits. The key is
                // consumed either way, so it never reaches the focused control.
                if (LyDoGhi(BeltaNix.App.ViecGhi.SuaTho) == null)
                    BeltaNix.App.GiayPhepApp.ChayLenh("Undo", DoUndo, Bao);
                e.Handled = e.SuppressKeyPress = true;
                return;
            }
            // T / Shift+T: next / previous view mode.
            if (ng && e.KeyCode == Keys.T && !TypingSomewhere())
            {
                // In the hexdump the mode is clamped to 0..3 and does not wrap: T at 3 stays at 3
                // and Shift+T at 0 stays at 0.
                if (_page != 0) ShowPage(CheDoKeTiep(_mapMode, e.Shift));
                else DatCheDoHex(Math.Max(0, Math.Min(3, _hexMode + (e.Shift ? -1 : 1))), true, true);
                NhoCheDoXem();
                e.Handled = e.SuppressKeyPress = true;
                return;
            }
            // "." = flip the 2D/3D viewer.
            if (ng && !e.Shift && e.KeyCode == Keys.OemPeriod)
            {
                if (Hai2dLamViec != null || Mat3dLamViec != null)
                {
                    if (!TypingSomewhere()) { DaoNoiMat(); e.Handled = e.SuppressKeyPress = true; return; }
                }
            }
            // Alt+"."
            if (e.Alt && !e.Control && !e.Shift && e.KeyCode == Keys.OemPeriod && !TypingSomewhere())
            {
                DaoNoiHangMoi();
                e.Handled = e.SuppressKeyPress = true;
                return;
            }
            if (e.Control && !e.Alt && !e.Shift)
            {
                // Ctrl+←/Ctrl+→ = prev/next map — no-op at the boundary.
                if ((e.KeyCode == Keys.Left || e.KeyCode == Keys.Right)
                    && _page != 0 && !TypingSomewhere())
                {
                    // A null result means no neighbouring map. The key then falls through
                    // unhandled, so the caret can still move by word.
                    var song = MapSongSongKe(_cur, e.KeyCode == Keys.Right);
                    if (song != null) { SelectMap(song, true); e.Handled = e.SuppressKeyPress = true; return; }
                }
            }
            if (ng && !e.Shift && e.KeyCode == Keys.M && !TypingSomewhere())
                // M = next column
            { DoiCotHex(+1); e.Handled = e.SuppressKeyPress = true; return; }
            if (ng && !e.Shift && e.KeyCode == Keys.W && !TypingSomewhere())
            { DoiCotHex(-1); e.Handled = e.SuppressKeyPress = true; return; }   // W = previous
            if (ng && !e.Shift && e.KeyCode == Keys.P && !TypingSomewhere())
            { DaoXemTruoc(); e.Handled = e.SuppressKeyPress = true; return; }   // P = preview
            if (ng && !e.Shift && e.KeyCode == Keys.Z && !TypingSomewhere())
            { DefaultViewHex(); e.Handled = e.SuppressKeyPress = true; return; }   // Z = default view
            // A = go to, in the hexdump.
            if (HexCoFocus && ng && e.KeyCode == Keys.A)
            { MoDiToi(e.Shift); e.Handled = e.SuppressKeyPress = true; return; }
            // Ctrl+A: selects every value in either table.
            if ((HexCoFocus || BangCoFocus) && e.Control && !e.Alt && !e.Shift && e.KeyCode == Keys.A)
            { ChonTatCa(); e.Handled = e.SuppressKeyPress = true; return; }
            // O = overview.
            if ((HexCoFocus || BangCoFocus) && ng && !e.Shift && e.KeyCode == Keys.O && !TypingSomewhere())
            {
                MoTongQuan();
                e.Handled = e.SuppressKeyPress = true;
                return;
            }
            // U = differences only.
            if (HexCoFocus && ng && !e.Shift && e.KeyCode == Keys.U)
            { MoKhacBiet(); e.Handled = e.SuppressKeyPress = true; return; }
            // Ctrl+C = copy, Ctrl+Shift+C = copy with addresses, in the hexdump.
            if (HexCoFocus && e.Control && !e.Alt && e.KeyCode == Keys.C)
            {
                if (e.Shift) ChepDiaChi(); else ChepHex();
                e.Handled = e.SuppressKeyPress = true;
                return;
            }
            // The same in the table.
            if (BangCoFocus && e.Control && !e.Alt && e.KeyCode == Keys.C)
            {
                if (e.Shift) ChepDiaChiTheoCuaSo(); else ChepTheoCuaSo();
                e.Handled = e.SuppressKeyPress = true;
                return;
            }
            // Ctrl+X = cut; Ctrl+V or Shift+Insert = paste.
            if ((BangCoFocus || HexCoFocus) && e.Control && !e.Alt && !e.Shift && e.KeyCode == Keys.X)
            {
                BeltaNix.App.GiayPhepApp.ChayLenh("Cut", CatTheoCuaSo, Bao);
                e.Handled = e.SuppressKeyPress = true;
                return;
            }
            if ((BangCoFocus || HexCoFocus) && !e.Alt && ((e.KeyCode == Keys.V && e.Control && !e.Shift)
                                             || (e.KeyCode == Keys.Insert && e.Shift && !e.Control)))
            { BeltaNix.App.GiayPhepApp.ChayLenh("Paste", DoPasteText, Bao); e.Handled = e.SuppressKeyPress = true; return; }
            // The tree: Ctrl+V pastes the clipboard's properties onto the selected maps and reports what it did.
            if (_tree.Focused && e.Control && !e.Alt && !e.Shift && e.KeyCode == Keys.V)
            {
                var goiCay = GoiTrenClipboard();
                if (goiCay != null)
                {
                    BeltaNix.App.GiayPhepApp.ChayLenh("Paste", () => Bao(DanThuocTinhTrenCay(goiCay)), Bao);
                    e.Handled = e.SuppressKeyPress = true;
                    return;
                }
            }
            // Ctrl+Shift+F = the filter field, opening the panel first when it is collapsed.
            if (e.Control && e.Shift && !e.Alt && e.KeyCode == Keys.F)
            {
                if (_split.Panel1Collapsed) DaoMapSelection();
                _filter.Focus();
                _filter.SelectAll();
                e.Handled = e.SuppressKeyPress = true;
                return;
            }
            // Shift+Ctrl+Alt+D = the chosen map's differences.
            if (e.Control && e.Alt && e.Shift && e.KeyCode == Keys.D)
            { Bao(ChonThayDoi(true)); e.Handled = e.SuppressKeyPress = true; return; }
            // Shift+Ctrl+Alt+L = a region from the selection.
            if (e.Control && e.Alt && e.Shift && e.KeyCode == Keys.L)
            { Bao(TaoVungChonNgay()); e.Handled = e.SuppressKeyPress = true; return; }
            // Shift+Ctrl+G = go where the clipboard points.
            if (e.Control && e.Shift && !e.Alt && e.KeyCode == Keys.G)
            { Bao(DiToiTuClipboard()); e.Handled = e.SuppressKeyPress = true; return; }
            // Ctrl+Alt+T = transfer map.
            if (e.Control && e.Alt && e.KeyCode == Keys.T && _ketNoi != null)
            {
                // The transfer keys act only when this editor's project is one side of the open
                // link.
                if (_ketNoi.A == _duAn || _ketNoi.B == _duAn)
                {
                    // On a map page the current map is used; otherwise the map under the hexdump
                    // cursor is used.
                    var moCheThemMap = _page != 0 ? _cur : MapTaiConTro;
                    if (moCheThemMap != null) MoChuyenMap(moCheThemMap);
                    else Bao("Transfer map — the cursor is not inside any map.");
                    e.Handled = e.SuppressKeyPress = true;
                    return;
                }
            }
            // Ctrl+Alt+W = transfer changed values.
            if (e.Control && e.Alt && e.KeyCode == Keys.W && _ketNoi != null)
            {
                if (_ketNoi.A == _duAn || _ketNoi.B == _duAn)
                {
                    TransferValuesTuPhim();
                    e.Handled = e.SuppressKeyPress = true;
                    return;
                }
            }
            if (e.Control && e.Shift && e.KeyCode == Keys.D2)
            // Ctrl+Shift+2: the live compare when one is open, else open one.
            { if (_ketNoi != null && DangNoi(_duAn)) DoCompareLive(); else NoiCuaSo(true); e.Handled = e.SuppressKeyPress = true; return; }
            // Handled only when DaoDinhCuonNoi reports that it acted; otherwise Shift+2 reaches
            // the control as usual.
            if (e.Shift && ng && e.KeyCode == Keys.D2 && !TypingSomewhere() && DaoDinhCuonNoi())   // linked scrolling
            { e.Handled = e.SuppressKeyPress = true; return; }
            if (ng && !e.Shift && e.KeyCode == Keys.Pause && !TypingSomewhere() && DaoTamDungTuPhim())
            { e.Handled = e.SuppressKeyPress = true; return; }
            if (e.Control && !e.Shift && !e.Alt && e.KeyCode == Keys.Down && CompareOpen)
            // Ctrl+Down/Up = next/previous difference in the compare.
            { StepDiff(+1); e.Handled = e.SuppressKeyPress = true; return; }
            if (e.Control && !e.Shift && !e.Alt && e.KeyCode == Keys.Up && CompareOpen)
            { StepDiff(-1); e.Handled = e.SuppressKeyPress = true; return; }
            // Ctrl+Down/Up without a compare: down = forward, up = back.
            if (e.Control && !e.Shift && !e.Alt && (e.KeyCode == Keys.Down || e.KeyCode == Keys.Up))
            {
                if (NhayKhacBietTuB(e.KeyCode == Keys.Down ? +1 : -1))
                    e.Handled = e.SuppressKeyPress = true;   // otherwise falls through, not stealing the caret
            }
        };
        FormClosing += (_, e) =>
        {
            // Only a user close hides the form. Other close reasons, or a cleared _hideOnClose,
            // let it really close.
            if (_hideOnClose && e.CloseReason == CloseReason.UserClosing)
            { e.Cancel = true; Hide(); }   // X hides, doesn't close
        };
        VisibleChanged += (_, _) =>
        {
            if (Visible) return;
            // The companion windows are hidden, not closed, so they come back as they were.
            if (_group != null && !_group.IsDisposed) _group.Hide();
            if (_search != null && !_search.IsDisposed) _search.Hide();
            // The help goes with the editor only when the editor owns it.
            if (BeltaNix.App.MiroviaHelp.Window != null && BeltaNix.App.MiroviaHelp.Window.Owner == this)
                BeltaNix.App.MiroviaHelp.Window.Hide();
        };
        // Map pane: re-fitted after any layout, resize or DPI change.
        void CanhHepMap(object sender, EventArgs e)
        {
            HenKhungMapSelection();
        }
        Layout += (_, _) => CanhHepMap(null, EventArgs.Empty);
        _split.SizeChanged += CanhHepMap;
        _split.Layout += CanhHepMap;
#if !MONO_WINFORMS
        DpiChangedAfterParent += CanhHepMap;
#endif
        _split.SplitterMoving += (_, e) =>
        {
            // Only a user drag updates the stored width; moves made by the fit itself are skipped.
            // Example: if Ui.Dp(this, 96) gives 144, a drag to 420 stores 420 * 96 / 144 = 280.
            if (!_mapPaneUpdating) _mapPaneWidth96 = e.SplitX * 96d / Ui.Dp(this, 96);
        };
    }

    private void HenKhungMapSelection()
    {
        // The assignments in the update lay out again, so the pane is set once, after the current layout pass.
        if (_mapPanePending || !IsHandleCreated || IsDisposed) return;
        // Layout, SizeChanged, the split's Layout and the DPI change can all fire in one pass; the
        // flag folds them into one queued fit until that fit runs.
        _mapPanePending = true;
        BeginInvoke(() =>
        {
            _mapPanePending = false;
            // The form can be disposed between queueing and running, so this is checked again
            // here.
            if (!IsDisposed) CapNhatKhungMapSelection();
        });
    }

    private void CapNhatKhungMapSelection()
    {
        if (_split == null || _mapPaneUpdating || _split.Panel1Collapsed) return;   // collapsed: nothing to fit
        // The splitter's breadth in this DPI, used for both the room test and the width set.
        var sw = Math.Max(4, Ui.Dp(this, 5));
        // ClientSize, not Width: Width can still read the old size while the form is being laid out.
        var inner = _split.ClientSize.Width - sw;
        // With less than two pixels there is no room for both panels, so the sizes are left as
        // they are.
        if (inner < 2) return;
        // While set, this keeps the fit from re-entering through the layouts its own assignments
        // raise. It also keeps SplitterMoving from storing the fitted distance as the user's
        // width.
        _mapPaneUpdating = true;
        try
        {
            // The minimums go small before the distance is set: the splitter refuses a distance below its minimum on either side.
            var panelMapMin = Math.Min(Ui.Dp(this, 200), inner / 3);
            var panelBodyMin = Math.Min(Ui.Dp(this, 420), inner - panelMapMin);
            if (_split.Panel1MinSize > panelMapMin) _split.Panel1MinSize = panelMapMin;
            if (_split.Panel2MinSize > panelBodyMin) _split.Panel2MinSize = panelBodyMin;
            if (_split.SplitterWidth != sw) _split.SplitterWidth = sw;   // only when it changes — assigning the same value still lays out
            var maxDistance = inner - panelBodyMin;   // never past the minimum the panel body needs
            // Example: a stored 280 with Ui.Dp(this, 96) at 144 gives 420, which is inside
            // 200..480 and kept. A stored width too wide for a small window is clamped down, but
            // _mapPaneWidth96 keeps it, so widening the window brings it back.
            var panelMapDistance = Math.Clamp((int)Math.Round(_mapPaneWidth96 * Ui.Dp(this, 96) / 96), panelMapMin, maxDistance);   // the 96-DPI width in this DPI's pixels
            if (_split.SplitterDistance != panelMapDistance) _split.SplitterDistance = panelMapDistance;
            if (_split.Panel1MinSize != panelMapMin) _split.Panel1MinSize = panelMapMin;
            if (_split.Panel2MinSize != panelBodyMin) _split.Panel2MinSize = panelBodyMin;   // restore the panels' minimums
        }
        finally
        {
            // Cleared in finally so that a throwing assignment cannot leave every later fit
            // skipped.
            _mapPaneUpdating = false;
        }
    }

    /// <summary>The toolbar strip's font.</summary>
    private static Font StripFont()
    {
        return new Font("Segoe UI", 9f);
    }

    /// <summary>One cell size; leaves the float mode.</summary>
    private void SetElem(int v)
    {
        // The float flag is cleared first because a float also uses 4-byte cells. Without that,
        // choosing 32-bit from float would stay in float mode.
        _hex.SoThuc = false;
        _hex.Elem = v;
        SyncHexBar();
        UpdateStatus();
    }

    /// <summary>
    /// Cycles the cell size 8→16→32 bits; from a float it goes back to 8-bit.
    /// </summary>
    internal void XoayCoO()
    {
        if (_hex == null) return;
        // The cycle is 1 → 2 → 4 → 1 bytes; any size other than 1 or 2 goes back to 1.
        SetElem(_hex.SoThuc ? 1   // a float goes back to an 8-bit integer
              : _hex.Elem == 1 ? 2
              : _hex.Elem == 2 ? 4
              : 1);
    }

    internal void SetFloat()
    {
        if (_hex == null) return;
        // Entering float mode: 32-bit cells, and at least the configured number of decimals.
        if (!_hex.SoThuc)
        {
            // Float cells are always 4 bytes wide. The decimals are only raised to the configured
            // minimum, never lowered, so a higher precision set by the user is kept.
            _hex.Elem = 4;
            _hex.SoThuc = true;
            var le = BeltaNix.App.CauHinh.HienTai.HexLeSoThuc;
            // Calling this again while already in float leaves the size and decimals as they are
            // and only refreshes the toolbar.
            if (_hex.PrecisionHex < le) _hex.PrecisionHex = le;
        }
        SyncHexBar();
        UpdateStatus();
    }

    private void SetBe(bool v)
    {
        _hex.Be = v;
        SyncHexBar();
        UpdateStatus();
    }

    private void SetHex(bool v)
    {
        _hex.HexBase = v;
        SyncHexBar();
        UpdateStatus();
    }

    /// <summary>The count of bytes in a hexdump row.</summary>
    private void SetPerRow(int v)
    {
        _hex.PerRow = v;
        SyncHexBar();
        UpdateStatus();
    }

    /// <summary>
    /// Default view: the hexdump's settings back to the configured defaults.
    /// </summary>
    internal void DefaultViewHex()
    {
        if (_hex == null) return;
        // Only the hexdump has these settings, so on a map page nothing changes.
        if (_page != 0) { Bao("Default view — applies to the hexdump only."); return; }
        var c = BeltaNix.App.CauHinh.HienTai;
        _hex.SoThuc = false;
        // Only 1, 2 or 4 is taken from the settings; any other stored size falls back to 1 byte.
        _hex.Elem = c.HexCoO is 1 or 2 or 4 ? c.HexCoO : 1;
        _hex.Be = c.HexBe;
        _hex.Binary = false;
        _hex.HexBase = c.HexCoSo != 10;
        _hex.RightSide = (BenPhai)c.HexBenPhai;
        _hex.VungBar = (c.HexVungMin, c.HexVungMax);
        // The setting counts columns, and PerRow counts bytes. Example: 16 columns of 4-byte cells
        // give 64 bytes per row. A setting of 0 becomes 1 column and 100 becomes 64.
        SetPerRow(Math.Max(1, Math.Min(64, c.HexCot)) * _hex.Elem);
        // Hexdump mode 0 is part of the default view, so any other mode is switched back.
        if (_hexMode != 0) DatCheDoHex(0, true, false);
        // The origin is not touched here; the message states that it is kept.
        Bao($"Default view: {_hex.PerRow / _hex.Elem} columns, {_hex.Elem * 8} bit, {(_hex.HexBase ? "hex" : "decimal")}, value range {c.HexVungMin.ToString(System.Globalization.CultureInfo.InvariantCulture)} – {c.HexVungMax.ToString(System.Globalization.CultureInfo.InvariantCulture)}; origin kept.");
    }

    private void SetSigned(bool v)
    {
        _hex.Signed = v;
        SyncHexBar();
        UpdateStatus();
    }

    private void SetBin()
    {
        _hex.Binary = true;
        SyncHexBar();
        UpdateStatus();
    }

    private static void SetOn(ToolStripButton b, bool on)
    {
        if (b != null) b.Checked = on;
    }

    private void SyncHexBar()
    {
        // _b8 stands for the whole toolbar having been built; before that there is nothing to
        // sync.
        if (_hex == null || _b8 == null) return;
        SetOn(_b8, _hex.Elem == 1);
        SetOn(_b16, _hex.Elem == 2);
        // A float also has Elem 4, so the 32-bit button is checked only outside float mode.
        SetOn(_b32, _hex.Elem == 4 && !_hex.SoThuc);
        SetOn(_bFl, _hex.SoThuc);
        if (_bThuTu != null)
        {
            _bThuTu.VeLai(false);
            _bThuTu.ToolTipText = CauThuTu(_hex.Be);
            // With 1-byte cells the order button is disabled, not hidden.
            _bThuTu.Enabled = _hex.Elem != 1;   // a byte has no byte order
        }
        // Binary display overrides both bases, so neither hex nor decimal shows as checked while
        // it is on.
        SetOn(_bHexB, _hex.HexBase && !_hex.Binary);
        SetOn(_bDec, !_hex.HexBase && !_hex.Binary);
        SetOn(_bBin, _hex.Binary);
        // At a width other than 8, 16 or 32 bytes, none of the three row buttons is checked.
        SetOn(_c8, _hex.PerRow == 8);
        SetOn(_c16, _hex.PerRow == 16);
        SetOn(_c32, _hex.PerRow == 32);
        SetOn(_bSign, _hex.Signed);
        SetOn(_bHeat, _hex.ColorByValue);
        DongBoNutChenh();
        if (_nutKhac != null)
        {
            foreach (var nut in _nutKhac)
                nut.Enabled = _hex.HasOriginal;
        }
        if (_bMoc != null)
            _bMoc.Enabled = _pr?.Original != null || (_pr?.Versions.Count ?? 0) > 1;
        DongBoNutXem();
        DongBoNutDieuHuong();
        // This runs last so the linked view picks up the settings just applied.
        SyncPeerView(false);
    }
}
