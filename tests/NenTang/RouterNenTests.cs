using System.Text;
using SolbeVel.Cs;
using Xunit;

namespace MiroviaTune.Tests.NenTang;

/// <summary>Beyond tests/Compare/RouterTests.cs: a fix asked for a family the image no longer is, and the .fls path.</summary>
public class RouterNenTests
{
    // The family was recognised when the command started; if the image is then edited into another
    // family (or none), the fix names that and changes nothing.
    [Fact]
    public void FixImage_AnhDaDoiHo_KhongSua()
    {
        var anh = new byte[2048];
        Encoding.ASCII.GetBytes("ECU PACCAR MX13").CopyTo(anh, 0x300);
        var k = Router.CheckImage(anh, "bin", null, null, null, null);
        Assert.Equal((Family.Paccar, true), (k.Fam, k.Recognized));
        Assert.False(k.CanFixInRam);

        Encoding.ASCII.GetBytes("DETROIT").CopyTo(anh, 0x304);
        var truoc = (byte[])anh.Clone();
        Assert.Equal(-1, Router.FixImage(anh, k.Fam, out var ghi, null));
        Assert.Contains("no longer recognised as PACCAR", ghi);
        Assert.Equal(truoc, anh);
    }

    // A Caterpillar .fls: its H9 records are counted, and since no H9 algorithm is known the save step
    // is not offered, with the reason; no lines at all is said so.
    [Fact]
    public void CheckCat_DemH9KhongHuaSua()
    {
        var k = Router.CheckCat(["H0 MODULE 1", "D0 0000 00112233", "  H9 ABCD", "H9 1234"]);
        Assert.Equal((Family.Cat, true, 2, false), (k.Fam, k.Recognized, k.SoKhoi, k.NeedsSave));
        Assert.Contains("not known", k.Info);
        Assert.NotNull(k.LyDoKhongSua);
        Assert.Equal((0, false), (Router.CheckCat([]).SoKhoi, Router.CheckCat([]).NeedsSave));
        Assert.Contains("no .fls lines", Router.CheckCat([]).Info);
    }
}
