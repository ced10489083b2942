/*
 * Builds and runs the print-options dialog: the constructor lays out the controls, fills them from
 * the TuyChonIn passed in, and uses its flags to lock choices the current window cannot support.
 * CapNhat is re-run by many checkbox and radio handlers so the enabled state of dependent boxes
 * follows the current choices. On Ok, DocVe copies the stored options, overwrites them from the
 * controls and validates them; only a valid copy becomes KetQua and closes the dialog. Margin
 * edits from the Borders button are the exception and are written straight into the passed-in
 * object. The Ins buttons and MenuGiuCho share _oChen to know which headline box receives a
 * placeholder.
 */
using System;
using System.Drawing;
using System.Drawing.Printing;
using System.Globalization;
using System.Windows.Forms;

namespace SolbeVel.Map;

/// <summary>
/// Tùy chọn in bản đồ: chiều cửa sổ (trang 2d / hexdump), ô khác biệt là hai cửa sổ
/// cụ thể (MDI: phải có cửa sổ khác hoạt động), vùng in (Trang / vùng chọn / địa chỉ), màu, đầu dự án, logo.
/// </summary>
internal sealed class HopInAn : SolbeVel.MiroviaForm
{
    /// <summary>
    /// Tooltip for InKhacBiet, set only when coMoc is false and that option is therefore disabled.
    /// </summary>
    internal const string CHUA_CO_KHAC_BIET =
        "Select an Original version or connect two windows to print differences.";

    /// <summary>
    /// Tooltip for DauHang, set only when co2d is false.
    /// </summary>
    internal const string CHUA_CO_DAU_HANG =
        "Row markers are available when printing a 2d window.";

    /// <summary>
    /// Tooltip for VungManHinh, set only when coChu is false; in that case Screen is the only
    /// selectable area.
    /// </summary>
    internal const string CHI_MAN_HINH =
        "This window is printed as it is shown (Screen); the other print areas apply to a Hexdump in Text mode.";

    internal readonly RadioButton InCuaSo, InKhacBiet;
    internal readonly RadioButton VungTatCa, VungTrang, VungChonO, VungManHinh, VungDiaChi;
    /// <summary>
    /// The three headline rows are parallel by index 0..2 across Dong, ChuDong and Ins; every loop
    /// here assumes exactly three.
    /// </summary>
    internal readonly CheckBox[] Dong = new CheckBox[3];
    internal readonly TextBox[] ChuDong = new TextBox[3];
    internal readonly Button[] Ins = new Button[3];
    internal readonly CheckBox Logo, Mau, DongDauDuAn, DauHang;
    internal readonly TextBox DuongLogo, LogoRong, LogoCao;
    internal readonly TextBox TrangTu, TrangDen, DiaChiTu, DiaChiDen;
    internal readonly Button ChonLogo, Ok, Huy, Le;

    /// <summary>Zoom % (10..400) — phóng bản đồ 2D khi In.</summary>
    internal readonly NumericUpDown Zoom;

    /// <summary>Giữ chỗ (Insert) cho từng ô ghi chú + Le.</summary>
    internal readonly ContextMenuStrip MenuGiuCho = new();

    /// <summary>Thay cho hộp Page Setup: nhận lề hiện tại, trả lề mới.</summary>
    internal Func<Margins, Margins>? HopLeThay;

    /// <summary>Hộp chọn file logo — null = OpenFileDialog.</summary>
    internal Func<string?>? ChonLogoThay;

    /// <summary>
    /// Options object from the caller; DocVe reads a copy of it, while DatLe writes margins into it
    /// directly.
    /// </summary>
    private readonly TuyChonIn _tc;
    /// <summary>
    /// Kept as a field so CapNhat can disable the whole area group at once when differences are
    /// printed.
    /// </summary>
    private readonly GroupBox _nhomVung;
    /// <summary>
    /// Remembered so CapNhat and DocVe only enable or read DauHang for 2d windows.
    /// </summary>
    private readonly bool _co2d;
    /// <summary>
    /// Target box for MenuGiuCho; it stays null until an Ins button is clicked, and until then a
    /// menu insert does nothing.
    /// </summary>
    private TextBox? _oChen;

    /// <summary>
    /// Stays null unless DocVe succeeds, so a cancelled dialog leaves no result.
    /// </summary>
    internal TuyChonIn? KetQua { get; private set; }

    /// <summary>
    /// coChu means a text mode exists, coVungChon that a selection exists, coMoc that a second
    /// window is available, and co2d that the window is 2d; these flags lock the matching controls.
    /// </summary>
    internal HopInAn(TuyChonIn tc, bool coChu, bool coVungChon, bool coMoc = false, bool co2d = false)
    {
        _tc = tc;
        _co2d = co2d;
        Text = "Print options";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MinimizeBox = MaximizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        Font = Ui.Body;
        ClientSize = new Size(Ui.Dp(this, 515), Ui.Dp(this, 455));

        // These local helpers hide the private members of the same name below and scale
        // coordinates through Ui.Dp in the same way.
        Point D(int x, int y) => new(Ui.Dp(this, x), Ui.Dp(this, y));
        Size C(int w, int h) => new(Ui.Dp(this, w), Ui.Dp(this, h));
        Label Nhan(Control cha, string s, int x, int y)
            => Them(cha, new Label { Text = s, Location = D(x, y), AutoSize = true });

        // ---- Nội dung in ----
        var nhomND = Them(this, new GroupBox { Text = "What do you want to print?", Location = D(16, 9), Size = C(483, 74) });
        InCuaSo = Them(nhomND, new RadioButton { Text = "Current window (in the current view mode)", Location = D(13, 22), Size = C(440, 20), Checked = true });
        InKhacBiet = Them(nhomND, new RadioButton
        {
            Text = "Differences list (with the differences to the window that is currently active)", Location = D(13, 47),
            Size = C(460, 20), Enabled = coMoc
        });

        // ---- Chú thích + logo ----
        var nhomCT = Them(this, new GroupBox { Text = "Headlines + Logo:", Location = D(16, 93), Size = C(483, 148) });
        for (int i = 0; i < 3; i++)
        {
            // Rows are spaced 29 units apart: y is 23, 52 and 81 for the three lines.
            int y = 23 + i * 29;
            int k = i; // capture theo ô, đừng capture biến vòng lặp
            Dong[i] = Them(nhomCT, new CheckBox { Text = $"Line {i + 1}:", Location = D(13, y + 3), Size = C(66, 17) });
            Dong[i].CheckedChanged += (_, _) => CapNhat();
            ChuDong[i] = Them(nhomCT, new TextBox { Location = D(80, y), Size = C(343, 21) });
            Ins[i] = Them(nhomCT, new Button { Text = "Ins.", Location = D(428, y - 1), Size = C(40, 23) });
            Ins[i].Click += (_, _) =>
            {
                // The target row is recorded before the menu opens, because the menu item handlers
                // only call ChenGiuCho without a row.
                ChonOChen(k);
                // Opens the menu directly below the clicked button.
                MenuGiuCho.Show(Ins[k], new Point(0, Ins[k].Height));
            };
        }
        Logo = Them(nhomCT, new CheckBox { Text = "Logo:", Location = D(13, 113), Size = C(66, 17) });
        Logo.CheckedChanged += (_, _) => CapNhat();
        DuongLogo = Them(nhomCT, new TextBox { Location = D(80, 110), Size = C(110, 21) });
        ChonLogo = Them(nhomCT, new Button { Text = "...", Location = D(195, 109), Size = C(22, 23) });
        Nhan(nhomCT, "Size:", 262, 113);
        LogoRong = Them(nhomCT, new TextBox { Location = D(291, 110), Size = C(60, 21) });
        Nhan(nhomCT, "mm x", 355, 113);
        LogoCao = Them(nhomCT, new TextBox { Location = D(387, 110), Size = C(56, 21) });
        Nhan(nhomCT, "mm", 447, 113);
        ChonLogo.Click += (_, _) => ChonFileLogo();

        // ---- Vùng in + tùy chọn (hàng thứ hai, kích cỡ tương đương) ----
        _nhomVung = Them(this, new GroupBox { Text = "Print area:", Location = D(16, 259), Size = C(241, 143) });
        VungTatCa = Them(_nhomVung, new RadioButton { Text = "All", Location = D(13, 22), Size = C(60, 20) });
        VungTrang = Them(_nhomVung, new RadioButton { Text = "Pages", Location = D(13, 45), Size = C(66, 20) });
        Nhan(_nhomVung, "From", 87, 48);
        TrangTu = Them(_nhomVung, new TextBox { Location = D(118, 44), Size = C(45, 21) });
        Nhan(_nhomVung, "To", 167, 48);
        TrangDen = Them(_nhomVung, new TextBox { Location = D(186, 44), Size = C(45, 21) });
        VungChonO = Them(_nhomVung, new RadioButton { Text = "Selection", Location = D(13, 68), Size = C(90, 20) });
        VungManHinh = Them(_nhomVung, new RadioButton { Text = "Screen", Location = D(13, 91), Size = C(90, 20) });
        VungDiaChi = Them(_nhomVung, new RadioButton { Text = "Address", Location = D(13, 114), Size = C(74, 20) });
        Nhan(_nhomVung, "From", 87, 117);
        DiaChiTu = Them(_nhomVung, new TextBox { Location = D(118, 113), Size = C(45, 21) });
        Nhan(_nhomVung, "To", 167, 117);
        DiaChiDen = Them(_nhomVung, new TextBox { Location = D(186, 113), Size = C(45, 21) });
        // Every area radio reruns CapNhat so the From/To boxes enable only for Pages or Address.
        foreach (var rb in new[] { VungTatCa, VungTrang, VungChonO, VungManHinh, VungDiaChi })
            rb.CheckedChanged += (_, _) => CapNhat();

        var nhomTuyChon = Them(this, new GroupBox { Text = "Print options:", Location = D(265, 259), Size = C(234, 143) });
        Mau = Them(nhomTuyChon, new CheckBox { Text = "Color", Location = D(13, 22), Size = C(200, 17) });
        Them(nhomTuyChon, new Label
        {
            Text = "(Requires color printer with activated color mode.)", Location = D(29, 40), Size = C(190, 30)
        });
        DongDauDuAn = Them(nhomTuyChon, new CheckBox { Text = "Header lines (like open-dialog)", Location = D(13, 72), Size = C(210, 17) });
        // Starts disabled; CapNhat enables it only for 2d windows outside differences mode.
        DauHang = Them(nhomTuyChon, new CheckBox { Text = "Rowmarkers", Location = D(13, 91), Size = C(200, 17), Enabled = false });
        Nhan(nhomTuyChon, "Zoomfactor:", 13, 116);
        // The 10..400 range matches the clamp applied when the stored zoom is loaded.
        Zoom = Them(nhomTuyChon, new NumericUpDown
        {
            Location = D(84, 112), Size = C(60, 21), Minimum = 10, Maximum = 400, Increment = 10,
            TextAlign = HorizontalAlignment.Right
        });
        Nhan(nhomTuyChon, "%", 148, 116);

        // ---- Đáy: nút ----
        Ok = Them(this, new Button { Text = "&Ok", Location = D(16, 421), Size = C(75, 23) });
        // Cancel closes through its DialogResult, while Ok has none, so the dialog stays open when
        // validation fails.
        Huy = Them(this, new Button { Text = "&Cancel", Location = D(97, 421), Size = C(75, 23), DialogResult = DialogResult.Cancel });
        Le = Them(this, new Button { Text = "&Borders...", Location = D(426, 421), Size = C(75, 23) });
        AcceptButton = Ok;
        CancelButton = Huy;
        Ok.Click += (_, _) =>
        {
            if (DocVe(out var loi))
            {
                DialogResult = DialogResult.OK;
                Close();
            }
            else
            {
                // The dialog stays open with the user's input intact, so the error can be
                // corrected.
                MessageBox.Show(this, loi, Text);
            }
        };
        Le.Click += (_, _) => DatLe();

        // Tooltip giải thích vì sao một số ô bị khóa.
        var tip = new ToolTip();
        if (!coMoc) tip.SetToolTip(InKhacBiet, CHUA_CO_KHAC_BIET);
        if (!co2d) tip.SetToolTip(DauHang, CHUA_CO_DAU_HANG);
        if (!coChu) tip.SetToolTip(VungManHinh, CHI_MAN_HINH);

        // Insert menu: one submenu per placeholder group, then the stock combos.
        foreach (string nhom in GiuChoIn.NHOM_MENU)
        {
            var menuNhom = new ToolStripMenuItem(nhom);
            // Only placeholders belonging to the current group are added; each is wrapped in
            // percent signs, so a placeholder X is inserted as "%X%".
            foreach (var (giuCho, ban, _) in GiuChoIn.DANH_SACH)
            {
                if (GiuChoIn.NhomCua(giuCho) != nhom) continue;
                string gia = $"%{giuCho}%";
                menuNhom.DropDownItems.Add(ban, null, (_, _) => ChenGiuCho(gia)).ToolTipText = gia;
            }
            // Groups with no matching placeholder get no submenu.
            if (menuNhom.DropDownItems.Count > 0) MenuGiuCho.Items.Add(menuNhom);
        }
        var menuTH = new ToolStripMenuItem("Stock combos");
        // Stock combos are inserted exactly as stored, without the percent wrapping.
        foreach (var (ten, ndtc) in GiuChoIn.TO_HOP)
            menuTH.DropDownItems.Add(ten, null, (_, _) => ChenGiuCho(ndtc)).ToolTipText = ndtc;
        MenuGiuCho.Items.Add(menuTH);

        // Nạp giá trị.
        for (int i = 0; i < 3; i++)
        {
            Dong[i].Checked = tc.Dong[i];
            ChuDong[i].Text = tc.ChuDong[i] ?? "";
        }
        Logo.Checked = tc.Logo;
        DuongLogo.Text = tc.DuongLogo ?? "";
        // Invariant culture writes "." as the decimal mark, which matches the invariant parse in
        // DocVe.
        LogoRong.Text = tc.LogoRong.ToString(CultureInfo.InvariantCulture);
        LogoCao.Text = tc.LogoCao.ToString(CultureInfo.InvariantCulture);
        TrangTu.Text = tc.TrangTu.ToString(CultureInfo.InvariantCulture);
        TrangDen.Text = tc.TrangDen.ToString(CultureInfo.InvariantCulture);
        DiaChiTu.Text = tc.DiaChiTu;
        DiaChiDen.Text = tc.DiaChiDen;
        Mau.Checked = tc.Mau;
        DongDauDuAn.Checked = tc.DongDauDuAn;
        // A null stored value shows as unchecked.
        DauHang.Checked = tc.DauHang ?? false;
        // Clamped because assigning a value outside Minimum..Maximum to NumericUpDown.Value
        // throws.
        Zoom.Value = Math.Clamp(tc.Zoom, 10, 400);

        // Không có chế độ chữ ⇒ chỉ in Screen; Selection cần có vùng chọn.
        VungChonO.Enabled = coChu && coVungChon;
        foreach (var rb in new[] { VungTatCa, VungTrang, VungDiaChi }) rb.Enabled = coChu;
        // No text mode forces Screen; a stored Selection with no current selection falls back to
        // All; otherwise the stored area is kept. Example: coChu true, coVungChon false, stored
        // VungChon gives TatCa.
        var vung = !coChu ? VungIn.ManHinh : (tc.Vung == VungIn.VungChon && !coVungChon) ? VungIn.TatCa : tc.Vung;
        (vung == VungIn.Trang ? VungTrang : vung == VungIn.VungChon ? VungChonO :
            vung == VungIn.ManHinh ? VungManHinh : vung == VungIn.DiaChi ? VungDiaChi : VungTatCa).Checked = true;
        // Differences mode can only be restored when a second window is available.
        InKhacBiet.Checked = coMoc && tc.KhacBiet;
        InKhacBiet.CheckedChanged += (_, _) => CapNhat();
        // The explicit call sets the initial enabled states for controls whose loading raised no
        // change event.
        CapNhat();
    }

    /// <summary>
    /// Only Enabled flags are derived here from the checkboxes and radios; no values are changed,
    /// so it can run any number of times.
    /// </summary>
    private void CapNhat()
    {
        for (int i = 0; i < 3; i++)
            ChuDong[i].Enabled = Ins[i].Enabled = Dong[i].Checked;
        LogoRong.Enabled = LogoCao.Enabled = DuongLogo.Enabled = ChonLogo.Enabled = Logo.Checked;
        _nhomVung.Enabled = !InKhacBiet.Checked;   // cửa sổ đánh dấu: in đúng cửa sổ ⇒ vùng nào cũng vậy
        // Row markers are also locked while differences are printed, matching DocVe, which ignores
        // them then.
        DauHang.Enabled = _co2d && !InKhacBiet.Checked;
        TrangTu.Enabled = TrangDen.Enabled = VungTrang.Checked;
        DiaChiTu.Enabled = DiaChiDen.Enabled = VungDiaChi.Checked;
    }

    /// <summary>Ô ghi chú được chọn bằng nút Ins — MenuGiuCho biết chèn vào đâu.</summary>
    internal void ChonOChen(int dong) => _oChen = ChuDong[dong];

    /// <summary>Chèn giữ chỗ vào ô ghi chú chỉ định, hoặc ô đang chọn của MenuGiuCho.</summary>
    internal void ChenGiuCho(string giuCho, int dong = -1)
    {
        // A non-negative row picks that box directly; -1 uses the box last chosen through an Ins
        // button.
        var nhap = dong >= 0 ? ChuDong[dong] : _oChen;
        if (nhap is null) return;
        int vi = nhap.SelectionStart;
        // Replaces any selected text. Example: "ABCD" with the caret at 2 and nothing selected,
        // inserting "%X%", gives "AB%X%CD" with the caret moved to 5.
        nhap.Text = nhap.Text.Remove(vi, nhap.SelectionLength).Insert(vi, giuCho);
        nhap.SelectionStart = vi + giuCho.Length;
    }

    private void ChonFileLogo()
    {
        string? file;
        // A supplied picker replaces the file dialog entirely.
        if (ChonLogoThay != null)
        {
            file = ChonLogoThay();
        }
        else
        {
            using var d = new OpenFileDialog
            {
                Title = "Logo",
                Filter = "Bitmap (*.bmp)|*.bmp|All files (*.*)|*.*",
                CheckFileExists = true
            };
            file = d.ShowDialog(this) == DialogResult.OK ? d.FileName : null;
        }
        // A cancelled or empty choice leaves the current logo path unchanged.
        if (!string.IsNullOrEmpty(file))
            DuongLogo.Text = file;
    }

    private void DatLe()
    {
        // The hook receives the current margins and its return value replaces them, with no dialog
        // shown.
        if (HopLeThay != null)
        {
            _tc.Le = HopLeThay(_tc.Le);
            return;
        }
        // Borders: các lề giấy. InvalidPrinterException = máy không có máy in nào cài.
        try
        {
            // Only margins are editable here; orientation, paper and printer are locked.
            using var pds = new PageSetupDialog
            {
                PageSettings = new PageSettings { Margins = _tc.Le },
                AllowMargins = true, AllowOrientation = false, AllowPaper = false,
                AllowPrinter = false, EnableMetric = true
            };
            // Cancelling leaves the stored margins unchanged.
            if (pds.ShowDialog(this) == DialogResult.OK)
                _tc.Le = pds.PageSettings.Margins;
        }
        catch (System.Drawing.Printing.InvalidPrinterException e)
        {
            MessageBox.Show(this, $"Borders — {e.Message}", Text);
        }
    }

    /// <summary>
    /// Returns false with a message on the first invalid field; KetQua is only assigned on full
    /// success.
    /// </summary>
    internal bool DocVe(out string loi)
    {
        loi = null;
        // Works on a copy so a rejected Ok leaves the caller's options unchanged.
        var tc = _tc.SaoChep();
        for (int i = 0; i < 3; i++)
        {
            tc.Dong[i] = Dong[i].Checked;
            tc.ChuDong[i] = ChuDong[i].Text;
        }
        tc.Logo = Logo.Checked;
        tc.DuongLogo = DuongLogo.Text.Trim();
        tc.Mau = Mau.Checked;
        tc.DongDauDuAn = DongDauDuAn.Checked;
        tc.Zoom = (int)Zoom.Value;
        tc.KhacBiet = InKhacBiet.Checked;
        // For non-2d windows or in differences mode the copy keeps its previous DauHang.
        if (_co2d && !tc.KhacBiet)
            tc.DauHang = DauHang.Checked;
        // Area and addresses are read only in window mode; in differences mode the copy keeps its
        // earlier values.
        if (!tc.KhacBiet)
            tc.Vung = VungTrang.Checked ? VungIn.Trang : VungChonO.Checked ? VungIn.VungChon :
                VungManHinh.Checked ? VungIn.ManHinh : VungDiaChi.Checked ? VungIn.DiaChi : VungIn.TatCa;
        if (!tc.KhacBiet)
        {
            tc.DiaChiTu = DiaChiTu.Text.Trim();
            tc.DiaChiDen = DiaChiDen.Text.Trim();
        }
        // Logo width and height must each parse as invariant numbers in (0, 500] mm, for example
        // "25.5" passes and "0" or "600" fail; a path is then required.
        if (tc.Logo)
        {
            // TryParse writes straight into the copy's fields; on failure the copy is discarded
            // anyway.
            if (!double.TryParse(LogoRong.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out tc.LogoRong) ||
                tc.LogoRong <= 0 || tc.LogoRong > 500 ||
                !double.TryParse(LogoCao.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out tc.LogoCao) ||
                tc.LogoCao <= 0 || tc.LogoCao > 500)
            {
                loi = "Enter the printing size of the logo in mm (the file does not contain it).";
                return false;
            }
            if (tc.DuongLogo.Length == 0)
            {
                loi = "Choose the logo file.";
                return false;
            }
        }
        // NumberStyles.None accepts digits only, with no sign or spaces; From must be at least 1
        // and To at least From, so "3" to "2" is rejected.
        if (!tc.KhacBiet && tc.Vung == VungIn.Trang &&
            (!int.TryParse(TrangTu.Text, NumberStyles.None, CultureInfo.InvariantCulture, out tc.TrangTu) ||
             !int.TryParse(TrangDen.Text, NumberStyles.None, CultureInfo.InvariantCulture, out tc.TrangDen) ||
             tc.TrangTu < 1 || tc.TrangDen < tc.TrangTu))
        {
            loi = "Pages: enter From and To as page numbers (From ≤ To).";
            return false;
        }
        // Addresses are plain hex without a "0x" prefix, and a and b serve only this check: "1F00"
        // to "2000" passes, the reverse fails; the trimmed text is what gets stored.
        if (!tc.KhacBiet && tc.Vung == VungIn.DiaChi &&
            (!long.TryParse(tc.DiaChiTu, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out long a) ||
             !long.TryParse(tc.DiaChiDen, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out long b) || b < a))
        {
            loi = "Address: enter From and To as hex addresses (From ≤ To).";
            return false;
        }
        // Only this path sets KetQua, which the Ok handler then follows by closing with OK.
        KetQua = tc;
        return true;
    }

    // --- helper dựng UI ---
    private Point D(int x, int y) => new(Ui.Dp(this, x), Ui.Dp(this, y));
    /// <summary>
    /// Scales a design size to the form's DPI, like the local helper in the constructor.
    /// </summary>
    private Size C(int w, int h) => new(Ui.Dp(this, w), Ui.Dp(this, h));

    /// <summary>
    /// Adds the control and returns it typed, so it can be created, placed and stored in one
    /// expression.
    /// </summary>
    internal static T Them<T>(Control cha, T c) where T : Control
    {
        cha.Controls.Add(c);
        return c;
    }

    /// <summary>
    /// Auto-sized label placed in scaled coordinates, used for captions beside input boxes.
    /// </summary>
    private Label Nhan(Control cha, string s, int x, int y) => Them(cha,
        new Label { Text = s, Location = D(x, y), AutoSize = true });
}
