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
            if (!LaChu(head, n)) return false;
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

    /// <summary>The same sniff on file bytes already in memory.</summary>
    internal static bool Looks(byte[] d)
    {
        if (d == null || !LaChu(d, Math.Min(d.Length, 64 * 1024))) return false;
        for (int i = 0; i < d.Length; i++)
        {
            if (i > 0 && d[i - 1] is not (10 or 13)) continue;      // line starts only
            int j = i;
            while (j < d.Length && d[j] is 9 or 32) j++;
            if (j + 1 < d.Length && d[j] == 'H' && d[j + 1] == '9') return true;
        }
        return false;
    }

    /// <summary>The first n bytes are plain text: printable ASCII, tab, CR, LF (and n &gt; 0).</summary>
    static bool LaChu(byte[] b, int n)
    {
        if (n <= 0) return false;
        for (int i = 0; i < n; i++)
            if (b[i] > 0x7E || b[i] < 0x20 && b[i] is not (9 or 10 or 13)) return false;
        return true;
    }

    /// <summary>
    /// Whether the save step can write the H9 checksum of these .fls lines again. No H9 algorithm
    /// is known for any layout yet, so the answer is no, with the reason.
    /// </summary>
    internal static bool CoTheSuaH9(IReadOnlyList<string> lines, out string? lyDo)
    {
        lyDo = lines == null || !lines.Any(x => x.TrimStart().StartsWith("H9", StringComparison.Ordinal))
            ? "The file has no H9 record."
            : "The H9 checksum algorithm of this file layout is not known.";
        return false;
    }

    /// <summary>
    /// The image ranges of <paramref name="module"/> that a save writes back into the .fls text:
    /// the whole module image when its H9 checksum can be written, otherwise none.
    /// </summary>
    internal static (long Start, long End)[] WritableSpans(TepCat cat, byte[]? rom, int module)
        => module >= 0 && rom != null && CoTheSuaH9(cat.Lines, out _) ? new[] { (0L, (long)rom.Length) } : Array.Empty<(long, long)>();
}

/// <summary>A Caterpillar .fls file as text: its lines as read.</summary>
internal sealed class TepCat
{
    public List<string> Lines = new();
}
