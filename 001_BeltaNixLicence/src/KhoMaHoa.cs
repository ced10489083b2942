using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace BeltaNix.Licence;

/// <summary>
/// Kho giấy phép đã mã hoá — mỗi dòng lưu thành một file trong <see cref="ThuMuc"/>,
/// mã hoá AES-GCM bằng khoá con rút từ khoá kho theo tên dòng.
/// </summary>
public sealed class KhoMaHoa
{
    public string ThuMuc { get; }

    /// <summary>Mở được không — chỉ khi có khoá kho đúng 32 byte.</summary>
    public bool MoDuoc => _khoa != null;

    /// <summary>
    /// Null whenever the store key was not exactly 32 bytes. Every read and write then fails softly
    /// instead of throwing.
    /// </summary>
    private readonly byte[]? _khoa;

    internal const int CoKhoaKho = 32;
    /// <summary>
    /// Wrapped store key layout is 12 + 32 + 16 = 60 bytes. MoChoMay rejects any other length
    /// before decrypting.
    /// </summary>
    internal const int CoKhoaDaGoi = 60; // 12 (vector) + 32 + 16 (tag GCM)

    internal KhoMaHoa(string thuMuc, byte[]? khoaKho)
    {
        ThuMuc = thuMuc;
        // A wrong-length key is dropped rather than kept, so MoDuoc is the single check for a
        // usable store.
        _khoa = khoaKho != null && khoaKho.Length == CoKhoaKho ? khoaKho : null;
    }

    /// <summary>Trả nội dung; <c>null</c> nếu không có, hỏng, bị dán nhầm, hoặc kho chưa mở.</summary>
    public byte[]? Doc(string ten)
    {
        // The name is checked before building a path, so no name can point outside ThuMuc.
        if (_khoa == null || !TenHopLe(ten)) return null;
        var duong = A(ten);
        // A missing file, a failed authentication and a locked file all come back as null. Callers
        // cannot tell these cases apart.
        try { return File.Exists(duong) ? MoGoi(_khoa, ten, File.ReadAllBytes(duong)) : null; }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }

    public bool Ghi(string ten, byte[] noiDung)
    {
        // Returns false instead of throwing, matching Doc's soft failure.
        if (_khoa == null || !TenHopLe(ten)) return false;
        try
        {
            Directory.CreateDirectory(ThuMuc);
            // Each write seals a fresh package under a new random 12-byte nonce, so rewriting the
            // same content gives different bytes.
            GhiQuaTam.Ghi(A(ten), DongGoi(_khoa, ten, noiDung));
            return true;
        }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }

    /// <summary>
    /// Only checks that the file exists. The content may still fail to open in Doc.
    /// </summary>
    public bool Co(string ten) => TenHopLe(ten) && File.Exists(A(ten));

    private string A(string a) => Path.Combine(ThuMuc, a + ".bin");

    /// <summary>Chữ thường, số, <c>.</c> <c>-</c> <c>_</c>, đầu là chữ hoặc số. Không chèn dấu phân cách đường dẫn vào tên file.</summary>
    public static bool TenHopLe(string ten)
    {
        // Up to 64 characters. An empty name or one containing a NUL is refused.
        if (string.IsNullOrEmpty(ten) || ten.Length > 64 || ten.Contains('\0')) return false;
        // The first character must be a lowercase letter or a digit. This rules out names starting
        // with '.', such as "..".
        if ((ten[0] < 'a' || ten[0] > 'z') && (ten[0] < '0' || ten[0] > '9')) return false;
        foreach (var c in ten)
            if ((c < 'a' || c > 'z') && (c < '0' || c > '9') && c != '.' && c != '-' && c != '_')
                return false;
        return true;
    }

    /// <summary>32 byte ngẫu nhiên — khoá của kho.</summary>
    public static byte[] KhoaKhoMoi() => RandomNumberGenerator.GetBytes(CoKhoaKho);

    /// <summary><c>vector + ciphertext + tag</c> — AAD là tên dòng, nên đổi tên file là hỏng.</summary>
    public static byte[] DongGoi(byte[] khoaKho, string ten, byte[] noiDung)
    {
        if (khoaKho?.Length != CoKhoaKho) throw new ArgumentException("Khoá kho phải đúng 32 byte.");
        if (!TenHopLe(ten)) throw new ArgumentException("Tên dòng không hợp lệ: " + ten);
        // A new random nonce on every call. Reusing a nonce under the same subkey would break
        // AES-GCM.
        var vector = RandomNumberGenerator.GetBytes(12);
        var baMat = new byte[noiDung.Length];
        var vet = new byte[16];
        // The key is a per-name subkey, and the name is also the AAD. Content copied to another
        // file name fails both the key and the tag check.
        using (var aes = new AesGcm(DamCon(khoaKho, ten), 16))
            aes.Encrypt(vector, noiDung, baMat, vet, Encoding.UTF8.GetBytes(ten));
        return Ghep(vector, baMat, vet);
    }

    /// <summary>
    /// <c>null</c> nếu hỏng hoặc dán nhầm. AAD bó vào <b>tên dòng</b>, nên nội dung của
    /// dòng này không mở được dưới tên dòng khác.
    /// </summary>
    internal static byte[]? MoGoi(byte[] khoaKho, string ten, byte[] goi)
    {
        // The package must hold at least the 12-byte nonce and the 16-byte tag. Exactly 28 bytes
        // decrypts to empty content.
        if (goi.Length < 12 + 16) return null;
        try
        {
            // Ciphertext length equals plaintext length in GCM. For example, a 100-byte package
            // yields 72 bytes of content.
            var noiDung = new byte[goi.Length - 28];
            using (var aes = new AesGcm(DamCon(khoaKho, ten), 16))
                aes.Decrypt(goi.AsSpan(0, 12), goi.AsSpan(12, goi.Length - 28), goi.AsSpan(goi.Length - 16), noiDung,
                            Encoding.UTF8.GetBytes(ten));
            return noiDung;
        }
        catch (CryptographicException) { return null; }
    }

    /// <summary>
    /// HKDF-SHA256 with the store key as input, a fixed salt and the entry name as info, producing
    /// 32 bytes. Changing the salt string makes every existing file unreadable.
    /// </summary>
    private static byte[] DamCon(byte[] khoaKho, string ten) =>
        HKDF.DeriveKey(HashAlgorithmName.SHA256, khoaKho, CoKhoaKho,
                       Encoding.UTF8.GetBytes("mirovia.license.kho.v1"), Encoding.UTF8.GetBytes(ten));

    /// <summary>
    /// Bọc khoá kho bằng khoá của <b>mã máy</b> để chuyển qua đường truyền:
    /// <c>vector + E(khoá kho) + tag</c>.
    /// </summary>
    internal static string GoiChoMay(byte[] khoaKho, string maMay)
    {
        var vector = RandomNumberGenerator.GetBytes(12);
        var baMat = new byte[CoKhoaKho];
        var vet = new byte[16];
        // The store key is wrapped under a key tied to the machine code. Only the same machine
        // code can unwrap it.
        using (var aes = new AesGcm(BiMat.KhoaGoiChoMay(maMay), 16))
            aes.Encrypt(vector, khoaKho, baMat, vet);
        return Base64Url.Ma(Ghep(vector, baMat, vet));
    }

    internal static byte[]? MoChoMay(string goi, string maMay)
    {
        var goiDay = Base64Url.Giai(goi);
        if (goiDay == null || goiDay.Length != CoKhoaDaGoi) return null;
        try
        {
            var khoaKho = new byte[CoKhoaKho];
            using (var aes = new AesGcm(BiMat.KhoaGoiChoMay(maMay), 16))
                aes.Decrypt(goiDay.AsSpan(0, 12), goiDay.AsSpan(12, CoKhoaKho), goiDay.AsSpan(44), khoaKho);
            return khoaKho;
        }
        catch (CryptographicException) { return null; }
    }

    private static byte[] Ghep(byte[] vector, byte[] baMat, byte[] vet)
    {
        var o = new byte[vector.Length + baMat.Length + vet.Length];
        Buffer.BlockCopy(vector, 0, o, 0, vector.Length);
        Buffer.BlockCopy(baMat, 0, o, vector.Length, baMat.Length);
        Buffer.BlockCopy(vet, 0, o, vector.Length + baMat.Length, vet.Length);
        return o;
    }
}
