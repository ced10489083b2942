using System.IO.Compression;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace BeltaNix.App
{
    /// <summary>Data about the machine, filled in by ManHinhChinh. Kept apart from the file writing.</summary>
    internal sealed class ThongTinMay
    {
        public string PhienBan = "";
        public string Windows = "";
        public string DotNet = "";
        public string TienTrinh = "";
        public string NgonNgu = "";
        public int Dpi;
        public string[] ManHinh = Array.Empty<string>();
        public long RamMB;
        public bool? DaKichHoat;
    }

    internal static class BaoLoi
    {
        /// <summary>The file name inside the zip.</summary>
        internal const string TEN_JSON = "problem-report.json";

        internal const string KHONG_KEM =
            "ECU files, projects and map data are never included. " +
            "Paths, file names, the machine name, the Windows account, e-mail addresses, the licence account, VIN and client details are removed.";

        /// <summary>
        /// <paramref name="moTa"/> is filtered here as well — if the caller forgot, the JSON is still clean.
        /// <paramref name="lenh"/> and <paramref name="loi"/> are filtered with <see cref="LocBaoLoi.Loc"/>
        /// unless <paramref name="lenhDaLoc"/> or <paramref name="loiDaLoc"/> say they already are.
        /// </summary>
        internal static string TaoJson(ThongTinMay may, string moTa, IReadOnlyList<string> lenh,
            IReadOnlyList<string> loi, IReadOnlyList<TuRieng>? tuRieng, DateTime luc,
            bool lenhDaLoc = false, bool loiDaLoc = false)
        {
            may ??= new ThongTinMay();
            // Filtered once, before writing, so a regex timeout turns into a placeholder line and
            // not a half-written JSON.
            var lenhL = (lenh ?? Array.Empty<string>()).Select(x => lenhDaLoc ? x : LocBaoLoi.Loc(x, tuRieng)).ToList();
            var loiL = (loi ?? Array.Empty<string>()).Select(x => loiDaLoc ? x : LocBaoLoi.Loc(x, tuRieng)).ToList();

            using var buf = new MemoryStream();
            // Non-ASCII text and the <…> placeholders are written as they are, so they stay readable.
            using (var w = new Utf8JsonWriter(buf, new JsonWriterOptions { Indented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
            {
                w.WriteStartObject();
                w.WriteString("report", "MIROVIA Tune problem report");
                w.WriteNumber("format", 1);
                w.WriteString("created", luc.ToString("yyyy-MM-dd HH:mm"));
                w.WriteString("app", may.PhienBan ?? "");
                w.WriteStartObject("system");
                w.WriteString("windows", may.Windows ?? "");
                w.WriteString("dotnet", may.DotNet ?? "");
                w.WriteString("process", may.TienTrinh ?? "");
                w.WriteNumber("dpi", may.Dpi);
                w.WriteStartArray("screens");
                foreach (var m in may.ManHinh ?? Array.Empty<string>()) w.WriteStringValue(m);
                w.WriteEndArray();
                w.WriteNumber("ramMB", may.RamMB);
                w.WriteString("uiLanguage", may.NgonNgu ?? "");
                if (may.DaKichHoat.HasValue) w.WriteBoolean("activated", may.DaKichHoat.Value);
                else w.WriteNull("activated");
                w.WriteEndObject();
                w.WriteString("description", LocBaoLoi.Loc(moTa ?? "", tuRieng));
                w.WriteStartArray("recentCommands");
                foreach (var s in lenhL) w.WriteStringValue(s);
                w.WriteEndArray();
                w.WriteStartArray("recordedErrors");
                foreach (var s in loiL) w.WriteStringValue(s);
                w.WriteEndArray();
                // A fixed sentence says what the report leaves out.
                w.WriteString("notIncluded", KHONG_KEM);
                w.WriteEndObject();
            }
            // Only read after the writer is disposed, which flushes it. Reading inside the using
            // block could give a cut-off JSON.
            return Encoding.UTF8.GetString(buf.ToArray());
        }

        internal static byte[] TaoZip(string json, DateTime luc)
        {
            using var buf = new MemoryStream();
            // leaveOpen is true so the zip can be closed, writing its central directory, before
            // buf is read.
            using (var zip = new ZipArchive(buf, ZipArchiveMode.Create, true))
            {
                var e = zip.CreateEntry(TEN_JSON, CompressionLevel.Optimal);
                e.LastWriteTime = luc;
                using var s = e.Open();
                var b = Encoding.UTF8.GetBytes(json ?? "");
                s.Write(b, 0, b.Length);
            }
            return buf.ToArray();
        }

        internal static string TenFileGoiY(DateTime luc) => "mirovia-problem-report-" + luc.ToString("yyyyMMdd-HHmm") + ".zip";

        /// <summary>
        /// Last 14 days of <c>loi-YYYYMMDD.log</c> files (newest last), kept within 200,000 characters.
        /// No tail count: entries are split by <c>Loi</c> not by line, and a count can break mid-entry.
        /// A file that cannot be read is skipped; any other failure returns an empty list.
        /// </summary>
        internal static IReadOnlyList<string> DocLoiGanDay(string thuMuc, DateTime nay, int soNgay = 14, int tranKyTu = 200000)
        {
            var ds = new List<string>();
            try
            {
                if (string.IsNullOrEmpty(thuMuc) || !Directory.Exists(thuMuc)) return ds;
                // Oldest day first, so entries end up newest last.
                for (var i = soNgay - 1; i >= 0; i--)
                {
                    var file = Path.Combine(thuMuc, "loi-" + nay.Date.AddDays(-i).ToString("yyyyMMdd") + ".log");
                    if (!File.Exists(file)) continue;
                    string nd;
                    try { nd = File.ReadAllText(file, Encoding.UTF8); }
                    catch (IOException) { continue; }
                    catch (UnauthorizedAccessException) { continue; }
                    ds.AddRange(TachKhoi(nd));
                }
            }
            catch (Exception) { return new List<string>(); }
            // Keep only the newest entries that fit the buffer. Walk newest-first, stop before the overflow.
            var giu = new List<string>();
            var tong = 0;
            for (var i = ds.Count - 1; i >= 0; i--)
            {
                // The newest entry is always kept, even if it alone is over the limit. Otherwise
                // it stops at the first entry that would overflow.
                if (tong + ds[i].Length > tranKyTu && giu.Count > 0) break;
                giu.Add(ds[i]);
                tong += ds[i].Length;
            }
            giu.Reverse();
            return giu;
        }

        /// <summary>Whole <c>Loi</c> entries — each one starts with a line beginning <c>==== </c>.</summary>
        internal static IEnumerable<string> TachKhoi(string noiDung)
        {
            if (string.IsNullOrEmpty(noiDung)) yield break;
            var sb = new StringBuilder();
            foreach (var dong in noiDung.Replace("\r\n", "\n").Split('\n'))
            {
                // Text before the first "==== " line is returned as its own entry.
                if (dong.StartsWith("==== ", StringComparison.Ordinal) && sb.Length > 0)
                {
                    var khoi = sb.ToString().Trim();
                    if (khoi.Length > 0) yield return khoi;
                    sb.Clear();
                }
                sb.Append(dong).Append('\n');
            }
            var cuoi = sb.ToString().Trim();
            if (cuoi.Length > 0) yield return cuoi;
        }

        internal static readonly LichSuLenh LenhGanDay = new();
    }
}
