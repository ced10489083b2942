using System.Drawing;
using System.Windows.Forms;

namespace SolbeVel.Map;

/// <summary>Settings of the Open project dialog; the caller stores them in the configuration.</summary>
internal sealed class HopTuyChonMo : MiroviaForm
{
    internal readonly CheckBox OLoc, OHoiVersion, ONhoTim, ONhoDuAn;
    internal readonly Button DongY, Huy;

    internal bool LocThayTim => OLoc.Checked;
    internal bool MoNhieuHoiVersion => OHoiVersion.Checked;
    internal bool NhoTim => ONhoTim.Checked;
    internal bool NhoDuAn => ONhoDuAn.Checked;

    internal HopTuyChonMo(bool locThayTim, bool moNhieuHoiVersion, bool nhoTim, bool nhoDuAn)
    {
        Point D(int x, int y) => new(Ui.Dp(this, x), Ui.Dp(this, y));
        Size C(int w, int h) => new(Ui.Dp(this, w), Ui.Dp(this, h));
        Text = "Options"; FormBorderStyle = FormBorderStyle.FixedDialog;
        MinimizeBox = MaximizeBox = false; ShowInTaskbar = false; StartPosition = FormStartPosition.CenterParent;
        Font = Ui.Body; BackColor = SystemColors.Control; ClientSize = C(380, 150);
        CheckBox H(string chu, bool bat, int y) => new() { Text = chu, Checked = bat, Location = D(12, y), AutoSize = true };
        OLoc = H("&Search filters the list (hides projects that do not match)", locThayTim, 12);
        OHoiVersion = H("Opening several projects: ask for the &version of each", moNhieuHoiVersion, 36);
        ONhoTim = H("Remember the search &text", nhoTim, 60);
        ONhoDuAn = H("Remember the last chosen &project", nhoDuAn, 84);
        DongY = new() { Text = "&OK", Location = D(12, 116), Size = C(75, 24), DialogResult = DialogResult.OK };
        Huy = new() { Text = "&Cancel", Location = D(93, 116), Size = C(75, 24), DialogResult = DialogResult.Cancel };
        Controls.AddRange([ OLoc, OHoiVersion, ONhoTim, ONhoDuAn, DongY, Huy ]);
        AcceptButton = DongY; CancelButton = Huy;
    }
}
