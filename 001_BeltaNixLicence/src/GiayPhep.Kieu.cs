using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Win32;

namespace BeltaNix.Licence;

/// <summary>
/// Kind of code a user sends: YeuCau requests a licence, Go removes it.
/// </summary>
public enum LoaiMaGui
{
    YeuCau,
    Go
}

public enum TrangThaiGiayPhep
{
    ChuaCo,           // Chưa có tệp giấy phép
    ChuaKichHoat = ChuaCo,
    KhongHopLe,       // Không đọc/giải mã được
    KhacSanPham,      // Dùng cho sản phẩm khác
    DinhDangMoiHon,   // Định dạng mới hơn bản đang chạy
    SaiMay,           // Không khớp máy hiện tại
    HetHan,           // Quá hạn
    HetLuot,          // Hết lượt
    KhongCoMaMay,     // Không xác định được máy
    DaGo,             // Đã gỡ giấy phép trên máy này
    HoatDong          // Giấy phép hợp lệ, sử dụng tốt
}

/// <summary>
/// Storage contract for licence text; Doc returns null when nothing is stored, and Ghi replaces the
/// stored content.
/// </summary>
internal interface IONho
{
    string? Doc();
    void Ghi(string noiDung);
}
