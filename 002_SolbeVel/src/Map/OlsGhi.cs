namespace SolbeVel.Map;

/// <summary>Ghi dự án .ols đang mở: các vị trí khối trong tệp mà các bộ ghi dựa vào.</summary>
internal static class OlsGhi
{
    private static readonly byte[] DauKhoiDuLieu = { 0x33, 0x88, 0x72, 0x98 };

    /// <summary>Vị trí dấu khối dữ liệu <c>33 88 72 98</c>, -1 nếu không có.</summary>
    internal static int ViTriKhoiDuLieu(byte[] d) => d == null ? -1 : d.AsSpan().IndexOf(DauKhoiDuLieu);

    /// <summary>
    /// Vị trí ô số map khai (đầu danh sách map, trước dấu khối dữ liệu <paramref name="khoiDuLieu"/>);
    /// -1 nếu không đọc được bảng Version hoặc không thấy danh sách.
    /// </summary>
    internal static int ViTriSoMapKhai(byte[] d, int khoiDuLieu)
    {
        var bv = OlsBanGhiVersion.DocBanGhi(d, out _);
        if (bv == null || khoiDuLieu < 0 || bv.KhoiDuLieu - 4 != khoiDuLieu) return -1;
        return OlsDanhSachMap.ViTriDanhSach(d, bv);
    }
}
