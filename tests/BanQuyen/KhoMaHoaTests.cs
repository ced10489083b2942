using System.Text;
using BeltaNix.Licence;
using Xunit;

namespace MiroviaTune.Tests.BanQuyen;

public class KhoMaHoaTests
{
    // Kho mã hoá ghi rồi đọc lại; nội dung gắn với tên dòng và khoá kho.
    [Fact]
    public void Kho_GhiDocLai()
    {
        using var d = new ThuMucTam();
        var khoa = KhoMaHoa.KhoaKhoMoi();
        var kho = new KhoMaHoa(d["kho"], khoa);
        Assert.True(kho.MoDuoc);
        Assert.True(kho.Ghi("ghi-chu.1", Encoding.UTF8.GetBytes("nội dung")));
        Assert.Equal("nội dung", Encoding.UTF8.GetString(kho.Doc("ghi-chu.1")!));
        Assert.True(kho.Co("ghi-chu.1"));
        Assert.Null(kho.Doc("khac"));

        // Đổi tên tệp thì không mở được; khoá khác cũng không.
        File.Copy(Path.Combine(kho.ThuMuc, "ghi-chu.1.bin"), Path.Combine(kho.ThuMuc, "ten-khac.bin"));
        Assert.Null(kho.Doc("ten-khac"));
        Assert.Null(new KhoMaHoa(kho.ThuMuc, KhoMaHoa.KhoaKhoMoi()).Doc("ghi-chu.1"));

        // Kho không có khoá đúng 32 byte thì không mở, không ghi.
        var dong = new KhoMaHoa(kho.ThuMuc, new byte[16]);
        Assert.False(dong.MoDuoc);
        Assert.False(dong.Ghi("a", new byte[1]));
        Assert.False(kho.Ghi("../ra-ngoai", new byte[1]));
    }

    // Gói và mở gói; sửa một byte hay sai độ dài thì trả null.
    [Fact]
    public void DongGoi_MoGoi_VaGoiChoMay()
    {
        var khoa = KhoMaHoa.KhoaKhoMoi();
        var goi = KhoMaHoa.DongGoi(khoa, "a", new byte[] { 1, 2, 3 });
        Assert.Equal(12 + 3 + 16, goi.Length);
        Assert.Equal(new byte[] { 1, 2, 3 }, KhoMaHoa.MoGoi(khoa, "a", goi));
        goi[13] ^= 1;
        Assert.Null(KhoMaHoa.MoGoi(khoa, "a", goi));
        Assert.Null(KhoMaHoa.MoGoi(khoa, "a", new byte[27]));
        Assert.Throws<ArgumentException>(() => KhoMaHoa.DongGoi(new byte[31], "a", new byte[1]));

        var boc = KhoMaHoa.GoiChoMay(khoa, TroGiup.MaMayThu);
        Assert.Equal(80, boc.Length);
        Assert.Equal(khoa, KhoMaHoa.MoChoMay(boc, TroGiup.MaMayThu.ToLowerInvariant()));
        Assert.Null(KhoMaHoa.MoChoMay(boc, "ZZZZ-ZZZZ-ZZZZ-ZZZZ"));
        Assert.Null(KhoMaHoa.MoChoMay(boc.Substring(4), TroGiup.MaMayThu));
    }
}
