namespace SolbeVel.Map;

/// <summary>
/// Thuộc tính map cần ghi vào bản ghi .ols (<see cref="OlsThuocTinhGhi.Va"/>). Trường null là
/// để nguyên giá trị đang lưu.
/// </summary>
internal sealed class ThuocTinhMap
{
    public string? ChuThich, Ten, Id, MoTa, DonVi;
    public double? HeSo, DoDoi;
    public uint? ToChuc;
    public int? Cot, Hang;
    public uint? DiaChi;
    public bool? CoDau, Delta;
    public int? Precision;
    public uint? CoSo, BenPhai;
    public int? CheDoXem;
    public uint? Kieu;
    public double? VungMin, VungMax;
    public int? Leading;
    public byte? Marker;
    public int? ThuMuc;
    public ThuocTinhTruc? X, Y;
}

/// <summary>Thuộc tính một trục của map cần ghi; trường null là để nguyên.</summary>
internal sealed class ThuocTinhTruc
{
    public string? Ten, DonVi;
    public double? HeSo, DoDoi;
    public uint? Nguon, DiaChi, ToChuc, CoSo;
    public bool? NguocChieu, CoDau;
    public int? Precision;
}

/// <summary>Thuộc tính cửa sổ hexdump cần ghi (<see cref="OlsThuocTinhGhi.VaHexdump"/>); trường null là để nguyên.</summary>
internal sealed class ThuocTinhHexdump
{
    public double? HeSo, DoDoi;
    public bool? CoHeSo;
    public int? Precision, Leading;
    public bool? Dynamic;
    public double? VungMin, VungMax;
}

/// <summary>Trạng thái cửa sổ 2D/3D của một map hoặc hexdump cần ghi (<see cref="OlsThuocTinhGhi.VaCuaSo"/>); trường null là để nguyên.</summary>
internal sealed class CuaSoMap
{
    public bool? NoiDiem, Luoi, NhanTruc, NhanZ, Luoi3d;
    public double? XoayLuu, PhoiCanh, ZoomZ, San;
    public uint? MaToiUu, CheDo, SoHang3d;
}
