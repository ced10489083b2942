namespace BeltaNix.App;

/// <summary>
/// One project in the recent list or in a session: the file, the version that was open and, for
/// sessions, the reference version (name, SHA-256 of its bytes, offset and tolerance).
/// </summary>
internal sealed class MucGanDay
{
    public string DuongDan { get; set; } = "";
    /// <summary>The text shown in the menu.</summary>
    public string Chu { get; set; } = "";
    /// <summary>-1: no version recorded (the project opens as usual).</summary>
    public int Version { get; set; } = -1;
    public string TenVersion { get; set; } = "";
    /// <summary>Null or empty: the session had no reference version.</summary>
    public string? TenMoc { get; set; }
    /// <summary>SHA-256 of the reference bytes, 64 uppercase hex characters.</summary>
    public string BamMoc { get; set; } = "";
    public long LechMoc { get; set; }
    public int DungSaiMoc { get; set; }
    /// <summary>Set when the reference comes from another project file.</summary>
    public string? DuongDanMocNgoai { get; set; }
    /// <summary>Size of the stored snapshot (&lt;hash&gt;.bin); 0 when none was stored.</summary>
    public int CoAnhMocNgoai { get; set; }

    /// <summary>All members are values or strings, so a member-wise copy is a full copy.</summary>
    internal MucGanDay BanSao() => (MucGanDay)MemberwiseClone();
}
