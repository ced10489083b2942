// The task dialog of .NET 5+ Windows Forms, which .NET Framework 4.8 (and Mono) lack: the members the
// program calls, drawn as a plain modal form. ShowDialog returns the button that was clicked.
namespace System.Windows.Forms;

public class TaskDialogButton
{
    /// <summary>
    /// Buttons made here keep KetQua None; clicking one still closes the dialog, since Chon turns
    /// None into OK.
    /// </summary>
    public TaskDialogButton(string? text = null, bool enabled = true, bool allowCloseDialog = true)
    { Text = text; Enabled = enabled; }

    private TaskDialogButton(string text, DialogResult ketQua) { Text = text; KetQua = ketQua; }

    public string? Text { get; set; }
    public bool Enabled { get; set; } = true;
    internal DialogResult KetQua { get; } = DialogResult.None;

    /// <summary>
    /// These four are single shared instances, and Contains below and callers comparing the
    /// returned button rely on that identity.
    /// </summary>
    public static TaskDialogButton OK { get; } = new("OK", DialogResult.OK);
    public static TaskDialogButton Cancel { get; } = new("Cancel", DialogResult.Cancel);
    public static TaskDialogButton Yes { get; } = new("&Yes", DialogResult.Yes);
    public static TaskDialogButton No { get; } = new("&No", DialogResult.No);
}

public sealed class TaskDialogCommandLinkButton : TaskDialogButton
{
    public TaskDialogCommandLinkButton(string? text = null, string? descriptionText = null, bool enabled = true, bool allowCloseDialog = true)
        : base(text, enabled, allowCloseDialog) => DescriptionText = descriptionText;
    public string? DescriptionText { get; set; }
}

public sealed class TaskDialogButtonCollection : Collections.ObjectModel.Collection<TaskDialogButton> { }

public sealed class TaskDialogVerificationCheckBox
{
    public TaskDialogVerificationCheckBox(string? text = null, bool isChecked = false) { Text = text; Checked = isChecked; }
    public string? Text { get; set; }
    public bool Checked { get; set; }
}

public sealed class TaskDialogIcon
{
    private TaskDialogIcon(Drawing.Icon hinh) => Hinh = hinh;
    internal Drawing.Icon Hinh { get; }
    public static TaskDialogIcon Warning { get; } = new(Drawing.SystemIcons.Warning);
    public static TaskDialogIcon Information { get; } = new(Drawing.SystemIcons.Information);
    public static TaskDialogIcon Error { get; } = new(Drawing.SystemIcons.Error);
}

public enum TaskDialogStartupLocation { CenterScreen, CenterOwner }

public class TaskDialogPage
{
    public string? Caption { get; set; }
    public string? Heading { get; set; }
    public string? Text { get; set; }
    public TaskDialogIcon? Icon { get; set; }
    public TaskDialogButtonCollection Buttons { get; set; } = new();
    public TaskDialogButton? DefaultButton { get; set; }
    public bool AllowCancel { get; set; }
    public TaskDialogVerificationCheckBox? Verification { get; set; }
}

public static class TaskDialog
{
    public static TaskDialogButton ShowDialog(TaskDialogPage page, TaskDialogStartupLocation startupLocation = TaskDialogStartupLocation.CenterScreen)
        => ShowDialog(null, page, startupLocation);

    public static TaskDialogButton ShowDialog(IWin32Window? owner, TaskDialogPage page, TaskDialogStartupLocation startupLocation = TaskDialogStartupLocation.CenterOwner)
    {
        // Stays null until a button is clicked or Esc cancels; FormClosing reads it to decide
        // whether closing is allowed.
        TaskDialogButton? chon = null;
        using var f = new Form
        {
            Text = page.Caption ?? Application.ProductName, FormBorderStyle = FormBorderStyle.FixedDialog,
            MinimizeBox = false, MaximizeBox = false, ShowInTaskbar = false, AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink, KeyPreview = true,
            StartPosition = owner != null && startupLocation == TaskDialogStartupLocation.CenterOwner
                ? FormStartPosition.CenterParent : FormStartPosition.CenterScreen,
        };
        var cot = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false, Padding = new Padding(12) };
        var dau = new FlowLayoutPanel { FlowDirection = FlowDirection.LeftToRight, AutoSize = true, WrapContents = false };
        if (page.Icon != null) dau.Controls.Add(new PictureBox { Image = page.Icon.Hinh.ToBitmap(), SizeMode = PictureBoxSizeMode.AutoSize });
        var chu = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false };
        if (!string.IsNullOrEmpty(page.Heading))
            chu.Controls.Add(new Label { Text = page.Heading, AutoSize = true, MaximumSize = new Drawing.Size(480, 0), Font = new Drawing.Font(f.Font.FontFamily, f.Font.Size * 1.25f, Drawing.FontStyle.Bold) });
        if (!string.IsNullOrEmpty(page.Text))
            chu.Controls.Add(new Label { Text = page.Text, AutoSize = true, MaximumSize = new Drawing.Size(480, 0), Margin = new Padding(3, 6, 3, 6) });
        dau.Controls.Add(chu);
        cot.Controls.Add(dau);
        // Setting DialogResult to anything but None ends the modal loop, so the choice is recorded
        // first.
        void Chon(TaskDialogButton b) { chon = b; f.DialogResult = b.KetQua == DialogResult.None ? DialogResult.OK : b.KetQua; }
        var hang = new FlowLayoutPanel { FlowDirection = FlowDirection.LeftToRight, AutoSize = true, WrapContents = false, Anchor = AnchorStyles.Right };
        foreach (var b in page.Buttons)
        {
            // None keeps the Button from closing the form on its own; every close by a button goes
            // through Chon.
            var nut = new Button { Text = b.Text, Enabled = b.Enabled, AutoSize = true, DialogResult = DialogResult.None };
            if (b is TaskDialogCommandLinkButton lk)
            {
                nut.Text = "➜ " + b.Text + (string.IsNullOrEmpty(lk.DescriptionText) ? "" : "\r\n     " + lk.DescriptionText);
                nut.TextAlign = Drawing.ContentAlignment.MiddleLeft; nut.MinimumSize = new Drawing.Size(420, 0);
                cot.Controls.Add(nut);
            }
            else hang.Controls.Add(nut);
            nut.Click += (_, _) => Chon(b);
            if (b == page.DefaultButton) f.AcceptButton = nut;
        }
        CheckBox? hoi = null;
        if (page.Verification != null)
        {
            hoi = new CheckBox { Text = page.Verification.Text, Checked = page.Verification.Checked, AutoSize = true };
            cot.Controls.Add(hoi);
        }
        // Command links and the check box are added before this row, so plain buttons sit at the
        // bottom; an empty row is left out.
        if (hang.Controls.Count > 0) cot.Controls.Add(hang);
        f.Controls.Add(cot);
        // Esc and the close box count as Cancel when the page allows it or holds a Cancel button.
        bool huyDuoc = page.AllowCancel || page.Buttons.Contains(TaskDialogButton.Cancel);
        // Esc reaches the form before the focused control only because KeyPreview is set.
        f.KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape && huyDuoc) { chon = TaskDialogButton.Cancel; f.DialogResult = DialogResult.Cancel; } };
        // This also runs when Chon closes the form, but chon is set by then, so only other closes
        // (close box, Alt+F4) can be refused.
        f.FormClosing += (_, e) => { if (chon == null && !huyDuoc) e.Cancel = true; };
        if (owner != null) f.ShowDialog(owner); else f.ShowDialog();
        // The form is not yet disposed here, so the check box state can still be copied back to
        // the page.
        if (hoi != null) page.Verification!.Checked = hoi.Checked;
        // Null only when the dialog closed without a button or Esc, which FormClosing allows only
        // when it is cancelable.
        return chon ?? TaskDialogButton.Cancel;
    }
}
