/*
 * A modal dialog that collects the settings for a relative change. These are the data source
 * (current data, or the original, which can only be chosen when coGoc is true), the operation
 * (addition or percentage), whether negative cells are increased, and the amount w. The caller
 * reads TuGoc, LaPhanTram, TangOAm and GiaTriW after the dialog returns OK. OK closes the dialog
 * only when DocW parses w as a finite number; otherwise the box is recoloured and the dialog stays
 * open. DongBo keeps the negative-cell checkbox and the % label in step with the Percentage
 * choice.
 */
using System.Drawing;
using System.Windows.Forms;

namespace SolbeVel.Map;

/// <summary>
/// "Thay đổi tương đối" — cộng giá trị hay phần trăm lên toàn bộ khối/vùng đang chọn.
/// </summary>
internal sealed class HopDoiTuongDoi : MiroviaForm
{
    internal readonly RadioButton HienTai, Goc, Cong, PhanTram, PhanTramTheoPhanTram;
    internal readonly CheckBox TangAm;
    internal readonly TextBox W;
    internal readonly Label DonVi;
    internal readonly Button Ok, Huy;

    /// <summary>
    /// Stays NaN until DocW succeeds and returns to NaN after a failed parse, so it should be read
    /// only after an OK result.
    /// </summary>
    internal double GiaTriW { get; private set; } = double.NaN;
    internal bool TuGoc => Goc.Checked;
    internal bool LaPhanTram => PhanTram.Checked;
    /// <summary>
    /// The checkbox keeps its value under Addition, but this property ignores it unless Percentage
    /// is chosen.
    /// </summary>
    internal bool TangOAm => PhanTram.Checked && TangAm.Checked;

    internal HopDoiTuongDoi(bool coGoc, bool phanTram, string w, bool tangAm)
    {
        Point P(int x, int y) => new Point(Ui.Dp(this, x), Ui.Dp(this, y));
        Size C(int w2, int h) => new Size(Ui.Dp(this, w2), Ui.Dp(this, h));

        Text = "Change relative";
        FormBorderStyle = FormBorderStyle.FixedDialog; MinimizeBox = MaximizeBox = false;
        HelpButton = true; ShowInTaskbar = false; StartPosition = FormStartPosition.CenterParent;
        Font = Ui.Body; BackColor = SystemColors.Control;
        ClientSize = new Size(Ui.Dp(this, 350), Ui.Dp(this, 297));

        var tip = new ToolTip { AutoPopDelay = 20000 };
        Disposed += (s, e) => tip.Dispose();

        var nguon = new GroupBox { Text = "Data source (x):", Location = P(11, 11), Size = C(329, 70) };
        // Current data starts checked, so TuGoc is false unless the user picks Original.
        HienTai = new RadioButton { Text = "C&urrent data", Location = P(13, 20), AutoSize = true, Checked = true };
        Goc  = new RadioButton { Text = "O&riginal Eprom (overwriting previous changes)", Location = P(13, 42), AutoSize = true, Enabled = coGoc };
        nguon.Controls.AddRange(new Control[] { HienTai, Goc });

        var pep = new GroupBox { Text = "Operation f(x):", Location = P(11, 94), Size = C(329, 127) };
        // The phanTram flag checks exactly one of the two buttons, and sharing a group box keeps
        // them mutually exclusive.
        Cong = new RadioButton { Text = "&Addition: f(x) = x + w", Location = P(13, 23), AutoSize = true, Checked = !phanTram };
        PhanTram = new RadioButton { Text = "&Percentage: f(x) = x + w%", Location = P(13, 45), AutoSize = true, Checked = phanTram };
        TangAm = new CheckBox { Text = "Increase value for negative cells", Location = P(27, 67), AutoSize = true, Checked = tangAm };
        PhanTramTheoPhanTram = new RadioButton { Text = "Change percent value by percentage", Location = P(13, 94), AutoSize = true, Enabled = false };
        tip.SetToolTip(PhanTramTheoPhanTram, "Not available yet: this option is disabled for both operations.");
        pep.Controls.AddRange(new Control[] { Cong, PhanTram, TangAm, PhanTramTheoPhanTram });

        var nhan = new Label { Text = "Change all values by (&w):", AutoSize = true, Location = P(11, 240) };
        W = new TextBox { Location = P(150, 236), Size = C(80, 20), Text = w ?? "" };
        DonVi = new Label { Text = "%", AutoSize = true, Location = P(233, 240) };

        // Unlike Huy, Ok has no DialogResult of its own. The click handler sets the result only
        // after a valid parse, so pressing Enter with "abc" leaves the dialog open.
        Ok  = new Button { Text = "&OK", Location = P(11, 262), Size = C(84, 23) };
        Huy = new Button { Text = "&Cancel", DialogResult = DialogResult.Cancel, Location = P(99, 262), Size = C(84, 23) };
        Ok.Click += (s, e) => { if (DocW()) DialogResult = DialogResult.OK; };
        AcceptButton = Ok; CancelButton = Huy;

        Controls.AddRange(new Control[] { nguon, pep, nhan, W, DonVi, Ok, Huy });
        // Both handlers are needed because CheckedChanged fires on the button losing the check and
        // on the one gaining it, and DongBo can safely run twice.
        Cong.CheckedChanged += (s, e) => DongBo();
        PhanTram.CheckedChanged += (s, e) => DongBo();
        // The handlers were attached after the initial Checked values were set, so this call
        // applies the starting state once.
        DongBo();
        ActiveControl = W; W.SelectAll();
    }

    private void DongBo()
    {
        TangAm.Enabled = PhanTram.Checked;
        DonVi.Visible = PhanTram.Checked;
    }

    internal bool DocW()
    {
        // Accepts a comma or a point as the decimal mark, so "1,5" gives 1.5. Input such as "",
        // "abc" or "1e999" (which overflows to infinity) fails.
        bool ok = HopDoiTuyetDoi.DocSo(W.Text, out double v);
        GiaTriW = ok ? v : double.NaN;
        // The box takes the colour MiroviaTheme gives for the parse result, so the user sees why
        // OK did nothing.
        W.BackColor = MiroviaTheme.InputBackground(ok);
        return ok;
    }
}
