using System.Reflection;
using BeltaNix.App;

namespace SolbeVel.Map;

/// <summary>
/// Miscellaneous ▸ Software updates: the version of this copy and how to get a newer one. This
/// build has no update service: it contacts no server and neither checks for nor downloads
/// updates, and the dialog says so.
/// </summary>
internal sealed class HopCapNhatPhanMem : MiroviaForm
{
    internal readonly Label PhienBan, ThongBao;

    internal HopCapNhatPhanMem()
    {
        Text = "Software updates"; Font = Ui.Body; BackColor = Ui.Surface;
        FormBorderStyle = FormBorderStyle.FixedDialog; MinimizeBox = MaximizeBox = false; HelpButton = true;
        ShowInTaskbar = false; StartPosition = FormStartPosition.CenterParent;
        AutoSize = true; AutoSizeMode = AutoSizeMode.GrowAndShrink;
        // The build suffix appears only when the informational version is non-blank and differs
        // from GiayPhepApp.PhienBanApp; an equal version adds nothing.
        string? build = typeof(HopCapNhatPhanMem).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        PhienBan = Ui.Text("MIROVIA Tune " + GiayPhepApp.PhienBanApp
            + (string.IsNullOrWhiteSpace(build) || build == GiayPhepApp.PhienBanApp ? "" : " (build " + build + ")"));
        // This font belongs to the dialog, so it is disposed together with the form.
        PhienBan.Font = new Font(Ui.Body, FontStyle.Bold);
        Disposed += (_, _) => PhienBan.Font.Dispose();
        ThongBao = Ui.Text(UiLanguage.Vietnamese
            ? "Bản này không có dịch vụ cập nhật: MIROVIA Tune không kiểm tra, không tải bản mới và không liên lạc máy chủ nào.\r\n"
              + "Bản mới do MIROVIA phát hành; hãy tải từ trang tải chính thức của MIROVIA Tune và cài đè lên bản này.\r\n"
              + "Dự án, cấu hình và giấy phép được giữ nguyên."
            : "This copy has no update service: MIROVIA Tune does not check for or download new versions and contacts no server.\r\n"
              + "New versions are released by MIROVIA; download them from the official MIROVIA Tune downloads and install over this copy.\r\n"
              + "Projects, configuration and licence are kept.");
        // Height 0 leaves the height free, so the notice wraps at 460 dp and grows downward.
        ThongBao.MaximumSize = new Size(Ui.Dp(this, 460), 0);
        var ok = Ui.Btn("OK", Ui.Look.Primary); ok.DialogResult = DialogResult.OK;
        var bang = Ui.Stack(false); bang.Padding = new Padding(Ui.Dp(this, 12)); bang.Dock = DockStyle.None;
        Ui.Row(bang, PhienBan, false); Ui.Row(bang, ThongBao, false); Ui.Row(bang, Ui.Buttons(ok), false);
        Controls.Add(bang);
        // OK is both accept and cancel button, so Enter and Esc both close with OK.
        AcceptButton = CancelButton = ok;
        UiLanguage.ApplyDialog(this);
    }
}
