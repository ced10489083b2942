/*
 * Decides whether this machine may use a licence file. DongY gathers the machine's fingerprints,
 * reads the file, and tries every embedded public key against every fingerprint through Hop. Hop
 * checks the token shape, the strict Base64Url parts and the RSA signature, then the product,
 * machine, expiry, optional plugin and optional release-date fields. VanTayMayNay builds the
 * fingerprints by hashing registry values and, for the v2 tag, a board identifier that Mach takes
 * from the raw SMBIOS table or from manufacturer and model. Unreadable files, bad encoding and
 * crypto errors all end in false.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace BeltaNix.Licence
{
    /// <summary>
    /// Chốt hai: giấy phép chỉ dùng được trên đúng máy có vân tay phần cứng khớp.
    /// Vân tay có hai thẻ: v2 có mã bo mạch từ SMBIOS, v1 thì không; khớp một trong hai là mở.
    /// </summary>
    public static class ChotHai
    {
        /// <summary>
        /// Called twice by DocBangSmbios: first with a null buffer to learn the size, then to fill
        /// a buffer of that size.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern uint GetSystemFirmwareTable(uint FirmwareTableProviderSignature, uint FirmwareTableID, byte[]? pFirmwareTableBuffer, uint BufferSize);

        /// <summary>Các khóa công khai dùng để kiểm chữ ký.</summary>
        internal static readonly string[] K =
        {
            VeNgu1.Tieu0,
        };

        /// <summary>
        /// nay is passed in rather than read from the clock, so the caller controls the date that
        /// expiry is checked against.
        /// </summary>
        public static bool DongY(string fileKhoa, string plugin, DateTime? ngayRaDoi, DateTime nay)
        {
            var vanTay = VanTayMayNay();
            if (vanTay.Count == 0)
                return false; // không đọc được phần cứng

            string? khoa = null;
            try
            {
                // A missing file, an I/O error or denied access all end as a refusal rather than
                // an exception.
                if (File.Exists(fileKhoa)) khoa = File.ReadAllText(fileKhoa);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            if (khoa == null)
                return false;

            // A licence whose fields fail for one fingerprint can still pass with the other; the
            // first full match returns true.
            foreach (var hangKQ in K)
            {
                using var k = RSA.Create();
                k.ImportSubjectPublicKeyInfo(Convert.FromBase64String(hangKQ), out _);
                foreach (var me in vanTay)
                    if (Hop(khoa, me, nay, plugin, ngayRaDoi, k))
                        return true;
            }
            return false;
        }

        internal static bool Hop(string? khoa, string me, DateTime nay, string? plugin, DateTime? ngayRaDoi, RSA k)
        {
            if (khoa == null) return false;

            // All whitespace is stripped first, so a token wrapped over several lines or pasted
            // with spaces still parses.
            var sb = new StringBuilder(khoa.Length);
            foreach (var c in khoa)
                if (!char.IsWhiteSpace(c)) sb.Append(c);
            var goc = sb.ToString();

            // Requires the v4 prefix; eight characters is the shortest input accepted.
            if (goc.Length < 8 || goc[0] != 'v' || goc[1] != '4' || goc[2] != '.') return false;
            // chiSo is the dot between payload and signature; a missing dot or a third dot is
            // refused. For v4.AAAA.BBBB, chiSo is 7, the payload is AAAA and the signature is
            // BBBB.
            var chiSo = goc.IndexOf('.', 3);
            if (chiSo < 0 || goc.IndexOf('.', chiSo + 1) >= 0) return false;

            var baiDuLieu = Giai(goc[3..chiSo]);
            var chuKy = Giai(goc[(chiSo + 1)..]);
            if (baiDuLieu == null || chuKy == null) return false;

            try
            {
                // The signature is checked on the raw payload bytes before any field is read, so
                // unsigned content never reaches the checks below.
                if (!k.VerifyData(baiDuLieu, chuKy, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                    return false;
            }
            catch (CryptographicException)
            {
                return false;
            }

            // Ordinal comparison makes field names case-sensitive.
            var d = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var dong in Encoding.UTF8.GetString(baiDuLieu).Split('\n'))
            {
                var i = dong.IndexOf('=');
                // A line with no '=' or with '=' first, an empty line included, or a repeated key
                // rejects the whole licence, so one field cannot carry two values.
                if (i <= 0 || d.ContainsKey(dong[..i])) return false;
                d[dong[..i]] = dong[(i + 1)..];
            }

            if (!d.TryGetValue(VeNgu1.Tieu1, out var sp) || sp != VeNgu2.Tieu3) return false;
            // The machine field is compared case-insensitively with the fingerprint being tried.
            if (!d.TryGetValue(VeNgu2.Tieu8, out var maKhach) || !maKhach.Equals(me, StringComparison.OrdinalIgnoreCase)) return false;
            // Expiry is inclusive: with stored day X, nay on day X passes and day X+1 fails; a
            // missing or unparsable date fails.
            if (!d.TryGetValue(VeNgu1.Tieu2, out var diRaw) ||
                !DateTime.TryParseExact(diRaw, VeNgu1.Tieu3, CultureInfo.InvariantCulture, DateTimeStyles.None, out var di) ||
                nay.Date > di.Date) return false;

            if (plugin != null)
            {
                var dung = false;
                // When a plugin is asked for, the wildcard entry or a case-insensitive match is
                // required; a missing list fails.
                if (d.TryGetValue(VeNgu1.Tieu4, out var pl))
                    foreach (var p in pl.Split(','))
                        if (p == VeNgu2.Tieu1 || p.Equals(plugin, StringComparison.OrdinalIgnoreCase)) { dung = true; break; }
                if (!dung) return false;
            }

            if (ngayRaDoi != null)
            {
                // When a release date is given, it must not be later than the stored date; a
                // missing or unparsable stored date fails.
                if (!d.TryGetValue(VeNgu1.Tieu5, out var ddRaw) ||
                    !DateTime.TryParseExact(ddRaw, VeNgu1.Tieu3, CultureInfo.InvariantCulture, DateTimeStyles.None, out var dd) ||
                    ngayRaDoi.Value.Date > dd.Date) return false;
            }

            return true;
        }

        /// <summary>Các vân tay của máy này: thẻ v2 trước, rồi thẻ v1 nếu khác.</summary>
        internal static List<string> VanTayMayNay()
        {
            var ds = new List<string>(2);
            // Off Windows the list stays empty, so DongY refuses.
            if (!OperatingSystem.IsWindows()) return ds;

            var khungKV = DocRegistry(VeNgu2.Tieu52, VeNgu2.Tieu53);
            var haShen = DocRegistry(VeNgu2.Tieu54, VeNgu2.Tieu55) + VeNgu2.Tieu18 + DocRegistry(VeNgu2.Tieu54, VeNgu2.Tieu56);

            // Both tags share khungKV and haShen; v2 adds the board identifier from Mach, while v1
            // uses thung.
            var caHai = VanTay2(khungKV, Mach(DocBangSmbios(), DocRegistry(VeNgu2.Tieu57, VeNgu2.Tieu58), DocRegistry(VeNgu2.Tieu57, VeNgu2.Tieu59)), haShen);
            var thung = DocRegistry(VeNgu2.Tieu61, VeNgu2.Tieu62);
            // When the preferred registry value is empty, v1 falls back to three values from
            // another key, joined.
            if (thung.Length == 0)
                thung = DocRegistry(VeNgu2.Tieu57, VeNgu2.Tieu58) + VeNgu2.Tieu18 + DocRegistry(VeNgu2.Tieu57, VeNgu2.Tieu59) + VeNgu2.Tieu18 + DocRegistry(VeNgu2.Tieu57, VeNgu2.Tieu60);
            var mot = VanTay(khungKV, thung, haShen);
            // v2 is added first and v1 only if non-null and different, so the list holds zero, one
            // or two entries; a blank khungKV makes both null.
            if (caHai != null) ds.Add(caHai);
            if (mot != null && mot != caHai) ds.Add(mot);
            return ds;
        }

        /// <summary>Vân tay thẻ v1.</summary>
        internal static string? VanTay(string? khung, string? thung, string? hanSin)
        {
            // The tag prefix and the three parts are joined with newlines and hashed by Vet; a
            // blank khung yields null.
            return Vet(khung, VeNgu2.Tieu9 + khung + '\n' + thung + '\n' + hanSin);
        }

        /// <summary>Vân tay thẻ v2, có mã bo mạch.</summary>
        internal static string? VanTay2(string? khung, string? thung, string? hanSin)
        {
            return Vet(khung, VeNgu2.Tieu10 + khung + '\n' + thung + '\n' + hanSin);
        }

        /// <summary>Đọc bảng SMBIOS thô của máy ('RSMB').</summary>
        private static byte[]? DocBangSmbios()
        {
            try
            {
                // Sizes under 8 bytes or over 1 MiB are refused, and the second call must report
                // the same size, otherwise the table counts as unreadable.
                var kich = GetSystemFirmwareTable(1381190978u, 0, null, 0);
                if (kich < 8 || kich > 1048576) return null;
                var b = new byte[(int)kich];
                return GetSystemFirmwareTable(1381190978u, 0, b, kich) == kich ? b : null;
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Mã bo mạch từ SMBIOS: UUID của cấu trúc 1, không có thì số sê-ri hệ thống, rồi số sê-ri bo mạch (cấu trúc 2),
        /// cuối cùng là hãng và đời máy.
        /// </summary>
        internal static string? Mach(byte[]? t, string hang, string doi)
        {
            string? maTan = null, sealNum = null, sealMeo = null;
            if (t != null && t.Length >= 8)
            {
                try
                {
                    // An 8-byte header holds a 32-bit data length at offset 4; the scan stops at
                    // that length or at the array end, whichever is smaller.
                    var denCung = Math.Min((long)t.Length, 8L + BitConverter.ToUInt32(t, 4));
                    long o = 8;
                    while (o + 4 <= denCung)
                    {
                        // Each structure has a type byte and a length byte for its formatted part,
                        // followed by a string set ending in two zero bytes.
                        int ngoi = t[o], dai = t[o + 1];
                        // A length below 4 or one running past the bound means a broken table, so
                        // scanning stops with whatever was found.
                        if (dai < 4 || o + dai > denCung) break;
                        var chu = Bang(t, o + dai, denCung);
                        // String numbers are 1-based; 0 or a number beyond the set gives null.
                        string? LayChuoi(int so) => so < 1 || so > chu.Count ? null : chu[so - 1];
                        // Type 1 with at least 25 bytes holds the 16-byte UUID at offset 8 and the
                        // serial string number at offset 7; a later type 1 overwrites an earlier
                        // one.
                        if (ngoi == 1 && dai >= 25)
                        {
                            maTan = Uu(t, o + 8);
                            sealNum = LayChuoi(t[o + 7]);
                        }
                        else if (ngoi == 2 && dai >= 8 && sealMeo == null)
                        {
                            // Only the first type 2 structure's serial is kept.
                            sealMeo = LayChuoi(t[o + 7]);
                        }
                        // Type 127 marks the end of the table.
                        if (ngoi == 127) break;

                        // Skips the formatted part, walks to the double zero that ends the string
                        // set, and steps past it.
                        o += dai;
                        while (o + 1 < denCung && !(t[o] == 0 && t[o + 1] == 0)) o++;
                        o += 2;
                    }
                }
                catch (Exception) { sealMeo = null; sealNum = null; maTan = null; }
            }
            // Priority is UUID, then a usable system serial, then board serial, then registry
            // manufacturer and model; any exception while scanning clears all three and leads to
            // the last.
            if (maTan != null) return VeNgu2.Tieu16 + maTan;
            if (TotM(sealNum)) return VeNgu2.Tieu2 + sealNum!.Trim();
            if (TotM(sealMeo)) return VeNgu2.Tieu17 + sealMeo!.Trim();
            return VeNgu2.Tieu5 + hang + VeNgu2.Tieu18 + doi;
        }

        private static List<string> Bang(byte[] t, long o, long c)
        {
            var ds = new List<string>();
            long i = o;
            // Reads zero-terminated ASCII strings until an empty one (an immediate zero) or the
            // bound.
            while (i < c && t[i] != 0)
            {
                long e = i; while (e < c && t[e] != 0) e++;
                ds.Add(Encoding.ASCII.GetString(t, (int)i, (int)(e - i)));
                i = e + 1;
            }
            return ds;
        }

        private static string? Uu(byte[] t, long o)
        {
            var sb = new StringBuilder(32);
            var kq = false;
            // All 16 bytes are formatted in stored order; kq turns true once any byte differs from
            // the first.
            for (int i = 0; i < 16; i++) { if (t[o + i] != t[o]) kq = true; sb.Append(t[o + i].ToString(VeNgu1.Tieu6, CultureInfo.InvariantCulture)); }
            var s = sb.ToString();
            // A UUID with every byte the same, such as all zeros, or one equal to Tieu19 gives
            // null, so Mach falls back.
            return kq && s != VeNgu2.Tieu19 ? s : null;
        }

        /// <summary>Số sê-ri có dùng được không: đủ dài, không lặp một ký tự, không là giá trị mặc định.</summary>
        private static bool TotM(string? s)
        {
            if (s == null) return false;
            var v = s.Trim();
            if (v.Length < 4) return false;
            bool noidung = false;
            // A value made of one repeated character, like 1111, is refused.
            foreach (var c in v) if (c != v[0]) { noidung = true; break; }
            if (!noidung) return false;
            var th = v.ToLowerInvariant();
            // Substring match on the lower-cased value, so any value containing one of the listed
            // strings is refused.
            foreach (var g in new[] { "0", "o0", "none", "unknown", "default", "notappl", "whitebox", "defaultstring" })
                if (th.Contains(g)) return false;
            return true;
        }

        /// <summary>Băm SHA-256 rồi viết 16 chữ Crockford chia nhóm 4; khóa chính trống thì không có vân tay.</summary>
        private static string? Vet(string? khoa, string duLieu)
        {
            if (khoa!.Trim().Length == 0) return null;
            var h = SHA256.HashData(Encoding.UTF8.GetBytes(duLieu));
            var sb = new StringBuilder(19);
            int bit = 0, acc = 0;
            // Base32 over the first 10 hash bytes: 80 bits give exactly 16 five-bit characters.
            // After the first byte bit is 8, so one character is written from bits 7..3 and 3 bits
            // stay pending; acc keeps shifting, but only its low bits are read.
            for (int k = 0; k < 10; k++)
            {
                acc = (acc << 8) | h[k]; bit += 8;
                while (bit >= 5)
                {
                    bit -= 5;
                    // A dash goes in after every fourth character, giving XXXX-XXXX-XXXX-XXXX, 19
                    // characters.
                    if (sb.Length == 4 || sb.Length == 9 || sb.Length == 14) sb.Append('-');
                    sb.Append(VeNgu2.Tieu7[(acc >> bit) & 31]);
                }
            }
            return sb.ToString();
        }

        /// <summary>Đọc một giá trị trong HKLM (nhánh 64-bit); lỗi thì trả chuỗi trống.</summary>
        private static string DocRegistry(string duong, string ten)
        {
            if (!OperatingSystem.IsWindows()) return VeNgu2.Tieu0;
            try
            {
                // The 64-bit view gives a 32-bit process the same values; a missing key or value,
                // or any exception, gives the default.
                using var b64 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                using var kh = b64.OpenSubKey(duong);
                return kh?.GetValue(ten)?.ToString() ?? VeNgu2.Tieu0;
            }
            catch { return VeNgu2.Tieu0; }
        }

        /// <summary>Giải Base64Url nghiêm ngặt; sai dạng thì trả null.</summary>
        private static byte[]? Giai(string h)
        {
            if (h.Length == 0) return null;
            var sb = new StringBuilder(h.Length + 2);
            foreach (var c in h)
            {
                // Only the URL alphabet without padding is accepted: standard '+', '/' and '=' are
                // refused, then the string is mapped back and padded to a multiple of 4.
                if (c == '-') sb.Append('+');
                else if (c == '_') sb.Append('/');
                else if (c is '+' or '/' or '=') return null;
                else sb.Append(c);
            }
            while (sb.Length % 4 != 0) sb.Append('=');
            try
            {
                var kq = Convert.FromBase64String(sb.ToString());
                // The bytes must re-encode to exactly the input, so each byte sequence has one
                // accepted spelling. Example: QQ pads to QQ==, decodes to one byte and re-encodes
                // as QQ.
                if (Convert.ToBase64String(kq).TrimEnd('=').Replace('+', '-').Replace('/', '_') != h) return null;
                return kq;
            }
            catch (FormatException) { return null; }
        }
    }

    /// <summary>Phán quyết giấy phép: mở hay không, mã lý do, lý do và bước tiếp theo.</summary>
    public sealed class PhanQuyetGiayPhep
    {
        /// <summary>
        /// Defaults to false, while MaLyDo starts at the same code an open verdict uses; the
        /// internal setters mean only this assembly fills a verdict.
        /// </summary>
        public bool Mo { get; internal set; }
        public string MaLyDo { get; internal set; } = VeNgu2.Tieu21;
        public string LyDo { get; internal set; } = VeNgu2.Tieu0;
        public string BuocTiep { get; internal set; } = VeNgu2.Tieu0;
    }
}
