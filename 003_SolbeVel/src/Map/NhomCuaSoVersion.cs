namespace SolbeVel.Map;

/// <summary>Các cửa sổ mở những version khác nhau của cùng một dự án, và các map ngoài mỗi cửa sổ đã từng có.</summary>
internal sealed class NhomCuaSoVersion
{
    internal readonly List<DuAnMo> CuaSo = new();

    /// <summary>Map nạp từ ngoài (không có trong tệp) mà từng cửa sổ đã có; vắng mặt sau đó nghĩa là đã xoá.</summary>
    internal readonly Dictionary<DuAnMo, HashSet<OlsMap>> MapDaBiet = new();

    internal void GhiNhanMapNgoai(DuAnMo duAn, IEnumerable<OlsMap> mapNgoai)
    {
        if (!MapDaBiet.TryGetValue(duAn, out var da))
            MapDaBiet[duAn] = da = new HashSet<OlsMap>(ReferenceEqualityComparer.Instance);
        da.UnionWith(mapNgoai);
    }
}
