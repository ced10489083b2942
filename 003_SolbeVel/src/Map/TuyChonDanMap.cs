/*
 * A plain bundle of bool, int, long and string option fields. Chep returns a memberwise copy that
 * can change independently, since every field is a value or a string.
 */
namespace SolbeVel.Map;

internal sealed class TuyChonDanMap
{
    internal bool GiaTri;
    internal bool Truc;
    internal bool CungThuMuc, TuDo, GiuTruc, LaCuoi;
    internal int KieuDiaChi, KhoangTrong;
    internal long Lech, Lech2;
    internal TuyChonDanMap Chep() => (TuyChonDanMap)MemberwiseClone();
    internal bool CauTrucThuMuc = true;
    internal string ThuMuc = "";
    internal long DiaChi = -1;
    internal int SoLan = 1;
}
