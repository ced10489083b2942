using BeltaNix.Licence;
using Xunit;

namespace MiroviaTune.Tests.BanQuyen;

public class TrucTuyenTests
{
    static readonly DateTime Nay = new(2026, 3, 10);

    // Xem ghế qua máy chủ thay thế: bị từ chối, không có ghế.
    [Fact]
    public async Task XemGhe_BiTuChoi()
    {
        using var d = new ThuMucTam();
        using var mc = new DangKyTrucTuyen();
        var kq = await TroGiup.MayThu(d.DuongDan, Nay).XemGheAsync(mc, "a@b.c", "mat-khau");
        Assert.False(kq.Duoc);
        Assert.Null(kq.GiaTri);
        Assert.Equal(DangKyTrucTuyen.MaKhongCoMayChu, kq.Ma);
    }

    // Không có mã máy thì đăng ký và xem ghế dừng trước khi gọi máy chủ.
    [Fact]
    public async Task DangKy_KhongCoMaMay_TuChoi()
    {
        using var d = new ThuMucTam();
        using var mc = new DangKyTrucTuyen();
        var gp = new GiayPhepMayNay(d.DuongDan);
        var kq = await gp.DangKyOnlineAsync(mc, "a@b.c", "mat-khau", "1.0");
        Assert.False(kq.Duoc);
        Assert.Equal(DiaDiem.CauChuaCoMaMay(), kq.Cau);
        Assert.Equal(DiaDiem.MaKhongCoMaMay(), (await gp.XemGheAsync(mc, "a@b.c", "mat-khau")).Ma);
        Assert.False(File.Exists(gp.FileKhoa));
    }

    // Không có vé máy chủ thì không làm mới và không trả ghế.
    [Fact]
    public async Task LamMoiVaGo_KhongCoVe()
    {
        using var d = new ThuMucTam();
        using var mc = new DangKyTrucTuyen();
        var gp = TroGiup.MayThu(d.DuongDan, Nay);
        Assert.False(gp.CoDangKyOnline);
        var lm = await gp.LamMoiNeuCanAsync(mc, "1.0", int.MaxValue);
        Assert.True(lm.KhongCan);
        Assert.Equal(DiaDiem.CauKhongCoVeLamMoi(), lm.Cau);
        var go = await gp.GoOnlineAsync(mc);
        Assert.False(go.Duoc);
        Assert.Equal(DiaDiem.CauKhongCoVeGo(), go.Cau);
    }

    // Có vé máy chủ của máy này thì làm mới đi tới máy chủ thay thế, bị từ chối, vé và khoá giữ nguyên.
    [Fact]
    public async Task LamMoi_CoVe_MayChuTuChoi()
    {
        using var d = new ThuMucTam();
        using var mc = new DangKyTrucTuyen();
        var gp = TroGiup.MayThu(d.DuongDan, Nay);
        var ve = DiaDiem.DauMayChu() + "\n" + "ab-12_cd\n" + KhoMaHoa.GoiChoMay(KhoMaHoa.KhoaKhoMoi(), TroGiup.MaMayThu);
        File.WriteAllText(gp.FileMayChu, ve);
        Assert.True(gp.CoDangKyOnline);
        var kq = await gp.LamMoiNeuCanAsync(mc, "1.0", int.MaxValue);
        Assert.False(kq.Duoc);
        Assert.False(kq.KhongCan);
        Assert.Equal(DangKyTrucTuyen.CauKhongCoMayChu, kq.Cau);
        Assert.Equal(ve, File.ReadAllText(gp.FileMayChu));
        Assert.False(File.Exists(gp.FileKhoa));

        // Vé gói cho máy khác thì không mở được.
        File.WriteAllText(gp.FileMayChu, DiaDiem.DauMayChu() + "\nab-12_cd\n" + KhoMaHoa.GoiChoMay(KhoMaHoa.KhoaKhoMoi(), "ZZZZ-ZZZZ-ZZZZ-ZZZZ"));
        Assert.False(gp.CoDangKyOnline);
    }
}
