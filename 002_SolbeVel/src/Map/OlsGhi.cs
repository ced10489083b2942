namespace SolbeVel.Map;

/// <summary>
/// Lớp sửa của dự án .ols đang mở (<see cref="HoSoOls"/>). <see cref="HoSoOls.Tho"/> là vỏ tệp:
/// bảng Version, bản ghi map và ảnh các Version như lúc mở hoặc lúc thao tác Version cuối; các cửa
/// sổ Version của cùng dự án dùng chung một vỏ. Ảnh đang sửa của Version đang mở nằm ở
/// <see cref="OlsProject.Image"/> của <see cref="HoSoOls.Du"/>; khi lưu, ảnh đó vào ô của Version
/// mở trong vỏ. Mỗi lần ghi vỏ, <c>Du</c> được đọc lại từ vỏ mới, giữ ảnh đang sửa và phần chỉ có
/// trong phiên (map ngoài, thư mục, ghi chú, khối đồng bộ, eprom, thuộc tính).
/// </summary>
internal static class OlsGhi
{
    private static readonly byte[] DauKhoiDuLieu = { 0x33, 0x88, 0x72, 0x98 };

    /// <summary>Vị trí dấu khối dữ liệu <c>33 88 72 98</c>, -1 nếu không có.</summary>
    internal static int ViTriKhoiDuLieu(byte[] d) => d == null ? -1 : d.AsSpan().IndexOf(DauKhoiDuLieu);

    /// <summary>
    /// Vị trí ô số map khai (đầu danh sách map, trước dấu khối dữ liệu <paramref name="khoiDuLieu"/>);
    /// -1 nếu không đọc được bảng Version hoặc không thấy danh sách.
    /// </summary>
    internal static int ViTriSoMapKhai(byte[] d, int khoiDuLieu)
    {
        var bv = OlsBanGhiVersion.DocBanGhi(d, out _);
        if (bv == null || khoiDuLieu < 0 || bv.KhoiDuLieu - 4 != khoiDuLieu) return -1;
        return OlsDanhSachMap.ViTriDanhSach(d, bv);
    }

    // ---------------- Open ----------------

    /// <summary>Mở tệp .ols ở Version cuối. Ném <see cref="InvalidDataException"/> khi tệp không đọc được.</summary>
    internal static HoSoOls Mo(string path)
    {
        var hs = new HoSoOls { DuongDanMo = path };
        MoTu(hs, File.ReadAllBytes(path), path, -1);
        hs.OriginalTruocSua = hs.Du.Original;
        hs.SoVersionLucLuu = hs.Du.Versions.Count;
        hs.CoAnhLucMo = hs.Du.Versions[0].Image.Length;
        return hs;
    }

    /// <summary>Hồ sơ mới cho cửa sổ thứ hai mở Version <paramref name="k"/> trên cùng vỏ tệp.</summary>
    internal static HoSoOls MoThemVersion(HoSoOls hs, int k)
    {
        KiemVersion(hs, k);
        var moi = new HoSoOls
        {
            DuongDanMo = hs.DuongDanMo, OriginalTruocSua = hs.OriginalTruocSua, SoVersionLucLuu = hs.SoVersionLucLuu,
            ThoCoSuaGhep = hs.ThoCoSuaGhep, ThoKhacLucLuu = hs.ThoKhacLucLuu, SoLanDoiVersion = hs.SoLanDoiVersion,
            CoAnhLucMo = hs.CoAnhLucMo, LyDoKhoaAnh = hs.LyDoKhoaAnh,
        };
        MoTu(moi, hs.Tho, hs.Du.Path, k);
        return moi;
    }

    /// <summary>
    /// Đổi Version đang mở sang <paramref name="k"/>. Sửa chưa lưu của Version đang mở được ghi vào
    /// ô của nó trong vỏ trước, để không mất.
    /// </summary>
    internal static void MoVersion(HoSoOls hs, int k)
    {
        KiemVersion(hs, k);
        var tho = hs.Tho;
        if (AnhDaDoi(hs))
        {
            tho = (byte[])tho.Clone();
            GhiAnh(hs, tho, hs.Du.Image, hs.Du.VersionMo);
            hs.ThoKhacLucLuu = true;
        }
        Nhan(hs, tho, k, null);
    }

    // ---------------- Versions ----------------

    /// <summary>Lý do không thêm hoặc xoá được Version (bố cục khoá, bảng không ghi được); null = được.</summary>
    internal static string? LyDoKhongDoiCoVersion(HoSoOls? hs)
    {
        if (hs?.Du == null) return "No .ols project is open.";
        uint v = BitConverter.ToUInt32(hs.Tho, 16);
        return !OlsBanGhiVersion.GhiDuoc(v) ? "The version table of project version " + v + " cannot be written."
            : OlsVersionGhi.KhoaBoCuc(v) ? OlsVersionGhi.LyDoKhoaBoCuc(v) : null;
    }

    /// <summary>Nhân đôi Version <paramref name="k"/> vào cuối; bản sao của Version đang mở mang cả sửa chưa lưu.</summary>
    internal static void NhanDoiVersion(HoSoOls hs, int k)
    {
        var tho = OlsVersionGhi.NhanDoi(hs.Tho, k, DateTime.UtcNow);
        if (k == hs.Du.VersionMo) GhiAnh(hs, tho, hs.Du.Image, hs.Du.Versions.Count);
        DoiVersion(hs, tho, hs.Du.VersionMo);
    }

    /// <summary>Xoá Version <paramref name="k"/>; Version đang mở thì từ chối.</summary>
    internal static void XoaVersion(HoSoOls hs, int k)
    {
        int mo = hs.Du.VersionMo;
        if (k == mo)
            throw new InvalidOperationException("Version \"" + hs.Du.Versions[k].Name + "\" is open in this window — open another version first.");
        DoiVersion(hs, OlsVersionGhi.Xoa(hs.Tho, k), mo > k ? mo - 1 : mo);
    }

    /// <summary>Đổi chỗ hai Version; Version đang mở đi theo ảnh của nó.</summary>
    internal static void DoiChoVersion(HoSoOls hs, int a, int b, PhanDoiCho phan)
    {
        int mo = hs.Du.VersionMo;
        if ((phan & PhanDoiCho.Hexdump) != 0) mo = mo == a ? b : mo == b ? a : mo;
        DoiVersion(hs, OlsVersionGhi.DoiCho(hs.Tho, a, b, phan, DateTime.UtcNow), mo);
    }

    /// <summary>Sửa tên, mô tả và các trường khác của Version <paramref name="k"/>.</summary>
    internal static void SuaThongTinVersion(HoSoOls hs, int k, ThongTinVersion tt)
    {
        Nhan(hs, OlsVersionGhi.SuaThongTin(hs.Tho, k, tt, DateTime.UtcNow), hs.Du.VersionMo, i => i);
        hs.ThoKhacLucLuu = true;
    }

    /// <summary>Thêm Version mới ở cuối với ảnh <paramref name="anh"/> (cùng cỡ ảnh của dự án).</summary>
    internal static void NhapThanhVersionMoi(HoSoOls hs, byte[] anh, string ten, string moTa)
    {
        var luc = DateTime.UtcNow;
        var tho = OlsVersionGhi.TachTu(hs.Tho, 0, ten, moTa, luc, luc);
        GhiAnh(hs, tho, anh, hs.Du.Versions.Count);
        DoiVersion(hs, tho, hs.Du.VersionMo);
    }

    private static void DoiVersion(HoSoOls hs, byte[] tho, int mo)
    {
        Nhan(hs, tho, mo, i => i);
        hs.SoLanDoiVersion++;
    }

    // ---------------- Map records ----------------

    /// <summary>Lý do không ghi lại được bản ghi map của tệp; null = được.</summary>
    internal static string? LyDoKhongSuaBanGhi(HoSoOls hs)
        => hs.Du.BanGhiMap == null ? "the map list of this .ols file could not be read (" + hs.Du.LyDoDanhSachMap + ")." : null;

    /// <summary>Ghi thuộc tính vào bản ghi của map <paramref name="m"/>; trả map đọc lại tại bản ghi đó.</summary>
    internal static OlsMap SuaThuocTinhMap(HoSoOls hs, OlsMap m, ThuocTinhMap tt)
    {
        GhiBanGhi(hs, OlsThuocTinhGhi.Va(hs.Tho, ViTriTrongFile(hs, m, out _), tt), i => i);
        return hs.MapTrongFile.First(x => x.RecordAt == m.RecordAt);
    }

    /// <summary>Ghi thuộc tính hexdump; trả các trường tệp không có chỗ lưu.</summary>
    internal static List<string> SuaThuocTinhHexdump(HoSoOls hs, ThuocTinhHexdump tt)
    {
        GhiBanGhi(hs, OlsThuocTinhGhi.VaHexdump(hs.Tho, BanGhiHexdump(hs), tt, out var khongLuu), i => i);
        return khongLuu;
    }

    /// <summary>Đặt vùng đổi giá trị của cửa sổ hexdump.</summary>
    internal static void SuaVungHexdump(HoSoOls hs, double mn, double mx)
        => GhiBanGhi(hs, OlsThuocTinhGhi.VaVungHexdump(hs.Tho, BanGhiHexdump(hs), mn, mx), i => i);

    /// <summary>Xoá bản ghi của map; chỉ số bản ghi bị xoá chờ đồng bộ sang các cửa sổ khác.</summary>
    internal static void XoaMap(HoSoOls hs, OlsMap m)
    {
        var tho = OlsThuocTinhGhi.XoaBanGhi(hs.Tho, ViTriTrongFile(hs, m, out int i));
        GhiBanGhi(hs, tho, DoiChiSoSauXoa(new[] { i }));
        hs.XoaChuaDongBo.Add(i);
    }

    /// <summary>Chỉ số bản ghi cũ → mới sau các lần xoá (theo thứ tự xoá); -1 = đã xoá.</summary>
    internal static Func<int, int> DoiChiSoSauXoa(int[] daXoa) => i =>
    {
        foreach (int x in daXoa)
        {
            if (i == x) return -1;
            if (i > x) i--;
        }
        return i;
    };

    /// <summary>
    /// Cửa sổ <paramref name="dich"/> theo vỏ tệp của <paramref name="nguon"/>, giữ ảnh đang sửa
    /// của mình và các map có bản ghi không đổi (ghép theo <paramref name="doi"/>).
    /// </summary>
    internal static void DongBoCuaSo(HoSoOls dich, HoSoOls nguon, Func<int, int> doi)
    {
        if (ReferenceEquals(dich.Tho, nguon.Tho)) return;
        if (nguon.Du.Versions.Count < dich.Du.Versions.Count)
            throw new InvalidOperationException("versions were removed in another window — reopen this version.");
        Nhan(dich, nguon.Tho, dich.Du.VersionMo, doi);
        dich.ThoCoSuaGhep = nguon.ThoCoSuaGhep;
        dich.ThoKhacLucLuu = nguon.ThoKhacLucLuu;
        dich.SoLanDoiVersion = nguon.SoLanDoiVersion;
    }

    // ---------------- Undo of record edits ----------------

    /// <summary>Bản chụp khối danh sách map (từ số map khai tới dấu khối dữ liệu); rỗng khi không có.</summary>
    internal static byte[] KhoiHienTai(HoSoOls hs)
    {
        int het = ViTriKhoiDuLieu(hs.Tho), dau = ViTriSoMapKhai(hs.Tho, het);
        return dau < 0 ? Array.Empty<byte>() : hs.Tho.AsSpan(dau, het - dau).ToArray();
    }

    /// <summary>Phần khác nhau giữa hai bản chụp khối: phần đầu và phần đuôi chung được bỏ.</summary>
    internal static DoanKhoi SoKhoi(byte[] truoc, byte[] sau)
    {
        int n = Math.Min(truoc.Length, sau.Length), dau = 0, duoi = 0;
        while (dau < n && truoc[dau] == sau[dau]) dau++;
        while (duoi < n - dau && truoc[truoc.Length - 1 - duoi] == sau[sau.Length - 1 - duoi]) duoi++;
        return new DoanKhoi
        {
            Dau = dau, Duoi = duoi,
            Truoc = truoc.AsSpan(dau, truoc.Length - dau - duoi).ToArray(),
            Sau = sau.AsSpan(dau, sau.Length - dau - duoi).ToArray(),
        };
    }

    /// <summary>Áp ngược (<paramref name="lui"/>) hoặc xuôi đoạn khối; khối đã đổi khác thì từ chối.</summary>
    internal static void ApDoanKhoi(HoSoOls hs, DoanKhoi k, bool lui)
    {
        if (k == null || k.Rong) return;
        byte[] can = lui ? k.Sau : k.Truoc, moi = lui ? k.Truoc : k.Sau, d = hs.Tho;
        int het = ViTriKhoiDuLieu(d), dau = ViTriSoMapKhai(d, het), at = dau + k.Dau;
        if (dau < 0 || het - dau != k.Dau + can.Length + k.Duoi || !d.AsSpan(at, can.Length).SequenceEqual(can))
            throw new InvalidOperationException("the map records of the file changed since this step. Nothing changed; undo the newer edit first.");
        byte[] tho;
        if (can.Length == moi.Length) { tho = (byte[])d.Clone(); moi.CopyTo(tho, at); }
        else tho = OlsThuocTinhGhi.ThayDoan(d, at, can.Length, moi);
        GhiBanGhi(hs, tho, i => i);
    }

    // ---------------- Cells and bytes ----------------

    /// <summary>Lý do không sửa được ô của map <paramref name="m"/>; null = được.</summary>
    internal static string? LyDoKhongSua(HoSoOls hs, OlsMap m)
        => m.KhongDocDuoc != null ? "\"" + m.Name + "\" " + m.KhongDocDuoc + "." : hs.NgoaiCua(m)?.LyDoKhoa();

    /// <summary>Ghi bảng giá trị vào ảnh đang sửa; trả số ô đã đổi, <paramref name="note"/> báo ô bị chặn biên.</summary>
    internal static int SuaBang(HoSoOls hs, OlsMap m, double[,] vals, out string? note)
    {
        if ((hs.LyDoKhoaGhi ?? LyDoKhongSua(hs, m)) is { } ly) throw new InvalidOperationException(ly);
        int doi = m.Write(hs.Du.Image, vals);
        note = null;
        if (m.Float || m.Bit || m.NghichDao) return doi;
        // A cell more than one raw step away from its value was clamped to the cell type.
        var sau = m.Read(hs.Du.Image);
        int chan = 0;
        for (int r = 0; r < m.Rows; r++)
            for (int c = 0; c < m.Cols; c++)
                if (Math.Abs(sau[r, c] - vals[r, c]) >= Math.Abs(m.Factor) * 0.999) chan++;
        if (chan > 0) note = chan + " cell(s) lay outside the range of the cell type and were limited to it.";
        return doi;
    }

    /// <summary>Ghi byte thô vào ảnh đang sửa.</summary>
    internal static void SuaTho(HoSoOls hs, int viTri, byte[] moi)
    {
        if (hs.LyDoKhoaAnh is { } ly) throw new InvalidOperationException(ly);
        var img = hs.Du.Image;
        if (viTri < 0 || (long)viTri + moi.Length > img.Length)
            throw new ArgumentOutOfRangeException(nameof(viTri), moi.Length + " bytes at " + viTri + " fall outside the image of " + img.Length + " bytes.");
        Buffer.BlockCopy(moi, 0, img, viTri, moi.Length);
    }

    // ---------------- Outside definitions and self-check ----------------

    /// <summary>Nhận map của tệp A2L làm nguồn ngoài; khoá sửa theo kết quả tự kiểm của nó.</summary>
    internal static void NhanDinhNghiaA2l(HoSoOls hs, A2lResult res)
    {
        hs.TuKiem = res.TuKiem;
        hs.GhiNhanNgoai(Nguon("A2L " + res.Project, res.Maps, kq => res.TuKiem = kq,
            () => res.LyDoKhoaGhi is "" ? "the A2L definitions were not checked against this image." : res.LyDoKhoaGhi));
    }

    /// <summary>Nhận map của gói map làm nguồn ngoài; gói dựng trên ảnh cỡ khác thì từ chối.</summary>
    internal static void NhanMapPack(HoSoOls hs, KetQuaKpPack p)
    {
        if (p.CoAnhDich != hs.Du.Image.Length)
            throw new InvalidOperationException("the pack was laid out against an image of " + p.CoAnhDich + " bytes; the open version has " + hs.Du.Image.Length + " bytes.");
        hs.TuKiem = p.TuKiem;
        hs.GhiNhanNgoai(Nguon("map pack", p.Maps, kq => p.TuKiem = kq, () => p.LyDoKhoaGhi));
    }

    /// <summary>Chép giá trị của gói vào ảnh đang sửa; trả số byte đã đổi.</summary>
    internal static int NhapGiaTriMapPack(HoSoOls hs, KetQuaKpPack p)
    {
        if ((hs.LyDoKhoaAnh ?? p.LyDoKhoaGhi) is { } ly) throw new InvalidOperationException(ly);
        return KpPack.ChepGiaTri(p, hs.Du.Image);
    }

    /// <summary>
    /// Tự kiểm lại nguồn ngoài của <paramref name="m"/> trên ảnh hiện tại trước khi ghi; trả cảnh báo
    /// (hoặc null), ném <see cref="InvalidOperationException"/> khi kết quả khoá sửa.
    /// </summary>
    internal static string? ChotTuKiem(HoSoOls hs, OlsMap m)
    {
        var n = hs.NgoaiCua(m);
        if (n == null) return null;
        var kq = TuKiemDinhNghia.Kiem(hs.Du.Image, n.Maps);
        hs.TuKiem = kq;
        var canh = n.DatTuKiem(kq);
        if ((n.LyDoKhoa() ?? kq.LyDoKhoaGhi) is { } ly) throw new InvalidOperationException(ly);
        return canh;
    }

    private static NguonNgoai Nguon(string ten, IReadOnlyList<OlsMap> maps, Action<KetQuaTuKiem> dat, Func<string?> lyDo) => new()
    {
        Ten = ten, Maps = maps, LyDoKhoa = lyDo,
        DatTuKiem = kq =>
        {
            dat(kq);
            return kq.Nen == KetLuanKiem.Xam
                ? "⚠ " + ten + ": only " + kq.NenTiLe.ToString("0.#") + " % of the axes ascend at their declared addresses — check the definitions."
                : null;
        },
    };

    // ---------------- Save state ----------------

    /// <summary>Bản chụp Version 0 như trong tệp đã lưu.</summary>
    internal static byte[] ChupOriginalDaLuu(HoSoOls hs) => (byte[])(hs.OriginalTruocSua ?? hs.Du.Original ?? hs.Du.Image).Clone();

    /// <summary>Dữ liệu chưa lưu: ảnh đang mở đã sửa, bản ghi map đã ghi, hoặc vỏ tệp khác lúc lưu.</summary>
    internal static bool CoDuLieuChuaLuu(HoSoOls hs) => hs.ThoKhacLucLuu || hs.ThoCoSuaGhep || AnhDaDoi(hs);

    /// <summary>Thay đổi chưa lưu: dữ liệu, hoặc danh sách Version đã đổi.</summary>
    internal static bool CoThayDoiChuaLuu(HoSoOls hs)
        => CoDuLieuChuaLuu(hs) || hs.SoLanDoiVersion > 0 || hs.Du.Versions.Count != hs.SoVersionLucLuu;

    // ---------------- Helpers ----------------

    private static bool AnhDaDoi(HoSoOls hs) => !hs.Du.Image.AsSpan().SequenceEqual(hs.VersionMoTruocSua);

    private static void KiemVersion(HoSoOls hs, int k)
    {
        if (k < 0 || k >= hs.Du.Versions.Count)
            throw new ArgumentOutOfRangeException(nameof(k), "Version " + k + " does not exist; the project has " + hs.Du.Versions.Count + ".");
    }

    private static void MoTu(HoSoOls hs, byte[] d, string path, int k)
    {
        hs.Tho = d;
        hs.Du = Ols.Load(d, path, k);
        hs.VersionMoTruocSua = hs.Du.Versions[hs.Du.VersionMo].Image;
        hs.GhiNhanMapTrongFile(hs.Du.Maps);
    }

    /// <summary>Ảnh <paramref name="anh"/> vào ô Version <paramref name="k"/> của vỏ <paramref name="d"/>, cùng CRC và tổng của nó.</summary>
    internal static void GhiAnh(HoSoOls hs, byte[] d, byte[] anh, int k)
    {
        if (anh.Length != hs.CoAnhLucMo)
            throw new ArgumentException("The image has " + anh.Length + " bytes; the versions of this project hold " + hs.CoAnhLucMo + " bytes.");
        var bv = OlsBanGhiVersion.Doc(d, out string loi) ?? throw new InvalidDataException(loi);
        int at = bv.AnhThu(k);
        Buffer.BlockCopy(anh, 0, d, at, anh.Length);
        BitConverter.GetBytes(OlsBanGhiVersion.Crc(d, at, bv.CoAnh)).CopyTo(d, bv.ViTriCrc + 4 + 4 * k);
        if (k == 0) BitConverter.GetBytes(OlsBanGhiVersion.Tong8(d, at, bv.CoAnh)).CopyTo(d, bv.ViTriTong8Original);
    }

    private static int ViTriTrongFile(HoSoOls hs, OlsMap m, out int i)
    {
        var ds = hs.MapTrongFile;
        for (i = 0; i < ds.Count; i++)
            if (ReferenceEquals(ds[i], m)) return m.RecordAt;
        throw new ArgumentException("\"" + m.Name + "\" is not a map record of the .ols file.");
    }

    private static int BanGhiHexdump(HoSoOls hs)
        => hs.Du.BanGhiMap?.Find(r => r.Kieu == 1)?.ViTri ?? throw new InvalidOperationException("this project has no hexdump record.");

    private static void GhiBanGhi(HoSoOls hs, byte[] tho, Func<int, int> doi)
    {
        Nhan(hs, tho, hs.Du.VersionMo, doi);
        hs.ThoCoSuaGhep = true;
    }

    /// <summary>Bytes of the map record at <paramref name="at"/>; empty when unreadable.</summary>
    private static ReadOnlySpan<byte> BanGhi(byte[] d, int at)
    {
        OlsDanhSachMap.DocMotBanGhi(d, at, BitConverter.ToUInt32(d, 16), out _, out int het);
        return het > at ? d.AsSpan(at, het - at) : default;
    }

    /// <summary>
    /// Takes <paramref name="tho"/> as the new shell and rereads <c>Du</c> at version <paramref name="k"/>.
    /// With <paramref name="doi"/> the same version stays open: its edited image is kept, maps are
    /// built on it, and an old map object is kept where <paramref name="doi"/> pairs it with a
    /// record of identical bytes. Session-only parts of the project carry over.
    /// </summary>
    private static void Nhan(HoSoOls hs, byte[] tho, int k, Func<int, int>? doi)
    {
        var cu = hs.Du;
        var moi = Ols.Load(tho, cu.Path, k);
        if (doi != null)
        {
            moi.Image = cu.Image;
            if (moi.BanGhiMap != null) moi.Maps = moi.BanGhiMap.Where(r => r.Kieu != 1).Select(r => Ols.TuBanGhi(r, cu.Image)).ToList();
        }
        Ols.DecideEndian(moi);
        if (doi != null)
        {
            var cuTep = hs.MapTrongFile;
            for (int i = 0; i < cuTep.Count; i++)
            {
                int j = doi(i);
                var a = BanGhi(hs.Tho, cuTep[i].RecordAt);
                if (j < 0 || j >= moi.Maps.Count || a.Length == 0 || !a.SequenceEqual(BanGhi(tho, moi.Maps[j].RecordAt))) continue;
                cuTep[i].RecordAt = moi.Maps[j].RecordAt;
                moi.Maps[j] = cuTep[i];
            }
        }
        (moi.GhiChu, moi.LyDoGhiChu, moi.SyncBlock, moi.LyDoSyncBlock, moi.Eprom, moi.LyDoEprom) = (cu.GhiChu, cu.LyDoGhiChu, cu.SyncBlock, cu.LyDoSyncBlock, cu.Eprom, cu.LyDoEprom);
        (moi.ThuMuc, moi.ThuocTinh, moi.LyDoThuocTinh) = (cu.ThuMuc, cu.ThuocTinh, cu.LyDoThuocTinh);
        var ngoai = cu.Maps.Where(m => !hs.LaMapTrongFile(m)).ToList();
        hs.Tho = tho;
        hs.Du = moi;
        hs.VersionMoTruocSua = moi.Versions[moi.VersionMo].Image;
        hs.GhiNhanMapTrongFile(moi.Maps);
        moi.Maps.AddRange(ngoai);
    }
}
