namespace SolbeVel.Map;

/// <summary>
/// The search text of the map list: words a map must contain (in its name, description, Id,
/// unit, comment or address) and words after '-' it must not contain; case is ignored.
/// </summary>
internal sealed class BoLocMap
{
    private readonly List<string> _co = new(), _khong = new();

    internal bool Rong => _co.Count == 0 && _khong.Count == 0;

    internal static BoLocMap Doc(string? chu)
    {
        var loc = new BoLocMap();
        foreach (var tu in (chu ?? "").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
            if (tu.Length > 1 && tu[0] == '-') loc._khong.Add(tu.Substring(1));
            else if (tu != "-") loc._co.Add(tu);
        return loc;
    }

    /// <summary>The map matches; <paramref name="thuMuc"/> (its folder path) is searched as well when given.</summary>
    internal bool Khop(OlsMap m, string? thuMuc)
    {
        var cac = new[] { m.Name, m.Desc, m.IdName, m.Unit, m.Comment, thuMuc, m.Addr.ToString("X6"), "0x" + m.Addr.ToString("X") };
        bool Co(string tu) => cac.Any(c => c != null && c.IndexOf(tu, StringComparison.OrdinalIgnoreCase) >= 0);
        return _co.All(Co) && !_khong.Any(Co);
    }
}
