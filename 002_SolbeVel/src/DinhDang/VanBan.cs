using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace SolbeVel.DinhDang;

/// <summary>
/// Phân tích và ghi file hex. Từ các bản ghi dữ liệu, lớp này dựng ảnh bộ nhớ và ghép các vùng nhớ
/// theo <see cref="CachGhepVung"/>. Khi ghi, chỉ các bản ghi có byte đổi được viết lại, kèm checksum mới.
/// </summary>
static class VanBan
{
    /// <summary>Giới hạn kích cỡ ảnh.</summary>
    public const long TranAnh = 0x4000000; // 64 MiB

    /// <summary>Hai mảnh cách nhau dưới 24 KB (0x6000) thì được gộp vào cùng một vùng.</summary>
    public const long LoRoi = 0x6000;

    /// <summary>Thông báo khi khoảng xuất khác kích cỡ ảnh.</summary>
    public const string CauKhoangGiongNhap =
        "Error: The ranges from the hex-file don't match the project size. Exporting with the original ranges is thus not possible.";

    /// <summary>
    /// Returns the start and the length, not the end: den is an inclusive last index. With coAnh =
    /// 0x1000 and both bounds null the result is (0, 0x1000).
    /// </summary>
    public static (long Tu, long Len) KhoangXuat(long coAnh, long? tu, long? den)
    {
        // A missing start means 0, and a missing end means the last byte of the image.
        long a = tu ?? 0, b = den ?? coAnh - 1;
        // An empty image, a negative start, an end past the image or reversed bounds all throw, so
        // callers never get a zero or negative length.
        if (coAnh <= 0 || a < 0 || b >= coAnh || a > b)
            throw new LoiDinhDang(string.Format(CultureInfo.InvariantCulture,
                "Khoảng nguồn [0x{0:x}, 0x{1:x}] không nằm trong ảnh file [0, 0x{2:x}].", a, b, coAnh - 1));
        return (a, b - a + 1);
    }

    public static string CauSaiChecksum(int soDong, int dongDau) =>
        "Error: Found " + soDong + " hex lines with checksum errors, starting at line " + dongDau + ".";

    public static string CauHetFileSom(int dong) => "Error: Reached file end in line " + dong + ".";

    static readonly byte[] HoaChuSo = Encoding.ASCII.GetBytes("0123456789ABCDEF");
    static readonly byte[] ThuongChuSo = Encoding.ASCII.GetBytes("0123456789abcdef");

    #region Phân tích hex

    /// <summary>Các kích cỡ project hợp lệ, từ 4 KB đến 32 MiB.</summary>
    public static readonly long[] CoProject =
    {
        1L << 12, 1L << 13, 1L << 14, 1L << 15, 1L << 16, 1L << 17, 1L << 18, 1L << 19,
        1L << 20, 1L << 21, 1L << 22, 1L << 23, 1L << 24, 1L << 25
    };

    /// <summary>Giá trị của một chữ số hex (hoa hoặc thường); −1 nếu ký tự không hợp lệ.</summary>
    public static int Hex(byte c) => c is >= (byte)'0' and <= (byte)'9' ? c - '0'
        : c is >= (byte)'A' and <= (byte)'F' ? c - 'A' + 10
        : c is >= (byte)'a' and <= (byte)'f' ? c - 'a' + 10 : -1;

    /// <summary>
    /// Reads the two characters at i and i+1 as one byte. It returns −1 when the second character
    /// is past the array or either one is not a hex digit.
    /// </summary>
    public static int Byte(byte[] s, int i)
    {
        if (i + 1 >= s.Length)
            return -1;
        int cao = Hex(s[i]), thap = Hex(s[i + 1]);
        return cao >= 0 && thap >= 0 ? cao << 4 | thap : -1;
    }

    /// <summary>
    /// Writes b as two hex characters at i and i+1, in the case the caller picks, so rewritten
    /// records can match the case of the source text.
    /// </summary>
    public static void VietHex(byte[] ra, int i, int b, bool dauThuong = false)
    {
        var bangChu = dauThuong ? ThuongChuSo : HoaChuSo;
        ra[i] = bangChu[b >> 4 & 0xF];
        ra[i + 1] = bangChu[b & 0xF];
    }

    /// <summary>Tách dòng theo CR, LF hoặc CRLF. Với mỗi dòng, trả vị trí đầu và vị trí cuối;
    /// vị trí cuối không tính ký tự xuống dòng.</summary>
    public static List<(int Dau, int Het)> TachDong(byte[] f, int tu)
    {
        // A lone CR, a lone LF and a CRLF each end one line. A last line with no break is still
        // returned, and an empty line gives Dau == Het.
        var ra = new List<(int, int)>();
        for (int i = tu; i < f.Length;)
        {
            int j = i;
            while (j < f.Length && f[j] != 10 && f[j] != 13)
                j++;
            ra.Add((i, j));
            // A CR followed by LF is consumed as a single break, so CRLF files do not produce an
            // empty line after each record.
            if (j < f.Length && f[j] == 13)
                j++;
            if (j < f.Length && f[j] == 10)
                j++;
            i = j;
        }
        return ra;
    }

    /// <summary>
    /// Parsing starts after a UTF-8 byte order mark when there is one, otherwise at 0.
    /// </summary>
    public static int SauBom(byte[] f) => f.Length >= 3 && f[0] == 0xEF && f[1] == 0xBB && f[2] == 0xBF ? 3 : 0;

    public static int CatKhoangTrangCuoi(byte[] f, int dau, int het)
    {
        // Trailing spaces, tabs, NULs and 0x1A bytes are dropped so they are not read as record
        // characters.
        while (het > dau && f[het - 1] is (byte)' ' or (byte)'\t' or 0 or 0x1A)
            het--;
        return het;
    }

    #endregion

    #region Dựng ảnh

    /// <summary>Dựng ảnh của <paramref name="a"/> từ các mảnh dữ liệu, theo cách ghép <paramref name="cach"/>.
    /// Gán Anh, CacElement, Vung, DiaChiNen và KhoangPhu, rồi thêm các ghi chú.</summary>
    public static void DungAnh(AnhVanBan a, List<(ulong Adr, BanGhiDuLieu Mang, int Dau, int Dai, byte[] Th)> manh, CachGhepVung cach = CachGhepVung.TheoNen)
    {
        // With no fragments, min would stay at ulong.MaxValue and every layout would get
        // meaningless bounds.
        if (manh.Count == 0)
            throw new LoiDinhDang("Không có bản ghi dữ liệu để ghép vùng nhớ.");
        ulong min = ulong.MaxValue, top = 0;
        foreach (var m in manh)
        {
            if (m.Adr < min)
                min = m.Adr;
            if (m.Adr + (ulong)m.Dai > top)
                top = m.Adr + (ulong)m.Dai;
        }
        // Every address must fit in uint, because regions and offsets below are cast to uint.
        if (top > 0x100000000UL)
            throw new LoiDinhDang("Vùng nhớ vượt 64 MiB, không thể ghép (tràn đa lớn gốc).");

        var vung = GopKhoi(manh, LoRoi, out var vungCuaManh);
        a.Vung = vung;
        a.CacElement.Clear();
        // anhSauKhi stays at long.MaxValue outside MotKhoi, so the copy loop writes each fragment
        // in one piece. gheMep counts the 0xFF bytes added by rounding.
        long anh, anhSauKhi = long.MaxValue, gheMep = 0;
        Func<int, ulong, long> cho;
        switch (cach)
        {
            case CachGhepVung.TungElement: // mỗi vùng một Element, kích cỡ được làm tròn bằng LamTron
                var dau = new long[a.Vung.Length];
                long tiep = 0;
                for (int g = 0; g < a.Vung.Length; g++)
                {
                    long len = LamTron(a.Vung[g].Len);
                    dau[g] = tiep;
                    a.CacElement.Add(new Element { From = tiep, Size = len, DisplayOffset = a.Vung[g].Cpu, CpuOffset = a.Vung[g].Cpu,
                        Use = "Vùng " + (g + 1) });
                    gheMep += len - a.Vung[g].Len;
                    tiep += len;
                }
                if (tiep > TranAnh)
                    throw new LoiDinhDang(string.Format(CultureInfo.InvariantCulture,
                        "Canh các vùng nhớ đến ranh 2^n cần {0} MiB, vượt {1} MiB ({2}).", tiep >> 20, 64L, MoTaVung(a.Vung)));
                anh = tiep;
                // A fragment lands at the start of its region's Element plus its distance from
                // that region's CPU address.
                cho = (k, d) => dau[vungCuaManh[k]] + ((long)d - a.Vung[vungCuaManh[k]].Cpu);
                a.DiaChiNen = a.Vung.Length == 1 ? (uint)a.Vung[0].Cpu : 0; // một vùng, bằng địa chỉ CPU ("Element base offset")
                break;
            case CachGhepVung.MotKhoi: // chọn một kích cỡ project sao cho mọi vùng, tính theo modulo kích cỡ, không chồng nhau
                if (CoMotKhoi((long)(top - min), GopKhoi(manh, 0)) is not long sao)
                    throw new LoiDinhDang("Không chọn được kích cỡ project: khoi " + MoTaVung(a.Vung));
                long s = sao;
                a.CacElement.Add(new Element { From = 0, Size = s, Use = "Khối vùng chung" });
                var dauElement = new long[a.Vung.Length];
                var dauDuSLop = new int[a.Vung.Length];
                for (int g = 0; g < a.Vung.Length; g++)
                {
                    // Each region's position inside the shared block is its CPU address modulo the
                    // block size.
                    dauElement[g] = (long)(a.Vung[g].Cpu % (uint)s);
                    dauDuSLop[g] = g;
                }
                // Sorting a copy of the keys puts the region indices in block order and leaves
                // dauElement indexed by region.
                Array.Sort((long[])dauElement.Clone(), dauDuSLop); // thứ tự các vùng theo vị trí trong khối
                for (int cap = 0; cap < dauDuSLop.Length; cap++)
                {
                    int g = dauDuSLop[cap];
                    a.CacElement.Add(new Element { Hardware = false, From = dauElement[g], Size = a.Vung[g].Len, DisplayOffset = a.Vung[g].Cpu,
                        CpuOffset = a.Vung[g].Cpu, Use = "Vùng " + (cap + 1) });
                }
                anh = anhSauKhi = s;
                // Every address folds modulo s, so a fragment that runs past the end of the block
                // continues at 0.
                cho = (_, d) => (long)(d % (uint)s); a.DiaChiNen = 0;
                break;
            default: // một vùng phẳng từ địa chỉ thấp nhất, chỗ trống là 0xFF
                if ((long)(top - min) > TranAnh)
                    throw new LoiDinhDang(string.Format(CultureInfo.InvariantCulture,
                        "Vùng nhớ [0x{0:x}, 0x{1:x}] dài {2} MiB > giới hạn {3} MiB ({4})", min, top - 1, (top - min) / 1048576, 64L, MoTaVung(a.Vung)));
                // The padded size is never less than the span, so the whole source range fits from
                // offset 0.
                anh = LamTron((long)(top - min));
                gheMep = anh - (long)(top - min);
                a.CacElement.Add(new Element { From = 0, Size = anh, DisplayOffset = (uint)min, CpuOffset = (uint)min, Use = "Vùng" });
                cho = (_, d) => (long)(d - min); a.DiaChiNen = (uint)min; // địa chỉ thấp nhất làm "Element base offset"
                break;
        }
        a.Anh = new byte[anh];
        // Bytes that no record covers read as 0xFF, the filler reported in the notes.
        Array.Fill(a.Anh, (byte)0xFF);

        // chép từng mảnh vào ảnh và ghi lại các đoạn đã phủ
        var doanViet = new List<(long Tu, long Len)>(manh.Count);
        for (int k = 0; k < manh.Count; k++)
        {
            var (viTri, bg, d, dai, th) = manh[k];
            for (int z = 0; z < dai;) // với một khối, mảnh vượt mép ảnh được chia và vòng về đầu
            {
                long adr = cho(k, viTri + (ulong)z);
                // n is capped at the block end only in MotKhoi. The rest of the fragment is copied
                // on the next pass at the folded address.
                int n = (int)Math.Min(dai - z, anhSauKhi - adr);
                Buffer.BlockCopy(th, d + z, a.Anh, (int)adr, n);
                // Each piece remembers its image offset, its offset in the record and its length,
                // so writing can map image bytes back to the record.
                bg.Manh.Add((adr, d + z, n));
                doanViet.Add((adr, n));
                z += n;
            }
        }
        // Sorting by start lets one pass merge the covered pieces and measure the overlap.
        doanViet.Sort((x, y) => x.Tu.CompareTo(y.Tu));
        var vungHop = new List<(long Tu, long Len)>();
        long chongLan = 0;
        foreach (var (tu, len) in doanViet)
        {
            if (vungHop.Count > 0)
            {
                var (tu2, len2) = vungHop[^1];
                long hetTruoc = tu2 + len2;
                // Bytes before the end of the previous union were already covered. For example,
                // pieces (0,16) and (8,16) overlap by 8 bytes and merge into (0,24).
                if (tu < hetTruoc)
                    chongLan += Math.Min(hetTruoc, tu + len) - tu;
                // A piece that only touches the previous union (tu == hetTruoc) is merged but adds
                // no overlap.
                if (tu <= hetTruoc) { vungHop[^1] = (tu2, Math.Max(hetTruoc, tu + len) - tu2); continue; }
            }
            vungHop.Add((tu, len));
        }

        a.KhoangPhu = vungHop.ToArray();
        a.SoByteChongLan = chongLan;
        // This snapshot is the baseline that writing compares against to find changed bytes.
        a.AnhLucMo = (byte[])a.Anh.Clone();
        if (chongLan > 0)
            a.GhiChu.Add(chongLan + " byte thuộc nhiều bản ghi phủ trùng nhau;");
        if (cach == CachGhepVung.TheoNen && a.Vung.Length > 1)
            a.GhiChu.Add(string.Format(CultureInfo.InvariantCulture,
                "Dữ liệu nằm ở {0} vùng nhớ cách xa nhau (>= {1} byte dư), ghép riêng rẽ tại địa chỉ gốc — không ghi đè spliting:572 vùng đến địa chỉ bañ 0x{2:x} Display Offset. ({3})",
                a.Vung.Length, LoRoi, a.DiaChiNen, MoTaVung(a.Vung)));
        if (cach == CachGhepVung.TungElement && a.Vung.Length > 1)
            a.GhiChu.Add("Mỗi trong " + a.Vung.Length + " vùng nhớ trên thanh đúng Displau Offset ở địa chỉ CPU thực thu thữ (số có -024) như file ANab gốc — theo ADR-007" + MoTaElement(a.CacElement));
        if (cach == CachGhepVung.MotKhoi)
            a.GhiChu.Add(string.Format(CultureInfo.InvariantCulture,
                "Vùng phủ trùng địa chỉ (bình thường trên Windows NT/2000/XP): chọn kích cỡ project {0} KB ({1} xương) chia cho {2} — mặc định gốc.",
                anh >> 10, anh, MoTaElement(a.CacElement)));
        if (gheMep > 0)
            a.GhiChu.Add(a.CacElement.Count > 1 && cach == CachGhepVung.TungElement
                ? string.Format(CultureInfo.InvariantCulture, "Mỗi vùng nhớ được canh 16 trong ảnh xuất ({0} byte 0xFF).", gheMep)
                : string.Format(CultureInfo.InvariantCulture, "Kích cỡ project {0} = dải nguồn phủ kín {1} byte ngoài (canh lỏi).", anh, gheMep));
        // These are bytes of the image that no record covers and that rounding did not add.
        long doNgoai = a.Anh.Length - a.SoBytePhu - gheMep;
        if (doNgoai > 0)
            a.GhiChu.Add(string.Format(CultureInfo.InvariantCulture,
                "{0} khoảng phủ xuất nguồn phủ kín chằng vùng ngoài giải xưin {1} byte H68  (phổ biến ở tệp MPC5xx Motorola-S) — tải chặn nhập li loi{1} xương.",
                vungHop.Count, doNgoai));
    }

    /// <summary>
    /// Rounds the length up to a multiple of 256, then 4096, 65536 and so on, but only when the
    /// added padding is under 1/16 of that step. 0x1FF8 becomes 0x2000 (8 &lt; 16), while 0x1F00
    /// stays, since reaching 0x2000 needs 0x100, which is not under 0x100.
    /// </summary>
    public static long LamTron(long dai)
    {
        long cur = dai;
        for (long r = 1L << 8; r <= cur << 4; r <<= 4)
        {
            long tron = (cur + r - 1) / r * r;
            if (tron - cur < r >> 4)
                cur = tron;
        }
        return cur;
    }

    /// <summary>Gộp các mảnh có dữ liệu thành các vùng liền, sắp theo địa chỉ. Hai mảnh cách nhau ít hơn
    /// <paramref name="lo"/> byte thì vào cùng một vùng. Trả địa chỉ CPU và độ dài của mỗi vùng.</summary>
    internal static (uint Cpu, long Len)[] GopKhoi(List<(ulong Adr, BanGhiDuLieu Mang, int Dau, int Dai, byte[] Th)> manh, long lo) => GopKhoi(manh, lo, out _);
    internal static (uint Cpu, long Len)[] GopKhoi(List<(ulong Adr, BanGhiDuLieu Mang, int Dau, int Dai, byte[] Th)> manh, long lo,
        out int[] vungCuaManh)
    {
        var chi = new List<int>(manh.Count);
        for (int i = 0; i < manh.Count; i++)
            if (manh[i].Dai > 0)
                chi.Add(i);
        // Ties on address keep list order, so the region numbering is deterministic.
        chi.Sort((x, y) => { int c = manh[x].Adr.CompareTo(manh[y].Adr); return c != 0 ? c : x.CompareTo(y); });

        // Zero-length fragments keep −1 because they belong to no region.
        vungCuaManh = new int[manh.Count];
        Array.Fill(vungCuaManh, -1);
        var dai = new List<(ulong Tu, ulong Den)>();
        // With lo = 0 the limit becomes 1, so only fragments that touch exactly are merged.
        var min = (ulong)Math.Max(lo, 1);
        foreach (int i in chi)
        {
            ulong tu = manh[i].Adr, den = tu + (ulong)manh[i].Dai;
            if (dai.Count > 0 && (tu < dai[^1].Den || tu - dai[^1].Den < min))
                dai[^1] = (dai[^1].Tu, Math.Max(dai[^1].Den, den));
            else
                dai.Add((tu, den));
            vungCuaManh[i] = dai.Count - 1;
        }
        var ra = new (uint Cpu, long Len)[dai.Count];
        for (int i = 0; i < dai.Count; i++)
            ra[i] = ((uint)dai[i].Tu, (long)(dai[i].Den - dai[i].Tu));
        return ra;
    }

    /// <summary>Tìm kích cỡ project nhỏ nhất, không nhỏ hơn <paramref name="day"/>, mà với nó các khối
    /// không chồng nhau khi địa chỉ lấy theo modulo kích cỡ. Nếu không có, lấy kích cỡ nhỏ nhất vừa;
    /// trả null khi không kích cỡ nào vừa.</summary>
    internal static long? CoMotKhoi(long day, (uint Cpu, long Len)[] khoi)
    {
        // The first pass prefers a size that holds the whole address span. The second pass accepts
        // any size in which the folded regions still do not collide.
        foreach (long k in CoProject)
            if (k >= day && KhongChong(k, khoi))
                return k;
        foreach (long k in CoProject)
            if (KhongChong(k, khoi))
                return k;
        return null;
    }

    static bool KhongChong(long co, (uint Cpu, long Len)[] khoi)
    {
        var doan = new List<(long Tu, long Den)>();
        foreach (var (cpu, len) in khoi)
        {
            // A region longer than the block would cover itself after folding.
            if (len > co)
                return false;
            long d = (long)(cpu % (uint)co);
            if (d + len <= co)
                doan.Add((d, d + len));
            else
            {
                // vùng nhớ vòng qua mép ảnh: tách thành hai đoạn
                doan.Add((d, co));
                // The part past the block end continues at offset 0.
                doan.Add((0, d + len - co));
            }
        }
        doan.Sort((x, y) => x.Tu.CompareTo(y.Tu));
        // Sorted segments collide only when one starts before the previous one ends. Touching
        // segments are allowed.
        for (int i = 1; i < doan.Count; i++)
            if (doan[i].Tu < doan[i - 1].Den)
                return false;
        return true;
    }

    static string MoTaVung((uint Cpu, long Len)[] vung)
    {
        var sb = new StringBuilder("vùng CPU ");
        for (int i = 0; i < vung.Length; i++)
        {
            // The text is capped at eight regions so the notes stay short.
            if (i == 8) { sb.Append(", ..."); break; }
            if (i > 0)
                sb.Append(", ");
            sb.Append("0x").Append(vung[i].Cpu.ToString("x")).Append('–').Append("0x").Append((vung[i].Cpu + (ulong)vung[i].Len - 1).ToString("x"));
        }
        return sb.ToString();
    }

    /// <summary>Mô tả các Element, trừ khối chung: tên, Display Offset, vị trí và kích cỡ trong ảnh.</summary>
    private static string MoTaElement(List<Element> cac)
    {
        var sb = new StringBuilder("Khối ");
        bool dau = true;
        foreach (var e in cac)
        {
            if (e.Use == "Khối vùng chung")
                continue;
            if (!dau)
                sb.Append(", ");
            sb.Append(e.Use).Append(" [").Append(e.DisplayOffset.ToString("x")).Append(" / from 0x").Append(e.From.ToString("x"))
              .Append(" .. thứ 0x").Append(e.Size.ToString("x", CultureInfo.InvariantCulture)).Append(']');
            dau = false;
        }
        return sb.ToString();
    }

    #endregion

    #region Ghi file

    /// <summary>Ghi vào một bản sao của file gốc. Chỉ các bản ghi có byte đổi được viết lại, kèm checksum mới.</summary>
    public static KetQuaGhi Ghi(AnhVanBan goc, byte[] anhMoi, Func<byte[], byte[], int> checksum)
    {
        // Record pieces index both images by the same offsets, so the sizes must match.
        if (anhMoi == null || anhMoi.Length != goc.AnhLucMo.Length)
            throw new LoiDinhDang("Ảnh mới không cùng cỡ với ảnh nguồn");
        var ra = new KetQuaGhi { NoiDung = (byte[])goc.FileGoc.Clone() };
        DemByteNgoai(goc, anhMoi, ra);
        foreach (var bg in goc.BanGhi)
        {
            bool doi = false;
            // The scan stops at the first changed byte, since one is enough to rewrite the record.
            foreach (var (adr, trong, dai) in bg.Manh) // bản ghi đổi khi có ít nhất một byte của nó đổi
                for (int z = 0; z < dai && !doi; z++)
                    if (anhMoi[adr + z] != goc.AnhLucMo[adr + z])
                        doi = true;
            if (!doi)
                continue; // bản ghi không đổi giữ nguyên văn bản gốc
            byte[] dataMoi = DuLieuMoi(bg, anhMoi);
            for (int z = 0; z < dataMoi.Length; z++) // chỉ viết lại phần dữ liệu, phần đầu bản ghi giữ nguyên
                VietHex(ra.NoiDung, bg.ViTriHexDuLieu + 2 * z, dataMoi[z], bg.ChuThuong);
            // The checksum goes right after the data characters. The record header is untouched,
            // since the data length does not change.
            VietHex(ra.NoiDung, bg.ViTriHexDuLieu + 2 * dataMoi.Length, checksum(bg.DauBanGhi, dataMoi), bg.ChuThuong);
            ra.SoDongDaSua++;
        }
        return ra;
    }

    /// <summary>Đếm các byte đã đổi nằm ngoài mọi khoảng phủ, và ghi lại vị trí của byte đầu tiên.</summary>
    private static void DemByteNgoai(AnhVanBan goc, byte[] anhMoi, KetQuaGhi ra)
    {
        // Only changed bytes that no record covers are counted, because they cannot be written
        // back.
        for (long i = 0; i < anhMoi.Length; i++)
            if (anhMoi[i] != goc.AnhLucMo[i] && !goc.CoPhu(i))
            {
                // The first such offset is recorded only while the field still holds a negative
                // value.
                if (ra.ByteNgoaiDauTien < 0)
                    ra.ByteNgoaiDauTien = i;
                ra.SoByteNgoaiVungPhu++;
            }
    }

    /// <summary>Lấy dữ liệu mới của một bản ghi từ ảnh, theo các mảnh của bản ghi đó.</summary>
    internal static byte[] DuLieuMoi(BanGhiDuLieu bg, byte[] anhMoi)
    {
        var ra = new byte[bg.SoByte];
        foreach (var (adr, trong, dai) in bg.Manh)
            Buffer.BlockCopy(anhMoi, (int)adr, ra, trong, dai);
        return ra;
    }

    /// <summary>Đếm các bản ghi đổi khi xuất toàn bộ ảnh; khoảng xuất phải phủ đúng cả ảnh.</summary>
    internal static KetQuaGhi BatDauGiongNhap(AnhVanBan goc, byte[] anhMoi, long? tu, long? den)
    {
        if (anhMoi == null || anhMoi.Length != goc.AnhLucMo.Length)
            throw new LoiDinhDang("Ảnh mới không cùng cỡ với ảnh nguồn");
        var (a, b) = KhoangXuat(anhMoi.Length, tu, den);
        // Exporting with the source ranges needs the range to start at 0 and to have the full
        // image length.
        if (a != 0 || b != anhMoi.Length)
            throw new LoiDinhDang(CauKhoangGiongNhap);
        var ra = new KetQuaGhi();
        DemByteNgoai(goc, anhMoi, ra);
        foreach (var bg in goc.BanGhi)
            if (!DuLieuMoi(bg, anhMoi).AsSpan().SequenceEqual(DuLieuMoi(bg, goc.AnhLucMo)))
                ra.SoDongDaSua++;
        return ra;
    }

    public static string XuongDongSau(byte[] f, int het)
    {
        if (het >= f.Length)
            return "\r\n";
        return f[het] == 10 ? "\n" : het + 1 < f.Length && f[het + 1] == 10 ? "\r\n" : "\r";
    }

    internal static void VietChu(Stream ra, string chu)
    {
        // Latin-1 gives one byte per character, so each character is written as a single byte.
        var b = Encoding.Latin1.GetBytes(chu);
        ra.Write(b, 0, b.Length);
    }

    /// <summary>
    /// A single lowercase a–f is enough to mark the record as lowercase, so rewritten digits keep
    /// that case.
    /// </summary>
    public static bool CoChuThuong(byte[] f, int dau, int het)
    {
        for (int i = dau; i < het; i++)
            if (f[i] is >= (byte)'a' and <= (byte)'f')
                return true;
        return false;
    }

    #endregion
}
