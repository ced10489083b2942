using SolbeVel.Map;

namespace SolbeVel.SoSanh;

/// <summary>
/// Bảng KHÁC BIỆT: ô nào trong version này khác version khác.
/// </summary>
internal static class KhacBiet
{
    /// <summary>
    /// Default row cap for Bang; a max of 0 or less means no cap in the scan loops.
    /// </summary>
    public const int MAC_DINH_MAX = 20000;

    /// <summary>
    /// Mặc định quét từng byte.
    /// <paramref name="coO"/> lớn hơn 1 nghĩa là so ô số: mỗi ô <paramref name="coO"/> byte, đọc theo
    /// <paramref name="be"/>/<paramref name="coDau"/>. <paramref name="denDiaChi"/> cắt khoảng quét
    /// (0 = hết vùng chung).
    /// </summary>
    public static List<DongKhacBiet> Bang(byte[] goc, byte[] banXem,
        int tuDiaChi = 0, int max = MAC_DINH_MAX, int tolerance = 0, int coO = 1,
        bool be = false, bool coDau = false, int denDiaChi = 0,
        int pha = 0, bool soThuc = false)
        => BangCoLoc(goc, banXem, tuDiaChi, max, tolerance, coO, be, coDau, denDiaChi, pha, soThuc,
            null);

    /// <summary>
    /// <paramref name="giu"/> lọc tại chỗ từng dòng khác biệt (địa chỉ ô, cỡ ô, giá trị gốc,
    /// giá trị bản xem) — trả false là bỏ.
    /// <paramref name="pha"/> lệch bước khi quét — dời dàn ô theo pha.
    /// </summary>
    internal static List<DongKhacBiet> BangCoLoc(byte[] goc, byte[] banXem,
        int tuDiaChi, int max, int tolerance, int coO,
        bool be, bool coDau, int denDiaChi, int pha, bool soThuc,
        Func<int, int, double, double, bool>? giu)
    {
        var ds = new List<DongKhacBiet>();
        if (goc == null || banXem == null) return ds;
        if (tuDiaChi < 0) tuDiaChi = 0;
        if (tolerance < 0) tolerance = 0;
        // Only 1, 2 and 4 byte cells are read; any other width silently falls back to bytes.
        if (coO != 1 && coO != 2 && coO != 4) coO = 1;
        soThuc = soThuc && coO == 4;          // số thực chỉ có nghĩa với ô 4 byte

        // So trên phần cả hai cùng có: khác độ dài thì chỉ so những thứ đôi bên đều có.
        int chung = Math.Min(goc.Length, banXem.Length);
        // A cut-off of 0 or past the common length leaves the common length in force.
        if (denDiaChi > 0 && denDiaChi < chung) chung = denDiaChi;
        // Start of the last whole cell; if the common span is shorter than one cell this goes
        // negative and the scan returns empty.
        int cuoiQuet = chung - coO;                 // ô cuối cùng hoàn toàn nằm trong vùng chung
        if (tuDiaChi > cuoiQuet) return ds;
        // Canh hàng theo pha — muốn xem một map nằm ở lệch 1, phải lùi cột 1 byte.
        pha = ((pha % coO) + coO) % coO;
        // Distance of the start address past the phase grid, kept non-negative for negative
        // inputs. Example: coO 4, pha 1, tuDiaChi 6 gives p 1, so the scan starts at 9.
        int p = ((tuDiaChi - pha) % coO + coO) % coO;   // lệch lưới tại điểm bắt đầu
        if (p != 0) tuDiaChi += coO - p;                // đẩy tới ô đầu tiên nằm trên lưới

        int so = 0;
        for (int dcO = tuDiaChi; dcO <= cuoiQuet; dcO += coO)
        {
            double f = Map.Raw.Num(goc, dcO, coO, be, coDau);
            double x = Map.Raw.Num(banXem, dcO, coO, be, coDau);
            if (soThuc)
            {
                // The raw 4-byte cell is reinterpreted as an IEEE single, so tolerance then
                // applies to the float values rather than the raw integers.
                f = BitConverter.Int32BitsToSingle((int)(long)f);
                x = BitConverter.Int32BitsToSingle((int)(long)x);
            }
            // Số thực: so bằng CompareTo để NaN ở cả hai bên không bị tính là khác.
            if (x.CompareTo(f) != 0 && !(Math.Abs(x - f) <= tolerance))
            {
                // Lọc tại chỗ TRƯỚC khi cấp số: dòng bị loại không chiếm số thứ tự.
                if (giu != null && !giu(dcO, coO, f, x)) continue;
                // Numbering starts at 1 and counts only kept rows.
                ds.Add(new DongKhacBiet { So = ++so, DiaChi = dcO, Goc = f, BanXem = x, CoO = coO });
                // The count check comes after the add, so the list never exceeds max.
                if (max > 0 && ds.Count >= max) break;           // tới trần: dừng
            }
        }
        return ds;
    }

    /// <summary>
    /// Quét theo TỪNG BIT: mỗi byte khác nhau thì trỏ đúng bit bị đổi.
    /// Byte không khác thì bỏ qua.
    /// </summary>
    internal static List<DongKhacBiet> BangBit(byte[] goc, byte[] banXem,
        int tuDiaChi, int denDiaChi, int max, int tolerance,
        Func<int, int, double, double, bool>? giu)
    {
        var ds = new List<DongKhacBiet>();
        if (goc == null || banXem == null) return ds;
        // Unlike Bang, denDiaChi here is a hard end with no 0-means-all rule, so a value of 0 or
        // less yields an empty list.
        int cuoi = Math.Min(Math.Min(goc.Length, banXem.Length), denDiaChi);
        int so = 0;
        for (int dc = Math.Max(0, tuDiaChi); dc < cuoi; dc++)
        {
            if (goc[dc] == banXem[dc]) continue;          // byte y nguyên thì bit cũng y nguyên
            for (int b = 0; b < 8; b++)
            {
                int gb = (goc[dc] >> b) & 1, xb = (banXem[dc] >> b) & 1;
                if (gb == xb) continue;
                // A bit difference is always 1, so any tolerance of 1 or more hides every bit
                // change.
                if (Math.Abs(xb - gb) <= Math.Max(0, tolerance)) continue;
                if (giu != null && !giu(dc, 1, gb, xb)) continue;
                // Bit is the bit index within the byte, 0 being the least significant.
                ds.Add(new DongKhacBiet { So = ++so, DiaChi = dc, Goc = gb, BanXem = xb, CoO = 1, Bit = b });
                // Stops mid-byte once the cap is hit, so the remaining bits of that byte are not
                // listed.
                if (max > 0 && ds.Count >= max) return ds;
            }
        }
        return ds;
    }

    /// <summary>Tiêu đề khung kèm số dòng.</summary>
    public static string TieuDeKhung(int soHang) => $"{soHang}" + ada.alq.S();

    /// <summary>
    /// LỌC hiển thị theo phạm vi: trả bảng mới chỉ gồm các dòng trong vùng được bật,
    /// đánh số lại từ 1; bảng gốc không bị động tới.
    /// </summary>
    public static List<DongKhacBiet> LocTheoVung(IReadOnlyList<DongKhacBiet> ds,
        IReadOnlyList<OlsMap> maps, bool trongMapCuaToi = true, bool trongMapTiemNang = true, bool ngoaiMoiMap = true)
    {
        var ra = new List<DongKhacBiet>();
        if (ds == null) return ra;
        // All three regions on means no filtering; rows are copied with their original numbers.
        if (trongMapCuaToi && trongMapTiemNang && ngoaiMoiMap) { ra.AddRange(ds); return ra; }
        var gia = BoLocVung(maps, trongMapCuaToi, trongMapTiemNang, ngoaiMoiMap);
        foreach (var d in ds) if (gia(d.DiaChi, d.CoO))
            ra.Add(new DongKhacBiet {So = ra.Count + 1, DiaChi = d.DiaChi, Goc = d.Goc, BanXem = d.BanXem, CoO = d.CoO, Bit = d.Bit});
        return ra;
    }

    /// <summary>
    /// Bộ lọc vùng nhanh — dựng MỘT LẦN cho cả bảng chứ không phải mỗi dòng dựng một lần.
    /// <para>
    /// Các vùng sắp theo địa chỉ đầu; mỗi mảng giữ max tiền tố của địa chỉ cuối (riêng vùng của
    /// mình và vùng tiềm năng). Truy vấn một ô là một lần tìm nhị phân.
    /// </para>
    /// </summary>
    internal static Func<int, int, bool>? BoLocVung(IReadOnlyList<OlsMap> maps,
        bool trongMapCuaToi, bool trongMapTiemNang, bool ngoaiMoiMap)
    {
        if (trongMapCuaToi && trongMapTiemNang && ngoaiMoiMap) return null;
        if (!trongMapCuaToi && !trongMapTiemNang && !ngoaiMoiMap)
            return (_, _) => false;      // cả ba nút đều tắt: bảng không còn dòng nào

        // Sắp theo địa chỉ đầu: vùng lồng nhau ngắn có thể nằm xen giữa vùng dài,
        // nên phải lấy max tiền tố chứ không thể tra một ô ở biên rồi coi là xong.
        var sap = new List<OlsMap>();
        // Null maps and maps with no bytes take no part, so addresses inside them count as outside
        // every map.
        if (maps != null) foreach (var m in maps) if (m != null && m.ByteLen > 0) sap.Add(m);
        sap.Sort((a, b) => a.Addr.CompareTo(b.Addr));

        int n = sap.Count;
        long[] duoiToi = new long[n + 1], duoiTiem = new long[n + 1];
        // The MinValue sentinel makes an empty prefix never cover any address.
        duoiToi[0] = duoiTiem[0] = long.MinValue;
        for (int i = 0; i < n; i++)
        {
            long cuoi = sap[i].Addr + sap[i].ByteLen;
            // Gen 1 marks a candidate map; every other Gen counts as one of the user's own maps.
            bool tiem = sap[i].Gen == 1;
            // Each prefix entry holds the farthest end among the first i+1 maps of one kind, so a
            // short map nested after a long one cannot hide the long one's reach.
            duoiToi[i + 1] = Math.Max(duoiToi[i], tiem ? long.MinValue : cuoi);
            duoiTiem[i + 1] = Math.Max(duoiTiem[i], tiem ? cuoi : long.MinValue);
        }

        bool ToiBat = trongMapCuaToi, TiemBat = trongMapTiemNang, NgoaiBat = ngoaiMoiMap;
        return (diaChi, coO) =>
        {
            // Ô tính là trong một vùng khi chạm vùng đó: có vùng bắt đầu trước cuối ô mà kết thúc sau đầu ô.
            long tu = diaChi, den = tu + Math.Max(coO, 1);

            // Số vùng có địa chỉ đầu < den.
            int lo = 0, hi = n; while (lo < hi) { int mid = (lo + hi) / 2; if (sap[mid].Addr < den) lo = mid + 1; else hi = mid; }
            // Any map starting before the cell's end whose farthest end passes the cell's start
            // overlaps it. Example: map 0x100..0x110 catches a 4-byte cell at 0x10E.
            bool toi = duoiToi[lo] > tu, tiem = duoiTiem[lo] > tu;
            // A cell in both kinds of map passes if either kind is switched on; outside means
            // touching neither kind.
            return (toi && ToiBat) || (tiem && TiemBat) || (!toi && !tiem && NgoaiBat);
        };
    }

    /// <summary>
    /// Dòng đầu tiên có địa chỉ ≥ địa chỉ đích (bảng tăng dần theo DiaChi); không có thì dòng cuối.
    /// Nhảy tới 0x10559 thì không dừng ở dòng 0x10558 phía trước.
    /// </summary>
    public static int HangTheoDiaChi(IReadOnlyList<DongKhacBiet> ds, int diaChi)
    {
        if (ds == null || ds.Count == 0) return -1;
        // Lower-bound binary search; it assumes rows are sorted by address ascending.
        int lo = 0, hi = ds.Count - 1, kq = -1;
        while (lo <= hi)
        {
            int mid = (lo + hi) / 2;
            if (ds[mid].DiaChi >= diaChi) { kq = mid; hi = mid - 1; }
            else lo = mid + 1;
        }
        // Past the last address the last row is returned; -1 only for an empty table.
        return kq >= 0 ? kq : ds.Count - 1;
    }

    /// <summary>Khác biệt đầu tiên / cuối cùng.</summary>
    public static int NhayDau(IReadOnlyList<DongKhacBiet>? ds) => ds is {Count: > 0} ? ds[0].DiaChi : -1;
    public static int NhayCuoi(IReadOnlyList<DongKhacBiet>? ds) => ds is {Count: > 0} ? ds[^1].DiaChi : -1;

    /// <summary>Khác biệt tiếp theo / trước đó TÍNH TỪ ĐỊA CHỈ ĐANG XEM, không phải từ số dòng đang chọn.</summary>
    public static int NhaySau(IReadOnlyList<DongKhacBiet>? ds, int diaChiHienTai)
    {
        if (ds == null) return -1;
        // Linear scans are used, so results are correct only while the list is sorted by address.
        for (int i = 0; i < ds.Count; i++) if (ds[i].DiaChi > diaChiHienTai) return ds[i].DiaChi;
        return -1;
    }
    public static int NhayTruoc(IReadOnlyList<DongKhacBiet>? ds, int diaChiHienTai)
    {
        if (ds == null) return -1;
        for (int i = ds.Count - 1; i >= 0; i--) if (ds[i].DiaChi < diaChiHienTai) return ds[i].DiaChi;
        return -1;
    }

    /// <summary>
    /// Sửa nhanh các ô đang chọn: về giá trị bản gốc hoặc cộng/trừ 1, 100.
    /// <para>
    /// Làm trên một bản sao của bản đang xem; giá trị mới bị kẹp trong dải của ô.
    /// </para>
    /// <para>
    /// <paramref name="diaChiChon"/> là những địa chỉ ĐẦU ô.
    /// </para>
    /// </summary>
    public static byte[] SuaNhanh(byte[] banXem, byte[]? goc, IEnumerable<int> diaChiChon,
        LenhSuaNhanh lenh, out int soODoi, int coO = 1, bool be = false, bool coDau = false)
    {
        soODoi = 0;
        if (banXem == null) return Array.Empty<byte>();
        var ra = (byte[])banXem.Clone();
        if (diaChiChon == null) return ra;
        if (coO != 1 && coO != 2 && coO != 4) coO = 1;

        foreach (int dc in diaChiChon)
        {
            // Addresses whose cell would run past the image end are skipped without counting.
            if (dc < 0 || dc + coO > ra.Length) continue;
            long hienTai = Map.Raw.Get(ra, dc, coO, be, coDau);
            long moi = lenh switch
            {
                LenhSuaNhanh.VeGoc => goc != null && dc + coO <= goc.Length
                    ? Map.Raw.Get(goc, dc, coO, be, coDau) : hienTai,
                LenhSuaNhanh.Cong1 => hienTai + 1,
                LenhSuaNhanh.Tru1 => hienTai - 1,
                LenhSuaNhanh.Cong100 => hienTai + 100,
                LenhSuaNhanh.Tru100 => hienTai - 100,
                _ => hienTai,
            };
            // Values are clamped to the cell range rather than wrapped, so 255 + 1 in an unsigned
            // byte stays 255 and is not counted as changed.
            moi = Map.Raw.Clamp(moi, coO, coDau);
            if (moi != hienTai) { Map.Raw.Set(ra, dc, coO, be, moi); soODoi++; }
        }
        return ra;
    }

    /// <summary>
    /// Tiêu đề khung Khác biệt — một nghĩa cho mọi chỗ ghi nó.
    /// Mốc gốc trả về NGUYÊN tiêu đề gốc.
    /// </summary>
    public static string TieuDe(MocDoiChieu moc)
        => moc != null && !moc.LaOriginal ? ada.alq.s() + moc.Ten : ada.alq.T();
}
