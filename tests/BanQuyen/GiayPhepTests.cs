using System.Text;
using BeltaNix.Licence;
using Xunit;

namespace MiroviaTune.Tests.BanQuyen;

public class GiayPhepTests
{
    static readonly DateTime Nay = new(2026, 3, 10);

    // Ngoài Windows không có mã máy; trạng thái KhongCoMaMay và mọi lệnh bị từ chối với lý do của thư viện.
    [Fact]
    public void Nap_KhongCoMaMay_TuChoiMoiLenh()
    {
        using var d = new ThuMucTam();
        var gp = new GiayPhepMayNay(d.DuongDan);
        gp.Nap();
        Assert.Null(gp.MaMayNay);
        Assert.Equal(TrangThaiGiayPhep.KhongCoMaMay, gp.KetQua.TrangThai);
        var q = gp.Hoi("Edit data");
        Assert.False(q.Mo);
        Assert.Equal(VeNgu2.Tieu29, q.MaLyDo);
        Assert.Equal("Edit data" + VeNgu2.Tieu32 + gp.KetQua.LyDo, q.LyDo);
        Assert.Empty(Directory.GetFileSystemEntries(d.DuongDan));
        Assert.Equal(TrangThaiGiayPhep.ChuaCo, GiayPhep.Doc(" \r\n\t ", Array.Empty<System.Security.Cryptography.RSA>()).TrangThai);
    }

    static string B64(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    // Khoá sai dạng, của sản phẩm khác, định dạng mới hơn hay không có chữ ký đều bị từ chối và không được lưu.
    [Fact]
    public void KichHoat_KhoaBiTuChoi_KhongLuu()
    {
        using var d = new ThuMucTam();
        var so = new ONhoBoNho();
        var gp = TroGiup.MayThu(d.DuongDan, Nay, so);
        File.WriteAllText(gp.FileKhoa, "khoa-cu");
        var khongKy = "v4." + B64(Encoding.UTF8.GetBytes("sanpham=rignostune\nmamay=ABCDEFGHJK")) + "\n." + B64(new byte[66]);
        var cacKhoa = new (string, TrangThaiGiayPhep)[]
        {
            ("khong phai khoa", TrangThaiGiayPhep.KhongHopLe),
            (cl.dh.bU() + ".AAAA.AAAA", TrangThaiGiayPhep.KhacSanPham),
            (cl.dh.bu() + "AAAA", TrangThaiGiayPhep.KhacSanPham),
            ("v5.AAAA.AAAA", TrangThaiGiayPhep.DinhDangMoiHon),
            ("v12.AAAA.AAAA", TrangThaiGiayPhep.DinhDangMoiHon),
            ("v3.AAAA.AAAA", TrangThaiGiayPhep.KhongHopLe),
            ("v4.AAAA", TrangThaiGiayPhep.KhongHopLe),
            ("v4.AA+A.AAAA", TrangThaiGiayPhep.KhongHopLe),
            (khongKy, TrangThaiGiayPhep.KhongHopLe),
        };
        foreach (var (khoa, trangThai) in cacKhoa)
        {
            var kq = gp.KichHoat(khoa);
            Assert.Equal(trangThai, kq.TrangThai);
            Assert.False(kq.DungDuoc);
        }
        Assert.Equal("khoa-cu", File.ReadAllText(gp.FileKhoa));
        Assert.Null(so.NoiDung);
        Assert.False(gp.Hoi("Save").Mo);
    }

    static NoiDungKhoa Khoa() => new()
    {
        MaKhoa = "ABCDEFGHJK", May = TroGiup.MaMayThu, Cap = new DateTime(2026, 3, 1), Het = new DateTime(2026, 3, 20), Luot = 5,
    };

    // Luật chấm một khoá đã qua chữ ký: máy, gỡ, hạn (chống lùi đồng hồ), lượt.
    [Fact]
    public void Cham_ThuTuMayGoHanLuot()
    {
        Assert.Equal(TrangThaiGiayPhep.SaiMay,
            GiayPhep.Cham(Khoa(), "ZZZZ-ZZZZ-ZZZZ-ZZZZ", Nay, new TrangThaiDem(99, null, Nay)).TrangThai);

        var go = GiayPhep.Cham(Khoa(), TroGiup.MaMayThu.ToLowerInvariant(), Nay, new TrangThaiDem(0, null, Nay.AddHours(5)));
        Assert.Equal(TrangThaiGiayPhep.DaGo, go.TrangThai);
        Assert.Equal(Nay, go.NgayGo);

        // Đồng hồ lùi: lần dùng cuối sau hạn thì vẫn hết hạn.
        var lui = GiayPhep.Cham(Khoa(), TroGiup.MaMayThu, Nay, new TrangThaiDem(1, new DateTime(2026, 3, 21), null));
        Assert.Equal(TrangThaiGiayPhep.HetHan, lui.TrangThai);
        Assert.True(lui.LaKhoaThatCuaMayNay);
        // Ngày hết hạn vẫn dùng được.
        Assert.Equal(TrangThaiGiayPhep.HoatDong, GiayPhep.Cham(Khoa(), TroGiup.MaMayThu, new DateTime(2026, 3, 20, 23, 0, 0), default).TrangThai);

        // Trước ngày cấp thì mốc hiệu lực là ngày cấp; số ngày còn tính cả hai đầu.
        var som = GiayPhep.Cham(Khoa(), TroGiup.MaMayThu, new DateTime(2026, 2, 1), default);
        Assert.Equal(new DateTime(2026, 3, 1), som.NgayHieuLuc);
        Assert.Equal(20, som.SoNgayCon(new DateTime(2026, 2, 1)));

        var du = GiayPhep.Cham(Khoa(), TroGiup.MaMayThu, Nay, new TrangThaiDem(5, Nay, null));
        Assert.Equal(TrangThaiGiayPhep.HoatDong, du.TrangThai);
        Assert.Equal(0, du.LuotCon);
        Assert.Equal(TrangThaiGiayPhep.HetLuot, GiayPhep.Cham(Khoa(), TroGiup.MaMayThu, Nay, new TrangThaiDem(6, Nay, null)).TrangThai);
    }

    // Nội dung khoá: mỗi dòng "tên=giá trị", không dòng trống, không trùng tên.
    [Fact]
    public void TachTruong_TuChoiDongSaiVaTrungTen()
    {
        Assert.Equal("b=c", GiayPhep.TachTruong("a=b=c\nd=")!["a"]);
        Assert.Null(GiayPhep.TachTruong("a=1\n"));
        Assert.Null(GiayPhep.TachTruong("a=1\na=2"));
        Assert.Null(GiayPhep.TachTruong("=1"));
        Assert.True(GiayPhep.LaMaPlugin("RC810"));
        Assert.False(GiayPhep.LaMaPlugin("rc810"));
        Assert.False(GiayPhep.LaMaPlugin(new string('A', 17)));
    }
}
