using System.Text;
using SolbeVel.Cs;
using Xunit;

namespace MiroviaTune.Tests.Compare;

public class RouterTests
{
    static byte[] Anh(string? chu = null)
    {
        var b = new byte[4096];
        new Random(5).NextBytes(b);
        if (chu != null) Encoding.ASCII.GetBytes(chu).CopyTo(b, 0x800);
        return b;
    }

    // Families are recognised from their name in the data (as a word) or from the .fls text; anything else is flagged unknown.
    [Fact]
    public void NhanDien_HoVaKhongRo()
    {
        Assert.Equal(Family.None, Router.NhanDien(Anh(), true));
        var k0 = Router.CheckImage(Anh(), "bin", null, null, null, null);
        Assert.Equal((Family.Unknown, false), (k0.Fam, k0.Recognized));

        Assert.Equal(Family.Sid, Router.NhanDien(Anh(" SID807 "), true));
        Assert.Equal(Family.None, Router.NhanDien(Anh(" INSID807 "), true));
        Assert.Equal(Family.Cat, Router.NhanDien(Encoding.ASCII.GetBytes("H0 MODULE 1\r\nD0 0000 00112233\r\nH9 ABCD\r\n"), false));

        var k = Router.CheckImage(Anh("/EDC17C46/"), "bin", null, null, null, null);
        Assert.Equal((Family.Edc17, Router.Status.Unknown, true), (k.Fam, k.St, k.Recognized));
        Assert.Contains("0x000801", k.Info);
    }

    // No family's checksum algorithm is defined: correction is refused and the image stays as it was.
    [Fact]
    public void FixImage_TuChoiKhiKhongCoThuatToan()
    {
        var anh = Anh("/EDC17C46/");
        var truoc = (byte[])anh.Clone();
        var k = Router.CheckImage(anh, "bin", null, null, null, null);
        Assert.False(k.CanFixInRam);
        Assert.Equal(-1, Router.FixImage(anh, k.Fam, out var ghi, null));
        Assert.Equal(truoc, anh);
        Assert.Contains("unchanged", ghi);
        Assert.False(Router.SuaDaKiem(k.Fam, anh, null));
    }
}
