using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace BeltaNix.Licence;

/// <summary>
/// Ghi một tệp qua một tệp tạm rồi đổi tên đè lên tệp đích. Khi có lỗi thì
/// xoá tệp tạm và ném lại lỗi cũ.
/// </summary>
/// <remarks>
/// Tên tạm <b>khác nhau mỗi lần</b> và được <b>tạo mới nguyên tử</b> với
/// <see cref="FileMode.CreateNew"/>.
/// </remarks>
internal static class GhiQuaTam
{
    // UTF-8 <b>không BOM</b>.
    private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false);

    // Gọi ngay sau khi viết xong và <b>trước khi</b> đổi tên; riêng cho từng luồng.
    [ThreadStatic]
    internal static System.Action<string>? TruocDoiTen;

    /// <summary>Viết <paramref name="noiDung"/> ra <paramref name="dich"/> qua một tệp tạm.</summary>
    internal static void Ghi(string dich, string noiDung)
        => Ghi(dich, Utf8.GetBytes(noiDung));

    internal static void Ghi(string dich, byte[] noiDung)
    {
        // Tên tạm ngẫu nhiên: trùng thì thử lại, tối đa vài lần.
        string tam;
        FileStream ts;
        for (var thu = 0; ; thu++)
        {
            // Four random bytes give an 8-hex-digit suffix, so two writers to the same target do
            // not share a temporary file.
            tam = dich + cl.dh.Bx() + Convert.ToHexString(RandomNumberGenerator.GetBytes(4)).ToLowerInvariant();

            try { ts = new FileStream(tam, FileMode.CreateNew, FileAccess.Write, FileShare.None); }
            catch (IOException) when (thu < 8 && File.Exists(tam)) { continue; }

            break;
        }

        try
        {
            using (ts)
            {
                ts.Write(noiDung, 0, noiDung.Length);

                // Nội dung phải xuống đĩa trước khi đổi tên.
                ts.Flush(true);
            }

            // A hook that throws here deletes the temporary file and leaves the target as it was.
            TruocDoiTen?.Invoke(tam);

            // Đổi tên đè lên tệp đích.
            System.IO.File.Move(tam, dich, true);
        }
        catch
        {
            // Dọn tệp tạm, bỏ qua nếu không xoá được.
            try { System.IO.File.Delete(tam); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            // The original exception is rethrown; cleanup failures never replace it.
            throw;
        }
    }
}
