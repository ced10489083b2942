using System.Text;

namespace BeltaNix.App;

/// <summary>
/// The error log: one <c>loi-YYYYMMDD.log</c> file per day, each entry starting with a
/// <c>==== </c> line, as <see cref="BaoLoi.DocLoiGanDay"/> reads them for a problem report.
/// Writing never throws: a log that cannot be written must not cause a second error.
/// </summary>
internal static class NhatKyLoi
{
    static readonly object Khoa = new();

    /// <summary>The log folder, beside the settings file.</summary>
    internal static string ThuMuc => Path.Combine(Path.GetDirectoryName(Path.GetFullPath(CauHinh.DuongDan)) ?? "", "logs");

    /// <summary>Logs an error that reached a handler. Returns the log file, or null when it could not be written.</summary>
    internal static string? Ghi(Exception? loi, string noi) => GhiMuc(loi, noi, false);

    /// <summary>Logs an error the program handled and reported itself, so it is only kept for a problem report.</summary>
    internal static void GhiDaXuLy(Exception loi, string noi) => GhiMuc(loi, noi, true);

    static string? GhiMuc(Exception? loi, string noi, bool daXuLy)
    {
        try
        {
            var luc = DateTime.Now;
            var sb = new StringBuilder();
            sb.Append("==== ").Append(luc.ToString("yyyy-MM-dd HH:mm:ss")).Append(" · ").Append(noi ?? "")
              .Append(daXuLy ? " (handled)" : "").Append(" ====\n");
            sb.Append(loi?.ToString() ?? "(no exception object)").Append("\n\n");
            var file = Path.Combine(ThuMuc, "loi-" + luc.ToString("yyyyMMdd") + ".log");
            var bytes = new UTF8Encoding(false).GetBytes(sb.ToString().Replace("\r\n", "\n"));
            lock (Khoa)
            {
                Directory.CreateDirectory(ThuMuc);
                // Shared so a second copy of the program (or a reader) does not block the write.
                using var fs = new FileStream(file, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
                fs.Write(bytes, 0, bytes.Length);
            }
            return file;
        }
        catch (Exception)
        {
            return null;
        }
    }
}
