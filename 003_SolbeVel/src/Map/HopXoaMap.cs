using BeltaNix.App;

namespace SolbeVel.Map;

/// <summary>
/// The question before maps are deleted: Yes deletes, No keeps them. "Do not show this dialog
/// again" is read by the caller, which stores it only after a Yes. Several maps are listed in a
/// scrolling box, one line per map.
/// </summary>
internal sealed class HopXoaMap : MiroviaForm
{
    internal readonly CheckBox KhongHienLai;
    internal readonly Button Co, Khong;

    internal HopXoaMap(string cauHoi, bool nhieuMap)
    {
        Text = nhieuMap ? "Delete maps" : "Delete map"; Font = Ui.Body; BackColor = Ui.Surface;
        FormBorderStyle = FormBorderStyle.FixedDialog; MinimizeBox = MaximizeBox = false; HelpButton = true;
        ShowInTaskbar = false; StartPosition = FormStartPosition.CenterParent;
        AutoSize = true; AutoSizeMode = AutoSizeMode.GrowAndShrink;
        var bang = Ui.Stack(false); bang.Padding = new Padding(Ui.Dp(this, 12)); bang.Dock = DockStyle.None;
        string[] dong = (cauHoi ?? "").Replace("\r\n", "\n").TrimEnd('\n').Split('\n');
        if (nhieuMap)
        {
            // First line is the question; the map lines follow after a blank line.
            Ui.Row(bang, Ui.Text(dong[0]), false);
            var ds = new TextBox
            {
                Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Font = Ui.Mono, WordWrap = false,
                Text = string.Join("\r\n", dong.Skip(1).SkipWhile(s => s.Length == 0)),
                Size = new Size(Ui.Dp(this, 420), Ui.Dp(this, 180)),
            };
            Ui.Row(bang, ds, false);
        }
        else
        {
            var cau = Ui.Text(string.Join("\r\n", dong));
            cau.MaximumSize = new Size(Ui.Dp(this, 420), 0);
            Ui.Row(bang, cau, false);
        }
        KhongHienLai = Ui.Check("Do not show this dialog again");
        Ui.Row(bang, KhongHienLai, false);
        Co = Ui.Btn("&Yes", Ui.Look.Primary); Co.DialogResult = DialogResult.Yes; Co.UseMnemonic = true;
        Khong = Ui.Btn("&No"); Khong.DialogResult = DialogResult.No; Khong.UseMnemonic = true;
        Ui.Row(bang, Ui.Buttons(Co, Khong), false);
        Controls.Add(bang);
        AcceptButton = Co; CancelButton = Khong; ActiveControl = Co;
        UiLanguage.ApplyDialog(this);
    }
}
