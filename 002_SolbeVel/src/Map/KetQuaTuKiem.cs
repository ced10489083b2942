namespace SolbeVel.Map;

/// <summary>Một độ dời ứng viên của nền địa chỉ: số mẫu đạt trên tổng số mẫu tại độ dời đó.</summary>
public sealed class UngVienNen
{
    public long DoDoi;
    public int Tang, Tong;

    /// <summary>Tỉ lệ đạt, phần trăm; 0 khi không có mẫu.</summary>
    public double TiLe => Tong > 0 ? 100.0 * Tang / Tong : 0;
}

/// <summary>
/// Kết quả tự kiểm định nghĩa map trên ảnh (<see cref="TuKiemDinhNghia.Kiem"/>): nền địa chỉ,
/// nền nhỏ, chiều xếp, thứ tự byte và dấu trục.
/// </summary>
public sealed class KetQuaTuKiem
{
    public int NenTang, NenTong;
    public KetLuanKiem Nen;
    public List<UngVienNen> UngVien = new();

    public int NenNhoKhai, NenNhoTong;
    public KetLuanKiem NenNho;
    public List<UngVienNen> UngVienNho = new();

    public int ChieuKhaiThang, ChieuDaoThang;
    public KetLuanKiem ChieuXep;

    public int ByteKhaiThang, ByteDaoThang;
    public KetLuanKiem ThuTuByte;

    /// <summary>Map có trục chỉ tăng khi đọc với dấu ngược với khai báo.</summary>
    public List<OlsMap> LechDauTruc = new();

    /// <summary>Tỉ lệ trục tăng đơn điệu tại địa chỉ khai, phần trăm.</summary>
    public double NenTiLe => NenTong > 0 ? 100.0 * NenTang / NenTong : 0;

    /// <summary>Tỉ lệ bảng trơn nhất đúng tại địa chỉ khai, phần trăm.</summary>
    public double NenNhoTiLe => NenNhoTong > 0 ? 100.0 * NenNhoKhai / NenNhoTong : 0;

    /// <summary>
    /// Lý do không cho ghi mà chính phép tự kiểm đưa ra: bảng lệch vài byte khỏi địa chỉ khai,
    /// chiều xếp hay thứ tự byte ngược với khai báo. Nền địa chỉ do nơi gọi tự xét. null = không có.
    /// </summary>
    public string? LyDoKhoaGhi =>
        NenNho is KetLuanKiem.Lech or KetLuanKiem.KhongRo
            ? "The tables do not sit at their declared addresses: only " + NenNhoKhai + " of " + NenNhoTong
              + " tables are smoothest there" + (UngVienNho.Count > 0 ? " (best shift " + UngVienNho[0].DoDoi + " bytes)" : "") + "."
        : ChieuXep == KetLuanKiem.Lech
            ? "Row/column order looks reversed: " + ChieuDaoThang + " of " + (ChieuKhaiThang + ChieuDaoThang) + " 2D tables are smoother the other way."
        : ThuTuByte == KetLuanKiem.Lech
            ? "Byte order looks reversed: " + ByteDaoThang + " of " + (ByteKhaiThang + ByteDaoThang) + " samples fit the other byte order."
        : null;
}
