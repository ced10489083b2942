/*
 * Holds the choices for one multi-cell edit as public fields, where a null optional value or a
 * false flag means that option was not chosen. Three computed properties sum up the request:
 * CoDoi2d for the four axis-wide flags, CoPhepThuocTinh for display and unit changes (which
 * includes CoDoi2d), and CoPhepGiaTri for value commands.
 */
namespace SolbeVel.Map;

internal sealed class SuaNhieuChon
{
    // Điều khiển áp dụng vào vùng dữ liệu / trục / cả hai.
    public bool ApLenMap = true;
    public bool ApLenX = true;
    public bool ApLenY = true;

    // Lệnh giá trị.
    public bool DatGoc;
    public long? DatSo;
    public long? DatHex;
    public long? Cong;
    public bool CongPhanTram;
    public int? LamTron;
    public int LamTronChuSo;
    public double LamTronGiaTri;
    public byte? Co;

    // Thuộc tính hiển thị / đơn vị.
    public int? Xem;
    public string DonVi;
    public bool? LoHi;
    public uint? BenPhai;
    public uint? CoSo;
    public double? HeSo;
    public double? DoDoi;
    public int? Leading;
    public int? Precision;
    public bool? DiaChiCong;
    public long DiaChiSo;
    public int? ChuNguon;
    public int? ChuDich;
    public bool ChuDoiCho;

    // Lệnh áp dụng đến cả trục.
    public bool DoiKieu;
    public bool DoiTrucTron;
    public bool DoiCoXY;
    public bool DoiDiaChiTruc;
    public int? DoiDonVi;
    public int? DoiHeSo;

    public long? TuDiaChi;
    public long? DenDiaChi;

    public bool DanClip;
    public int? DanX;
    public int? DanY;

    public bool CoDoi2d => DoiKieu || DoiTrucTron || DoiCoXY || DoiDiaChiTruc;

    public bool CoPhepThuocTinh =>
        Co != null || Xem != null || DonVi != null || LoHi != null || BenPhai != null ||
        CoSo != null || HeSo != null || DoDoi != null || Leading != null || Precision != null ||
        DiaChiCong != null || ChuNguon != null || CoDoi2d || DoiDonVi != null || DoiHeSo != null;

    /// <summary>
    /// DanClip is counted here as a value command, while DanX and DanY are not tested.
    /// </summary>
    public bool CoPhepGiaTri => DatGoc || DatSo != null || DatHex != null || Cong != null ||
                                LamTron != null || DanClip;
}
