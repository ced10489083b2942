/*
 * Shows a small fixed dialog of five check boxes that set what the map view leaves out of its
 * list, seeded from the constructor arguments. The master switch Bat sits on the form, on the top
 * edge of a captionless group frame, so it reads as the frame's title. The other four are inside
 * the frame. The owner reads each box's Checked value after the dialog closes, since the fields
 * are exposed read-only.
 */
namespace SolbeVel.Map;

using SolbeVel;

/// <summary>What the map view keeps out of the list.</summary>
internal sealed class HopLocDamos : MiroviaForm
{
    /// <summary>
    /// Each box starts from the matching constructor argument, in the same order.
    /// </summary>
    internal readonly CheckBox Bat, KhongMotO, KhongMotChieu, KhongHaiChieu, KhongHangSo;

    internal HopLocDamos(bool bat, bool motO, bool motChieu, bool haiChieu, bool hangSo)
    {
        Text = "View filter";
        Font = Ui.Body;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MinimizeBox = MaximizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(Ui.Dp(this, 296), Ui.Dp(this, 172));

        // The caption stays empty because Bat covers that spot, at x 24 and y 11 against the
        // frame's 11 and 11.
        var hop = new GroupBox { Text = "", Location = bma(11, 11), Size = new Size(Ui.Dp(this, 275), Ui.Dp(this, 117)) };

        // In the frame's caption.
        Bat = new CheckBox
        {
            Text = "Filter &active", Location = bma(24, 11), AutoSize = true,
            Checked = bat, BackColor = SystemColors.Control,
        };
        KhongMotO = new CheckBox
        {
            Text = "no single &values", Location = bma(15, 25), AutoSize = true,
            Checked = motO,
        };
        KhongMotChieu = new CheckBox
        {
            Text = "no &onedimensional maps", Location = bma(15, 41), AutoSize = true,
            Checked = motChieu,
        };
        KhongHaiChieu = new CheckBox
        {
            Text = "no &twodimensional maps", Location = bma(15, 57), AutoSize = true,
            Checked = haiChieu,
        };
        KhongHangSo = new CheckBox
        {
            Text = "no maps with &constant values", Location = bma(15, 85), AutoSize = true,
            Checked = hangSo,
        };
        hop.Controls.AddRange(KhongMotO, KhongMotChieu, KhongHaiChieu, KhongHangSo);

        var ok = new Button { Text = "&OK", DialogResult = DialogResult.OK, Location = bma(11, 138), Size = new Size(Ui.Dp(this, 75), Ui.Dp(this, 23)) };
        var nei = new Button { Text = "&Cancel", DialogResult = DialogResult.Cancel, Location = bma(92, 138), Size = new Size(Ui.Dp(this, 75), Ui.Dp(this, 23)) };
        // Bat is added to the form rather than to hop, so it can overlap the frame's edge.
        Controls.AddRange(Bat, hop, ok, nei);
        // Keeps Bat drawn above the frame where the two overlap, whatever the insertion order.
        Bat.BringToFront();
        AcceptButton = ok;
        CancelButton = nei;
    }

    /// <summary>
    /// Turns layout coordinates into scaled pixels for this form through Ui.Dp.
    /// </summary>
    private Point bma(int x, int y) => new Point(Ui.Dp(this, x), Ui.Dp(this, y));
}
