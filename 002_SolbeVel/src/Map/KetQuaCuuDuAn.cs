namespace SolbeVel.Map;

/// <summary>
/// Kết quả cứu rỗi một dự án trước khi build.
/// </summary>
internal sealed class KetQuaCuuDuAn
{
    /// <summary>
    /// Loose image data kept apart from the profile; non-empty alone makes CoGiDeCuu true even when
    /// HoSo is null.
    /// </summary>
    internal readonly List<byte[]> AnhRoi = new();
    internal readonly List<string> DaCuu = new();
    internal readonly List<string> Mat = new();

    internal bool NguyenVen;
    internal HoSoDuAn? HoSo;
    internal bool DinhNghiaDaKiem;

    /// <summary>Có gì để cứu không — có hồ sơ, hoặc ảnh rời.</summary>
    internal bool CoGiDeCuu => HoSo != null || AnhRoi.Count > 0;

    /// <summary>
    /// Default failure reason, left in place unless a cause is recorded.
    /// </summary>
    internal string LyDoHong = "không giải trình được lý do gfe";
}
