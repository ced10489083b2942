/*
 * Builds a fixed-size dialog for copying memory ranges, with a Source group and a Target group
 * laid out in the same way. Each side has radio buttons that choose the current project or another
 * one, a project list, element lists seeded with the all-elements entry, editable address boxes
 * and cursor buttons. Only two behaviours are wired here: Close shuts the form, and the
 * other-project choices are disabled with a tooltip giving the reason. The controls are exposed as
 * internal readonly fields, and no other handlers are attached in this code.
 */
namespace SolbeVel.Map;

/// <summary>Copy memory ranges.</summary>
internal sealed class HopChepVungNho : MiroviaForm
{
    /// <summary>
    /// PhanTu adds this text as the only item of every element list and selects it, so a new dialog
    /// shows it in all four lists.
    /// </summary>
    internal const string TAT_CA_PHAN_TU = "<All elements>";

    // Why a project switch is blocked (shown when the option is disabled):
    internal const string LY_DO_DU_AN_KHAC = "Another project must be open to copy from / to it.";

    // Which project each side reads from / writes to.
    internal readonly RadioButton NguonDuAnNay = null!;
    internal readonly RadioButton NguonDuAnKhac = null!;
    internal readonly RadioButton DichDuAnNay = null!;
    internal readonly RadioButton DichDuAnKhac = null!;
    /// <summary>
    /// The project lists are created empty and are disabled in the constructor, along with the
    /// other-project radio buttons.
    /// </summary>
    internal readonly ComboBox NguonDuAn = null!;
    internal readonly ComboBox DichDuAn = null!;

    // Whole memory contents or selected map(s)
    internal readonly ComboBox NguonPhanTu = null!;
    /// <summary>
    /// The plain lists sit on the "...from..." rows and the "Den" lists sit on the "...to..." rows
    /// of their group.
    /// </summary>
    internal readonly ComboBox NguonPhanTuDen = null!;
    internal readonly ComboBox DichPhanTu = null!;
    internal readonly ComboBox DichPhanTuDen = null!;

    // Memory address(s) to copy from and to.
    internal readonly ComboBox NguonTu = null!;
    internal readonly ComboBox NguonDen = null!;
    internal readonly ComboBox DichTu = null!;
    /// <summary>
    /// DichDen is created disabled, unlike the other three address boxes.
    /// </summary>
    internal readonly ComboBox DichDen = null!;

    internal readonly Button NguonTuConTro = null!;
    internal readonly Button NguonDenConTro = null!;
    internal readonly Button DichTuConTro = null!;
    /// <summary>
    /// TuDong sits in the target's from row, below DichTuConTro, and gets no Click handler here.
    /// </summary>
    internal readonly Button TuDong = null!;

    internal readonly Button ChepVaoClipboard = null!;
    internal readonly Button ChepSangDich = null!;
    internal readonly Button Dong = null!;
    /// <summary>
    /// ChenhLech is created with no text and spans the dialog width above the button row.
    /// </summary>
    internal readonly Label ChenhLech = null!;

    /// <summary>Tooltip reasons aren't disposed automatically.</summary>
    private readonly ToolTip _tip;

    internal HopChepVungNho()
    {
        //design size has to scale with DPI
        Point D(int x, int y) => new(Ui.Dp(this, x), Ui.Dp(this, y));
        Size C(int w, int h) => new(Ui.Dp(this, w), Ui.Dp(this, h));

        Text = "Copy memory ranges";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MinimizeBox = MaximizeBox = ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        Font = Ui.Body;
        BackColor = SystemColors.Control;
        ClientSize = new Size(Ui.Dp(this, 485), Ui.Dp(this, 371));
        // The tooltip is not a child control, so the Disposed handler on the next line disposes it
        // together with the form.
        _tip = new ToolTip { AutoPopDelay = 20000 };
        Disposed += (_, _) => _tip.Dispose();

        //builders
        RadioButton Chon(string chu, int x, int y, int w, bool tich) =>
            new() { Text = chu, Location = D(x, y), Size = C(w, 18), Checked = tich };
        ComboBox DanhSach(int x, int y, int w) => new()
        {
            Location = D(x, y), Size = C(w, 23), DropDownStyle = ComboBoxStyle.DropDownList,
        };
        // A DropDownList lets the user pick only listed items, so a new list can hold nothing but
        // the all-elements entry, selected at index 0.
        ComboBox PhanTu(int x, int y)
        {
            ComboBox d = DanhSach(x, y, 107);
            d.Items.Add(TAT_CA_PHAN_TU);
            d.SelectedIndex = 0;
            return d;
        }
        // DropDown style accepts typed text, so an address can be entered even though the list has
        // no items.
        ComboBox DiaChi(int x, int y) => new() //editable: list starts empty
        {
            Location = D(x, y), Size = C(95, 23), DropDownStyle = ComboBoxStyle.DropDown,
        };
        Label Nhan(string chu, int x, int y) =>
            new() { Text = chu, Location = D(x, y), Size = C(80, 15) };
        Button Nut(string chu, int x, int y, int w, int h) =>
            new() { Text = chu, Location = D(x, y), Size = C(w, h) };

        //source
        GroupBox nguon = new() { Text = "Source:", Location = D(11, 11), Size = C(464, 137) };
        GroupBox dich = new() { Text = "Target:", Location = D(11, 161), Size = C(464, 137) };

        NguonDuAnNay = Chon("Current project", 20, 31, 98, true);
        NguonDuAnKhac = Chon("This project:", 20, 54, 84, false);
        NguonDuAn = DanhSach(117, 50, 345);

        NguonPhanTu = PhanTu(116, 85);
        NguonTu = DiaChi(230, 85);
        NguonTuConTro = Nut("From &hexdumpcursor", 329, 85, 113, 20);
        NguonPhanTuDen = PhanTu(116, 111);
        NguonDen = DiaChi(230, 111);
        NguonDenConTro = Nut("From h&exdumpcursor", 329, 111, 113, 20);

        //target
        DichDuAnNay = Chon("Current project", 20, 184, 98, true);
        DichDuAnKhac = Chon("This project:", 20, 206, 84, false);
        DichDuAn = DanhSach(117, 203, 345);

        DichPhanTu = PhanTu(116, 232);
        DichTu = DiaChi(230, 232);
        // The two 20-high buttons at y 224 and 244 stack beside the from row at y 232, with this
        // one above and TuDong below.
        DichTuConTro = Nut("From he&xdumpcursor", 329, 224, 113, 20);
        TuDong = Nut("&Automatically", 329, 244, 113, 20);
        DichPhanTuDen = PhanTu(116, 258);
        DichDen = DiaChi(230, 258);
        DichDen.Enabled = false;

        //buttons
        ChenhLech = new Label { Location = D(11, 310), Size = C(464, 15) };
        ChepVaoClipboard = Nut("Copy &source into clipboard", 11, 336, 219, 23);
        ChepSangDich = Nut("Copy source to &target", 236, 336, 126, 23);
        Dong = Nut("&Close", 392, 336, 83, 23);
        Dong.Click += (_, _) => Close();

        //switching project is greyed out with a reason:
        NguonDuAnKhac.Enabled = DichDuAnKhac.Enabled = false;
        NguonDuAn.Enabled = DichDuAn.Enabled = false;
        _tip.SetToolTip(NguonDuAnKhac, LY_DO_DU_AN_KHAC);
        _tip.SetToolTip(DichDuAnKhac, LY_DO_DU_AN_KHAC);

        // These controls use form coordinates and belong to the form itself, not to the group
        // boxes, which are added last and later sent to the back so they do not hide them.
        Controls.AddRange(new Control[]
        {
            NguonDuAnNay, NguonDuAnKhac, NguonDuAn,
            Nhan("...from...", 20, 88), NguonPhanTu, NguonTu, NguonTuConTro,
            Nhan("...to...", 20, 112), NguonPhanTuDen, NguonDen, NguonDenConTro,
            DichDuAn, Nhan("...from...", 20, 237), DichPhanTu, DichTu, DichTuConTro, TuDong,
            Nhan("...to...", 20, 260), DichPhanTuDen, DichDen,
            ChenhLech, ChepVaoClipboard, ChepSangDich, Dong,
            nguon, dich,
        });
        // Moving the target pair into dich makes them a separate radio group from the source pair.
        // Their positions then become relative to dich: 11+9=20 and 161+23=184, which matches the
        // form position given earlier.
        dich.Controls.Add(DichDuAnNay);
        dich.Controls.Add(DichDuAnKhac);
        DichDuAnNay.Location = D(9, 23);
        DichDuAnKhac.Location = D(9, 45);
        // Without this, the group boxes would cover the form-level controls inside their bounds.
        nguon.SendToBack();
        dich.SendToBack();
        // Escape triggers Dong, whose Click handler closes the form.
        CancelButton = Dong;
    }
}
