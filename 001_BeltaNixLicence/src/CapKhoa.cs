/*
 * Turns an order (DonCapKhoa) into a signed licence string. Ky normalizes and validates every
 * answer, throwing ArgumentException before anything is signed. It then writes the fields as
 * newline-separated key=value lines and signs their UTF-8 bytes with RSA PKCS#1 v1.5 over SHA-256.
 * The result joins a prefix, the Base64Url payload and the Base64Url signature with dots.
 * MaKhoaMoi supplies a random key code when the order has none, and VanTay and CacVanTayKhoaNhung
 * give short public-key fingerprints for matching a signing key against the embedded ones.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace BeltaNix.Licence
{
    /// <summary>Đơn cấp khóa: các câu trả lời của anh rồi tui khắc lên thẻ.</summary>
    public sealed class DonCapKhoa
    {
        public string? SanPham { get; set; } = VeNgu2.Tieu3;

        public string MaMay { get; set; } = VeNgu2.Tieu0;

        public string Khach { get; set; } = VeNgu2.Tieu0;
        public string TaiKhoan { get; set; } = VeNgu2.Tieu0;

        /// <summary>Mặc định là hôm nay.</summary>
        public DateTime? NgayCap { get; set; }

        /// <summary>
        /// Days of validity added to the issue date; Ky accepts 1 to SoNgayDangKyToiDa.
        /// </summary>
        public int SoNgayDangKy { get; set; } = 56;

        /// <summary>
        /// Run count written to the payload; Ky accepts 1 to 100000.
        /// </summary>
        public int LuotChay { get; set; } = 500;

        public DateTime? GoiDen { get; set; }

        public IEnumerable<string>? Plugin { get; set; }

        /// <summary>32 byte; nếu gán thì gói riêng cho khóa của máy khách.</summary>
        public byte[]? KhoaKho { get; set; }

        /// <summary>Mã khóa; bỏ trống thì sinh mới.</summary>
        public string? MaKhoa { get; set; }
    }

    /// <summary>Tui ngửa lên giấy phép từ đơn của anh, ký bằng chìa bên tui.</summary>
    public static class CapKhoa
    {
        public const int SoNgayDangKyMacDinh = 56;
        public const int SoNgayDangKyToiDa = 366;
        public const int LuotChayMacDinh = 500;

        public static string Ky(RSA khoaRieng, DonCapKhoa don)
        {
            if (khoaRieng == null) throw new ArgumentNullException("khoaRieng");
            if (don == null) throw new ArgumentNullException("don");

            var sanPham = (don.SanPham ?? VeNgu2.Tieu0).Trim();
            if (!GiayPhep.LaMaSanPham(sanPham))
                throw new ArgumentException("Sản phẩm không đúng mã (viết hoa, 4-6 chữ, có thể ./-): " + don.SanPham + VeNgu2.Tieu4);

            // Upper-cased here so the same string feeds both the mamaykhach line and the wrapping
            // of KhoaKho.
            var may = (don.MaMay ?? VeNgu2.Tieu0).Trim().ToUpperInvariant();
            if (!MaMay.DungDang(may))
                throw new ArgumentException("Mã máy không đúng mẫu GPH- + 32 chữ: " + don.MaMay + VeNgu2.Tieu4);

            var khach = (don.Khach ?? VeNgu2.Tieu0).Trim();
            var taiKhoan = (don.TaiKhoan ?? VeNgu2.Tieu0).Trim();
            if (GiayPhep.CoKyTuDieuKhien(khach) || GiayPhep.CoKyTuDieuKhien(taiKhoan))
                throw new ArgumentException("Tên sếp ngắn bớt giúp tui, đừng có xuống dòng.");

            // Time of day is dropped, so validity is counted in whole days: issued on day D with
            // 56 days gives diduchieu D+56.
            var ngayCap = (don.NgayCap ?? DateTime.Today).Date;
            if (don.SoNgayDangKy < 1 || don.SoNgayDangKy > SoNgayDangKyToiDa)
                throw new ArgumentException("Số ngày đăng ký phải từ 1 tới " + SoNgayDangKyToiDa + ".");
            if (don.LuotChay < 1 || don.LuotChay > 100000)
                throw new ArgumentException("Lượt chạy phải từ 1 tới 100000.");

            var plugin = (don.Plugin ?? Array.Empty<string>())
                .Select(p => (p ?? VeNgu2.Tieu0).Trim().ToUpperInvariant())
                .Where(p => p.Length > 0)
                .Distinct()
                .ToArray();
            // The wildcard check comes before validation: if the wildcard is present, the list
            // collapses to it alone and the other entries are neither kept nor validated.
            if (plugin.Contains(VeNgu2.Tieu1)) plugin = new[] { VeNgu2.Tieu1 };
            else foreach (var p in plugin)
                    if (!GiayPhep.LaMaPlugin(p))
                        throw new ArgumentException("Mã tính năng sai: " + p + VeNgu2.Tieu4);

            var khoaKho = VeNgu2.Tieu0;
            if (don.KhoaKho != null)
            {
                if (don.KhoaKho.Length != 32) throw new ArgumentException("Khóa kho phải đúng 32 byte.");
                // Wrapped for the normalized machine code; without KhoaKho the khokhoa line keeps
                // its default value.
                khoaKho = KhoMaHoa.GoiChoMay(don.KhoaKho, may);
            }

            // A supplied code goes through the same LaMaKhoa check as a generated one.
            var maKhoa = don.MaKhoa ?? MaKhoaMoi();
            if (!GiayPhep.LaMaKhoa(maKhoa)) throw new ArgumentException("Mã khóa sai số lượng chữ (25).");

            // Line order and the newline separator define the signed bytes. The verifier splits on
            // newline and refuses lines without '=' or with repeated keys, so a value must not
            // contain a newline; names with control characters are rejected above for that reason.
            var d = string.Join("\n", new[]
            {
                "sanpham=" + sanPham,
                "mamay=" + maKhoa,
                "mamaykhach=" + may,
                "taikhoan=" + taiKhoan,
                "khach=" + khach,
                "capduchieu=" + GiayPhep.Ngay(ngayCap),
                "diduchieu=" + GiayPhep.Ngay(ngayCap.AddDays(don.SoNgayDangKy)),
                "luotchay=" + don.LuotChay.ToString(),
                "goiden=" + (don.GoiDen != null ? GiayPhep.Ngay(don.GoiDen.Value) : VeNgu2.Tieu0),
                "plugin=" + string.Join(",", plugin),
                "khokhoa=" + khoaKho,
            });

            var baiDuLieu = Encoding.UTF8.GetBytes(d);
            var chuKy = khoaRieng.SignData(baiDuLieu, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            // Base64Url output contains no dots, so the verifier can split payload from signature
            // at the dots.
            return string.Concat(VeNgu2.Tieu6, "4", ".", Base64Url.Ma(baiDuLieu), ".", Base64Url.Ma(chuKy));
        }

        /// <summary>Mã ngẫu nhiên 10 chữ theo bảng chữ Crockford.</summary>
        internal static string MaKhoaMoi()
        {
            // Each random byte is masked to its low 5 bits (0 to 31) to index the alphabet table,
            // so 10 bytes give 10 characters. Because 256 is a multiple of 32, every index is
            // equally likely.
            var b = RandomNumberGenerator.GetBytes(10);
            var sb = new StringBuilder(10);
            foreach (var v in b)
                sb.Append(VeNgu2.Tieu7[v & 31]);
            return sb.ToString();
        }

        /// <summary>Vân tay của khóa công khai (32 chữ thường): phần đầu băm SHA-256.</summary>
        public static string VanTay(RSA khoa)
        {
            // The hex of the 32-byte hash is 64 characters; keeping the first 32 keeps the first
            // 16 bytes, lower-cased.
            return Convert.ToHexString(SHA256.HashData(khoa.ExportSubjectPublicKeyInfo())).ToLowerInvariant()[..32];
        }

        /// <summary>Vân tay của các khóa công khai nhúng sẵn.</summary>
        public static string[] CacVanTayKhoaNhung
        {
            get
            {
                var ds = GiayPhep.CacKhoaNhung();
                // The finally disposes every embedded key even if fingerprinting one of them
                // throws.
                try
                {
                    return ds.Select(VanTay).ToArray();
                }
                finally
                {
                    foreach (var k in ds)
                        k.Dispose();
                }
            }
        }
    }
}
