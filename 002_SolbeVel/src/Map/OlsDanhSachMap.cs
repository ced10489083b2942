using System.Text;

namespace SolbeVel.Map;

/// <summary>
/// Đọc danh sách map của một tệp .ols (hoặc của gói .kp), bản ghi từng map và cây thư mục.
/// </summary>
/// <remarks>
/// Chuỗi: <see cref="Chuoi"/> (4 byte độ dài, Latin-1, NUL sau chuỗi khác rỗng ở phiên bản ≤ 397;
/// độ dài từ 0xFFFFFFF0 trở lên là chuỗi nằm sau mảng dữ liệu, chỉ chiếm 4 byte ở đây).
///
/// Danh sách map nằm sau bảng Version: dấu <c>77 33 88 11</c> (khuôn 839/855/859: khối 18 byte),
/// rồi số map khai (uint), từng bản ghi, rồi cây thư mục (uint số thư mục; mỗi thư mục: chỉ số,
/// cha, mã dựng sẵn, tên, ghi chú). Ngay sau cây là khối eprom.
///
/// Một bản ghi (không có độ dài riêng: đọc lần lượt từng phần, nên chuỗi đổi cỡ chỉ dời phần sau):
/// <list type="bullet">
/// <item>khối kiểu, 44 byte (ViTriKieu): +0 kiểu cửa sổ (1 hexdump, 2 bảng bit, 3 giá trị, 4 đường,
/// 5 bảng), +4 phía hiển thị, +8 tổ chức dữ liệu, +12 cỡ phần tử, +16 cơ số, +20 thư mục,
/// +24 nhóm song song, +28 địa chỉ lúc tạo, +36 dấu (marker), +37 ẩn, +38 giá trị gốc,
/// +39 phần trăm, +40 nghịch đảo, +41 đổi giá trị động (hexdump 855/859), +42 chưa mở 3D,
/// +43 chữ tối ưu lúc mở;</item>
/// <item>các chuỗi: chú thích, tên, định danh (từ phiên bản 250), mô tả, đơn vị;</item>
/// <item>khối đầu, 32 byte (ViTriKhoiDau … ViTriHetKhoiDau): +4 số hàng 3D của hexdump (từ 303),
/// +9 có dấu, +10 delta, +12 số cột, +16 số hàng, +28 số chữ số thập phân;</item>
/// <item>từ phiên bản 250: vùng đổi giá trị, 20 byte ngay sau khối đầu (xem <see cref="LechVungGiaTri"/>);</item>
/// <item>khối số, 56 byte (ViTriSo): +0 hệ số, +8 độ dời (double), +16 mười địa chỉ (uint):
/// [0] đầu, [1] cuối (không tính), [2] cỡ ảnh;</item>
/// <item>trục X rồi trục Y (xem <see cref="DocTruc"/>);</item>
/// <item>từ phiên bản 440: bảng giá trị liệt kê (uint số mục; mỗi mục uint giá trị và chuỗi tên);</item>
/// <item>từ phiên bản 303: khối cửa sổ, 80 byte (ViTriCuaSo): +0 zoom X, +14 chế độ 3D, +18 nối
/// điểm, +19 lưới, +20 zoom Y, +41 góc xoay, +49 phối cảnh, +57 zoom Z, +65 mã tối ưu, +69 sàn
/// (lưu âm), +77 nhãn trục, +78 nhãn Z, +79 lưới 3D;</item>
/// <item>khối đuôi (ViTriDuoi): +0 cờ bỏ hệ số của hexdump, +2 đổi giá trị động (250..303),
/// +14 chế độ xem; từ phiên bản 503 thêm +80 số chữ số in đậm (84 byte), trước đó 18 byte.</item>
/// </list>
/// </remarks>
internal static class OlsDanhSachMap
{
    private static readonly byte[] DauDanhSachMap = { 0x77, 0x33, 0x88, 0x11 };
    private const uint ConTroNgoaiVung = 0xFFFFFFF0;
    private const int CoKhoiKieu = 44, CoKhoiDau = 32, CoVungGiaTri = 20, CoKhoiSo = 56, CoCuaSo = 80;

    /// <summary>Đọc một chuỗi có độ dài tại <paramref name="p"/> và dời p qua nó.</summary>
    /// <exception cref="FormatException">Chuỗi vượt khỏi mảng.</exception>
    internal static string Chuoi(byte[] a, ref int p, bool ketThucNul)
    {
        if (p < 0 || p + 4 > a.Length) throw new FormatException("text at 0x" + p.ToString("X") + " runs past the end");
        uint n = BitConverter.ToUInt32(a, p);
        if (n >= ConTroNgoaiVung) { p += 4; return ""; }
        if (n > a.Length - p - 4L) throw new FormatException("text of " + n + " bytes at 0x" + p.ToString("X") + " runs past the end");
        string s = Encoding.Latin1.GetString(a, p + 4, (int)n);
        p += 4 + (int)n;
        if (ketThucNul && n > 0)
        {
            if (p >= a.Length || a[p] != 0) throw new FormatException("text at 0x" + (p - n - 4).ToString("X") + " lacks its NUL");
            p++;
        }
        return s;
    }

    /// <summary>Số dấu (marker) hợp lệ của map: B0..B6.</summary>
    internal static bool CoHopLe(byte marker) => marker <= 6;

    /// <summary>
    /// Vị trí của vùng đổi giá trị tính từ cuối khối đầu; 0 khi phiên bản không có vùng này.
    /// <paramref name="soNguyen"/>: hai đầu mút lưu là số nguyên 64 bit (phần tử 1 hoặc 2 byte),
    /// nếu không là double.
    /// </summary>
    internal static int LechVungGiaTri(uint phienBan, uint coO, out bool soNguyen)
    {
        soNguyen = coO is 1 or 2;
        return phienBan >= 250 ? 4 : 0;
    }

    internal static BanGhiMapOls? DocMotBanGhi(byte[] d, int viTri, uint phienBan, out string? lyDo)
        => DocMotBanGhi(d, viTri, phienBan, out lyDo, out _);

    /// <summary>
    /// Đọc bản ghi map tại <paramref name="viTri"/>. <paramref name="cuoi"/> là vị trí ngay sau bản
    /// ghi khi cấu trúc đọc được (kể cả khi giá trị hỏng), -1 nếu không. Trả null kèm lý do khi hỏng.
    /// </summary>
    internal static BanGhiMapOls? DocMotBanGhi(byte[] d, int viTri, uint phienBan, out string? lyDo, out int cuoi)
        => DocMotBanGhi(d, viTri, d?.Length ?? 0, phienBan, out lyDo, out cuoi);

    private static BanGhiMapOls? DocMotBanGhi(byte[] d, int viTri, int het, uint phienBan, out string? lyDo, out int cuoi)
    {
        lyDo = null;
        cuoi = -1;
        if (d == null || viTri < 0 || viTri + CoKhoiKieu > het) { lyDo = "record position outside the data"; return null; }
        try
        {
            var bg = DocThan(d, viTri, het, phienBan, out cuoi, out string? hong);
            if (hong == null) return bg;
            lyDo = "record at 0x" + viTri.ToString("X") + ": " + hong;
            return null;
        }
        catch (FormatException ex) { lyDo = "record at 0x" + viTri.ToString("X") + ": " + ex.Message; cuoi = -1; return null; }
    }

    private static BanGhiMapOls DocThan(byte[] d, int viTri, int cuoi0, uint v, out int cuoi, out string? hong)
    {
        bool nul = v <= 397;
        int cuoi1 = cuoi0;
        int k = viTri;
        Can(d, k, CoKhoiKieu, cuoi1);
        var bg = new BanGhiMapOls
        {
            ViTri = viTri, ViTriKieu = k,
            Kieu = U(d, k), BenPhai = U(d, k + 4), ToChuc = U(d, k + 8), CoO = U(d, k + 12), CoSo = U(d, k + 16),
            O5 = U(d, k + 20), NhomSongSong = U(d, k + 24), DiaChiTao = U(d, k + 28),
            ViTriCo = k + 36, SoMarker = d[k + 36], An = d[k + 37] != 0, GiaTriGoc = d[k + 38] != 0,
            PhanTram = d[k + 39] != 0, NghichDao = d[k + 40] != 0,
            ChuaMo3d = d[k + 42] != 0, ChuToiUuLucMo = d[k + 43] != 0,
        };
        bg.MarkerGhiDuoc = CoHopLe(bg.SoMarker);

        int p = k + CoKhoiKieu;
        bg.ViTriChuThich = p; bg.ChuThich = Chuoi(d, ref p, nul);
        bg.ViTriTen = p; bg.Ten = Chuoi(d, ref p, nul);
        if (v >= 250) { bg.ViTriId = p; bg.Id = Chuoi(d, ref p, nul); }
        else bg.ViTriId = -1;
        bg.ViTriMoTa = p; bg.MoTa = Chuoi(d, ref p, nul);
        bg.ViTriDonVi = p; bg.DonVi = Chuoi(d, ref p, nul);

        Can(d, p, CoKhoiDau, cuoi1);
        bg.ViTriKhoiDau = p;
        bg.CoDau8 = d[p + 9]; bg.CoDau = bg.CoDau8 != 0; bg.Delta = d[p + 10] != 0;
        bg.Cot = (int)U(d, p + 12); bg.Hang = (int)U(d, p + 16); bg.Precision = BitConverter.ToInt32(d, p + 28);
        p += CoKhoiDau;
        bg.ViTriHetKhoiDau = p;

        int lech = LechVungGiaTri(v, bg.CoO, out bool soNguyen);
        if (lech > 0)
        {
            Can(d, p, CoVungGiaTri, cuoi1);
            int r = p + lech;
            bg.VungMin = soNguyen ? BitConverter.ToInt64(d, r) : BitConverter.ToDouble(d, r);
            bg.VungMax = soNguyen ? BitConverter.ToInt64(d, r + 8) : BitConverter.ToDouble(d, r + 8);
            p += CoVungGiaTri;
        }

        Can(d, p, CoKhoiSo, cuoi1);
        bg.ViTriSo = p;
        bg.HeSo = BitConverter.ToDouble(d, p);
        bg.DoDoi = BitConverter.ToDouble(d, p + 8);
        for (int i = 0; i < 10; i++) bg.DiaChi[i] = U(d, p + 16 + 4 * i);
        p += CoKhoiSo;

        bg.X = DocTruc(d, ref p, cuoi1, v);
        bg.Y = DocTruc(d, ref p, cuoi1, v);

        if (v >= 440)
        {
            Can(d, p, 4, cuoi1);
            uint n = U(d, p); p += 4;
            if (n > 4096) throw new FormatException("enum list of " + n);
            bg.EnumGiaTri = new uint[n];
            bg.EnumTen = new string[n];
            for (int i = 0; i < n; i++)
            {
                Can(d, p, 4, cuoi1);
                bg.EnumGiaTri[i] = U(d, p); p += 4;
                bg.EnumTen[i] = Chuoi(d, ref p, nul);
            }
        }

        if (v >= 303)
        {
            Can(d, p, CoCuaSo, cuoi1);
            int e = bg.ViTriCuaSo = p;
            bg.ZoomXLuu = BitConverter.ToDouble(d, e);
            bg.NoiDiemLuu = d[e + 18] != 0;
            bg.LuoiLuu = d[e + 19] != 0;
            bg.ZoomYLuu = BitConverter.ToDouble(d, e + 20);
            bg.XoayLuu = BitConverter.ToDouble(d, e + 41);
            bg.PhoiCanhLuu = BitConverter.ToDouble(d, e + 49);
            bg.ZoomZLuu = BitConverter.ToDouble(d, e + 57);
            bg.MaToiUu3d = U(d, e + 65);
            bg.SanZLuu = -BitConverter.ToDouble(d, e + 69);
            bg.NhanTrucLuu = d[e + 77] != 0;
            bg.NhanZLuu = d[e + 78] != 0;
            bg.Luoi3dLuu = d[e + 79] != 0;
            p += CoCuaSo;
        }

        bg.CoOLeading = v >= 503;
        int duoi = bg.CoOLeading ? 84 : 18;
        Can(d, p, duoi, cuoi1);
        bg.ViTriDuoi = p;
        bg.ViewMode = U(d, p + 14);
        if (bg.CoOLeading) bg.Leading = BitConverter.ToInt32(d, p + 80);
        p += duoi;
        cuoi = p;
        // The structure was read to its end, so a bad value below damages this record only.
        int phan = OlsThuocTinhGhi.CoPhanTu(bg.ToChuc);
        hong = bg.Kieu is < 1 or > 5 ? "window kind " + bg.Kieu
            : phan == 0 || bg.CoO != phan ? "data organisation " + bg.ToChuc + " with element size " + bg.CoO
            : bg.Cot < 0 || bg.Hang < 0 || (long)bg.Cot * bg.Hang > 1_000_000 ? "size " + bg.Cot + "×" + bg.Hang
            : null;
        return bg;
    }

    /// <summary>
    /// Một trục: chuỗi tên, đơn vị, biến vào (từ phiên bản 250); khối số (ViTriSo): +0 hệ số, +8 độ
    /// dời, +16 nguồn, +20 địa chỉ, +24 tổ chức dữ liệu, +28 cỡ phần tử, +32 cơ số, +36 ngược chiều,
    /// +37 có dấu, +40 đầu dữ liệu, +44 chu kỳ, +48 số byte bỏ qua, +52 số chữ số thập phân
    /// (56 byte); rồi giá trị nhúng (uint số byte, các byte) và nhãn (uint số nhãn, các chuỗi).
    /// </summary>
    internal static TrucOlsGhi DocTruc(byte[] d, ref int p, int cuoi, uint v)
    {
        bool nul = v <= 397;
        var t = new TrucOlsGhi { ViTriTen = p };
        t.Ten = Chuoi(d, ref p, nul);
        t.ViTriDonVi = p; t.DonVi = Chuoi(d, ref p, nul);
        if (v >= 250) { t.ViTriBienVao = p; t.BienVao = Chuoi(d, ref p, nul); }
        Can(d, p, 56, cuoi);
        t.ViTriSo = p;
        t.HeSo = BitConverter.ToDouble(d, p);
        t.DoDoi = BitConverter.ToDouble(d, p + 8);
        t.Nguon = U(d, p + 16); t.DiaChi = U(d, p + 20); t.ToChuc = U(d, p + 24); t.CoO = U(d, p + 28); t.CoSo = U(d, p + 32);
        t.NguocChieu = d[p + 36] != 0;
        t.ViTriCoDau = p + 37; t.CoDau = d[p + 37] != 0;
        t.DataHeader = U(d, p + 40);
        t.ChuKy = BitConverter.ToInt32(d, p + 44);
        t.BoQua = BitConverter.ToInt32(d, p + 48);
        t.ViTriPrecision = p + 52; t.Precision = BitConverter.ToInt32(d, p + 52);
        if (t.BoQua < 0 || t.BoQua > 65536) throw new FormatException("axis skip " + t.BoQua);
        p += 56;
        Can(d, p, 4, cuoi);
        uint n = U(d, p); p += 4;
        Can(d, p, (int)Math.Min(n, int.MaxValue), cuoi);
        t.GiaTriNhung = d.AsSpan(p, (int)n).ToArray();
        p += (int)n;
        Can(d, p, 4, cuoi);
        uint soNhan = U(d, p); p += 4;
        if (soNhan > 65536) throw new FormatException("axis with " + soNhan + " labels");
        t.Nhan = new string[soNhan];
        for (int i = 0; i < soNhan; i++) t.Nhan[i] = Chuoi(d, ref p, nul);
        t.ViTriHet = p;
        return t;
    }

    /// <summary>
    /// Danh sách map của một tệp .ols: sau bảng Version, cho tới dấu khối dữ liệu.
    /// <paramref name="coAnh"/> là cỡ một bản sao ảnh; bản ghi có dữ liệu vượt ảnh vẫn được đọc.
    /// </summary>
    internal static DanhSachMapOls? Doc(byte[] d, int coAnh, out string? lyDo)
    {
        var bv = OlsBanGhiVersion.DocBanGhi(d, out lyDo);
        if (bv == null) return null;
        int dau = ViTriDanhSach(d, bv);
        if (dau < 0) { lyDo = "no map list after the version table"; return null; }
        var ds = DocDanhSach(d, dau, bv.KhoiDuLieu - 4, bv.PhienBan, out lyDo);
        if (ds == null) return null;
        DocCay(d, ds.HetCayChuaChot, bv.KhoiDuLieu - 4, ds);
        return ds;
    }

    /// <summary>Vị trí số map khai (đầu danh sách map), -1 nếu không thấy.</summary>
    internal static int ViTriDanhSach(byte[] d, BanGhiVersionOls bv)
    {
        if (OlsBanGhiVersion.KhuonMa8(bv.PhienBan)) return bv.KetThuc + 18 <= bv.KhoiDuLieu - 4 ? bv.KetThuc + 18 : -1;
        return bv.KetThuc + 4 <= bv.KhoiDuLieu - 4 && d.AsSpan(bv.KetThuc, 4).SequenceEqual(DauDanhSachMap) ? bv.KetThuc + 4 : -1;
    }

    /// <summary>Danh sách map của gói .kp: luồng đã giải nén, bắt đầu bằng byte 0 rồi số map khai (như KpKiemVo kiểm).</summary>
    internal static DanhSachMapOls? DocMapPack(byte[] luong, uint phienBan, out string? lyDo)
    {
        if (luong.Length < 5 || luong[0] != 0) { lyDo = "map stream does not start with its zero byte"; return null; }
        return DocDanhSach(luong, 1, luong.Length, phienBan, out lyDo);
    }

    /// <summary>Cây thư mục của gói .kp nằm ngay sau phần zip; không đọc được thì ghi lý do vào danh sách.</summary>
    internal static void DocCayMapPack(byte[] kp, int cuoiZip, uint phienBan, DanhSachMapOls ds)
    {
        if (cuoiZip < 0) { ds.LyDoPhanSau = "no folder tree: the archive end was not found"; return; }
        DocCay(kp, cuoiZip, kp.Length, ds);
    }

    private static DanhSachMapOls? DocDanhSach(byte[] d, int dau, int het, uint v, out string? lyDo)
    {
        lyDo = null;
        if (dau + 4 > het) { lyDo = "map list cut short"; return null; }
        var ds = new DanhSachMapOls { SoKhai = (int)U(d, dau) };
        if (ds.SoKhai < 0 || ds.SoKhai > 1_000_000) { lyDo = "map count " + U(d, dau) + " out of range"; return null; }
        int p = dau + 4;
        for (int i = 0; i < ds.SoKhai; i++)
        {
            var bg = DocMotBanGhi(d, p, het, v, out string? loi, out int cuoi);
            if (cuoi < 0)
            {
                // Without a usable length the rest of the list cannot be found.
                lyDo = "map " + i + " of " + ds.SoKhai + ": " + (loi ?? "runs into the data block");
                return null;
            }
            if (bg != null) ds.BanGhi.Add(bg);
            else ds.TiemNang.Add(new BanGhiMapOls { ViTri = p, ChuThich = loi ?? "" });
            p = cuoi;
        }
        ds.HetCayChuaChot = p;
        return ds;
    }

    private static void DocCay(byte[] d, int dau, int het, DanhSachMapOls ds)
    {
        try
        {
            int p = dau;
            if (p + 4 > het) throw new FormatException("folder tree cut short");
            uint n = U(d, p); p += 4;
            if (n > 100000) throw new FormatException("folder count " + n);
            var cay = new List<OlsThuMuc>((int)n);
            for (int i = 0; i < n; i++)
            {
                if (p + 12 > het) throw new FormatException("folder " + i + " cut short");
                var tm = new OlsThuMuc { ChiSo = BitConverter.ToInt32(d, p), Cha = BitConverter.ToInt32(d, p + 4), IdDungSan = BitConverter.ToInt32(d, p + 8) };
                p += 12;
                tm.Ten = Chuoi(d, ref p, false);
                tm.GhiChu = Chuoi(d, ref p, false);
                if (p > het) throw new FormatException("folder " + i + " runs past the list");
                cay.Add(tm);
            }
            foreach (var tm in cay)
            {
                int sau = 0;
                for (var c = tm; c != null && c.Cha != -1 && sau <= cay.Count; sau++)
                    c = cay.Find(x => x.ChiSo == c.Cha);
                tm.DoSau = sau;
            }
            ds.ThuMuc = cay;
            ds.HetCay = p;
        }
        catch (FormatException ex) { ds.LyDoPhanSau = ex.Message; }
    }

    /// <summary>
    /// Đọc một trục trong khối clipboard thông tin map: tên, đơn vị, và khi <paramref name="du"/>
    /// đủ đặc tả trục theo khuôn mới nhất.
    /// </summary>
    internal static bool DocTrucClipboard(byte[] d, ref int p, bool du, ref string? ten, ref string? donVi, ref TrucOlsGhi? ghi)
    {
        try
        {
            int q = p;
            if (!du)
            {
                ten = Chuoi(d, ref q, false);
                donVi = Chuoi(d, ref q, false);
                ghi = null;
            }
            else
            {
                var t = DocTruc(d, ref q, d.Length, 859);
                ten = t.Ten; donVi = t.DonVi; ghi = t;
            }
            p = q;
            return true;
        }
        catch (FormatException) { return false; }
    }

    /// <summary>
    /// The clipboard bytes of an axis, as <see cref="DocTrucClipboard"/> reads them back: name and
    /// unit, and with <paramref name="du"/> the whole axis in the newest layout. The number block
    /// is taken from <paramref name="f"/> (the file of version <paramref name="v"/> the axis was
    /// read from) where it lies, so bytes not read into <paramref name="t"/> are kept. Null, with
    /// <paramref name="ly"/>, when a text does not fit the format's Latin-1.
    /// </summary>
    internal static byte[]? PhanTrucClipboard(byte[]? f, TrucOlsGhi t, uint v, bool du, ref string? ly)
    {
        var ra = new MemoryStream();
        string? loi = null;
        bool Chu(string s)
        {
            if (s.Any(c => c > 0xFF)) { loi = "\"" + s + "\" holds characters the clipboard format cannot store"; return false; }
            ra.Write(BitConverter.GetBytes((uint)s.Length));
            ra.Write(Encoding.Latin1.GetBytes(s));
            return true;
        }
        if (!Chu(t.Ten) || !Chu(t.DonVi) || du && !Chu(t.BienVao)) { ly = loi; return null; }
        if (!du) return ra.ToArray();
        var so = new byte[CoKhoiSo];
        // The block layout is the same in every version from 250 on, which is when it holds the input name.
        if (f != null && v >= 250 && t.ViTriSo > 0 && t.ViTriSo + CoKhoiSo <= f.Length) Array.Copy(f, t.ViTriSo, so, 0, CoKhoiSo);
        BitConverter.GetBytes(t.HeSo).CopyTo(so, 0); BitConverter.GetBytes(t.DoDoi).CopyTo(so, 8);
        foreach (var (o, x) in new[] { (16, t.Nguon), (20, t.DiaChi), (24, t.ToChuc), (28, t.CoO), (32, t.CoSo), (40, t.DataHeader) })
            BitConverter.GetBytes(x).CopyTo(so, o);
        so[36] = (byte)(t.NguocChieu ? 1 : 0); so[37] = (byte)(t.CoDau ? 1 : 0);
        BitConverter.GetBytes(t.ChuKy).CopyTo(so, 44); BitConverter.GetBytes(t.BoQua).CopyTo(so, 48); BitConverter.GetBytes(t.Precision).CopyTo(so, 52);
        ra.Write(so);
        ra.Write(BitConverter.GetBytes((uint)t.GiaTriNhung.Length));
        ra.Write(t.GiaTriNhung);
        ra.Write(BitConverter.GetBytes((uint)t.Nhan.Length));
        if (t.Nhan.All(Chu)) return ra.ToArray();
        ly = loi;
        return null;
    }

    private static void Can(byte[] d, int p, int n, int het)
    {
        if (p < 0 || n < 0 || p + (long)n > het || p + (long)n > d.Length)
            throw new FormatException("field at 0x" + p.ToString("X") + " runs past the record");
    }

    private static uint U(byte[] d, int p) => BitConverter.ToUInt32(d, p);
}
