/*
 * Holds one automatic offset result: a signed shift DoDoi, which Offset1 and Offset2 split into
 * non-negative parts, plus candidates, a reason and counts.
 */
namespace SolbeVel.Map;

public sealed class KetQuaTuDongOffset
{
    public long? DoDoi;

    public List<UngVienOffset> UngVien = new();
    /// <summary>
    /// DoDoi -3 gives Offset2 3 and Offset1 0, and 5 gives Offset1 5; a null DoDoi gives 0 for
    /// both.
    /// </summary>
    public long Offset2 => DoDoi is < 0 ? -DoDoi.Value : 0;
    public string LyDo = "";
    public int SoMapGiongO0;

    public int SoMapDo;
    public long Offset1 => DoDoi is >= 0 ? DoDoi.Value : 0;
    public double? GiongO0;

    public int SoTrucDo;
}
