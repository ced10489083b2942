namespace SolbeVel.Map;

/// <summary>Tệp dự án: đọc và ghi dự án riêng của chương trình.</summary>
internal static class TepDuAn
{
    /// <summary>
    /// Đọc cả tệp nhưng từ chối tệp lớn hơn <paramref name="toiDa"/> byte; <paramref name="ten"/>
    /// là tên loại tệp trong thông báo.
    /// </summary>
    internal static byte[] DocTepGioiHan(string path, long toiDa, string ten)
    {
        using var f = File.OpenRead(path);
        if (f.Length > toiDa)
            throw new InvalidDataException("The " + ten + " is " + f.Length + " bytes; at most " + toiDa + " bytes are read.");
        var b = new byte[f.Length];
        int da = 0;
        while (da < b.Length)
        {
            int n = f.Read(b, da, b.Length - da);
            if (n <= 0) throw new EndOfStreamException("The " + ten + " ended while it was read.");
            da += n;
        }
        return b;
    }
}
