/*
 * Reads, checks and writes Intel HEX text held as bytes. Each read-side method splits the input
 * into lines with VanBan.TachDong, trims trailing and leading blanks, and parses each line with
 * ChiTiet. Doc builds an AnhVanBan that holds the data and extension records, a layout list Khuon
 * ('r' junk, 'd' data, 'x' extension) and counts of bad lines, then hands the collected data to
 * VanBan.DungAnh. XuatGiongNhap replays that layout against a changed image, while Xuat,
 * XuatDiaChi and XuatChuan lay out fresh records. GhiBanGhi and TongChung produce the same
 * checksum that ChiTiet verifies.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace SolbeVel.DinhDang;

/// <summary>
/// Intel HEX: bản ghi <c>:LLAAAATT[dữ liệu][CS]</c>. Loại 00 (dữ liệu) là BanGhiDuLieu, loại 01 kết thúc,
/// loại 02/04 (mở rộng địa chỉ) là BanGhiMoRong.
/// </summary>
internal static class IntelHex
{
    internal const string Loai = "ihex";

    /// <summary>
    /// Phân tích một bản ghi (:LLAAAATT[DL][CS]) trong khoảng [b,c) (đã CatKhoangTrangCuoi). Trả câu lỗi (null = hợp lệ), ra r = các trường của bản ghi.
    /// </summary>
    private static string ChiTiet(byte[] f, int b, int c, out Ban r)
    {
        r = default;
        // The shortest record is 11 characters: the colon, 8 header hex digits and 2 checksum
        // digits. VanBan.Byte reads two hex digits and gives a negative value when they are not
        // valid.
        int d = c - b;
        if (d < 11 || f[b] != 58) return ada.alq.fi();
        int ll = VanBan.Byte(f, b + 1), at = VanBan.Byte(f, b + 3), aaaa = VanBan.Byte(f, b + 5), tt = VanBan.Byte(f, b + 7);
        if (ll < 0 || at < 0 || aaaa < 0 || tt < 0) return ada.alq.fJ();
        // The line length must match LL exactly. For example, LL = 0x10 requires d = 43.
        if (d != 11 + 2 * ll) return ada.alq.fj() + d + ada.alq.fK() + ll;
        var doan = new byte[ll];
        // The sum covers the four header bytes and the data bytes. The record is valid when this
        // sum plus the checksum byte has a low byte of 0.
        int tong = ll + at + aaaa + tt;
        for (int i = 0; i < ll; i++)
        {
            int t = VanBan.Byte(f, b + 9 + 2 * i);
            if (t < 0) return ada.alq.fJ();
            doan[i] = (byte)t;
            tong += t;
        }
        int cs = VanBan.Byte(f, b + 9 + 2 * ll);
        if (cs < 0) return ada.alq.fJ();
        // A wrong checksum does not count as a parse error. It only clears DungChecksum, so each
        // caller decides how to treat it. ViTriDuLieu is the offset of the first data hex digit in
        // the file.
        r = new Ban { LoaiBanGhi = tt, Dai = ll, DiaChi = at << 8 | aaaa, ViTriDuLieu = b + 9, DuLieu = doan, Dau = [(byte)ll, (byte)at, (byte)aaaa, (byte)tt],
            DungChecksum = ((tong + cs) & 0xFF) == 0 };
        return null;
    }

    /// <summary>
    /// Returns the two's complement of the byte sum. For the end record 00 00 00 01 the sum is 1,
    /// and (-1) &amp; 0xFF gives 0xFF.
    /// </summary>
    private static int TongChung(byte[] dau, byte[] duLieu)
    {
        int tong = 0;
        foreach (byte x in dau) tong += x;
        foreach (byte x in duLieu) tong += x;
        return (-tong) & 0xFF;
    }

    /// <summary>Có phải HEX thật: có ít nhất một dòng đúng cú pháp bản ghi và đúng checksum.</summary>
    internal static bool Nhan(byte[] dau)
    {
        if (dau == null) return false;
        foreach (var (b, c) in VanBan.TachDong(dau, VanBan.SauBom(dau)))
        {
            int like = VanBan.CatKhoangTrangCuoi(dau, b, c), j = b;
            while (j < like && (dau[j] == ' ' || dau[j] == '\t')) j++;
            // Returns true at the first line that starts with ':' after leading blanks, parses,
            // and passes its checksum.
            if (j < like && dau[j] == 0x3A && ChiTiet(dau, j, like, out var ban) == null && ban.DungChecksum) return true;
        }
        return false;
    }

    /// <summary>
    /// Đúng khuôn chuẩn: có bản ghi hợp lệ (bản ghi 02/04 phải dài 2) và sau bản ghi hợp lệ đầu tiên không còn dòng hỏng; dòng trắng bỏ qua.
    /// </summary>
    internal static bool DungKhuonChuan(byte[] f)
    {
        bool coBanGhi = false;
        foreach (var (b, c) in VanBan.TachDong(f, VanBan.SauBom(f)))
        {
            int like = VanBan.CatKhoangTrangCuoi(f, b, c), j = b;
            while (j < like && (f[j] == ' ' || f[j] == '\t')) j++;
            if (j == like) continue;
            // Extension records of type 02 or 04 must carry exactly 2 data bytes. Checksums are
            // ignored here. Bad lines before the first valid record are tolerated as leading junk,
            // but any bad line after it makes the result false.
            bool hopLe = ChiTiet(f, j, like, out var ban) == null && (ban.LoaiBanGhi != 2 && ban.LoaiBanGhi != 4 || ban.Dai == 2);
            if (hopLe) coBanGhi = true;
            else if (coBanGhi) return false;
        }
        return coBanGhi;
    }

    /// <summary>Loại bản ghi lạ (03 hoặc lớn hơn 05) trước bản ghi kết thúc: trả câu báo lỗi, nếu không có là null.</summary>
    internal static string LoiLoaiBanGhi(byte[] f)
    {
        int dem = 0;
        foreach (var (b, c) in VanBan.TachDong(f, VanBan.SauBom(f)))
        {
            // dem also counts blank and unparseable lines, so the number reported is the physical
            // line number starting at 1.
            dem++;
            int like = VanBan.CatKhoangTrangCuoi(f, b, c), j = b;
            while (j < like && (f[j] == ' ' || f[j] == '\t')) j++;
            if (j == like || ChiTiet(f, j, like, out var ban) != null) continue;
            // Record types after the end record are not examined.
            if (ban.LoaiBanGhi == 1) break;
            if (ban.LoaiBanGhi == 3 || ban.LoaiBanGhi > 5) return CauLoaiBanGhi(dem, ban.LoaiBanGhi);
        }
        return null;
    }

    internal static string CauLoaiBanGhi(int dong, int loai) => ada.alq.Fk() + dong + ada.alq.fk() + loai.ToString(ada.alq.U(), CultureInfo.InvariantCulture) + ada.alq.aq();

    internal static AnhVanBan Doc(byte[] f, CachGhepVung cach = CachGhepVung.TheoNen)
    {
        var kv = new AnhVanBan { Loai = ada.alq.CJ(), FileGoc = f };
        // Each entry holds the absolute address, the record, a start offset of 0, the length and
        // the data bytes. VanBan.DungAnh turns these entries into the image.
        var dl = new List<(ulong nen, BanGhiDuLieu bg, int co, int dai, byte[] du)>();
        var mau = new List<string>();
        // nenGio is the base set by the most recent 02 or 04 record. It is added to the 16-bit
        // address of each following data record.
        ulong nenGio = 0;
        bool het = false;
        int soDong = 0, daySm = 0;
        foreach (var (b, c) in VanBan.TachDong(f, VanBan.SauBom(f)))
        {
            soDong++;
            int like = VanBan.CatKhoangTrangCuoi(f, b, c), j = b;
            while (j < like && (f[j] == ' ' || f[j] == '\t')) j++;
            if (j == like) continue;  // dòng trắng: bỏ qua

            string loi = ChiTiet(f, j, like, out var ban);
            // Types 03 and 05 pass these checks and reach the switch, which has no case for them,
            // so they are only counted as record lines.
            if (loi == null && (ban.LoaiBanGhi == 2 || ban.LoaiBanGhi == 4) && ban.Dai != 2) loi = ada.alq.fL();
            if (loi == null && ban.LoaiBanGhi > 5) loi = ada.alq.fl() + ban.LoaiBanGhi.ToString(ada.alq.U(), CultureInfo.InvariantCulture);
            if (loi != null)
            {
                // Lines that fail before any valid record are kept verbatim in the layout as
                // Latin-1 text, so XuatGiongNhap can write them back. Later failures are only
                // counted, and at most 3 sample messages are kept.
                if (kv.SoDongBanGhi == 0) { kv.SoDongRacDau++; kv.Khuon.Add(new MucKhuon { Kieu = 'r', Chu = Encoding.Latin1.GetString(f, b, c - b) }); }
                else { kv.SoDongHong++; if (mau.Count < 3) mau.Add(ada.alq.fM() + soDong + ada.alq.fm() + loi); }
                continue;
            }
            kv.SoDongBanGhi++;
            // The newline style of the first valid record is reused when writing.
            if (kv.SoDongBanGhi == 1) kv.XuongDong = VanBan.XuongDongSau(f, c);
            if (!ban.DungChecksum)
            {
                kv.SoDongSaiChecksum++;
                // daySm keeps the line number of the first checksum failure for the summary note.
                if (daySm == 0) daySm = soDong;
                if (mau.Count < 3) mau.Add(ada.alq.fM() + soDong + ada.alq.fN());
            }
            // Checksums are still counted after the end record, but no record there changes the
            // image. Only non-empty data records are counted as trailing.
            if (het) { if (ban.LoaiBanGhi == 0 && ban.Dai > 0) kv.SoBanGhiSauKetThuc++; continue; }
            switch (ban.LoaiBanGhi)
            {
                case 0:
                {
                    // MoRong is the index of the latest extension record, or -1 when none has been
                    // seen yet.
                    var bgho = new BanGhiDuLieu { ViTriHexDuLieu = ban.ViTriDuLieu, SoByte = ban.Dai, DauBanGhi = ban.Dau, ChuThuong = VanBan.CoChuThuong(f, j, like), DiaChi = nenGio + (ulong)ban.DiaChi, MoRong = kv.BanGhiMoRong.Count - 1 };
                    kv.BanGhi.Add(bgho);
                    kv.Khuon.Add(new MucKhuon { Kieu = 'd', ChiSo = kv.BanGhi.Count - 1 });
                    // Zero-length data records stay in the layout but add nothing to the image.
                    if (ban.Dai > 0) dl.Add((bgho.DiaChi, bgho, 0, ban.Dai, ban.DuLieu));
                    break;
                }
                case 1:
                    het = true;
                    break;
                case 2:
                case 4:
                    int dai16 = ((int)ban.DuLieu[0] << 8) | ban.DuLieu[1];
                    // Type 02 holds a segment and is shifted by 4; type 04 holds the upper 16 bits
                    // and is shifted by 16. For example, 02 with 0x1000 and 04 with 0x0001 both
                    // give a base of 0x10000.
                    nenGio = (ulong)((long)dai16 << (ban.LoaiBanGhi == 2 ? 4 : 16));
                    if (ban.LoaiBanGhi == 4) kv.DungBanGhi04 = true;
                    kv.BanGhiMoRong.Add(new BanGhiMoRong { ViTriHexDuLieu = ban.ViTriDuLieu, DauBanGhi = ban.Dau, Loai = ban.LoaiBanGhi, GiaTri = dai16, ChuThuong = VanBan.CoChuThuong(f, j, like) });
                    kv.Khuon.Add(new MucKhuon { Kieu = 'x', ChiSo = kv.BanGhiMoRong.Count - 1 });
                    break;
            }
        }
        VanBan.DungAnh(kv, dl, cach);
        if (kv.SoDongSaiChecksum > 0) kv.GhiChu.Insert(0, ada.alq.cA() + kv.SoDongSaiChecksum + ada.alq.fn() + VanBan.CauSaiChecksum(kv.SoDongSaiChecksum, daySm));
        // Both notes are inserted at index 0, so the broken-line note ends up before the checksum
        // note.
        if (kv.SoDongHong > 0) kv.GhiChu.Insert(0, ada.alq.cA() + kv.SoDongHong + ada.alq.fO());
        if (kv.SoDongRacDau > 0) kv.GhiChu.Add(kv.SoDongRacDau + ada.alq.fo());
        if (mau.Count > 0) kv.GhiChu.Add(ada.alq.fP() + string.Join(ada.alq.H(), mau));
        if (kv.SoBanGhiSauKetThuc > 0) kv.GhiChu.Add(ada.alq.cA() + kv.SoBanGhiSauKetThuc + ada.alq.fp());
        // A missing end record is reported at the line just after the last one.
        if (!het) kv.GhiChu.Add(ada.alq.fQ() + VanBan.CauHetFileSom(soDong + 1));
        return kv;
    }

    /// <summary>
    /// Writing is delegated to VanBan.Ghi, which uses TongChung to compute checksums.
    /// </summary>
    internal static KetQuaGhi Ghi(AnhVanBan goc, byte[] anhMoi) => VanBan.Ghi(goc, anhMoi, TongChung);

    /// <summary>
    /// Xuất theo khuôn của file gốc từ ảnh nhớ đã sửa: giữ các dòng rác đầu, ghi lại bản ghi mở rộng theo khối địa chỉ (cộng offset),
    /// ghi lại bản ghi dữ liệu theo ảnh mới, dùng kiểu xuống dòng của file gốc, kết thúc bằng :00000001FF.
    /// </summary>
    internal static KetQuaGhi XuatGiongNhap(AnhVanBan goc, byte[] anhMoi, uint offset = 0, long? tu = null, long? den = null)
    {
        var kho = VanBan.BatDauGiongNhap(goc, anhMoi, tu, den);
        var ra = new MemoryStream();
        // The buffer holds 523 bytes: the colon, 8 header digits, 510 digits for 255 data bytes, 2
        // checksum digits and a newline of up to 2 characters.
        var dong = new byte[1 + 8 + 255 * 2 + 2 + 2]; // : LL AAAA TT + dữ liệu + CS + CRLF
        string xd = goc.XuongDong;
        // khoi is the upper 16 address bits last written. It starts at 0, so data in the first 64
        // KB needs no extension record.
        int khoi = 0;
        foreach (var m in goc.Khuon)
        {
            switch (m.Kieu)
            {
                case 'r': VanBan.VietChu(ra, m.Chu + ada.alq.CT()); break;
                case 'x':
                {
                    int? day = null;
                    // An extension record is rewritten from the first data record after it, with
                    // the offset added, so it matches the shifted addresses.
                    for (int q = goc.Khuon.IndexOf(m) + 1; q < goc.Khuon.Count && day is null; q++)
                        if (goc.Khuon[q].Kieu == 'd') day = (int)(DiaChiTuyetDoi(goc.BanGhi[goc.Khuon[q].ChiSo], offset) >> 16);
                    if (day is null)
                    {
                        var bgmr = goc.BanGhiMoRong[m.ChiSo];
                        // With no data record after it, the block is recomputed from the record's
                        // own value. For example, 04 with 0x0800 plus an offset of 0x10000 gives
                        // 0x08010000 >> 16 = 0x0801.
                        day = (int)((((long)bgmr.GiaTri << (bgmr.Loai == 2 ? 4 : 16)) + offset) >> 16);
                    }
                    Vietmr(day.Value, ref khoi);
                    break;
                }
                case 'd':
                {
                    var bg = goc.BanGhi[m.ChiSo];
                    ulong tuyet = DiaChiTuyetDoi(bg, offset);
                    // An offset can move a data record into another 64 KB block, so an extra
                    // extension record is written when the block changes.
                    if ((int)(tuyet >> 16) != khoi) Vietmr((int)(tuyet >> 16), ref khoi);
                    GhiBanGhi(ra, dong, (int)(tuyet & 0xFFFF), 0, VanBan.DuLieuMoi(bg, anhMoi), xd);
                    break;
                }
            }
        }
        GhiBanGhi(ra, dong, 0, 1, [], xd); // :00000001FF
        kho.NoiDung = ra.ToArray();
        return kho;

        void Vietmr(int day, ref int khoi_)
        {
            if (day > 0xFFFF) throw new LoiDinhDang(ada.alq.fU());
            // A type 02 record written as (day << 4, 0) means segment day << 12, which is base day
            // << 16. For example, day 3 gives 0x30,0x00 and a base of 0x30000. Blocks at 0x10 or
            // above do not fit a segment, so type 04 is used for them, and also whenever the
            // source file used 04.
            if (goc.DungBanGhi04 || day >= 0x10)
                GhiBanGhi(ra, dong, 0, 4, [(byte)(day >> 8), (byte)day], xd);
            else
                GhiBanGhi(ra, dong, 0, 2, [(byte)(day << 4), 0], xd);
            khoi_ = day;
        }
    }

    /// <summary>Địa chỉ của bản ghi cộng offset; báo lỗi nếu bản ghi vượt quá 4GB.</summary>
    private static ulong DiaChiTuyetDoi(BanGhiDuLieu bg, uint dam)
    {
        ulong tuyet = bg.DiaChi + dam;
        // Checks the address of the record's last byte, counting a zero-length record as one byte.
        // For example, address 0xFFFFFFF0 with 16 bytes passes at offset 0 and throws at offset 1.
        if (tuyet + (uint)Math.Max(bg.SoByte, 1) - 1 > 0xFFFFFFFF)
            throw new LoiDinhDang(ada.alq.fq() + bg.DiaChi.ToString(ada.alq.Q()) + ada.alq.fR());
        return tuyet;
    }

    internal static byte[] Xuat(byte[] anh, uint diaChiNen, int moiDong = 32, (long dau, long dai)[] khoang = null, bool chi04 = false)
    {
        // LL is a single byte, so a line can carry at most 255 data bytes.
        if (moiDong is < 1 or > 255) throw new ArgumentOutOfRangeException(ada.alq.fr());
        if (diaChiNen + (ulong)anh.Length > 0x1_0000_0000UL)
            throw new LoiDinhDang(ada.alq.fS());
        var ra = new MemoryStream();
        var dong = new byte[1 + 8 + 255 * 2 + 2 + 2];
        // With chi04, khoi starts at -1 so a 04 record is written even for block 0. Otherwise
        // block 0 starts with no extension record.
        long khoi = chi04 ? -1 : 0;
        // Once a 04 record has been written, every later extension record is also type 04.
        bool them04 = chi04;
        foreach (var (dau, dai) in khoang ?? new (long, long)[] { (0, anh.Length) })
        {
            long o = dau, den = dau + dai;
            while (o < den)
            {
                uint dia = diaChiNen + (uint)o;
                if (dia >> 16 != khoi)
                {
                    khoi = dia >> 16;
                    // For example, address 0x20000 gives block 2, which is written as type 02 with
                    // data 0x20,0x00.
                    if (khoi < 0x10 && !them04) GhiBanGhi(ra, dong, 0, 2, [(byte)(khoi << 4), 0], ada.alq.CT());
                    else { them04 = true; GhiBanGhi(ra, dong, 0, 4, [(byte)(khoi >> 8), (byte)khoi], ada.alq.CT()); }
                }
                // A record never crosses a 64 KB boundary. For example, at address 0x1FFF0 with
                // moiDong 32, n is 16.
                int n = (int)Math.Min(Math.Min((long)moiDong, den - o), 0x10000 - (dia & 0xFFFF));
                var tung = new byte[n];
                Buffer.BlockCopy(anh, (int)o, tung, 0, n);
                GhiBanGhi(ra, dong, (int)dia & 0xFFFF, 0, tung, ada.alq.CT());
                o += n;
            }
        }
        GhiBanGhi(ra, dong, 0, 1, [], ada.alq.CT());
        return ra.ToArray();
    }

    /// <summary>Xuất .hex từ ảnh trong khoảng [tu, den): địa chỉ đầu là offset nếu khác 0, nếu không là nenCpu cộng vị trí đầu khoảng.</summary>
    internal static byte[] XuatChuan(byte[] anh, uint nenCpu, uint offset = 0, long? tu = null, long? den = null, bool tuyenTinh = false)
    {
        var (dau, dai) = VanBan.KhoangXuat(anh.Length, tu, den);
        // A nonzero offset replaces the computed start. Otherwise, for example, nenCpu 0x8000 and
        // tu 0x100 give 0x8100.
        return XuatDiaChi(anh, dau, dai, offset != 0 ? offset : nenCpu + (ulong)dau, tuyenTinh);
    }

    /// <summary>Xuất .hex: anh[dau..dau+dai] đặt tại diaChiDau.</summary>
    /// <param name="tuyenTinh">true: chỉ dùng bản ghi mở rộng :02000004; false: dùng :02000002 khi khối địa chỉ còn nhỏ.</param>
    internal static byte[] XuatDiaChi(byte[] anh, long dau, long dai, ulong diaChiDau, bool tuyenTinh = false)
    {
        if (anh is null) throw new ArgumentNullException(ada.alq.Fm());
        // The range must be non-empty and lie inside the image.
        if (dau < 0 || dai <= 0 || dau + dai > anh.Length) throw new ArgumentOutOfRangeException(ada.alq.fs());
        if (diaChiDau + (ulong)dai > 0x1_0000_0000UL)
            throw new LoiDinhDang(ada.alq.fT() + diaChiDau.ToString(ada.alq.Q()) + ada.alq.ft());
        var tung = new byte[dai];
        Buffer.BlockCopy(anh, (int)dau, tung, 0, (int)dai);
        return Xuat(tung, (uint)diaChiDau, chi04: tuyenTinh);
    }

    private static void GhiBanGhi(Stream ra, byte[] dong, int dia, int lai, byte[] doan, string xd = "\r\n")
    {
        // The casts keep only the low byte of the length and the low 16 bits of the address, so
        // callers must pass at most 255 bytes.
        var dauMot = new[] { (byte)doan.Length, (byte)(dia >> 8), (byte)dia, (byte)lai };
        int vi = 0;
        dong[vi++] = (byte)':';
        foreach (byte x in dauMot) { VanBan.VietHex(dong, vi, x); vi += 2; }
        foreach (byte x in doan) { VanBan.VietHex(dong, vi, x); vi += 2; }
        VanBan.VietHex(dong, vi, TongChung(dauMot, doan)); vi += 2;
        // Each newline character is written as a single byte.
        foreach (char ch in xd) dong[vi++] = (byte)ch;
        ra.Write(dong, 0, vi);
    }

    /// <summary>
    /// Holds the fields parsed by ChiTiet. Dau keeps the four header bytes so the checksum can be
    /// recomputed on write, and ViTriDuLieu is the offset of the data in the file.
    /// </summary>
    private struct Ban
    {
        public int LoaiBanGhi;
        public int Dai;
        public int DiaChi;
        public int ViTriDuLieu;
        public byte[] DuLieu;
        public byte[] Dau;
        public bool DungChecksum;
    }
}
