/*
 * Collects the options for reading an A2L file. Six radio buttons choose a CachDatTenDamos naming
 * scheme, and the radio button's index is the enum value. One check box stores the description as
 * a comment. Four more are fixed checked and disabled, and tooltips explain why. After OK the
 * owner reads CachChon and MoTaGhiChu.
 */
namespace SolbeVel.Map;

using SolbeVel;

/// <summary>Options for reading an A2L.</summary>
internal sealed class HopTuyChonDamos : MiroviaForm
{
    internal readonly RadioButton[] CachTen;
    internal readonly CheckBox NhapThuMuc, HaiThamChieu, ThuMucCon, MoTaGhiChu, SoThanhChu;

    /// <summary>
    /// Returns the index of the first checked radio button as the enum. FindIndex gives -1 when
    /// none is checked, and Max turns that into 0. For example, if "Id" is checked, the index is 2,
    /// so the result is enum value 2.
    /// </summary>
    internal CachDatTenDamos CachChon =>
        (CachDatTenDamos)Math.Max(0, Array.FindIndex(CachTen, r => r.Checked));

    internal HopTuyChonDamos(CachDatTenDamos cach, bool moTaGhiChu)
    {
        Text = "Options";
        Font = Ui.Body;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MinimizeBox = MaximizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(Ui.Dp(this, 359), Ui.Dp(this, 333));

        var tip = new ToolTip { AutoPopDelay = 20000 };
        // The ToolTip is not one of the form's controls, so it is disposed together with the form.
        Disposed += (_, _) => tip.Dispose();

        var hopCach = new GroupBox { Text = "What do you want to use as map name?", Location = bmb(11, 11), Size = new Size(Ui.Dp(this, 338), Ui.Dp(this, 171)) };
        // The label order has to match the numeric values of CachDatTenDamos.
        var nhan = new[]
        {
            "Name (and Id into the field Id)", "Name", "Id",
            "Name (Id)", "Id: Name", "Id (and Name into the field Description)",
        };
        // Gives the top offset of each radio button and needs as many entries as nhan.
        var y = new[] { 28, 49, 70, 91, 113, 134 };
        CachTen = new RadioButton[nhan.Length];
        for (int i = 0; i < nhan.Length; i++)
        {
            // If cach is outside 0 to 5, no button starts checked and CachChon falls back to 0.
            CachTen[i] = new RadioButton { Text = nhan[i], Location = bmb(13, y[i]), AutoSize = true, Checked = (int)cach == i };
            hopCach.Controls.Add(CachTen[i]);
        }

        // These boxes are locked on and disabled. Only MoTaGhiChu reflects a real choice.
        NhapThuMuc = new CheckBox { Text = "&Import folders", Location = bmb(11, 190), AutoSize = true, Checked = true, Enabled = false };
        HaiThamChieu = new CheckBox { Text = "Import double references as two maps", Location = bmb(24, 211), AutoSize = true, Checked = true, Enabled = false };
        ThuMucCon = new CheckBox { Text = "Import folder structure (subfolders)", Location = bmb(24, 232), AutoSize = true, Checked = true, Enabled = false };
        MoTaGhiChu = new CheckBox { Text = "Store &description as comment", Location = bmb(11, 254), AutoSize = true, Checked = moTaGhiChu };
        SoThanhChu = new CheckBox { Text = "Import number-to-text mappings", Location = bmb(11, 275), AutoSize = true, Checked = true, Enabled = false };
        foreach (var cb in new[] { NhapThuMuc, HaiThamChieu, ThuMucCon })
            tip.SetToolTip(cb, "FUNCTION / GROUP of the A2L are not read yet — maps go to My maps without folders.");
        tip.SetToolTip(SoThanhChu, "COMPU_VTAB (value → text table) of the A2L is not read yet.");

        var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = bmb(11, 299), Size = new Size(Ui.Dp(this, 75), Ui.Dp(this, 23)) };
        var bong = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = bmb(93, 299), Size = new Size(Ui.Dp(this, 75), Ui.Dp(this, 23)) };
        Controls.AddRange(hopCach, NhapThuMuc, HaiThamChieu, ThuMucCon, MoTaGhiChu, SoThanhChu, ok, bong);
        AcceptButton = ok;
        CancelButton = bong;
    }

    private Point bmb(int x, int y) => new Point(Ui.Dp(this, x), Ui.Dp(this, y));
}
