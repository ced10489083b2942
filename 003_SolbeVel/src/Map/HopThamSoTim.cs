using System.Drawing;
using System.Windows.Forms;

namespace SolbeVel.Map;

/// <summary>
/// Find ▸ Start search: the search range (hex addresses, from/to inclusive) and the maximum
/// difference up/down (decimal) of the Find dialog, set before the search continues. The boxes
/// are read by the Find dialog as it reads its own (an empty box leaves that side open).
/// </summary>
internal sealed class HopThamSoTim : MiroviaForm
{
    internal readonly TextBox Tu, Den, Len, Xuong;
    internal readonly Button DongY, Huy;

    internal HopThamSoTim(string tu, string den, string len, string xuong)
    {
        Point D(int x, int y) => new(Ui.Dp(this, x), Ui.Dp(this, y));
        Size C(int w, int h) => new(Ui.Dp(this, w), Ui.Dp(this, h));
        Text = "Start search"; FormBorderStyle = FormBorderStyle.FixedDialog;
        MinimizeBox = MaximizeBox = false; HelpButton = true; ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        Font = Ui.Body; BackColor = SystemColors.Control; ClientSize = C(360, 110);
        TextBox O(string chu, int x, int y) => new() { Text = chu ?? "", Location = D(x, y), Size = C(80, 23) };
        Tu = O(tu, 188, 12); Den = O(den, 272, 12);
        Len = O(len, 188, 42); Xuong = O(xuong, 272, 42);
        DongY = new() { Text = "&OK", Location = D(188, 78), Size = C(80, 24), DialogResult = DialogResult.OK };
        Huy = new() { Text = "&Cancel", Location = D(272, 78), Size = C(80, 24), DialogResult = DialogResult.Cancel };
        Controls.AddRange([ new Label { Text = "Search range from/to (hex):", Location = D(10, 16), AutoSize = true }, Tu, Den,
            new Label { Text = "Max. difference u/d (dec):", Location = D(10, 46), AutoSize = true }, Len, Xuong, DongY, Huy ]);
        AcceptButton = DongY; CancelButton = Huy;
        ActiveControl = Tu;
    }
}
