namespace SolbeVel.DinhDang;

/// Đọc file văn bản: nhận dạng IntelHex hoặc SRecord và đọc thành <see cref="AnhVanBan"/>.
internal static class DocVanBan
{
    /// <summary>
    /// Only this many leading bytes are read to recognise the format; the full file is read only
    /// once a format matches.
    /// </summary>
    private const int SOI = 8192;  // số byte đầu file dùng để nhận dạng

    /// Thử nhận dạng và đọc file. Trả null nếu không phải HEX/SREC hợp lệ. Ghép vùng theo <paramref name="cach"/>.
    public static AnhVanBan? Thu(string duongDan, CachGhepVung cach = CachGhepVung.TheoNen)
    {
        byte[] dau;
        try
        {
            using var fs = File.OpenRead(duongDan);
            // The buffer is the smaller of SOI and the file length, so a 100-byte file gets a
            // 100-byte buffer and an empty file gets an empty one.
            dau = new byte[Math.Min(SOI, fs.Length)];
            int muon = 0;
            // Read may return fewer bytes than requested, so it loops until the buffer is full or
            // the stream ends.
            while (muon < dau.Length) {
                int da = fs.Read(dau, muon, dau.Length - muon);
                if (da <= 0) break; muon += da;
            }
            // This trims the buffer if the file turned out shorter than its reported length.
            if (muon < dau.Length) System.Array.Resize(ref dau, muon);
        }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }

        // Intel HEX is tested before S-record, so a prefix that matches both is treated as Intel
        // HEX.
        if (IntelHex.Nhan(dau)) {
            byte[] file = File.ReadAllBytes(duongDan);
            // A file with the wrong structure returns null (not recognised), but a recognised file
            // with a bad record type throws so the message reaches the caller.
            if (!IntelHex.DungKhuonChuan(file)) return null;
            string? tbLoai = IntelHex.LoiLoaiBanGhi(file);
            if (tbLoai != null) throw new LoiDinhDang(tbLoai);
            return IntelHex.Doc(file, cach);
        }
        if (SRec.Nhan(dau)) {
            byte[] file = File.ReadAllBytes(duongDan);
            // Fewer than 6 record lines is treated as not an S-record file rather than as an
            // error.
            if (SRec.DemDongBanGhi(file) < 6) return null;
            return SRec.Doc(file, cach);
        }
        return null;
    }

    /// Đọc theo loại chỉ định <paramref name="ep"/> (chỉ IntelHex/MotorolaHex). Sai định dạng ném <see cref="LoiDinhDang"/>.
    public static AnhVanBan Ep(string duongDan, CachGhepVung cach, LoaiFile ep)
    {
        if (ep != LoaiFile.IntelHex && ep != LoaiFile.MotorolaHex)
            throw new ArgumentOutOfRangeException(ada.alq.FK());

        byte[] file = File.ReadAllBytes(duongDan);
        bool hex = ep == LoaiFile.IntelHex;
        // Unlike Thu, the check runs on the whole file, not just the first SOI bytes.
        bool dung = hex ? IntelHex.Nhan(file) && IntelHex.DungKhuonChuan(file)
                        : SRec.Nhan(file) && SRec.DemDongBanGhi(file) >= 6;
        // The start character passed is the other format's, so the message points at the first
        // line that looks like the wrong format.
        if (!dung)
            throw new LoiDinhDang(CauSaiDinhDang(file, hex ? (byte)'S' : (byte)':'));

        if (!hex) return SRec.Doc(file, cach);
        string? tb = IntelHex.LoiLoaiBanGhi(file);
        if (tb != null) throw new LoiDinhDang(tb);
        return IntelHex.Doc(file, cach);
    }

    /// Báo dòng (tính từ 1) đầu tiên bắt đầu bằng ký tự <paramref name="dauKia"/>; không có thì báo dòng sau dòng cuối.
    internal static string CauSaiDinhDang(byte[] f, byte dauKia)
    {
        int dong = 0; int bd = 0;
        // The loop runs to f.Length inclusive so a last line without a newline is still counted.
        for (int i = 0; i <= f.Length; i++)
        {
            bool hetSo = i == f.Length;
            if (!hetSo && f[i] != 10 && f[i] != 13) continue;
            // A trailing newline at end of file does not count as an extra line.
            if (hetSo && i == bd) break;
            dong++;
            // Empty lines are counted but never matched, because f[bd] would belong to the next
            // line.
            if (i > bd && f[bd] == dauKia) return CauBadFormat(dong);
            // CR followed by LF counts as one line break; a lone CR or LF also ends a line.
            if (!hetSo && f[i] == 13 && i + 1 < f.Length && f[i + 1] == 10) i++;
            bd = i + 1;
        }
        // With no match, the number is one past the last counted line.
        return CauBadFormat(dong + 1);
    }

    /// Tạo thông báo sai định dạng kèm số dòng.
    public static string CauBadFormat(int dong) => ada.alq.Fk() + dong + ada.alq.FL();

    /// Ghi ảnh mới theo định dạng của file gốc; loại khác IntelHex/Motorola ném LoiDinhDang.
    public static KetQuaGhi Ghi(AnhVanBan goc, byte[] anhMoi)
        => goc.Loai == ada.alq.CJ() ? IntelHex.Ghi(goc, anhMoi)
         : goc.Loai == ada.alq.ev() ? SRec.Ghi(goc, anhMoi)
         : throw new LoiDinhDang(ada.alq.Fl() + goc.Loai + ada.alq.FM());

    /// Xuất theo đúng định dạng như khi nhập. Loại khác IntelHex/SRec ném LoiDinhDang.
    public static KetQuaGhi XuatGiongNhap(AnhVanBan goc, byte[] anhMoi, uint offset = 0,
                                          long? tu = null, long? den = null)
        => goc.Loai == ada.alq.CJ() ? IntelHex.XuatGiongNhap(goc, anhMoi, offset, tu, den)
         : goc.Loai == ada.alq.ev() ? SRec.XuatGiongNhap(goc, anhMoi, offset, tu, den)
         : throw new LoiDinhDang(ada.alq.Fl() + goc.Loai + ada.alq.FM());
}

/// Hai file nhị phân: file 1 chứa byte thấp, file 2 chứa byte cao.
internal static class HaiNhiPhan
{
    public const string Ten = "2 binary files (Low/High)";
    public const string LocLow  = "All Low-Byte-Files (*.*)|*.*";
    public const string LocHigh = "All High-Byte-Files (*.*)|*.*";
    public const string CauTrungTen = "Please enter a filename for the second file that is not equal to the first file.";

    /// Tách khoảng [tu, den) của ảnh thành hai mảng: byte chẵn (thấp) và byte lẻ (cao).
    public static (byte[] loChan, byte[] caoHi) Tach(byte[] anh, long? tu = null, long? den = null)
    {
        // Only whole byte pairs are split, so an odd leftover byte is dropped; for example, den0 =
        // 5 gives n = 2.
        var (a, den0) = VanBan.KhoangXuat(anh.Length, tu, den);
        long n = den0 / 2;
        var chan = new byte[n]; var hi = new byte[n];
        for (long i = 0; i < n; i++) { chan[i] = anh[a + 2 * i]; hi[i] = anh[a + 2 * i + 1]; }
        return (chan, hi);
    }
}

/// <summary>
/// Ảnh bộ nhớ đọc từ một file văn bản (Intel HEX hoặc S-record), kèm các bản ghi, khuôn dòng của
/// file gốc để ghi lại, các vùng nhớ và ghi chú khi đọc.
/// </summary>
internal sealed class AnhVanBan
{
    /// <summary>Loại file: <see cref="IntelHex.Loai"/> hoặc <see cref="SRec.Loai"/> (theo bảng chữ).</summary>
    public string Loai = "";

    /// <summary>Nội dung file gốc, để ghi lại đúng văn bản cũ.</summary>
    public byte[] FileGoc = Array.Empty<byte>();

    /// <summary>Ảnh bộ nhớ; byte không bản ghi nào phủ là 0xFF.</summary>
    public byte[] Anh = Array.Empty<byte>();

    /// <summary>Ảnh lúc mở, mốc so sánh khi ghi.</summary>
    public byte[] AnhLucMo = Array.Empty<byte>();

    public readonly List<BanGhiDuLieu> BanGhi = new();
    public readonly List<BanGhiMoRong> BanGhiMoRong = new();
    public readonly List<Element> CacElement = new();

    /// <summary>Thứ tự các dòng của file gốc: dòng rác đầu, bản ghi mở rộng, bản ghi dữ liệu, tiêu đề, kết thúc.</summary>
    public readonly List<MucKhuon> Khuon = new();

    public readonly List<string> GhiChu = new();

    /// <summary>Các vùng nhớ liền (địa chỉ CPU, độ dài), theo địa chỉ.</summary>
    public (uint Cpu, long Len)[] Vung = Array.Empty<(uint, long)>();

    /// <summary>Các khoảng của ảnh có bản ghi phủ, đã gộp và sắp theo vị trí.</summary>
    public (long Tu, long Len)[] KhoangPhu = Array.Empty<(long, long)>();

    public uint DiaChiNen;
    public bool DungBanGhi04;
    public int SoDongBanGhi, SoDongHong, SoDongRacDau, SoDongSaiChecksum, SoBanGhiSauKetThuc;
    public long SoByteChongLan;
    public string TieuDe = "";
    public string XuongDong = "\r\n";

    /// <summary>Số byte của ảnh có bản ghi phủ.</summary>
    public long SoBytePhu => KhoangPhu.Sum(k => k.Len);

    /// <summary>Byte <paramref name="viTri"/> của ảnh có thuộc một bản ghi nào không.</summary>
    public bool CoPhu(long viTri)
    {
        int lo = 0, hi = KhoangPhu.Length - 1;
        while (lo <= hi)
        {
            int giua = (lo + hi) >> 1;
            var (tu, len) = KhoangPhu[giua];
            if (viTri < tu) hi = giua - 1;
            else if (viTri >= tu + len) lo = giua + 1;
            else return true;
        }
        return false;
    }
}
