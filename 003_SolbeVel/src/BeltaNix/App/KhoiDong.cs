namespace BeltaNix.App;

/// <summary>
/// What the WPF shell (<c>App.OnStartup</c>) and the Windows Forms start (<c>Program.Main</c>) both
/// do before any window exists: interrupted output writes are finished or rolled back.
/// </summary>
internal static class KhoiDong
{
    /// <summary>The folder of the safe-write records.</summary>
    internal static string ThuMucGiaoDich => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MIROVIA Tune", "output-recovery");

    internal static void PhucHoiTruocKhiMo(string thuMuc, Action<string>? baoLoi = null)
    {
        // Set before recovery so later safe writes use the same record folder that was
        // recovered.
        SolbeVel.Map.GhiFileAnToan.ThuMucGiaoDich = thuMuc;
        try
        {
            SolbeVel.Map.GhiFileAnToan.PhucHoiDangDo(thuMuc, baoLoi);
        }
        catch (Exception ex) when (baoLoi != null && ex is IOException or UnauthorizedAccessException)
        {
            // Only when a report callback is given. Without one, the IO error goes up to the
            // caller.
            baoLoi(thuMuc + "\n" + ex.Message);
        }
    }

    /// <summary>The warning box's text when some interrupted outputs could not be resolved.</summary>
    internal static string CauPhucHoi(IEnumerable<string> baoLoi, string thuMucGiaoDich) =>
        "Some interrupted outputs need attention. Keep the output files and backups.\n\n" +
        string.Join("\n\n", baoLoi) +
        $"\n\nProjects open normally. Writing to the files named above stays blocked until the record is resolved. " +
        $"Reconnect a missing drive and restart, or check the files yourself and then delete the record file (folder {thuMucGiaoDich}) " +
        "to stop this message.";
}
