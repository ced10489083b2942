namespace BeltaNix.App;

/// <summary>One of the ten sessions kept in <see cref="CauHinh.Phien"/>: a name and its open projects.</summary>
internal sealed class PhienLamViec
{
    public string Ten { get; set; } = "";
    public List<MucGanDay> DuAn { get; set; } = [];
    /// <summary>Index in <see cref="DuAn"/> of the project that was active; -1 when none.</summary>
    public int LamViec { get; set; } = -1;

    /// <summary>The session's line in the Session menu: its name and how many projects it holds.</summary>
    internal string DongMenu => DuAn.Count == 0 ? Ten : Ten + "  (" + DuAn.Count + (DuAn.Count == 1 ? " project)" : " projects)");
}
