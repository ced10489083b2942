using SolbeVel.Map;

namespace SolbeVel.SoSanh;

/// <summary>Một dòng trong bảng chọn map để chép nhập.</summary>
internal sealed class MapNhap
{
    public OlsMap? Nguon, Dich;          // Dich null = không tìm thấy map tương ứng trên bản đích
    /// <summary>
    /// Only entries with a detected offset can be imported; the Dich map may still be null.
    /// </summary>
    public long? Offset;                   // null = không dò được
    public bool Doi;
    public string? LyDo;
    public bool NhapDuoc => Offset != null;
}

internal sealed class VungNgoaiMap
{
    public long Tu, Den;
    public long? Offset;                  // null = không dò được
    public bool NhapDuoc => Offset != null;
    /// <summary>
    /// Tu and Den are both inclusive, so 0x10..0x1F is 16 bytes; checked throws if the span
    /// overflows int.
    /// </summary>
    public int SoByte => checked((int)(Den - Tu + 1));
}

internal sealed class KetQuaDoNhap
{
    public List<MapNhap> Map = new();
    public List<VungNgoaiMap> Vung = new();
    public int MauSo;
    public int TuSo => Map.Count(m => m.NhapDuoc);
    public IEnumerable<MapNhap> NhapDuoc => Map.Where(m => m.NhapDuoc);
}

internal sealed class KetQuaChepNhap
{
    public byte[] Anh = null!;
    public int SoODoi, SoOBoQua, SoByteVung;
    public List<string> GhiChu = new();
}
