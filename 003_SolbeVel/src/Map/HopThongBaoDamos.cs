/*
 * Shows a given title and text in a resizable window whose read-only text box lets the user select
 * and copy the text. A single OK button closes it, and a Shown handler puts the caret at the start
 * so the view opens at the top.
 */
namespace SolbeVel.Map;

using SolbeVel;

/// <summary>A copyable notice window.</summary>
internal sealed class HopThongBaoDamos : MiroviaForm
{
    internal readonly TextBox ChuHop;

    internal HopThongBaoDamos(string tieuDe, string chu)
    {
        Text = tieuDe;
        Font = Ui.Body;
        ShowInTaskbar = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(Ui.Dp(this, 764), Ui.Dp(this, 335));
        // Wrapping is off, so long lines scroll sideways. Anchoring on all four sides lets the box
        // grow with the window.
        ChuHop = new TextBox
        {
            Multiline = true,
            ReadOnly = true,
            WordWrap = false,
            ScrollBars = ScrollBars.Both,
            Text = chu,
            Location = new Point(Ui.Dp(this, 11), Ui.Dp(this, 11)),
            Size = new Size(Ui.Dp(this, 743), Ui.Dp(this, 283)),
            Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom,
        };
        var ok = new Button
        {
            Text = "OK",
            DialogResult = DialogResult.OK,
            Location = new Point(Ui.Dp(this, 11), Ui.Dp(this, 301)),
            Size = new Size(Ui.Dp(this, 75), Ui.Dp(this, 23)),
            Anchor = AnchorStyles.Bottom | AnchorStyles.Left,
        };
        Controls.AddRange(ChuHop, ok);
        // With only one button, both Enter and Esc close the window with OK.
        AcceptButton = CancelButton = ok;
        // Focus goes to the button, not the text box.
        ActiveControl = ok;
        // Start at the top — otherwise it opens scrolled to the end of the list.
        Shown += (_, _) => { ChuHop.SelectionStart = 0; ChuHop.SelectionLength = 0; };
    }
}
