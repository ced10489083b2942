using System.Text;
using SolbeVel.DinhDang;

namespace SolbeVel.Services;

/// <summary>
/// Đọc tệp lưu trữ RAR 4.x và RAR5: liệt kê các mục và giải một mục (lưu thẳng hoặc nén qua
/// <see cref="GiaiNenRar"/>).
/// </summary>
internal static class DocRar
{
    static readonly byte[] Ky4 = { 0x52, 0x61, 0x72, 0x21, 0x1A, 0x07, 0x00 };
    static readonly byte[] Ky5 = { 0x52, 0x61, 0x72, 0x21, 0x1A, 0x07, 0x01, 0x00 };

    /// <summary>
    /// PhuongPhap of a stored entry. RAR4 stores METHOD as is (0x30 stored, 0x31..0x35
    /// compressed); RAR5 method m (0 stored, 1..5 compressed) is kept as 0x30 + m, so both
    /// formats share one value for "stored".
    /// </summary>
    const int LUU_THANG = 0x30;

    /// <summary>RAR5 limits a header to 2 MB.</summary>
    const int DAU5_TOI_DA = 2 << 20;

    static readonly UTF8Encoding Utf8Chat = new(false, true);

    /// <summary>Liệt kê các mục của tệp RAR ở <paramref name="duongDan"/>.</summary>
    public static List<MucRar> LietKe(string duongDan) => LietKe(File.ReadAllBytes(duongDan));

    /// <summary>Liệt kê các mục (tệp và thư mục) của tệp RAR. Sai định dạng ném <see cref="LoiDinhDang"/>.</summary>
    public static List<MucRar> LietKe(byte[] tep)
    {
        if (BatDauBang(tep, Ky5)) return LietKe5(tep);
        if (BatDauBang(tep, Ky4)) return LietKe4(tep);
        throw new LoiDinhDang("Not a RAR archive: the RAR signature is missing at the start of the file.");
    }

    /// <summary>
    /// Giải mục <paramref name="m"/> của tệp <paramref name="tep"/>. The entry is found again by its
    /// data offset, so the record may come from an earlier listing of the same bytes.
    /// </summary>
    public static byte[] Giai(byte[] tep, MucRar m)
    {
        var ds = LietKe(tep);
        int chiSo = ds.FindIndex(x => x.ViTri == m.ViTri);
        if (chiSo < 0) throw new LoiDinhDang("RAR entry " + m.Ten + " is not in this archive.");
        m = ds[chiSo];
        KiemGiaiDuoc(m);

        byte[] kq;
        if (m.PhuongPhap == LUU_THANG)
        {
            if (m.CoGiaiNen >= 0 && m.CoGiaiNen != m.CoNen)
                throw new LoiDinhDang("RAR entry " + m.Ten + " is stored, but its packed size " + m.CoNen + " differs from its size " + m.CoGiaiNen + ".");
            kq = LayNen(tep, m);
        }
        else
        {
            // A solid entry continues the window of the compressed entries before it, so the chain
            // is decoded from its last non-solid entry. Stored entries and directories never enter
            // the window and are passed over.
            int dau = chiSo;
            if (m.Solid)
                for (int i = chiSo - 1; i >= 0; i--)
                {
                    if (!CoNenDuLieu(ds[i])) continue;
                    dau = i;
                    if (!ds[i].Solid) break;
                }
            var chuoi = new List<MucRar>();
            for (int i = dau; i <= chiSo; i++) if (CoNenDuLieu(ds[i])) chuoi.Add(ds[i]);

            long tuDien = 0, tongRa = 0;
            foreach (var c in chuoi)
            {
                KiemGiaiDuoc(c);
                tuDien = Math.Max(tuDien, c.TuDien);
                // An unknown size (-1) lets the dictionary alone set the window.
                tongRa = tongRa < 0 || c.CoGiaiNen < 0 ? -1 : tongRa + c.CoGiaiNen;
            }
            var giai = new GiaiNenRar(tuDien, tongRa < 0 ? tuDien : tongRa);
            kq = Array.Empty<byte>();
            for (int i = 0; i < chuoi.Count; i++)
                kq = giai.Bung(LayNen(tep, chuoi[i]), chuoi[i], i > 0);
        }

        if (m.Crc is uint crc && Crc32.Tinh(kq, 0, kq.Length) != crc)
            throw new LoiDinhDang("RAR entry " + m.Ten + " fails its CRC check: the data is damaged.");
        return kq;
    }

    static bool CoNenDuLieu(MucRar m) => !m.LaThuMuc && m.PhuongPhap != LUU_THANG;

    static void KiemGiaiDuoc(MucRar m)
    {
        if (m.LaThuMuc) throw new LoiDinhDang("RAR entry " + m.Ten + " is a directory and has no data.");
        if (m.MaHoa) throw new LoiDinhDang("RAR entry " + m.Ten + " is encrypted; MIROVIA Tune cannot open password-protected archives.");
        if (m.NhieuPhan) throw new LoiDinhDang("RAR entry " + m.Ten + " is split across volumes; MIROVIA Tune reads single-volume archives only.");
        if (m.PhuongPhap == LUU_THANG) return;
        if (m.PhuongPhap < LUU_THANG || m.PhuongPhap > 0x35)
            throw new LoiDinhDang("RAR entry " + m.Ten + " uses unknown compression method " + m.PhuongPhap + ".");
        // GiaiNenRar decodes the RAR 2.9 stream (versions 29 and 36) and RAR5 versions 0 and 1.
        bool duoc = m.Rar5 ? m.PhienBan is 0 or 1 : m.PhienBan is 29 or 36;
        if (!duoc)
            throw new LoiDinhDang("RAR entry " + m.Ten + " uses compression version " + m.PhienBan + ", which MIROVIA Tune cannot decode.");
    }

    static byte[] LayNen(byte[] tep, MucRar m)
    {
        var b = new byte[m.CoNen];
        Buffer.BlockCopy(tep, (int)m.ViTri, b, 0, b.Length);
        return b;
    }

    // =================================================================
    //  RAR 4.x
    // =================================================================

    static List<MucRar> LietKe4(byte[] t)
    {
        var ds = new List<MucRar>();
        long p = Ky4.Length;
        // An archive without an end block simply stops at the end of the file.
        while (p + 7 <= t.Length)
        {
            int vt = (int)p;
            int crc = U16(t, vt), loai = t[vt + 2], co = U16(t, vt + 3), dai = U16(t, vt + 5);
            if (dai < 7 || vt + dai > t.Length || ((co & 0x8000) != 0 && dai < 11))
                throw new LoiDinhDang("RAR header at offset " + vt + " is truncated or damaged.");
            // Only the block types read here are checked; old comment and sub blocks are skipped.
            if (loai is 0x73 or 0x74 or 0x7A or 0x7B && (Crc32.Tinh(t, vt + 2, dai - 2) & 0xFFFF) != crc)
                throw new LoiDinhDang("RAR header at offset " + vt + " fails its CRC check: the archive is damaged.");

            long them = (co & 0x8000) != 0 ? U32(t, vt + 7) : 0;
            if (loai == 0x73 && (co & 0x0080) != 0)
                throw new LoiDinhDang("RAR archive has encrypted headers; MIROVIA Tune cannot open password-protected archives.");
            if (loai == 0x74)
            {
                var m = DocMuc4(t, vt, co, dai);
                ds.Add(m);
                them = m.CoNen;
            }
            else if (loai == 0x7B) break;
            p += dai + them;
            if (p > t.Length) throw new LoiDinhDang("RAR block at offset " + vt + " runs past the end of the file.");
        }
        return ds;
    }

    static MucRar DocMuc4(byte[] t, int vt, int co, int dai)
    {
        int het = vt + dai, q = vt + 7;
        if (dai < 32) throw new LoiDinhDang("RAR file header at offset " + vt + " is too short.");
        ulong nen = U32(t, q), giai = U32(t, q + 4);
        uint crc = U32(t, q + 9);
        int phienBan = t[q + 17], phuongPhap = t[q + 18], tenDai = U16(t, q + 19);
        // HOST_OS (q+8), FTIME (q+13) and ATTR (q+21) are not needed.
        q += 25;
        if ((co & 0x100) != 0)
        {
            if (q + 8 > het) throw new LoiDinhDang("RAR file header at offset " + vt + " is too short.");
            nen |= (ulong)U32(t, q) << 32;
            giai |= (ulong)U32(t, q + 4) << 32;
            q += 8;
        }
        // SALT (8 bytes when 0x400) and EXT_TIME (when 0x1000) follow the name; HEAD_SIZE skips them.
        if (q + tenDai + ((co & 0x400) != 0 ? 8 : 0) > het)
            throw new LoiDinhDang("RAR file header at offset " + vt + " is too short for its name.");
        if (nen > int.MaxValue) throw new LoiDinhDang("RAR file header at offset " + vt + " declares packed size " + nen + ", larger than the file.");

        int tuDien = (co >> 5) & 7;
        var m = new MucRar
        {
            Ten = (co & 0x200) != 0 ? TenUnicode4(t, q, tenDai) : TenThuong(t, q, tenDai),
            CoNen = (long)nen,
            // All ones (with the high fields) means the size was unknown when archived: -1.
            CoGiaiNen = (long)giai,
            LaThuMuc = tuDien == 7,
            MaHoa = (co & 0x04) != 0,
            NhieuPhan = (co & 0x03) != 0,
            Solid = (co & 0x10) != 0,
            Crc = crc,
            ViTri = het,
            Rar5 = false,
            PhienBan = phienBan,
            PhuongPhap = phuongPhap,
            TuDien = tuDien == 7 ? 0 : 0x10000L << tuDien,
        };
        if (m.ViTri + m.CoNen > t.Length) throw new LoiDinhDang("RAR entry " + m.Ten + " runs past the end of the file.");
        return m;
    }

    /// <summary>A name without the unicode flag: UTF-8 when it decodes as such, otherwise Latin-1.</summary>
    static string TenThuong(byte[] t, int q, int dai)
    {
        try { return Utf8Chat.GetString(t, q, dai); }
        catch (DecoderFallbackException) { return Encoding.Latin1.GetString(t, q, dai); }
    }

    /// <summary>
    /// RAR4 unicode name: an 8-bit name, a zero byte, then the encoded UTF-16 name. Without the
    /// zero byte the whole field is UTF-8. The encoded part starts with a high byte, then flag
    /// bytes each carrying four 2-bit codes: 0 = low byte (high 0), 1 = low byte with the stored
    /// high byte, 2 = both bytes, 3 = a run taken from the 8-bit name (0x80 in the count byte
    /// adds a correction byte to each character and uses the stored high byte).
    /// </summary>
    static string TenUnicode4(byte[] t, int q, int dai)
    {
        int het = q + dai;
        int z = Array.IndexOf(t, (byte)0, q, dai);
        if (z < 0) return Utf8Chat.GetString(t, q, dai);
        int tenDai = z - q, e = z + 1;
        if (e >= het) return Encoding.Latin1.GetString(t, q, tenDai);

        var sb = new StringBuilder();
        int cao = t[e++] << 8;
        int co = 0, conBit = 0;
        while (e < het)
        {
            if (conBit == 0) { co = t[e++]; conBit = 8; if (e >= het) break; }
            switch (co >> 6)
            {
                case 0: sb.Append((char)t[e++]); break;
                case 1: sb.Append((char)(cao | t[e++])); break;
                case 2:
                    if (e + 1 >= het) return sb.ToString();
                    sb.Append((char)(t[e] | t[e + 1] << 8)); e += 2;
                    break;
                default:
                    int n = t[e++];
                    if ((n & 0x80) != 0)
                    {
                        if (e >= het) return sb.ToString();
                        int sua = t[e++];
                        for (n = (n & 0x7F) + 2; n > 0 && sb.Length < tenDai; n--)
                            sb.Append((char)(cao | ((t[q + sb.Length] + sua) & 0xFF)));
                    }
                    else
                        for (n += 2; n > 0 && sb.Length < tenDai; n--)
                            sb.Append((char)t[q + sb.Length]);
                    break;
            }
            co = (co << 2) & 0xFF; conBit -= 2;
        }
        return sb.ToString();
    }

    // =================================================================
    //  RAR5
    // =================================================================

    static List<MucRar> LietKe5(byte[] t)
    {
        var ds = new List<MucRar>();
        long p = Ky5.Length;
        while (p < t.Length)
        {
            int vt = (int)p;
            if (vt + 5 > t.Length) throw new LoiDinhDang("RAR5 header at offset " + vt + " is truncated.");
            uint crc = U32(t, vt);
            int q = vt + 4;
            ulong coDau = Vint(t, ref q, t.Length, vt);
            if (coDau == 0 || coDau > DAU5_TOI_DA || q + (long)coDau > t.Length)
                throw new LoiDinhDang("RAR5 header at offset " + vt + " is truncated or damaged.");
            int het = q + (int)coDau;
            if (Crc32.Tinh(t, vt + 4, het - vt - 4) != crc)
                throw new LoiDinhDang("RAR5 header at offset " + vt + " fails its CRC check: the archive is damaged.");

            ulong loai = Vint(t, ref q, het, vt), co = Vint(t, ref q, het, vt);
            ulong phu = (co & 0x1) != 0 ? Vint(t, ref q, het, vt) : 0;
            ulong duLieu = (co & 0x2) != 0 ? Vint(t, ref q, het, vt) : 0;
            if (phu > (ulong)(het - q) || duLieu > int.MaxValue)
                throw new LoiDinhDang("RAR5 header at offset " + vt + " is damaged.");

            if (loai == 4)
                throw new LoiDinhDang("RAR5 archive is encrypted; MIROVIA Tune cannot open password-protected archives.");
            if (loai == 2)
                ds.Add(DocMuc5(t, vt, q, het, (int)phu, co, (long)duLieu));
            else if (loai == 5) break;
            // Main (1) and service (3) headers carry nothing an entry needs.
            p = het + (long)duLieu;
            if (p > t.Length) throw new LoiDinhDang("RAR5 block at offset " + vt + " runs past the end of the file.");
        }
        return ds;
    }

    static MucRar DocMuc5(byte[] t, int vt, int q, int het, int phu, ulong coDau, long duLieu)
    {
        int hetTruong = het - phu;
        ulong co = Vint(t, ref q, hetTruong, vt);
        ulong giai = Vint(t, ref q, hetTruong, vt);
        Vint(t, ref q, hetTruong, vt);                      // attributes
        if ((co & 0x2) != 0) q += 4;                        // mtime
        uint? crc = null;
        if ((co & 0x4) != 0)
        {
            if (q + 4 > hetTruong) throw new LoiDinhDang("RAR5 file header at offset " + vt + " is too short.");
            crc = U32(t, q); q += 4;
        }
        ulong nenTin = Vint(t, ref q, hetTruong, vt);
        Vint(t, ref q, hetTruong, vt);                      // host OS
        ulong tenDai = Vint(t, ref q, hetTruong, vt);
        if (q > hetTruong || tenDai > (ulong)(hetTruong - q))
            throw new LoiDinhDang("RAR5 file header at offset " + vt + " is too short for its name.");
        string ten;
        try { ten = Utf8Chat.GetString(t, q, (int)tenDai); }
        catch (DecoderFallbackException) { throw new LoiDinhDang("RAR5 file header at offset " + vt + " has a name that is not UTF-8."); }

        // Extra area: records of size (from the type field on), type and data.
        bool maHoa = false;
        int x = hetTruong;
        while (x < het)
        {
            ulong co1 = Vint(t, ref x, het, vt);
            if (co1 == 0 || co1 > (ulong)(het - x)) throw new LoiDinhDang("RAR5 file header at offset " + vt + " has a damaged extra record.");
            int hetBan = x + (int)co1;
            if (Vint(t, ref x, hetBan, vt) == 1) maHoa = true;
            x = hetBan;
        }

        int phienBan = (int)(nenTin & 0x3F);
        int n = (int)((nenTin >> 10) & 0x1F);
        long tuDien = 0x20000L << n;
        // Version 1 streams add a fraction of 1/32 steps (bits 15-19) to the dictionary size.
        if (phienBan == 1) tuDien += (tuDien >> 5) * (long)((nenTin >> 15) & 0x1F);

        var m = new MucRar
        {
            Ten = ten,
            CoNen = duLieu,
            // Unknown unpacked size (file flag 0x8) is kept as -1, as GiaiNenRar expects.
            CoGiaiNen = (co & 0x8) != 0 ? -1 : giai > long.MaxValue ? throw new LoiDinhDang("RAR5 entry " + ten + " declares a size that is too large.") : (long)giai,
            LaThuMuc = (co & 0x1) != 0,
            MaHoa = maHoa,
            NhieuPhan = (coDau & 0x18) != 0,
            Solid = (nenTin & 0x40) != 0,
            Crc = crc,
            ViTri = het,
            Rar5 = true,
            PhienBan = phienBan,
            PhuongPhap = LUU_THANG + (int)((nenTin >> 7) & 7),
            TuDien = tuDien,
        };
        return m;
    }

    /// <summary>RAR5 variable-length integer: 7 bits per byte, low bits first, high bit = more.</summary>
    static ulong Vint(byte[] t, ref int q, int het, int vt)
    {
        ulong v = 0;
        for (int dich = 0; dich < 64; dich += 7)
        {
            if (q >= het) break;
            byte b = t[q++];
            v |= (ulong)(b & 0x7F) << dich;
            if ((b & 0x80) == 0) return v;
        }
        throw new LoiDinhDang("RAR5 header at offset " + vt + " has a damaged number field.");
    }

    // ---------- Helpers ----------
    static bool BatDauBang(byte[] t, byte[] ky)
    {
        if (t.Length < ky.Length) return false;
        for (int i = 0; i < ky.Length; i++) if (t[i] != ky[i]) return false;
        return true;
    }

    static int U16(byte[] t, int i) => t[i] | t[i + 1] << 8;
    static uint U32(byte[] t, int i) => (uint)(t[i] | t[i + 1] << 8 | t[i + 2] << 16 | t[i + 3] << 24);
}
