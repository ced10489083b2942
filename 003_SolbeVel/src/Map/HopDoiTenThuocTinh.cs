/*
 * A fixed-size modal rename dialog that shows the old name fully selected in a text box, and the
 * caller reads TenMoi after it closes. OK and Cancel close it through their DialogResult values,
 * which Enter and Escape also trigger. The Insert button stays disabled, and a tooltip and
 * accessible description give the reason.
 */
using System.Drawing;
using System.Windows.Forms;

namespace SolbeVel.Map;

/// <summary>
/// "Thay đổi tên thuộc tính". Nút Chèn chưa dùng được: nút mờ, tooltip nêu lý do.
/// </summary>
internal sealed class HopDoiTenThuocTinh : MiroviaForm
{
    internal readonly Label Cau;
    internal readonly TextBox OTen;
    internal readonly Button Ok, Huy, Chen;

    /// <summary>Câu lý do nút Chèn bị mờ.</summary>
    internal const string LY_DO_CHEN =
        "Not available yet: inserting a project property field here " +
        "(Client, ECU, Engine, File, Vehicle…).";

    /// <summary>
    /// Returns an empty string rather than null, so callers can compare or trim the result without
    /// a check.
    /// </summary>
    internal string TenMoi { get => OTen.Text ?? ""; }

    internal HopDoiTenThuocTinh(string tenCu)
    {
        // Every position and size passes through Ui.Dp for this form, so all controls share one
        // scaling.
        Point P(int x, int y) => new Point(Ui.Dp(this, x), Ui.Dp(this, y));
        Size C(int w, int h) => new Size(Ui.Dp(this, w), Ui.Dp(this, h));

        Text = "Rename property";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MinimizeBox = false; MaximizeBox = false;
        ShowInTaskbar = false; StartPosition = FormStartPosition.CenterParent;
        Font = Ui.Body; BackColor = SystemColors.Control;
        ClientSize = new Size(Ui.Dp(this, 342), Ui.Dp(this, 96));

        Cau = new Label
        {
            Text = "Please enter a new name for this property:", AutoSize = true,
            Location = P(11, 11), UseMnemonic = false,
        };
        // A null old name gives an empty box instead of failing.
        OTen = new TextBox { Text = tenCu ?? "", Location = P(11, 28), Width = Ui.Dp(this, 321) };

        Ok = new Button { Text = "&OK", DialogResult = DialogResult.OK, Location = P(11, 62), Size = C(75, 23) };
        Huy = new Button { Text = "&Cancel", DialogResult = DialogResult.Cancel, Location = P(90, 62), Size = C(75, 23) };
        // Created disabled, and nothing in this class ever enables it.
        Chen = new Button { Text = "Insert", Location = P(270, 52), Size = C(62, 23), Enabled = false };

        var tip = new ToolTip { AutoPopDelay = 20000 };
        tip.SetToolTip(Chen, LY_DO_CHEN);
        Chen.AccessibleDescription = LY_DO_CHEN;

        AcceptButton = Ok; CancelButton = Huy;
        Controls.AddRange(new Control[] { Cau, OTen, Ok, Huy, Chen });
        // The ToolTip is not in Controls, so it is disposed together with the form here.
        Disposed += (s, e) => tip.Dispose();

        ActiveControl = OTen;
        // The text is selected now and again when the dialog first appears, so typing replaces the
        // whole old name.
        Shown += (s, e) => OTen.SelectAll();
        OTen.SelectAll();
    }
}
