namespace SolbeVel.Map;

/// <summary>Column of the map list that the maps are sorted by (a click on its header).</summary>
internal enum CotSapMap
{
    Address,
    Name,
    Size,
}
