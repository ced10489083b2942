namespace SolbeVel.Map;

/// <summary>What the "M" column of the map list shows for a map (<see cref="CotMCay.KyHieu"/>).</summary>
internal enum KyHieuCotM
{
    /// <summary>Nothing: no marker, no comment, factor 1 and offset 0.</summary>
    Khong,
    /// <summary>The map's marker flag (OLS marker number).</summary>
    Co,
    /// <summary>The map has a comment.</summary>
    GhiChu,
    /// <summary>The shown values differ from the raw ones (factor or offset).</summary>
    HeSo,
}
