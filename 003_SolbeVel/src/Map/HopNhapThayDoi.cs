/*
 * Builds the import-changes dialog in code: four automatic-mode panels and two manual-mode panels
 * fill the same 788×476 area, each with the illustration on its left, and four footer buttons sit
 * below them. The constructor stores the source list, the target data and the target maps, creates
 * every control at DPI-scaled design coordinates, wires list, button and link events to the
 * navigation and selection methods, and finally shows the welcome page. The fields hold state
 * those methods share: the source list and pick, the reference-keyed mark sets, the busy flag for
 * opening another project, and _dangVe, which tells the selection handlers to ignore changes made
 * by code. The transfer mode sits in a static field, so it carries over to the next dialog in the
 * same process.
 */
using SolbeVel.SoSanh;

namespace SolbeVel.Map;

/// <summary>The wizard for importing changes from another project: automatically (maps and data ranges found
/// by comparison, marked for transfer) or manually (two windows prepared for comparison by hand).</summary>
internal sealed partial class HopNhapThayDoi : MiroviaForm
{
    internal readonly Button Lui, Tiep, KetThuc, Huy;
    /// <summary>
    /// Automatic-mode panels by page index: welcome, sources, maps, data ranges.
    /// </summary>
    internal readonly Panel[] Trang = new Panel[4];
    internal readonly RadioButton TuDong, BangTay;
    /// <summary>
    /// Manual-mode panels, shown at page indices 1 and 2.
    /// </summary>
    internal readonly Panel[] TrangTay = new Panel[2];
    internal readonly ListView NguonTay;
    /// <summary>
    /// Passed to the comparison; when checked it also removes the data-range page from the
    /// automatic path.
    /// </summary>
    internal readonly CheckBox BoNgoaiMap;

    /// <summary>Page 2: the projects to import from.</summary>
    internal readonly ListView DanhSachNguon;
    /// <summary>
    /// Its item index is cast to the address method, so the items must stay in the enum's order;
    /// only index 0 allows importing map definitions and the range page.
    /// </summary>
    internal readonly ComboBox CachNhan;
    /// <summary>Only maps whose data changed.</summary>
    internal readonly CheckBox ChiMapDoi;
    /// <summary>A percent tolerance for maps that nearly match — not available yet.</summary>
    internal readonly CheckBox DungSai;
    internal readonly TextBox OPhanTram;
    /// <summary>Limits which source maps the table below lists — only maps whose name or folder contains the
    /// text as typed (no search syntax, no addresses, no map comments); empty: all of them.</summary>
    internal readonly TextBox TimMap;

    internal readonly Label DemMap;
    internal readonly ListView DanhSachMap;
    internal readonly Button TatCaMap, KhongMap;
    /// <summary>Search inside the found maps — not available yet.</summary>
    internal readonly TextBox TimTrang2;
    internal readonly CheckBox NhapMap, DongBo, ChepGiaTri, AnToanTruc;
    /// <summary>How the contents are transferred; remembered.</summary>
    internal readonly ComboBox CheDo;
    internal readonly Label DemVung;
    internal readonly ListView DanhSachVung;
    internal readonly Button TatCaVung, KhongVung, VungOffset0;

    /// <summary>The transfer mode, remembered from the last import — it is a decision the user already made.</summary>
    internal static SoSanh.CheDoNhap CheDoNho;

    /// <summary>
    /// Not readonly: it is replaced whenever another project is opened through MoThemNguon.
    /// </summary>
    private IReadOnlyList<NguonNhapThayDoi> _nguon;
    /// <summary>Opens another project from outside the wizard and answers the refreshed source list to the callback.</summary>
    internal Action<bool, Action<IReadOnlyList<NguonNhapThayDoi>>>? MoThemNguon;
    /// <summary>
    /// True from the open request until the list comes back; all navigation is refused meanwhile.
    /// </summary>
    private bool _dangMoNguon;
    internal readonly LinkLabel MoNguon, MoNguonGiong;
    /// <summary>
    /// Required (null throws) and passed unchanged to every comparison.
    /// </summary>
    private readonly byte[] _dichGoc;
    private readonly IReadOnlyList<OlsMap> _mapDich;
    /// <summary>
    /// Reference equality: a result object counts as marked only as that very instance, so marks
    /// never carry over to the objects of another comparison, even equal ones.
    /// </summary>
    private readonly HashSet<SoSanh.MapNhap> _mapChon = new(ReferenceEqualityComparer.Instance);
    private readonly HashSet<SoSanh.VungNgoaiMap> _vungChon = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// Raised while code sets list selections; the selection handlers return at once while it is
    /// set.
    /// </summary>
    private bool _dangVe;
    /// <summary>
    /// -1 means no pick; otherwise an index into _nguon and into both source lists.
    /// </summary>
    private int _nguonChon = -1;

    // ==================== public interface — every navigation/search action is one method ====================

    internal int TrangHien { get; private set; }
    internal bool LaTrangCuoi { get; private set; }
    internal bool CheDoBangTay => BangTay.Checked;
    /// <summary>The chosen source.</summary>
    internal NguonNhapThayDoi NguonChon { get; private set; }
    /// <summary>The last automatic comparison (<c>null</c> while there is none).</summary>
    internal SoSanh.KetQuaDoNhap KetQua { get; private set; }

    /// <summary>
    /// A null source list or map list becomes empty; a null target data array throws.
    /// </summary>
    internal HopNhapThayDoi(IReadOnlyList<NguonNhapThayDoi> nguon, byte[] dichGoc, IReadOnlyList<OlsMap> mapDich)
    {
        _nguon = nguon ?? [];
        _dichGoc = dichGoc ?? throw new ArgumentNullException(nameof(dichGoc));
        _mapDich = mapDich ?? [];
        Text = "Import changes";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MinimizeBox = MaximizeBox = false; ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        Font = Ui.Body; BackColor = SystemColors.Control;
        // Height: the 476-unit page area plus 46 units for the footer row at y 489.
        ClientSize = C(788, 476 + 46);
        var tip = new ToolTip { AutoPopDelay = 20000 };
        // The tooltip is disposed when the form is.
        Disposed += (_, __) => tip.Dispose();

        // ---------------- the pages of the automatic mode and the buttons below ----------------
        for (int k = 0; k < Trang.Length; k++)
        {
            Trang[k] = new Panel { Location = D(0, 0), Size = C(788, 476), Visible = false };
            // Each page gets its own illustration at the same spot, so switching pages never moves
            // it.
            Trang[k].Controls.Add(new HinhMinhHoa { Location = D(23, 24), Size = C(200, 391) });
            Controls.Add(Trang[k]);
        }
        // Next and Finish share x 532; navigation shows only one of them at a time.
        Lui = NutDuoi("< &Back", 457); Tiep = NutDuoi("&Next >", 532); KetThuc = NutDuoi("Finish", 532);
        // Cancel closes the dialog with Cancel through its DialogResult and also answers Escape.
        Huy = NutDuoi("Cancel", 617); Huy.DialogResult = DialogResult.Cancel; CancelButton = Huy;
        Lui.Click += (_, __) => BamLui(); Tiep.Click += (_, __) => BamTiep(); KetThuc.Click += (_, __) => BamKetThuc();

        // ---------------------------------- page 1 ----------------------------------
        var t1 = Trang[0];
        Chu(t1, "Welcome to the wizard for importing changes!", 232, 24, 540, 16);
        Chu(t1, "With the help of this wizard you can quickly import maps and changes you made within these maps.", 232, 56, 540, 32);
        TuDong = new RadioButton { Text = "Import changes &automatically\r\nMIROVIA Tune automatically detects changed maps and data ranges transfers the ones that you select.",
            Location = D(235, 103), Size = C(540, 53), Checked = true, TextAlign = ContentAlignment.TopLeft, CheckAlign = ContentAlignment.TopLeft };
        // Indented under the automatic option, since only that mode uses it.
        BoNgoaiMap = new CheckBox { Text = "Skip changes outside of maps", Location = D(251, 158), Size = C(300, 17) };
        BangTay = new RadioButton { Text = "Import changes &manually\r\nMIROVIA Tune prepares 2 projects and windows in such a way that they can easily be manually compared by you.",
            Location = D(235, 190), Size = C(540, 53), TextAlign = ContentAlignment.TopLeft, CheckAlign = ContentAlignment.TopLeft };
        tip.SetToolTip(BangTay, "Prepare the source above the current project in 2d, with connected scrolling and reference values. No data is transferred automatically.");
        t1.Controls.AddRange([TuDong, BoNgoaiMap, BangTay]);

        // ---------------------------------- page 2 ----------------------------------
        var t2 = Trang[1];
        Chu(t2, "In the first step please select the project and the version from which you want to import maps and values.", 232, 24, 540, 32);
        DanhSachNguon = new ListView { View = View.Details, FullRowSelect = true, HideSelection = false, MultiSelect = false,
            Location = D(233, 57), Size = C(535, 278), HeaderStyle = ColumnHeaderStyle.Nonclickable };
        DanhSachNguon.Columns.Add("Project", Ui.Dp(this, 398)); DanhSachNguon.Columns.Add("§", Ui.Dp(this, 117));
        foreach (var n in _nguon) DanhSachNguon.Items.Add(new ListViewItem(new[] { n.Ten ?? "", "" }) { Tag = n });
        // Only a single selection counts as a pick; clearing it sets -1, which disables Next on
        // this page.
        DanhSachNguon.SelectedIndexChanged += (_, __) => { if (_dangVe) return;
            _nguonChon = DanhSachNguon.SelectedIndices.Count == 1 ? DanhSachNguon.SelectedIndices[0] : -1; DongBoNut(); };
        Chu(t2, "Identify the address in the target project by:", 232, 343, 300, 16);
        CachNhan = new ComboBox { Location = D(233, 359), Width = Ui.Dp(this, 535), DropDownStyle = ComboBoxStyle.DropDownList };
        CachNhan.Items.AddRange(SoSanh.NhapThayDoi.TEN_CACH_NHAN);
        // Index 0 comes preselected, so the default path includes map import and the range page.
        CachNhan.SelectedIndex = 0;
        Chu(t2, "While searching for maps...", 232, 397, 300, 16);
        ChiMapDoi = new CheckBox { Text = "...consider only maps with changed data.", Location = D(233, 414), Size = C(330, 17) };
        DungSai = new CheckBox { Text = "...use a tolerance of", Location = D(233, 436), Size = C(128, 17), Enabled = false };
        OPhanTram = new TextBox { Location = D(364, 432), Size = C(26, 20), Enabled = false };
        Chu(t2, "%.", 393, 436, 20, 16);
        Chu(t2, "...only consider these maps:", 590, 397, 178, 16);
        TimMap = new TextBox { Location = D(586, 413), Size = C(182, 22), PlaceholderText = "Search..." };
        tip.SetToolTip(DungSai, "Not available yet: finding maps whose values differ only slightly.");
        tip.SetToolTip(OPhanTram, "Not available yet: finding maps whose values differ only slightly.");
        tip.SetToolTip(TimMap, "Only source maps whose name or folder contains this text (not case-sensitive, the text as typed — no search syntax, no addresses, no map comments).");
        t2.Controls.AddRange([DanhSachNguon, CachNhan, ChiMapDoi, DungSai, OPhanTram, TimMap]);

        // ---------------------------------- page 3 ----------------------------------
        var t3 = Trang[2];
        Chu(t3, "Please mark all maps you want to import. Only maps that were recognized correctly may be imported in this step.", 232, 24, 540, 32);
        DemMap = Chu(t3, "", 232, 58, 536, 16);
        DanhSachMap = new ListView { View = View.Details, FullRowSelect = true, HideSelection = false, MultiSelect = true,
            Location = D(233, 76), Size = C(535, 254) };
        DanhSachMap.Columns.Add("Address", Ui.Dp(this, 60)); DanhSachMap.Columns.Add("Offset", Ui.Dp(this, 108)).TextAlign = HorizontalAlignment.Right;
        DanhSachMap.Columns.Add("Name", Ui.Dp(this, 256)); DanhSachMap.Columns.Add("Size", Ui.Dp(this, 52));
        DanhSachMap.Columns.Add("Folder", Ui.Dp(this, 200));
        // Only user action changes the mark — selections made while the list is refilled are ignored.
        DanhSachMap.ItemSelectionChanged += (_, e) => { if (_dangVe || e.Item.Tag is not SoSanh.MapNhap x) return;
            if (e.IsSelected) _mapChon.Add(x); else _mapChon.Remove(x); };
        TatCaMap = new Button { Text = "&All", Location = D(232, 335), Size = C(41, 16) };
        KhongMap = new Button { Text = "&None", Location = D(277, 335), Size = C(41, 16) };
        // The small buttons use 90% of the form's font size so their text fits the 16-unit height.
        foreach (var b in new[] { TatCaMap, KhongMap }) b.Font = new Font(Font.FontFamily, Font.Size * 0.9f);
        TatCaMap.Click += (_, __) => DatChonMap(true); KhongMap.Click += (_, __) => DatChonMap(false);
        TimTrang2 = new TextBox { Location = D(535, 336), Size = C(233, 23), Enabled = false, PlaceholderText = "Search..." };
        tip.SetToolTip(TimTrang2, "Not available yet.");
        NhapMap = new CheckBox { Text = "Import marked &maps (without contents)", Location = D(233, 364), Size = C(330, 17), Checked = true };
        tip.SetToolTip(NhapMap, "Adds the definitions of the marked maps to this project at the found address (axes moved by the same offset), in the folder of the same name. Like every definition loaded from outside, they live in this session only.");
        DongBo = new CheckBox { Text = "and their sync blocks", Location = D(251, 382), Size = C(200, 17), Checked = true, Enabled = false };
        tip.SetToolTip(DongBo, "Not available yet: MIROVIA Tune has no sync blocks.");
        ChepGiaTri = new CheckBox { Text = "Transfer contents:", Location = D(233, 401), Size = C(200, 17), Checked = true };
        CheDo = new ComboBox { Location = D(250, 412), Width = Ui.Dp(this, 518), DropDownStyle = ComboBoxStyle.DropDownList };
        CheDo.Items.AddRange(SoSanh.NhapThayDoi.TEN_CHE_DO);
        // Restores the last mode chosen in this process; before any choice the static field holds
        // the enum's zero value.
        CheDo.SelectedIndex = (int)CheDoNho;
        // Remembered the moment the user picks one — not only when a transfer happens, so re-opening the wizard
        // before any transfer does not fall back to asking over and over.
        CheDo.SelectedIndexChanged += (_, __) => { if (CheDo.SelectedIndex >= 0) CheDoNho = (SoSanh.CheDoNhap)CheDo.SelectedIndex; };
        // The mode drop-down can be changed only while contents are to be transferred.
        ChepGiaTri.CheckedChanged += (_, __) => CheDo.Enabled = ChepGiaTri.Checked;
        AnToanTruc = new CheckBox { Text = "To be on the safe side, do not accept axis values if they are not directly in front of the map.",
            Location = D(233, 443), Size = C(535, 17), Checked = true, Enabled = false };
        tip.SetToolTip(AnToanTruc, "MIROVIA Tune transfers map cells only — axis values are never transferred.");
        t3.Controls.AddRange([DanhSachMap, TatCaMap, KhongMap, TimTrang2, NhapMap, DongBo, ChepGiaTri, CheDo, AnToanTruc]);

        // ---------------------------------- page 4 ----------------------------------
        var t4 = Trang[3];
        Chu(t4, "Please mark all the changes outside of maps you want to import.", 232, 24, 540, 16);
        DemVung = Chu(t4, "", 232, 59, 536, 16);
        DanhSachVung = new ListView { View = View.Details, FullRowSelect = true, HideSelection = false, MultiSelect = true,
            Location = D(232, 81), Size = C(536, 354) };
        DanhSachVung.Columns.Add("From", Ui.Dp(this, 80)); DanhSachVung.Columns.Add("To", Ui.Dp(this, 80));
        DanhSachVung.Columns.Add("Offset", Ui.Dp(this, 320));
        // Same rule as the map list: only selections made by the user change the range marks.
        DanhSachVung.ItemSelectionChanged += (_, e) => { if (_dangVe || e.Item.Tag is not SoSanh.VungNgoaiMap v) return;
            if (e.IsSelected) _vungChon.Add(v); else _vungChon.Remove(v); };
        TatCaVung = new Button { Text = "&All", Location = D(232, 435), Size = C(41, 16) };
        VungOffset0 = new Button { Text = "&All with offset 0", Location = D(277, 435), Size = C(114, 16) };
        KhongVung = new Button { Text = "&None", Location = D(395, 435), Size = C(41, 16) };
        foreach (var b in new[] { TatCaVung, VungOffset0, KhongVung }) b.Font = new Font(Font.FontFamily, Font.Size * 0.9f);
        TatCaVung.Click += (_, __) => DatChonVung(_ => true);
        KhongVung.Click += (_, __) => DatChonVung(_ => false);
        VungOffset0.Click += (_, __) => DatChonVung(v => v.Offset == 0);
        t4.Controls.AddRange([DanhSachVung, TatCaVung, VungOffset0, KhongVung]);

        // A single source is picked in advance, so Next works at once and the row is selected when
        // the source page opens.
        if (_nguon.Count == 1) _nguonChon = 0;

        // ---------------------------------- the manual mode's pages ----------------------------------
        for (int k = 0; k < TrangTay.Length; k++)
        {
            TrangTay[k] = new Panel { Location = D(0, 0), Size = C(788, 476), Visible = false };
            TrangTay[k].Controls.Add(new HinhMinhHoa { Location = D(23, 24), Size = C(200, 391) });
            Controls.Add(TrangTay[k]);
        }
        Chu(TrangTay[0], "Please select the source window:", 232, 24, 535, 32);
        // No header: the manual list shows project names only.
        NguonTay = new ListView { View = View.Details, FullRowSelect = true, HideSelection = false, MultiSelect = false,
            Location = D(233, 57), Size = C(535, 278), HeaderStyle = ColumnHeaderStyle.None };
        NguonTay.Columns.Add("Project", Ui.Dp(this, 510));
        foreach (var n in _nguon) NguonTay.Items.Add(new ListViewItem(n.Ten ?? "") { Tag = n });
        // Like the automatic source list, a single selection is a pick and anything else clears
        // it.
        NguonTay.SelectedIndexChanged += (_, __) => { if (_dangVe) return;
            _nguonChon = NguonTay.SelectedIndices.Count == 1 ? NguonTay.SelectedIndices[0] : -1; DongBoNut(); };
        TrangTay[0].Controls.Add(NguonTay);
        Chu(TrangTay[0], "Is the source project not yet open?", 232, 353, 535, 24);
        MoNguon = new LinkLabel { Text = "Open project...", Location = D(232, 382), AutoSize = true };
        MoNguonGiong = new LinkLabel { Text = "Open similar project...", Location = D(232, 410), AutoSize = true };
        // Open project passes false and Open similar project passes true to the owner's callback.
        MoNguon.LinkClicked += (_, __) => MoNguonTrongHop(false); MoNguonGiong.LinkClicked += (_, __) => MoNguonTrongHop(true);
        TrangTay[0].Controls.AddRange([MoNguon, MoNguonGiong]);

        Chu(TrangTay[1], "Click on Finish to configure the windows.", 232, 24, 535, 40);
        Chu(TrangTay[1], "After that, MIROVIA Tune offers the following features:", 232, 80, 535, 40);
        Chu(TrangTay[1], "Very useful:\r\n\r\n- Right-click on a selection or map to transfer changes.\r\n"
            + "- On top is the old window, below the current.\r\n- For the current, the old project is used as original values.\r\n"
            + "- The windows are scrolled synchronously.\r\n- Selections are created synchronously.",
            232, 137, 535, 255);

        // Skipping outside changes has no meaning for manual mode, so the box is disabled there;
        // switching to manual also drops the pick and the chosen source and clears both lists'
        // selection, including a source picked in advance.
        BangTay.CheckedChanged += (_, __) =>
        {
            BoNgoaiMap.Enabled = !BangTay.Checked;
            if (BangTay.Checked) { _nguonChon = -1; NguonChon = null; ApChonNguon(); }
        };
        // Starts on the welcome page, which also sets the title and the footer buttons.
        DenTrang(0);
    }
}
