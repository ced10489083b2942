/*
 * Builds a modal properties dialog for one map record, with a Map tab, X-Axis and Y-Axis tabs when
 * allowed, a 3d tab when a map view is given, a Comment tab and a Tools tab. Each editable text
 * field's opening text goes into a snapshot dictionary at the end of construction. ThayDoi
 * compares the current texts against that snapshot, and the combo, check and numeric values
 * against the record, to build a record holding only the changed fields; each axis tab contributes
 * its own part. BamOk hands that record to the writer delegate and reports a returned reason
 * through BaoThay or a message box. Fields become editable only when a writer is given, because
 * MoSua runs last in the constructor. Edits on the 3d tab change the live view at once, and
 * OnFormClosed either keeps them (ApDung3d) or puts back the opening state kept in LucMo3d
 * (TraLai3d).
 */
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using BeltaNix.App;

namespace SolbeVel.Map;

/// <summary>
/// The "Properties of..." dialog of a map. A missing value opens disabled with a hover hint,
/// never as an empty hole. OK writes the changed fields of the Map tab and the axis tabs
/// (name, description, unit, start address, data organisation, sign, difference, factors,
/// precision) through the writer the dialog was given.
/// </summary>
sealed class HopThuocTinhMap : MiroviaForm
{
    /// <summary>
    /// Read-only hint: the footer tooltip when there is no writer and no reason was passed, and the
    /// tooltip of every disabled placeholder button on the axis tabs.
    /// </summary>
    internal const string CHI_XEM = "Read-only — the dialog was opened without a way to write map properties.";
    /// <summary>
    /// Footer tooltip used when a writer is given but no sentence of its own is passed in cauSua.
    /// </summary>
    internal const string SUA_DUOC =
        "OK writes the changed fields to the map record in the project (Save writes a new .ols file). " +
        "Disabled fields: MIROVIA Tune does not read / write them yet.";
    /// <summary>
    /// Tooltip for fields that open empty and for check boxes built with a null value, which are
    /// disabled.
    /// </summary>
    internal const string LOI_CHUA_DOC = "This field is not read from the map record yet — left empty rather than guessed.";
    /// <summary>
    /// The constructor compares cauSua with this constant to choose the "session only" footer text,
    /// so callers must pass this exact instance's text.
    /// </summary>
    internal const string SUA_PHIEN =
        "OK changes this map for the current session — MIROVIA Tune cannot write map definitions to the project file yet. " +
        "Disabled fields: MIROVIA Tune does not support them yet.";

    /// <summary>When set, receives the reason a write failed instead of a message box.</summary>
    internal Action<string>? BaoThay;

    /// <summary>
    /// The record that combo, check box and size values are compared against in ThayDoi; the text
    /// fields use the snapshot instead.
    /// </summary>
    readonly OlsMap _m;
    /// <summary>
    /// Image base: added to record offsets when addresses are shown, and subtracted again by
    /// DocDiaChi when they are read back.
    /// </summary>
    readonly uint _nen;
    /// <summary>
    /// Writer: returns null on success or the reason the write failed. When it is null the dialog
    /// stays read-only and OK closes without writing.
    /// </summary>
    readonly Func<ThuocTinhMap, string?>? _luu;
    /// <summary>
    /// Opening text per registered text box. Doi indexes it directly, so passing a control that was
    /// never registered throws KeyNotFoundException.
    /// </summary>
    readonly Dictionary<Control, string> _ban = [];
    (int cot, int hang) _coBanGhi;

    /// <summary>
    /// Map-tab text boxes; only those listed in the constructor's snapshot loop are compared.
    /// VungMin, VungMax and PhanNguyen stay read-only in every case.
    /// </summary>
    internal readonly TextBox Ten, MoTa, DonVi, Id, DiaChi, HeSo, BuDich, DoChinhXac, GhiChu, VungMin, VungMax, PhanNguyen;
    /// <summary>
    /// Kieu and DinhDangSo are never enabled. ToChuc and BenPhai are enabled by MoSua.
    /// </summary>
    internal readonly ComboBox Kieu, ToChuc, DinhDangSo, BenPhai;
    /// <summary>
    /// Column and row counts as displayed, so they are swapped for type 5; ThayDoi compares them
    /// with _coBanGhi, not with the record.
    /// </summary>
    internal readonly NumericUpDown Cot, Hang;
    /// <summary>
    /// Created with AutoCheck off, so clicks do nothing until MoSua turns it on for Dau and
    /// ChenhLech; the others never become clickable.
    /// </summary>
    internal readonly CheckBox Dau, ChenhLech, GiaTriGoc, PhanTram, CoHeSo, NghichDao;
    /// <summary>
    /// Tools buttons bound to the two features passed into the constructor.
    /// </summary>
    internal readonly Button TuongTu, SongSong;

    /// <summary>
    /// One tooltip component shared by this form and its axis tabs.
    /// </summary>
    readonly ToolTip _tip;
    /// <summary>Map 3d của .ols cùng hexdump (không phải đang xem TSV/lát cắt) → có tab 3d.</summary>
    HexDo3d? _ba;

    /// <summary>
    /// 3d-tab controls; they stay null unless TheBaChieu ran.
    /// </summary>
    internal TextBox O3dXoay, O3dPhoiCanh, O3dZ, O3dSan, O3dDuongDan;
    internal Button Nut3dXoayMacDinh, Nut3dPhoiCanhMacDinh, Nut3dZMacDinh, Nut3dSanChuan, Nut3dToiUu, Nut3dChonTep;
    internal CheckBox O3dNhanTruc, O3dNhanZ, O3dLuoi, O3dDoDac, O3dDoiCot, O3dThinOut;

    /// <summary>When set, replaces the file dialog of the "..." button on the 3d tab.</summary>
    internal static Func<IWin32Window, string, string?>? ChonTepCsvThay;

    /// <summary>Z field set from a button: the view follows, the map does not store it as its own zoom.</summary>
    bool _zTuNut;
    /// <summary>Mọi thứ sửa trên tab 3d đều là tạm thời cho phiên → trả về nếu Hủy.</summary>
    LucMo3d? _lucMo;

    /// <summary>Set once OK has written changed fields through the writer.</summary>
    internal bool DaLuu { get; private set; }

    /// <summary>Which row of <see cref="DanhSachNguon"/> shows <paramref name="a"/> (-1 none). Rows 7 / 8
    /// are the free editable numbers / texts of an axis stored inside the map definition.</summary>
    internal static int ChiSoNguon(OlsAxis a) => a.Nhung
        ? a.DataSrc == 8 ? 8 : 7
        : a.DataSrc switch { 0 or 1 => 1, 2 => 2, 3 => 3, 5 => 4, 6 => 5, 7 => 6, _ => -1 };
    /// <summary>Right-side list index for a record value (0/2/1/3); -1 when unknown.</summary>
    internal static int ChiSoBenPhai(uint luu) => luu switch { 0 => 0, 2 => 1, 1 => 2, 3 => 3, _ => -1 };

    /// <summary>What runs once the form closes with OK — the feature of the Tools button that
    /// was pressed.</summary>
    internal System.Action? ViecSauKhiDong { get; private set; }

    /// <summary>
    /// Builds every tab from the record. The order matters: the snapshot of texts is taken after
    /// all fields are filled and before MoSua makes them editable.
    /// </summary>
    internal HopThuocTinhMap(OlsMap m, uint nen, Action timTuongTu, Action songSong, Func<ThuocTinhMap, string?>? luu = null, string? lyDoChiXem = null, string? cauSua = null, HexDo3d? ba3d = null, bool coTheTruc = true, string? lyDoCongCu = null)
    {
        // Kept for ThayDoi and BamOk, which run long after construction.
        _m = m; _nen = nen; _luu = luu;
        Text = "Properties of…";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MinimizeBox = MaximizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        Font = Ui.Body;
        BackColor = SystemColors.Control;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Padding = new Padding(Ui.Dp(this, 8));
        _tip = new ToolTip { AutoPopDelay = 15000 };

        // Map / Comment / Tools; the X-Axis, Y-Axis and 3d tabs are inserted after Map.
        var cac = new TabControl { Width = Ui.Dp(this, 500), Height = Ui.Dp(this, 500), Dock = DockStyle.Top };
        var trangMap = new TabPage("Map") { BackColor = SystemColors.Control, Padding = new Padding(Ui.Dp(this, 6)) };
        var trangGhiChu = new TabPage("Comment") { BackColor = SystemColors.Control, Padding = new Padding(Ui.Dp(this, 6)) };
        var trangCongCu = new TabPage("Tools") { BackColor = SystemColors.Control, Padding = new Padding(Ui.Dp(this, 6)) };
        cac.TabPages.AddRange([trangMap, trangGhiChu, trangCongCu]);
        // Exposed so callers can reach the tabs; axis and 3d tabs are inserted into it further
        // down.
        CacThe = cac;

        // The fields of the Map tab.
        var l = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, AutoScroll = true, Padding = new Padding(Ui.Dp(this, 4)) };
        // The label column sizes to its widest label, and the field column takes the remaining
        // width.
        l.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        l.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // Adds one row: the label fills the first cell and the control the second, because the
        // panel fills its two columns left to right.
        void NhanDong(Control nhan, Control c) { l.RowCount++; l.Controls.Add(nhan); l.Controls.Add(c); }
        void Nhan(string nhan, Control c) => NhanDong(new Label { Text = nhan, AutoSize = true, Margin = new Padding(0, Ui.Dp(this, 6), Ui.Dp(this, 6), 0) }, c);
        Ten = Box(m.Name, 220); Nhan("Name:", Ten);
        Ten.Dock = DockStyle.Fill;
        MoTa = Box(m.Desc, 220); Nhan("Description:", MoTa);
        MoTa.Dock = DockStyle.Fill;
        DonVi = Box(m.Unit, 70);
        Id = Box(m.IdName, 110);
        // Unit and Id share one row with two disabled ">" buttons.
        Nhan("Unit:", FlowOf(DonVi, NutChuaDung(">", "Not available yet: map name templates (MapProperties templates); MIROVIA Tune does not have them."), new Label { Text = "Id:", AutoSize = true, Margin = new Padding(6, 6, 2, 0) }, Id, NutChuaDung(">", "Not available yet: map name templates (MapProperties templates); MIROVIA Tune does not have them.")));
        // A placeholder box that is neither stored nor registered in the snapshot, so it never
        // affects ThayDoi.
        Nhan("Skip bytes per line:", Box("", 50, LOI_CHUA_DOC));

        // Shows base plus offset in hex, widened to long so the sum cannot wrap: base 0x80000000
        // with Addr 0x1234 shows "80001234". DocDiaChi reverses this.
        string sDiaChi = ((long)nen + m.Addr).ToString("X", CultureInfo.InvariantCulture);
        DiaChi = Box(sDiaChi, 70);
        Nhan("Start address:", FlowOf(DiaChi, NutChuaDung("◂▸", CHI_XEM), NutChuaDung("From hexdumpcursor", CHI_XEM)));
        // Kieu stays disabled; the row comes from ChiSoType.
        Kieu = Combo(DanhSachType, ChiSoType(m));
        Nhan("Type:", Kieu);
        // For type 5 (row 3, "2D Inverse") rows and columns trade places. For example, Rows 8 and
        // Cols 16 show as 8 x 16 for type 5 and as 16 x 8 otherwise.
        var (baiCu, baiMoi) = m.Type == 5 ? (m.Rows, m.Cols) : (m.Cols, m.Rows);
        // These displayed values are the baseline ThayDoi compares against, so the writer receives
        // counts in the displayed order.
        _coBanGhi = (baiCu, baiMoi);
        // Math.Max(0, …) keeps a negative count from going below the control's default Minimum of
        // 0.
        Cot = new NumericUpDown { Maximum = 100000, Value = Math.Max(0, baiCu), Enabled = false, Width = Ui.Dp(this, 70), Margin = new Padding(2) };
        Hang = new NumericUpDown { Maximum = 100000, Value = Math.Max(0, baiMoi), Enabled = false, Width = Ui.Dp(this, 70), Margin = new Padding(2) };
        Nhan("Column x rows:", FlowOf(Cot, new Label { Text = "x", AutoSize = true, Margin = new Padding(4, 6, 4, 0) }, Hang));

        // Row chosen by ChiSoToChuc; ThayDoi maps a new row back to its code through MaToChuc.
        ToChuc = Combo(HopThuocTinhHex.DanhSachValues, ChiSoToChuc(m));
        // Undoes the Fill dock that Combo sets, so the box keeps a fixed width next to the
        // skip-bytes field.
        ToChuc.Dock = DockStyle.None; ToChuc.Width = Ui.Dp(this, 140);
        Nhan("Data organization:", FlowOf(ToChuc, new Label { Text = "Skip bytes:", AutoSize = true, Margin = new Padding(6, 6, 2, 0) }, Box("", 40, LOI_CHUA_DOC)));
        // Opens with no row selected (-1) and is never enabled.
        DinhDangSo = Combo(HopThuocTinhHex.DanhSachNumberFormat, -1, LOI_CHUA_DOC);
        Nhan("Number format:", DinhDangSo);

        // Enabled and showing the record, but not clickable until MoSua.
        Dau = Check("Sign", m.Signed);
        ChenhLech = Check("Difference", m.Delta);
        // A null value makes the box disabled and unchecked, with the LOI_CHUA_DOC hint.
        GiaTriGoc = Check("Original values", null);
        PhanTram = Check("Percent", null);
        _tip.SetToolTip(GiaTriGoc, "Not a property stored in .ols — the dialog always opens with this unchecked. Checking it is not supported yet, so it is disabled.");
        _tip.SetToolTip(PhanTram, "Not a property stored in .ols — the dialog always opens with this unchecked. Checking it is not supported yet, so it is disabled.");
        var hangDau = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Margin = new Padding(0) };
        hangDau.Controls.AddRange([Dau, ChenhLech, GiaTriGoc, PhanTram]);
        Nhan("", hangDau);
        // A right-side code outside 0..3 gives -1, which leaves the box blank, and ThayDoi then
        // skips it.
        BenPhai = Combo(HopThuocTinhHex.DanhSachRightSide, ChiSoBenPhai(m.RightSide));
        Nhan("Right side:", BenPhai);
        // One tooltip shared by both range boxes; it depends only on whether a minimum is present.
        string giaiThich = m.ValueRangeMin == null
            ? LOI_CHUA_DOC
            : "Value range stored in the file (the ValueRangeMin / ValueRangeMax columns of " +
              "the map CSV) — read-only. It is used for the bar scale and Optimize value range " +
              "(Ctrl+B).";
        // Uses G15 invariant text; a missing bound shows as empty.
        VungMin = Box(SoVung(m.ValueRangeMin), 80, giaiThich);
        VungMax = Box(SoVung(m.ValueRangeMax), 80, giaiThich);
        Nhan("Value range:", FlowOf(VungMin, new Label { Text = "-", AutoSize = true, Margin = new Padding(2, 6, 2, 0) }, VungMax, NutChuaDung("Auto", CHI_XEM), NutChuaDung("Text…", CHI_XEM)));
        Nhan("Formula:", FlowOf(new Label { Text = "f(x)=", AutoSize = true, Margin = new Padding(0, 6, 2, 0) }, Box("", 190, LOI_CHUA_DOC)));

        // Derived, not read: factor 0.5 with offset 0 gives checked, and factor 1 with offset 0
        // gives unchecked. It is never made clickable.
        CoHeSo = Check("Factor, offset:", m.Factor != 1 || m.Offset != 0);
        _tip.SetToolTip(CoHeSo, "Derived from the factors: checked when factor / offset differ from the defaults. The stored flag itself is not read yet.");
        NghichDao = Check("Reciprocal:", null);
        // Invariant formatting writes a dot whatever the user's culture, which matches how DocSo
        // reads it back.
        HeSo = Box(m.Factor.ToString("G", CultureInfo.InvariantCulture), 70);
        BuDich = Box(m.Offset.ToString("G", CultureInfo.InvariantCulture), 60);
        var hangQd = FlowOf(new Label { Text = "Value=", AutoSize = true, Margin = new Padding(0, 6, 2, 0) }, HeSo, new Label { Text = "* Eprom / 1 +", AutoSize = true, Margin = new Padding(2, 6, 2, 0) }, BuDich);
        var hangHeSo = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, Margin = new Padding(0) };
        hangHeSo.Controls.AddRange([CoHeSo, NghichDao]);
        // The two check boxes take the label cell of this row.
        NhanDong(hangHeSo, hangQd);
        // Compared as text, so any change in wording, even "2" becoming "02", counts as a change
        // and is parsed.
        DoChinhXac = Box(m.Precision.ToString(CultureInfo.InvariantCulture), 40);
        // A missing Leading value shows as empty.
        string phanNguyen = m.Leading?.ToString(CultureInfo.InvariantCulture) ?? "";
        PhanNguyen = Box(phanNguyen, 40, "Digits shown before the dot, as stored in the project; empty = automatic. Read-only — changing it is not supported yet.");
        Nhan("Leading / Precision:", FlowOf(PhanNguyen, new Label { Text = ".", AutoSize = true, Margin = new Padding(2, 6, 2, 0) }, DoChinhXac));
        // An unregistered combo that shows a single item and no selection.
        Nhan("Offset map:", Combo(["not supported"], -1, LOI_CHUA_DOC));

        trangMap.Controls.Add(l);

        // The Map tab owns the start address of its 1-D/2-D tables; the X-Axis / Y-Axis tabs
        // own — and edit — those of axis 1 / 2.
        int Xac = 1;
        // Axis tabs go in right after Map. Xac advances so Y follows X and the 3d tab follows
        // whichever axis tabs exist. coTheTruc false leaves both out, and TrucX and TrucY then
        // stay null.
        if (coTheTruc && m.X != null) { TrucX = new(this, m.X, nen); cac.TabPages.Insert(Xac++, TrucX.Trang("X-Axis")); }
        if (coTheTruc && m.Y != null) { TrucY = new(this, m.Y, nen); cac.TabPages.Insert(Xac++, TrucY.Trang("Y-Axis")); }
        // The 3d tab is added only when the view is in map mode and not showing a slice.
        if (ba3d is { CheDoMap: true, CheDoLat: false })
            cac.TabPages.Insert(Xac, TheBaChieu(ba3d));

        var ghiChu = new TextBox
        {
            Multiline = true, AcceptsReturn = true, ReadOnly = true, BackColor = SystemColors.Window,
            ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill,
            Text = (m.Comment ?? "").Replace("\r\n", "\n").Replace("\n", "\r\n") // note trong ols dùng "\n"
        };
        // The text was normalised to CRLF above, and the snapshot is taken of that normalised
        // text, so an untouched comment does not count as changed. An edited one reaches the
        // writer with CRLF breaks.
        GhiChu = ghiChu;
        trangGhiChu.Controls.Add(GhiChu);

        // Tools: these buttons close the dialog with OK and run their feature afterwards.
        var congCu = new TableLayoutPanel { Dock = DockStyle.Top, ColumnCount = 1, AutoSize = true };
        // One full-width column so each Tools button stretches across the tab.
        congCu.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        congCu.Controls.Add(new Label { Text = "These functions close this dialog with 'OK':", AutoSize = true, Margin = new Padding(0, 4, 0, 4) });
        TuongTu = CongCu("Show a list of similar maps", timTuongTu, lyDoCongCu ?? "Not available yet.");
        SongSong = CongCu("Manage parallel maps", songSong, lyDoCongCu ?? "Not available yet.");
        // The two buttons without a feature are disabled with a hint; the order here is the
        // top-to-bottom order on the tab.
        congCu.Controls.AddRange([CongCu("Connect to other maps", null, "Not available yet."), TuongTu, SongSong, CongCu("Create script from changes", null, "Not available yet.")]);
        trangCongCu.Controls.Add(congCu);

        // Footer sentence: read-only without a writer, "session only" when cauSua is SUA_PHIEN,
        // and project-wide otherwise.
        var chan = new Label
        {
            Text = luu == null ? "Read-only map properties." :
                cauSua == SUA_PHIEN ? "Changes apply to this session only." :
                    "Changes apply to this project. Save to keep them.",
            AutoSize = true, MaximumSize = new System.Drawing.Size(Ui.Dp(this, 500), 0),
            ForeColor = Ui.ChromeText, Padding = new Padding(2, 4, 0, 4)
        };
        // Without a writer, a caller's read-only reason wins over CHI_XEM; with one, cauSua wins
        // over SUA_DUOC.
        _tip.SetToolTip(chan, luu == null ? (lyDoChiXem ?? CHI_XEM) : (cauSua ?? SUA_DUOC));
        var huy = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Width = Ui.Dp(this, 75), Height = Ui.Dp(this, 25) };
        var tro = new Button { Text = "Help", Width = Ui.Dp(this, 75), Height = Ui.Dp(this, 25) };
        // Opens the help topic for maps with this form as owner.
        tro.Click += (_, _) => MiroviaHelp.Show(this, "maps");
        // Right-to-left flow puts the first control added (Help) at the right edge, then Cancel,
        // and OK, added later, at the left.
        var op = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Top, AutoSize = true };
        op.Controls.AddRange([tro, huy]);
        // With a writer, OK writes first and closes only when that succeeds.
        Ok = new Button { Text = "OK", DialogResult = luu != null ? DialogResult.None : DialogResult.OK, Width = Ui.Dp(this, 75), Height = Ui.Dp(this, 25) };
        // BamOk also returns null when nothing changed, so an untouched dialog closes with OK
        // without calling the writer.
        if (luu != null) Ok.Click += (_, _) => { if (BamOk() == null) DialogResult = DialogResult.OK; };
        op.Controls.Add(Ok);
        // Enter runs the same Click handler as OK, and Esc closes with Cancel, which OnFormClosed
        // treats as undo for the 3d tab.
        AcceptButton = Ok; CancelButton = huy;
        var khung = new TableLayoutPanel { ColumnCount = 1, AutoSize = true, Dock = DockStyle.Fill };
        khung.Controls.Add(cac);
        khung.Controls.Add(chan);
        khung.Controls.Add(op);
        Controls.Add(khung);

        // ghiChu is the same instance as GhiChu. Axis tabs keep snapshots of their own.
        foreach (var o in new TextBox[] { Ten, MoTa, DonVi, Id, DiaChi, HeSo, BuDich, DoChinhXac, ghiChu })
            _ban[o] = o.Text;

        // Must come after the snapshot; otherwise nothing differs in it.
        if (luu != null) MoSua();
    }

    /// <summary>The OK button of the dialog.</summary>
    internal Button Ok { get; }

    /// <summary>Makes the writable fields of the Map tab and the axis tabs editable.</summary>
    void MoSua()
    {
        // GhiChu is included, so the comment is editable only when a writer is given.
        foreach (var o in new TextBox[] { Ten, MoTa, DonVi, Id, DiaChi, HeSo, BuDich, DoChinhXac, GhiChu })
            o.ReadOnly = false;
        // Both enabled together; ThayDoi compares each one on its own.
        Cot.Enabled = Hang.Enabled = true;
        // When the record's organisation matched no row (-1), the combo stays disabled, so an
        // unknown code cannot be replaced here.
        ToChuc.Enabled = ToChuc.SelectedIndex >= 0;
        BenPhai.Enabled = true;
        // AutoCheck lets clicks toggle these two; the boxes built with null stay disabled.
        Dau.AutoCheck = ChenhLech.AutoCheck = true;
        // Axis tabs exist only when they were inserted in the constructor.
        TrucX?.MoSua(); TrucY?.MoSua();
    }

    /// <summary>
    /// Parses a decimal: a comma counts as the decimal point only when no dot is present. "0,25"
    /// gives 0.25. "1,000.5" fails because NumberStyles.Float allows no group separator. Empty, NaN
    /// and infinities give false.
    /// </summary>
    internal static bool DocSo(string s, out double v)
    {
        // A null input is treated as empty, which then fails to parse.
        s = (s ?? "").Trim();
        if (s.IndexOf('.') < 0) s = s.Replace(',', '.');
        return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v) && double.IsFinite(v);
    }

    /// <summary>Reads a hex start address (optional "0x") less the image base; false when it is not
    /// hex or falls outside the image.</summary>
    internal static bool DocDiaChi(string s, uint nen, out uint viTri)
    {
        // Stays 0 whenever the result is false.
        viTri = 0;
        s = (s ?? "").Trim();
        // The prefix must go first, because AllowHexSpecifier accepts neither "0x" nor a sign.
        if (s.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) s = s[2..];
        if (!long.TryParse(s, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out long v)) return false;
        // "0x80001234" with base 0x80000000 gives 0x1234. An address below the base goes negative
        // and is refused on the next line.
        v -= nen;
        // Anything beyond uint range after subtracting the base is also refused.
        if (v < 0 || v > uint.MaxValue) return false;
        viTri = (uint)v;
        return true;
    }

    /// <summary>
    /// An edit that is typed back to the original text counts as unchanged.
    /// </summary>
    bool Doi(Control c) => (c.Text ?? "") != _ban[c];

    /// <summary>The fields of the dialog with what was changed written over the snapshot —
    /// <c>null</c> when nothing differs (or the text of a field does not read as its value).</summary>
    internal ThuocTinhMap? ThayDoi(out string? loi)
    {
        // Stops at the first field that does not parse: it returns null with loi set and discards
        // the partly filled record.
        loi = null;
        var t = new ThuocTinhMap();
        bool co = false;
        // Null means "unchanged"; any changed text, even an empty one, is returned and marks the
        // record as changed.
        string? Chuoi(TextBox o) { if (!Doi(o)) return null; co = true; return o.Text ?? ""; }
        t.Ten = Chuoi(Ten); t.MoTa = Chuoi(MoTa); t.DonVi = Chuoi(DonVi); t.Id = Chuoi(Id); t.ChuThich = Chuoi(GhiChu);
        // The address is parsed only when its text differs, so an untouched address is never
        // re-read.
        if (Doi(DiaChi))
        {
            if (!DocDiaChi(DiaChi.Text, _nen, out uint dc)) { loi = "Start address \"" + DiaChi.Text + "\" is not a hex address."; return null; }
            t.DiaChi = dc; co = true;
        }
        if (Doi(HeSo))
        {
            if (!DocSo(HeSo.Text, out double d)) { loi = "Factor \"" + HeSo.Text + "\" is not a number."; return null; }
            t.HeSo = d; co = true;
        }
        if (Doi(BuDich))
        {
            if (!DocSo(BuDich.Text, out double d)) { loi = "Offset \"" + BuDich.Text + "\" is not a number."; return null; }
            t.DoDoi = d; co = true;
        }
        if (Doi(DoChinhXac))
        {
            // Unlike the axis precision, an empty map precision is an error and not "automatic".
            if (!int.TryParse((DoChinhXac.Text ?? "").Trim(), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out int d)) { loi = "Precision \"" + DoChinhXac.Text + "\" is not a whole number."; return null; }
            t.Precision = d; co = true;
        }
        // The decimal value is truncated to int; the displayed counts are already whole numbers.
        if ((int)Cot.Value != _coBanGhi.cot) { t.Cot = (int)Cot.Value; co = true; }
        if ((int)Hang.Value != _coBanGhi.hang) { t.Hang = (int)Hang.Value; co = true; }
        // Compared with the record's row, not a snapshot; a blank selection (-1) is skipped.
        if (ToChuc.SelectedIndex != ChiSoToChuc(_m) && ToChuc.SelectedIndex >= 0)
        {
            // MaToChuc is the inverse of ChiSoToChuc's code table (code 1 ↔ row 2, code 9 ↔ row
            // 0). Rows holding 0 have no known code and are refused.
            uint toChuc = MaToChuc[ToChuc.SelectedIndex];
            if (toChuc == 0) { loi = "Data organization \"" + ToChuc.Text + "\" — no code for it has been seen in a map record, so MIROVIA Tune cannot write it yet."; return null; }
            t.ToChuc = toChuc; co = true;
        }
        if (Dau.Checked != _m.Signed) { t.CoDau = Dau.Checked; co = true; }
        if (ChenhLech.Checked != _m.Delta) { t.Delta = ChenhLech.Checked; co = true; }
        // Maps the row back through MaBenPhai: for example, row 1 becomes code 2.
        if (BenPhai.SelectedIndex >= 0 && BenPhai.SelectedIndex != ChiSoBenPhai(_m.RightSide)) { t.BenPhai = MaBenPhai[BenPhai.SelectedIndex]; co = true; }
        // The axis tab writes straight into loi; any error aborts the whole result. An unchanged
        // axis leaves t.X null.
        if (TrucX != null) { t.X = TrucX.ThayDoi(out loi); if (loi != null) return null; co |= t.X != null; }
        if (TrucY != null) { t.Y = TrucY.ThayDoi(out loi); if (loi != null) return null; co |= t.Y != null; }
        // Null stands both for "nothing changed" and for "error"; callers tell them apart by loi.
        return co ? t : null;
    }

    /// <summary>Writes the pending fields once; shows why when they stay unwritten. Returns that
    /// reason, or <c>null</c> on success (no change at all counts as success).</summary>
    internal string? BamOk()
    {
        // Only reachable with a writer: the OK handler is wired only when one exists, and the
        // Tools buttons check _luu first.
        string? loi = null;
        ThuocTinhMap? t = ThayDoi(out loi);
        // The writer is not called when nothing changed.
        if (loi == null && t != null) loi = _luu!(t);
        if (loi != null)
        {
            // BaoThay replaces the message box for callers that want the reason themselves.
            if (BaoThay != null) BaoThay(loi);
            else MessageBox.Show(this, loi, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return loi;
        }
        // DaLuu is set only when something was actually written, and it is never cleared.
        if (t != null) DaLuu = true;
        return null;
    }

    /// <summary>
    /// The tab control built in the constructor.
    /// </summary>
    internal TabControl CacThe { get; }
    /// <summary>
    /// Null when the map has no X axis or coTheTruc was false.
    /// </summary>
    internal TheTruc? TrucX { get; private set; }
    internal TheTruc? TrucY { get; private set; }

    /// <summary>Row of <see cref="DanhSachType"/> for a map; without a known type it follows the size.</summary>
    internal static int ChiSoType(OlsMap m) => m.Type switch
    {
        2 => 0, 3 => 1, 4 => 2, 5 => 3,
        _ => m.Rows <= 1 && m.Cols <= 1 ? 0 : m.Rows <= 1 || m.Cols <= 1 ? 1 : 2
    };

    /// <summary>Row of the data organization list for a record; without a known code it follows
    /// the element size, byte order and float flag (-1 none).</summary>
    internal static int ChiSoToChuc(OlsMap m) => m.DataOrg switch
    {
        1 => 2, 2 => 4, 3 => 3, 4 => 6, 5 => 5, 6 => 8, 7 => 7, 9 => 0,
        _ => m.Bit ? 0
            : m.Elem == 1 ? 2
            : m.Elem == 2 ? (m.Be ? 4 : 3)
            : m.Elem == 4 ? (m.Float ? (m.Be ? 8 : 7) : (m.Be ? 6 : 5))
            : -1
    };

    /// <summary>Leading whole number of a text, modulo 360; 0 when there is none.</summary>
    internal static int DocNguyen(string s)
    {
        // Takes the leading signed integer and its remainder by 360, which keeps the sign: "30°"
        // gives 30, "-400" gives -40, "abc" gives 0. Digits beyond long range fail to parse and
        // give 0.
        var k = SoNguyenDau.Match(s ?? "");
        if (!k.Success) return 0;
        // Trim drops the leading whitespace that the pattern allows.
        if (!long.TryParse(k.Value.Trim(), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out long v)) return 0;
        // The remainder fits in int because it lies between -359 and 359.
        return (int)(v % 360);
    }

    /// <summary>Leading number of a text; 0 when there is none.</summary>
    internal static double DocThuc(string s)
    {
        // "100.0 %" gives 100, ".5x" gives 0.5, and "1,5" gives 1 because the pattern stops at the
        // comma. "1e400" matches but parses to infinity and is turned into 0.
        var k = SoThucDau.Match(s ?? "");
        if (!k.Success || !double.TryParse(k.Value.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double v) || !double.IsFinite(v)) return 0;
        return v;
    }

    /// <summary>Perspective kept within 0.01 .. 2.</summary>
    internal static double KepPhoiCanh(double p) => double.IsNaN(p) ? 0.01 : Math.Clamp(p, 0.01, 2);

    /// <summary>
    /// Indexed by row of the data organisation list; values are record codes, and 0 marks rows with
    /// no known code.
    /// </summary>
    internal static readonly uint[] MaToChuc = [9, 0, 1, 3, 2, 5, 4, 7, 6, 0, 0];
    /// <summary>
    /// Inverse of ChiSoBenPhai: rows 0..3 give codes 0, 2, 1, 3.
    /// </summary>
    internal static readonly uint[] MaBenPhai = [0, 2, 1, 3];
    /// <summary>
    /// Rows match ChiSoType: record types 2, 3, 4 and 5 give rows 0 to 3.
    /// </summary>
    internal static readonly string[] DanhSachType =
        ["Single value", "Onedimensional", "Twodimensional", "2D Inverse"];
    /// <summary>Data sources of an axis (the X-Axis / Y-Axis tabs).</summary>
    internal static readonly string[] DanhSachNguon =
        ["1, 2, 3, ...", "Eprom", "Eprom, add", "Eprom, subtract", "Eprom, backwards", "Eprom (Data,Index)",
         "Eprom (Index,Data)", "Free editable numbers", "Free editable texts"];

    /// <summary>
    /// Accepts "12.", ".5" and "1e3", but needs at least one digit; anchored at the start of the
    /// text.
    /// </summary>
    static readonly Regex SoThucDau = new(@"^\s*[+-]?(\d+\.?\d*|\.\d+)([eE][+-]?\d+)?", RegexOptions.CultureInvariant);
    /// <summary>
    /// Leading signed digits only; used for the rotation field.
    /// </summary>
    static readonly Regex SoNguyenDau = new(@"^\s*[+-]?\d+", RegexOptions.CultureInvariant);

    /// <summary>Ô của <see cref="_m"/>, read-only until the dialog can write. Rộng 0 = Fill.</summary>
    TextBox Box(string gt, int rong = 0, string? chuaDoc = null)
    {
        // Starts read-only; MoSua unlocks only the boxes it lists.
        var o = new TextBox { Text = gt ?? "", ReadOnly = true, BackColor = SystemColors.Window, Margin = new Padding(2) };
        // A width of 0 means Fill; otherwise the width is scaled by Ui.Dp.
        if (rong > 0) o.Width = Ui.Dp(this, rong); else o.Dock = DockStyle.Fill;
        if (chuaDoc != null) _tip.SetToolTip(o, chuaDoc);
        return o;
    }

    /// <summary>
    /// Disabled placeholder button whose tooltip gives the reason; the minimum width keeps
    /// one-character captions from shrinking.
    /// </summary>
    Button NutChuaDung(string chu, string lyDo)
    { var n = new Button { Text = chu, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Enabled = false, Margin = new Padding(2), MinimumSize = new Size(Ui.Dp(this, 22), 0) }; _tip.SetToolTip(n, lyDo); return n; }

    /// <summary>
    /// Single row without wrapping, so a field and its buttons stay on one line.
    /// </summary>
    internal static FlowLayoutPanel FlowOf(params Control[] cs)
    {
        var f = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0), Dock = DockStyle.Fill };
        f.Controls.AddRange(cs);
        return f;
    }

    /// <summary>
    /// Disabled until MoSua. chiSo must be -1 or a valid row, and -1 leaves the box blank.
    /// </summary>
    ComboBox Combo(string[] ds, int chiSo, string? chuaDoc = null)
    {
        var c = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Enabled = false, Dock = DockStyle.Fill, Margin = new Padding(2) };
        c.Items.AddRange(ds); c.SelectedIndex = chiSo;
        if (chuaDoc != null) _tip.SetToolTip(c, chuaDoc);
        return c;
    }

    /// <summary>
    /// AutoCheck off shows the value but ignores clicks. A null value gives a disabled, unchecked
    /// box with the LOI_CHUA_DOC hint.
    /// </summary>
    CheckBox Check(string chu, bool? gt)
    {
        var c = new CheckBox { Text = chu, AutoSize = true, AutoCheck = false, Margin = new Padding(2), Checked = gt ?? false, Enabled = gt.HasValue };
        if (gt == null) _tip.SetToolTip(c, LOI_CHUA_DOC);
        return c;
    }

    /// <summary>A value-range number as text (G15, invariant); empty when missing.</summary>
    internal static string SoVung(double? v) => v == null ? "" : v.Value.ToString("G15", CultureInfo.InvariantCulture);

    /// <summary>A Tools button: writes the pending changes, then closes with OK and leaves its feature
    /// to run afterwards; without a feature it stays disabled with a hint.</summary>
    Button CongCu(string chu, Action? lam, string lyDo)
    {
        // Enabled only when a feature is given.
        var nut = new Button { Text = chu, Dock = DockStyle.Fill, Height = Ui.Dp(this, 24), Enabled = lam != null, Margin = new Padding(0, 1, 0, 1) };
        if (lam != null)
            nut.Click += (s, e) => { if (_luu != null && BamOk() != null) return; ViecSauKhiDong = lam; DialogResult = DialogResult.OK; Close(); };
        else
            _tip.SetToolTip(nut, lyDo);
        return nut;
    }

    /// <summary>
    /// UseMnemonic turns "&amp;" in captions such as "&amp;Standard" into an Alt shortcut.
    /// </summary>
    Button NutLuoi(string chu, int cao = 22) => new()
    { Text = chu, Width = Ui.Dp(this, 60), Height = Ui.Dp(this, cao), Margin = new Padding(2), UseMnemonic = true };

    /// <summary>The CSV path, its file button and its options are enabled only while measured values are shown.</summary>
    void CoSoCsv() { var o = O3dDuongDan; var dchon = Nut3dChonTep;
                     // The swap and thin-out options need the measured-values box to be both
                     // enabled and checked; the path and its "..." button then follow the swap
                     // option's state.
                     O3dDoiCot.Enabled = O3dThinOut.Enabled = O3dDoDac.Enabled && O3dDoDac.Checked; dchon.Enabled = o.Enabled = O3dDoiCot.Enabled; }
    /// <summary>
    /// Pushes all four CSV settings into the view at once on every change.
    /// </summary>
    void SuaCsv() => _ba!.DatDiemDo(O3dDuongDan.Text, O3dDoDac.Checked, O3dDoiCot.Checked, O3dThinOut.Checked);

    /// <summary>An axis tab (X-Axis / Y-Axis) of the dialog.</summary>
    internal sealed class TheTruc
    {
        /// <summary>
        /// Axis fields; MoTa holds the axis name and ThayDoi writes it as Ten.
        /// </summary>
        internal readonly TextBox MoTa, DonVi, Id, DiaChi, HeSo, BuDich, DoChinhXac;
        internal readonly ComboBox Nguon, ToChuc, DinhDangSo;
        internal readonly CheckBox Dau, NghichDao, Guong;
        readonly TableLayoutPanel _l;
        readonly OlsAxis _a;
        readonly uint _nen;
        /// <summary>
        /// Combo row at opening, compared instead of recomputing it from the axis.
        /// </summary>
        readonly int _toChucGoc;
        readonly Dictionary<Control, string> _ban = [];
        /// <summary>
        /// The parent dialog, used for DPI scaling and its shared tooltip.
        /// </summary>
        readonly HopThuocTinhMap _hop;
        /// <summary>
        /// Builds the rows in display order; only text boxes listed in the snapshot loop at the end
        /// are compared later.
        /// </summary>
        internal TheTruc(HopThuocTinhMap hop, OlsAxis a, uint nen)
        {
            _hop = hop;
            _a = a;
            _nen = nen;
            _l = new TableLayoutPanel
            { Dock = DockStyle.Fill, ColumnCount = 2, AutoScroll = true, Padding = new Padding(Ui.Dp(hop, 4)) };
            _l.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            _l.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            MoTa = Box(a.Name, 220);
            MoTa.Dock = DockStyle.Fill;
            Nhan("Description:", MoTa);
            DonVi = Box(a.Unit, 70);
            // The axis Id is not read and opens empty; it is not in the snapshot.
            Id = Box("", 110, HopThuocTinhMap.LOI_CHUA_DOC);
            Nhan("Unit:", FlowOf(DonVi, NutChuaDung(">"), new Label { Text = "Id:", AutoSize = true, Margin = new Padding(6, 6, 2, 0) }, Id, NutChuaDung(">")));
            // The row comes from ChiSoNguon. The combo is never enabled, so the source cannot be
            // changed here.
            Nguon = Combo(HopThuocTinhMap.DanhSachNguon, HopThuocTinhMap.ChiSoNguon(a), 180,
                a.Nhung ? "Axis points are stored inside the map definition." : null);
            Nhan("Data source:", FlowOf(Nguon, NutChuaDung("…")));
            // Embedded axes have no image address and show empty; the others show base plus offset
            // in hex, as on the Map tab.
            DiaChi = Box(a.Nhung ? "" : ((long)nen + a.Addr).ToString("X", CultureInfo.InvariantCulture), 70,
                a.Nhung ? "Axis points are stored inside the map definition; there is no address in the image." : null);
            Nhan("Start address:", FlowOf(DiaChi, NutChuaDung("◂▸"), NutChuaDung("From hexdumpcursor")));
            // Shown only: it never becomes clickable and ThayDoi ignores it.
            Guong = Check("Mirror map", a.Guong);
            Nhan("", FlowOf(Guong, NutChuaDung("Search axis…")));
            // A temporary record lets ChiSoToChuc work out the row from the axis's own
            // organisation fields.
            OlsMap oAxis = new OlsMap { DataOrg = a.DataOrg, Elem = a.Elem, Be = a.Be, Float = a.Float }; // the axis points live in *their* record, not in the value grid of the map
            // Embedded axes get -1, so MoSua leaves the combo disabled.
            ToChuc = Combo(HopThuocTinhHex.DanhSachValues, a.Nhung ? -1 : HopThuocTinhMap.ChiSoToChuc(oAxis), 140);
            Nhan("Data organization:", FlowOf(ToChuc, new Label { Text = "Skip bytes:", AutoSize = true, Margin = new Padding(6, 6, 2, 0) }, Box("", 40, HopThuocTinhMap.LOI_CHUA_DOC)));
            DinhDangSo = Combo(HopThuocTinhHex.DanhSachNumberFormat, -1, 220, HopThuocTinhMap.LOI_CHUA_DOC);
            Nhan("Number format:", DinhDangSo);
            Dau = Check("Sign", a.Signed);
            Nhan("", Dau);
            // A null control gives a row with an empty label in the field column.
            Nhan("Signature id:", null);
            Nhan("Formula:", FlowOf(new Label { Text = "f(x)=", AutoSize = true, Margin = new Padding(0, 6, 2, 0) }, Box("", 190, HopThuocTinhMap.LOI_CHUA_DOC)));
            HeSo = Box(a.Factor.ToString("G", CultureInfo.InvariantCulture), 70);
            BuDich = Box(a.Offset.ToString("G", CultureInfo.InvariantCulture), 60);
            Nhan("Factor, offset:", FlowOf(new Label { Text = "Value=", AutoSize = true, Margin = new Padding(0, 6, 2, 0) }, HeSo,
                new Label { Text = "* Eprom / 1 +", AutoSize = true, Margin = new Padding(2, 6, 2, 0) }, BuDich));
            NghichDao = Check("Reciprocal:", null);
            Nhan("", NghichDao);
            // A negative precision shows as empty. ThayDoi turns empty back into -1, so -1, shown
            // as "", edited to "2", gives 2, and clearing the field gives -1.
            DoChinhXac = Box(a.Precision < 0 ? "" : a.Precision.ToString(CultureInfo.InvariantCulture), 40, a.Precision < 0 ? "The number of decimals is chosen automatically (Precision = −1 in the record)." : null);
            Nhan("Precision:", DoChinhXac);

            // Taken before MoSua, like the Map tab's snapshot.
            _toChucGoc = ToChuc.SelectedIndex;
            foreach (var o in new TextBox[] { MoTa, DonVi, DiaChi, HeSo, BuDich, DoChinhXac })
                _ban[o] = o.Text;
        }

        /// <summary>Makes the writable fields of this axis editable.</summary>
        internal void MoSua()
        {
            // The address is handled separately on the next line.
            foreach (var o in new TextBox[] { MoTa, DonVi, HeSo, BuDich, DoChinhXac })
                o.ReadOnly = false;
            // DataSrc 0 and 1 both show as the "Eprom" row, but only 1 unlocks the address.
            DiaChi.ReadOnly = _a.Nhung || _a.DataSrc != 1; // only source 1 is editable
            // Disabled for embedded axes and for an organisation with no matching row.
            ToChuc.Enabled = !_a.Nhung && ToChuc.SelectedIndex >= 0;
            Dau.AutoCheck = true;
        }

        /// <summary>Changed fields of this axis over its snapshot; null = unchanged.</summary>
        internal ThuocTinhTruc? ThayDoi(out string? loi)
        {
            loi = null;
            var t = new ThuocTinhTruc();
            bool co = false;
            // Uses this tab's own snapshot, not the dialog's.
            bool Doi(Control c) => (c.Text ?? "") != _ban[c];
            if (Doi(MoTa)) { t.Ten = MoTa.Text ?? ""; co = true; }
            if (Doi(DonVi)) { t.DonVi = DonVi.Text ?? ""; co = true; }
            // A read-only address never differs from its snapshot, so only an unlocked one is
            // parsed.
            if (Doi(DiaChi))
            {
                if (!HopThuocTinhMap.DocDiaChi(DiaChi.Text, _nen, out uint dc)) { loi = "Axis start address \"" + DiaChi.Text + "\" is not a hex address."; return null; }
                t.DiaChi = dc; co = true;
            }
            if (Doi(HeSo))
            {
                if (!HopThuocTinhMap.DocSo(HeSo.Text, out double d)) { loi = "Axis factor \"" + HeSo.Text + "\" is not a number."; return null; }
                t.HeSo = d; co = true;
            }
            if (Doi(BuDich))
            {
                if (!HopThuocTinhMap.DocSo(BuDich.Text, out double d)) { loi = "Axis offset \"" + BuDich.Text + "\" is not a number."; return null; }
                t.DoDoi = d; co = true;
            }
            if (Doi(DoChinhXac))
            {
                string s = (DoChinhXac.Text ?? "").Trim();
                // An empty field means automatic and becomes -1.
                int d = -1;
                if (s.Length > 0 && !int.TryParse(s, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out d)) { loi = "Axis precision \"" + DoChinhXac.Text + "\" is not a whole number."; return null; }
                t.Precision = d; co = true;
            }
            // Compared with the row at opening; a blank selection is skipped.
            if (ToChuc.SelectedIndex >= 0 && ToChuc.SelectedIndex != _toChucGoc)
            {
                uint toChuc = HopThuocTinhMap.MaToChuc[ToChuc.SelectedIndex];
                // Besides rows with no known code, code 9 (row 0) is refused for axes as well.
                if (toChuc == 0 || toChuc == 9) { loi = "Axis data organization \"" + ToChuc.Text + "\" — MIROVIA Tune cannot write this for an axis yet."; return null; }
                t.ToChuc = toChuc; co = true;
            }
            // Compared with the axis record itself.
            if (Dau.Checked != _a.Signed) { t.CoDau = Dau.Checked; co = true; }
            return co ? t : null;
        }

        /// <summary>
        /// Wraps the layout in a new page. A control has one parent, so a second call would move
        /// the layout to the newer page.
        /// </summary>
        internal TabPage Trang(string ten) => new(ten) { BackColor = SystemColors.Control, Padding = new Padding(Ui.Dp(_l, 6)), Controls = { _l } };

        /// <summary>
        /// Same two-cell row pattern as on the Map tab; a null control leaves an empty label in the
        /// second cell.
        /// </summary>
        void Nhan(string nhan, Control? c)
        {
            _l.RowCount++;
            _l.Controls.Add(new Label { Text = nhan, AutoSize = true, Margin = new Padding(0, Ui.Dp(_hop, 6), Ui.Dp(_hop, 6), 0) });
            _l.Controls.Add(c ?? new Label { AutoSize = true });
        }

        /// <summary>
        /// Always a fixed width here; callers set Dock themselves where they need Fill.
        /// </summary>
        TextBox Box(string gt, int rong, string? chuaDoc = null)
        {
            var o = new TextBox { Text = gt ?? "", ReadOnly = true, BackColor = SystemColors.Window, Margin = new Padding(2) };
            o.Width = Ui.Dp(_hop, rong);
            if (chuaDoc != null) _hop._tip.SetToolTip(o, chuaDoc);
            return o;
        }

        /// <summary>
        /// Every placeholder button on an axis tab uses the read-only hint.
        /// </summary>
        Button NutChuaDung(string chu)
        {
            var n = new Button { Text = chu, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Enabled = false, Margin = new Padding(2) };
            _hop._tip.SetToolTip(n, HopThuocTinhMap.CHI_XEM);
            return n;
        }

        /// <summary>
        /// Copy of the outer FlowOf for this nested class.
        /// </summary>
        internal static FlowLayoutPanel FlowOf(params Control[] cs)
        {
            var f = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0), Dock = DockStyle.Fill };
            f.Controls.AddRange(cs);
            return f;
        }

        /// <summary>
        /// Fixed width, unlike the outer Combo, which fills its cell.
        /// </summary>
        ComboBox Combo(string[] ds, int chiSo, int rong, string? goiY = null)
        {
            var c = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Enabled = false, Width = Ui.Dp(_hop, rong), Margin = new Padding(2) };
            c.Items.AddRange(ds);
            c.SelectedIndex = chiSo;
            if (goiY != null) _hop._tip.SetToolTip(c, goiY);
            return c;
        }

        /// <summary>
        /// Same rules as the outer Check, using the parent's tooltip.
        /// </summary>
        CheckBox Check(string chu, bool? gt)
        {
            var c = new CheckBox { Text = chu, AutoSize = true, AutoCheck = false, Margin = new Padding(2), Checked = gt ?? false, Enabled = gt.HasValue };
            if (gt == null) _hop._tip.SetToolTip(c, HopThuocTinhMap.LOI_CHUA_DOC);
            return c;
        }
    }

    /// <summary>Tab "3d" of a .ols map — the view geometry of <see cref="HexDo3d"/>.</summary>
    TabPage TheBaChieu(HexDo3d ba)
    {
        // Set only here, so TraLai3d and ApDung3d do nothing when there is no 3d tab.
        _ba = ba;
        // May be null; the measured-values option is disabled in that case.
        var map = ba.MapDangVe;
        // Captured before any handler is attached, so it holds the view exactly as it was at
        // opening.
        _lucMo = new()
        {
            Xoay = ba.Xoay, PhoiCanh = ba.PhoiCanh, Z = ba.ZoomZMap, San = ba.SanMap,
            Chu = ba.ChoToiUu, Luoi = ba.DuongPhu, NhanTruc = ba.HienNhanTruc, NhanZ = ba.HienNhanZ, Map = map
        };
        // The map's stored view settings are kept as well, so a cancel can put them back.
        if (map != null)
        {
            _lucMo.XoayLuu = map.XoayLuu; _lucMo.CoXoayLuu = map.CoXoayLuu; _lucMo.ChuToiUuLucMo = map.ChuToiUuLucMo;
            _lucMo.PhoiCanhLuu = map.PhoiCanhLuu; _lucMo.ZoomZLuu = map.ZoomZLuu; _lucMo.SanZLuu = map.SanZLuu;
            _lucMo.Luoi3dLuu = map.Luoi3dLuu; _lucMo.NhanTrucLuu = map.NhanTrucLuu; _lucMo.NhanZLuu = map.NhanZLuu;
        }

        // Helpers for the 3d grid: a label, a unit label, a right-aligned 60-unit box and a check
        // box.
        Label Nhan(string chu) => new() { Text = chu, AutoSize = true, Margin = new Padding(0, Ui.Dp(this, 5), Ui.Dp(this, 18), 0) };

        Label DonVi3d(string chu) => new() { Text = chu, AutoSize = true, Margin = new Padding(0, Ui.Dp(this, 5), Ui.Dp(this, 4), 0) };
        TextBox O(string gt) => new() { Text = gt, Width = Ui.Dp(this, 60), TextAlign = HorizontalAlignment.Right, Margin = new Padding(2) };
        CheckBox Tich3d(string chu, bool gt) => new() { Text = chu, Checked = gt, AutoSize = true, Margin = new Padding(0, 2, 0, 2) };

        // Invariant formatting keeps the dot that DocThuc expects.
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        var t = new TabPage("3d") { BackColor = SystemColors.Control, Padding = new Padding(Ui.Dp(this, 10)) };

        var luoi = new TableLayoutPanel
        { Dock = DockStyle.Top, ColumnCount = 5, AutoSize = true, Margin = new Padding(0) };
        for (int i = 0; i < 5; i++) luoi.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

        O3dXoay = O(ba.Xoay.ToString(inv));
        O3dPhoiCanh = O(ba.PhoiCanh.ToString("0.00", inv));
        O3dZ = O(ba.ZoomZMap.ToString("0.00", inv));
        // The offset is shown negated: SanMap 0.25 shows "-0.250000". The handler below negates it
        // back.
        O3dSan = O((-ba.SanMap).ToString("0.000000", inv));
        Nut3dXoayMacDinh = NutLuoi("Default");
        Nut3dPhoiCanhMacDinh = NutLuoi("Default");
        Nut3dZMacDinh = NutLuoi("Default");
        Nut3dSanChuan = NutLuoi("&Standard");
        // Taller button placed in column 4, spanning the Z-Scaling and Z-Offset rows.
        Nut3dToiUu = NutLuoi("&Optimal", 48);
        luoi.Controls.Add(Nhan("Rotation"), 0, 0); luoi.Controls.Add(O3dXoay, 1, 0); luoi.Controls.Add(DonVi3d("°"), 2, 0); luoi.Controls.Add(Nut3dXoayMacDinh, 3, 0);
        luoi.Controls.Add(Nhan("Perspective:"), 0, 1); luoi.Controls.Add(O3dPhoiCanh, 1, 1); luoi.Controls.Add(Nut3dPhoiCanhMacDinh, 3, 1);
        luoi.Controls.Add(Nhan("Z-Scaling:"), 0, 2); luoi.Controls.Add(O3dZ, 1, 2); luoi.Controls.Add(DonVi3d("%"), 2, 2); luoi.Controls.Add(Nut3dZMacDinh, 3, 2);
        luoi.Controls.Add(Nhan("Z-Offset:"), 0, 3); luoi.Controls.Add(O3dSan, 1, 3); luoi.Controls.Add(Nut3dSanChuan, 3, 3);
        luoi.Controls.Add(Nut3dToiUu, 4, 2); luoi.SetRowSpan(Nut3dToiUu, 2);

        O3dNhanTruc = Tich3d("Show &axis description", ba.HienNhanTruc);
        O3dNhanZ = Tich3d("Show &vertical axis description", ba.HienNhanZ);
        O3dLuoi = Tich3d("Show &helping lines", ba.DuongPhu);
        var dungTru = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, Dock = DockStyle.Top, Padding = new Padding(0, Ui.Dp(this, 12), 0, 0) };
        dungTru.Controls.AddRange([O3dNhanTruc, O3dNhanZ, O3dLuoi]);

        // Measured values from a 3-column CSV file.
        var dd = ba.DiemDo;
        // Disabled when no map is being drawn.
        O3dDoDac = new CheckBox { Text = "Visualize measured values (CSV with 3 columns)", AutoSize = true, UseMnemonic = false, Checked = dd?.Hien == true, Enabled = map != null, Margin = new Padding(0, Ui.Dp(this, 14), 0, 2) };
        O3dDuongDan = new TextBox { Text = dd?.DuongDan ?? "", Width = Ui.Dp(this, 284), Margin = new Padding(Ui.Dp(this, 15), 0, 2, 0) };
        Nut3dChonTep = new Button { Text = "...", Width = Ui.Dp(this, 24), Height = Ui.Dp(this, 23), Margin = new Padding(0) };
        // UseMnemonic off keeps the "&" in "1&2" literal.
        O3dDoiCot = new CheckBox { Text = "Swap column 1&2", AutoSize = true, UseMnemonic = false, Checked = dd?.DoiCot12 == true, Margin = new Padding(Ui.Dp(this, 15), 2, Ui.Dp(this, 60), 2) };
        O3dThinOut = new CheckBox { Text = "Thin out data", AutoSize = true, Checked = dd?.LocGanNhat == true, Margin = new Padding(0, 2, 0, 2) };
        var hangCsv = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0) };
        hangCsv.Controls.AddRange([O3dDuongDan, Nut3dChonTep]);
        var hangTuyChon = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0) };
        hangTuyChon.Controls.AddRange([O3dDoiCot, O3dThinOut]);
        // Sets the starting enabled states before any handler is attached.
        CoSoCsv();
        // Enabled states are updated first, then the settings are pushed to the view.
        O3dDoDac.CheckedChanged += (_, _) => { CoSoCsv(); SuaCsv(); };
        // Every keystroke pushes the path to the view.
        O3dDuongDan.TextChanged += (_, _) => SuaCsv();
        O3dDoiCot.CheckedChanged += (_, _) => SuaCsv();
        O3dThinOut.CheckedChanged += (_, _) => SuaCsv();
        // The chosen file is set as text, so TextChanged pushes it on; Cancel changes nothing.
        Nut3dChonTep.Click += (_, _) => { var f = ChonTepCsv(O3dDuongDan.Text); if (f != null) O3dDuongDan.Text = f; };
        var khungCsv = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, Dock = DockStyle.Top };
        khungCsv.Controls.AddRange([O3dDoDac, hangCsv, hangTuyChon]);

        // Top-docked controls added later sit higher, so the grid ends up at the top, then the
        // check boxes, then the CSV block.
        t.Controls.Add(khungCsv);
        t.Controls.Add(dungTru);
        t.Controls.Add(luoi);

        // Changes show live in the view; closing without OK restores them (TraLai3d).
        O3dXoay.TextChanged += (_, _) => _ba.Xoay = DocNguyen(O3dXoay.Text);
        // Lenient parse, then clamp: "5" gives 2 and "abc" gives 0.01.
        O3dPhoiCanh.TextChanged += (_, _) => _ba.DatPhoiCanh(KepPhoiCanh(DocThuc(O3dPhoiCanh.Text)));
        // Typed values are kept as the map's own zoom; while a button sets the text, _zTuNut turns
        // that off.
        O3dZ.TextChanged += (_, _) => _ba.DatZoomZHop(DocThuc(O3dZ.Text), !_zTuNut);
        // Negated back to match the sign flip used when the field was filled.
        O3dSan.TextChanged += (_, _) => _ba.DatSanMap(-DocThuc(O3dSan.Text));
        O3dNhanTruc.CheckedChanged += (_, _) => _ba.HienNhanTruc = O3dNhanTruc.Checked;
        O3dNhanZ.CheckedChanged += (_, _) => _ba.HienNhanZ = O3dNhanZ.Checked;
        O3dLuoi.CheckedChanged += (_, _) => _ba.DuongPhu = O3dLuoi.Checked;
        // DocNguyen reads "30°" as 30.
        Nut3dXoayMacDinh.Click += (_, _) => O3dXoay.Text = "30°";
        Nut3dPhoiCanhMacDinh.Click += (_, _) => O3dPhoiCanh.Text = "1.0";
        // Goes through DatChuZTuNut so the default is not stored as the map's own zoom.
        Nut3dZMacDinh.Click += (_, _) => DatChuZTuNut("100.0");
        Nut3dSanChuan.Click += (_, _) => O3dSan.Text = "0.0";
        Nut3dToiUu.Click += (_, _) =>
        {
            // When the view returns no optimal Z, the Z field is left as it is.
            if (_ba.ZToiUuMap() is { } z) DatChuZTuNut(z.ToString("0.00", inv));
            // Rewrites the offset with six decimals from its parsed value, for example "0.5"
            // becoming "0.500000"; any text change goes through TextChanged into the view.
            O3dSan.Text = DocThuc(O3dSan.Text).ToString("0.000000", inv);
        };
        return t;
    }

    /// <summary>Sets the Z field from a button: the view follows without storing it as the map's own zoom.</summary>
    void DatChuZTuNut(string chu)
    {
        // The flag is read by the Z TextChanged handler, and finally clears it even if that
        // handler throws.
        _zTuNut = true;
        try
        {
            // Setting identical text would change nothing, so the view is updated directly
            // instead.
            if (O3dZ.Text == chu) _ba!.DatZoomZHop(DocThuc(chu), false);
            else O3dZ.Text = chu; // TextChanged update the map
        }
        finally { _zTuNut = false; }
    }

    /// <summary>Closed without OK: puts back the 3d view and the map's stored view settings as they
    /// were when the dialog opened.</summary>
    internal void TraLai3d()
    {
        // Nothing to restore without a 3d tab.
        if (_ba == null || _lucMo == null) return;
        var l = _lucMo;
        // Every view value is reset through the same setters the handlers use, with the zoom not
        // stored as the map's own.
        _ba.Xoay = l.Xoay; _ba.DatPhoiCanh(l.PhoiCanh); _ba.DatZoomZHop(l.Z, false);
        _ba.DatChoToiUu(l.Chu); _ba.DatSanMap(l.San); _ba.DuongPhu = l.Luoi;
        _ba.HienNhanTruc = l.NhanTruc; _ba.HienNhanZ = l.NhanZ;
        // The map's stored settings are put back only when a map was drawn at opening.
        if (l.Map is { } m)
        {
            m.XoayLuu = l.XoayLuu; m.CoXoayLuu = l.CoXoayLuu; m.ChuToiUuLucMo = l.ChuToiUuLucMo;
            m.PhoiCanhLuu = l.PhoiCanhLuu; m.ZoomZLuu = l.ZoomZLuu; m.SanZLuu = l.SanZLuu;
            m.Luoi3dLuu = l.Luoi3dLuu; m.NhanTrucLuu = l.NhanTrucLuu; m.NhanZLuu = l.NhanZLuu;
        }
    }

    /// <summary>Closed with OK: writes the 3d view into the map.</summary>
    internal void ApDung3d()
    {
        // Without a 3d tab there is nothing to keep.
        if (_ba == null) return;
        // The view first writes itself into the map; then the perspective field is re-applied,
        // clamped, from its text.
        _ba.GhiGocVaoMap();
        _ba.DatPhoiCanh(KepPhoiCanh(DocThuc(O3dPhoiCanh.Text)));
    }

    // --- file CSV cho tab 3d ("Select data file") ---

    /// <summary>The "..." button of the 3d tab: picks the CSV file; null on Cancel.</summary>
    string? ChonTepCsv(string hienTai)
    {
        // A replacement picker takes over entirely when set.
        if (ChonTepCsvThay != null) return ChonTepCsvThay(this, hienTai);
        using var d = new OpenFileDialog { Filter = "CSV (*.csv)|*.csv|All files (*.*)|*.*", CheckFileExists = true };
        // Empty text, or a bare file name with no directory, leaves the dialog at its defaults, as
        // does a path that Path rejects with ArgumentException.
        try { var t = System.IO.Path.GetDirectoryName(hienTai); if (!string.IsNullOrWhiteSpace(hienTai) && !string.IsNullOrEmpty(t)) { d.InitialDirectory = t; d.FileName = System.IO.Path.GetFileName(hienTai); } } catch (ArgumentException) { }
        // Returns the chosen path, or null on Cancel.
        return d.ShowDialog(this) == DialogResult.OK ? d.FileName : null;
    }

    /// <summary>OK keeps the changes of the 3d tab; any other close undoes them.</summary>
    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // Any close other than OK, including Esc and the window's close button, undoes the 3d
        // edits.
        base.OnFormClosed(e);
        if (DialogResult == DialogResult.OK) ApDung3d(); else TraLai3d();
    }

    /// <summary>The 3d view and the map's stored view settings as they were when the dialog opened.</summary>
    sealed class LucMo3d
    {
        /// <summary>
        /// Live view values at opening.
        /// </summary>
        internal int Xoay;
        internal double PhoiCanh;
        internal double Z;
        internal double San;
        internal bool Chu;
        internal bool Luoi;
        internal bool NhanTruc;
        internal bool NhanZ;
        /// <summary>
        /// The map drawn at opening, or null.
        /// </summary>
        internal OlsMap? Map;
        /// <summary>
        /// The map's stored view settings; the nullable ones can be absent on the map.
        /// </summary>
        internal double XoayLuu;
        internal bool CoXoayLuu;
        internal bool ChuToiUuLucMo;
        internal double? PhoiCanhLuu;
        internal double? ZoomZLuu;
        internal double? SanZLuu;
        internal bool? Luoi3dLuu;
        internal bool? NhanTrucLuu;
        internal bool? NhanZLuu;
    }
}
