using System.Drawing;
using System.Windows.Forms;

namespace SolbeVel.Map;

// ============================================================================
//  The project comment and the attached files.
//
//  Both are shown read-only: the comment and the files cannot be written back
//  to the .ols file yet. The buttons that would put a file in, take one out,
//  open one or save one on its own are drawn and labelled but disabled for the
//  same reason.
// ============================================================================
internal sealed class HopGhiChuDuAn : MiroviaForm
{
    internal const string LY_DO_GHI =
        "Not available yet: the project comment and attached files cannot be written to the .ols file yet.";

    internal readonly TextBox MoTa;
    internal readonly ListView TepDinhKem;
    internal readonly Button Them, Xoa, Xem, LuuRa;
    private readonly ToolTip _tip;

    internal HopGhiChuDuAn()
    {
        Text = "Project comment";
        FormBorderStyle = FormBorderStyle.Sizable;   // this one may be widened and shortened
        MinimizeBox = MaximizeBox = false;
        ShowInTaskbar = false;
        SizeGripStyle = SizeGripStyle.Show;          // a visual grip at the bottom-right corner
        StartPosition = FormStartPosition.CenterParent;
        Font = Ui.Body;
        BackColor = SystemColors.Control;
        ClientSize = new Size(Ui.Dp(this, 554), Ui.Dp(this, 362));
        // The minimum size keeps the bottom-anchored list and buttons from sliding over the
        // description.
        MinimumSize = new Size(Ui.Dp(this, 330), Ui.Dp(this, 260));   // smallest this may be made

        _tip = new ToolTip { AutoPopDelay = 20000 };
        Disposed += (_, _) => _tip.Dispose();

        // These local helpers scale to the form's DPI like P and S in the other dialogs.
        Point P2(int x, int y) => new Point(Ui.Dp(this, x), Ui.Dp(this, y));
        Size S2(int w, int h) => new Size(Ui.Dp(this, w), Ui.Dp(this, h));

        var moTa = new Label { Text = "Description:", Location = P2(11, 11), Size = S2(285, 15) };

        // The description, with a vertical scroll bar, growing with the form.
        MoTa = new TextBox
        {
            Location = P2(11, 28),
            Size = S2(533, 202),
            Multiline = true,
            ReadOnly = true,   // nothing to carry the edit back with
            ScrollBars = ScrollBars.Vertical,
            BackColor = SystemColors.Window,
            Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom
        };
        _tip.SetToolTip(MoTa, LY_DO_GHI);

        // Anchored to the bottom so it moves with the file list when the form is resized.
        var tep = new Label { Text = "Files:", Location = P2(11, 241), Size = S2(219, 15), Anchor = AnchorStyles.Bottom | AnchorStyles.Left };

        // Left and right anchors make the list grow only in width. The description takes up the
        // extra height.
        TepDinhKem = new ListView
        {
            Location = P2(11, 258),
            Size = S2(533, 67),
            View = View.List,
            Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right
        };

        // The row of buttons keeps its place at the bottom as the form is
        // dragged out, and has no buttonbox of its own to sit in.
        Button Nut(string chu, int x) => new()
        {
            Text = chu,
            Location = P2(x, 325),
            Size = S2(95, 23),
            Enabled = false,   // nothing behind it yet
            Anchor = AnchorStyles.Bottom | AnchorStyles.Left
        };
        Them = Nut("&Add...", 11);
        Xoa = Nut("&Delete", 110);
        Xem = Nut("&View", 209);
        LuuRa = Nut("&Save as...", 308);
        _tip.SetToolTip(Them, LY_DO_GHI);

        Controls.AddRange([moTa, MoTa, tep, TepDinhKem, Them, Xoa, Xem, LuuRa]);
    }
}
