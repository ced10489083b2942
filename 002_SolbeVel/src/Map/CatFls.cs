using System.Text;

namespace SolbeVel.Map;

/// <summary>
/// Caterpillar flash files (.fls): line-oriented text whose records start with a tag; the H9 record
/// carries the file's checksum.
/// </summary>
internal static partial class CatFls
{
    /// <summary>
    /// Sniff: the first 64 KiB are plain text (printable ASCII, tab, CR, LF) and a line starts with
    /// the H9 record. An unreadable file is not one.
    /// </summary>
    internal static bool Looks(string path)
    {
        try
        {
            using var f = File.OpenRead(path);
            var head = new byte[64 * 1024];
            int n = 0, r;
            while (n < head.Length && (r = f.Read(head, n, head.Length - n)) > 0) n += r;
            if (n == 0) return false;
            for (int i = 0; i < n; i++)
                if (head[i] > 0x7E || head[i] < 0x20 && head[i] is not (9 or 10 or 13)) return false;
            f.Position = 0;
            using var sr = new StreamReader(f, Encoding.ASCII);
            for (string? dong; (dong = sr.ReadLine()) != null;)
                if (dong.TrimStart().StartsWith("H9", StringComparison.Ordinal)) return true;
            return false;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return false;
        }
    }
}
