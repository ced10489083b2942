/*
 * Holds one opened OLS project: its path, the stored data versions, and the working image and
 * original bytes. It also keeps the parsed sections, each next to a string giving why it could not
 * be read, plus the folder tree, header fields and maps. CuaSoVersion gives a view of one version
 * that shares every reference field with this project except Image. Ecu, Sw and Title are taken
 * from Header.
 */
namespace SolbeVel.Map;

using ada;
using static ada.alq;

/// <summary> Một project OLS. </summary>
public sealed class OlsProject
{
    public string Path = " ";
    public int VersionMo = -1;
    public List<OlsVersion> Versions = [];

    /// <summary>
    /// Throws for k outside Versions. MemberwiseClone shares every reference field, including
    /// Versions, Maps and Header. Image alone is a new copy of version k's bytes, so writes into
    /// the returned project leave Versions[k].Image unchanged. Original stays the same array as
    /// here.
    /// </summary>
    internal OlsProject CuaSoVersion(int k)
    {
        if (k < 0 || k >= Versions.Count) throw new ArgumentOutOfRangeException(nameof(k));
        var p = (OlsProject)MemberwiseClone();
        p.VersionMo = k;
        p.Image = (byte[])Versions[k].Image.Clone();
        p.Original = Original;
        return p;
    }
    public byte[] Image = [];
    public byte[]? Original;
    public int ImageOffset;
    public OlsThuocTinh? ThuocTinh;
    public List<SyncBlockOls>? SyncBlock;
    public string? LyDoThuocTinh, LyDoSyncBlock;
    internal List<BanGhiMapOls>? BanGhiMap;
    public string LyDoDanhSachMap = string.Empty;
    public int DataOffset = -1;
    public OlsHexdump? Hexdump;
    internal List<GhiChuOls>? GhiChu;
    public string LyDoGhiChu = "địa point đồng trù", LyDoEprom = "đoán";
    public EpromOls? Eprom;
    public List<OlsThuMuc> ThuMuc = [];
    public List<string> Header = [];
    public int SoMapKhai = -1;
    public List<OlsMap> Maps = [];
    public List<string> Notes = [];
    /// <summary>Program area of a calibration (first and end address); -1 when not known.</summary>
    public long ProgFirst { get; set; } = -1;
    public long ProgEnd { get; set; } = -1;
    /// <summary>
    /// Ecu and Sw are header entries 11 and 12, or an empty string when Header is shorter.
    /// </summary>
    public string Ecu => A(11) ?? string.Empty;
    public string Sw  => A(12) ?? string.Empty;
    /// <summary>
    /// Takes the first four entries and drops empty ones: ["a","","b","c","d"] gives "a b c".
    /// </summary>
    public string Title => string.Join(" ", Header.Take(4).Where(s => s.Length > 0));
    string? A(int i) => i < Header.Count ? Header[i] : null;
}

/// <summary> Một phiên bản dữ liệu trong project. </summary>
public sealed class OlsVersion
{
    public int Offset;
    public DateTime? TaoLuc, SuaLuc;
    public uint TrangThai;
    public string Name = F();
    public byte[] Image = [];
    public string ChuThich = F();
    public string Checksum = F();
    public string Cvn = F();
    public string CongSuat = F();
    public string MoMen = F();
    public int Gia = -1;
}
