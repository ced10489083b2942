using System;
using System.IO;
using System.Security;
using Microsoft.Win32;

namespace BeltaNix.Licence;

/// <summary>
/// Nơi lưu sổ đếm trong sổ đăng ký của người dùng, dưới khoá của công ty và sản phẩm, cùng tên
/// với tệp sổ đếm. Lỗi đọc thì coi như trống, lỗi ghi thì bỏ qua.
/// </summary>
internal sealed class ONhoRegistry : IONho
{
    private static string Khoa => @"Software\" + DiaDiem.TenCongTy() + @"\" + DiaDiem.TenSan();

    public string? Doc()
    {
        try
        {
            using var k = Registry.CurrentUser.OpenSubKey(Khoa);
            return k?.GetValue(cl.dh.Bv()) as string;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SecurityException) { return null; }
    }

    public void Ghi(string noiDung)
    {
        try
        {
            using var k = Registry.CurrentUser.CreateSubKey(Khoa);
            k?.SetValue(cl.dh.Bv(), noiDung, RegistryValueKind.String);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SecurityException) { }
    }
}
