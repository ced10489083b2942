/*
 * Shows the project store as a filterable, sortable list in a dialog that closes with the chosen
 * file paths and, optionally, a version index. NapLai is the hub: it filters _tatCa by tab, search
 * and similarity into _hien, sorts, refills the ListView and restores the remembered selection.
 * Selection changes flow through CapNhatChon into the version tree and its description. A
 * FileSystemWatcher and a restartable timer re-read the store through the DocLaiKho feed. Several
 * delegate fields, when set, replace dialogs, the clipboard or the folder launcher. LuuCauHinh
 * writes sort, widths, search history and the remembered project back to CauHinh.
 */
using System.Linq;
using System.Runtime.InteropServices;
using BeltaNix.App;
using MucKho = BeltaNix.App.KhoProject.MucKho;

namespace SolbeVel.Map;

/// <summary>
/// The open-project dialog: the files of the project store with tabs above the list, a search line,
/// sortable columns, the similar-projects compare, and the version tree of the chosen project with
/// its description.
/// </summary>
internal sealed partial class HopMoDuAn : SolbeVel.MiroviaForm
{
    // The tabs above the list.
    internal const int THE_TAT_CA = 0;
    /// <summary>
    /// Tab indexes 3 and 4 are refused by TheDung, and from index 5 on each tab stands for one
    /// letter, so index 5 is A and index 30 is Z.
    /// </summary>
    internal const int THE_HOM_NAY = 1;
    internal const int THE_HOM_QUA = 2;
    internal const int THE_DA_MUA = 3;
    internal const int THE_GIOI_HAN = 4;
    internal const int THE_CHU_A = 5;
    // The text that tells why the folder's list is empty.
    internal const string CAU_KHO_TRONG = "No data is shown, because the folder is empty: ";
    /// <summary>
    /// Sent to the search box as its cue banner by DatGoiY.
    /// </summary>
    internal const string GOI_Y_TIM = "e.g. BMW -Siemens";
    // The pair of texts that tells whether the tab or the search emptied the view.
    internal const string CAU_THE_HET = "No data is shown, because of the tab (at the top).";
    internal const string CAU_TIM_HET = "No data is shown, because you're searching for a string.";
    /// <summary>
    /// Shown by DatChuTrong only when search filters the list, the store has rows and none of them
    /// is left.
    /// </summary>
    internal const string CAU_KHONG_THAY = "Nothing found. Please click here to search all clients (no resellers). (Ctrl+Alt+A)";
    /// <summary>
    /// Prefixed to the sorted column's header label in NapLai; the descending marker replaces it
    /// when SapGiam is true.
    /// </summary>
    internal const string DAU_SAP = "△ ";
    internal const string DAU_SAP_GIAM = "▽ ";

    // The thirty-one tabs above the list: all, today, yesterday, purchased, limited and A–Z.
    internal const int SO_THE = 31;
    // The column ids of the two percent columns of the similar-projects compare.
    internal const string KHOA_PT_PROJECT = "PctProject";
    /// <summary>
    /// GiaTriO, SoSanh and MauTieuDe pick out the two percent columns by these ids.
    /// </summary>
    internal const string KHOA_PT_DU_LIEU = "PctDataArea";

    /// <summary>
    /// Opens MenuMu just below itself (see MoMenuMu).
    /// </summary>
    internal readonly System.Windows.Forms.Button NutMu;
    internal readonly System.Windows.Forms.ContextMenuStrip MenuMu;
    internal readonly System.Windows.Forms.ContextMenuStrip MenuDuAn;
    internal readonly System.Windows.Forms.ToolStripMenuItem MucTimTrongDuAn;
    internal readonly System.Windows.Forms.ToolStripMenuItem MucCapNhatDuAn;
    internal readonly System.Windows.Forms.ToolStripMenuItem MucTimO;
    internal readonly System.Windows.Forms.ToolStripMenuItem MucChepO;
    internal readonly System.Windows.Forms.ToolStripMenuItem MucXuatDs;
    internal readonly System.Windows.Forms.ToolStripMenuItem MucNhapThuMuc;
    /// <summary>
    /// The row and sub-item index last hit by a right click, or (-1, -1) when the click missed or
    /// the menu key was used; ChuOChuot then falls back to the selection.
    /// </summary>
    internal (int, int) OChuot;
    /// <summary>
    /// When null, the import-folder menu item is disabled and its click does nothing.
    /// </summary>
    internal System.Action? NhapThuMucTuHop;
    /// <summary>
    /// When set, receives the text in place of the system clipboard.
    /// </summary>
    internal System.Action<string>? ChepThay;
    /// <summary>
    /// When false, the row context menu is cancelled as it opens.
    /// </summary>
    internal bool CoMenuChuot;
    /// <summary>
    /// Runs the update on the selected rows; while null the update item stays disabled.
    /// </summary>
    internal System.Action<System.Collections.Generic.IReadOnlyList<MucKho>>? CapNhatDaChon;
    /// <summary>
    /// When set, shows the search-in-projects dialog in place of ShowDialog and returns its result.
    /// </summary>
    internal System.Func<HopTimTrongDuAn, System.Windows.Forms.DialogResult>? HopTimTrongDuAnThay;

    /// <summary>
    /// Static, so the search options carry over from one open dialog to the next during the
    /// process.
    /// </summary>
    private static TuyChonTimTrongDuAn? _nhoTim;

    /// <summary>
    /// When set, receives the trash folder path in place of starting a process for it.
    /// </summary>
    internal System.Action<string>? MoThuMucThay;
    internal readonly System.Windows.Forms.TabControl TheLoc;
    internal readonly System.Windows.Forms.CheckBox NutVersions;
    internal readonly System.Windows.Forms.Button NutThoiGian;
    internal readonly System.Windows.Forms.Button NutThongKe;
    internal readonly System.Windows.Forms.Button NutCaiDat;
    internal readonly System.Windows.Forms.ListView DsDuAn;
    internal readonly System.Windows.Forms.Label ChuTrong;
    internal readonly System.Windows.Forms.Label ChuKhongThay;
    internal readonly System.Windows.Forms.Label ChuTrangThai;
    internal readonly System.Windows.Forms.Label NhanTim;
    internal readonly System.Windows.Forms.Button NutTatCa;
    internal readonly System.Windows.Forms.TableLayoutPanel ThanhVersion;
    internal readonly System.Windows.Forms.CheckBox ONhuBang;
    internal readonly System.Windows.Forms.TreeView CayVersion;
    internal readonly System.Windows.Forms.TextBox MoTaVersion;
    internal readonly System.Windows.Forms.Button NutP;
    internal readonly System.Windows.Forms.Button NutTamGiac;
    internal readonly System.Windows.Forms.ComboBox OTim;
    internal readonly System.Windows.Forms.Button NutOK;
    internal readonly System.Windows.Forms.Button NutHuy;
    internal readonly System.Windows.Forms.CheckBox OChiCotHien;
    internal readonly System.Windows.Forms.CheckBox OTuCapNhat;
    internal readonly System.Windows.Forms.ComboBox ChonMin;
    private readonly System.Windows.Forms.Label _nhanMin;
    /// <summary>
    /// Clock used by the Today and Yesterday tabs; only its date part is read.
    /// </summary>
    internal System.Func<System.DateTime> BayGio;
    /// <summary>
    /// Paths returned to the caller once the dialog closes with OK; MoDong fills it in list order.
    /// </summary>
    private System.Collections.Generic.List<string> _cacTepChon;
    /// <summary>
    /// Every row of the store; _hien is the filtered and sorted subset that backs the ListView rows
    /// index for index.
    /// </summary>
    private System.Collections.Generic.List<MucKho> _tatCa;
    /// <summary>
    /// When false, LuuCauHinh keeps the stored remembered project in place of DuAnNho.
    /// </summary>
    private readonly bool _nhoDuAn;
    /// <summary>
    /// When set, shows the settings dialog in place of ShowDialog.
    /// </summary>
    internal System.Func<HopTuyChonMo, System.Windows.Forms.DialogResult>? HopTuyChonThay;
    private System.Func<System.Collections.Generic.IReadOnlyList<MucKho>>? _docLaiKho;
    /// <summary>
    /// Created on first need by DatTheoDoi and reused; it only ever watches _thuMuc, not its
    /// subfolders.
    /// </summary>
    private System.IO.FileSystemWatcher? _theoDoi;
    /// <summary>
    /// Debounce timer: each store event restarts it, and KhiHetHenDoc re-reads the list once it
    /// fires.
    /// </summary>
    private readonly System.Windows.Forms.Timer _henDoc;
    /// <summary>
    /// Tells whether a path is open right now; those rows get the DO_DANG_MO colour.
    /// </summary>
    private readonly System.Func<string, bool> _dangMo;
    private readonly string _thuMuc;
    /// <summary>
    /// Rebuilt by NapLai; MucChon, ODam and the draw handlers index it by ListView row position.
    /// </summary>
    private System.Collections.Generic.List<MucKho> _hien;
    private readonly System.Windows.Forms.ToolTip _tip;
    private readonly System.Drawing.Font _dam;
    private readonly System.Drawing.Font _kyHieu;
    /// <summary>
    /// Set while NapLai or ChonThe change the list or the tab in code, so CapNhatChon, TimDong and
    /// KhiDoiThe ignore the events this raises.
    /// </summary>
    private bool _dangNap;
    /// <summary>
    /// Set while NapVersion rebuilds the tree, so KhiChonVersion leaves the description alone.
    /// </summary>
    private bool _dangDungCay;
    /// <summary>
    /// The column id and header label of each ListView column, in column order.
    /// </summary>
    private readonly (string Khoa, string Nhan)[] _cot;
    /// <summary>
    /// Non-null puts the dialog in similar-projects mode; called with a row and RONG_TOI_THIEU, it
    /// returns that row's similarity.
    /// </summary>
    private readonly System.Func<MucKho, int, SolbeVel.SoSanh.KetQuaGiong?>? _doGiong;
    /// <summary>
    /// Tells whether one cell of a row counts as a match; in similar-projects mode such rows stay
    /// visible and the cell is drawn bold.
    /// </summary>
    private readonly System.Func<MucKho, string, bool> _trungO;
    /// <summary>
    /// Similarity per path, stored with the change ticks and file size it was computed for; Giong
    /// recomputes when either differs.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<string, (long May, long Co, SolbeVel.SoSanh.KetQuaGiong? Kq)> _giong;
    /// <summary>
    /// Cells to draw bold, as (row position in _hien, column index); NapLai rebuilds it after every
    /// re-sort because positions move.
    /// </summary>
    private readonly System.Collections.Generic.HashSet<(int, int)> _oDam;

    /// <summary>
    /// Text of a percent cell whose row falls below the minimum.
    /// </summary>
    internal const string CHU_NA = "n/a";
    /// <summary>
    /// Passed to the similarity function and used as the floor of the minimum in ToiMin.
    /// </summary>
    internal const int RONG_TOI_THIEU = 10;
    // Cells stay on one line and end in an ellipsis.
    private const System.Windows.Forms.TextFormatFlags CHU_O = System.Windows.Forms.TextFormatFlags.EndEllipsis
        | System.Windows.Forms.TextFormatFlags.NoPrefix | System.Windows.Forms.TextFormatFlags.SingleLine
        | System.Windows.Forms.TextFormatFlags.VerticalCenter;
    /// <summary>
    /// Win32 message ids: the combo box cue banner, the tab control minimum tab width, background
    /// erase, the list view header handle and the header item rectangle.
    /// </summary>
    private const int CB_SETCUEBANNER = 5891;
    private const int TCM_SETMINTABWIDTH = 0x1331;
    private const int WM_ERASEBKGND = 20;
    private const int LVM_GETHEADER = 0x101F;
    private const int HDM_GETITEMRECT = 0x1207;

    /// <summary>
    /// Overload for messages whose lParam is text; CharSet.Unicode passes it as a UTF-16 pointer,
    /// as CB_SETCUEBANNER needs.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "SendMessage", CharSet = CharSet.Unicode)]
    private static extern nint SendMessage(nint hWnd, int msg, nint wParam, string lParam);

    /// <summary>
    /// Overload for messages whose parameters are plain integers or handles, such as LVM_GETHEADER
    /// and TCM_SETMINTABWIDTH.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "SendMessage")]
    private static extern nint SendMessage(nint hWnd, int msg, nint wParam, nint lParam);

    /// <summary>
    /// Overload that lets HDM_GETITEMRECT write the header item's bounds into a RECT.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "SendMessage")]
    private static extern nint SendMessage(nint hWnd, int msg, nint wParam, ref RECT lParam);

    /// <summary>
    /// Converts the header item rectangle from header coordinates to list coordinates in DaiCot;
    /// with cPoints 2 the RECT is treated as two points.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "MapWindowPoints")]
    private static extern int MapWindowPoints(nint hWndFrom, nint hWndTo, ref RECT lpPoints, int cPoints);

    /// <summary>The count of rows shown against all rows of the store.</summary>
    /// <param name="hien">rows showing.</param>
    /// <param name="tong">rows of the store.</param>
    /// <returns>caption text.</returns>
    internal static string CauDangHien(int hien, int tong)
        => "Showing " + hien + " of " + tong + " projects";

    /// <summary>
    /// Each of these colours follows the theme when it is enabled, and otherwise uses a fixed
    /// colour.
    /// </summary>
    internal static System.Drawing.Color NEN_COT_SAP
        => SolbeVel.MiroviaTheme.Enabled ? SolbeVel.MiroviaTheme.Surface : System.Drawing.Color.FromArgb(247, 247, 247);

    internal static System.Drawing.Color NEN_CHON
        => SolbeVel.MiroviaTheme.Enabled ? SolbeVel.MiroviaTheme.Selection : System.Drawing.Color.FromArgb(189, 219, 242);

    internal static System.Drawing.Color NEN_DS
        => SolbeVel.MiroviaTheme.Enabled ? SolbeVel.MiroviaTheme.Canvas : System.Drawing.Color.FromArgb(253, 253, 253);

    internal static System.Drawing.Color VACH_TIEU_DE
        => SolbeVel.MiroviaTheme.Enabled ? SolbeVel.MiroviaTheme.Line : System.Drawing.Color.FromArgb(205, 205, 205);

    /// <summary>
    /// Null until a row or version is opened; the first path of CacTepChon.
    /// </summary>
    internal string? TepChon { get; private set; }
    /// <summary>
    /// Version index to open, or -1 for the project as a whole.
    /// </summary>
    internal int VersionChon { get; private set; }
    internal int TheHien { get; private set; }
    internal int CotSap { get; private set; }
    internal bool SapGiam { get; private set; }
    /// <summary>
    /// Read-only view of the paths picked when the dialog closed with OK.
    /// </summary>
    internal System.Collections.Generic.IReadOnlyList<string> CacTepChon => _cacTepChon;
    internal System.Collections.Generic.IReadOnlyList<MucKho> DongHien => _hien;
    internal bool LocThayTim { get; private set; }
    /// <summary>
    /// Path of the last selected row; kept through reloads so NapLai can select the same project
    /// again, and it holds its value while nothing is selected.
    /// </summary>
    internal string? DuAnNho { get; private set; }

    /// <summary>
    /// Picks the Vietnamese text when the UI language is Vietnamese, else the English one.
    /// </summary>
    private static string T(string en, string vi) => BeltaNix.App.UiLanguage.Vietnamese ? vi : en;

    /// <summary>
    /// The similarity function is only supplied for the compare, so its presence decides every
    /// mode-specific branch.
    /// </summary>
    internal bool CheDoTuongTu => _doGiong != null;

    /// The list is a ListView, not a ComboBox, so its own filter applies the tab and search rules.
    internal void NapLai()
    {
        // Saved before the rebuild because the refill raises selection events that would otherwise
        // change DuAnNho.
        string? giu = DuAnNho;
        // An out-of-range CotSap, such as -1, leaves the list unsorted by column.
        string? khoa = CotSap >= 0 && CotSap < _cot.Length ? _cot[CotSap].Khoa : null;
        string q = OTim.Text;
        // The search text only removes rows when search works as a filter; otherwise it only moves
        // the selection after the refill.
        bool loc = LocThayTim && !string.IsNullOrWhiteSpace(q);
        // A row is kept when it passes the tab, the search (when filtering) and, in compare mode,
        // QuaGiong.
        _hien = _tatCa.Where(m => QuaThe(m, TheHien)
            && (!loc || KhopTim(q, TruongTim(m))) && QuaGiong(m)).ToList();
        if (CheDoTuongTu)
        {
            // Ties of the column compare keep the order by creation and name.
            var not = _hien.OrderBy(m => m.TaoLuc).ThenBy(m => m.Ten, System.StringComparer.OrdinalIgnoreCase).ToList();
            // OrderBy is stable, so in the column sort below rows with equal values keep this
            // creation-then-name order.
            if (khoa == null) _hien = not;
            else
            {
                // Compares through GiongHien, so percents below the minimum count as -1 and sort
                // as one block, and without a name tie-break, so ties keep the order set above.
                var soSanh = new SoSanh(khoa, GiongHien, false);
                _hien = (SapGiam ? not.OrderByDescending(m => m, soSanh)
                    : not.OrderBy(m => m, soSanh)).ToList();
            }
        }
        else if (khoa != null)
        {
            // List.Sort is not stable, so the comparer breaks ties by name; Reverse then flips the
            // tie order too for descending sorts.
            _hien.Sort(new SoSanh(khoa, Giong, true));
            if (SapGiam) _hien.Reverse();
        }
        // Bold cells are keyed by position, so the set is rebuilt after the sort settles the
        // order.
        _oDam.Clear();
        if (CheDoTuongTu)
            for (int d = 0; d < _hien.Count; d++)
                for (int c = 0; c < _cot.Length; c++)
                    if (_trungO(_hien[d], _cot[c].Khoa)) _oDam.Add((d, c));
        // Suppresses CapNhatChon while Items.Clear and the adds fire selection changes.
        _dangNap = true;
        DsDuAn.BeginUpdate();
        try
        {
            DsDuAn.Items.Clear();
            foreach (var m in _hien)
            {
                // One sub-item per _cot entry; the Tag holds the path.
                var item = new System.Windows.Forms.ListViewItem(
                    _cot.Select(c => GiaTriO(m, c.Khoa)).ToArray()) { Tag = m.DuongDan };
                if (_dangMo(m.DuongDan)) item.ForeColor = DO_DANG_MO;
                DsDuAn.Items.Add(item);
            }
            // Every header is rewritten so the marker leaves the previously sorted column; CotSap
            // -1 gives plain labels.
            for (int i = 0; i < DsDuAn.Columns.Count; i++)
                DsDuAn.Columns[i].Text = (i == CotSap ? (SapGiam ? DAU_SAP_GIAM : DAU_SAP) : "") + _cot[i].Nhan;
            ((DanhSachKho)DsDuAn).CotNen = CotSap;
        }
        finally { DsDuAn.EndUpdate(); _dangNap = false; }
        // Repaints so the tint of the sorted column below the rows, drawn in DanhSachKho, follows
        // the new CotSap.
        DsDuAn.Invalidate();
        DatChuTrong();
        DatNutTatCa();
        // In jump mode the search text picks the row; otherwise the remembered project is selected
        // again by path, case-insensitively, and -1 clears the selection when it is gone.
        if (!LocThayTim && !string.IsNullOrWhiteSpace(q)) TimDong();
        else ChonDong(giu == null ? -1 : _hien.FindIndex(m =>
            string.Equals(m.DuongDan, giu, System.StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>The similarity of a row, cached until its file changes.</summary>
    /// <param name="m">list row.</param>
    /// <returns>the similarity result, or null outside the compare.</returns>
    internal SolbeVel.SoSanh.KetQuaGiong? Giong(MucKho m)
    {
        // Outside compare mode there is no similarity, and null rows get none either.
        if (!CheDoTuongTu || m == null) return null;
        // A hit is only reused while the file's change ticks and size are those it was computed
        // for.
        if (_giong.TryGetValue(m.DuongDan, out var dem)
            && dem.May == m.SuaTicks && dem.Co == m.CoFile) return dem.Kq;
        // A null result is cached too, so a row without a similarity is not recomputed until its
        // file changes.
        var kq = _doGiong!(m, RONG_TOI_THIEU);
        _giong[m.DuongDan] = (m.SuaTicks, m.CoFile, kq);
        return kq;
    }

    /// <summary>Whether the row reaches the Minimum percent of the compare.</summary>
    /// <param name="m">list row.</param>
    /// <returns>true when the row is similar enough.</returns>
    internal bool ToiMin(MucKho m)
    {
        // Example: with MinTuongTu 30 a row needs 30 data percent or more; with MinTuongTu 0 the
        // floor of 10 applies. A row with GiongHet set passes whatever its percent.
        var z = Giong(m);
        return z != null && (z.Value.GiongHet || z.Value.PhanTramDuLieu >= System.Math.Max(RONG_TOI_THIEU, KhoProject.MinTuongTu));
    }

    /// This row's percents — the minimum can hide all of them.
    private SolbeVel.SoSanh.KetQuaGiong? GiongHien(MucKho m)
        => ToiMin(m) ? Giong(m) : null;

    /// <summary>
    /// True when any column of the row matches per _trungO.
    /// </summary>
    private bool TrungThuocTinh(MucKho m) => _cot.Any(c => _trungO(m, c.Khoa));

    /// <summary>
    /// In compare mode a row stays when it has a matching cell or reaches the minimum; outside it
    /// every row passes.
    /// </summary>
    private bool QuaGiong(MucKho m)
        => !CheDoTuongTu || TrungThuocTinh(m) || ToiMin(m);

    /// <summary>
    /// Every other column takes its text from KhoProject.GiaTriCot.
    /// </summary>
    private string GiaTriO(MucKho m, string khoa) => khoa switch // The percents go to their own columns.
    {
        KHOA_PT_PROJECT => ChuPhanTram(m, false),
        KHOA_PT_DU_LIEU => ChuPhanTram(m, true),
        _ => KhoProject.GiaTriCot(m, khoa)
    };

    /// <summary>
    /// Below the minimum both percent cells show "n/a"; above it ToiMin has checked that Giong
    /// returns a value, so the ! is backed.
    /// </summary>
    private string ChuPhanTram(MucKho m, bool duLieu)
    {
        if (!ToiMin(m)) return CHU_NA;
        var g = Giong(m)!.Value;
        return duLieu ? g.ChuDuLieu : g.ChuProject;
    }

    /// <summary>
    /// Looked up by the cell painter with the ListView's row and column indexes, which match _hien
    /// positions.
    /// </summary>
    internal bool ODam(int dong, int cot) => _oDam.Contains((dong, cot));

    /// <summary>
    /// Example: 0, 1, 2 and 5 to 30 pass; 3, 4, negative values and 31 or more fail.
    /// </summary>
    internal static bool TheDung(int the) => the >= 0 && the < SO_THE && the != THE_DA_MUA && the != THE_GIOI_HAN;

    /// <summary>
    /// Returns false and changes nothing for a tab TheDung refuses.
    /// </summary>
    internal bool ChonThe(int the)
    {
        // TheLoc may already show a refused tab the user clicked; TheHien and the list then stay
        // as they were.
        if (!TheDung(the)) return false;
        // Set before the tab index so the filter in NapLai already uses the new tab.
        TheHien = the;
        if (TheLoc.SelectedIndex != the)
        {
            // Moving the tab in code raises the tab change event; the flag stops KhiDoiThe from
            // calling back into ChonThe.
            _dangNap = true;
            try { TheLoc.SelectedIndex = the; } finally { _dangNap = false; }
        }
        NapLai();
        return true;
    }

    /// <summary>Tab filter; empty dates stay outside the two date selections.</summary>
    private bool QuaThe(MucKho m, int the)
    {
        // Everything else is filtered per tab.
        if (the == THE_TAT_CA) return true;
        if (the >= THE_CHU_A)
        {   // The letter tabs filter by the vehicle producer's first letter.
            // Leading spaces are ignored before the first letter is taken.
            string chu = KhoProject.GiaTriCot(m, "VehicleProducer").TrimStart();
            // A row with no producer stays on every letter tab. Example: tab 7 gives 'A' + 2, so a
            // producer starting with c or C passes.
            return chu.Length == 0 || char.ToUpperInvariant(chu[0]) == 'A' + the - THE_CHU_A;
        }
        // Today/Yesterday compare the change date; Purchased/Limited never match.
        if (m.SuaTicks <= 0) return false;
        // The change ticks are read as UTC and turned into a local date before comparing with the
        // local date of BayGio.
        var ngay = new System.DateTime(m.SuaTicks, System.DateTimeKind.Utc).ToLocalTime().Date;
        // Tab 1 keeps rows changed on this date and tab 2 those of the day before; the refused
        // tabs never reach here with a match.
        var homay = BayGio().Date;
        return the == THE_HOM_NAY ? ngay == homay
            : the == THE_HOM_QUA && ngay == homay.AddDays(-1);
    }

    /// <summary>
    /// Called from the column-header click.
    /// </summary>
    internal void SapTheoCot(int cot)
    {
        // Clicks outside the column range are ignored.
        if (cot < 0 || cot >= _cot.Length) return;
        // Clicking the sorted column again flips the direction.
        if (cot == CotSap) SapGiam = !SapGiam;
        else
        {
            CotSap = cot;
            // A new column starts ascending, except the two percent columns, which start
            // descending.
            SapGiam = _cot[cot].Khoa is KHOA_PT_PROJECT or KHOA_PT_DU_LIEU;
        }
        NapLai();
    }

    /// <summary>
    /// Sets the empty-store label, the no-match label and the status line from the sizes of _tatCa
    /// and _hien.
    /// </summary>
    private void DatChuTrong()
    {
        ChuTrong.Text = CAU_KHO_TRONG + _thuMuc; // The message names the folder.
        // Only an empty store shows this label.
        ChuTrong.Visible = _tatCa.Count == 0;
        DatChoChuTrong();
        bool loc = LocThayTim && !string.IsNullOrWhiteSpace(OTim.Text);
        // The no-match label needs search to filter, a non-blank query, an empty view and a store
        // with rows.
        ChuKhongThay.Visible = loc && _hien.Count == 0 && _tatCa.Count > 0;
        if (ChuKhongThay.Visible) ChuKhongThay.BringToFront();
        // Example: 3 of 10 shown gives "Showing 3 of 10 projects"; 0 of 10 gives the search text
        // when search filtered, else the tab text; all shown or an empty store hides the line.
        string? cau = _tatCa.Count == 0 || _hien.Count == _tatCa.Count ? null
            : _hien.Count > 0 ? CauDangHien(_hien.Count, _tatCa.Count)
            : loc ? CAU_TIM_HET : CAU_THE_HET;
        ChuTrangThai.Text = cau ?? "";
        ChuTrangThai.Visible = cau != null;
    }

    /// <summary>
    /// Swaps the search label for the clear-search button as soon as the box holds any text.
    /// </summary>
    private void DatNutTatCa()
    {
        // Not a whitespace check, so a lone space already shows the button.
        bool coChu = !string.IsNullOrEmpty(OTim.Text);
        NutTatCa.Visible = coChu;
        NhanTim.Visible = !coChu;
    }

    /// <summary>Filter on tab and text while searching, or only jump to the first match.</summary>
    /// <param name="loc">text is a filter rather than a selection jump.</param>
    internal void DatLocThayTim(bool loc)
    {
        // Reload so the current text is reapplied, now as filter or as jump.
        LocThayTim = loc;
        NapLai();
    }

    /// <summary>
    /// Builds the row context menu; items without a handler are added disabled with their reason as
    /// tooltip.
    /// </summary>
    void DungMenuDuAn()
    {
        // Disabled item whose tooltip gives the reason.
        System.Windows.Forms.ToolStripMenuItem Xam(string chu, string lyDo) =>
            new(chu) { Enabled = false, ToolTipText = lyDo };
        // The store has one Default client folder.
        string bim = T("MIROVIA Tune has one client (Default).", "MIROVIA Tune chỉ có một client (Default)."),
               xem = T("Not available in MIROVIA Tune yet.", "MIROVIA Tune chưa có.");
        // The order of the array is the order of the menu.
        MenuDuAn.Items.AddRange(new System.Windows.Forms.ToolStripItem[]
        {
            Xam("Properties...", T("Open the project, then use Project ▸ Properties: Project….", "Mở project rồi dùng Project ▸ Properties: Project….")),
            MucTimO, MucChepO, new System.Windows.Forms.ToolStripSeparator(),
            Xam("Move to a different client", bim),
            Xam("Copy to a different client", bim),
            new System.Windows.Forms.ToolStripSeparator(),
            Xam("Duplicate", xem), Xam("Delete", xem),
            new System.Windows.Forms.ToolStripSeparator(),
            MucTimTrongDuAn,
            Xam("Search and replace in project properties...", xem),
            new System.Windows.Forms.ToolStripSeparator(),
            MucCapNhatDuAn, MucXuatDs,
            Xam("Export list into Excel...", xem),
            Xam("Update project properties from Excel...", xem),
            new System.Windows.Forms.ToolStripSeparator(), MucNhapThuMuc,
            Xam("Export projects...", xem),
            Xam("Send as e-mail...", xem),
            new System.Windows.Forms.ToolStripSeparator(),
            Xam("Delete+create index database", xem),
            Xam("Advanced", xem),
        });
        ((System.Windows.Forms.ToolStripItem)MucTimO).ToolTipText = T("Puts the text of this cell into the search line.", "Đưa chữ của ô này vào dòng tìm.");
        ((System.Windows.Forms.ToolStripItem)MucChepO).ToolTipText = T("Copies the text of this cell.", "Chép chữ của ô này.");
        ((System.Windows.Forms.ToolStripItem)MucTimTrongDuAn).ToolTipText = T("Searches the selected projects for a byte sequence, a map or a value — the projects are read, so select only those where the search makes sense.", "Tìm trong các project đã chọn một dãy byte, một map hay một giá trị — phải đọc từng project nên chỉ chọn những project cần tìm.");
        ((System.Windows.Forms.ToolStripItem)MucCapNhatDuAn).ToolTipText = T("Update all projects… for the selected projects only.", "Update all projects… chỉ cho các project đã chọn.");
        ((System.Windows.Forms.ToolStripItem)MucXuatDs).ToolTipText = T("Copies the list as shown (shown columns, separated by tabs) — paste it into a spreadsheet.", "Chép danh sách đang hiện (các cột đang hiện, ngăn bằng tab) — dán vào bảng tính.");
        ((System.Windows.Forms.ToolStripItem)MucNhapThuMuc).ToolTipText = T("Imports every file of a folder into the project store (Project ▸ Export & Import ▸ Import directory…).", "Nhập mọi file của một thư mục vào kho project (Project ▸ Export & Import ▸ Import directory…).");
        ((System.Windows.Forms.ToolStripItem)MucTimO).Click += (a, e) =>
        {
            // An empty cell leaves the search text as it is.
            var chu = ChuOChuot();
            if (chu.Length > 0) OTim.Text = chu;
        };
        ((System.Windows.Forms.ToolStripItem)MucChepO).Click += (a, e) => Chep(ChuOChuot());
        ((System.Windows.Forms.ToolStripItem)MucTimTrongDuAn).Click += (a, e) => MoTimTrongDuAn();
        ((System.Windows.Forms.ToolStripItem)MucCapNhatDuAn).Click += (a, e) => CapNhatDuAnChon();
        ((System.Windows.Forms.ToolStripItem)MucXuatDs).Click += (a, e) => Chep(ChuDanhSach());
        // After the import the list is read again when a feed is set and the dialog still exists.
        MucNhapThuMuc.Click += (_, e) =>
        {
            // No import callback, nothing to do.
            if (NhapThuMucTuHop == null) return;
            NhapThuMucTuHop();
            if (_docLaiKho != null && !IsDisposed) DocLaiDanhSach();
        };
        ((System.Windows.Forms.Control)DsDuAn).MouseDown += (_, e) =>
        {
            // Only right clicks pick the cell for the menu.
            if (e.Button != System.Windows.Forms.MouseButtons.Right) return;
            var hit = DsDuAn.HitTest(e.Location);
            // The sub-item index is the column index; a click outside any cell gives (-1, -1).
            OChuot = hit.Item == null || hit.SubItem == null
                ? (-1, -1) : (hit.Item.Index, hit.Item.SubItems.IndexOf(hit.SubItem));
        };
        // The menu key and Shift+F10 open the menu with no mouse position, so the cell falls back
        // to the selection.
        DsDuAn.KeyDown += (_, e) => { if (e.KeyCode == System.Windows.Forms.Keys.Apps || (e.KeyCode == System.Windows.Forms.Keys.F10 && e.Shift)) OChuot = (-1, -1); };
        // Each opening refreshes the item texts and states.
        MenuDuAn.Opening += (_, e) =>
        {
            // Cancelled while CoMenuChuot is false.
            if (!CoMenuChuot) { e.Cancel = true; return; }
            DatMenuDuAn();
        };
    }

    /// <summary>
    /// Item states for the current cell, selection and list.
    /// </summary>
    internal void DatMenuDuAn()
    {
        // The project-bound items need at least one selected row.
        bool coChon = DsDuAn.SelectedIndices.Count > 0;
        // The cell text is placed into the item text; & is doubled so it shows rather than marking
        // an access key.
        string chu = ChuOChuot();
        ((System.Windows.Forms.ToolStripItem)MucTimO).Text = "Search for " + chu.Replace("&", "&&");
        ((System.Windows.Forms.ToolStripItem)MucTimO).Enabled = chu.Length > 0;
        ((System.Windows.Forms.ToolStripItem)MucChepO).Enabled = chu.Length > 0;
        ((System.Windows.Forms.ToolStripItem)MucTimTrongDuAn).Enabled = coChon;
        ((System.Windows.Forms.ToolStripItem)MucCapNhatDuAn).Enabled = coChon && CapNhatDaChon != null;
        ((System.Windows.Forms.ToolStripItem)MucXuatDs).Enabled = DsDuAn.Items.Count > 0;
        ((System.Windows.Forms.ToolStripItem)MucNhapThuMuc).Enabled = NhapThuMucTuHop != null;
    }

    /// <summary>The text of the right-clicked cell, or of the first selected row's first cell.</summary>
    internal string ChuOChuot()
    {
        // Start from the right-clicked cell.
        int dong = OChuot.Item1;
        int cot = OChuot.Item2;
        // Without one, fall back to column 0 of the first selected row.
        if (dong < 0 && DsDuAn.SelectedIndices.Count > 0)
        {
            dong = DsDuAn.SelectedIndices[0];
            cot = 0;
        }
        // An index left over from an earlier fill that is now out of range gives an empty text.
        if (dong < 0 || dong >= DsDuAn.Items.Count || cot < 0 || cot >= DsDuAn.Items[dong].SubItems.Count) return "";
        return (DsDuAn.Items[dong].SubItems[cot].Text ?? "").Trim();
    }

    /// <summary>The list as shown, columns separated by tabs, one row a line.</summary>
    internal string ChuDanhSach()
    {
        // The header line uses the plain column labels, without the sort markers NapLai adds to
        // the headers.
        var sb = new System.Text.StringBuilder();
        // ChuMotDong turns tabs and line breaks into spaces, so each cell stays one field and each
        // row one line.
        sb.Append(string.Join("\t", _cot.Select(c => ChuMotDong(c.Nhan)))).Append("\r\n");
        // Rows are taken as shown on the list, in its order, after filtering.
        foreach (System.Windows.Forms.ListViewItem d in DsDuAn.Items)
            sb.Append(string.Join("\t", d.SubItems.Cast<System.Windows.Forms.ListViewItem.ListViewSubItem>()
                .Select(s => ChuMotDong(s.Text)))).Append("\r\n");
        return sb.ToString();
    }

    /// <summary>
    /// Copies text to ChepThay or the clipboard.
    /// </summary>
    private void Chep(string s)
    {
        // Empty text copies nothing.
        if (string.IsNullOrEmpty(s)) return;
        if (ChepThay != null) { ChepThay(s); return; }
        // A clipboard failure raising ExternalException is dropped, and nothing is copied.
        try { System.Windows.Forms.Clipboard.SetText(s); }
        catch (ExternalException) { }
    }

    /// <summary>
    /// Builds the menu of the button above the list; only the Default entry and the trash entry are
    /// enabled.
    /// </summary>
    void DungMenuMu()
    {
        // Adds an item, enabled only when no reason is given; the reason becomes its tooltip.
        System.Windows.Forms.ToolStripMenuItem Muc(string chu, string? lyDo)
        {
            var m = new System.Windows.Forms.ToolStripMenuItem(chu)
            {
                Enabled = lyDo == null, ToolTipText = lyDo
            };
            MenuMu.Items.Add(m);
            return m;
        }

        // The only client; it is shown checked.
        var chon = Muc("Default", null);
        chon.Checked = true;
        chon.ToolTipText = T("The client of MIROVIA Tune — the project store folder.", "Client của MIROVIA Tune — thư mục kho project.");
        MenuMu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
        string bim2 = T("MIROVIA Tune has one client (Default).", "MIROVIA Tune chỉ có một client (Default).");
        string muon = T("MIROVIA Tune has no reseller project lists.", "MIROVIA Tune không có danh sách project của reseller.");
        Muc("All clients", bim2); Muc("My resellers", muon); Muc("All resellers", muon);
        // Null reason keeps it enabled; its tooltip is set below.
        var rac = Muc("Deleted objects... (30 days)", null);
        rac.ToolTipText = T("Opens the trash of the project store (Deleted Items) in Explorer.", "Mở thùng rác của kho (Deleted Items) trong Explorer.");
        rac.Click += (_, e) => MoThungRac();
        MenuMu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
        Muc("Choose different path...", T("The project store of MIROVIA Tune has a fixed path.", "Kho project của MIROVIA Tune có đường dẫn cố định."));
        MenuMu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
        string chuaCo = T("No help page for this in MIROVIA Tune yet.", "MIROVIA Tune chưa có trang giải thích mục này.");
        Muc("What are clients?", chuaCo); Muc("What are resellers?", chuaCo);
    }

    /// <summary>The store's Deleted Items folder, opened in the file manager.</summary>
    internal void MoThungRac()
    {
        // The trash is a subfolder of the store folder.
        string thung = System.IO.Path.Combine(_thuMuc, "Deleted Items");
        // Created first so the folder to open exists; an IO or access error ends the call without
        // opening anything.
        try { System.IO.Directory.CreateDirectory(thung); }
        catch (System.Exception ex) when (ex is System.IO.IOException or System.UnauthorizedAccessException) { return; }
        // The replacement callback takes the place of starting a process.
        if (MoThuMucThay != null) { MoThuMucThay(thung); return; }
        // Only the launch matters, so the Process object is disposed at once; a launch failure is
        // dropped.
        try { System.Diagnostics.Process.Start(ChayHeThong.MoThuMuc(thung))?.Dispose(); }
        catch (System.Exception ex) when (ex is System.ComponentModel.Win32Exception or System.InvalidOperationException) { }
    }

    /// <summary>The settings of the open dialog, remembered in the configuration.</summary>
    internal void MoTuyChon()
    {
        // The dialog starts from the current filter mode and stored settings.
        var cau = CauHinh.HienTai;
        using var hop = new HopTuyChonMo(LocThayTim, cau.MoNhieuHoiVersion, cau.MoNhoTim, cau.MoNhoDuAn);
        // Anything but OK leaves everything as it is.
        if ((HopTuyChonThay?.Invoke(hop) ?? hop.ShowDialog(this)) != System.Windows.Forms.DialogResult.OK) return;
        // Nothing changed, nothing written.
        if (hop.LocThayTim == LocThayTim && hop.MoNhieuHoiVersion == cau.MoNhieuHoiVersion
            && hop.NhoTim == cau.MoNhoTim && hop.NhoDuAn == cau.MoNhoDuAn) return;
        // Changes are made on a copy of the configuration, which is then saved.
        var luu = cau.BanSao();
        luu.MoLocThayTim = hop.LocThayTim;
        luu.MoNhieuHoiVersion = hop.MoNhieuHoiVersion;
        luu.MoNhoTim = hop.NhoTim;
        luu.MoNhoDuAn = hop.NhoDuAn;
        CauHinh.Luu(luu);
        // Only the filter mode acts on this open dialog, and only when it changed, because
        // DatLocThayTim reloads the list.
        if (hop.LocThayTim != LocThayTim) DatLocThayTim(hop.LocThayTim);
    }

    /// <summary>The auto-update feed of the store — the same source that keeps the list.</summary>
    internal System.Func<System.Collections.Generic.IReadOnlyList<MucKho>>? DocLaiKho
    {
        // The same function DocLaiDanhSach calls.
        get => _docLaiKho;
        // Setting a feed starts or stops the watcher at once.
        set { _docLaiKho = value; DatTheoDoi(); }
    }

    /// <summary>
    /// Turns watching on or off to match the feed, the checkbox and the folder.
    /// </summary>
    void DatTheoDoi()
    {
        // The watcher follows the feed and the auto-update checkbox.
        bool can = _docLaiKho != null && OTuCapNhat.Checked
            && System.IO.Directory.Exists(_thuMuc);
        // Missing any of the three, the watcher is paused and a pending re-read is dropped.
        if (!can)
        {
            if (_theoDoi != null) _theoDoi.EnableRaisingEvents = false;
            _henDoc.Stop();
            return;
        }
        // The watcher is made once and then only enabled or disabled.
        if (_theoDoi == null)
        {
            // Watches names, sizes and write times in the store folder itself.
            _theoDoi = new System.IO.FileSystemWatcher(_thuMuc)
            {
                IncludeSubdirectories = false,
                NotifyFilter = System.IO.NotifyFilters.FileName | System.IO.NotifyFilters.Size | System.IO.NotifyFilters.LastWrite,
            };
            // Watcher events carry the changed file's name.
            System.IO.FileSystemEventHandler khiDoi = (_, e) => KhiKhoDoi(e.Name);
            _theoDoi.Created += khiDoi;
            _theoDoi.Changed += khiDoi;
            _theoDoi.Deleted += khiDoi;
            // A rename counts for both names, so a store file renamed to or from another name
            // still triggers.
            _theoDoi.Renamed += (_, e) => { KhiKhoDoi(e.OldName); KhiKhoDoi(e.Name); };
        }
        _theoDoi.EnableRaisingEvents = true;
    }

    /// <summary>A store file changed — read the list again after the timer's pause.</summary>
    private void KhiKhoDoi(string? ten)
    {
        // Events for files KhoProject.LaFileKho refuses, or after the dialog or its handle is
        // gone, are ignored.
        if (string.IsNullOrEmpty(ten) || !KhoProject.LaFileKho(ten) || IsDisposed || !IsHandleCreated) return;
        // Watcher events come off the UI thread, so the timer restart is marshalled with
        // BeginInvoke; restarting means a burst of changes gives one re-read after the last one.
        try { BeginInvoke(new System.Action(() => { _henDoc.Stop(); _henDoc.Start(); })); }
        catch (System.InvalidOperationException) { /* the dialog is closing. */ }
    }

    /// <summary>
    /// Replaces _tatCa from the feed and refills the list.
    /// </summary>
    private void DocLaiDanhSach()
    {
        // A null feed result counts as an empty store.
        try { _tatCa = (_docLaiKho!() ?? System.Array.Empty<MucKho>()).ToList(); }
        catch (System.Exception ex) when (ex is System.IO.IOException or System.UnauthorizedAccessException) { return; }
        NapLai();
    }

    /// <summary>
    /// Sizes and centres the empty-store label inside the list.
    /// </summary>
    private void DatChoChuTrong()
    {
        // Text width: the list width less 16 dp, but at least 120 dp.
        int w = System.Math.Max(SolbeVel.Ui.Dp(this, 120), DsDuAn.ClientSize.Width - SolbeVel.Ui.Dp(this, 16));
        // Measured with the same wrap flags NhanNgatTu paints with, so the measured height fits
        // the painted text.
        System.Drawing.Size vung = System.Windows.Forms.TextRenderer.MeasureText(
            ChuTrong.Text, ChuTrong.Font, new System.Drawing.Size(w, int.MaxValue),
            System.Windows.Forms.TextFormatFlags.WordBreak | System.Windows.Forms.TextFormatFlags.NoPrefix | System.Windows.Forms.TextFormatFlags.TextBoxControl);
        // The label is no wider than its text needs, plus padding.
        ChuTrong.Size = new System.Drawing.Size(System.Math.Min(w, vung.Width + 2) + ChuTrong.Padding.Horizontal,
            vung.Height + ChuTrong.Padding.Vertical);
        // Centred in the list, but never placed left of or above it.
        ChuTrong.Location = new System.Drawing.Point(
            System.Math.Max(0, (DsDuAn.ClientSize.Width - ChuTrong.Width) / 2),
            System.Math.Max(0, (DsDuAn.ClientSize.Height - ChuTrong.Height) / 2));
    }

    /// This dialog's clicked row.
    internal MucKho? MucChon()
        => DsDuAn.SelectedIndices.Count < 1 || DsDuAn.SelectedIndices[0] >= _hien.Count
            ? null : _hien[DsDuAn.SelectedIndices[0]];

    /// <summary>This dialog's clicked rows, in their order on the list.</summary>
    internal System.Collections.Generic.IReadOnlyList<MucKho> CacMucChon
        => DsDuAn.SelectedIndices.Cast<int>().Where(i => i < _hien.Count).OrderBy(i => i)
            .Select(i => _hien[i]).ToList();

    /// <summary>
    /// Searches the selected projects; a hit leaves this dialog with the project and,
    /// if any, its version chosen.
    /// </summary>
    internal void MoTimTrongDuAn()
    {
        // Needs at least one selected row.
        var chon = CacMucChon;
        if (chon.Count == 0) return;
        DongTimDuAn? d;
        // Starts from the options of the last search, or new ones the first time.
        using (var hop = new HopTimTrongDuAn(_nhoTim ?? new TuyChonTimTrongDuAn(), chon))
        {
            var ketQua = HopTimTrongDuAnThay?.Invoke(hop) ?? hop.ShowDialog(this);
            // The options are copied back even on cancel, so the next search starts from them.
            _nhoTim = hop.TuyChon.SaoChep();
            // Closing without a hit keeps this dialog open.
            if (ketQua != System.Windows.Forms.DialogResult.OK || hop.Chon == null) return;
            d = hop.Chon;
        }
        // The hit becomes the one file to open, with its version when it has one.
        TepChon = d.DuongDan;
        _cacTepChon = new System.Collections.Generic.List<string> { d.DuongDan };
        VersionChon = d.CoVersion ? d.Version : -1;
        // Setting DialogResult closes this modal dialog.
        DialogResult = System.Windows.Forms.DialogResult.OK;
    }

    /// <summary>«Update all projects…» for the selected projects, then the list is read again.</summary>
    internal void CapNhatDuAnChon()
    {
        // Runs the update callback on the selected rows, then re-reads the list.
        var chon = CacMucChon;
        if (chon.Count == 0 || CapNhatDaChon == null) return;
        CapNhatDaChon(chon);
        // Re-read so the list shows the updated properties.
        if (_docLaiKho != null && !IsDisposed) DocLaiDanhSach();
    }

    /// Select a row along, without dropping the previous selections.
    internal void ChonThem(int k)
    {
        // Reading Handle makes the native list first, so the selection is not lost before the list
        // has a window.
        if (!((System.Windows.Forms.Control)DsDuAn).IsHandleCreated) { var _ = DsDuAn.Handle; }
        if (k >= 0 && k < DsDuAn.Items.Count) DsDuAn.Items[k].Selected = true;
        CapNhatChon();
    }
    /// <summary>
    /// Selects one row only, focuses it and scrolls it into view; -1 or an index outside the list
    /// clears the selection.
    /// </summary>
    internal void ChonDong(int k)
    {
        // Same handle creation as in ChonThem.
        if (!((System.Windows.Forms.Control)DsDuAn).IsHandleCreated) { var _ = DsDuAn.Handle; }
        DsDuAn.SelectedIndices.Clear();
        if (k >= 0 && k < DsDuAn.Items.Count)
        {
            DsDuAn.Items[k].Selected = true;
            DsDuAn.Items[k].Focused = true;
            DsDuAn.EnsureVisible(k);
        }
        CapNhatChon();
    }

    /// <summary>
    /// Follows a selection change: remembers the project, enables OK and loads its versions.
    /// </summary>
    private void CapNhatChon()
    {
        // Skipped while NapLai refills, so the passing selections do not overwrite DuAnNho.
        if (_dangNap) return;
        // With nothing selected the remembered project stays as it was.
        DuAnNho = MucChon()?.DuongDan ?? DuAnNho;
        NutOK.Enabled = MucChon() != null;
        NapVersion();
    }

    /// <summary>Open the row, together with the other selected rows when it is one of them.</summary>
    /// <param name="k">list row.</param>
    /// <returns>false when k is outside the list.</returns>
    internal bool MoDong(int k)
    {
        // A row outside _hien opens nothing.
        if (k < 0 || k >= _hien.Count) return false;
        // Selected rows in list order.
        var chon = DsDuAn.SelectedIndices.Cast<int>().Where(i => i < _hien.Count).OrderBy(i => i).ToList();
        // Example: rows 1 and 4 selected and k 4 give both paths, with row 1 first as TepChon; a k
        // outside the selection opens only that row.
        _cacTepChon = (chon.Contains(k) ? chon : new System.Collections.Generic.List<int> { k })
            .Select(i => _hien[i].DuongDan).ToList();
        // -1 opens the project, not a version.
        TepChon = _cacTepChon[0]; VersionChon = -1;
        DialogResult = System.Windows.Forms.DialogResult.OK;
        return true;
    }

    /// <summary>Open the chosen version of the selected row.</summary>
    /// <param name="i">version index in the selected row.</param>
    /// <returns>false when the selection or i is outside the row's version list.</returns>
    internal bool MoVersion(int i)
    {
        // The version index must lie within the selected row's version names.
        var m = MucChon();
        if (m == null || i < 0 || i >= (m.TenVersion?.Count ?? 0)) return false;
        TepChon = m.DuongDan;
        _cacTepChon = new System.Collections.Generic.List<string> { m.DuongDan };
        VersionChon = i;
        DialogResult = System.Windows.Forms.DialogResult.OK;
        return true;
    }

    /// <summary>Show or hide the version list and its labels.</summary>
    private void DatThanhVersion()
    {
        // The width fits the ONhuBang label plus 28 dp; with versions off the column gets width 0,
        // so the panel takes no space.
        int rong = System.Windows.Forms.TextRenderer.MeasureText(ONhuBang.Text, Font).Width + SolbeVel.Ui.Dp(this, 28);
        ((System.Windows.Forms.TableLayoutPanel)ThanhVersion.Parent!).ColumnStyles[1] =
            new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, NutVersions.Checked ? rong : 0);
        ThanhVersion.Visible = NutVersions.Checked;
    }

    /// <summary>Build the selected row's version tree; a backslash in a name nests it below its parent.</summary>
    private void NapVersion()
    {
        // KhiChonVersion ignores the selection changes the rebuild raises.
        _dangDungCay = true;
        CayVersion.BeginUpdate();
        try
        {
            CayVersion.Nodes.Clear();
            MoTaVersion.Text = "";
            var m = MucChon();
            // No selected row or no version names leaves an empty tree; the finally block still
            // ends the update.
            if (m?.TenVersion == null) return;
            // Maps each full version name to its node, so later names can find their parent.
            var cay = new System.Collections.Generic.Dictionary<string, System.Windows.Forms.TreeNode>(System.StringComparer.Ordinal);
            for (int i = 0; i < m.TenVersion.Count; i++)
            {
                string ten = m.TenVersion[i] ?? "";
                // Only the last part after a backslash is shown; the Tag keeps the index into the
                // version list.
                int at = ten.LastIndexOf('\\');
                var nut = new System.Windows.Forms.TreeNode(at >= 0 ? ten.Substring(at + 1) : ten) { Tag = i };
                // The first version is drawn bold.
                if (i == 0) nut.NodeFont = _dam;
                // The parent is looked up among earlier names only. Example: "Base", then
                // "Base\Stage1" nests under it; a child listed before its parent, or a name
                // starting with a backslash, goes to the root.
                if (at > 0 && cay.TryGetValue(ten.Substring(0, at), out var goc)) goc.Nodes.Add(nut);
                else CayVersion.Nodes.Add(nut);
                // Setting the text again makes the tree measure it in the bold font.
                if (i == 0) nut.Text = nut.Text;
                // With duplicate names the later node takes over, so following children attach to
                // it.
                cay[ten] = nut;
            }
            CayVersion.ExpandAll();
            // The description starts with version 0.
            MoTaVersion.Text = MoTa(m, 0);
        }
        finally { CayVersion.EndUpdate(); _dangDungCay = false; }
    }

    /// <summary>The description of a version of the row.</summary>
    /// <param name="m">list row.</param>
    /// <param name="i">0-based version index.</param>
    /// <returns>the description, or an empty text.</returns>
    internal static string MoTa(MucKho m, int i)
    {
        // No row or a negative index gives an empty text.
        if (m == null || i < 0) return "";
        // When KhoProject.LaProjectOls holds for the name, each version has its own comment, read
        // from ChuThichVersion; an index past that list gives "".
        if (KhoProject.LaProjectOls(m.Ten)) return m.ChuThichVersion != null && i < m.ChuThichVersion.Count ? m.ChuThichVersion[i] ?? "" : "";
        // Other rows have a description only for version 0.
        return i == 0 ? m.MoTaNhap ?? "" : "";
    }

    /// <summary>
    /// Typing into the list edits the search box; setting Handled keeps the list's own type-ahead
    /// from running.
    /// </summary>
    private void GoVaoDanhSach(object sender, System.Windows.Forms.KeyPressEventArgs e)
    {
        if (!char.IsControl(e.KeyChar))
        {
            OTim.Text += e.KeyChar; // Typing in the list goes on in the search box.
            e.Handled = true;
        }
        else if (e.KeyChar == '\b')
        {
            // Backspace drops the last character of the search text.
            if (OTim.Text.Length > 0) OTim.Text = OTim.Text[..^1];
            e.Handled = true;
        }
    }

    /// <summary>Filters the list, or jumps to the first matching row when the search is no filter.</summary>
    internal void TimDong()
    {
        // Ignored while the search text is set during a refill.
        if (_dangNap) return;
        // As a filter the whole list is rebuilt.
        if (LocThayTim) { NapLai(); return; }
        DatNutTatCa();
        string q = OTim.Text;
        if (string.IsNullOrWhiteSpace(q)) return;
        // Jump mode selects the first match in the current order; no match gives -1, which clears
        // the selection.
        ChonDong(_hien.FindIndex(m => KhopTim(q, TruongTim(m))));
    }

    /// <summary>
    /// The texts a search term is looked for in, for one row.
    /// </summary>
    private System.Collections.Generic.IReadOnlyList<string> TruongTim(MucKho m)
    {
        // The value of every KhoProject.COT_PROJECT column.
        var truong = KhoProject.COT_PROJECT.Select(c => KhoProject.GiaTriCot(m, c.Item1)).ToList();
        // With OChiCotHien checked only those column values are searched; otherwise the row's Ten
        // and NguonTen are added.
        if (!OChiCotHien.Checked)
        {
            truong.Add(m.Ten);
            truong.Add(m.NguonTen);
        }
        return truong;
    }

    /// <summary>
    /// Every term must be found in some field, no «-term» may be found; «a/b» and «a or b» accept either,
    /// and a quoted text is one term.
    /// </summary>
    internal static bool KhopTim(string q, System.Collections.Generic.IReadOnlyList<string> truong)
    {
        // Each inner list is one required term with its alternatives; loai collects the excluded
        // terms.
        var nhom = new System.Collections.Generic.List<System.Collections.Generic.List<string>>();
        var loai = new System.Collections.Generic.List<string>();
        PhanTich(q ?? "", nhom, loai);
        // A query with no terms matches no row.
        if (nhom.Count == 0 && loai.Count == 0) return false;
        // Case-insensitive substring search in the current culture; empty fields are skipped.
        bool Co(string tu) => truong.Any(f => !string.IsNullOrEmpty(f)
            && f.IndexOf(tu, System.StringComparison.CurrentCultureIgnoreCase) >= 0);
        // Example: "BMW -Siemens" keeps rows with BMW in some field and Siemens in none. With only
        // excluded terms, All over no groups is true, so every row without them matches.
        return nhom.All(g => g.Any(Co)) && !loai.Any(Co);
    }

    /// <summary>
    /// Splits the query into tokens, then sorts them into required groups and excluded terms.
    /// </summary>
    private static void PhanTich(string q, System.Collections.Generic.List<System.Collections.Generic.List<string>> nhom, System.Collections.Generic.List<string> loai)
    {
        // Each token keeps its text, whether a minus came before it and whether it was quoted.
        var tu = new System.Collections.Generic.List<(string Chu, bool Tru, bool Ngoac)>();
        int b = 0;
        while (b < q.Length)
        {
            if (char.IsWhiteSpace(q[b])) { b++; continue; }
            bool tru = false;
            // A minus counts only when a non-space follows, so a lone "-" is searched as text.
            if (q[b] == '-' && b + 1 < q.Length && !char.IsWhiteSpace(q[b + 1]))
            {
                tru = true;
                b++;
            }
            if (q[b] == '"')
            {
                // A quote runs to the next quote, or to the end of the query when none follows.
                int cuoi = q.IndexOf('"', b + 1);
                string chu = cuoi < 0 ? q.Substring(b + 1) : q.Substring(b + 1, cuoi - b - 1);
                b = cuoi < 0 ? q.Length : cuoi + 1;
                // An empty quoted text adds no token.
                if (chu.Length > 0) tu.Add((chu, tru, true));
            }
            else
            {
                // An unquoted token runs to the next whitespace, so quotes inside it stay as text.
                int d = b;
                while (d < q.Length && !char.IsWhiteSpace(q[d])) d++;
                tu.Add((q.Substring(b, d - b), tru, false));
                b = d;
            }
        }
        for (int g = 0; g < tu.Count; g++)
        {
            // Alternatives split on '/'; a token that gives none, such as "/", is skipped.
            var h = TachTu(tu[g]);
            if (h.Count == 0) continue;
            if (tu[g].Tru) loai.AddRange(h);
            else if (!tu[g].Ngoac && string.Equals(tu[g].Chu, "or", System.StringComparison.OrdinalIgnoreCase)
                && nhom.Count > 0 && g + 1 < tu.Count && !tu[g + 1].Tru)
                nhom[nhom.Count - 1].AddRange(TachTu(tu[++g]));
            else nhom.Add(h);
        }
    }

    /// <summary>Saves sort, column widths, remembered project and search history.</summary>
    internal void LuuCauHinh(System.Action<string>? nhatKy)
    {
        // Both modes skip the save when nothing changed, and report a failed save through nhatKy
        // when given.
        var cau = CauHinh.HienTai;
        if (CheDoTuongTu)
        {
            // In compare mode the sort, the width of column 0 and the widths of all columns after
            // the first two are kept.
            var rongCot = DsDuAn.Columns.Cast<System.Windows.Forms.ColumnHeader>().Skip(2).Select(c => c.Width).ToList();
            int rongPhanTram = DsDuAn.Columns[0].Width;
            if (cau.TuongTuSapCot == CotSap && cau.TuongTuSapGiam == SapGiam && cau.TuongTuRongPhanTram == rongPhanTram
                && (cau.MoBeRongCot ?? new System.Collections.Generic.List<int>()).SequenceEqual(rongCot)) return;
            cau.TuongTuSapCot = CotSap;
            cau.TuongTuSapGiam = SapGiam;
            cau.TuongTuRongPhanTram = rongPhanTram;
            cau.MoBeRongCot = rongCot;
            string? loiTuongTu = CauHinh.Luu(cau);
            if (loiTuongTu != null && nhatKy != null) nhatKy("Similar projects — settings not saved: " + loiTuongTu);
            return;
        }
        // In the normal mode every column width is kept, along with the search history and the
        // remembered project.
        var rong = DsDuAn.Columns.Cast<System.Windows.Forms.ColumnHeader>().Select(c => c.Width).ToList();
        // The current search text goes into the history through CauHinh.LichSuTimSau with a limit
        // of 20.
        var lichSu = CauHinh.LichSuTimSau(cau.MoLichSuTim, OTim.Text, 20);
        // With project memory off the stored value is kept as it was.
        string? duAn = _nhoDuAn ? DuAnNho : cau.MoDuAnNho;
        if (cau.MoSapCot == CotSap && cau.MoSapGiam == SapGiam
            && (cau.MoBeRongCot ?? new System.Collections.Generic.List<int>()).SequenceEqual(rong)
            && string.Equals(cau.MoDuAnNho, duAn, System.StringComparison.OrdinalIgnoreCase)
            && (cau.MoLichSuTim ?? new System.Collections.Generic.List<string>()).SequenceEqual(lichSu)) return;
        cau.MoSapCot = CotSap;
        cau.MoSapGiam = SapGiam;
        cau.MoBeRongCot = rong;
        cau.MoDuAnNho = duAn;
        cau.MoLichSuTim = lichSu;
        string? loi = CauHinh.Luu(cau);
        if (loi != null && nhatKy != null) nhatKy("Open project — settings not saved: " + loi);
    }

    /// <summary>The header colour of a column, by its group.</summary>
    /// <param name="khoa">column id.</param>
    /// <returns>the colour.</returns>
    internal static System.Drawing.Color MauTieuDe(string khoa) => khoa switch
    {
        "VehicleType" or "VehicleProducer" or "VehicleSeries" or "VehicleBuild" or "VehicleModel" or "VehicleCharacteristic"
            => System.Drawing.Color.FromArgb(95, 11, 11),
        "EngineName" or "EngineType" => System.Drawing.Color.FromArgb(10, 44, 112),
        "ClientName" or "CustomerNumber" => System.Drawing.Color.FromArgb(83, 91, 19),
        "ProjectSize" or "ModifiedBy" or "Created" or "Changed" or "Maps" or "Versions"
            => System.Drawing.Color.FromArgb(10, 110, 92),
        "ProjectType" => System.Drawing.Color.FromArgb(11, 41, 77),
        KHOA_PT_DU_LIEU or KHOA_PT_PROJECT => System.Drawing.Color.FromArgb(1, 0, 0),
        _ => System.Drawing.Color.FromArgb(64, 64, 64),
    };

    /// <summary>
    /// Paints a header cell: group colour, a one-pixel line at its right edge, then white text.
    /// </summary>
    private void VeTieuDe(object sender, System.Windows.Forms.DrawListViewColumnHeaderEventArgs e)
    {
        // The colour comes from the column's id.
        using (var chay = new System.Drawing.SolidBrush(MauTieuDe(_cot[e.ColumnIndex].Khoa)))
            e.Graphics.FillRectangle(chay, e.Bounds);
        using (var viền = new System.Drawing.Pen(VACH_TIEU_DE))
            e.Graphics.DrawLine(viền, e.Bounds.Right - 1, e.Bounds.Top, e.Bounds.Right - 1, e.Bounds.Bottom);
        // The text is inset 4 px on each side and aligned like the column header.
        var chu = System.Drawing.Rectangle.FromLTRB(e.Bounds.Left + 4, e.Bounds.Top, e.Bounds.Right - 4, e.Bounds.Bottom);
        var canLai = e.Header!.TextAlign == System.Windows.Forms.HorizontalAlignment.Right
            ? System.Windows.Forms.TextFormatFlags.Right : System.Windows.Forms.TextFormatFlags.Left;
        System.Windows.Forms.TextRenderer.DrawText(e.Graphics, e.Header.Text, Font, chu,
            System.Drawing.Color.White, canLai | CHU_O);
    }

    /// <summary>
    /// Paints a cell: background, then text in the row's colour and, for marked cells, in bold.
    /// </summary>
    private void VeO(object sender, System.Windows.Forms.DrawListViewSubItemEventArgs e)
    {
        bool chon = e.Item!.Selected;
        // Selection beats the sorted column tint, which beats the list background.
        using (var nen = new System.Drawing.SolidBrush(chon ? NEN_CHON : e.ColumnIndex == CotSap ? NEN_COT_SAP : NEN_DS))
            e.Graphics.FillRectangle(nen, e.Bounds);
        var noi = System.Drawing.Rectangle.FromLTRB(e.Bounds.Left + 4, e.Bounds.Top, e.Bounds.Right - 4, e.Bounds.Bottom);
        var canLai = DsDuAn.Columns[e.ColumnIndex].TextAlign == System.Windows.Forms.HorizontalAlignment.Right
            ? System.Windows.Forms.TextFormatFlags.Right : System.Windows.Forms.TextFormatFlags.Left;
        // With the theme on, an open project's colour is swapped for the theme's colour; without
        // it the row's own ForeColor is used.
        var mau = SolbeVel.MiroviaTheme.Enabled
            ? (chon ? SolbeVel.MiroviaTheme.SelectedInk : e.Item.ForeColor == DO_DANG_MO ? SolbeVel.MiroviaTheme.Increased : SolbeVel.MiroviaTheme.Ink)
            : e.Item.ForeColor;
        // Cells ODam marks are drawn in the bold font.
        var hienFont = ODam(e.ItemIndex, e.ColumnIndex) ? _dam : Font;
        System.Windows.Forms.TextRenderer.DrawText(e.Graphics, e.SubItem!.Text, hienFont, noi, mau, canLai | CHU_O);
        // The focus frame is drawn once, at the last column, from the row's left edge to that
        // cell's right edge.
        if (chon && e.Item.Focused && e.ColumnIndex == DsDuAn.Columns.Count - 1)
            System.Windows.Forms.ControlPaint.DrawFocusRectangle(e.Graphics,
                System.Drawing.Rectangle.FromLTRB(e.Item.Bounds.Left, e.Item.Bounds.Top, e.Bounds.Right, e.Item.Bounds.Bottom)); // The focus frame spans the whole row.
    }

    /// <summary>
    /// Paints a tab header; the selected tab gets its own background and text colour.
    /// </summary>
    private void VeThe(object sender, System.Windows.Forms.DrawItemEventArgs e)
    {   // Tabs that cannot be chosen are drawn in grey.
        // Indexes outside the tab pages are not drawn.
        if (e.Index < 0 || e.Index >= TheLoc.TabPages.Count) return;
        var balo = TheLoc.GetTabRect(e.Index);
        bool chon = e.Index == TheLoc.SelectedIndex;
        using (var nen = new System.Drawing.SolidBrush(SolbeVel.MiroviaTheme.Enabled
            ? (chon ? SolbeVel.MiroviaTheme.Hover : SolbeVel.MiroviaTheme.Surface)
            : (chon ? System.Drawing.SystemColors.Window : System.Drawing.SystemColors.Control)))
            e.Graphics.FillRectangle(nen, balo);
        // TheDung decides the grey; the theme colours, when enabled, replace the system ones.
        var mau = !TheDung(e.Index) ? System.Drawing.SystemColors.GrayText : chon ? System.Drawing.SystemColors.HotTrack : System.Drawing.SystemColors.ControlText;
        if (SolbeVel.MiroviaTheme.Enabled)
            mau = !TheDung(e.Index) ? SolbeVel.MiroviaTheme.Muted : chon ? SolbeVel.MiroviaTheme.Accent : SolbeVel.MiroviaTheme.Ink;
        System.Windows.Forms.TextRenderer.DrawText(e.Graphics, TheLoc.TabPages[e.Index].Text, Font,
            balo, mau, System.Windows.Forms.TextFormatFlags.HorizontalCenter | System.Windows.Forms.TextFormatFlags.VerticalCenter | System.Windows.Forms.TextFormatFlags.SingleLine);
    }

    /// <summary>
    /// Needs the box's handle, so it runs once the handle exists (KhiTaoOTim).
    /// </summary>
    private void DatGoiY()
        => SendMessage(OTim.Handle, CB_SETCUEBANNER, System.IntPtr.Zero, GOI_Y_TIM); // The grey hint of the search box.

    /// <summary>
    /// Releases what the dialog made itself: the watcher, timer, button menu, tooltip and the two
    /// fonts.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _theoDoi?.Dispose();
            _henDoc.Dispose();
            MenuMu.Dispose();
            _tip.Dispose();
            _dam.Dispose();
            _kyHieu.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>The colour of a project that is open right now.</summary>
    internal static readonly System.Drawing.Color DO_DANG_MO = System.Drawing.Color.FromArgb(235, 69, 77);

    /// <summary>
    /// Shown just below the button, left-aligned with it.
    /// </summary>
    private void MoMenuMu(object a, System.EventArgs b) => MenuMu.Show(NutMu, new System.Drawing.Point(0, NutMu.Height));

    /// <summary>
    /// A minimum tab width of 1 lets each tab shrink to fit its text, so all letter tabs fit in the
    /// row.
    /// </summary>
    private void DatRongTheNho(object a, System.EventArgs b) => SendMessage(TheLoc.Handle, TCM_SETMINTABWIDTH, System.IntPtr.Zero, (System.IntPtr)1);

    /// <summary>
    /// Tab changes made in code during a refill are ignored; a refused tab leaves the list as it
    /// was.
    /// </summary>
    private void KhiDoiThe(object a, System.EventArgs b) { if (!_dangNap && TheLoc.SelectedIndex >= 0) ChonThe(TheLoc.SelectedIndex); }

    private void KhiDoiVersions(object a, System.EventArgs b) { DatThanhVersion(); }

    private void KhiBamCaiDat(object a, System.EventArgs b) { MoTuyChon(); }

    /// <summary>
    /// Sets the global minimum from the combo position and refills the list.
    /// </summary>
    private void KhiDoiMin(object a, System.EventArgs b)
    {
        if (((System.Windows.Forms.ListControl)ChonMin).SelectedIndex < 0) return;
        // Example: position 0 gives 10 percent and position 2 gives 30.
        KhoProject.MinTuongTu = (((System.Windows.Forms.ListControl)ChonMin).SelectedIndex + 1) * 10;
        NapLai();
    }

    /// <summary>
    /// Re-centres the empty-store label when the list is resized.
    /// </summary>
    private void KhiDoiCo(object a, System.EventArgs b) { DatChoChuTrong(); }

    /// <summary>
    /// Repaints so the tinted column below the rows follows the new widths.
    /// </summary>
    private void KhiDoiRongCot(object a, System.Windows.Forms.ColumnWidthChangedEventArgs b) { DsDuAn.Invalidate(); }

    private void KhiDoiChon(object a, System.EventArgs b) { CapNhatChon(); }

    private void KhiBamCot(object a, System.Windows.Forms.ColumnClickEventArgs e) { SapTheoCot(e.Column); }

    /// <summary>
    /// Double-click opens the first selected row, with the rest of the selection.
    /// </summary>
    private void KhiBamDoiDong(object a, System.EventArgs b) { if (DsDuAn.SelectedIndices.Count >= 1) MoDong(DsDuAn.SelectedIndices[0]); }

    /// <summary>
    /// The row menu is disposed here rather than in Dispose.
    /// </summary>
    private void KhiDongMenu(object a, System.EventArgs b) { MenuDuAn.Dispose(); }

    /// <summary>
    /// Shows the description of the clicked version; during a rebuild the tree sets it itself.
    /// </summary>
    private void KhiChonVersion(object a, System.Windows.Forms.TreeViewEventArgs e)
    {
        if (!_dangDungCay)
            if (e.Node?.Tag is int i) MoTaVersion.Text = MoTa(MucChon()!, i);
    }

    /// <summary>
    /// Clicking a version node opens that version and closes the dialog.
    /// </summary>
    private void KhiBamVersion(object a, System.Windows.Forms.TreeNodeMouseClickEventArgs e)
    {
        if (e.Node?.Tag is int i) MoVersion(i);
    }

    private void KhiTaoOTim(object a, System.EventArgs b) { DatGoiY(); }

    private void KhiDoiChuTim(object a, System.EventArgs b) { TimDong(); }

    private void KhiXoaTim(object a, System.EventArgs b) { OTim.Text = ""; }

    /// <summary>
    /// Same as a double-click: needs at least one selected row.
    /// </summary>
    private void KhiBamOK(object a, System.EventArgs b) { if (DsDuAn.SelectedIndices.Count >= 1) MoDong(DsDuAn.SelectedIndices[0]); }

    private void KhiBamTim(object a, System.EventArgs b) { TimDong(); }

    /// <summary>
    /// Turning auto-update on also re-reads at once, so changes made while it was off show up.
    /// </summary>
    private void KhiDoiTuCapNhat(object a, System.EventArgs b) { DatTheoDoi(); if (OTuCapNhat.Checked && _docLaiKho != null) DocLaiDanhSach(); }

    /// <summary>
    /// The timer runs once per wait, so it is stopped first.
    /// </summary>
    private void KhiHetHenDoc(object a, System.EventArgs b)
    {
        _henDoc.Stop();
        if (!OTuCapNhat.Checked || _docLaiKho == null) return;
        // While the store is being updated the re-read waits another timer period.
        if (KhoProject.DangCapNhat) { _henDoc.Start(); return; }
        DocLaiDanhSach();
    }

    /// <summary>
    /// Tab, CR and LF become spaces so a text stays on one line and one field.
    /// </summary>
    internal static string ChuMotDong(string s) => (s ?? "").Replace("\t", " ").Replace("\r", " ").Replace("\n", " ");

    /// <summary>A search term: a quoted text stays whole, else «a/b» splits into alternatives and empty parts drop.</summary>
    /// <param name="t">the term, whether it is excluded, and whether it was quoted.</param>
    internal static System.Collections.Generic.List<string> TachTu((string, bool, bool) t)
        => t.Item3 ? new System.Collections.Generic.List<string> { t.Item1 } : t.Item1.Split('/', System.StringSplitOptions.RemoveEmptyEntries).ToList();

    /// <summary>
    /// Orders rows by one column for NapLai.
    /// </summary>
    private sealed class SoSanh : System.Collections.Generic.IComparer<MucKho>
    {
        private readonly string _khoa;
        private readonly System.Func<MucKho, SolbeVel.SoSanh.KetQuaGiong?> _giong;
        private readonly bool _theoTen;

        /// <summary>
        /// The last argument decides whether equal values are ordered by name.
        /// </summary>
        internal SoSanh(string khoa, System.Func<MucKho, SolbeVel.SoSanh.KetQuaGiong?> giong, bool phanDinhTheoTen = true)
        {
            _khoa = khoa;
            _giong = giong;
            _theoTen = phanDinhTheoTen;
        }

        /// <summary>
        /// Compares two rows by the column id.
        /// </summary>
        public int Compare(MucKho? a, MucKho? b)
        {
            // Rows without a percent use -1 and sort before 0 percent; sizes, maps and dates
            // compare as numbers, everything else as its column text in the current culture,
            // ignoring case.
            int kq = _khoa switch
            {
                KHOA_PT_PROJECT => (_giong(a!)?.PhanTramProject ?? -1).CompareTo(_giong(b!)?.PhanTramProject ?? -1),
                KHOA_PT_DU_LIEU => (_giong(a!)?.PhanTramDuLieu ?? -1).CompareTo(_giong(b!)?.PhanTramDuLieu ?? -1),
                "ProjectSize" => a!.CoDuLieu.CompareTo(b!.CoDuLieu),
                "Maps" => a!.SoMap.CompareTo(b!.SoMap),
                "Created" => Tao(a!).CompareTo(Tao(b!)),
                "Changed" => a!.SuaTicks.CompareTo(b!.SuaTicks),
                _ => string.Compare(KhoProject.GiaTriCot(a!, _khoa), KhoProject.GiaTriCot(b!, _khoa), System.StringComparison.CurrentCultureIgnoreCase),
            };
            // Equal values fall back to the file name, ordinal and ignoring case.
            if (kq == 0 && _theoTen) return string.Compare(a!.Ten, b!.Ten, System.StringComparison.OrdinalIgnoreCase);
            return kq;
        }

        /// <summary>
        /// The import time when there is one, else the creation ticks.
        /// </summary>
        private static long Tao(MucKho m) => m.NhapLuc?.Ticks ?? m.TaoTicks;
    }

    /// <summary>
    /// A label that paints its text wrapped with the flags DatChoChuTrong measures with.
    /// </summary>
    private sealed class NhanNgatTu : System.Windows.Forms.Label
    {
        /// <summary>
        /// Word wrap with no mnemonic prefix, laid out like a text box.
        /// </summary>
        internal const System.Windows.Forms.TextFormatFlags CO = System.Windows.Forms.TextFormatFlags.WordBreak
            | System.Windows.Forms.TextFormatFlags.NoPrefix | System.Windows.Forms.TextFormatFlags.TextBoxControl;

        protected override void OnPaint(System.Windows.Forms.PaintEventArgs e)
            => System.Windows.Forms.TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, ForeColor, BackColor, CO);
    }

    /// <summary>
    /// The ListView that tints the sorted column also below its last row.
    /// </summary>
    private sealed class DanhSachKho : System.Windows.Forms.ListView
    {
        /// <summary>
        /// Index of the tinted column; -1 for none.
        /// </summary>
        internal int CotNen = -1;

        // ChonDong makes the list's handle in the dialog's constructor, before the dialog has a
        // window; Mono then makes the header and the rows' windows when the dialog is shown, the
        // rows' last and over the header, and no longer orders them. Laying the list out again
        // puts the header back on top.
        protected override void OnCreateControl()
        {
            // Begin and end update lay the list out again; the existing note says why.
            base.OnCreateControl();
            BeginUpdate();
            EndUpdate();
        }

        protected override void WndProc(ref System.Windows.Forms.Message m)
        {
            // The base erase runs first, so the tint goes on top of the plain background.
            base.WndProc(ref m);
            // The sorted column keeps its tint below the last row.
            if (m.Msg != WM_ERASEBKGND || m.WParam == System.IntPtr.Zero || CotNen < 0 || CotNen >= Columns.Count) return;
            // Only erases that carry a device context, while a valid sorted column is set, are
            // tinted.
            var vung = DaiCot(CotNen);
            if (vung.Width <= 0 || vung.Height <= 0) return;
            using var g = System.Drawing.Graphics.FromHdc(m.WParam);
            using var nen = new System.Drawing.SolidBrush(NEN_COT_SAP);
            g.FillRectangle(nen, vung);
        }

        /// <summary>
        /// The part of the list below the header under one column.
        /// </summary>
        private System.Drawing.Rectangle DaiCot(int cot)
        {
            // The header is a child window of the list; its handle comes from LVM_GETHEADER.
            nint tieuDe = SendMessage(Handle, LVM_GETHEADER, System.IntPtr.Zero, System.IntPtr.Zero);
            var r = default(RECT);
            // A missing header or a failed item query gives an empty rectangle, so nothing is
            // tinted.
            if (tieuDe == System.IntPtr.Zero || SendMessage(tieuDe, HDM_GETITEMRECT, (nint)cot, ref r) == System.IntPtr.Zero)
                return System.Drawing.Rectangle.Empty;
            // Header coordinates to list client coordinates, both corners.
            MapWindowPoints(tieuDe, Handle, ref r, 2);
            // From the bottom of the header, or 0 if that lies above the client area, down to the
            // client area's bottom.
            return System.Drawing.Rectangle.FromLTRB(r.Left, System.Math.Max(r.Bottom, 0), r.Right, ClientSize.Height);
        }
    }

    /// <summary>
    /// Left, top, right, bottom in that order, as the Win32 RECT the header and mapping calls fill.
    /// </summary>
    private struct RECT
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }
}
