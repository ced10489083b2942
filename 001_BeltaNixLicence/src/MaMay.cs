using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace BeltaNix.Licence;

/// <summary>
/// Mã máy — sinh từ MachineGuid (HKLM) + bo mạch (bảng SMBIOS) + CPU (registry)
/// qua SHA-256, rút gọn thành 4 nhóm × 4 ký tự Base32. Dùng để ràng buộc giấy
/// phép vào máy cụ thể.
/// </summary>
public static class MaMay
{
    /// <summary>
    /// 32 symbols, so each symbol carries 5 bits. I, L, O and U are left out to avoid misreading.
    /// </summary>
    internal const string BangChu = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";   // I, L, O, U bỏ

    /// <summary>
    /// Computed once per process. A null result is never cached, so the lookup is retried.
    /// </summary>
    static string? _daDoc;

    /// <summary>
    /// The code in the older v1 form, cached separately from the v2 form.
    /// </summary>
    static string? _daDocDoi1;

    [DllImport("kernel32.dll", EntryPoint = "GetSystemFirmwareTable", SetLastError = true)]
    private static extern uint GetSystemFirmwareTable(uint nguon, uint ma, byte[]? buf, uint co);

    public static string? CuaMayNay()
    {
        if (_daDoc != null) return _daDoc;
        if (!OperatingSystem.IsWindows()) return null;          // registry không tồn tại trên hệ khác
        // The v2 form replaces the v1 board source with SMBIOS data. The two forms give different
        // codes on the same machine.
        return _daDoc = TuNguonDoi2(DocDangREG_SZ(@"SOFTWARE\Microsoft\Cryptography", "MachineGuid"),
                                    ChonGiaTriSmbios(), DocCpuRegistry());
    }

    public static string? CuaMayNayDoi1()
    {
        if (_daDocDoi1 != null) return _daDocDoi1;
        if (!OperatingSystem.IsWindows()) return null;
        var mabo = DocDangREG_SZ(@"SYSTEM\HardwareConfig", "LastConfig");
        // Falls back to BIOS registry values when LastConfig is empty.
        if (mabo.Length == 0) mabo = DocDangREG_SZ(@"HARDWARE\DESCRIPTION\System\BIOS", "SystemManufacturer") + "|"
                                   + DocDangREG_SZ(@"HARDWARE\DESCRIPTION\System\BIOS", "SystemProductName") + "|"
                                   + DocDangREG_SZ(@"HARDWARE\DESCRIPTION\System\BIOS", "BaseBoardProduct");
        return _daDocDoi1 = TuNguon(DocDangREG_SZ(@"SOFTWARE\Microsoft\Cryptography", "MachineGuid"), mabo,
                                    DocCpuRegistry());
    }

    public static string? TuNguon(string? machineGuid, string hardwareId, string cpu)
    {
        // Without a MachineGuid there is no code at all, rather than a code built from weaker
        // sources.
        if (machineGuid == null || machineGuid.Trim() == "") return null;
        // The "ver=1|" prefix keeps v1 hashes distinct from v2 hashes even when the inputs are
        // equal.
        return Mu("ver=1|" + machineGuid + "\n" + hardwareId + "\n" + cpu);
    }

    public static string? TuNguonDoi2(string? machineGuid, string boMach, string cpu)
    {
        if (machineGuid == null || machineGuid.Trim() == "") return null;
        return Mu("ver=2|" + machineGuid + "\n" + boMach + "\n" + cpu);
    }

    /// <summary>10 byte đầu của SHA-256 = 80 bit → 16 ký tự Base32, chia nhóm 4 bằng gạch.</summary>
    static string Mu(string chuoi)
    {
        var bam = SHA256.HashData(Encoding.UTF8.GetBytes(chuoi));
        var sb = new StringBuilder(19);
        int bit = 0, gop = 0;
        // 10 bytes gives 80 bits, which is exactly 16 symbols of 5 bits each, so no bits are left
        // over.
        for (int i = 0; i < 10; i++)
        {
            // gop keeps growing, but only its low bits are read through "& 31". Higher bits shift
            // out of the int harmlessly.
            gop = (gop << 8) | bam[i]; bit += 8;
            while (bit >= 5)
            {
                bit -= 5;
                // A dash is added before the 5th, 9th and 13th symbols, giving the form
                // XXXX-XXXX-XXXX-XXXX, 19 characters in total.
                if (sb.Length is 4 or 9 or 14) sb.Append('-');
                sb.Append(BangChu[(gop >> bit) & 31]);
            }
        }
        return sb.ToString();
    }

    /// <summary>Kiểm dạng mã máy. Không kiểm tra checksum (không có).</summary>
    public static bool DungDang(string? ma)
    {
        if (ma == null || ma.Length != 19) return false;
        for (int i = 0; i < 19; i++)
        {
            // The dash positions must match the ones Mu writes.
            if (i is 4 or 9 or 14) { if (ma[i] != '-') return false; continue; }
            if (BangChu.IndexOf(ma[i]) < 0) return false;
        }
        return true;
    }

    private static string DocCpuRegistry() => DocDangREG_SZ(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0", "ProcessorNameString")
                                            + "|" + DocDangREG_SZ(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0", "Identifier");

    private static string ChonGiaTriSmbios()
    {
        byte[]? rsmb = null;
        try
        {
            uint n = GetSystemFirmwareTable(1381190978u, 0u, null, 0);   // 'RSMB'
            // The first call only asks for the size. Below 8 bytes there is no header; the cap is
            // 1 MiB.
            if (n >= 8 && n <= 1u << 20)                        // trần 1 MiB tránh cấp phát quá lớn
            {
                var buf = new byte[(int)n];
                // The second call must return exactly the size it reported, or the table is not
                // used.
                if (GetSystemFirmwareTable(1381190978u, 0u, buf, n) == n)
                    rsmb = buf;
            }
        }
        catch (Exception)
        {
            rsmb = null;                                        // P/Invoke thất bại → dùng dự phòng
        }
        return BoMachTuSmbios(rsmb, DocDangREG_SZ(@"HARDWARE\DESCRIPTION\System\BIOS", "SystemManufacturer"),
                              DocDangREG_SZ(@"HARDWARE\DESCRIPTION\System\BIOS", "SystemProductName"));
    }

    /// <summary>Ưu tiên UUID của Type 1, rồi số sê-ri Type 1, rồi số sê-ri Type 2 (Base Board), cuối cùng hãng + đời máy.</summary>
    public static string BoMachTuSmbios(byte[]? rsmb, string? hang, string? doiMay)
    {
        var (bo, he, dang) = PhanTichRsmb(rsmb);
        if (bo != null) return "uuid=" + bo;
        // The serial is only taken when UUID is unusable; the UUID wins otherwise.
        if (LaTriDich(he)) return "serial=" + he!.Trim();
        if (LaTriDich(dang)) return "board=" + dang!.Trim();
        // Last fallback. Missing manufacturer or model values produce empty text, not null.
        return "bios=" + hang + "|" + doiMay;
    }

    private static (string? bo, string? he, string? dang) PhanTichRsmb(byte[]? b)
    {
        if (b == null || b.Length < 8) return (null, null, null);
        try
        {
            // The length in the header is trusted only up to the actual buffer size.
            int cuoi = (int)Math.Min(b.Length, 8 + (long)BitConverter.ToUInt32(b, 4)); // 8 byte đầu + độ dài bảng
            string? bo = null, he = null, dang = null;
            int p = 8;
            while (p + 4 <= cuoi)
            {
                byte kieu = b[p], dai = b[p + 1];
                // A structure shorter than its 4-byte header, or one that runs past the end, stops
                // parsing.
                if (dai < 4 || p + dai > cuoi) break;
                if (kieu == 1 && dai >= 25)                           // Type 1: UUID ở byte 8-23
                { bo = BieuBanHex(b.AsSpan(p + 8, 16));
                  // The byte at offset 7 is the string index of the serial. Index 0 means there is
                  // no string.
                  he = DocTrichTu(b, p, dai, cuoi, b[p + 7]); }
                else if (kieu == 2 && dai >= 8 && dang == null)
                    dang = DocTrichTu(b, p, dai, cuoi, b[p + 7]);
                if (kieu == 127) break;                               // Type 127 kết bảng
                int q = p + dai;                                      // bỏ qua vùng chuỗi, kết bằng 0000h
                while (q + 1 < cuoi && !(b[q] == 0 && b[q + 1] == 0)) q++;
                p = q + 2;
            }
            return (bo, he, dang);
        }
        catch (Exception)
        {
            return (null, null, null);
        }
    }

    /// <summary>16 byte giống hệt nhau hoặc UUID mẫu vô nghĩa → null.</summary>
    private static string? BieuBanHex(System.ReadOnlySpan<byte> b)
    {
        bool toanBit = true;
        // For example, all 0x00 or all 0xFF means the UUID was never set.
        for (int i = 1; i < 16; i++)
            if (b[i] != b[0]) { toanBit = false; break; }
        if (toanBit) return null;
        var bieubhex = Convert.ToHexString(b);
        return bieubhex == "03000200040005000006000700080009" ? null : bieubhex;
    }

    private static string? DocTrichTu(byte[] b, int p, int dai, int cuoi, byte so)
    { if (so == 0) return null;
      int q = p + dai;
      int stt = 1;
      // Strings are numbered from 1 and the area ends at an empty string. An index past the last
      // string gives null.
      while (q < cuoi && b[q] != 0)
      {
          int f = q;
          while (f < cuoi && b[f] != 0) f++;
          if (stt == so) return System.Text.Encoding.ASCII.GetString(b, q, f - q);
          stt++; q = f + 1;
      }
      return null;
    }

    /// <summary>Giá trị dùng được: không rỗng, đủ dài, không toàn một ký tự, không phải chữ mẫu của hãng.</summary>
    private static bool LaTriDich(string? s)
    {
        if (s == null) return false;
        s = s.Trim();
        // Shorter than 4 characters or all one character, such as "0000" or "FFFF", is not usable.
        if (s.Length < 4 || s.All(c => c == s[0])) return false;   // vd. "0000"
        var chul = s.ToLowerInvariant();
        return !(chul.Contains("to be filled") || chul.Contains("o.e.m") ||
                  chul.Contains("default string") || chul.Contains("not specified") ||
                  chul.Contains("not applicable") || chul.Contains("not available") ||
                  chul.Contains("system serial") || chul.Contains("123456789"));
    }

    static string DocDangREG_SZ(string khoa, string ten)
    {
        if (!OperatingSystem.IsWindows()) return "";
        try
        {
            // The 64-bit view is opened explicitly, so a 32-bit process reads the same keys.
            using var b = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var k = b.OpenSubKey(khoa);
            // A missing key, a missing value or any error gives "", never null.
            return k?.GetValue(ten)?.ToString() ?? "";
        }
        catch { return ""; }
    }
}
