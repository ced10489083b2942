using System.Reflection;
using BeltaNix.Licence;
using SolbeVel.Cs;

namespace BeltaNix.App;

/// <summary>Một phán quyết cho một lệnh: được chạy hay không, câu cho người dùng và mã lý do.</summary>
internal sealed class QuyenLenh
{
    public bool Mo { get; }
    public string Cau { get; }
    public string MaLyDo { get; }

    internal QuyenLenh(bool mo, string cau, string maLyDo)
    {
        Mo = mo;
        Cau = cau;
        MaLyDo = maLyDo;
    }
}

/// <summary>
/// Cổng giấy phép của chương trình trên <see cref="GiayPhepMayNay"/>: nạp giấy phép của máy này lúc
/// mở chương trình và trả lời lệnh nào được chạy. Không có giấy phép dùng được thì mọi lệnh bị chặn
/// kèm lý do của thư viện; mở và xem tệp vẫn được.
/// </summary>
internal static class GiayPhepApp
{
    /// <summary>Gốc các trang tài khoản; chỉ trang dưới gốc này được mở bằng đăng nhập đã lưu.</summary>
    internal static readonly Uri GocTaiKhoan = new("https://mirovia.com/");

    private static readonly object _khoa = new();
    private static GiayPhepMayNay? _gp;

    /// <summary>Giấy phép của máy này, trong thư mục dùng chung mặc định.</summary>
    internal static GiayPhepMayNay GiayPhep
    {
        get { lock (_khoa) return _gp ??= new GiayPhepMayNay(GiayPhepMayNay.ThuMucMacDinh); }
    }

    /// <summary>Phiên bản chương trình (ba thành phần) lấy từ assembly.</summary>
    public static string PhienBanApp
    {
        get
        {
            var v = typeof(GiayPhepApp).Assembly.GetName().Version ?? new Version(1, 0, 0);
            return v.Major + "." + v.Minor + "." + Math.Max(0, v.Build);
        }
    }

    /// <summary>Đọc khoá đã lưu trên máy và đếm một lượt cho phiên này; lỗi chỉ được ghi vào nhật ký.</summary>
    public static void NapLucMoApp()
    {
        try { GiayPhep.Nap(); }
        catch (Exception ex) { NhatKyLoi.GhiDaXuLy(ex, "Licence load at start"); }
    }

    /// <summary>Hỏi lệnh <paramref name="tenLenh"/> (và plugin, nếu có) có được chạy không.</summary>
    public static QuyenLenh Hoi(string tenLenh, string? plugin = null, DateTime? ngayRaDoi = null)
    {
        try
        {
            var q = GiayPhep.Hoi(tenLenh, plugin, ngayRaDoi);
            var cau = q.Mo ? "" : q.BuocTiep.Length == 0 ? q.LyDo : q.LyDo + " " + q.BuocTiep;
            return new QuyenLenh(q.Mo, cau, q.MaLyDo);
        }
        catch (Exception ex)
        {
            // A licence that cannot even be evaluated opens nothing.
            NhatKyLoi.GhiDaXuLy(ex, "Licence check for " + tenLenh);
            return new QuyenLenh(false, tenLenh + ": the licence could not be checked — " + ex.Message, "khong-kiem-duoc");
        }
    }

    /// <summary>Chạy <paramref name="lam"/> khi lệnh được phép; nếu không thì báo lý do qua <paramref name="bao"/>.</summary>
    public static bool ChayLenh(string tenLenh, Action lam, Action<string> bao)
    {
        var q = Hoi(tenLenh);
        if (!q.Mo)
        {
            bao(q.Cau);
            return false;
        }
        lam();
        return true;
    }

    /// <summary>Mã plugin sửa checksum của một họ ECU; null khi họ này không có plugin.</summary>
    public static string? PluginChecksum(Family ho) => ho switch
    {
        Family.Paccar => Plugin.Paccar,
        Family.Detroit => Plugin.Detroit,
        Family.Cat => Plugin.Cat,
        Family.Edc17 => Plugin.Edc17,
        Family.Sid => Plugin.Sid,
        _ => null,
    };

    /// <summary>Kết nối tới máy chủ cấp phép (bản thay thế trong stubs/, luôn từ chối).</summary>
    public static DangKyTrucTuyen? TaoKetNoi() => new();

    /// <summary>Trang quản lý các máy của tài khoản.</summary>
    public static Uri? TrangQuanLyMay() => new(GocTaiKhoan, "account/computers");

    /// <summary>Trang an toàn: https trên đúng gốc tài khoản, không kèm thông tin đăng nhập trong địa chỉ.</summary>
    public static bool LaGocAnToan(Uri? u) =>
        u is { IsAbsoluteUri: true } && u.Scheme == Uri.UriSchemeHttps && u.UserInfo.Length == 0
        && string.Equals(u.Host, GocTaiKhoan.Host, StringComparison.OrdinalIgnoreCase) && u.Port == GocTaiKhoan.Port;
}
