using BeltaNix.App;
using SolbeVel.Map;

namespace SolbeVel;

internal static class Program
{
    /// <summary>Starts the map editor on its own, opening the file named on the command line, if any.</summary>
    [STAThread]
    private static void Main(string[] args)
    {
        Application.EnableVisualStyles();
        // As the WPF host does: a write its gate refused has already said why; any other error is
        // logged and shown.
        Application.ThreadException += (_, e) =>
        {
            if (e.Exception is KhoaGhiException or System.Reflection.TargetInvocationException { InnerException: KhoaGhiException }) return;
            var file = NhatKyLoi.Ghi(e.Exception, "command");
            MessageBox.Show(e.Exception.GetType().Name + ": " + e.Exception.Message + (file == null ? "" : "\n\nDetails were saved to:\n" + file),
                "MIROVIA Tune - error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        };
        // The project store lives under the shared PUBLIC folder, which Windows always names; off
        // Windows it is this user's application data folder.
        if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("PUBLIC")))
            Environment.SetEnvironmentVariable("PUBLIC", Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
        // The licence of this machine is loaded (and this session counted) before any command asks it.
        GiayPhepApp.NapLucMoApp();
        // The checksum plug-in catalog is served by its stand-in when the setting names this machine.
        MayChuDanhMucPlugin.BatDau(CauHinh.HienTai.DiaChiDanhMucPlugin);
        // The MIROVIA look (own frame, logo, appearance buttons); the window applies the saved appearance.
        MiroviaTheme.Start();
        MapEditorForm.RunStandalone(args.FirstOrDefault(a => !a.StartsWith("-", StringComparison.Ordinal)));
    }
}
