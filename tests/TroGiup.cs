using System.Security.Cryptography;
using BeltaNix.Licence;

namespace MiroviaTune.Tests;

/// <summary>Một khoá công khai không nhận chữ ký nào: không phải khoá, không sinh cặp khoá.</summary>
sealed class KhongKhoa : RSA
{
    protected override byte[] HashData(byte[] data, int offset, int count, HashAlgorithmName hashAlgorithm) => new byte[32];
    public override bool VerifyHash(byte[] hash, byte[] signature, HashAlgorithmName hashAlgorithm, RSASignaturePadding padding) => false;
    public override RSAParameters ExportParameters(bool includePrivateParameters) => throw new CryptographicException("no key");
    public override void ImportParameters(RSAParameters parameters) => throw new CryptographicException("no key");
}

/// <summary>Thư mục tạm, xoá khi xong.</summary>
sealed class ThuMucTam : IDisposable
{
    public string DuongDan { get; } = Path.Combine(Path.GetTempPath(), "mirovia-test-" + Guid.NewGuid().ToString("N"));
    public ThuMucTam() => Directory.CreateDirectory(DuongDan);
    public string this[string ten] => Path.Combine(DuongDan, ten);
    public void Dispose() { try { Directory.Delete(DuongDan, true); } catch (IOException) { } }
}

/// <summary>Nơi lưu sổ đếm trong bộ nhớ.</summary>
sealed class ONhoBoNho : IONho
{
    public string? NoiDung;
    public string? Doc() => NoiDung;
    public void Ghi(string noiDung) => NoiDung = noiDung;
}

static class TroGiup
{
    public static void Viet(this Stream s, byte[] b) => s.Write(b, 0, b.Length);

    public const string MaMayThu = "4EYK-6FRH-KN3Q-S3WV";

    /// <summary>Giấy phép của máy thử: mã máy cho trước, khoá công khai không nhận gì, sổ đếm trong bộ nhớ.</summary>
    public static GiayPhepMayNay MayThu(string thuMuc, DateTime nay, ONhoBoNho? so = null)
        => new(thuMuc, MaMayThu, new KhongKhoa(), () => nay, new DemLuot(so ?? new ONhoBoNho()));

    /// <summary>Giải Base64Url của bài kiểm, độc lập với mã của thư viện.</summary>
    public static byte[] GiaiB64Url(string s)
    {
        var b = s.Replace('-', '+').Replace('_', '/');
        return Convert.FromBase64String(b + new string('=', (4 - b.Length % 4) % 4));
    }
}
