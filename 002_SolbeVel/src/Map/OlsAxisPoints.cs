/*
 * Mutable data holders for parsed OLS map records, their axes and the list that collects them. The
 * only logic here is a marker-bit test and a display predicate.
 */
namespace SolbeVel.Map;

/// <summary>
/// Internal support code for OLS map region and axis labels.
/// </summary>
internal sealed class TrucOlsGhi
{
    public string Ten = "", DonVi = "", BienVao = "";
    public double HeSo, DoDoi;
    public uint Nguon, DiaChi, ToChuc, CoO, CoSo, DataHeader;
    public int BoQua;
    public string[] Nhan = Array.Empty<string>();
    public bool CoDau, NguocChieu;
    /// <summary>
    /// ChuKy starts at -1, while the other position fields on this line start at 0.
    /// </summary>
    public int ChuKy = -1, ViTriSo, ViTriTen, ViTriDonVi, ViTriCoDau, ViTriPrecision, Precision, ViTriHet;
    public byte[] GiaTriNhung = Array.Empty<byte>();
    public int ViTriBienVao = -1;
}

internal sealed class BanGhiMapOls
{
    public int ViTri, ViTriDuoi, ViTriCuaSo;
    public uint Kieu, BenPhai, ToChuc, CoO, CoSo, O5;
    public int Cot, Hang;
    public string ChuThich = "", Ten = "", Id = "", MoTa = "", DonVi = "";
    public bool CoDau;
    public double HeSo, DoDoi;
    public uint DiaChiTao;
    public TrucOlsGhi? X, Y;
    /// <summary>
    /// DiaChi is allocated with ten slots up front, so it is never null.
    /// </summary>
    public uint[] DiaChi = new uint[10];
    public int ViTriKhoiDau, ViTriSo, ViTriChuThich, ViTriTen, ViTriKieu, ViTriId, ViTriHetKhoiDau, ViTriMoTa, ViTriDonVi;
    public uint[] EnumGiaTri = Array.Empty<uint>();
    public string[] EnumTen = Array.Empty<string>();
    public int Precision, Leading = -1, ViTriCo = -1;
    public bool Delta, NghichDao, PhanTram, GiaTriGoc;
    public uint ViewMode, NhomSongSong;
    public double? VungMin, VungMax;
    public byte CoDau8, SoMarker;
    /// <summary>
    /// Reads only bit 0 of SoMarker: SoMarker 3 gives true and 2 gives false.
    /// </summary>
    public bool CoMarker => (SoMarker & 1) != 0;
    public bool MarkerGhiDuoc;
    public bool CoOLeading;
    public double? XoayLuu, ZoomXLuu, ZoomYLuu, ZoomZLuu, SanZLuu, PhoiCanhLuu;
    public bool? NoiDiemLuu, LuoiLuu, NhanTrucLuu, NhanZLuu, Luoi3dLuu;
    public uint? MaToiUu3d;
    public bool ChuaMo3d, ChuToiUuLucMo;
    public bool An;

    /// <summary>
    /// True when z is exactly 0, or when ma is 0 and z is not 1. For example, (0.5, 0) gives true,
    /// (1.0, 0) gives false and (0.5, 7) gives false.
    /// </summary>
    internal static bool HienChuToiUu(double z, uint ma) => z == 0.0 || (ma == 0 && z != 1.0);
}

internal sealed class DanhSachMapOls
{
    public List<BanGhiMapOls> BanGhi = new();
    public List<BanGhiMapOls> TiemNang = new();
    public List<OlsThuMuc> ThuMuc = new();
    /// <summary>
    /// Both fields start at -1 rather than 0.
    /// </summary>
    public int HetCay = -1, HetCayChuaChot = -1;
    public int SoKhai;
    public string? LyDoPhanSau;
}
