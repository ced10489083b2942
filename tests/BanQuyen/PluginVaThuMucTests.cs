using BeltaNix.Licence;
using Xunit;

namespace MiroviaTune.Tests.BanQuyen;

public class PluginVaThuMucTests
{
    // Mã plugin theo thứ tự, tên hiển thị của từng mã; mã lạ trả lại chính nó.
    [Fact]
    public void Plugin_MaVaTen()
    {
        Assert.Equal(new[] { cl.dh.BY(), cl.dh.By(), cl.dh.BZ(), cl.dh.Bz(), cl.dh.bA() }, Plugin.TatCa);
        Assert.Equal(new[] { cl.dh.ba(), cl.dh.bB(), cl.dh.bb(), cl.dh.bC(), cl.dh.bc() }, Plugin.TatCa.Select(Plugin.Ten));
        Assert.Equal("XYZ9", Plugin.Ten("XYZ9"));
    }

    // Thư mục dùng chung được tạo; ghi qua tệp tạm thay nội dung, lỗi trước khi đổi tên giữ tệp cũ và dọn tệp tạm.
    [Fact]
    public void ThuMucDungChung_VaGhiQuaTam()
    {
        using var d = new ThuMucTam();
        var thuMuc = Path.Combine(d.DuongDan, "a", "b");
        Assert.True(ThuMucDungChung.DamBao(thuMuc));
        Assert.True(Directory.Exists(thuMuc));

        var dich = Path.Combine(thuMuc, "tep.txt");
        GhiQuaTam.Ghi(dich, "một");
        string? tam = null;
        GhiQuaTam.TruocDoiTen = t => { tam = t; Assert.Equal("hai", File.ReadAllText(t)); };
        try { GhiQuaTam.Ghi(dich, "hai"); }
        finally { GhiQuaTam.TruocDoiTen = null; }
        Assert.Equal("hai", File.ReadAllText(dich));
        Assert.StartsWith(dich + cl.dh.Bx(), tam);
        Assert.False(File.Exists(tam));

        GhiQuaTam.TruocDoiTen = _ => throw new IOException("đĩa đầy");
        try { Assert.Throws<IOException>(() => GhiQuaTam.Ghi(dich, "ba")); }
        finally { GhiQuaTam.TruocDoiTen = null; }
        Assert.Equal("hai", File.ReadAllText(dich));
        Assert.Equal(new[] { dich }, Directory.GetFiles(thuMuc));
    }
}
