/*
 * Builds a modal dialog that collects one or more bulk edits for several maps and turns them into
 * a SuaNhieuChon. The left group holds operations on cell values, and the right group holds
 * per-map property changes; beneath them sit the apply targets, an optional hex address range and
 * OK/Cancel. The seventeen operation checkboxes in _phepSong untick one another unless ChoNhieu is
 * ticked, and OK is enabled only while at least one of them is ticked. DocChon validates the text
 * boxes, tints the first bad one and reports why. NhoLuaChon copies control states into the static
 * _nho so that the next dialog's constructor can restore them through KhoiPhuc; QuenLuaChon drops
 * that memory.
 */
using System.Globalization;
using SolbeVel;

namespace SolbeVel.Map;

/// <summary>
/// The constructor builds every control in code. The static arrays below are the drop-down entries,
/// and DocChon turns the selected indices back into values, so reordering an array changes what is
/// stored.
/// </summary>
internal sealed class HopSuaNhieuMap : SolbeVel.MiroviaForm {
    /// <summary>
    /// Indices 0 to 2 are rounding modes that read Desired precision; 3 and 4 (Maximum, Minimum)
    /// read the Value box instead. LamTronCapNhat and DocChon both depend on this split.
    /// </summary>
    internal static readonly string[] LAM_TRON =
        ["Round up", "Round down", "Nearest value", "Maximum", "Minimum"];
    /// <summary>
    /// DocChon stores the index plus one, so Text = 1, 2d = 2 and 3d = 3.
    /// </summary>
    internal static readonly string[] XEM = ["Text", "2d", "3d"];
    /// <summary>
    /// Entry i must match CHUYEN_DON_VI[i]. ODonVi lists these first and the project's units after
    /// them, so an index below this length means a conversion, not a plain unit.
    /// </summary>
    internal static readonly string[] DOI_DON_VI = [
        "Convert km/h to mph", "Convert mph to km/h",
        "Convert bar to mbar", "Convert hPa to bar",
        "Convert hPa to psi", "Convert psi to hPa",
        "Convert kg/h to lbm/min", "Convert lbm/min to kg/h",
        "Convert hPa to inHg", "Convert inHg to hPa",
        "Convert °F to °C", "Convert °C to °F"];
    /// <summary>
    /// Index 0 (Add) becomes DiaChiCong = true; Set moves the start address to the typed value.
    /// </summary>
    internal static readonly string[] DIA_CHI = ["Add", "Set"];
    /// <summary>
    /// Index 0 (LoHi) becomes LoHi = true.
    /// </summary>
    internal static readonly string[] ENDIAN = ["LoHi", "HiLo"];
    /// <summary>
    /// The index is stored unchanged as BenPhai; the drop-down starts on index 2 (Bars).
    /// </summary>
    internal static readonly string[] BEN_PHAI = ["Empty", "ASCII", "Bars", "Both"];
    /// <summary>
    /// The padding spaces only line up the text in the list; DocChon maps indices 0, 1 and 2 to
    /// bases 10, 16 and 2.
    /// </summary>
    internal static readonly string[] CO_SO = [
        "Decimal          (Base 10 System)", "Hexadecimal  (Base 16 System)",
        "Binary             (Base 2 System)"];
    /// <summary>
    /// The first four entries match CHUYEN_HE_SO by index; index 4 (Factor=) writes OHeSoSo to
    /// HeSo, and index 5 (Offset=) writes it to DoDoi.
    /// </summary>
    internal static readonly string[] HE_SO = [
        "Convert °C => °F", "Convert °F => °C", "Convert inHg => hPa",
        "Convert hPa => inHg", "Factor=", "Offset="];
    /// <summary>
    /// Source and target lists for copying or swapping text fields; DocChon passes the selected
    /// indices on as ChuNguon and ChuDich.
    /// </summary>
    internal static readonly string[] CHU = ["Name", "Description", "Unit", "Id"];
    /// <summary>A unit conversion from Nguon to Dich.</summary>
    internal readonly record struct ChuyenDonVi(
        string Nguon, string Dich, double K, double C, bool KhongDoi = false, bool ChuaDo = false);
    /// <summary>
    /// Must stay in step with DOI_DON_VI. K and C fit the form result = K × value + C: °C to °F
    /// gives 100 × 9/5 + 32 = 212, and the reverse gives 212 × 5/9 − 160/9 = 100. DocChon rejects
    /// entries flagged ChuaDo.
    /// </summary>
    internal static readonly ChuyenDonVi[] CHUYEN_DON_VI = [
        new("km/h", "mph", 1.0 / 1.60934, 0),
        new("mph", "km/h", 1.60934, 0),
        new("bar", "mbar", 1e3, 0),
        new("hPa", "bar", 1e-3, 0),
        new("hPa", "psi", 1, 0, KhongDoi: true),
        new("psi", "hPa", 1, 0, ChuaDo: true),
        new("kg/h", "lbm/min", K_LBM, 0),
        new("lbm/min", "kg/h", 27.21552000010836, 0),
        new("hPa", "inHg", K_INHG, 0),
        new("inHg", "hPa", 33.863886666718315, 0),
        new("°F", "°C", 5.0 / 9.0, -32.0 * 5.0 / 9.0),
        new("°C", "°F", 9.0 / 5.0, 32),
    ];
    /// <summary>
    /// Conversions behind the first four HE_SO entries, in the same order; the duplicated factors
    /// keep both tables consistent.
    /// </summary>
    internal static readonly ChuyenDonVi[] CHUYEN_HE_SO = [
        new("°C", "°F", 9.0 / 5.0, 32),
        new("°F", "°C", 5.0 / 9.0, -32.0 * 5.0 / 9.0),
        new("inHg", "hPa", 33.863886666718315, 0),
        new("hPa", "inHg", K_INHG, 0)];
    /// <summary>
    /// Index 0 (&lt;=&gt;) sets ChuDoiCho = true, which swaps the fields; index 1 (=&gt;) copies
    /// them.
    /// </summary>
    internal static readonly string[] CHIEU = ["<=>", "=>"];
    /// <summary>
    /// 25 entries: "clear" at 0, fourteen "set" at 1 to 14, and digits "0" to "9" at 15 to 24.
    /// DocChon stores indices up to 14 unchanged and maps the digits to 200 to 209.
    /// </summary>
    internal static readonly string[] CO =
        ["clear", .. Enumerable.Repeat("set", 14), .. Enumerable.Range(0, 10)
                .Select(i => i.ToString(CultureInfo.InvariantCulture))];

    /// <summary>
    /// Value operations and apply targets; the operation checkboxes among them also join _phepSong.
    /// </summary>
    internal readonly CheckBox DatGoc, DatSo, DatHex, Cong, PhanTram, ChoNhieu,
        ApXTruc, ApYTruc, ApMap;
    internal readonly TextBox ODatSo, ODatHex, OCong, OTu, ODen;
    internal readonly LinkLabel LayVung;
    internal readonly ComboBox OLamTron, OCo, OXem, ODonVi, ODiaChi, OEndian, OBenPhai,
        OCoSo, OHeSo, OChuNguon, OChuChieu, OChuDich;
    internal readonly CheckBox TCo, TXem, TDonVi, TEndian, TBenPhai, TCoSo, THeSo, TLeadPre,
        TLamTron, TDoi2d, TDiaChi, TChu, TKieu, TTrucTron, TCoXY, TDiaChiTruc;
    internal readonly TextBox OHeSoSo, OLeading, OPrecision, OChuSo, OGiaTriLamTron, ODiaChiSo;
    internal readonly CheckBox TDan;
    internal readonly TextBox ODanX, ODanY;
    private const string XAM_DINH_NGHIA = "Not available yet: map definitions cannot be written to the .ols file yet — a bulk change would be lost on reopening.";
    private const string XAM_CHUA_DO = "Not available yet: bulk editing of this item.";
    private const double K_INHG = 0.0295299830714;           // 1 hPa in inHg
    private const double K_LBM = 0.03674374033625;           // 1 kg/h in lbm/min
    internal readonly Button Ok, Huy;
    /// <summary>
    /// Static, so it outlives each dialog. Keys are the names from CacONho, and values are bool for
    /// checkboxes, int or string for drop-downs, and string for text boxes. When null, the
    /// constructor skips restoring.
    /// </summary>
    private static Dictionary<string, object?>? _nho;
    /// <summary>
    /// Returns the current hexdump selection; if it is null or returns null, the link only shows a
    /// tooltip.
    /// </summary>
    private readonly Func<(long Tu, long Den)?>? _vungHex;
    /// <summary>
    /// The mutually exclusive operation checkboxes; together they also decide whether OK is
    /// enabled.
    /// </summary>
    private readonly List<CheckBox> _phepSong;
    /// <summary>
    /// Guard that makes the exclusivity handlers return at once while code changes ticks, so
    /// unticking the others or restoring state does not cascade.
    /// </summary>
    private bool _dangGo;

    internal HopSuaNhieuMap(
        int soMap, Func<(long Tu, long Den)?>? vungHex,
        IEnumerable<string>? donViDuAn = null) {
        _vungHex = vungHex;
        Text = "Edit multiple maps";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        Font = Ui.Body;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        var tip = new ToolTip();
        var ngoai = new TableLayoutPanel {
            AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, ColumnCount = 2, Dock = DockStyle.Fill,
            Padding = new Padding(10),
        };
        ngoai.ColumnStyles.Add(new(SizeType.AutoSize));
        ngoai.ColumnStyles.Add(new(SizeType.AutoSize));
        var nhom1 = new GroupBox {
            Text = "All map values in the selected maps:", AutoSize = true, Dock = DockStyle.Fill, Padding = new Padding(8),
        };
        var bang = new TableLayoutPanel {
            AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, ColumnCount = 3, Dock = DockStyle.Fill,
        };
        bang.ColumnStyles.Add(new(SizeType.AutoSize));
        bang.ColumnStyles.Add(new(SizeType.AutoSize));
        bang.ColumnStyles.Add(new(SizeType.AutoSize));
        int dong = 0;
        // Adds one auto-sized row to the value table and places up to three controls in columns 0
        // to 2; dong advances on every call, even if every control is null.
        void Hang(Control? a, Control? b = null, Control? c = null) {
            bang.RowStyles.Add(new(SizeType.AutoSize));
            if (a is not null) bang.Controls.Add(a, 0, dong);
            if (b is not null) bang.Controls.Add(b, 1, dong);
            if (c is not null) bang.Controls.Add(c, 2, dong);
            dong++;
        }
        // Options whose text ends in "*)" refer to the "*) Apply on:" frame below.
        DatGoc = BoOp("Set to original (or reference project) *)");
        DatSo = BoOp("Set to this decimal value: *)");
        ODatSo = BoBox();
        DatHex = BoOp("Set to this hex value: *)");
        ODatHex = BoBox();
        Hang(DatGoc);
        Hang(DatSo, ODatSo);
        Hang(DatHex, ODatHex);
        tip.SetToolTip(DatGoc, "Sets every cell to its value in the comparison base (Original / reference version / connected project).");
        tip.SetToolTip(DatSo, "Sets every cell to this displayed value (whole number, written modulo the cell width; negative values change nothing). With Apply on X-Axis / Y-Axis the axis points in the data are set too.");
        tip.SetToolTip(DatHex, "Sets every cell to this displayed value written in hex (64 = 100).");
        Cong = BoOp("Add this decimal value: *)");
        OCong = BoBox();
        // The percental tick sits in the third column of the Add row and changes how the add value
        // is applied.
        PhanTram = new CheckBox { Text = "percental", AutoSize = true, Margin = new Padding(8, 5, 3, 3) };
        Hang(Cong, OCong, PhanTram);
        tip.SetToolTip(Cong, "Adds this displayed value to each cell — results below 0 become 0. Percental: raw × (1 + value / 100), cut toward 0.");
        // Round/Limit:
        TLamTron = BoOp("Round/Limit:");
        OLamTron = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 130 };
        OLamTron.Items.AddRange(LAM_TRON);
        // Restores the remembered Round/Limit mode only when it is a valid index from 0 to 4;
        // otherwise it falls back to index 1 (Round down).
        OLamTron.SelectedIndex = HopLamTron.HamNho is >= 0 and <= 4 ? HopLamTron.HamNho : 1;
        var le1 = new Label { Text = "Desired precision:", AutoSize = true, Margin = new Padding(22, 6, 3, 3) };
        // Both boxes start with the texts NhoLuaChon last saved in HopLamTron, not with the usual
        // "0".
        OChuSo = BoBox(HopLamTron.ChuSoNho, 60);
        var le2 = new Label { Text = "Value:", AutoSize = true, Margin = new Padding(22, 6, 3, 3) };
        OGiaTriLamTron = BoBox(HopLamTron.GiaTriNho, 60);
        Hang(TLamTron, OLamTron);
        Hang(le1, OChuSo);
        Hang(le2, OGiaTriLamTron);
        // Ticking the option and changing the mode both call LamTronCapNhat, so the right input
        // box is enabled.
        TLamTron.CheckedChanged += (_, _) => LamTronCapNhat();
        OLamTron.SelectedIndexChanged += (_, _) => LamTronCapNhat();
        // Selection indices outside the item range, such as -1, leave nothing selected; the unit
        // list relies on that.
        ComboBox Hop(int rong, int chon, IEnumerable<string> muc) {
            var x = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = rong, Margin = new Padding(3) };
            x.Items.AddRange([.. muc]);
            if (chon >= 0 && chon < x.Items.Count) x.SelectedIndex = chon;
            return x;
        }
        // Called once here so the combo and both boxes start disabled while Round/Limit is
        // unticked.
        LamTronCapNhat();
        tip.SetToolTip(TLamTron, "Rounds every cell of each map to the desired precision (cut toward 0, like Round/limit values) or limits it to Maximum / Minimum value. Axis points are not changed.");
        // Paste clipboard here: — clipboard content pasted at start X / Y:
        TDan = BoOp("Paste clipboard here:");
        ODanX = BoBox("", 50);
        ODanY = BoBox("", 50);
        var lDanHuong = new Label {
            Text = "Empty=Copy position. (0|0)=top left. (-1|0)=Y-axis. (0|-1)=X-axis.",
            AutoSize = true, ForeColor = Ui.Muted, Font = Ui.Small, Margin = new Padding(22, 2, 3, 3),
        };
        var hDan = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0) };
        hDan.Controls.Add(new Label { Text = "X:", AutoSize = true, Margin = new Padding(22, 6, 3, 3) });
        hDan.Controls.Add(ODanX);
        hDan.Controls.Add(new Label { Text = "Y:", AutoSize = true, Margin = new Padding(10, 6, 3, 3) });
        hDan.Controls.Add(ODanY);
        // The paste coordinates stay disabled until Paste clipboard here is ticked.
        ODanX.Enabled = ODanY.Enabled = false;
        TDan.CheckedChanged += (_, _) => ODanX.Enabled = ODanY.Enabled = TDan.Checked;
        Hang(TDan);
        Hang(hDan);
        // The X/Y row and the hint below it span all three columns, so the hint's width does not
        // stretch column 0.
        bang.SetColumnSpan(hDan, 3);
        Hang(lDanHuong);
        bang.SetColumnSpan(lDanHuong, 3);
        tip.SetToolTip(TDan, "Pastes the cells copied in a map window onto every selected map — the raw values, block cell (r, c) to cell (Y + r, X + c); X = -1 pastes the first column onto the Y axis, Y = -1 the first row onto the X axis.");
        nhom1.Controls.Add(bang);
        // All selected maps: each option with its inputs in one row.
        var nhom2 = new GroupBox {
            Text = "All selected maps:", AutoSize = true, Dock = DockStyle.Fill, Padding = new Padding(8),
        };
        var bangf = new TableLayoutPanel {
            AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, ColumnCount = 2, Dock = DockStyle.Fill,
        };
        bangf.ColumnStyles.Add(new(SizeType.AutoSize));
        bangf.ColumnStyles.Add(new(SizeType.AutoSize));
        int dongF = 0;
        // Disables a control and shows the reason as its tooltip.
        void TatVoiLyDo(Control c, string lyDo) {
            c.Enabled = false;
            tip.SetToolTip(c, lyDo);
        }
        // Adds one row to the right-hand table: the option checkbox in column 0 and its inputs in
        // a flow panel in column 1. With no reason, the inputs start disabled and follow the
        // checkbox. With a reason, the checkbox and inputs stay disabled and show it. A row
        // without inputs gets no panel.
        CheckBox OpPhu(string chu, string? lyDo, params Control[] them) {
            var t = BoOp(chu);
            if (lyDo != null) TatVoiLyDo(t, lyDo);
            var hang = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0) };
            foreach (var c in them) {
                if (lyDo != null) TatVoiLyDo(c, lyDo);
                else c.Enabled = false;
                hang.Controls.Add(c);
            }
            if (lyDo == null)
                t.CheckedChanged += (_, _) => { foreach (var c in them) c.Enabled = t.Checked; };
            bangf.RowStyles.Add(new(SizeType.AutoSize));
            bangf.Controls.Add(t, 0, dongF);
            if (them.Length != 0) bangf.Controls.Add(hang, 1, dongF);
            dongF++;
            return t;
        }
        OCo = Hop(130, 0, CO);
        OXem = Hop(130, 0, XEM);
        // Conversions come first and the project's units follow; with selection -1 nothing is
        // chosen, and DocChon rejects that.
        ODonVi = Hop(150, -1, DOI_DON_VI.Concat(donViDuAn ?? Enumerable.Empty<string>()));
        ODiaChi = Hop(60, 0, DIA_CHI);
        OEndian = Hop(130, 0, ENDIAN);
        OBenPhai = Hop(130, 2, BEN_PHAI);
        OCoSo = Hop(190, 0, CO_SO);
        OHeSo = Hop(150, 0, HE_SO);
        OChuNguon = Hop(90, 0, CHU);
        OChuChieu = Hop(55, 0, CHIEU);
        OChuDich = Hop(90, 0, CHU);
        // Type starts ticked, so a plain Swap 2d tick already asks for a type swap.
        TKieu = new CheckBox { Text = "Type", AutoSize = true, Checked = true };
        TTrucTron = new CheckBox { Text = "Complete axis", AutoSize = true };
        TCoXY = new CheckBox { Text = "X/Y size", AutoSize = true };
        TDiaChiTruc = new CheckBox { Text = "Only axis address", AutoSize = true };
        // Complete axis ticks X/Y size; Only axis address unticks Complete axis.
        TTrucTron.CheckedChanged += (_, _) => { if (TTrucTron.Checked) TCoXY.Checked = true; };
        // The two handlers only act on a tick: ticking Only axis address unticks Complete axis,
        // but X/Y size stays ticked.
        TDiaChiTruc.CheckedChanged += (_, _) => { if (TDiaChiTruc.Checked) TTrucTron.Checked = false; };
        // The minimum width is the caption's measured width converted to 96-DPI units plus 20, so
        // Dpi auto-scaling does not clip the caption. At 144 DPI, a 150-pixel caption gives 150 ×
        // 96 / 144 + 20 = 120.
        GroupBox Khung(string chu) => new() {
            Text = chu, AutoSize = true, Padding = new Padding(6),
            MinimumSize = new(
                (int)Math.Ceiling(TextRenderer.MeasureText(chu, Ui.Body).Width * 96.0 / DeviceDpi) + 20, 0),
        };
        // Swap 2d maps:
        TDoi2d = OpPhu("Swap 2d maps:", null, TKieu, TTrucTron, TCoXY, TDiaChiTruc);
        tip.SetToolTip(TDoi2d, "Type: two-dimensional → 2D Inverse. X/Y size: swaps columns and rows. Complete axis: swaps the whole X and Y axis definitions. Only axis address: swaps the two axis addresses. Cell values are not changed.");
        // Flag:
        TCo = OpPhu("Flag:", null, OCo);
        // View:
        TXem = OpPhu("View:", null, OXem);
        // Unit: — Convert entries change unit, factor and offset.
        TDonVi = OpPhu("Unit: *)", null, ODonVi);
        // Address:
        ODiaChiSo = BoBox("0");
        // The "(hex)" label is passed as an input, so it is enabled and disabled with the row like
        // the boxes.
        TDiaChi = OpPhu("Address: *)", null, ODiaChi, ODiaChiSo, new Label { Text = "(hex)", AutoSize = true, Margin = new Padding(3, 6, 3, 3) });
        tip.SetToolTip(TDiaChi, "Add: adds this hex number to the start address (wraps at 32 bit). Set: moves the start to this address. With Apply on X-Axis / Y-Axis the axes are moved the same way.");
        // Endian: / Right side:
        TEndian = OpPhu("Endian: *)", null, OEndian);
        TBenPhai = OpPhu("Right side:", null, OBenPhai);
        // Number format, Faktor/Offset, Leading / Precision:
        TCoSo = OpPhu("Number format: *)", null, OCoSo);
        // The Leading and Precision boxes start empty, which DocLeadPre reads as unchanged.
        OHeSoSo = BoBox("0", 60);
        OLeading = BoBox("", 55);
        OPrecision = BoBox("", 55);
        THeSo = OpPhu("Faktor/Offset: *)", null, OHeSo, OHeSoSo);
        TLeadPre = OpPhu("Leading / Precision: *)", null, OLeading, OPrecision);
        tip.SetToolTip(TCo, "Sets the flag number of every selected map: clear = no flag, set = flag colour 1 … 14, 0 … 9 = a digit. The M. column of the map list draws only the red flag yet.");
        tip.SetToolTip(TDonVi, "Sets the unit of every selected map (and of its axes when Apply on X-Axis / Y-Axis is ticked). A Convert entry changes unit, factor and offset only where the source unit is used.");
        tip.SetToolTip(THeSo, "Factor= / Offset= sets the factor / offset of every selected map (and of its axes when ticked). A Convert entry changes unit, factor and offset only where the source unit is used.");
        tip.SetToolTip(TLeadPre, "Empty box: unchanged. \"-\": automatic. Leading is stored only by newer project formats.");
        // Copy/swap text fields:
        TChu = OpPhu("Copy/swap text fields: *)", null, OChuNguon, OChuChieu, OChuDich);
        tip.SetToolTip(TChu, "=> copies the left text field of each map into the right one, <=> swaps them (map texts only, not the axes).");
        nhom2.Controls.Add(bangf);
        ngoai.Controls.Add(nhom1, 0, 0);
        ngoai.Controls.Add(nhom2, 1, 0);
        ngoai.RowStyles.Add(new(SizeType.AutoSize));
        // Row 1: Allow more than 1 checkbox.
        ChoNhieu = new CheckBox {
            Text = "Allow more than 1 checkbox at the same time", AutoSize = true, Margin = new Padding(3, 6, 3, 3),
        };
        ngoai.RowStyles.Add(new(SizeType.AutoSize));
        ngoai.Controls.Add(ChoNhieu, 0, 1);
        tip.SetToolTip(ChoNhieu, "On: several operations can be ticked and run top to bottom. Off (default): ticking one operation unticks the others.");
        // Row 2: Apply on X/Y/Map and "only axes / map in address range:".
        var apply = new FlowLayoutPanel {
            AutoSize = true, WrapContents = false, Dock = DockStyle.Fill, Margin = new Padding(0, 8, 0, 0),
        };
        var nhomApply = Khung("*) Apply on:");
        var flAply = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Dock = DockStyle.Fill };
        ApXTruc = new CheckBox { Text = "X-Axis", AutoSize = true, Checked = true };
        ApYTruc = new CheckBox { Text = "Y-Axis", AutoSize = true, Checked = true };
        ApMap = new CheckBox { Text = "Map", AutoSize = true, Checked = true };
        tip.SetToolTip(ApXTruc, "Set to this decimal value also sets the X axis points of each map.");
        tip.SetToolTip(ApYTruc, "Set to this decimal value also sets the Y axis points of each map.");
        tip.SetToolTip(ApMap, "Applies the value operations to the maps — off: nothing is changed.");
        flAply.Controls.AddRange([ApXTruc, ApYTruc, ApMap]);
        nhomApply.Controls.Add(flAply);
        var nhomDiaChi = Khung("Only axes / map in address range:");
        nhomDiaChi.Margin = new Padding(12, 3, 3, 3);
        var banga = new TableLayoutPanel {
            AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, ColumnCount = 3, Dock = DockStyle.Fill,
        };
        OTu = BoBox("", 90);
        ODen = BoBox("", 90);
        LayVung = new LinkLabel {
            Text = "Use range from hexdump selection",
            AutoSize = true, Margin = new Padding(3, 4, 3, 3),
        };
        // Fills From and To with the selection as uppercase hex without a prefix, which the
        // HexNumber parse in DocChon reads back. If there is no provider or no selection, a
        // tooltip shows for 1.6 seconds above the link.
        void LayHexVung(object? s, LinkLabelLinkClickedEventArgs e) {
            var vung = _vungHex?.Invoke();
            if (vung is null) {
                tip.Show("Nothing selected in the hexdump.", LayVung, 0, -24, 1600);
                return;
            }
            OTu.Text = vung.Value.Tu.ToString("X", CultureInfo.InvariantCulture);
            ODen.Text = vung.Value.Den.ToString("X", CultureInfo.InvariantCulture);
        }
        LayVung.LinkClicked += LayHexVung;
        banga.RowStyles.Add(new(SizeType.AutoSize));
        banga.Controls.Add(OTu, 0, 0);
        banga.Controls.Add(new Label { Text = "-", AutoSize = true, Margin = new Padding(3, 6, 3, 3) }, 1, 0);
        banga.Controls.Add(ODen, 2, 0);
        banga.RowStyles.Add(new(SizeType.AutoSize));
        banga.Controls.Add(LayVung, 0, 1);
        banga.SetColumnSpan(LayVung, 3);
        nhomDiaChi.Controls.Add(banga);
        apply.Controls.Add(nhomApply);
        apply.Controls.Add(nhomDiaChi);
        ngoai.RowStyles.Add(new(SizeType.AutoSize));
        ngoai.Controls.Add(apply, 0, 2);
        ngoai.SetColumnSpan(apply, 2);
        // Row 3: OK / Cancel.
        var unten = new FlowLayoutPanel {
            FlowDirection = FlowDirection.RightToLeft, AutoSize = true,
            Dock = DockStyle.Fill, Margin = new Padding(0, 8, 0, 0),
        };
        Huy = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, AutoSize = true };
        // OK stays disabled until an operation is ticked; the handlers below and KhoiPhuc update
        // it.
        Ok = new Button { Text = "OK", DialogResult = DialogResult.OK, AutoSize = true, Enabled = false };
        unten.Controls.AddRange([Huy, Ok]);
        ngoai.RowStyles.Add(new(SizeType.AutoSize));
        ngoai.Controls.Add(unten, 0, 3);
        ngoai.SetColumnSpan(unten, 2);
        // Seventeen operation checkboxes; the sub-options, Apply on ticks and percental are not
        // part of the exclusivity.
        _phepSong = [DatGoc, DatSo, DatHex, Cong, TLamTron, TDan, TDoi2d, TCo, TXem, TDonVi,
                        TDiaChi, TEndian, TBenPhai, TCoSo, THeSo, TLeadPre, TChu];
        foreach (var t in _phepSong) {
            // If ChoNhieu is off, ticking one operation unticks all others while _dangGo is set,
            // so their handlers return early; this handler then recalculates OK. Turning ChoNhieu
            // off later does not untick operations that are already ticked.
            t.CheckedChanged += (_, _) => {
                if (_dangGo) return;
                if (t.Checked && !ChoNhieu.Checked) {
                    _dangGo = true;
                    foreach (var diem in _phepSong) if (diem != t) diem.Checked = false;
                    _dangGo = false;
                }
                Ok.Enabled = _phepSong.Any(x => x.Checked);
            };
        }
        Controls.Add(ngoai);
        AcceptButton = Ok; CancelButton = Huy;
        // The layout is sized in 96-DPI units and scaled to the screen DPI; Khung's minimum widths
        // rely on this base.
        AutoScaleDimensions = new SizeF(96f, 96f);
        AutoScaleMode = AutoScaleMode.Dpi;
        // Restores the previous dialog's state only after every control and handler exists.
        if (_nho is not null) KhoiPhuc();
    }

    // ─── memory of the last selection ───
    internal static void QuenLuaChon() => _nho = null;

    /// <summary>
    /// Name and control pairs for saving and restoring. The names are the keys in _nho, and
    /// KhoiPhuc skips any missing key. The Round/Limit mode and its two boxes are not listed
    /// because they are remembered through HopLamTron.
    /// </summary>
    private IEnumerable<(string Ten, Control C)> CacONho() => [
        ("ChoNhieu", ChoNhieu), ("DatGoc", DatGoc), ("DatSo", DatSo), ("DatHex", DatHex),
        ("Cong", Cong), ("PhanTram", PhanTram), ("TLamTron", TLamTron), ("TDan", TDan), ("ODanX", ODanX), ("ODanY", ODanY),
        ("TDoi2d", TDoi2d), ("TKieu", TKieu), ("TCoXY", TCoXY), ("TTrucTron", TTrucTron),
        ("TDiaChiTruc", TDiaChiTruc), ("TCo", TCo), ("TXem", TXem), ("TDonVi", TDonVi),
        ("TDiaChi", TDiaChi), ("TEndian", TEndian), ("TBenPhai", TBenPhai), ("TCoSo", TCoSo),
        ("THeSo", THeSo), ("TLeadPre", TLeadPre), ("TChu", TChu),
        ("ApXTruc", ApXTruc), ("ApYTruc", ApYTruc), ("ApMap", ApMap),
        ("OCo", OCo), ("OXem", OXem), ("ODonVi", ODonVi), ("ODiaChi", ODiaChi),
        ("OEndian", OEndian), ("OBenPhai", OBenPhai), ("OCoSo", OCoSo), ("OHeSo", OHeSo),
        ("OChuNguon", OChuNguon), ("OChuChieu", OChuChieu), ("OChuDich", OChuDich),
        ("ODatSo", ODatSo), ("ODatHex", ODatHex), ("OCong", OCong), ("OHeSoSo", OHeSoSo),
        ("OLeading", OLeading), ("OPrecision", OPrecision), ("ODiaChiSo", ODiaChiSo),
        ("OTu", OTu), ("ODen", ODen),
    ];

    /// <summary>
    /// Snapshots every listed control into a new dictionary that replaces _nho. The unit drop-down
    /// is saved by text because its project unit entries can differ next time, so its index could
    /// point to another unit. The Round/Limit settings go to HopLamTron's statics.
    /// </summary>
    internal void NhoLuaChon() {
        var d = new Dictionary<string, object?>();
        foreach (var (ten, o) in CacONho()) {
            d[ten] = o switch {
                CheckBox cb => cb.Checked,
                ComboBox cb when ReferenceEquals(cb, ODonVi) => cb.Text,   // free unit text
                ComboBox cb => cb.SelectedIndex,
                _ => o.Text,
            };
        }
        _nho = d;
        HopLamTron.HamNho = OLamTron.SelectedIndex;
        HopLamTron.ChuSoNho = OChuSo.Text;
        HopLamTron.GiaTriNho = OGiaTriLamTron.Text;
    }

    /// <summary>
    /// Sets _dangGo so that restoring several ticks does not make the exclusivity handlers untick
    /// one another. Other handlers, such as enabling inputs, still run and so follow the restored
    /// ticks.
    /// </summary>
    private void KhoiPhuc() {
        _dangGo = true;
        foreach (var (ten, o) in CacONho()) {
            if (!_nho!.TryGetValue(ten, out var v)) continue;
            switch (o) {
                case CheckBox cb: cb.Checked = (bool)v!; break;
                // unit dropdown: the unit comes back by its text, otherwise the index
                case ComboBox cb when v is string s: cb.SelectedIndex = cb.Items.IndexOf(s); break;
                // A saved index beyond a shorter list is clamped to the last item.
                case ComboBox cb: cb.SelectedIndex = Math.Min((int)v!, cb.Items.Count - 1); break;
                default: o.Text = (string)v!; break;
            }
        }
        _dangGo = false;
        // OK has to be recalculated here because the handlers returned early during the restore.
        Ok.Enabled = _phepSong.Any(x => x.Checked);
    }

    /// <summary>The selected operations with their inputs; false (with the reason in loi) on invalid input.</summary>
    internal bool DocChon(out SuaNhieuChon chon, out string? loi) {
        // Tints the offending box and returns false, so each error path can set loi and return in
        // one line.
        bool Hong(TextBox v) { v.BackColor = Color.MistyRose; return false; }
        chon = new SuaNhieuChon { DatGoc = DatGoc.Checked, CongPhanTram = PhanTram.Checked,
            ApLenMap = ApMap.Checked, ApLenX = ApXTruc.Checked, ApLenY = ApYTruc.Checked };
        loi = null;
        // Clears tints left by an earlier failed attempt before checking again.
        foreach (var x in new[] { ODatSo, ODatHex, OCong, OTu, ODen, OChuSo, OGiaTriLamTron,
                                  ODiaChiSo, ODanX, ODanY, OHeSoSo, OLeading, OPrecision })
            x.BackColor = SystemColors.Window;
        if (DatSo.Checked) {
            // SoNguyenDau takes only the leading integer, so "12abc" becomes 12 and "abc" fails.
            if (!SoNguyenDau(ODatSo.Text, out var n)) {
                loi = "the decimal value box is not a number."; return Hong(ODatSo);
            }
            chon.DatSo = n;
        }
        if (DatHex.Checked) {
            // HexNumber accepts neither a sign nor a "0x" prefix, so "64" gives 100 and "0x64"
            // fails.
            if (!long.TryParse(ODatHex.Text.Trim(), NumberStyles.HexNumber,
                               CultureInfo.InvariantCulture, out var n)) {
                loi = "the hex value box is not a hex number."; return Hong(ODatHex);
            }
            chon.DatHex = n;
        }
        if (Cong.Checked) {
            if (!SoNguyenDau(OCong.Text, out var n)) {
                loi = "the add value box is not a number."; return Hong(OCong);
            }
            chon.Cong = n;
        }
        if (TLamTron.Checked) {
            var ham = OLamTron.SelectedIndex;
            chon.LamTron = ham;
            // Modes 0 to 2 take a precision, and 3 and 4 take a value, matching LamTronCapNhat.
            if (ham <= 2) {
                if (!SoNguyenDau(OChuSo.Text, out var cs)) {
                    loi = "the Desired precision box is not a whole number.";
                    return Hong(OChuSo);
                }
                // Values above 10 are rejected, and negative values are raised to 0 below, so "-3"
                // becomes precision 0.
                if (cs > 10) {
                    loi = "Desired precision above 10 is not supported yet.";
                    return Hong(OChuSo);
                }
                chon.LamTronChuSo = (int)Math.Max(0L, cs);
            } else {
                if (!HopDoiTuyetDoi.DocSo(OGiaTriLamTron.Text, out var g)) {
                    loi = "the Round/Limit value box is not a number."; return Hong(OGiaTriLamTron);
                }
                chon.LamTronGiaTri = g;
            }
        }
        if (TDan.Checked) {
            // X is checked before Y, so when both are bad only the X box is tinted.
            if (!DocToaDoDan(ODanX, out var tx)) {
                loi = "Paste clipboard here: X must be empty, -1 or a column number.";
                return Hong(ODanX);
            }
            if (!DocToaDoDan(ODanY, out var ty)) {
                loi = "Paste clipboard here: Y must be empty, -1 or a row number.";
                return Hong(ODanY);
            }
            chon.DanClip = true;
            chon.DanX = tx;
            chon.DanY = ty;
        }
        if (TDoi2d.Checked) {
            chon.DoiKieu = TKieu.Checked;
            chon.DoiTrucTron = TTrucTron.Checked;
            chon.DoiCoXY = TCoXY.Checked;
            chon.DoiDiaChiTruc = TDiaChiTruc.Checked;
            // If Swap 2d is ticked but chon.CoDoi2d is false, the swap is refused with a message
            // asking for one of the four sub-options.
            if (!chon.CoDoi2d) {
                loi = "Swap 2d maps: tick Type, Complete axis, X/Y size or Only axis address."; return false;
            }
        }
        // Clear and the fourteen set entries keep their index, and the digits map to 200 + index −
        // 15; selecting "3" (index 18) stores 203.
        if (TCo.Checked) chon.Co = (byte?)(OCo.SelectedIndex <= 14
            ? OCo.SelectedIndex : 200 + OCo.SelectedIndex - 15);
        if (TDiaChi.Checked) {
            if (!long.TryParse(ODiaChiSo.Text.Trim(), NumberStyles.HexNumber,
                               CultureInfo.InvariantCulture, out var dc) || dc < 0 || dc > 0xFFFFFFFFL) {
                loi = "the Address box is not a hex number."; return Hong(ODiaChiSo);
            }
            chon.DiaChiCong = ODiaChi.SelectedIndex == 0;
            chon.DiaChiSo = dc;
        }
        if (TChu.Checked) {
            chon.ChuNguon = OChuNguon.SelectedIndex;
            chon.ChuDich = OChuDich.SelectedIndex;
            chon.ChuDoiCho = OChuChieu.SelectedIndex == 0;
        }
        // Shifts the index by one, so no view selection stored here is 0.
        if (TXem.Checked) chon.Xem = OXem.SelectedIndex + 1;
        if (TDonVi.Checked) {
            // Indices below DOI_DON_VI.Length are conversions; higher ones are project units
            // stored by their text.
            var i = ODonVi.SelectedIndex;
            if (i < 0) {
                loi = "Unit: pick a unit or a Convert entry."; return false;
            }
            if (i < DOI_DON_VI.Length) {
                // Entries flagged ChuaDo, currently psi to hPa, cannot be used for a bulk
                // conversion.
                if (CHUYEN_DON_VI[i].ChuaDo) {
                    loi = "Unit: " + DOI_DON_VI[i] + " is not supported yet."; return false;
                }
                chon.DoiDonVi = i;
            } else chon.DonVi = ODonVi.Text;
        }
        if (TEndian.Checked) chon.LoHi = OEndian.SelectedIndex == 0;
        if (TBenPhai.Checked) chon.BenPhai = (uint)OBenPhai.SelectedIndex;
        // Index 0 gives base 10, 1 gives 16, and anything else gives 2.
        if (TCoSo.Checked) chon.CoSo = (uint)(OCoSo.SelectedIndex switch { 0 => 10, 1 => 16, _ => 2 });
        if (THeSo.Checked) {
            // Indices 0 to 3 pick a conversion from CHUYEN_HE_SO, and only Factor= and Offset=
            // read the number box.
            if (OHeSo.SelectedIndex < CHUYEN_HE_SO.Length) chon.DoiHeSo = OHeSo.SelectedIndex;
            else {
                if (!HopDoiTuyetDoi.DocSo(OHeSoSo.Text, out var hs)) {
                    loi = "the Faktor/Offset value box is not a number."; return Hong(OHeSoSo);
                }
                if (OHeSo.SelectedIndex == 4) chon.HeSo = hs; else chon.DoDoi = hs;
            }
        }
        if (TLeadPre.Checked) {
            // Leading is checked first, so when both boxes are bad only Leading is tinted.
            if (!DocLeadPre(OLeading, out var ltn)) {
                loi = "the Leading box is not a whole number or \"-\"."; return Hong(OLeading);
            }
            if (!DocLeadPre(OPrecision, out var prc)) {
                loi = "the Precision box is not a whole number or \"-\"."; return Hong(OPrecision);
            }
            chon.Leading = ltn;
            chon.Precision = prc;
        }
        {
            // Only axes / map in address range: if either box is filled, both must be hex numbers;
            // the range is taken in ascending order.
            var a = OTu.Text.Trim();
            var b = ODen.Text.Trim();
            // Both boxes empty means no range; if one is filled, the other must also parse as hex.
            if (a.Length > 0 || b.Length > 0) {
                if (!long.TryParse(a, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var p)) {
                    loi = "the address range (from) box is not a hex number."; return Hong(OTu);
                }
                if (!long.TryParse(b, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var q)) {
                    loi = "the address range (to) box is not a hex number."; return Hong(ODen);
                }
                // The bounds are sorted, so From 8000 and To 4000 store 0x4000 to 0x8000.
                chon.TuDiaChi = Math.Min(p, q);
                chon.DenDiaChi = Math.Max(p, q);
            }
        }
        return true;
    }

    /// <summary>Leading / Precision: whole number, or "-" → -1; empty → null.</summary>
    internal static bool DocLeadPre(TextBox o, out int? v) {
        v = null;
        var t = o.Text.Trim();
        if (t.Length == 0) return true;
        if (t == "-") { v = -1; return true; }
        // Integer style would accept a sign, but negatives fail here, so only a bare "-" means
        // automatic and "-1" is rejected.
        if (!int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) || n < 0)
            return false;
        v = n;
        return true;
    }

    /// <summary>X / Y of "Paste clipboard here:": empty → null (copy position), otherwise -1 or a number.</summary>
    internal static bool DocToaDoDan(TextBox o, out int? v) {
        v = null;
        var t = o.Text.Trim();
        if (t.Length == 0) return true;
        // Only a leading sign is allowed; "-1" selects an axis, "+3" gives 3, and "-2" or "1.5"
        // fail.
        if (!int.TryParse(t, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var n) || n < -1)
            return false;
        v = n;
        return true;
    }

    /// <summary>Leading whitespace and one sign, then digits; the rest is ignored.</summary>
    internal static bool SoNguyenDau(string? chu, out long so) {
        so = 0;
        // Example: "  -12.5kg" stops at the dot and gives -12.
        var s = (chu ?? "").TrimStart();
        int i = 0;
        // A lone sign leaves no digits, so "-" fails and so stays 0.
        if (i < s.Length && (s[i] is '+' or '-')) i++;
        int ziffern = i;
        while (i < s.Length && s[i] is >= '0' and <= '9') i++;
        // A run of digits too long for a long fails TryParse, which also resets so to 0.
        return i > ziffern && long.TryParse(s[..i], NumberStyles.AllowLeadingSign,
                                            CultureInfo.InvariantCulture, out so);
    }

    // ─── Controls ───

    internal static CheckBox BoOp(string chu) =>
        new() { Text = chu, AutoSize = true, Margin = new Padding(3, 5, 3, 3) };

    /// <summary>
    /// Text boxes start with "0" at 110 pixels unless told otherwise.
    /// </summary>
    internal static TextBox BoBox(string chu = "0", int rong = 110) =>
        new() { Text = chu, Width = rong, Margin = new Padding(3, 3, 3, 3) };
    /// <summary>
    /// The combo follows only the tick; the precision box also needs a rounding mode (0 to 2), and
    /// the value box needs Maximum or Minimum (3 or 4).
    /// </summary>
    private void LamTronCapNhat() {
        var ham = OLamTron.SelectedIndex;
        OLamTron.Enabled = TLamTron.Checked;
        OChuSo.Enabled = TLamTron.Checked && ham <= 2;
        OGiaTriLamTron.Enabled = TLamTron.Checked && ham is 3 or 4;
    }

    // ─── setting up the controls ───

    /// <summary>Dropdown list with the given entries and selection.</summary>
    internal static ComboBox BoChon(int rong, int chon, IEnumerable<string> muc) {
        var x = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = rong, Margin = new Padding(3) };
        x.Items.AddRange([.. muc]);
        // An out-of-range selection, such as -1, leaves the list with nothing selected.
        if (chon >= 0 && chon < x.Items.Count) x.SelectedIndex = chon;
        return x;
    }
}
