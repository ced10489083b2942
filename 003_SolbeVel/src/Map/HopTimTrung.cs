/*
 * Modal dialog for choosing which kind of duplicate objects to look for. It shows four radio
 * options, each with optional extra check boxes, and a note box. Both project-level options and
 * the empty-folder option are disabled with a tooltip explaining why. DongBo runs on every radio
 * change: it enables OK once any option is checked and switches the extra check boxes on only
 * while their option is checked. The caller reads the public controls after ShowDialog returns OK.
 */
using System.Drawing;             // Point, Size
using System.Windows.Forms;       // Button, CheckBox, DialogResult, GroupBox, Label, RadioButton, ToolTip
using SolbeVel;               // MiroviaForm, Ui

namespace SolbeVel.Map;

/// <summary>
/// "Find duplicate objects" -valintaikkuna. Vaihtoehdot, joiden toimintoa ei vielä ole,
/// ovat pimennettyjä, ja niiden syy näkyy työkaluvihjeessä. OK on käytettävissä vasta,
/// kun jokin vaihtoehto on valittu; lisävalinnat aktivoituvat oman vaihtoehtonsa mukana.
/// </summary>
internal sealed class HopTimTrung : MiroviaForm
{
    /// <summary>Syyt niiden vaihtoehtojen ylle, joiden toimintoa ei vielä ole.</summary>
    internal const string LY_DO_DU_AN = "Not available yet: searching the project store for duplicate projects / versions.";
    internal const string LY_DO_THU_MUC = "Not available yet: folders cannot be written to the .ols file yet.";

    internal readonly RadioButton DuAnTrungVersion, DuAnTrungHet, MapTrung, XoaThuMucRong;
    internal readonly CheckBox MapGiongNhau, ChuThichGiongNhau, BoQuaVersion, ChiDiaChiCo, CungThuMuc;
    internal readonly Button Ok, Huy;
    private readonly ToolTip _tip;

    internal HopTimTrung()
    {
        // Helpers that turn design-time coordinates into scaled pixels through Ui.Dp, so the fixed
        // layout scales with the display.
        Point D(int x, int y) => new(Ui.Dp(this, x), Ui.Dp(this, y));
        Size C(int w, int h) => new(Ui.Dp(this, w), Ui.Dp(this, h));

        this.Text = "Find duplicate objects";
        this.FormBorderStyle = FormBorderStyle.FixedDialog;
        this.MinimizeBox = this.MaximizeBox = false;
        this.ShowInTaskbar = false;
        this.StartPosition = FormStartPosition.CenterParent;
        this.Font = Ui.Body;
        this.BackColor = SystemColors.Control;
        this.ClientSize = new Size(Ui.Dp(this, 509), Ui.Dp(this, 307));

        // AutoPopDelay of 20000 ms keeps the long reason texts visible for 20 seconds. The ToolTip
        // is disposed together with the form.
        _tip = new ToolTip { AutoPopDelay = 20000};
        this.Disposed += (s, e) => _tip.Dispose();

        RadioButton Muc(string chu, int x, int y, int w) => new()
        {
            Text = chu, Location = D(x, y), Size = C(w, 18),
        };
        // Extra check boxes start disabled. DongBo enables them when their parent option is
        // checked.
        CheckBox O(string chu, int x, int y, int w) => new()
        {
            Text = chu, Location = D(x, y), Size = C(w, 18), Enabled = false,
        };

        Label otsikko = new()
        {
            Text = "What kind of duplicate objects did you want to find?",
            Location = D(11, 11), Size = C(488, 15),
        };
        DuAnTrungVersion = Muc("Projects that contain the same versions twice", 21, 41, 272);
        DuAnTrungHet = Muc("Projects that completely exist twice.", 21, 72, 198);
        MapGiongNhau = O("Only if the maps are identical, too", 36, 91, 245);
        ChuThichGiongNhau = O("Only if the comments are identical, too", 36, 114, 236);
        BoQuaVersion = O("Ignore versions", 36, 138, 99);
        MapTrung = Muc("Duplicates maps in the current project", 21, 169, 218);
        ChiDiaChiCo = O("Only compare addresses and sizes", 36, 190, 189);
        CungThuMuc = O("Only when in the same folder", 36, 211, 164);
        XoaThuMucRong = Muc("Delete empty folders in the current project", 21, 249, 360);

        GroupBox muistio = new() { Location = D(303, 39), Size = C(195, 106) };
        Label muistioTeksti = new()
        {
            Text = "Note: The search only applies to the directory of the current client.",
            Location = D(18, 24), Size = C(152, 67),
        };
        muistio.Controls.Add(muistioTeksti);

        // OK starts disabled, because no option is checked when the dialog opens.
        Ok = new Button { Text = "&OK", Location = D(11, 273), Size = C(75, 23),
            DialogResult = DialogResult.OK, Enabled = false };
        Huy = new Button { Text = "&Cancel", Location = D(93, 273), Size = C(75, 23),
            DialogResult = DialogResult.Cancel };

        // Vaihtoehdot, joiden toimintoa ei vielä ole, jäävät pimeiksi; syy näkyy vihjeessä.
        DuAnTrungVersion.Enabled = DuAnTrungHet.Enabled = false;
        // A tooltip still shows on the disabled option, telling the user why it cannot be chosen.
        _tip.SetToolTip(DuAnTrungVersion, LY_DO_DU_AN);
        _tip.SetToolTip(DuAnTrungHet, LY_DO_DU_AN);
        XoaThuMucRong.Enabled = false;
        _tip.SetToolTip(XoaThuMucRong, LY_DO_THU_MUC);

        // The same handler serves all four options. Because they share one container, checking one
        // unchecks the others, and each change triggers DongBo.
        foreach (RadioButton rb in new[] { DuAnTrungVersion, DuAnTrungHet, MapTrung, XoaThuMucRong })
            rb.CheckedChanged += (_, _) => DongBo();

        Controls.AddRange(new Control[]
        {
            otsikko, DuAnTrungVersion, DuAnTrungHet, MapGiongNhau, ChuThichGiongNhau,
            BoQuaVersion, muistio, MapTrung, ChiDiaChiCo, CungThuMuc, XoaThuMucRong, Ok, Huy,
        });
        AcceptButton = Ok;
        CancelButton = Huy;
    }

    /// <summary>OK aktivoituu, kun jokin vaihtoehto on valittu; lisävalinnat seuraavat
    /// oman vaihtoehtonsa valintaa.</summary>
    private void DongBo()
    {
        // OK is enabled when any of the four options is checked.
        Ok.Enabled = DuAnTrungVersion.Checked || DuAnTrungHet.Checked
            || MapTrung.Checked || XoaThuMucRong.Checked;
        // The three comparison check boxes belong to the "completely exist twice" option.
        this.MapGiongNhau.Enabled = this.ChuThichGiongNhau.Enabled = this.BoQuaVersion.Enabled = this.DuAnTrungHet.Checked;
        // The address/size and same-folder filters belong to the duplicate-maps option.
        this.ChiDiaChiCo.Enabled = this.CungThuMuc.Enabled = this.MapTrung.Checked;
    }
}
