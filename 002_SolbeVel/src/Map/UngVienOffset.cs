/*
 * One offset candidate: a signed shift DoDoi, score Diem and map count SoMap.
 */
namespace SolbeVel.Map;

public sealed class UngVienOffset
{
    public long DoDoi;
    public double Diem;
    public int SoMap;
}
