namespace SolbeVel.Map;

/// <summary>
/// Đọc dự án .ols: nhận dạng, các Version và ảnh của chúng, các ô đầu tệp, danh sách map, thư
/// mục, eprom và ghi chú; dựng map và trục từ bản ghi.
/// </summary>
internal static class Ols
{
    /// <summary>Thông báo khi khối compound (CFB) không đọc được.</summary>
    internal const string Bad = "The file is not a readable compound document.";

    /// <summary>Có phải tệp .ols: đầu tệp đúng chữ ký và phiên bản là phiên bản đọc được.</summary>
    public static bool Looks(string path)
    {
        try
        {
            var d = new byte[20];
            using var f = File.OpenRead(path);
            return f.Read(d, 0, 20) == 20 && KpPack.DauHopLe(d) && OlsBanGhiVersion.BietPhienBan(BitConverter.ToUInt32(d, 16));
        }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }

    /// <summary>The same test on content already read.</summary>
    public static bool Looks(byte[] d) => d != null && d.Length >= 20 && KpPack.DauHopLe(d) && OlsBanGhiVersion.BietPhienBan(BitConverter.ToUInt32(d, 16));

    public static OlsProject Load(string path) => Load(File.ReadAllBytes(path), path, -1);

    /// <summary>
    /// Đọc dự án từ nội dung tệp. <paramref name="version"/> là Version mở ra (âm: Version cuối).
    /// Ném <see cref="InvalidDataException"/> khi không phải .ols hoặc bảng Version hỏng; các phần
    /// sau (danh sách map, eprom, ghi chú) hỏng thì chỉ ghi lý do vào dự án.
    /// </summary>
    public static OlsProject Load(byte[] d, string path, int version)
    {
        if (d == null || d.Length < 24 || !KpPack.DauHopLe(d))
            throw new InvalidDataException(Path.GetFileName(path) + " is not an .ols project.");
        var bv = OlsBanGhiVersion.Doc(d, out string lyDo) ?? throw new InvalidDataException(lyDo);
        if (bv.CoAnh == 0 || (long)bv.KhoiDuLieu + (long)bv.SoMuc * bv.CoAnh > d.Length)
            throw new InvalidDataException("The project holds fewer version images than its " + bv.SoMuc + " versions.");

        var pr = new OlsProject { Path = path, DataOffset = bv.KhoiDuLieu, Header = DocHeader(d, bv) };
        for (int i = 0; i < bv.SoMuc; i++)
        {
            var m = bv.Muc[i];
            pr.Versions.Add(new OlsVersion
            {
                Offset = bv.AnhThu(i), Name = m.Ten, ChuThich = m.ChuThich, Checksum = m.Checksum, Cvn = m.Cvn,
                CongSuat = m.CongSuat, MoMen = m.MoMen, TrangThai = m.TrangThai, Gia = m.Gia,
                TaoLuc = Ngay(m.TaoLuc), SuaLuc = Ngay(m.SuaLuc),
                Image = d.AsSpan(bv.AnhThu(i), bv.CoAnh).ToArray(),
            });
        }
        pr.VersionMo = version >= 0 && version < pr.Versions.Count ? version : pr.Versions.Count - 1;
        pr.Image = (byte[])pr.Versions[pr.VersionMo].Image.Clone();
        pr.Original = pr.Versions[0].Image;
        pr.ImageOffset = pr.Versions[pr.VersionMo].Offset;
        pr.ThuocTinh = OlsThuocTinh.TuHeader(pr.Header);
        pr.ThuocTinh.TaoLuc = pr.Versions[0].TaoLuc ?? default;
        pr.ThuocTinh.SuaLuc = pr.Versions.Max(v => v.SuaLuc ?? default);
        pr.LyDoSyncBlock = "sync blocks are not stored in this project version";

        var ds = OlsDanhSachMap.Doc(d, bv.CoAnh, out string? lyDoMap);
        if (ds == null) pr.LyDoDanhSachMap = lyDoMap ?? "map list not found";
        else
        {
            pr.BanGhiMap = ds.BanGhi;
            pr.SoMapKhai = ds.SoKhai;
            pr.ThuMuc = ds.ThuMuc;
            foreach (var hong in ds.TiemNang) pr.Notes.Add("Map record unreadable — " + hong.ChuThich);
            foreach (var r in ds.BanGhi)
            {
                if (r.Kieu == 1) { pr.Hexdump ??= HexdumpTuBanGhi(r); continue; }
                pr.Maps.Add(TuBanGhi(r, pr.Image));
            }
            if (ds.LyDoPhanSau != null) pr.Notes.Add("Folder tree unreadable — " + ds.LyDoPhanSau);
            pr.Eprom = OlsEprom.Doc(d, ds.HetCay, out pr.LyDoEprom);
            pr.GhiChu = OlsGhiChu.Doc(d, ds.HetCay, out pr.LyDoGhiChu);
        }
        return pr;
    }

    private static DateTime? Ngay(uint giay) => giay == 0 ? null : DateTimeOffset.FromUnixTimeSeconds(giay).UtcDateTime;

    /// <summary>26 ô đầu tệp như <see cref="OlsBanGhiVersion"/> đọc; ô 16, 17 là số, viết thành chữ.</summary>
    private static List<string> DocHeader(byte[] d, BanGhiVersionOls bv)
    {
        var ra = new List<string>(26);
        int p = OlsBanGhiVersion.CoOCoFile(bv.PhienBan) ? 24 : 20;
        for (int i = 0; i < 26; i++)
        {
            if (i is 16 or 17) { ra.Add(BitConverter.ToUInt32(d, p).ToString(System.Globalization.CultureInfo.InvariantCulture)); p += 4; continue; }
            ra.Add(OlsDanhSachMap.Chuoi(d, ref p, bv.CoByte0));
        }
        return ra;
    }

    /// <summary>Cửa sổ hexdump của dự án từ bản ghi kiểu 1.</summary>
    internal static OlsHexdump HexdumpTuBanGhi(BanGhiMapOls r) => new()
    {
        Goc = r.DiaChi[0], DiaChiHien = r.DiaChiTao, Be = ToChuc(r.ToChuc).Be, Float = ToChuc(r.ToChuc).Float,
        Cot = Math.Max(1, r.Cot), CoSo = (int)r.CoSo, CoO = (int)r.CoO, CheDo = (int)Math.Max(1, r.ViewMode), BenPhai = r.BenPhai,
        VungMin = r.VungMin, VungMax = r.VungMax, Precision = r.Precision, Leading = r.Leading,
        HeSo = r.HeSo, DoDoi = r.DoDoi, CoCuaSo = r.XoayLuu != null, XoayLuu = r.XoayLuu ?? 300,
        PhoiCanhLuu = r.PhoiCanhLuu, ZoomZLuu = r.ZoomZLuu, SanZLuu = r.SanZLuu, MaToiUu3d = r.MaToiUu3d,
        ChuaMo3dLuu = r.ChuaMo3d, ChuToiUuLucMo = r.ChuToiUuLucMo,
    };

    /// <summary>Thứ tự byte và số thực của một mã tổ chức dữ liệu: 1 8 bit; 2/3 16 bit thấp-cao/cao-thấp;
    /// 4/5 32 bit thấp-cao/cao-thấp; 6/7 số thực 32 bit thấp-cao/cao-thấp; 9 từng bit.</summary>
    public static (bool Be, bool Float) ToChuc(uint maToChuc) => (maToChuc is 3 or 5 or 7, maToChuc is 6 or 7);

    /// <summary>Số cột hiển thị của bản ghi: giá trị đơn là 1.</summary>
    public static int CotHien(BanGhiMapOls r) => r.Kieu == 3 ? 1 : Math.Max(1, r.Cot);

    /// <summary>Số hàng hiển thị của bản ghi: giá trị đơn và đường là 1.</summary>
    public static int HangHien(BanGhiMapOls r) => r.Kieu is 3 or 4 ? 1 : Math.Max(1, r.Hang);

    /// <summary>
    /// Dựng map từ bản ghi; địa chỉ dời thêm <paramref name="lech"/>. Map không nằm trọn trong ảnh
    /// vẫn được trả về, kèm lý do ở <see cref="OlsMap.KhongDocDuoc"/>.
    /// </summary>
    public static OlsMap TuBanGhi(BanGhiMapOls r, byte[] img, long lech = 0)
    {
        var (be, flt) = ToChuc(r.ToChuc);
        int cot = CotHien(r), hang = HangHien(r);
        var m = new OlsMap
        {
            Name = r.Ten, Desc = r.MoTa, Unit = r.DonVi, IdName = r.Id, Comment = r.ChuThich,
            Addr = (uint)(r.DiaChi[0] + lech), EndAddr = (uint)(r.DiaChi[1] + lech),
            Rows = hang, Cols = cot, Elem = (int)r.CoO, Bit = r.ToChuc == 9, Be = be, Float = flt, Signed = r.CoDau,
            Factor = r.HeSo, Offset = r.DoDoi, Precision = r.Precision, Delta = r.Delta, PhanTram = r.PhanTram,
            NghichDao = r.NghichDao, ValueRangeMin = r.VungMin, ValueRangeMax = r.VungMax,
            Leading = r.Leading >= 0 ? r.Leading : null, SoMarker = r.SoMarker, An = r.An,
            NhomSongSong = (int)r.NhomSongSong, ViewMode = (int)Math.Max(1, r.ViewMode), RightSide = r.BenPhai,
            DataOrg = r.ToChuc, Type = r.Kieu, ThuMuc = (int)r.O5, RecordAt = r.ViTri,
            CoXoayLuu = r.XoayLuu != null, XoayLuu = r.XoayLuu ?? 300, ZoomXLuu = r.ZoomXLuu, ZoomYLuu = r.ZoomYLuu,
            ZoomZLuu = r.ZoomZLuu, SanZLuu = r.SanZLuu, PhoiCanhLuu = r.PhoiCanhLuu, NoiDiemLuu = r.NoiDiemLuu,
            LuoiLuu = r.LuoiLuu, NhanTrucLuu = r.NhanTrucLuu, NhanZLuu = r.NhanZLuu, Luoi3dLuu = r.Luoi3dLuu,
            ChuaMo3dLuu = r.ChuaMo3d, ChuToiUuLucMo = r.ChuToiUuLucMo,
        };
        if (r.X != null && cot > 1)
        {
            m.X = TrucTuBanGhi(r.X, cot, img, lech) ?? TrucSoThuTu(r.X, cot);
            m.NhanCot = r.X.Nhan; m.TenTrucNhanCot = r.X.Ten; m.DonViTrucNhanCot = r.X.DonVi;
        }
        if (r.Y != null && hang > 1)
        {
            m.Y = TrucTuBanGhi(r.Y, hang, img, lech) ?? TrucSoThuTu(r.Y, hang);
            m.NhanHang = r.Y.Nhan; m.TenTrucNhanHang = r.Y.Ten; m.DonViTrucNhanHang = r.Y.DonVi;
        }
        if (img == null || (long)m.Addr + m.ByteLen > img.Length || r.DiaChi[0] + lech < 0)
            m.KhongDocDuoc = "lies outside the image (0x" + (r.DiaChi[0] + lech).ToString("X") + " + " + m.ByteLen + " bytes)";
        return m;
    }

    /// <summary>
    /// Trục từ bản ghi: giá trị nhúng, đọc trong ảnh (nguồn 1, 2, 3, 5), hoặc số thứ tự. Null khi
    /// trục đọc trong ảnh mà vượt ảnh.
    /// </summary>
    public static OlsAxis? TrucTuBanGhi(TrucOlsGhi t, int count, byte[] img, long lech)
    {
        var (be, flt) = ToChuc(t.ToChuc);
        var a = new OlsAxis
        {
            Addr = (uint)(t.DiaChi + lech), Count = count, Name = t.Ten, Unit = t.DonVi, BienVao = t.BienVao,
            Elem = t.CoO > 0 ? (int)t.CoO : OlsThuocTinhGhi.CoPhanTu(t.ToChuc), Be = be, Float = flt, Signed = t.CoDau,
            Factor = t.HeSo, Offset = t.DoDoi, DataSrc = t.Nguon, DataOrg = t.ToChuc, BoQua = t.BoQua,
            Guong = t.NguocChieu, Precision = t.Precision,
        };
        if (t.GiaTriNhung.Length > 0)
        {
            // Embedded values are stored one element each, in the axis' own byte order.
            a.Nhung = true;
            a.Values = DiemTho(t.GiaTriNhung, 0, a, be);
            return a;
        }
        if (t.Nguon is 1 or 2 or 3 or 5)
        {
            if (img == null || a.Elem <= 0 || t.DiaChi + lech < 0 || (long)a.Addr + a.DoDaiByte > img.Length) return null;
            FillAxis(a, img, be);
            return a;
        }
        FillOrdinalAxis(a);
        return a;
    }

    /// <summary>Trục số thứ tự 0..count-1 theo hệ số và độ dời của bản ghi (không đọc ảnh).</summary>
    public static OlsAxis TrucSoThuTu(TrucOlsGhi t, int count)
    {
        var a = new OlsAxis
        {
            Count = count, Name = t.Ten, Unit = t.DonVi, BienVao = t.BienVao, Factor = t.HeSo, Offset = t.DoDoi,
            Guong = t.NguocChieu, Precision = t.Precision, DataSrc = 0, Elem = 0,
        };
        FillOrdinalAxis(a);
        return a;
    }

    /// <summary>Giá trị trục là số thứ tự 0..Count-1 qua hệ số và độ dời; trục ngược chiều thì đảo thứ tự.</summary>
    public static void FillOrdinalAxis(OlsAxis a)
    {
        var v = new double[Math.Max(0, a.Count)];
        for (int i = 0; i < v.Length; i++) v[i] = i * a.Factor + a.Offset;
        if (a.Guong) Array.Reverse(v);
        a.Values = v;
    }

    /// <summary>Đọc giá trị trục từ ảnh với thứ tự byte <paramref name="be"/> và gán vào trục.</summary>
    public static void FillAxis(OlsAxis a, byte[] img, bool be)
    {
        a.Be = be;
        a.Values = DiemTruc(a, img, be);
    }

    /// <summary>
    /// Các điểm của trục đọc từ ảnh (không sửa trục): mỗi phần tử cách nhau <see cref="OlsAxis.Buoc"/>
    /// byte; nguồn cộng dồn lấy tổng dần; trục ngược chiều đảo thứ tự.
    /// </summary>
    public static double[] DiemTruc(OlsAxis a, byte[] img, bool be) => DiemTho(img, a.Addr, a, be);

    private static double[] DiemTho(byte[] d, long dau, OlsAxis a, bool be)
    {
        int n = Math.Max(0, a.Count), elem = a.Elem > 0 ? a.Elem : 1, buoc = elem + (a.Nhung ? 0 : a.BoQua);
        var v = new double[n];
        double tong = 0;
        for (int i = 0; i < n; i++)
        {
            double tho = Raw.Num(d, (int)(dau + (long)i * buoc), elem, be, a.Signed, a.Float);
            if (a.CongDon) { tong += tho; tho = tong; }
            v[i] = tho * a.Factor + a.Offset;
        }
        if (a.Guong) Array.Reverse(v);
        return v;
    }

    /// <summary>
    /// Quyết định thứ tự byte của các trục đọc trong ảnh: thứ tự nào cho nhiều trục tăng đơn điệu
    /// hơn thì dùng cho mọi trục không nhúng của dự án; hoà thì giữ như khai báo.
    /// </summary>
    public static void DecideEndian(OlsProject pr)
    {
        if (pr?.Image == null) return;
        int khai = 0, dao = 0;
        var trucs = pr.Maps.SelectMany(m => new[] { m.X, m.Y }).Where(a => a is { Nhung: false, Elem: > 1 } && a.DataSrc is 1 or 2 or 3 or 5
            && (long)a.Addr + a.DoDaiByte <= pr.Image.Length).Cast<OlsAxis>().ToList();
        foreach (var a in trucs)
        {
            bool k = TangDan(DiemTruc(a, pr.Image, a.Be)), o = TangDan(DiemTruc(a, pr.Image, !a.Be));
            if (k && !o) khai++;
            else if (o && !k) dao++;
        }
        if (dao <= khai) return;
        foreach (var a in trucs) FillAxis(a, pr.Image, !a.Be);
    }

    private static bool TangDan(double[] v)
    {
        for (int i = 1; i < v.Length; i++) if (v[i] < v[i - 1] - 1e-9) return false;
        return v.Length > 1 && v[v.Length - 1] > v[0];
    }
}
