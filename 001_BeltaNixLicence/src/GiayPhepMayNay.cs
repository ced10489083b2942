using System;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace BeltaNix.Licence;

public sealed class GiayPhepMayNay {
    private readonly object _trangThai = new();
    // Khoá đã đếm trong phiên này: sống đến khi phiên dừng, không dọn theo
    // từng lần gọi, để mỗi khoá chỉ được đếm một lần mỗi phiên.
    private readonly System.Collections.Generic.HashSet<string> _daDem =
        new(StringComparer.Ordinal);
    private readonly RSA _khoaThu;
    private readonly Func<DateTime> _dongHo;
    private readonly Func<string, string, DateTime?, DateTime, bool> _chotHai;
    private readonly DemLuot _dem;

    public const int LamMoiKhiConNgay = 14;
    private const string DauFileMayChu = "mirovia-may-chu-2";
    private const string DauFileMayChuDoi1 = "mirovia-may-chu-1";

    public static string ThuMucMacDinh => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        DiaDiem.TenCongTy(), DiaDiem.TenSan());

    public string FileKhoa { get; }
    public string ThuMucKho { get; }
    /// <summary>Mã máy tra từ máy, hoặc null nếu không có ID máy → không
    /// kích hoạt/kiểm tra được (xem MaMay.CuaMayNay).</summary>
    public string MaMayNay { get; }
    /// <summary>Mã máy ĐỜI TRƯỚC, hoặc null nếu không có. Khoá cấp theo nó
    /// vẫn dùng được sau khi máy có mã mới.</summary>
    public string MaMayDoi1 { get; }

    /// <summary>Dùng production: khoá công khai nhúng sẵn.</summary>
    public GiayPhepMayNay(string thuMuc) : this(thuMuc, DemLuot.TrenMayNay(thuMuc)) { }

    internal GiayPhepMayNay(string thuMuc, DemLuot dem) {
        FileKhoa = Path.Combine(thuMuc, DiaDiem.TenTep());
        ThuMucKho = Path.Combine(thuMuc, DiaDiem.TenKho());
        MaMayNay = MaMay.CuaMayNay();
        // Without a current ID, no previous ID is looked up either.
        MaMayDoi1 = MaMayNay == null ? null : MaMay.CuaMayNayDoi1();
        _dongHo = () => DateTime.Now;
        _chotHai = ChotHai.DongY;
        _dem = dem;
    }

    /// <summary>Khi test.</summary>
    internal GiayPhepMayNay(string thuMuc, string maMay,
        RSA khoaCongKhai, Func<DateTime> dongHo, DemLuot dem,
        string maMayDoi1 = null) {
        FileKhoa = Path.Combine(thuMuc, DiaDiem.TenTep());
        ThuMucKho = Path.Combine(thuMuc, DiaDiem.TenKho());
        MaMayNay = maMay;
        MaMayDoi1 = maMay == null ? null : maMayDoi1;
        _khoaThu = khoaCongKhai;
        _dongHo = dongHo;
        _dem = dem;
        // Chấp cả mã đời MỚI lẫn đời TRƯỚC: chữ ký vẫn gắn mã máy của chính
        // máy đó.
        _chotHai = (file, plugin, ngayRaDoi, nay) => {
            // With no machine ID, the second check always refuses.
            if (maMay == null) {
                return false;
            }
            var moTa = DocKhoa(file);
            return ChotHai.Hop(moTa, maMay, nay, plugin, ngayRaDoi, khoaCongKhai)
                || (maMayDoi1 != null
                    && ChotHai.Hop(moTa, maMayDoi1, nay, plugin, ngayRaDoi, khoaCongKhai));
        };
    }

    /// <summary>Khoá cấp cho mã đời trước thì chấm theo mã đời trước, còn lại
    /// theo mã mới.</summary>
    private string MaMayCuaKhoa(NoiDungKhoa moTa) {
        // IDs are compared ignoring case. A key matching the previous ID is judged against it;
        // every other key is judged against the current ID.
        if (MaMayDoi1 != null && string.Equals(moTa.May,
            MaMayDoi1, StringComparison.OrdinalIgnoreCase)) {
            return MaMayDoi1;
        }
        return MaMayNay;
    }

    public KetQuaGiayPhep KetQua {
        get { lock (_trangThai) return DanhGia(_khoa, _dongHo(), false);
 }
    }

    /// <summary>Đọc khoá đã lưu trên máy và đếm lượt dùng một lần cho phiên
    /// này.</summary>
    public void Nap() {
        string dir = Path.GetDirectoryName(FileKhoa);
        // The folder is only adjusted if it already exists. Nap never creates it.
        if (Directory.Exists(dir)) {
            ThuMucDungChung.DamBao(dir);
        }
        lock (_trangThai) {
            _khoa = DocKhoa(FileKhoa);
            DemNeuChuaDem(_khoa);
        }
    }

    /// <summary>Kích hoạt bằng khoá; khoá chỉ được lưu khi dùng được.</summary>
    public KetQuaGiayPhep KichHoat(string khoa) { lock (_trangThai) return KichHoatKhoa(khoa); }

    private KetQuaGiayPhep KichHoatKhoa(string khoaGoc) {
        string khoa = GiayPhep.BoKhoangTrang(khoaGoc);
        DateTime nay = _dongHo();
        // Passing true counts one extra use up front, so a key already at its activation limit is
        // refused here, before anything is written to disk.
        KetQuaGiayPhep thu = DanhGia(khoa, nay, true);
        if (!thu.DungDuoc) {
            return thu;
        }
        // The key is saved only after it has been judged usable. A refused key never replaces the
        // one already on disk.
        ThuMucDungChung.DamBao(Path.GetDirectoryName(FileKhoa));
        GhiQuaTam.Ghi(FileKhoa, khoa);
        _khoa = khoa;
        // This runs before the final evaluation, so the returned result already includes this
        // session's count and the use is not added twice.
        DemNeuChuaDem(khoa);
        // The evaluation is repeated without the extra use, because the counter now holds the real
        // count.
        return DanhGia(khoa, nay, false);
    }

    /// <summary>Gỡ khoá khỏi máy. Trả mã gỡ để gửi đi, hoặc null nếu không
    /// có khoá thật của máy này.</summary>
    public string Go() { lock (_trangThai) return GoKhoa(); }

    private string GoKhoa() {
        DateTime nay = _dongHo();
        // If Nap has not run yet, the key is read from disk, so Go still finds the saved key.
        KetQuaGiayPhep k = DanhGia(_khoa ?? DocKhoa(FileKhoa), nay);
        if (k.LaKhoaThatCuaMayNay) {
            // The use is released only for this machine's real key.
            _dem.Go(k.MaKhoa, nay);
        }
        // Deletion failures are ignored. The in-memory key, store and ticket are cleared
        // regardless.
        try {
            if (File.Exists(FileKhoa)) {
                File.Delete(FileKhoa);
            }
        } catch (IOException) { } catch (UnauthorizedAccessException) { }
        XoaFileMayChu();
        _khoa = null;
        _kho = null;
        _khoCuaKhoa = null;
        return k.LaKhoaThatCuaMayNay && MaMayNay != null
            ? MaGuiDi.TaoGo(k.ChoMay, k.MaKhoa, nay) : null;
    }

    /// <summary>Mã yêu cầu bên phía web. null nếu không lấy được mã máy.</summary>
    public string TaoMaYeuCau(string phienBanApp) {
        if (MaMayNay == null) return null;
        DateTime nay = _dongHo();
        KetQuaGiayPhep k;
        // Only the evaluation is locked. Building the code uses the snapshot taken here.
        lock (_trangThai) k = DanhGia(_khoa, nay);
        return MaGuiDi.TaoYeuCau(MaMayNay, Environment.MachineName, phienBanApp,
            k.LaKhoaThatCuaMayNay ? k.MaKhoa : null, nay);
    }

    /// <summary>Một cửa cho app hỏi quyền dùng một lệnh: chấm khoá hiện tại
    /// rồi kiểm thêm chốt thứ hai cho plugin.</summary>
    public PhanQuyetGiayPhep Hoi(string tenLenh,
        string plugin = null, DateTime? ngayRaDoi = null) {
        DateTime nay = _dongHo();
        // Evaluation and the second check share one lock, so the key cannot change between them.
        lock (_trangThai) {
        KetQuaGiayPhep k = DanhGia(_khoa, nay);
        bool hop = k.DungDuoc && _chotHai(FileKhoa, plugin,
            ngayRaDoi, nay);
        return CongGiayPhep.Hoi(k, hop, tenLenh, plugin: plugin,
            ngayRaDoi: ngayRaDoi);
        }
    }

    private string _khoa;
    private KhoMaHoa _kho;
    private string _khoCuaKhoa;

    /// <summary>Mở kho bằng khoá CỦA CHÍNH MÁY NÀY.</summary>
    public KhoMaHoa Kho {
        get {
            lock (_trangThai) {
                // The cached store is reused only while it was built for the same key string. Any
                // change to _khoa, including a change to null, rebuilds it.
                if (_kho != null && _khoCuaKhoa == _khoa) {
                    return _kho;
                }
                KetQuaGiayPhep k = DanhGia(_khoa, _dongHo());
                // A store opened for any key other than this machine's own real key, or with no
                // wrapped data, gets a null wrap key.
                byte[] goi = k.LaKhoaThatCuaMayNay && k.KhoGoi.Length > 0
                            && MaMayNay != null
                    ? KhoMaHoa.MoChoMay(k.KhoGoi, k.ChoMay) : null;
                _kho = new KhoMaHoa(ThuMucKho, goi);
                _khoCuaKhoa = _khoa;
                return _kho;
            }
        }
    }

    private void DemNeuChuaDem(string khoa) {
        KetQuaGiayPhep k = DanhGia(khoa, _dongHo());
        // HashSet.Add returns false for a key seen earlier in this session, so each key reaches
        // the counter at most once per session, however often Nap or KichHoat runs.
        if (k.LaKhoaThatCuaMayNay && _daDem.Add(k.MaKhoa)) {
            _dem.Dem(k.MaKhoa, _dongHo());
        }
    }

    /// <summary>Kéo bộ đếm về ngày cấp của khoá máy chủ vừa trả, nếu khoá
    /// đúng của máy này. Chạy dưới _trangThai.</summary>
    private void KeoNgayTheoKhoa(string khoaThu) {
        // This mirrors DanhGia. Embedded public keys are created for each call and disposed in the
        // finally block. An injected key belongs to the caller and is never disposed here.
        bool laKhoaNhungMoiPhat = _khoaThu == null;
        System.Security.Cryptography.RSA[] roBa = laKhoaNhungMoiPhat
            ? GiayPhep.CacKhoaNhung() : System.Array.Empty<System.Security.Cryptography.RSA>();
        try {
            var moTa = laKhoaNhungMoiPhat
                ? GiayPhep.Doc(GiayPhep.BoKhoangTrang(khoaThu), roBa).Item2
                : GiayPhep.Doc(GiayPhep.BoKhoangTrang(khoaThu), _khoaThu).Item2;
            // The counter is pulled back only for a key issued to this machine's current or
            // previous ID. A key for another machine leaves the counter alone.
            if (moTa == null || MaMayNay == null
                || !string.Equals(moTa.May, MaMayCuaKhoa(moTa), 
                    System.StringComparison.OrdinalIgnoreCase)) {
                return;
            }
            _dem.KeoVeNgay(moTa.Cap);
        } finally {
            foreach (var k in roBa) {
                k.Dispose();
            }
        }
    }

    private KetQuaGiayPhep DanhGia(string khoa, DateTime nay, bool tinhLuotKichHoat = false) {
        if (MaMayNay == null) {
            return new KetQuaGiayPhep { TrangThai = TrangThaiGiayPhep.KhongCoMaMay };
        }
        // Khoá nhúng: dispose hết sau khi giải mã.
        bool laKhoaNhungMoiPhat = _khoaThu == null;
        RSA[] roBa = laKhoaNhungMoiPhat ? GiayPhep.CacKhoaNhung() : System.Array.Empty<RSA>();
        TrangThaiGiayPhep trangThai;
        NoiDungKhoa moTa;
        try {
            (trangThai, moTa) = laKhoaNhungMoiPhat
                ? GiayPhep.Doc(khoa, roBa)
                : GiayPhep.Doc(khoa, _khoaThu);
        } finally {
            foreach (var k in roBa) k.Dispose();
        }
        if (moTa == null) {
            return new KetQuaGiayPhep { TrangThai = trangThai };
        }
        // Chỉ Kích hoạt mới cộng trước 1 lượt, khi khoá chưa được đếm trong
        // phiên này.
        TrangThaiDem dem = _dem.Doc(moTa.MaKhoa);
        if (tinhLuotKichHoat && !_daDem.Contains(moTa.MaKhoa)) {
            dem = dem with { DaDung = dem.DaDung + 1 };
        }
        return GiayPhep.Cham(moTa, MaMayCuaKhoa(moTa), nay, dem);
    }

    private static string DocKhoa(string duongDan) {
        try {
            // The content is trimmed. A missing or unreadable file is treated as having no key.
            return File.Exists(duongDan) ? File.ReadAllText(duongDan).Trim() : null;
        } catch (IOException) {
            return null;
        } catch (UnauthorizedAccessException) {
            return null;
        }
    }

    public string FileMayChu =>
        Path.Combine(Path.GetDirectoryName(FileKhoa), DiaDiem.TenTepMayChu());

    public bool CoDangKyOnline => DocVeMayChu().HasValue;

    /// <summary>Xem tình trạng ghế của tài khoản cho máy này.
    /// <param name="ma2fa">2FA: mã TOTP người dùng, hoặc null.</param>
    /// </summary>
    public Task<KetQuaTrucTuyen<GheTrucTuyen>> XemGheAsync(
        DangKyTrucTuyen mayChu, string taiKhoan, string matKhau,
        string ma2fa = null, CancellationToken ct = default) {
        if (MaMayNay == null) {
            return Task.FromResult(new KetQuaTrucTuyen<GheTrucTuyen> {
                Ma = DiaDiem.MaKhongCoMaMay(), Loi = DiaDiem.CauKhongCoMaMay() });
        }
        return mayChu.XemGheAsync(taiKhoan, matKhau, MaMayNay, ma2fa, ct);
    }

    /// <summary>Vé máy chủ đã lưu trên máy này, hoặc null nếu thiếu, hỏng
    /// hoặc không mở được bằng mã máy.</summary>
    private (string maCongKhai, string biMat, string maMay)? DocVeMayChu() {
        if (MaMayNay == null) {
            return null;
        }

        string van = DocKhoa(FileMayChu);
        if (van == null) {
            return null;
        }
        // Line endings are normalised first. The ticket must have exactly three lines: header,
        // public ID and wrapped secret.
        string[] cong = van.Replace(DiaDiem.KieuXuongDongKhac(), DiaDiem.KieuXuongDong()).Split('\n');
        if (cong.Length != 3 || !MaHopLe(cong[1])) {
            return null;
        }
        // Vé thuộc mã máy nào: mã mới hoặc mã đời trước.
        string maKy = cong[0] == DiaDiem.DauMayChu() ? MaMayNay
            : cong[0] == DiaDiem.DauMayChuDoi1() ? MaMayDoi1 : null;
        if (maKy == null) {
            return null;
        }

        // Mã bí mật mở bằng mã máy THUỘC VÉ
        byte[] roBa = KhoMaHoa.MoChoMay(cong[2], maKy);
        return roBa == null ? null : (cong[1], Base64Url.Ma(roBa), maKy);
    }

    /// <summary>Lưu vé máy chủ; bí mật được gói theo mã máy này.</summary>
    private void GhiVeMayChu(string maCongKhai, string biMat) {
        byte[] ke = Base64Url.Giai(biMat);
        // The secret must decode to exactly 32 bytes. The ticket is always written under the
        // current machine ID's header.
        if (MaMayNay == null || ke == null || ke.Length != 32 || !MaHopLe(maCongKhai)) {
            return;
        }
        ThuMucDungChung.DamBao(Path.GetDirectoryName(FileMayChu));
        GhiQuaTam.Ghi(FileMayChu, DiaDiem.DongDauMayChu()
            + maCongKhai + DiaDiem.DauXuongDong() + KhoMaHoa.GoiChoMay(ke, MaMayNay));
    }

    private void XoaFileMayChu() {
        try {
            if (File.Exists(FileMayChu)) File.Delete(FileMayChu);
        } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    private static bool MaHopLe(string ma) {
        // IDs are 4 to 40 characters long, limited to ASCII letters, digits, '-' and '_'. For
        // example, "ab-12" passes and "a b" fails.
        if (ma.Length < 4 || ma.Length > 40) {
            return false;
        }
        foreach (char kyTu in ma) {
            if (!char.IsAsciiLetterOrDigit(kyTu) && kyTu != '-' && kyTu != '_') {
                return false;
            }
        }
        return true;
    }

    private string CauLoiGhi(Exception ex, bool daKichHoat = false) {
        return (daKichHoat ? DiaDiem.CauLoiGhiSauKichHoat() : DiaDiem.CauLoiGhi())
            + ex.Message + DiaDiem.CauLoiGhiGiua()
            + Path.GetDirectoryName(FileKhoa) + DiaDiem.CauLoiGhiCuoi();
    }

    /// <summary>Đăng ký trực tuyến: xin khoá từ máy chủ, kích hoạt và lưu vé
    /// máy chủ. Mất mạng thì gửi lại một lần.</summary>
    public async Task<KetQuaOnline> DangKyOnlineAsync(
        DangKyTrucTuyen mayChu,
        string taiKhoan,
        string matKhau,
        string phienBanApp,
        string ma2fa = null,
        CancellationToken ct = default,
        string phienDangNhap = null) {
        if (MaMayNay == null) {
            return new KetQuaOnline {Cau = DiaDiem.CauChuaCoMaMay() };
        }

        // Mã phiên tự đặt, dùng chung cho cả lần gửi lại.
        string maPhien = Guid.NewGuid().ToString(DiaDiem.DangMaPhien());
        var kq = await mayChu.DangKyAsync(
            taiKhoan,
            matKhau,
            MaMayNay,
            Environment.MachineName,
            phienBanApp,
            maPhien,
            ma2fa,
            ct,
            phienDangNhap
        ).ConfigureAwait(false);
        // There is exactly one retry, and only when the network was lost. Server refusals are
        // returned as they are.
        if (kq.MatMang) {
            kq = await mayChu.DangKyAsync(
                taiKhoan,
                matKhau,
                MaMayNay,
                Environment.MachineName,
                phienBanApp,
                maPhien,
                ma2fa,
                ct,
                phienDangNhap
            ).ConfigureAwait(false);
        }

        if (!kq.Duoc) {
            return new KetQuaOnline {
                Cau = kq.Loi, Ma = kq.Ma, MatMang = kq.MatMang,
                HetGhe = kq.Ma == DiaDiem.MaHetGhe(), TrangTaiKhoan = kq.TrangTaiKhoan };
        }

        bool daDem = false;
        KetQuaGiayPhep kqKho;
        try {
            lock (_trangThai) {
                // This has to run before KichHoat, so the counter already sits at the new key's
                // issue date when the key is evaluated and counted.
                KeoNgayTheoKhoa(kq.GiaTri.Khoa);
            }
            kqKho = KichHoat(kq.GiaTri.Khoa);
            // daDem becomes true only after activation succeeds. A write error from GhiVeMayChu
            // then gets the "after activation" message, while an error inside KichHoat keeps the
            // plain one.
            daDem = kqKho.DungDuoc;
            if (kqKho.DungDuoc && kq.GiaTri.MaCongKhai != null && kq.GiaTri.BiMat != null) {
                GhiVeMayChu(kq.GiaTri.MaCongKhai, kq.GiaTri.BiMat);
            }
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
            return new KetQuaOnline { GiayPhep = KetQua, Cau = CauLoiGhi(ex, daDem) };
        }

        if (!kqKho.DungDuoc) {
            return new KetQuaOnline { Cau = DiaDiem.CauKichHoatLoiDau() + kqKho.LyDo + DiaDiem.CauKichHoatLoiCuoi(),
                GiayPhep = kqKho };
        }
        return new KetQuaOnline {
            Duoc = true, GiayPhep = kqKho,
            Cau = (kq.GiaTri.GiaHan ? DiaDiem.CauGiaHanDau() : DiaDiem.CauDangKyDau())
                + kq.GiaTri.Ghe + DiaDiem.CauGheGiua() + kqKho.DongDemNguoc };
    }

    /// <summary>Làm mới khoá qua máy chủ khi khoá còn ít ngày hơn
    /// soNgayTruoc hoặc không còn hoạt động; khoá đã gỡ thì không làm.</summary>
    public async Task<KetQuaOnline> LamMoiNeuCanAsync(
        DangKyTrucTuyen mayChu,
        string phienBanApp,
        int soNgayTruoc = LamMoiKhiConNgay,
        CancellationToken ct = default) {
        (string maCongKhai, string biMat, string maMay)? mang = DocVeMayChu();
        if (mang == null || MaMayNay == null) {
            return new KetQuaOnline { KhongCan = true, Cau = DiaDiem.CauKhongCoVeLamMoi() };
        }

        KetQuaGiayPhep k = KetQua;
        // A removed key is never renewed. An active key is renewed when its remaining days are at
        // or below soNgayTruoc; if no day count is available, no renewal happens. Every other
        // state tries a renewal.
        bool canLam = k.TrangThai switch {
            TrangThaiGiayPhep.DaGo => false,
            TrangThaiGiayPhep.HoatDong =>
                k.SoNgayCon(_dongHo()) is int n && n <= soNgayTruoc,
            _ => true,
        };
        if (!canLam) {
            return new KetQuaOnline { KhongCan = true, GiayPhep = k,
                Cau = string.Concat(DiaDiem.CauConNgayDau(), k.SoNgayCon(_dongHo()), DiaDiem.CauConNgayCuoi()) };
        }

        var kq = await mayChu.LamMoiAsync(mang.Value.maCongKhai, mang.Value.biMat,
            mang.Value.maMay, phienBanApp, ct).ConfigureAwait(false);

        if (kq.MatMang) {
            return new KetQuaOnline { MatMang = true, GiayPhep = k, Cau = kq.Loi };
        }
        // A ticket the server reports as broken is deleted, so later renewals stop with the "no
        // ticket" answer instead of resending it.
        if (kq.Ma == DiaDiem.MaVeHong()) {
            XoaFileMayChu();
            return new KetQuaOnline { GiayPhep = k, Cau = kq.Loi };
        }
        if (!kq.Duoc) {
            return new KetQuaOnline {
                GiayPhep = k, Ma = kq.Ma, Cau = kq.Loi,
                HetGhe = kq.Ma == DiaDiem.MaHetGhe(), TrangTaiKhoan = kq.TrangTaiKhoan };
        }

        KetQuaGiayPhep kq2;
        try {
            lock (_trangThai) {
                KeoNgayTheoKhoa(kq.GiaTri.Khoa);
            }
            kq2 = KichHoat(kq.GiaTri.Khoa);
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
            return new KetQuaOnline { GiayPhep = k, Cau = CauLoiGhi(ex) };
        }

        return !kq2.DungDuoc
            ? new KetQuaOnline { Cau = DiaDiem.CauLamMoiLoiDau() + kq2.LyDo + DiaDiem.CauLamMoiLoiCuoi(),
                GiayPhep = KetQua }
            : new KetQuaOnline {
                Duoc = true, GiayPhep = kq2, Cau = DiaDiem.CauDaLamMoi() + kq2.DongDemNguoc };
    }

    /// <summary>Trả ghế trên máy chủ rồi gỡ khoá khỏi máy. Mất mạng thì gửi
    /// lại một lần.</summary>
    public async Task<KetQuaOnline> GoOnlineAsync(
        DangKyTrucTuyen mayChu,
        CancellationToken ct = default) {
        (string maCongKhai, string biMat, string maMay)? mang = DocVeMayChu();
        if (mang == null || MaMayNay == null) {
            return new KetQuaOnline {Cau = DiaDiem.CauKhongCoVeGo() };
        }

        // Mã phiên tự đặt, dùng chung cho cả lần gửi lại.
        string maPhien = Guid.NewGuid().ToString(DiaDiem.DangMaPhien());
        var kq = await mayChu.GoAsync(
            mang.Value.maCongKhai,
            mang.Value.biMat,
            mang.Value.maMay,
            maPhien,
            ct
        ).ConfigureAwait(false);
        if (kq.MatMang) {
            kq = await mayChu.GoAsync(
                mang.Value.maCongKhai,
                mang.Value.biMat,
                mang.Value.maMay,
                maPhien,
                ct
            ).ConfigureAwait(false);
        }

        // This check comes after the single retry, so it means both attempts lost the network. The
        // local key is kept.
        if (kq.MatMang) {
            return new KetQuaOnline { MatMang = true, GiayPhep = KetQua,
                Cau = DiaDiem.CauGoMatMang() };
        }
        if (!kq.Duoc) {
            if (kq.Ma == DiaDiem.MaVeHong()) {
                XoaFileMayChu();
            }
            return new KetQuaOnline { GiayPhep = KetQua, Cau = kq.Loi };
        }

        // The key is removed locally only after the server confirms the seat release, so a failed
        // release leaves this machine licensed.
        Go();
        XoaFileMayChu();
        return new KetQuaOnline {
            Duoc = true, GiayPhep = KetQua,
            Cau = kq.GiaTri.KetQua == DiaDiem.KetQuaDaTraGhe()
                ? DiaDiem.CauDaTraGheDau() + kq.GiaTri.Ghe + DiaDiem.CauDaTraGheCuoi()
                : DiaDiem.CauDaGo() };
    }
}
