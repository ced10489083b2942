using BeltaNix.App;
using SolbeVel.Map;

namespace SolbeVel;

internal static class Program
{
    /// <summary>Set while an error is being shown, so a second error is only logged.</summary>
    static bool _dangBaoLoi;

    /// <summary>Starts the map editor on its own, opening the file named on the command line, if any.</summary>
    [STAThread]
    private static void Main(string[] args)
    {
        Application.EnableVisualStyles();
        Application.ThreadException += (_, e) => XuLyLoi(e.Exception);
        // The project store lives under the shared PUBLIC folder, which Windows always names; off
        // Windows it is this user's application data folder.
        if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("PUBLIC")))
            Environment.SetEnvironmentVariable("PUBLIC", Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
        // As the shell does before any window: interrupted writes are finished or rolled back.
        var baoLoi = new List<string>();
        KhoiDong.PhucHoiTruocKhiMo(KhoiDong.ThuMucGiaoDich, baoLoi.Add);
        if (baoLoi.Count > 0)
            MessageBox.Show(KhoiDong.CauPhucHoi(baoLoi, KhoiDong.ThuMucGiaoDich), "MIROVIA Tune - output recovery", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        // The licence of this machine is loaded (and this session counted) before any command asks it.
        GiayPhepApp.NapLucMoApp();
        // The checksum plug-in catalog is served by its stand-in when the setting names this machine.
        MayChuDanhMucPlugin.BatDau(CauHinh.HienTai.DiaChiDanhMucPlugin);
        // The MIROVIA frame (own frame, logo, appearance buttons), in classic colours when those were
        // saved; the window applies the saved appearance.
        if (CauHinh.HienTai.GiaoDien == 0) MiroviaTheme.StartMauCoDien(); else MiroviaTheme.Start();
        // As the shell does, only an argument that is an existing file is opened.
        MapEditorForm.RunStandalone(args.FirstOrDefault(a => !a.StartsWith("-", StringComparison.Ordinal) && File.Exists(a)));
    }

    /// <summary>
    /// As the WPF host does: a write its gate refused has already said why; any other error is
    /// logged and shown in the error dialog, whose "Report problem…" opens the problem report.
    /// </summary>
    internal static void XuLyLoi(Exception ex)
    {
        if (ex is KhoaGhiException or System.Reflection.TargetInvocationException { InnerException: KhoaGhiException }) return;
        if (_dangBaoLoi) { NhatKyLoi.Ghi(ex, "error reporting"); return; }
        _dangBaoLoi = true;
        try
        {
            var file = NhatKyLoi.Ghi(ex, "command");
            var f = Application.OpenForms.OfType<MapEditorForm>().FirstOrDefault();
            if (f != null) { f.Bao("Error: " + ex.GetType().Name + ": " + ex.Message); f.HienLoiUngDung(ex, file); }
            else MessageBox.Show(ex.GetType().Name + ": " + ex.Message + (file == null ? "" : "\n\nDetails were saved to:\n" + file),
                "MIROVIA Tune - error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        finally { _dangBaoLoi = false; }
    }
}
