/*
 * Builds and applies a modal dialog that edits how a HexView displays its data. The mode string
 * picks one of three layouts: "2d", "3d", or the text dump for any other value. The constructor
 * copies the view's current state and the passed precision, leading, factor and offset into
 * controls, and stores each starting value so that edits can be detected later. In 3D with a
 * usable helper, Rows and Z-Offset edits reach the helper at once, so TraLai3d restores them when
 * the dialog is cancelled. ApDung writes the accepted values back to the view, builds a change
 * record only when a tracked project value changed, and lists rejected entries in OSai.
 */
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace SolbeVel.Map;

/// <summary>
/// Properties: Hexdump — hộp thoại chỉnh cách hiển thị hexview: số cột, địa chỉ bắt đầu,
/// cỡ ô (Values), định dạng số, so sánh với bản gốc, Factor/Offset, Leading/Precision, Value range.
/// 2D: chỉ Factor/Offset và Precision; 3D: thêm Rows, Z-Scale (%) và Z-Offset.
/// OK mà không đổi gì → ThayDoiDuAn=null.
/// </summary>
internal sealed class HopThuocTinhHex : MiroviaForm
{
    /// <summary>
    /// The view that the constructor reads from and that ApDung writes to.
    /// </summary>
    private readonly HexView _hv;
    internal readonly NumericUpDown Columns;
    internal readonly TextBox StartAddress;
    /// <summary>
    /// When both flags are false, the dialog is in text-dump mode.
    /// </summary>
    private readonly bool _la2d, _la3d;
    /// <summary>
    /// Receives live 3D edits. It is null unless the mode is "3d", a helper was passed and its
    /// CheDoLat is false, so every 3D write below is skipped otherwise.
    /// </summary>
    private readonly HexDo3d? _ba;
    internal readonly NumericUpDown? ORows;
    internal readonly TextBox? OZScale;
    internal readonly TextBox? OZOffset;
    internal readonly Button? NutZChuan;
    internal readonly Button? NutZToiUu;
    internal readonly Button? NutSanChuan;
    /// <summary>
    /// Rows value when the dialog opened, restored by TraLai3d.
    /// </summary>
    private readonly int _rowsBanDau;
    /// <summary>
    /// Helper's SanHex when the dialog opened, restored by TraLai3d and by ApDung when the Z-Offset
    /// text cannot be parsed.
    /// </summary>
    private readonly double _sanBanDau;
    /// <summary>
    /// Starting Z-Scale text. ApDung only touches ZoomZ when the trimmed box text differs from
    /// this.
    /// </summary>
    private readonly string? _zBanDau;
    internal readonly TextBox OPrecision;
    internal readonly TextBox? OLeading;
    internal readonly TextBox OFactor;
    internal readonly TextBox OOffset;
    internal readonly CheckBox OHeSo;
    internal readonly CheckBox? ODynamic;
    internal readonly TextBox? OVungMin;
    internal readonly TextBox? OVungMax;
    internal readonly Button NutTru;
    internal readonly Button NutCong;
    internal readonly ComboBox Values;
    internal readonly ComboBox NumberFormat;
    internal readonly ComboBox? RightSide;
    internal readonly CheckBox OriginalValues;
    internal readonly CheckBox Sign;
    internal readonly CheckBox Difference;
    internal readonly CheckBox Percent;
    /// <summary>
    /// Starting values that ApDung compares against. Text fields are compared as trimmed strings,
    /// so typing "1.0" over "1" counts as a change even though the number is equal.
    /// </summary>
    private readonly int _precBanDau;
    private readonly int _leadBanDau;
    private readonly bool _tichBanDau;
    private readonly bool _dynBanDau;
    private readonly string _heSoBanDau;
    private readonly string _doDoiBanDau;
    private readonly string? _vMinBanDau;
    private readonly string? _vMaxBanDau;
    /// <summary>
    /// Incoming factor and offset. They are reused when the factor checkbox is on but only one of
    /// the two boxes was edited.
    /// </summary>
    private readonly double _heSoGoc;
    private readonly double _doDoiGoc;
    private readonly string _startBanDau;

    /// <summary>
    /// A precision or leading below zero means automatic and shows as an empty box.
    /// </summary>
    internal HopThuocTinhHex(HexView hv, string cheDo = "Text", int precision = -1,
        int leading = -1, double heSo = 1, double doDoi = 0, bool heSoTich = true,
        HexDo3d? ba = null)
    {
        _hv = hv; _la2d = cheDo == "2d"; _la3d = cheDo == "3d";
        _ba = _la3d && ba != null && !ba.CheDoLat ? ba : null;

        Text = $"Properties: Hexdump ({cheDo})";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MinimizeBox = MaximizeBox = false; ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        Font = Ui.Body; BackColor = Ui.Surface;
        AutoSize = true; AutoSizeMode = AutoSizeMode.GrowAndShrink;

        var bang = new TableLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            ColumnCount = 2, Padding = new Padding(14), Dock = DockStyle.Fill };
        bang.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        bang.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

        // Columns is the bytes per row divided by the element size, clamped to 1..64. For example,
        // PerRow 16 with Elem 2 gives 8. Max(1, Elem) keeps the division away from zero.
        Columns = new NumericUpDown { Minimum = 1, Maximum = 64,
            Value = Math.Min(64, Math.Max(1, hv.PerRow / Math.Max(1, hv.Elem))), Width = Ui.Dp(this, 70) };
        Them(Nhan("Columns:"), Columns);
        if (_la3d)
        {
            ORows = new NumericUpDown { Minimum = 2, Maximum = 128, Width = Ui.Dp(this, 70) };
            // Every text change writes the row count straight to the helper, so the 3D view
            // follows before OK. SoNguyenDau turns half-typed text into a number.
            if (_ba != null) { ORows.Value = _rowsBanDau = _ba.SoHangHex; ORows.TextChanged += (s, e) => _ba.SoHangHex = SoNguyenDau(ORows.Text); }
            else ORows.Text = "";
            Them(Nhan("Rows:"), ORows);
        }
        else if (!_la2d) Them(Nhan("Rows:"), Box(""));

        // 2D shows the view's Goc as hex; other modes show the view's own start-address text. The
        // saved copy lets ApDung skip the address when the text was not edited.
        StartAddress = new TextBox { Text = _la2d ? InDiaChi(hv.Goc) : hv.StartAddress, Width = Ui.Dp(this, 90) };
        _startBanDau = StartAddress.Text;
        NutTru = new Button { Text = "-1", AutoSize = true };
        NutCong = new Button { Text = "+1", AutoSize = true };
        NutTru.Click += (s, e) => DichStart(-1);
        NutCong.Click += (s, e) => DichStart(+1);
        Them(Nhan("Start address:"), Hang(StartAddress, NutTru, NutCong));

        Values = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = Ui.Dp(this, 230) };
        Values.Items.AddRange(DanhSachValues);
        // The entry is found by matching the tuple (element size, big-endian, float) in
        // ValuesThanh. Big-endian only counts for elements wider than one byte, so 8 Bit matches
        // (1, false, false). If nothing matches, IndexOf gives -1, which leaves the box with no
        // selection.
        Values.SelectedIndex = Array.IndexOf(ValuesThanh, (hv.Elem, hv.Elem > 1 && hv.Be, hv.SoThuc));
        Values.SelectedIndexChanged += (s, e) => CapNhatNutCuon();
        // Sets the ±1 visibility for the initial selection, because SelectedIndexChanged only
        // fires on later changes.
        CapNhatNutCuon();
        Them(Nhan("Values:"), Values);

        NumberFormat = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = Ui.Dp(this, 230) };
        NumberFormat.Items.AddRange(DanhSachNumberFormat);
        // Binary wins over HexBase: index 2 is binary, 1 is hexadecimal, 0 is decimal.
        NumberFormat.SelectedIndex = hv.Binary ? 2 : (hv.HexBase ? 1 : 0);
        Them(Nhan("Number format:"), NumberFormat);

        // The comparison options are only enabled when the view has original data. ApDung also
        // skips them otherwise.
        OriginalValues = new CheckBox { Text = "&Original values", AutoSize = true, Checked = hv.ShowOrig, Enabled = hv.HasOriginal };
        Sign = new CheckBox { Text = "&Sign", AutoSize = true, Checked = hv.Signed };
        var goc = new TableLayoutPanel { AutoSize = true, ColumnCount = 2, Margin = new Padding(0) };
        Difference = new CheckBox { Text = "&Difference", AutoSize = true, Enabled = hv.HasOriginal, Checked = hv.KieuHien == SoSanh.KieuHienO.Hieu };
        Percent = new CheckBox { Text = "&Percent", AutoSize = true, Enabled = hv.HasOriginal, Checked = hv.KieuHien == SoSanh.KieuHienO.Phan };
        // Difference and Percent exclude each other; with neither checked, ApDung shows actual
        // values.
        Difference.CheckedChanged += (s, e) => { if (Difference.Checked) Percent.Checked = false; };
        Percent.CheckedChanged += (s, e) => { if (Percent.Checked) Difference.Checked = false; };
        goc.Controls.Add(OriginalValues); goc.Controls.Add(Difference); goc.Controls.Add(Sign); goc.Controls.Add(Percent);
        Them(new Label { AutoSize = true }, goc);

        // Any negative is normalised to -1, the same value ApDung produces for an empty box, so
        // leaving a box empty is not seen as a change.
        _precBanDau = precision < 0 ? -1 : precision;
        _leadBanDau = leading < 0 ? -1 : leading;
        _tichBanDau = heSoTich;
        _heSoGoc = heSo; _doDoiGoc = doDoi;
        // In 2D the checkbox is disabled and only serves as the label of the factor/offset row.
        var cbHeSo = new CheckBox
        {
            Text = "Factor,offset:",
            AutoSize = true,
            Enabled = !_la2d,
            Checked = heSoTich
        };
        OHeSo = cbHeSo;
        OPrecision = new TextBox { Text = So(precision), Width = Ui.Dp(this, 70) };
        // Box creates the factor and offset fields disabled; outside 2D the checkbox state then
        // enables them, while in 2D they stay read-only.
        OFactor = Box(_heSoBanDau = SoThuc(heSo));
        OOffset = Box(_doDoiBanDau = SoThuc(doDoi));
        if (!_la2d)
        {
            OHeSo.CheckedChanged += (s, e) => { OFactor.Enabled = OOffset.Enabled = OHeSo.Checked; };
            OFactor.Enabled = OOffset.Enabled = OHeSo.Checked;
        }

        // The 2D layout has factor/offset, precision, and a full-width column of disabled options.
        if (_la2d)
        {
            Them(cbHeSo, Hang(OFactor, OOffset));
            Them(Nhan("Precision:"), OPrecision);
            var kh = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Margin = new Padding(0) };
            kh.Controls.Add(new CheckBox { Text = "Dynamic value range", AutoSize = true, Enabled = false });
            kh.Controls.Add(new CheckBox { Text = "Logarithmic value range", AutoSize = true, Enabled = false });
            kh.Controls.Add(Hang(new CheckBox { Text = "Reference line on:", AutoSize = true, Enabled = false }, Box("0")));
            bang.Controls.Add(kh); bang.SetColumnSpan(kh, 2);
        }
        else
        {
            // Right side is shown disabled in 3D, but ApDung still writes its selection back to
            // the view.
            RightSide = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = Ui.Dp(this, 230), Enabled = !_la3d };
            RightSide.Items.AddRange(DanhSachRightSide);
            RightSide.SelectedIndex = Array.IndexOf(RightSideThanh, hv.RightSide);
            Them(new Label { Text = "Right side:", AutoSize = true, Margin = new Padding(0, 6, 12, 6), Enabled = !_la3d }, RightSide);

            // The value range is shown in invariant culture with up to 12 decimals, or as empty
            // text when the view has no VungBar.
            _vMinBanDau = hv.VungBar?.Item1.ToString("0.############", CultureInfo.InvariantCulture) ?? "";
            _vMaxBanDau = hv.VungBar?.Item2.ToString("0.############", CultureInfo.InvariantCulture) ?? "";
            _dynBanDau = hv.Dynamic;
            ODynamic = new CheckBox { Text = "Dynamic", AutoSize = true, Checked = hv.Dynamic };
            OVungMin = new TextBox { Text = _vMinBanDau, Width = Ui.Dp(this, 70) };
            OVungMax = new TextBox { Text = _vMaxBanDau, Width = Ui.Dp(this, 70) };
            Them(Nhan("Value range:"), Hang(ODynamic, OVungMin, new Label { Text = "-", AutoSize = true, Margin = new Padding(3, 6, 3, 0) }, OVungMax));
            Them(cbHeSo, Hang(OFactor, OOffset));
            OLeading = new TextBox { Text = So(leading), Width = Ui.Dp(this, 70) };
            Them(Nhan("Leading / Precision:"), Hang(OLeading, new Label { Text = ".", AutoSize = true, Margin = new Padding(3, 6, 3, 0) }, OPrecision));

            if (_la3d)
            {
                // ZoomZ is shown as a percentage with two decimals; the Standard button below puts
                // in "100.0".
                OZScale = new TextBox { Text = _ba != null ? _ba.ZoomZ.ToString("0.00", CultureInfo.InvariantCulture) : "", Width = Ui.Dp(this, 70) };
                _zBanDau = OZScale.Text;
                NutZChuan = new Button { Text = "Standard", AutoSize = true };
                NutZToiUu = new Button { Text = "Optimal", AutoSize = true };
                NutZChuan.Click += (s, e) => OZScale.Text = "100.0";
                // Uses the second element of the tuple from ThangToiUuHex, scaled by 100 to match
                // the percent box; for example, 1.25 becomes "125.00". The box is left as it is
                // when no such tuple comes back.
                NutZToiUu.Click += (s, e) => { if (ba?.ThangToiUuHex() is (_, double nv)) OZScale.Text = (100 * nv).ToString("0.00", CultureInfo.InvariantCulture); };
                Them(Nhan("Z-Scale:"), Hang(OZScale, PhanTram(), NutZChuan, NutZToiUu));
                if (_ba != null) _sanBanDau = _ba.SanHex;
                // The box shows SanHex negated; for example, SanHex 0.5 appears as "-0.500000".
                // Each parseable edit is written back negated at once, so the 3D view follows
                // live.
                OZOffset = new TextBox { Text = _ba != null ? (-_sanBanDau).ToString("0.000000", CultureInfo.InvariantCulture) : "", Width = Ui.Dp(this, 70) };
                NutSanChuan = new Button { Text = "Standard", AutoSize = true };
                NutSanChuan.Click += (s, e) => OZOffset.Text = "0.0";
                if (_ba != null)
                    OZOffset.TextChanged += (s, e) => { if (HopThuocTinhMap.DocSo(OZOffset.Text, out var nv)) _ba.SanHex = -nv; };
                Them(Nhan("Z-Offset:"), Hang(OZOffset, NutSanChuan));
            }
            else
            {
                // Text mode shows disabled placeholders for the Z fields so its layout matches 3D.
                Them(Nhan("Z-Scale:"), Hang(Box(""), PhanTram(),
                    new Button { Text = "Standard", AutoSize = true, Enabled = false },
                    new Button { Text = "Optimal", AutoSize = true, Enabled = false }));
                Them(Nhan("Z-Offset:"), Hang(Box(""), new Button { Text = "Standard", AutoSize = true, Enabled = false }));
            }
        }

        if (_la2d)
        {
            var gop = new Label { Text = "Factor, offset, Dynamic value range, Logarithmic value range, Reference line: not available in MIROVIA Tune yet.",
                AutoSize = true, ForeColor = SystemColors.GrayText, Margin = new Padding(0, 8, 0, 0) };
            bang.Controls.Add(gop); bang.SetColumnSpan(gop, 2);
        }

        // The buttons only set DialogResult. Nothing here calls ApDung or TraLai3d; the caller
        // picks one based on the result.
        var ok = Ui.Btn("OK", Ui.Look.Primary); ok.DialogResult = DialogResult.OK;
        var cancel = Ui.Btn("Cancel"); cancel.DialogResult = DialogResult.Cancel;
        var nut = Hang(ok, cancel); nut.Margin = new Padding(0, 10, 0, 0);
        bang.Controls.Add(nut); bang.SetColumnSpan(nut, 2);
        Controls.Add(bang);
        AcceptButton = ok; CancelButton = cancel;

        // The ±1 buttons show only for index 3 and above, which are the 16-bit entries onward in
        // DanhSachValues.
        void CapNhatNutCuon() => NutTru.Visible = NutCong.Visible = Values.SelectedIndex >= 3;

        // A missing right-hand control is replaced by an empty label so the two-column table stays
        // in label/control pairs.
        void Them(Control trai, Control? phai) { trai.Anchor = AnchorStyles.Left; bang.Controls.Add(trai); bang.Controls.Add(phai ?? new Label { AutoSize = true }); }

        // Placeholder boxes are disabled and only show text.
        TextBox Box(string s = "") => new() { Text = s, Enabled = false, Width = Ui.Dp(this, 70) };
    }

    /// <summary>Văn bản → số nguyên (bỏ khoảng trắng, nhận dấu, lấy các chữ số đầu).</summary>
    internal static int SoNguyenDau(string? s)
    {
        // The sign is read first, then leading digits until the first non-digit. Digits stop being
        // added once the value reaches 1,000,000, so the magnitude stays at most 9,999,999 and
        // fits in an int. For example, " -12ab" gives -12, and "" or "abc" gives 0.
        s = (s ?? "").Trim();
        int i = 0;
        bool am = i < s.Length && s[i] == '-';
        if (i < s.Length && (s[i] == '-' || s[i] == '+')) i++;
        long v = 0;
        while (i < s.Length && s[i] >= '0' && s[i] <= '9' && v < 1_000_000) v = v * 10 + (s[i++] - '0');
        return (int)(am ? -v : v);
    }

    /// <summary>Hủy hộp thoại: trả SoHang/San ban đầu.</summary>
    internal void TraLai3d()
    { if (_ba == null) return; _ba.SoHangHex = _rowsBanDau; _ba.SanHex = _sanBanDau; }

    /// <summary>
    /// A negative value shows as an empty box, meaning automatic.
    /// </summary>
    private static string So(int v) => v < 0 ? "" : v.ToString(CultureInfo.InvariantCulture);

    /// <summary>Số → chuỗi để hiện trong ô (G12: không đuôi thừa, đủ chính xác).</summary>
    private static string SoThuc(double v) => v == 0 ? "0" : v.ToString("G12", CultureInfo.InvariantCulture);

    /// <summary>Kết quả: null = không đổi gì; còn lại = các giá trị mới.</summary>
    internal ThuocTinhHexdump? ThayDoiDuAn { get; private set; }
    /// <summary>Mục ghi sai (vd precision không phải số): giá trị cũ giữ nguyên.</summary>
    internal string? OSai { get; private set; }

    /// <summary>Nút ±1: dịch Start address (hiện hex) 1 byte.</summary>
    private void DichStart(int buoc)
    {
        // Unparseable text is left untouched. For example, "1F" with +1 becomes "20", and "0" with
        // -1 becomes "-1".
        if (DocDiaChi(StartAddress.Text, out long v))
            StartAddress.Text = InDiaChi(v + buoc);
    }

    /// <summary>Địa chỉ hex — có thể có dấu "-" đứng trước số, có thể có tiền tố "0x". </summary>
    internal static bool DocDiaChi(string? s, out long v)
    {
        // AllowHexSpecifier accepts neither a sign nor a prefix, so both are stripped before
        // parsing. For example, "-0x1a" gives -26. A lone "0x" or an overflowing value returns
        // false.
        v = 0;
        s = (s ?? "").Trim();
        bool am = s.StartsWith("-");
        if (am) s = s[1..].Trim();
        if (s.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) s = s[2..];
        if (s.Length == 0 || !long.TryParse(s, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out v)) return false;
        if (am) v = -v;
        return true;
    }
    internal static string InDiaChi(long v) => v >= 0 ? v.ToString("X") : "-" + (-v).ToString("X");

    /// <summary>Thông báo cho user nếu chọn Values chưa vẽ được (Bit, 64-bit Float).</summary>
    internal string? ValuesChuaCo
    {
        get
        {
            // Returns a message only for an entry with element size 0; it returns null for any
            // other entry or when nothing is selected.
            int i = Values.SelectedIndex;
            if (i < 0 || ValuesThanh[i].elem != 0) return null;
            return $"Values \"{DanhSachValues[i].Trim()}\": the MIROVIA Tune hexdump cannot draw this yet — cell size kept.";
        }
    }

    /// <summary>Bấm OK → hexview nhận thay đổi.</summary>
    internal void ApDung()
    {
        // The element settings change first, because the column count near the end of the method
        // multiplies by the updated Elem.
        int vt = Values.SelectedIndex;
        // Mục có elem==0 (Bit, 64-bit Float) chưa vẽ được: giữ cỡ ô cũ.
        if (vt >= 0 && ValuesThanh[vt].elem != 0)
        {
            _hv.Elem = ValuesThanh[vt].elem;
            _hv.SoThuc = ValuesThanh[vt].soThuc;
            _hv.Be = ValuesThanh[vt].be;
        }

        var tdMoi = new ThuocTinhHexdump();
        bool doi = false;
        var sai = new List<string>();

        string precTxt = (OPrecision.Text ?? "").Trim();
        int prec = -1;
        // Accepts an empty box (automatic, -1) or an integer from 0 to 15. When the box is empty,
        // the TryParse call is skipped and prec stays -1.
        if (precTxt.Length == 0 || int.TryParse(precTxt, NumberStyles.Integer, CultureInfo.InvariantCulture, out prec) && prec >= 0 && prec <= 15)
        {
            int donVi = precTxt.Length == 0 ? -1 : prec;
            // The precision is written to the view even when unchanged. On a change, SoLeHien is
            // reset, and the change goes into the project record only outside 2D.
            _hv.PrecisionHex = donVi;
            if (donVi != _precBanDau) { _hv.SoLeHien = -1; if (!_la2d) { tdMoi.Precision = donVi; doi = true; } }
        }
        else sai.Add($"Precision \"{precTxt}\"");

        // Leading
        if (OLeading is not null)
        {
            string leadTxt = (OLeading.Text ?? "").Trim();
            int lead = -1;
            // Accepts an empty box or 0..99, and only writes to the view and the record when the
            // value differs from the start.
            if (leadTxt.Length == 0 || int.TryParse(leadTxt, NumberStyles.Integer, CultureInfo.InvariantCulture, out lead) && lead >= 0 && lead <= 99)
            {
                int donVi = leadTxt.Length == 0 ? -1 : lead;
                if (donVi != _leadBanDau)
                {
                    _hv.LeadingHex = donVi;
                    // Ghi luôn giá trị khi user thật sự đổi (kể cả bỏ trống = Auto)
                    tdMoi.Leading = donVi;
                    doi = true;
                }
            }
            else sai.Add($"Leading \"{leadTxt}\"");
        }

        if (!_la2d)
        {
            bool tich = OHeSo.Checked;
            double? heSoMoi = null, doDoiMoi = null;
            string hsTxt = (OFactor.Text ?? "").Trim();
            string ddTxt = (OOffset.Text ?? "").Trim();
            if (hsTxt != _heSoBanDau)
            {
                // A factor is only parsed if its text was edited, and zero is rejected.
                if (HopThuocTinhMap.DocSo(hsTxt, out double v) && v != 0) heSoMoi = v;
                else sai.Add($"Factor \"{hsTxt}\"");
            }
            if (ddTxt != _doDoiBanDau)
            {
                if (HopThuocTinhMap.DocSo(ddTxt, out double v)) doDoiMoi = v;
                else sai.Add($"Offset \"{ddTxt}\"");
            }
            // When the checkbox is off, the view gets the identity 1 and 0. When it is on,
            // unedited values fall back to the incoming ones. For example, with the factor edited
            // to "2" and the offset untouched, the result is Factor 2 and DoDoi _doDoiGoc.
            if (tich != _tichBanDau || heSoMoi.HasValue || doDoiMoi.HasValue)
            {
                if (tich != _tichBanDau) tdMoi.CoHeSo = tich;
                // A null HeSo or DoDoi in the record means that value was not edited.
                tdMoi.HeSo = heSoMoi; tdMoi.DoDoi = doDoiMoi; doi = true;
                _hv.Factor = tich ? (heSoMoi ?? _heSoGoc) : 1;
                _hv.DoDoi = tich ? (doDoiMoi ?? _doDoiGoc) : 0;
                _hv.SoLeHien = -1;
            }
        }

        // Dynamic / Value range
        if (ODynamic is not null)
        {
            if (ODynamic.Checked != _dynBanDau) { tdMoi.Dynamic = ODynamic.Checked; doi = true; _hv.Dynamic = ODynamic.Checked; }
            string vmin = (OVungMin.Text ?? "").Trim(), vmax = (OVungMax.Text ?? "").Trim();
            if (vmin != _vMinBanDau || vmax != _vMaxBanDau)
            {
                // Both ends must parse, otherwise the whole range is rejected and the view keeps
                // its old range.
                if (HopThuocTinhMap.DocSo(vmin, out double a) && HopThuocTinhMap.DocSo(vmax, out double b))
                { tdMoi.VungMin = a; tdMoi.VungMax = b; doi = true; _hv.VungBar = (a, b); }
                else sai.Add($"Value range \"{vmin}\" - \"{vmax}\"");
            }
        }

        // 3D: Rows / Z-Offset / Z-Scale
        if (_ba != null)
        {
            // Reapplies the helper values from the final text. A Z-Offset that cannot be parsed
            // restores the starting floor, because parseable text typed along the way may already
            // have moved it.
            _ba.SoHangHex = SoNguyenDau(ORows.Text);
            string zo = (OZOffset.Text ?? "").Trim();
            if (HopThuocTinhMap.DocSo(zo, out double v)) _ba.SanHex = -v;
            else { _ba.SanHex = _sanBanDau; sai.Add($"Z-Offset \"{zo}\""); }
            string zs = (OZScale.Text ?? "").Trim();
            if (zs != _zBanDau)
            {
                // The Z-Scale is written as typed (a percentage, like the box shows) and must be
                // above zero.
                if (HopThuocTinhMap.DocSo(zs, out double z) && z > 0) _ba.ZoomZ = z;
                else sai.Add($"Z-Scale \"{zs}\"");
            }
        }

        // The record is fixed here. The column, format, sign, comparison, right-side and address
        // settings below change the view but are not part of it.
        ThayDoiDuAn = doi ? tdMoi : null;
        OSai = sai.Count == 0 ? null
            : "Properties: Hexdump — not accepted, previous value kept: " + string.Join(", ", sai) + ".";

        // Columns / Number format / Original values / Sign / Right side / Start address
        int perRowTmp = (int)Columns.Value * _hv.Elem;
        if (perRowTmp != _hv.PerRow) _hv.DoiCoHangGiuHangTren(perRowTmp);
        // Choosing Binary sets only Binary. The other two choices clear Binary and set HexBase.
        if (NumberFormat.SelectedIndex == 2) _hv.Binary = true;
        else { _hv.Binary = false; _hv.HexBase = NumberFormat.SelectedIndex == 1; }
        // Sign is applied in every mode.
        _hv.Signed = Sign.Checked;
        if (_hv.HasOriginal) _hv.ShowOrig = OriginalValues.Checked;
        if (_hv.HasOriginal) _hv.KieuHien = Difference.Checked ? SoSanh.KieuHienO.Hieu : Percent.Checked ? SoSanh.KieuHienO.Phan : SoSanh.KieuHienO.Thuc;
        // RightSideThanh runs parallel to DanhSachRightSide, so the selected index maps directly
        // to the enum.
        if (RightSide != null && RightSide.SelectedIndex >= 0) _hv.RightSide = RightSideThanh[RightSide.SelectedIndex];
        // The address is only applied when its text was edited. Text that cannot be parsed is
        // dropped without an entry in OSai.
        if (StartAddress.Text != _startBanDau)
        {
            if (_la2d)
            {
                // In 2D the parsed address becomes the origin directly.
                if (DocDiaChi(StartAddress.Text, out long a) && a != _hv.Goc) _hv.Goc = a;
            }
            else if (DocDiaChi(StartAddress.Text, out long b))
            {
                // Other modes convert the address with ViTriTuStartAddress and only set Goc when
                // the result differs from RowBias.
                long ro = _hv.ViTriTuStartAddress(b);
                if (ro != _hv.RowBias) _hv.Goc = ro;
            }
        }
    }

    /// <summary>Các mục của ô Values.</summary>
    internal static readonly string[] DanhSachValues =
        { "  1 Bit (LoHi)", "  1 Bit (HiLo)", "  8 Bit", "16 Bit (LoHi)", "16 Bit (HiLo)",
          "32 Bit (LoHi)", "32 Bit (HiLo)", "32 Bit Float (LoHi)", "32 Bit Float (HiLo)",
          "64 Bit Float (LoHi)", "64 Bit Float (HiLo)" };
    // (elem, big-endian, số thực) cho mỗi mục Values — elem==0 = chưa vẽ được (giữ cỡ ô).
    private static readonly (int elem, bool be, bool soThuc)[] ValuesThanh = { (0, false, false), (0, true, false), (1, false, false), (2, false, false), (2, true, false), (4, false, false), (4, true, false), (4, false, true), (4, true, true), (0, false, true), (0, true, true) };
    /// <summary>
    /// The order matters: ApDung and the constructor treat index 2 as binary and 1 as hexadecimal.
    /// </summary>
    internal static readonly string[] DanhSachNumberFormat = { "Decimal          (Base 10 System)", "Hexadecimal  (Base 16 System)", "Binary             (Base 2 System)" };
    /// <summary>
    /// Runs parallel to RightSideThanh; the two arrays must keep the same order.
    /// </summary>
    internal static readonly string[] DanhSachRightSide = { "Off", "Bar display", "ASCII", "Both" };
    private static readonly BenPhai[] RightSideThanh = { BenPhai.Khong, BenPhai.Bar, BenPhai.Ascii, BenPhai.CaHai };

    /// <summary>Nhãn trái.</summary>
    internal static Label Nhan(string s)
        => new() { Text = s, AutoSize = true, Margin = new Padding(0, 6, 12, 6) };

    /// <summary>Hàng ngang các điều khiển bên phải.</summary>
    internal static FlowLayoutPanel Hang(params Control[] cs)
    {
        // No wrapping and no margin, so a row of controls stays on one line aligned with its
        // label.
        var hang = new FlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            WrapContents = false, Margin = new Padding(0) };
        hang.Controls.AddRange(cs);
        return hang;
    }

    /// <summary>Ký hiệu phần trăm sau ô Z-Scale.</summary>
    internal static Label PhanTram()
        => new() { Text = "%", AutoSize = true, Margin = new Padding(3, 6, 3, 0) };
}
