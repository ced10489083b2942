using System.Text;
using BeltaNix.Licence;
using Xunit;

namespace MiroviaTune.Tests.BanQuyen;

public class MaGuiDiTests
{
    static readonly DateTime Nay = new(2026, 3, 10);

    static (string tienTo, string[] dong, byte[] dau) Tach(string ma)
    {
        var p = ma.Split('.');
        Assert.Equal(3, p.Length);
        return (p[0], Encoding.UTF8.GetString(TroGiup.GiaiB64Url(p[1])).Split('\n'), TroGiup.GiaiB64Url(p[2]));
    }

    static byte[] Dau(string[] dong) => BiMat.Dau("rignostune/ma-gui/1", string.Join("\n", dong)).Take(8).ToArray();

    // Mã yêu cầu chứa đúng các dòng đã kể, ký bằng 8 byte đầu của HMAC.
    [Fact]
    public void TaoMaYeuCau_DungCacDongVaDau()
    {
        using var d = new ThuMucTam();
        var (tienTo, dong, dau) = Tach(TroGiup.MayThu(d.DuongDan, Nay).TaoMaYeuCau("1.2.3"));
        Assert.Equal("RYC1", tienTo);
        Assert.Equal(new[] { "ver=1", "gio=yeucau", "may=" + TroGiup.MaMayThu, "tenmay=" + Environment.MachineName.Trim(),
                             "phienban=1.2.3", "khoa=", "ngay=" + GiayPhep.Ngay(Nay) }, dong);
        Assert.Equal(Dau(dong), dau);

        // Ký tự điều khiển bị bỏ, tên giữ tối đa 64 ký tự.
        var (_, dong2, _) = Tach(MaGuiDi.TaoYeuCau("abcd-efgh-jkmn-pqrs", "May\u0007 " + new string('x', 70), "2", "ABCDEFGHJK", Nay));
        Assert.Equal("may=ABCD-EFGH-JKMN-PQRS", dong2[2]);
        Assert.Equal("tenmay=May " + new string('x', 60), dong2[3]);
        Assert.Equal("khoa=ABCDEFGHJK", dong2[5]);
        Assert.Null(MaGuiDi.Doc("RXX1.AAAA.AAAA"));
    }

    // Gỡ xoá khoá và vé máy chủ; không có khoá thật của máy này thì không có mã gỡ. Mã gỡ có đúng các dòng.
    [Fact]
    public void Go_XoaKhoaVaVe_MaGoDungDong()
    {
        using var d = new ThuMucTam();
        var gp = TroGiup.MayThu(d.DuongDan, Nay);
        File.WriteAllText(gp.FileKhoa, "v4.AAAA.AAAA");
        File.WriteAllText(gp.FileMayChu, "ve");
        Assert.Null(gp.Go());
        Assert.False(File.Exists(gp.FileKhoa));
        Assert.False(File.Exists(gp.FileMayChu));

        var (tienTo, dong, dau) = Tach(MaGuiDi.TaoGo(TroGiup.MaMayThu.ToLowerInvariant(), "ABCDEFGHJK", Nay));
        Assert.Equal("RGO1", tienTo);
        Assert.Equal(new[] { "ver=1", "gio=go", "may=" + TroGiup.MaMayThu, "khoa=ABCDEFGHJK", "ngay=" + GiayPhep.Ngay(Nay) }, dong);
        Assert.Equal(Dau(dong), dau);

        // Hạn mức gỡ: lần kế tiếp từ ngày thứ 91.
        Assert.Equal(new DateTime(2026, 6, 9), MaGuiDi.NgayGoKeTiep(Nay.AddHours(7)));
        Assert.False(MaGuiDi.TrongHanMuc(Nay, new DateTime(2026, 6, 8)));
        Assert.True(MaGuiDi.TrongHanMuc(Nay, new DateTime(2026, 6, 9)));
        Assert.True(MaGuiDi.TrongHanMuc(null, Nay));
    }
}
