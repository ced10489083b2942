using BeltaNix.App;

namespace SolbeVel.Map;

/// <summary>Project ▸ File identification: what the opened file tells about itself. Read-only.</summary>
internal sealed class HopNhanDangFile : MiroviaForm
{
    internal readonly FileIdentityView NhanDang = new();

    internal HopNhanDangFile(LoadedImage anh)
    {
        Text = "File identification — " + anh.Label; Font = Ui.Body; BackColor = Ui.Surface;
        MinimizeBox = false; HelpButton = true; ShowInTaskbar = false; StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(Ui.Dp(this, 680), Ui.Dp(this, 400));
        Padding = new Padding(Ui.Dp(this, 10));
        var dong = Ui.Btn("Close", Ui.Look.Primary); dong.DialogResult = DialogResult.OK;
        var nut = Ui.Buttons(dong); nut.Dock = DockStyle.Bottom;
        Controls.Add(NhanDang); Controls.Add(nut);
        AcceptButton = CancelButton = dong;
        NhanDang.Populate(anh, "");
        UiLanguage.ApplyDialog(this);
    }

    protected override bool CoGianVuaMan => true;
}
