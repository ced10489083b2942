namespace SolbeVel.DinhDang;

/// <summary>
/// Một mục trong tệp lưu trữ RAR.
/// </summary>
internal sealed class MucRar
{
    public string Ten = ada.alq.F();
    /// <summary>
    /// CoGiaiNen holds the unpacked size and CoNen the packed size.
    /// </summary>
    public long CoGiaiNen, CoNen;
    public bool LaThuMuc, MaHoa, NhieuPhan;
    public bool Solid;
    /// <summary>
    /// Null means no CRC is recorded for this entry.
    /// </summary>
    public uint? Crc;
    internal long ViTri;
    internal bool Rar5;
    internal int PhienBan, PhuongPhap;
    internal long TuDien;
}
