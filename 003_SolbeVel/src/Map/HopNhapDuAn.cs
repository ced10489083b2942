/*
 * Drives a seven-page import wizard that turns one chosen file into the data for a new project.
 * Page 0 picks the file from a folder tree, a file list, a path box or a drop. Leaving page 0 goes
 * through DocFileTiep, which hashes and reads the file, inline or on the workbench worker, and
 * detects project properties. Pages 1, 2 and 4 share one text box, page 3 searches the project
 * store for exact and similar copies, page 5 shows identification and page 6 embeds a properties
 * editor. Xong rereads when the path or format no longer matches the last read and checks that the
 * similarity review still covers that data. Only then does it close with OK, leaving Anh,
 * SourceHash, ImportedProperties and KetQuaTuongTu for the caller.
 */
using System.Drawing;
using System.IO;
using System.Security.Cryptography;
using System.Windows.Forms;
using SolbeVel;
using BeltaNix.App;
using SolbeVel.DinhDang;

namespace SolbeVel.Map;

/// <summary>
/// Pages are numbered 0 to 6 and TrangHien picks which one is visible: 0 file pick, 1 preparing, 2
/// file info, 3 similar projects, 4 checksum, 5 found properties, 6 properties editor; _buoc and
/// the title array in HienTrang use the same indexes.
/// </summary>
internal sealed class HopNhapDuAn : MiroviaForm
{
    /// <summary>
    /// KetQuaTuongTu yields MoDuAnCu only while ChonMoCu is checked and exactly one row of
    /// DsTuongTu is highlighted; every other state counts as BoQua.
    /// </summary>
    internal enum LuaChonTuongTu { BoQua, MoDuAnCu }
    internal readonly TreeView ThuMuc = new() { Dock = DockStyle.Fill, HideSelection = false };
    internal readonly ListView Tep = new()
        { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false };
    internal readonly TextBox DuongDan = new() { Dock = DockStyle.Fill };
    internal readonly ComboBox DinhDang = new() { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList };
    internal readonly Button Lui = new();
    internal readonly Button Toi = new();
    internal readonly Button Huy = new();
    internal readonly Button XongNgay = new();
    internal readonly Label ThongBao = new()
        { AutoSize = true, ForeColor = Color.Firebrick, MaximumSize = new Size(760, 0) };
    private readonly Panel _noiDung = new() { Dock = DockStyle.Fill, Padding = new Padding(18) };
    private readonly FlowLayoutPanel _checksumActions = new(){Dock = DockStyle.Bottom,AutoSize=true,WrapContents=false};
    private readonly Panel _chonFile = new() { Dock = DockStyle.Fill };
    internal readonly TextBox ThongTin = new() { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, BorderStyle = BorderStyle.None, BackColor = SystemColors.Control, ScrollBars=ScrollBars.Vertical };
    internal readonly Panel TuongTu = new() { Dock = DockStyle.Fill, Visible = false };
    internal readonly Label DemTuongTu = new() { AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(8, 0, 0, 0) };
    internal readonly ListView DsTuongTu = new()
        { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false };
    internal readonly ListView DsVersion = new()
        { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false };
    internal readonly CheckBox NutVersions = new() { Appearance = Appearance.Button, AutoSize = true, Checked = true, Anchor = AnchorStyles.Right };
    internal readonly ComboBox ChonMin = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 60, Anchor = AnchorStyles.Right };
    internal readonly Button NutMu = new() { AutoSize = true, Enabled = false, Anchor = AnchorStyles.Left };
    internal readonly Button NutCaiDat = new() { AutoSize = true, Enabled = false, Anchor = AnchorStyles.Right };
    internal readonly Label ChuTrong = new() { AutoSize = true, BackColor = SystemColors.Window, ForeColor = SystemColors.ControlText };
    /// <summary>
    /// Shown by ChuTrong in the middle of DsTuongTu only while the similar list has no rows, as
    /// DatChuTrong decides.
    /// </summary>
    internal const string CAU_KHONG_THAY = "Change to All clients, my resellers or all resellers.";
    internal readonly RadioButton ChonBoQua = new() { AutoSize = true };
    internal readonly RadioButton ChonMoCu = new() { AutoSize = true };
    internal readonly RadioButton ChonThanhVersion = new() { AutoSize = true, Enabled = false };
    internal readonly RadioButton ChonNhanDuLieu = new() { AutoSize = true, Enabled = false };
    internal readonly FileIdentityView NhanDang = new();
    internal readonly Panel PropertiesPage = new() { Dock = DockStyle.Fill, AutoScroll = true };
    /// <summary>
    /// Properties detected by the last successful read; the embedded editor on page 6 is built from
    /// them and ImportedProperties falls back to them when no editor exists.
    /// </summary>
    private OlsThuocTinh? _properties;
    /// <summary>
    /// Key of the read that produced _properties, in the form path|type|hash|layout; when a new
    /// read yields a different key, the editor is disposed and rebuilt, otherwise edits survive
    /// Back and Next.
    /// </summary>
    private string? _propertiesSource;
    private readonly Label _tieuDe = new() { Dock = DockStyle.Top, Height = 44, ForeColor = Color.FromArgb(30, 144, 216) };
    /// <summary>
    /// One clickable label per page, indexed like TrangHien; HienTrang colours the current one.
    /// </summary>
    private readonly Label[] _buoc = new Label[7];
    private readonly ToolTip _tip = new();
    private readonly Font _fontTieuDe;
    /// <summary>
    /// True when the dialog was opened from a drop: page 0 is hidden and DenTrang will not go below
    /// page 1 until VeChonFile turns it off for the rest of the dialog's life.
    /// </summary>
    private bool _tuKeoTha;
    /// <summary>
    /// Static, so the last listed folder carries over to the next wizard opened in the same process
    /// and becomes its start folder when no file is given.
    /// </summary>
    private static string? _thuMucCu;
    /// <summary>
    /// Passed as-is to HopTimChecksum.Hien by both the checksum button and HoiTimChecksum.
    /// </summary>
    internal Func<HopTimChecksum, DialogResult>? HopTimChecksumThay;
    /// <summary>
    /// Current page, 0 to 6; set by DenTrang, NhanFile and VeChonFile, each followed by HienTrang.
    /// </summary>
    internal int TrangHien { get; private set; }
    private readonly IWorkbench? _nen;
    /// <summary>
    /// Optional reader used in place of MapEditorForm.DocAnhNhapDuAn, except when the data is to be
    /// merged into one block.
    /// </summary>
    private readonly Func<string, LoadedImage>? _docAnh;
    /// <summary>
    /// Path, format and area layout of the last successful read; DenTrang compares the first two
    /// with the path box and format box to decide whether leaving page 0 needs a fresh read.
    /// </summary>
    private string? _fileDaDoc;
    private LoaiFile _loaiDaDoc;
    private CachGhepVung? _cachGhepDaDoc;
    /// <summary>
    /// When set, HoiCachGhep calls this instead of showing a task dialog.
    /// </summary>
    private readonly Func<MapEditorForm.ChonGhepVung>? _hoiCachGhepThay;
    /// <summary>
    /// Cleared whenever the path text or format changes, so any later move off page 0 triggers a
    /// new read.
    /// </summary>
    internal LoadedImage? Anh { get; private set; }
    /// <summary>
    /// Message of the last failed folder listing or file read; null after a successful read or a
    /// path edit.
    /// </summary>
    internal string? LoiDoc { get; private set; }
    /// <summary>
    /// Surrounding spaces are trimmed first, then quotes, so a pasted value such as
    /// "C:\data\a.bin"  becomes C:\data\a.bin.
    /// </summary>
    internal string TepChon => DuongDan.Text.Trim().Trim('"');
    /// <summary>
    /// The extra "All files (*.*)" entry carries the tuning-file format, so choosing it reports
    /// TuningFile here.
    /// </summary>
    internal SolbeVel.DinhDang.LoaiFile LoaiChon => ((LuaChon)DinhDang.SelectedItem!).DinhDang.Loai;
    /// <summary>
    /// Full path of the folder last listed successfully by MoThuMuc; the parent button and the
    /// Browse dialog start from it.
    /// </summary>
    internal string? ThuMucHien { get; private set; }
    /// <summary>Similarity wizard choice: ignore the similar projects, or open the highlighted one.</summary>
    internal LuaChonTuongTu KetQuaTuongTu => ChonMoCu.Checked && DuAnCuChon != null
        ? LuaChonTuongTu.MoDuAnCu
        : LuaChonTuongTu.BoQua;
    /// <summary>
    /// Store path kept in the Tag of the single highlighted similar row; null when no row or more
    /// than one row is selected.
    /// </summary>
    internal string? DuAnCuChon => DsTuongTu.SelectedItems.Count == 1
        ? DsTuongTu.SelectedItems[0].Tag as string : null;

    /// <summary>The present map versions the import matches exactly (bit for bit copy): MIROVIA Tune greets
    /// them with "Proceeding makes no sense" — trang Similar per the MIROVIA Tune import dialog.</summary>
    internal IReadOnlyList<KhoProject.MucKho> GiongHet => _giongHet;
    /// <summary>
    /// Rows currently listed on the similar page: exact copies plus the projects at or above the
    /// chosen minimum, in the order XepTrangSimilar returns.
    /// </summary>
    internal IReadOnlyList<(KhoProject.MucKho Muc, SoSanh.KetQuaGiong Ket)> DongTuongTu => _dongTuongTu;
    internal HopThuocTinhDuAn? PropertiesEditor { get; private set; }
    /// <summary>
    /// Uses the edited properties when page 6 built an editor, otherwise the detected ones, and
    /// passes either through ImportProjectProperties.Copy.
    /// </summary>
    internal OlsThuocTinh ImportedProperties => ImportProjectProperties.Copy(PropertiesEditor?.EditedProperties ?? _properties);
    /// <summary>
    /// True from the moment a read starts until XongDoc finishes; navigation, NhanFile and new
    /// reads are refused meanwhile.
    /// </summary>
    internal bool DangDoc { get; private set; }
    /// <summary>
    /// SHA-256 of the source bytes as uppercase hex, 64 characters, set only by a successful read
    /// and cleared on failure.
    /// </summary>
    internal string? SourceHash { get; private set; }
    private List<KhoProject.MucKho> _giongHet = new();
    /// <summary>
    /// Complete, unfiltered search result; changing the minimum refilters it through DienTuongTu
    /// without searching the store again.
    /// </summary>
    private List<(KhoProject.MucKho Muc, SoSanh.KetQuaGiong Ket)> _ketQuaTim = new();
    private List<(KhoProject.MucKho Muc, SoSanh.KetQuaGiong Ket)> _dongTuongTu = new();
    /// <summary>
    /// Case-insensitive lookup from store path to entry, filled with the listed rows, so NapVersion
    /// can find the versions of the highlighted row.
    /// </summary>
    private readonly Dictionary<string, KhoProject.MucKho> _mucTheoDuong = new(StringComparer.OrdinalIgnoreCase);
    // The search is keyed to the data it ran for: the project list lists exact copies
    // first, so "Next" can't be trusted to know whether there is anything to review — it
    // re-runs the search lazily once a different data area is in the box.
    private (string? Duong, SolbeVel.DinhDang.LoaiFile Loai, string? Hash, CachGhepVung? CachGhep)? _tuongTuCua;
    /// <summary>
    /// Set when page 3 is shown with data loaded and cleared by each new search; XongDaDoc treats
    /// the similarity choice as valid only while it is set for the current data.
    /// </summary>
    private bool _daXemTuongTu;
    /// <summary>
    /// While true, a fresh search does not preselect "open the selected project" even if exact
    /// copies exist, because the user reviewed the previous data rather than this one.
    /// </summary>
    private bool _tuongTuCanChonLai;
    /// <summary>
    /// Page shown by the previous HienTrang call, starting at -1, so the checksum finder prompt
    /// appears only when entering page 4 and not on every refresh of it.
    /// </summary>
    int _trangVuaHien=-1;

    /// <summary>
    /// Identity of the data the wizard holds. Two reads match only if path, format, source hash and
    /// area layout all match, which tuple equality checks member by member.
    /// </summary>
    private (string? Duong, SolbeVel.DinhDang.LoaiFile Loai, string? Hash, CachGhepVung? CachGhep) DanhTinhNguon
        => (TepChon, LoaiChon, SourceHash, _cachGhepDaDoc);

    /// <summary>
    /// Returns the Vietnamese text when the app language is Vietnamese, else the English one.
    /// </summary>
    private static string T(string en, string vi) => BeltaNix.App.UiLanguage.Vietnamese ? vi : en;

    /// <summary>
    /// A given file preselects its folder and path. Together with tuKeoTha it also jumps straight
    /// to page 1, which triggers the read.
    /// </summary>
    internal HopNhapDuAn(string? file = null, bool tuKeoTha = false, IWorkbench? nen = null,
        Func<string, LoadedImage>? docAnh = null, Func<MapEditorForm.ChonGhepVung>? hoiCachGhepThay = null)
    {
        _nen = nen;
        _docAnh = docAnh;
        _hoiCachGhepThay = hoiCachGhepThay;
        _tuKeoTha = tuKeoTha;
        Text = T("Import-Wizard: New project", "Nhập file: Dự án mới");
        Font = Ui.Body;
        // Owned by this form and released in Dispose, since the title label does not dispose a
        // font it was handed.
        _fontTieuDe = new Font(Font.FontFamily, Font.Size * 1.6f);
        _tieuDe.Font = _fontTieuDe;
        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = false;
        MinimizeBox = false;
        ClientSize = new Size(1080, 680);
        MinimumSize = new Size(860, 580);

        // Page navigation on the left, page content on the right, navigation buttons at bottom right.
        var khung = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 2
        };
        khung.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 195));
        khung.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        khung.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        khung.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));
        var dan = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(139, 200, 247), Padding = new Padding(12, 20, 8, 8) };
        string[] nhan = { "File(s)", "Welcome", "Information", "Similar",
            "Checksum", "Found Properties", "Properties" };
        string[] nhanVi = { "File", "Chuẩn bị", "Thông tin", "Tương tự",
            "Checksum", "Thuộc tính tìm được", "Thuộc tính" };
        // Labels docked to the top stack with the last one added on top, so adding pages 6 down to
        // 0 lists page 0 first; k copies i because the click lambdas would otherwise all share one
        // loop variable.
        for (int i = 6; i >= 0; i--)
        {
            int k = i;
            var nhanTrang = new Label { Text = T(nhan[i], nhanVi[i]), Dock = DockStyle.Top, Height = 28, Padding = new Padding(10, 5, 0, 0), Cursor = Cursors.Hand };
            nhanTrang.Click += (_, _) => DenTrang(k);
            _buoc[i] = nhanTrang;
            dan.Controls.Add(nhanTrang);
        }
        // A dropped file skips the file page, so its step label is hidden until VeChonFile brings
        // it back.
        if (_tuKeoTha) _buoc[0].Visible = false;
        khung.Controls.Add(dan, 0, 0);
        khung.SetRowSpan(dan, 2);
        khung.Controls.Add(_noiDung, 1, 0);

        // Page 0: file picker — a path box, folder tree and file list built into the page.
        // (Page contents live on _noiDung; the file picker fills the page.)
        _noiDung.Controls.Add(_chonFile);
        // All page panels overlap inside _noiDung and HienTrang shows only those of the current
        // page.
        _noiDung.Controls.Add(ThongTin);
        _noiDung.Controls.Add(NhanDang);
        _noiDung.Controls.Add(PropertiesPage);
        _noiDung.Controls.Add(TuongTu);
        var nutMở=new Button{Text=T("Checksum module / Buy…","Module checksum / Mua…"),AutoSize=true};
        // Opens the checksum finder on the unmodified data when Original is set, otherwise on
        // Image; it does nothing before a file has been read.
        nutMở.Click+=(_,_)=>{if(Anh!=null)HopTimChecksum.Hien(this,Anh.Original??Anh.Image,HopTimChecksumThay,null,Anh,true);};
        _checksumActions.Controls.Add(nutMở);
        _noiDung.Controls.Add(_checksumActions);
        // Added last, so docking lays out the title first and it keeps the top strip above the
        // filled page panels.
        _noiDung.Controls.Add(_tieuDe);
        DungTrangTuongTu();

        var thanhNut = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.RightToLeft,
            Padding = new Padding(8, 10, 10, 8),
            WrapContents = false
        };
        XongNgay.Text = T("Finish immediately", "Hoàn tất ngay");
        XongNgay.Width = 146;
        Huy.Text = T("Cancel", "Hủy");
        Huy.DialogResult = DialogResult.Cancel;
        Lui.Width = Huy.Width = Toi.Width = 88;
        Lui.Text = T("< &Back", "< &Quay lại");
        // The bar flows right to left, so the first button added sits at the far right: the bar
        // reads Back, Next, Cancel, Finish immediately from left to right.
        foreach (var nut in new[] { XongNgay, Huy, Toi, Lui })
        {
            nut.Height = 28;
            thanhNut.Controls.Add(nut);
        }

        khung.Controls.Add(thanhNut, 1, 1);
        Controls.Add(khung);
        CancelButton = Huy;
        // Enter anywhere in the wizard presses Next, which becomes Finish on page 6.
        AcceptButton = Toi;
        Lui.Click += (_, _) => DenTrang(TrangHien - 1);
        // On the last page Next finishes; on the others it advances one page through DenTrang,
        // which may read the file first.
        Toi.Click += (_, _) =>
        {
            if (TrangHien == 6) Xong();
            else DenTrang(TrangHien + 1);
        };
        XongNgay.Click += (_, _) => Xong();

        var khungFile = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 5
        };
        khungFile.RowStyles.Add(new RowStyle(SizeType.Absolute,32));
        khungFile.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        khungFile.RowStyles.Add(new RowStyle(SizeType.Absolute, 31));
        khungFile.RowStyles.Add(new RowStyle(SizeType.Absolute, 31));
        khungFile.RowStyles.Add(new RowStyle());

        var duongChoFile = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            WrapContents = false,
            Margin = new Padding(0)
        };
        var nutChaDay = new Button { Text = "↑", Width = 34, Height = 26 };
        _tip.SetToolTip(nutChaDay, T("Parent folder", "Thư mục cha"));
        nutChaDay.Click += (_, _) =>
        {
            // At a drive root GetParent returns null, so the same root is simply listed again.
            if (ThuMucHien != null) MoThuMuc(Directory.GetParent(ThuMucHien)?.FullName ?? ThuMucHien);
        };
        duongChoFile.Controls.Add(nutChaDay);
        var nutDesktop = new Button { Text = "Desktop", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Height = 26 };
        nutDesktop.Click += (_, _) => MoThuMuc(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
        duongChoFile.Controls.Add(nutDesktop);
        var nutDuyet = new Button { Text = T("Browse…", "Duyệt…"), AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Height = 26 };
        nutDuyet.Click += (_, _) =>
        {
            using var hop = new OpenFileDialog
            {
                Filter = "All files (*.*)|*.*",
                InitialDirectory = ThuMucHien
            };
            // The picked file is shown on page 0 with its folder listed; reading waits until the
            // user moves on.
            if (hop.ShowDialog(this) == DialogResult.OK) NhanFile(hop.FileName);
        };
        duongChoFile.Controls.Add(nutDuyet);
        khungFile.Controls.Add(duongChoFile, 0, 0);
        var tachCay = new DpiSplitContainer
        {
            Dock = DockStyle.Fill,
            Width = 800,
            SplitterDistance = 245
        };
        tachCay.Panel1.Controls.Add(ThuMuc);
        tachCay.Panel2.Controls.Add(Tep);
        khungFile.Controls.Add(tachCay, 0, 1);
        Tep.Columns.Add(T("Name", "Tên"), Ui.Dp(this, 255));
        Tep.Columns.Add(T("Size", "Kích thước"), Ui.Dp(this, 92), HorizontalAlignment.Right);
        Tep.Columns.Add(T("Type", "Loại"), Ui.Dp(this, 85));
        Tep.Columns.Add(T("Modified", "Ngày sửa"), Ui.Dp(this, 145));
        khungFile.Controls.Add(DuongDan, 0, 2);
        khungFile.Controls.Add(DinhDang, 0, 3);
        khungFile.Controls.Add(ThongBao, 0, 4);
        _chonFile.Controls.Add(khungFile);
        // One entry per known format, with two display names replaced; formats without a reader
        // stay listable but are marked, and CapNhatNut blocks Next for them.
        foreach (var dd in DanhSachDinhDang.TatCa)
        {
            string tenLoai = dd.Loai == LoaiFile.TuningFile ? "Tuning files" :
                dd.Loai == LoaiFile.FileNhiPhan ? "Binary file (*.*)" :
                dd.Ten;
            DinhDang.Items.Add(new LuaChon
                { DinhDang = dd, Ten = tenLoai + (dd.CoBoDoc ? "" : T(" — unavailable", " — chưa hỗ trợ")) });
        }
        // Inserted at index 1 so index 0 keeps its meaning in MoThuMuc's filter; this entry
        // carries the tuning-file format, which the filter treats as showing every file.
        DinhDang.Items.Insert(1, new LuaChon
        {
            DinhDang = DanhSachDinhDang.Cua(LoaiFile.TuningFile),
            Ten = "All files (*.*)"
        });
        DinhDang.SelectedIndex = 0;
        // A different format may read the same file differently: the loaded data is dropped and
        // the current folder is relisted under the new extension filter.
        DinhDang.SelectedIndexChanged += (_, _) =>
        {
            Anh = null;
            if (ThuMucHien != null) MoThuMuc(ThuMucHien);
            CapNhatNut();
        };
        // Any edit of the path drops the loaded data, so the next move off page 0 reads the file
        // again.
        DuongDan.TextChanged += (_, _) =>
        {
            Anh = null;
            LoiDoc = null;
            CapNhatNut();
        };
        // Enter on a folder path lists that folder; on anything else it tries to move to page 1,
        // which reads the file and stays on page 0 if that fails.
        DuongDan.KeyDown += (_, e) =>
        {
            if (e.KeyCode != Keys.Enter) return;
            e.SuppressKeyPress = true;
            if (Directory.Exists(TepChon)) MoThuMuc(TepChon);
            else DenTrang(1);
        };
        // Only file rows fill the path box; a folder row fails File.Exists and leaves the text
        // alone.
        Tep.SelectedIndexChanged += (_, _) =>
        {
            if (Tep.SelectedItems.Count == 1 && File.Exists(Tep.SelectedItems[0].Tag as string))
                DuongDan.Text = (string)Tep.SelectedItems[0].Tag!;
        };
        // Double-clicking a folder opens it; double-clicking a file loads it and moves straight to
        // page 1.
        Tep.DoubleClick += (_, _) =>
        {
            if (Tep.SelectedItems.Count != 1) return;
            string duong = (string)Tep.SelectedItems[0].Tag!;
            if (Directory.Exists(duong)) MoThuMuc(duong);
            else
            {
                NhanFile(duong);
                DenTrang(1);
            }
        };
        // Subfolders are loaded only when a node is first expanded, which keeps drive roots quick
        // to show.
        ThuMuc.BeforeExpand += (_, e) => NapNhanh(e.Node!);
        ThuMuc.AfterSelect += (_, e) =>
        {
            if (e.Node!.Tag is string duong) MoThuMuc(duong);
        };
        // Roots are the desktop, the documents folder and every drive, each with a placeholder
        // child so the expand arrow appears.
        ThemGoc(T("Desktop", "Desktop"), Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
        ThemGoc(T("Documents", "Tài liệu"), Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments));
        foreach (var o in DriveInfo.GetDrives()) ThemGoc(o.Name, o.Name);
        // Hooks drag and drop onto the form and every control that exists at this point,
        // recursively.
        GanTha(this);

        // Start folder: the given file's folder, else the remembered folder if it still exists,
        // else the desktop; Directory.Exists is false for a null path.
        MoThuMuc(!string.IsNullOrEmpty(file)
            ? Path.GetDirectoryName(Path.GetFullPath(file))!
            : (Directory.Exists(_thuMucCu) ? _thuMucCu! : Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)));
        if (!string.IsNullOrEmpty(file)) DuongDan.Text = file;
        AutoScaleDimensions=new SizeF(96,96); // scale with the screen DPI (project convention)
        AutoScaleMode = AutoScaleMode.Dpi;
        HienTrang();
        // A dropped file goes straight to reading instead of waiting on the hidden file page.
        if (_tuKeoTha && !string.IsNullOrEmpty(file)) DenTrang(1);
    }

    /// <summary>
    /// Builds page 3: a header row with client button, counts, minimum similarity, versions toggle
    /// and settings, then the project list beside the versions list, then the four choice buttons.
    /// </summary>
    private void DungTrangTuongTu()
    {
        var goc = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3 };
        goc.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        goc.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        goc.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        var cacNut = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            AutoSize = true,
            ColumnCount = 6,
            RowCount = 1,
            Margin = new Padding(0, 0, 0, 4)
        };
        cacNut.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        cacNut.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // Column 1 takes all spare width, which pushes the minimum label, the minimum box and the
        // two buttons to the right edge.
        for (int i = 0; i < 4; i++) cacNut.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        NutMu.Text = T("Client", "Client");
        _tip.SetToolTip(NutMu, T("Choose the client to search in — MIROVIA Tune has one client (Default).",
            "Chọn client để tìm — MIROVIA Tune chỉ có một client (Default)."));
        DemTuongTu.Font = new Font(Font, FontStyle.Bold);
        var nhanMin = new Label { Text = "Min.", AutoSize = true, Anchor = AnchorStyles.Right };
        // Nine items, 10% to 90%; item i stands for (i + 1) * 10 percent.
        for (int phanTram = 10; phanTram <= 90; phanTram += 10) ChonMin.Items.Add(phanTram + "%");
        ChonMin.SelectedIndex = ChiSoMin(KhoProject.MinTuongTu);
        _tip.SetToolTip(ChonMin, T("Minimum similarity (% (Data area)) of the similar projects listed — the same level as in Project > Find similar projects.",
            "Độ giống tối thiểu (% (Data area)) của project tương tự được liệt kê — cùng mức với Project > Find similar projects."));
        // The chosen minimum is written back to KhoProject.MinTuongTu and the list is refiltered
        // from the stored result, keeping the current highlight; the -1 index seen while items
        // change is ignored.
        ChonMin.SelectedIndexChanged += (_, _) =>
        {
            if (ChonMin.SelectedIndex < 0) return;
            KhoProject.MinTuongTu = (ChonMin.SelectedIndex + 1) * 10;
            DienTuongTu(false);
        };
        NutVersions.Text = "Versions";
        // Hides or shows the versions list beside the project list.
        NutVersions.CheckedChanged += (_, _) => DsVersion.Visible = NutVersions.Checked;
        NutCaiDat.Text = "⚙";
        _tip.SetToolTip(NutCaiDat, T("Settings of the similar search — not available in MIROVIA Tune yet.",
            "Cài đặt tìm tương tự — MIROVIA Tune chưa có."));
        cacNut.Controls.Add(NutMu, 0, 0);
        cacNut.Controls.Add(DemTuongTu, 1, 0);
        cacNut.Controls.Add(nhanMin, 2, 0);
        cacNut.Controls.Add(ChonMin, 3, 0);
        cacNut.Controls.Add(NutVersions, 4, 0);
        cacNut.Controls.Add(NutCaiDat, 5, 0);
        goc.Controls.Add(cacNut, 0, 0);
        var hangBang = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 1,
            Margin = new Padding(0)
        };
        hangBang.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 70));
        hangBang.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 30));
        // Fixed widths from RongCotPhanTram, so the percentage columns do not change size when the
        // minimum changes.
        DsTuongTu.Columns.Add("% (Project)", RongCotPhanTram(Font, false));
        DsTuongTu.Columns.Add("% (Data area)", RongCotPhanTram(Font, true));
        DsTuongTu.Columns.Add("Version", Ui.Dp(this, 120));
        // Store columns follow; ProjectSize and Maps get narrower columns and ProjectSize is
        // right-aligned like a number.
        foreach (var cot in KhoProject.COT_PROJECT)
            DsTuongTu.Columns.Add(cot.Ten, Ui.Dp(this, cot.TenTruong == "ProjectSize" || cot.TenTruong == "Maps" ? 80 : 120),
                cot.TenTruong == "ProjectSize" ? HorizontalAlignment.Right : HorizontalAlignment.Left);
        ChuTrong.Text = CAU_KHONG_THAY;
        _tip.SetToolTip(ChuTrong, T("MIROVIA Tune has one client (Default) and no reseller stores.",
            "MIROVIA Tune chỉ có một client (Default) và không có kho reseller."));
        // The hint is a child of the list itself, so it sits over the empty list area; DatChuTrong
        // recentres it on every resize.
        DsTuongTu.Controls.Add(ChuTrong);
        DsTuongTu.Resize += (_, _) => DatChuTrong();
        DsVersion.Columns.Add("Version", Ui.Dp(this, 180));
        DsVersion.Columns.Add("Checksum status", Ui.Dp(this, 60));
        DsVersion.Columns.Add("Credits", Ui.Dp(this, 60));
        hangBang.Controls.Add(DsTuongTu, 0, 0);
        hangBang.Controls.Add(DsVersion, 1, 0);
        goc.Controls.Add(hangBang, 0, 1);
        var cacChon = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoSize = true,
            Margin = new Padding(0, 8, 0, 0)
        };
        ChonBoQua.Text = "Ignore similar projects and continue";
        ChonMoCu.Text = "Cancel import and open the project selected above";
        ChonThanhVersion.Text = "Open project selected above and use this import file as version";
        ChonNhanDuLieu.Text = "Continue import and accept data from the project select above (recommended):";
        string chuaLamVersion = T("Not available in MIROVIA Tune yet.",
            "MIROVIA Tune chưa làm lựa chọn này.");
        _tip.SetToolTip(ChonThanhVersion, chuaLamVersion);
        _tip.SetToolTip(ChonNhanDuLieu, chuaLamVersion);
        foreach (var chon in new[] { ChonBoQua, ChonMoCu, ChonThanhVersion, ChonNhanDuLieu })
            cacChon.Controls.Add(chon);
        goc.Controls.Add(cacChon, 0, 2);
        TuongTu.Controls.Add(goc);
        // "Open the selected project" needs exactly one highlighted row; losing it falls back to
        // ignoring, and the versions list follows the highlight.
        DsTuongTu.SelectedIndexChanged += (_, _) =>
        {
            ChonMoCu.Enabled = DsTuongTu.SelectedItems.Count == 1;
            if (!ChonMoCu.Enabled && ChonMoCu.Checked) ChonBoQua.Checked = true;
            NapVersion();
        };
    }

    // The hint sits in the middle of a projects list that scrolls from the top: letting it
    // travel with the scroll looks buggy, so it stays put — an invisible child control never
    // scrolls, and it is only shown while the list has no rows.
    private void DatChuTrong()
    {
        // Centred in the client area: a 600-wide list and a 300-wide hint give x = 150; when the
        // hint is wider than the list, Max keeps it at the left edge instead of a negative offset.
        ChuTrong.Visible = DsTuongTu.Items.Count == 0;
        ChuTrong.Location = new Point(
            Math.Max(0, (DsTuongTu.ClientSize.Width - ChuTrong.Width) / 2),
            Math.Max(0, (DsTuongTu.ClientSize.Height - ChuTrong.Height) / 2));
    }

    /// <summary>Fills the Versions list for the highlighted project — the firmware
    /// versions it holds, with the checksum-status and credits columns shown as n/a
    /// (MIROVIA Tune keeps neither).</summary>
    private void NapVersion()
    {
        // The list is left empty when no single row is highlighted, when its path is not in
        // _mucTheoDuong, or when the entry has no version names.
        DsVersion.BeginUpdate();
        DsVersion.Items.Clear();
        if (DuAnCuChon != null && _mucTheoDuong.TryGetValue(DuAnCuChon, out var muc) && muc.TenVersion != null)
            foreach (string version in muc.TenVersion)
                DsVersion.Items.Add(new ListViewItem(new[] { version, "n/a", "n/a" }));
        DsVersion.EndUpdate();
    }

    /// <summary>Index of a similarity percentage in the 10..90 drop-down (clamped).</summary>
    internal static int ChiSoMin(int phanTram) => Math.Clamp(phanTram / 10 - 1, 0, 8);

    /// <summary>Fixed width of a similarity column: the header fits and so does the widest
    /// value the column can show ("100% in element: ?"), whatever the setting — so the
    /// columns never resize when the minimum changes.</summary>
    internal static int RongCotPhanTram(Font f, bool duLieu) =>
        Math.Max(duLieu ? 130 : 80, TextRenderer.MeasureText(duLieu ? "100% in element: ?" : "% (Project)", f).Width + 16);

    /// <summary>Searches the present projects for ones the import is similar to
    /// (Project > Find similar projects — the same scoring), keeping the exact matches
    /// for the "proceeding makes no sense" prompt and filling the project list — %,
    /// versions and data-area attributes — at the configured minimum similarity.</summary>
    internal void NapTuongTu()
    {
        // No loaded data means nothing to compare, so the list keeps what it showed before.
        if (Anh is null) return;
        var nguon = DanhTinhNguon;
        if (_tuongTuCua == nguon) return; // same data already searched — don't search twice and reset the resolution
        // Settling the export or trimming the data area changes the data behind the open
        // page: the earlier review no longer covers it, so Next searches again.
        if (_daXemTuongTu && _tuongTuCua is { } truoc && truoc.Duong == nguon.Duong && truoc.Loai == nguon.Loai)
            _tuongTuCanChonLai = true;
        _tuongTuCua = nguon;
        _daXemTuongTu = false;
        // The search compares the image's data against the store and also receives the source
        // path.
        try { _ketQuaTim = KhoProject.TimTuongTu(KhoProject.DuLieuSo(Anh), TepChon); }
        // the search only reads the store metadata — e.g. another MIROVIA Tune instance holding the
        // database file blocks it; the wizard then continues with "ignore similar projects"
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { _ketQuaTim = new(); }
        // Exact copies are kept apart because they decide the preselected choice and the Identical
        // count, whatever the minimum is.
        _giongHet = _ketQuaTim.Where(x => x.Ket.GiongHet).Select(x => x.Muc).ToList();
        DienTuongTu(true);
        // Cleared only after DienTuongTu has read it, so the suppression applies to this one fresh
        // fill.
        _tuongTuCanChonLai = false;
    }

    /// <summary>
    /// chonSan true means a fresh search: the highlight starts on the first row and the choice is
    /// preset from exact copies; false means a refilter, where the current highlight and choice are
    /// kept when possible.
    /// </summary>
    private void DienTuongTu(bool chonSan)
    {
        int min = KhoProject.MinTuongTu;
        string? giu = chonSan ? null : DuAnCuChon;
        // Exact copies are always listed; other entries only at or above the minimum. With a
        // minimum of 60, an entry at 55% is dropped, one at 60% stays and an exact copy stays
        // regardless.
        _dongTuongTu = KhoProject.XepTrangSimilar(_ketQuaTim.Where(x => x.Ket.GiongHet || x.Ket.PhanTramDuLieu >= min));
        // The Similar count leaves out exact copies, which are counted separately from _giongHet.
        int coDatToi = _dongTuongTu.Count(x => !x.Ket.GiongHet);
        // Headline: identical versions and what is left at or above the configured minimum.
        // In MIROVIA Tune everything is one client ("Default").
        DemTuongTu.Text = "Identical: " + _giongHet.Count + "     Similar: " + coDatToi + "     In: Default";
        _mucTheoDuong.Clear();
        DsTuongTu.BeginUpdate();
        DsTuongTu.Items.Clear();
        foreach (var dong in _dongTuongTu)
        {
            var muc = dong.Muc;
            var ket = dong.Ket;
            var cot = new List<string>
            {
                ket.ChuProject, ket.ChuDuLieu,
                "Original"
            };
            // Cells are project %, data-area %, the fixed version text "Original", then one value
            // per store column; the row's Tag holds the store path used by DuAnCuChon.
            foreach (var c in KhoProject.COT_PROJECT) cot.Add(KhoProject.GiaTriCot(muc, c.TenTruong));
            var it = new ListViewItem(cot.ToArray()) { Tag = muc.DuongDan };
            DsTuongTu.Items.Add(it);
            _mucTheoDuong[muc.DuongDan] = muc;
        }
        DsTuongTu.EndUpdate();
        DatChuTrong();
        // A recreated search lost its highlight: the exact copy that decides "proceeding
        // makes no sense" otherwise stays unspotted, and Next advances past the page.
        if (!DsTuongTu.IsHandleCreated) _ = DsTuongTu.Handle;
        // The previous highlight is found again by case-insensitive path; if it is gone, or this
        // is a fresh search, the first row is taken, and an empty list leaves nothing highlighted
        // and the open choice disabled.
        int keep = giu == null ? -1 : _dongTuongTu.FindIndex(x => string.Equals(x.Muc.DuongDan, giu, StringComparison.OrdinalIgnoreCase));
        if (keep < 0 && DsTuongTu.Items.Count > 0) keep = 0;
        if (keep >= 0) DsTuongTu.Items[keep].Selected = true;
        ChonMoCu.Enabled = keep >= 0;
        if (chonSan)
        {
            // Exact copies in a fresh search preselect opening the old project unless the data
            // changed after a review; every other fresh search starts at "ignore".
            if (_giongHet.Count > 0 && !_tuongTuCanChonLai) ChonMoCu.Checked = true;
            else ChonBoQua.Checked = true;
        }
        else if (!ChonMoCu.Enabled && ChonMoCu.Checked) ChonBoQua.Checked = true;
        NapVersion();
    }

    /// <summary>
    /// The "…" placeholder child has a null Tag, which is how NapNhanh tells an unloaded node from
    /// a loaded one.
    /// </summary>
    private void ThemGoc(string name, string path)
    {
        var node = ThuMuc.Nodes.Add(name);
        node.Tag = path;
        node.Nodes.Add("…");
    }

    private void NapNhanh(TreeNode node)
    {
        // Loads only when the sole child is the placeholder; a loaded node whose folder has
        // exactly one subfolder carries a path Tag and is not reloaded.
        if (node.Nodes.Count != 1 || node.Nodes[0].Tag != null) return;
        node.Nodes.Clear();
        try
        {
            foreach (var folder in new DirectoryInfo((string)node.Tag!).EnumerateDirectories().OrderBy(d => d.Name))
            {
                // Hidden, system and reparse-point folders are left out, so links and junctions
                // are not listed.
                if ((folder.Attributes & (FileAttributes.Hidden | FileAttributes.System | FileAttributes.ReparsePoint)) != 0)
                    continue;
                var childNode = node.Nodes.Add(folder.Name);
                childNode.Tag = folder.FullName;
                childNode.Nodes.Add("…");
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The node stays empty after the clear and the error message is shown under the file
            // list.
            ThongBao.Text = ex.Message;
        }
    }

    /// <summary>
    /// Lists folders first, then files, each alphabetically, under the current format filter. On
    /// success it records the folder and returns true; on an IO, access or bad-path error it shows
    /// the message, stores it in LoiDoc and returns false, leaving the last good listing and
    /// ThuMucHien unchanged.
    /// </summary>
    internal bool MoThuMuc(string path)
    {
        try
        {
            var folder = new DirectoryInfo(path);
            var entries = folder.EnumerateFileSystemInfos()
                .OrderBy(f => f is DirectoryInfo ? 0 : 1)
                .ThenBy(f => f.Name).ToArray();
            Tep.BeginUpdate();
            Tep.Items.Clear();
            foreach (var entry in entries)
            {
                bool isFolder = entry is DirectoryInfo;
                var dd = ((LuaChon)DinhDang.SelectedItem!).DinhDang;
                // Files are skipped on the first entry when no known format claims their
                // extension, or when a non-tuning, non-binary format has extensions and this one
                // is not among them; the extension is lowercased first, so A.BIN tests as .bin.
                if (!isFolder && ((DinhDang.SelectedIndex == 0
                    && !DanhSachDinhDang.TatCa.Any(x => x.Duoi.Contains(entry.Extension.ToLowerInvariant())))
                    || (dd.Loai is not (LoaiFile.TuningFile or LoaiFile.FileNhiPhan)
                    && dd.Duoi.Length != 0 && !dd.Duoi.Contains(entry.Extension.ToLowerInvariant())))) continue;
                // The size uses N0, so a 1048576-byte file reads 1,048,576 under an English
                // culture; folders show no size and the word Folder as type.
                var item = new ListViewItem(new[]
                {
                    entry.Name, isFolder ? "" : ((FileInfo)entry).Length.ToString("N0"),
                    isFolder ? T("Folder", "Thư mục") : entry.Extension, entry.LastWriteTime.ToString(System.Globalization.CultureInfo.CurrentCulture)
                }) { Tag = entry.FullName };
                Tep.Items.Add(item);
            }
            Tep.EndUpdate();
            ThuMucHien = folder.FullName;
            // The static copy outlives this dialog so the next wizard starts in the same folder.
            _thuMucCu = folder.FullName;
            _tip.SetToolTip(Tep, folder.FullName);
            ThongBao.Text = folder.FullName;
            ThongBao.ForeColor = SystemColors.GrayText;
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            LoiDoc = ex.Message;
            ThongBao.Text = ex.Message;
            ThongBao.ForeColor = Color.Firebrick;
            return false;
        }
    }

    /// <summary>
    /// The drop target is accepted only for a copy of exactly one existing file; several files or a
    /// folder show the no-drop cursor. The drop handler re-checks the count and NhanFile re-checks
    /// that the file exists.
    /// </summary>
    private void GanTha(Control c)
    {
        c.AllowDrop = true;
        c.DragEnter += (_, e) =>
        {
            e.Effect = e.AllowedEffect.HasFlag(DragDropEffects.Copy)
                       && e.Data?.GetData(DataFormats.FileDrop) is string[] { Length: 1 } dd && File.Exists(dd[0])
                ? DragDropEffects.Copy : DragDropEffects.None;
        };
        c.DragDrop += (_, e) =>
        {
            if (e.Data?.GetData(DataFormats.FileDrop) is string[] { Length: 1 } dd) NhanFile(dd[0]);
        };
        foreach (Control child in c.Controls) GanTha(child);
    }

    /// <summary>
    /// Ignored while a read runs or when the file no longer exists; otherwise lists its folder,
    /// fills the path box, which drops any loaded data, and returns to page 0 so the user confirms
    /// with Next.
    /// </summary>
    internal void NhanFile(string path)
    {
        if (DangDoc || !File.Exists(path)) return;
        MoThuMuc(Path.GetDirectoryName(Path.GetFullPath(path))!);
        DuongDan.Text = path;
        TrangHien = 0;
        HienTrang();
    }

    /// <summary>Picks the file format by its display name (or container extension name).</summary>
    internal void ChonTheoTen(string name)
    {
        DinhDang.SelectedItem = DinhDang.Items.Cast<LuaChon>()
            .First(x => x.DinhDang.Ten == name || x.Ten == name);
    }

    /// <summary>
    /// While a read runs, Back, Next and Finish immediately are all disabled and Cancel stays
    /// usable.
    /// </summary>
    private void CapNhatNut()
    {
        if (DangDoc)
        {
            XongNgay.Enabled = Lui.Enabled = Toi.Enabled = false;
            return;
        }
        if (DinhDang.SelectedItem is not LuaChon luaChon) return;
        // Next and Finish immediately need a format with a reader and a path that exists as a
        // file.
        bool cocoBo = luaChon.DinhDang.CoBoDoc && File.Exists(TepChon);
        XongNgay.Enabled = Toi.Enabled = cocoBo;
        // Back is enabled only above the lowest reachable page, which is page 1 in drop mode.
        Lui.Enabled = TrangHien > (_tuKeoTha ? 1 : 0);
        Toi.Text = TrangHien == 6 ? T("&Finish", "&Hoàn tất") : T("&Next >", "&Tiếp >");
        if (!luaChon.DinhDang.CoBoDoc)
        {
            ThongBao.Text = T("No reader is available for this format.", "Chưa có bộ đọc cho định dạng này.");
            ThongBao.ForeColor = Color.Firebrick;
        }
    }

    /// <summary>
    /// Returns true only if the read finished and succeeded before DocFileTiep returned, as it does
    /// on the inline path; it also returns false when no read started at all.
    /// </summary>
    internal bool DocFile()
    {
        bool ok = false;
        DocFileTiep(xong => ok = xong);
        return ok;
    }

    // Back to the file pick: the first page becomes reachable again.
    private void VeChonFile()
    {
        // Drop mode ends for good, so page 0 and its step label stay reachable afterwards.
        _tuKeoTha = false;
        _buoc[0].Visible = true;
        TrangHien = 0;
        HienTrang();
    }

    /// <summary>Asks what to do when the file holds several separated data areas: each
    /// area in its own element, or all areas merged into one block. Cancel abandons the file.</summary>
    private CachGhepVung? HoiCachGhep()
    {
        // The substitute's answers map to the same two layouts; any other answer counts as Cancel.
        if (_hoiCachGhepThay != null)
            return _hoiCachGhepThay() switch
            {
                MapEditorForm.ChonGhepVung.AsElements => CachGhepVung.TungVung,
                MapEditorForm.ChonGhepVung.MotKhoi => CachGhepVung.MotKhoi,
                _ => null
            };

        var tungVung = new TaskDialogCommandLinkButton(T("As elements", "Theo từng element"), null, true, true);
        var motKhoi = new TaskDialogCommandLinkButton(T("Force data into a single block", "Ghép dữ liệu thành một khối"),
            T("Recommended", "Khuyến nghị"), true, true);
        var trang = new TaskDialogPage
        {
            Caption = "MIROVIA Tune",
            Heading = T("The file contains several separated areas. How do you want to import them?",
                "File chứa nhiều vùng rời. Bạn muốn nhập các vùng này theo cách nào?"),
            Buttons = { tungVung, motKhoi, TaskDialogButton.Cancel },
            DefaultButton = motKhoi,
            AllowCancel = true,
        };
        // Merging into one block is the default button; Cancel or closing the dialog returns null,
        // which XongDoc treats as abandoning the file.
        var chon = TaskDialog.ShowDialog(this, trang);
        if (chon == tungVung) return CachGhepVung.TungVung;
        if (chon == motKhoi) return CachGhepVung.MotKhoi;
        return null;
    }

    /// <summary>Reads the firmware and detects the project properties off the UI thread;
    /// the work runs on the workbench worker (modal progress) when available, and the
    /// controls stay disabled while it runs.</summary>
    private void DocFileTiep(Action<bool> xong)
    {
        if (DangDoc || IsDisposed || Disposing || DialogResult == DialogResult.Cancel) return;
        string path = TepChon;
        var loai = LoaiChon;
        bool coBoDoc = ((LuaChon)DinhDang.SelectedItem!).DinhDang.CoBoDoc;
        var doc = _docAnh;
        // A layout chosen earlier is only reused for the same path and format, and Doc reuses it
        // only if the hash also comes out unchanged.
        var cachDaDoc = path == _fileDaDoc && loai == _loaiDaDoc ? _cachGhepDaDoc : null;
        var hashDaDoc = SourceHash;
        string khongCo = T("No reader is available for this format.", "Chưa có bộ đọc cho định dạng này.");
        string chiDinhNghia = T("Open the ECU binary first, then import its map definitions.",
            "Mở BIN trước, sau đó nhập định nghĩa map vào project.");
        string rong = T("The file contains no ECU data.", "File không có dữ liệu ECU.");
        LoadedImage? anh = null;
        Exception? loi = null;
        string? sourceHash=null;
        CachGhepVung? cach = null;
        OlsThuocTinh? detected = null;
        // Runs on the worker, or inline when there is no workbench. It writes its results only
        // into the locals above and records any exception in loi instead of throwing. A later call
        // passes the chosen layout and the hash of the first pass.
        void Doc(CachGhepVung? chon = null, string? hashCanGhep = null)
        {
            try
            {
                if (!coBoDoc) throw new InvalidOperationException(khongCo);
                // Definition and script files are refused with a message asking for the binary
                // first.
                if (new[] { ".kp", ".a2l", ".dam", ".ecfg", ".winolsskript" }.Contains(Path.GetExtension(path).ToLowerInvariant()))
                    throw new InvalidDataException(chiDinhNghia);
                // The file stays open (read-shared) while it is hashed and read,
                // so it cannot be swapped in between.
                using var chot = hashCanGhep == null ? File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read)
                    : ImportProjectProperties.MoNguonDaKiem(path, hashCanGhep);
                // The hash is taken from the stream held open for the whole read; when a hash is
                // passed in, it is reused rather than computed again.
                sourceHash = hashCanGhep ?? Convert.ToHexString(SHA256.HashData(chot));
                // Layout: an explicit choice wins, else the previously chosen layout when the
                // bytes hash the same, else null, which lets XongDoc ask.
                cach = chon ?? (sourceHash == hashDaDoc ? cachDaDoc : null);
                // Choosing separate areas keeps the image of the first pass, which already read
                // the areas that way, so only the hash and layout are refreshed.
                if (chon == CachGhepVung.TungVung) return;
                // The substitute reader serves every case except a one-block merge; otherwise
                // DocAnhNhapDuAn reads with the layout, defaulting to separate areas.
                anh = doc != null && cach != CachGhepVung.MotKhoi ? doc(path) : MapEditorForm.DocAnhNhapDuAn(path, loai, cach ?? CachGhepVung.TungVung);
                // Touch the identification here so it is worked out off the UI thread.
                if (anh is not null)
                {
                    _ = anh.Identification;
                }
                // A read that yields no image, or an empty one, is reported as an error instead of
                // a project with no data.
                if (anh?.Image is null || anh.Image.Length == 0) throw new InvalidDataException(rong);
                detected = ImportProjectProperties.Detect(anh);
            }
            catch (Exception ex) { loi = ex; }
        }
        bool BanTiepTucDuoc() => !IsDisposed && !Disposing && DialogResult != DialogResult.Cancel;
        // Worker finished: the conversation keeps going on this (the UI) thread.
        bool BanVanCuaFile() => TepChon == path && LoaiChon == loai;
        void XongDoc()
        {
            // A closed, disposing or cancelled dialog drops the result without touching any state.
            if (!BanTiepTucDuoc()) return;
            // The first pass found several areas and no layout is known yet: ask on the UI thread,
            // then run Doc again with the choice and the same hash. XongDoc runs a second time
            // after that pass, when cach is already set.
            if (BanVanCuaFile() && loi == null && anh is { CanHoiCachGhep: true } && cach == null)
            {
                cach = HoiCachGhep();
                if (!BanTiepTucDuoc()) return;
                if (BanVanCuaFile() && cach != null)
                {
                    var chon = cach.Value;
                    string hash = sourceHash!;
                    Dung(() => Doc(chon, hash));
                    return;
                }
                // A cancelled question abandons the image, which sends this call down the failure
                // branch with no error message.
                if (cach == null) anh = null;
            }
            DangDoc = false;
            UseWaitCursor = false;
            _noiDung.Enabled = true;
            // Failure, a cancelled layout question, or a path or format changed while reading all
            // drop the loaded state and return to page 0.
            if (!BanVanCuaFile() || loi != null || anh == null)
            {
                // The source no longer matches the hash it was read with; the dedicated path also
                // wipes the similarity review and asks for the file again.
                if (BanVanCuaFile() && loi is ImportProjectProperties.NguonKhongConKhop)
                {
                    YeuCauChonLaiNguon(loi.Message);
                    xong(false);
                    return;
                }
                // A different file won the race: the result belongs to it, not to this import.
                Anh = null;
                SourceHash = null;
                _cachGhepDaDoc = null;
                // An error is reported only when it belongs to the file still in the box; a stale
                // result clears nothing else the user typed.
                LoiDoc = BanVanCuaFile() ? loi?.Message : null;
                VeChonFile();
                if (LoiDoc != null)
                {
                    ThongBao.Text = LoiDoc;
                    ThongBao.ForeColor = Color.Firebrick;
                }
                else if (BanVanCuaFile()) ThongBao.Text = "";
                xong(false);
                return;
            }
            Anh = anh;
            _fileDaDoc = path;
            _loaiDaDoc = loai;
            _cachGhepDaDoc = cach;
            LoiDoc = null;
            // Recalculated for the exact bytes read on this page navigation; the prefilled
            // maps dialog compares it with its export binding before starting work.
            SourceHash = sourceHash;
            // Key of the data the properties were detected for; for example a path, TuningFile,
            // the hash and MotKhoi joined by bars, with a null layout adding nothing after the
            // last bar.
            string daugra = path + "|" + loai + "|" + sourceHash + "|" + cach;
            if (_propertiesSource != daugra)
            {
                PropertiesEditor?.Dispose();
                PropertiesEditor = null;
                PropertiesPage.Controls.Clear();
                _properties = detected;
                _propertiesSource = daugra;
            }
            CapNhatNut();
            xong(true);
        }
        // Without a workbench the read and XongDoc run inline, so the callback has run before
        // DocFileTiep returns, which DocFile, DenTrang and Xong need for their return values. With
        // a workbench the read goes to RunLong and XongDoc is passed as its completion.
        void Dung(Action docVaGhep)
        {
            if (_nen == null)
            {
                docVaGhep();
                XongDoc();
                return;
            }
            // Modal progress with a worker thread while the message loop stays live.
            _nen.RunLong("Import file",
                docVaGhep,
                XongDoc);
        }
        // The busy state is set before the read starts, so clicks during it are refused and the
        // page content stays disabled until XongDoc re-enables it.
        DangDoc = true;
        UseWaitCursor = true;
        _noiDung.Enabled = false;
        CapNhatNut();
        Dung(() => Doc());
    }

    /// <summary>
    /// Clamps the target to the reachable range: in drop mode 0 becomes 1, and 7 becomes 6. Any
    /// page past 0 needs data read from the current path and format, so a stale or missing read
    /// runs first and the page changes only if it succeeds. Returns true only if the page changed
    /// before returning.
    /// </summary>
    internal bool DenTrang(int page)
    {
        if (DangDoc || IsDisposed) return false;
        page = Math.Clamp(page, _tuKeoTha ? 1 : 0, 6);
        if (page > 0 && (Anh == null || _fileDaDoc != TepChon || _loaiDaDoc != LoaiChon))
        {
            bool ok = false;
            DocFileTiep(xong =>
            {
                if (!xong) return;
                TrangHien = page;
                HienTrang();
                ok = true;
            });
            return ok;
        }
        TrangHien = page;
        HienTrang();
        return true;
    }

    private void HienTrang()
    {
        string[] tieuDe = { T("Select file(s)", "Chọn file"),
            T("Preparing the import", "Chuẩn bị nhập"),
            T("File infos", "Thông tin file"),
            T("Similar projects", "Dự án tương tự"),
            "Checksum",
            T("Found Properties", "Thuộc tính tìm được"),
            T("Properties: Project", "Thuộc tính dự án") };
        _tieuDe.Text = tieuDe[TrangHien];
        _chonFile.Visible = TrangHien == 0;
        // Pages 1, 2 and 4 share the ThongTin text box, whose text is rebuilt below for the
        // current page.
        ThongTin.Visible = TrangHien == 1 || TrangHien == 2 || TrangHien == 4;
        NhanDang.Visible = TrangHien == 5;
        PropertiesPage.Visible = TrangHien == 6;
        _checksumActions.Visible=TrangHien==4;
        // The editor is built once per properties key; a new read with a different key disposes it
        // and sets it to null, so it is rebuilt from the new detection.
        if (TrangHien == 6 && Anh is not null && PropertiesEditor is null)
        {
            PropertiesEditor = new HopThuocTinhDuAn(new OlsProject{Image=Anh.Image, ThuocTinh=_properties}, TepChon, null, true);
            PropertiesEditor.TopLevel = false;
            PropertiesEditor.FormBorderStyle = FormBorderStyle.None;
            PropertiesEditor.Dock = DockStyle.Fill;
            // Embedded as a child form: its own OK, Cancel and TimXe buttons are hidden and its
            // accept and cancel buttons are cleared, leaving Finish and Cancel to the wizard
            // buttons.
            PropertiesEditor.Ok.Visible = PropertiesEditor.Huy.Visible
                = PropertiesEditor.TimXe.Visible = false;
            PropertiesEditor.AcceptButton = PropertiesEditor.CancelButton = null;
            PropertiesEditor.GhiChuDay.Text = T("Finish saves these properties in the new project. Cancel discards the draft.",
                "Hoàn tất lưu các thuộc tính vào dự án mới. Hủy bỏ bản nháp.");
            PropertiesPage.Controls.Add(PropertiesEditor);
            PropertiesEditor.Show();
        }
        TuongTu.Visible = TrangHien == 3;
        // Entering page 3 runs the search, which returns at once when this data was already
        // searched, and marks the page as reviewed.
        if (TrangHien == 3 && Anh is not null)
        {
            NapTuongTu(); // landing on the similarity step: search it now
            _daXemTuongTu = true;
        }
        for (int i = 0; i < _buoc.Length; i++)
        {
            _buoc[i].BackColor = i == TrangHien ? Color.FromArgb(40, 151, 218) : Color.Transparent;
            _buoc[i].ForeColor = i == TrangHien ? Color.White : Color.FromArgb(45, 98, 138);
        }
        if (Anh is not null)
        {
            string thongTin = T("File(s): ", "File: ") + Path.GetFileName(TepChon) + "\r\n" +
                T("Filetype: ", "Loại file: ") + HopNhapVersion.LoaiFileChuan(Anh) + "\r\n" +
                T("Length: ", "Độ dài: ") + KetQuaKpPack.DiaChiChuan(Anh.Image.Length);
            // KiemEprom yields an empty string when there is nothing to report, and page 2 adds
            // the Eprom section only when it is non-empty.
            string eprom = KiemEprom.CauChuan(KiemEprom.Kiem(Anh.Image));
            if (TrangHien==5) NhanDang.Populate(Anh,"");
            ThongTin.Text = TrangHien switch
            {
                1 => T("Preparing the import of:\r\n", "Chuẩn bị nhập:\r\n") + TepChon + "\r\n\r\n" + thongTin,
                2 => thongTin + (string.IsNullOrEmpty(eprom) ? "" : "\r\n\r\nEprom error\r\n" + eprom) +
                    T("\r\n\r\nImport reads the source file without changing it.",
                    "\r\n\r\nNhập chỉ đọc file nguồn, không thay đổi file."),
                4 => TrangChecksum(Anh.Image,Anh),
                5 => thongTin + "\r\n\r\n" + T("Project: ", "Dự án: ") + TenProjectSe() + "\r\n" + T("Source: ", "Nguồn: ") + TepChon +
                    "\r\n" + T("Project store (Default): ", "Kho project (Default): ") + KhoProject.Goc +
                    "\r\n\r\n" + T("Finish copies the file into the project store and opens the copy; the source file is not changed. Project properties can be viewed in the workspace.",
                    "Hoàn tất chép file vào kho project rồi mở bản trong kho; file nguồn không bị đổi. Có thể xem thuộc tính dự án trên bàn làm việc."),
                _ => ""
            };
        }
        CapNhatNut();
        // True only on the step into page 4, so redrawing page 4 does not prompt again.
        bool anChecksum=TrangHien==4 && _trangVuaHien!=4;
        _trangVuaHien=TrangHien;
        if (anChecksum && Anh!=null) HoiTimChecksum();
    }

/// <summary>
/// Offers the checksum finder only when the data has no Cat part, the setting allows it, and no
/// checksum family recognises the image.
/// </summary>
private void HoiTimChecksum()
{
    if(Anh?.Cat!=null)return;
    if(!CauHinh.HienTai.HienTimChecksum)return;
    if(SolbeVel.Cs.Router.NhanDien(Anh!.Image,true)!=SolbeVel.Cs.Family.None)return;
    HopTimChecksum.Hien(this,Anh.Original??Anh.Image,HopTimChecksumThay,null,Anh,false);
}

    // A checksum plugin for the family -> its own check program; none -> nothing to correct.
    internal static string TrangChecksum(byte[] anh,LoadedImage? source=null)
    {
        string giaoDien=T("Import does not correct checksums. Checksum availability and write permissions are shown in the editor after import.",
            "Nhập file không sửa checksum. Trạng thái checksum và quyền ghi hiện trong trình biên tập sau khi nhập.");
        if(source?.Cat is { } catBin)
        {
            var rc=SolbeVel.Cs.Router.CheckCat(catBin.Lines);
            return BeltaNix.App.GiayPhepApp.PluginChecksum(SolbeVel.Cs.Family.Cat)+" - "
                +SolbeVel.Cs.Router.Label(SolbeVel.Cs.Family.Cat)+"\r\n"+rc.Info+"\r\n\r\n"+giaoDien;
        }
        var he=SolbeVel.Cs.Router.NhanDien(anh,true);
        if(he==SolbeVel.Cs.Family.None)
            return T("No checksums available — no checksum plugin recognised this file.",
                "Không có checksum — chưa plugin checksum nào nhận ra file này.")+"\r\n\r\n"+giaoDien;
        string kh=T("Checksum blocks: not calculated. MIROVIA Tune does not calculate this checksum family yet: its checksum engine is not yet verified on modified files, so the file is only identified.",
            "Khối checksum: chưa tính. MIROVIA Tune chưa tính checksum họ này: bộ tính chưa được kiểm chứng trên file đã sửa, nên chỉ nhận diện file.");
        var chk=SolbeVel.Cs.Router.CheckImage(anh,source?.Kind??"bin",null,null,null,source);
        if(chk.Fam==he && chk.SoKhoi>0) kh=T("Checksums are waiting ("+chk.SoKhoi+" checksums"+(chk.SoSai>0?", thereof "+chk.SoSai+" not okay":"")+")","Checksum đang chờ ("+chk.SoKhoi+" checksum"+(chk.SoSai>0?", trong đó "+chk.SoSai+" sai":"")+")");
        return BeltaNix.App.GiayPhepApp.PluginChecksum(he)+" - "+SolbeVel.Cs.Router.Label(he)+"\r\n"+kh+"\r\n\r\n"+giaoDien;
    }

    /// <summary>
    /// A file already inside the store keeps its own name; any other file gets the store's next
    /// name for its extension. An IO or access error falls back to the file's own name.
    /// </summary>
    private string TenProjectSe()
    {
        try { return KhoProject.NamTrongKho(TepChon) ? Path.GetFileName(TepChon) : KhoProject.TenKeTiep(Path.GetExtension(TepChon)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return Path.GetFileName(TepChon); }
    }

    /// <summary>
    /// Finishing also reads first when the data is stale, so a Finish from page 0 still reads the
    /// file; OK is set only by XongDaDoc.
    /// </summary>
    internal bool Xong()
    {
        bool ok = false;
        DocFileTiep(xong => { if (xong) ok = XongDaDoc(); });
        return ok;
    }

    private bool XongDaDoc()
    {
        var hienTai = DanhTinhNguon;
        // The similar page was reviewed for this path and format, but the bytes or the area layout
        // changed since: the review is wiped and the user is sent to page 2 with a note instead of
        // closing.
        if (_daXemTuongTu && _tuongTuCua is { } truoc && truoc.Duong == hienTai.Duong && truoc.Loai == hienTai.Loai
            && (truoc.Hash != hienTai.Hash || truoc.CachGhep != hienTai.CachGhep))
        {
            BoTuongTuDaChon();
            DenTrang(2);
            ThongTin.Text = T("The source data changed. Click Next to review similar projects again before finishing.",
                "Dữ liệu nguồn đã đổi. Bấm Tiếp để xem lại dự án tương tự trước khi hoàn tất.") + "\r\n\r\n" + ThongTin.Text;
            return false;
        }
        // No valid review for this exact data means no old project may be opened, so the choice
        // falls back to ignoring.
        if (!_daXemTuongTu || _tuongTuCua != hienTai)
        {
            // The user jumped to the properties page without running the unique check on this data.
            ChonMoCu.Checked = false;
            ChonBoQua.Checked = true;
        }
        DialogResult = DialogResult.OK;
        return true;
    }

    /// <summary>
    /// Forgets the whole similarity review: the null identity forces a new search, and the raised
    /// flag keeps that search from preselecting an old project.
    /// </summary>
    private void BoTuongTuDaChon()
    {
        _daXemTuongTu = false;
        _tuongTuCua = null;
        _tuongTuCanChonLai = true;
        _ketQuaTim.Clear();
        _giongHet.Clear();
        _dongTuongTu.Clear();
        _mucTheoDuong.Clear();
        DsTuongTu.Items.Clear();
        DsVersion.Items.Clear();
        ChonMoCu.Enabled = false;
        ChonBoQua.Checked = true;
    }

    /// <summary>
    /// Resets DialogResult to None so the dialog stays open, clears the read state and the
    /// similarity review, and returns to page 0 with the message shown in red.
    /// </summary>
    internal void YeuCauChonLaiNguon(string message)
    {
        DialogResult = DialogResult.None;
        Anh = null;
        SourceHash = null;
        _cachGhepDaDoc = null;
        LoiDoc = message;
        BoTuongTuDaChon();
        VeChonFile();
        ThongBao.Text = message;
        ThongBao.ForeColor = Color.Firebrick;
    }

    protected override bool CoGianVuaMan => true;

    /// <summary>
    /// The tooltip and the title font are not children of the form, so they are released here;
    /// base.Dispose handles the control tree.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _tip.Dispose();
            _fontTieuDe.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Entry of the format drop-down; the combo box shows ToString, and Ten may differ from the
    /// format's own name, as with "All files (*.*)".
    /// </summary>
    private sealed class LuaChon
    {
        internal SolbeVel.DinhDang.DinhDangFile DinhDang = null!;
        internal string Ten = "";
        public override string ToString() => Ten;
    }
}
