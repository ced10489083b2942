/*
 * Reads, detects, counts and writes Motorola S-record text. DocDong parses one line into a Ban
 * holding type, address, data, header bytes and checksum result, and Nhan (detection),
 * DemDongBanGhi (counting) and Doc (full import) all parse through it. Doc stores data records in
 * an AnhVanBan and keeps a Khuon list of the order of S0, data and S7 records, which XuatGiongNhap
 * replays to rebuild a file in the imported layout. Xuat, XuatChuan and XuatDiaChi write a new
 * file with S3 data records. The export methods write every line through VietBanGhi, which uses
 * TinhChecksum, the same sum DocDong checks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using ada;

namespace SolbeVel.DinhDang;

/// <summary>SREC — Motorola S-record (EXORmacs).</summary>
internal static class SRec
{
    public const string Loai = "srec";
    public const int SoDongToiThieuChuan = 6;

    // Số byte địa chỉ theo loại S0–S9 (S4 không tồn tại).
    private static readonly int[] CoDiaChi = { 2, 2, 3, 4, 0, 2, 3, 4, 3, 2 };

    /// <summary>
    /// Result of parsing one line; DocDong fills it only on success and leaves it default
    /// otherwise.
    /// </summary>
    private struct Ban
    {
        public int LoaiBanGhi;
        public int SoByteDuLieu;
        /// <summary>
        /// Index in the file of the first hex digit of the data field; Doc copies it into
        /// BanGhiDuLieu.ViTriHexDuLieu.
        /// </summary>
        public int ViTriDuLieu;
        public uint DiaChi;
        public byte[] DuLieu;
        /// <summary>
        /// Count byte followed by the big-endian address bytes; TinhChecksum sums it with the data,
        /// and XuatGiongNhap subtracts 2 from its length to get the record type 1–3 back.
        /// </summary>
        public byte[] Dau;
        /// <summary>
        /// True when the count, address, data and checksum bytes sum to 0xFF modulo 256.
        /// </summary>
        public bool DungChecksum;
    }

    /// <summary>
    /// Parses f[dau..cuoi), which callers have already trimmed, and returns null on success or an
    /// error message, so callers test for null rather than catching exceptions.
    /// </summary>
    private static string DocDong(byte[] f, int dau, int cuoi, out Ban ban)
    {
        ban = default;
        int doDai = cuoi - dau;
        // A record needs at least 'S' (83), a digit type (48–57) and two hex count digits.
        if (doDai < 4 || f[dau] != 83 || f[dau + 1] < 48 || f[dau + 1] > 57)
        {
            return alq.gi();
        }
        int loai = f[dau + 1] - 48;
        // CoDiaChi is indexed directly by the type digit 0–9; entry 4 is 0, so S4 is rejected
        // next.
        int soByteDiaChi = CoDiaChi[loai];
        if (soByteDiaChi == 0)
        {
            return alq.gJ();
        }
        int dem = VanBan.Byte(f, dau + 2);
        if (dem < 0)
        {
            return alq.fJ();
        }
        // The length must be exactly the header plus two hex digits per counted byte; e.g. count
        // 0x13 = 19 needs 4 + 38 = 42 characters.
        if (doDai != 4 + 2 * dem)
        {
            return alq.fj() + doDai + alq.fK() + dem;
        }
        // The count covers the address, the data and the checksum byte, so an S1 with count 19
        // carries 19 − 2 − 1 = 16 data bytes; a count too small for the address gives a negative
        // value and is rejected.
        int soByteDuLieu = dem - soByteDiaChi - 1;
        if (soByteDuLieu < 0)
        {
            return alq.gj();
        }
        byte[] dauBanGhi = new byte[1 + soByteDiaChi];
        dauBanGhi[0] = (byte)dem;
        // The running sum starts with the count byte, because the checksum covers it.
        int tong = dem;
        uint diaChi = 0u;
        for (int i = 0; i < soByteDiaChi; i++)
        {
            int b = VanBan.Byte(f, dau + 4 + 2 * i);
            if (b < 0)
            {
                return alq.fJ();
            }
            dauBanGhi[1 + i] = (byte)b;
            // Address bytes are big-endian: 0x12 then 0x34 builds 0x1234.
            diaChi = (diaChi << 8) | (uint)b;
            tong += b;
        }
        int viTriDuLieu = dau + 4 + 2 * soByteDiaChi;
        byte[] duLieu = new byte[soByteDuLieu];
        for (int j = 0; j < soByteDuLieu; j++)
        {
            int b = VanBan.Byte(f, viTriDuLieu + 2 * j);
            if (b < 0)
            {
                return alq.fJ();
            }
            duLieu[j] = (byte)b;
            tong += b;
        }
        // The checksum digits follow the data; the length check above guarantees they lie inside
        // the line.
        int checksum = VanBan.Byte(f, viTriDuLieu + 2 * soByteDuLieu);
        if (checksum < 0)
        {
            return alq.fJ();
        }
        // A bad checksum still yields success with DungChecksum false, so callers keep the record
        // and count the error themselves.
        ban = new Ban
        {
            LoaiBanGhi = loai,
            SoByteDuLieu = soByteDuLieu,
            ViTriDuLieu = viTriDuLieu,
            DiaChi = diaChi,
            DuLieu = duLieu,
            Dau = dauBanGhi,
            DungChecksum = ((tong + checksum) & 0xFF) == 255
        };
        return null;
    }

    /// <summary>
    /// Returns the one's complement of the low byte of the sum; e.g. bytes summing to 0x1FE give
    /// ~0x1FE &amp; 0xFF = 0x01, so count, address, data and checksum together sum to 0xFF, as
    /// DocDong expects.
    /// </summary>
    private static int TinhChecksum(byte[] dauBanGhi, byte[] duLieu)
    {
        int tong = 0;
        foreach (byte b in dauBanGhi)
        {
            tong += b;
        }

        foreach (byte b2 in duLieu)
        {
            tong += b2;
        }

        return ~tong & 0xFF;
    }

    /// <summary>
    /// Skips a BOM and leading spaces, tabs, CR and LF, then returns true only if the first line
    /// parses and its checksum is right.
    /// </summary>
    public static bool Nhan(byte[] dau)
    {
        if (dau == null)
        {
            return false;
        }
        int batDau = VanBan.SauBom(dau);
        while (batDau < dau.Length && (dau[batDau] == 32 || dau[batDau] == 9 || dau[batDau] == 13 || dau[batDau] == 10))
        {
            batDau++;
        }
        if (batDau >= dau.Length || dau[batDau] != 83)
        {
            return false;
        }
        int ketThuc = batDau;
        // The first line ends at the first CR or LF or at the end of the buffer; trailing
        // whitespace is trimmed before parsing.
        while (ketThuc < dau.Length && dau[ketThuc] != 13 && dau[ketThuc] != 10)
        {
            ketThuc++;
        }
        if (DocDong(dau, batDau, VanBan.CatKhoangTrangCuoi(dau, batDau, ketThuc), out var ban) != null)
        {
            return false;
        }
        return ban.DungChecksum;
    }

    /// <summary>
    /// Counts lines that parse as records, including ones with a bad checksum; blank and broken
    /// lines are not counted.
    /// </summary>
    public static int DemDongBanGhi(byte[] f)
    {
        int dem = 0;
        foreach (var item in VanBan.TachDong(f, VanBan.SauBom(f)))
        {
            int batDau = item.Item1;
            int ketThuc = item.Item2;
            int cuoi = VanBan.CatKhoangTrangCuoi(f, batDau, ketThuc);
            int dau = batDau;
            while (dau < cuoi && (f[dau] == 32 || f[dau] == 9))
            {
                dau++;
            }
            if (dau >= cuoi)
            {
                continue;
            }
            Ban ban;
            string loi = DocDong(f, dau, cuoi, out ban);
            if (loi == null)
            {
                dem++;
            }
        }
        return dem;
    }

    /// <summary>
    /// soDong counts every line, blank ones too, so messages quote real line numbers; broken lines
    /// are skipped, while records with a bad checksum are still used.
    /// </summary>
    public static AnhVanBan Doc(byte[] f, CachGhepVung cach = CachGhepVung.TheoNen)
    {
        AnhVanBan anhVanBan = new AnhVanBan
        {
            Loai = alq.ev(),
            FileGoc = f
        };
        // Data pieces handed to VanBan.DungAnh together with cach; records with no data bytes are
        // left out.
        List<(ulong diachi, BanGhiDuLieu banghi, int vitri, int dai, byte[] duLieu)> vung = new List<(ulong, BanGhiDuLieu, int, int, byte[])>();
        // Parse errors and checksum errors share this list, which keeps at most three line
        // messages.
        List<string> loiDong = new List<string>();
        bool coKetThuc = false;
        int soDong = 0;
        int demDuLieu = 0;
        // First line with a bad checksum, passed to VanBan.CauSaiChecksum.
        int dongSaiDau = 0;
        string canhBaoDem = null;
        foreach (var item in VanBan.TachDong(f, VanBan.SauBom(f)))
        {
            int batDau = item.Item1;
            int ketThuc = item.Item2;
            soDong++;
            int cuoi = VanBan.CatKhoangTrangCuoi(f, batDau, ketThuc);
            int dau = batDau;
            while (dau < cuoi && (f[dau] == 32 || f[dau] == 9))
            {
                dau++;
            }
            if (dau == cuoi)
            {
                continue;
            }
            Ban ban;
            string loi = DocDong(f, dau, cuoi, out ban);
            if (loi != null)
            {
                anhVanBan.SoDongHong++;
                if (loiDong.Count < 3)
                {
                    loiDong.Add(alq.fM() + soDong + alq.fm() + loi);
                }
                continue;
            }
            anhVanBan.SoDongBanGhi++;
            if (anhVanBan.SoDongBanGhi == 1)
            {
                // Line ending after the first valid record, which XuatGiongNhap reuses.
                anhVanBan.XuongDong = VanBan.XuongDongSau(f, ketThuc);
            }
            if (!ban.DungChecksum)
            {
                anhVanBan.SoDongSaiChecksum++;
                if (dongSaiDau == 0)
                {
                    dongSaiDau = soDong;
                }
                if (loiDong.Count < 3)
                {
                    loiDong.Add(alq.fM() + soDong + alq.fN());
                }
            }
            switch (ban.LoaiBanGhi)
            {
                case 0:
                    // Only the first S0 sets the title, read as Latin-1 with trailing NULs and
                    // spaces removed; every S0 is still recorded in Khuon for re-export.
                    if (anhVanBan.TieuDe.Length == 0)
                    {
                        anhVanBan.TieuDe = Encoding.Latin1.GetString(ban.DuLieu).TrimEnd('\0', ' ');
                    }
                    anhVanBan.Khuon.Add(new MucKhuon
                    {
                        Kieu = '0',
                        DiaChi = ban.DiaChi,
                        DuLieu = ban.DuLieu
                    });
                    break;
                case 1:
                case 2:
                case 3:
                    {
                        demDuLieu++;
                        // A data record after a terminator clears coKetThuc, so if no S7–S9
                        // follows the last data the missing-end note is added.
                        coKetThuc = false;
                        BanGhiDuLieu banGhiDuLieu = new BanGhiDuLieu
                        {
                            ViTriHexDuLieu = ban.ViTriDuLieu,
                            SoByte = ban.SoByteDuLieu,
                            DauBanGhi = ban.Dau,
                            ChuThuong = VanBan.CoChuThuong(f, dau, cuoi),
                            DiaChi = ban.DiaChi
                        };
                        anhVanBan.BanGhi.Add(banGhiDuLieu);
                        // Khuon entries point into BanGhi by index, so BanGhi must only grow while
                        // Khuon is being built.
                        anhVanBan.Khuon.Add(new MucKhuon
                        {
                            Kieu = 'd',
                            ChiSo = anhVanBan.BanGhi.Count - 1
                        });
                        if (ban.SoByteDuLieu > 0)
                        {
                            vung.Add((ban.DiaChi, banGhiDuLieu, 0, ban.SoByteDuLieu, ban.DuLieu));
                        }
                        break;
                    }
                case 5:
                case 6:
                    // In S5/S6 the address field holds a record count; it is compared with the
                    // data records since the last terminator, and only the first mismatch is
                    // reported.
                    if (canhBaoDem == null && ban.DiaChi != (uint)demDuLieu)
                    {
                        canhBaoDem = alq.gK() + soDong + alq.gk() + ban.DiaChi + alq.gL() + demDuLieu + alq.gl();
                    }
                    break;
                case 7:
                case 8:
                case 9:
                    coKetThuc = true;
                    // Resetting the count makes an S5/S6 after a terminator check only the records
                    // that follow it.
                    demDuLieu = 0;
                    // Only S7 is kept in Khuon, so re-export writes S7 but never S8 or S9.
                    if (ban.LoaiBanGhi == 7)
                    {
                        anhVanBan.Khuon.Add(new MucKhuon
                        {
                            Kieu = '7'
                        });
                    }
                    break;
                default:
                    break;
            }
        }
        VanBan.DungAnh(anhVanBan, vung, cach);
        // Each Insert(0) puts its note ahead of the previous one, so the final order is count
        // warning, broken lines, checksum errors, any notes already present, then line details and
        // the missing-end note.
        if (anhVanBan.SoDongSaiChecksum > 0)
        {
            anhVanBan.GhiChu.Insert(0, alq.cA() + anhVanBan.SoDongSaiChecksum + alq.fn() + VanBan.CauSaiChecksum(anhVanBan.SoDongSaiChecksum, dongSaiDau));
        }
        if (anhVanBan.SoDongHong > 0)
        {
            anhVanBan.GhiChu.Insert(0, alq.cA() + anhVanBan.SoDongHong + alq.gM());
        }
        if (canhBaoDem != null)
        {
            anhVanBan.GhiChu.Insert(0, canhBaoDem);
        }
        if (loiDong.Count > 0)
        {
            anhVanBan.GhiChu.Add(alq.fP() + string.Join(alq.H(), loiDong));
        }
        if (!coKetThuc)
        {
            anhVanBan.GhiChu.Add(alq.gm());
        }
        return anhVanBan;
    }

    public static KetQuaGhi Ghi(AnhVanBan goc, byte[] anhMoi)
    {
        // VanBan.Ghi receives TinhChecksum to compute each record's checksum.
        return VanBan.Ghi(goc, anhMoi, TinhChecksum);
    }

    /// <summary>
    /// Writes all S0 records first, then the data records in their original order, shifted by
    /// offset and filled from anhMoi, then S7 if one was read; S5/S6 are not written.
    /// </summary>
    public static KetQuaGhi XuatGiongNhap(AnhVanBan goc, byte[] anhMoi, uint offset = 0u, long? tu = null, long? den = null)
    {
        KetQuaGhi ketQuaGhi = VanBan.BatDauGiongNhap(goc, anhMoi, tu, den);
        using MemoryStream memoryStream = new MemoryStream();
        string xuongDong = goc.XuongDong;
        foreach (MucKhuon khuon in goc.Khuon)
        {
            if (khuon.Kieu == '0')
            {
                VietBanGhi(memoryStream, 0, khuon.DiaChi, khuon.DuLieu, xuongDong);
            }
        }
        foreach (MucKhuon khuon2 in goc.Khuon)
        {
            if (khuon2.Kieu != 'd')
            {
                continue;
            }
            BanGhiDuLieu banGhiDuLieu = goc.BanGhi[khuon2.ChiSo];
            ulong diaChi = banGhiDuLieu.DiaChi + offset;
            // Checks the address of the last byte, and a record with no data counts as one byte;
            // e.g. 0xFFFFFFF0 with 16 bytes ends at 0xFFFFFFFF and passes, while 17 bytes fail.
            if (diaChi + (ulong)Math.Max(banGhiDuLieu.SoByte, 1) - 1 > 4294967295UL)
            {
                throw new LoiDinhDang(alq.fq() + banGhiDuLieu.DiaChi.ToString(alq.Q()) + alq.gN());
            }
            // Header length minus 2 restores the type: 3 bytes → S1, 4 → S2, 5 → S3.
            int loai = banGhiDuLieu.DauBanGhi.Length - 2;
            // If the shifted address no longer fits the original width, the record becomes S3;
            // e.g. an S1 at 0xFFF0 with offset 0x100 gives 0x100F0 ≥ 1 << 16.
            if (diaChi >= (ulong)(1L << 8 * (loai + 1)))
            {
                loai = 3;
            }
            VietBanGhi(memoryStream, loai, (uint)diaChi, VanBan.DuLieuMoi(banGhiDuLieu, anhMoi), xuongDong);
        }
        if (goc.Khuon.Exists((MucKhuon m) => m.Kieu == '7'))
        {
            VietBanGhi(memoryStream, 7, 0u, [], xuongDong);
        }
        ketQuaGhi.NoiDung = memoryStream.ToArray();
        return ketQuaGhi;
    }

    /// <summary>
    /// Writes an optional S0 title, then S3 data records with 4-byte addresses, then S7.
    /// </summary>
    public static byte[] Xuat(byte[] anh, uint diaChiNen, int moiDong = 32, string tieuDe = "", (long dau, long dai)[] khoang = null)
    {
        // 250 data bytes plus 4 address bytes and the checksum give the largest count byte, 255.
        if (moiDong < 1 || moiDong > 250)
        {
            throw new ArgumentOutOfRangeException(alq.fr());
        }
        // Base plus length may reach 2^32 exactly, so the last byte is at most 0xFFFFFFFF.
        if (diaChiNen + anh.LongLength > 4294967296L)
        {
            throw new LoiDinhDang(alq.gn());
        }
        using MemoryStream memoryStream = new MemoryStream();
        if (!string.IsNullOrEmpty(tieuDe))
        {
            byte[] bytes = Encoding.Latin1.GetBytes(tieuDe);
            // The title is cut to 252 bytes so that 2 address bytes, 252 data bytes and the
            // checksum fit in a count of 255.
            VietBanGhi(memoryStream, 0, 0u, (bytes.Length > 252) ? bytes.AsSpan(0, 252).ToArray() : bytes, alq.CT());
        }
        // Without ranges the whole image is one range starting at 0; each range is split into
        // lines of at most moiDong bytes, addressed as diaChiNen plus the position in anh.
        foreach (var k in khoang ?? new (long, long)[1] { (0L, (long)anh.Length) })
        {
            long viTri = k.dau;
            long het = k.dau + k.dai;
            while (viTri < het)
            {
                int soByte = (int)Math.Min(moiDong, het - viTri);
                byte[] dong = new byte[soByte];
                Buffer.BlockCopy(anh, (int)viTri, dong, 0, soByte);
                VietBanGhi(memoryStream, 3, diaChiNen + (uint)viTri, dong, alq.CT());
                viTri += soByte;
            }
        }
        VietBanGhi(memoryStream, 7, 0u, [], alq.CT());
        return memoryStream.ToArray();
    }

    public static byte[] XuatChuan(byte[] anh, uint nenCpu, uint offset = 0u, long? tu = null, long? den = null)
    {
        var (dau, dai) = VanBan.KhoangXuat(anh.Length, tu, den);
        // The start address is offset when non-zero, otherwise the CPU base plus the slice start,
        // e.g. 0x8000 + 0x100 = 0x8100.
        return XuatDiaChi(anh, dau, dai, (ulong)(offset != 0 ? offset : nenCpu + dau));
    }

    /// <summary>
    /// Copies anh[dau..dau+dai) into a new array so Xuat addresses it from diaChiDau, writing 32
    /// bytes per line with no ranges.
    /// </summary>
    public static byte[] XuatDiaChi(byte[] anh, long dau, long dai, ulong diaChiDau)
    {
        if (anh == null)
        {
            throw new ArgumentNullException(alq.Fm());
        }
        if (dau < 0 || dai <= 0 || dau + dai > anh.LongLength)
        {
            throw new ArgumentOutOfRangeException(alq.fs());
        }
        // E.g. diaChiDau 0xFFFFFF00 with dai 0x100 ends at 0xFFFFFFFF and is accepted.
        if (diaChiDau + (ulong)dai > 4294967296UL)
        {
            throw new LoiDinhDang(alq.fT() + diaChiDau.ToString(alq.Q()) + alq.gO());
        }
        byte[] anh2 = new byte[dai];
        Buffer.BlockCopy(anh, (int)dau, anh2, 0, (int)dai);
        return Xuat(anh2, (uint)diaChiDau, 32, alq.F(), null);
    }

    /// <summary>
    /// soByteDiaChi acts as the record type: it picks the address width from CoDiaChi and becomes
    /// the digit after 'S'.
    /// </summary>
    private static void VietBanGhi(Stream stream, int soByteDiaChi, uint diaChi, byte[] duLieu, string xuongDong = "\r\n")
    {
        int soByte = CoDiaChi[soByteDiaChi];
        byte[] dauBanGhi = new byte[1 + soByte];
        dauBanGhi[0] = (byte)(soByte + duLieu.Length + 1);
        for (int i = 0; i < soByte; i++)
        {
            // Big-endian: with 4 address bytes the first one written is diaChi >> 24.
            dauBanGhi[1 + i] = (byte)(diaChi >> 8 * (soByte - 1 - i));
        }
        // Room for 'S', the type digit, two hex digits for each count, address, data and checksum
        // byte, and the line ending.
        byte[] dong = new byte[4 + 2 * (soByte + duLieu.Length + 1) + xuongDong.Length];
        int viTri = 0;
        dong[viTri++] = 83;
        dong[viTri++] = (byte)(48 + soByteDiaChi);
        foreach (byte b in dauBanGhi)
        {
            VanBan.VietHex(dong, viTri, b, dauThuong: false);
            viTri += 2;
        }
        foreach (byte b2 in duLieu)
        {
            VanBan.VietHex(dong, viTri, b2, dauThuong: false);
            viTri += 2;
        }
        // E.g. an S7 with no data has count 5 and address 0, so the sum is 5 and the checksum
        // 0xFA, giving "S70500000000FA".
        VanBan.VietHex(dong, viTri, TinhChecksum(dauBanGhi, duLieu), dauThuong: false);
        viTri += 2;
        // Each character of the line ending is stored as one byte.
        foreach (char c in xuongDong)
        {
            dong[viTri++] = (byte)c;
        }
        stream.Write(dong, 0, viTri);
    }
}
