using System.Drawing.Printing;
using SolbeVel.Map;
using Xunit;

namespace MiroviaTune.Tests.UI.XuatNhap;

[Collection("CuaSoThu")]
public class InTests
{
    /// <summary>The Print options answered with the address range <paramref name="tu"/>..<paramref name="den"/> (hex).</summary>
    static Func<HopInAn, DialogResult> DiaChi(string tu, string den) => hop =>
    {
        hop.VungDiaChi.Checked = true;
        hop.DiaChiTu.Text = tu; hop.DiaChiDen.Text = den;
        Assert.True(hop.DocVe(out var loi), loi);
        return DialogResult.OK;
    };

    // Print — the hexdump as text, only the rows of the chosen address range, the bytes
    // as the hexdump shows them; the page draws.
    [Fact]
    public void In_HexdumpTheoDiaChi()
    {
        var (c, _) = XN.MoOls();
        using var _c = c;
        BanIn? ban = null; string[] hang = []; bool? conTrang = null;
        c.F.HopInAnThay = DiaChi("10", "2F");
        c.F.InThay = (b, doc) =>
        {
            ban = b;
            hang = Enumerable.Range((int)b.HangDau, (int)b.SoHang).Select(i => BanIn.ChuHang(b.Hang!(i))).ToArray();
            using var bmp = new Bitmap(800, 1100);
            using var g = Graphics.FromImage(bmp);
            conTrang = b.VeTrang(g, new Rectangle(50, 50, 700, 1000), 1);
        };
        c.F.XemTruocInThay = (_, _) => hang = ["preview instead of print"];
        c.Bam("&Print…");
        Assert.NotNull(ban);
        Assert.False(conTrang);
        Assert.Equal(2, hang.Length);
        Assert.StartsWith("000010 ", hang[0]);
        Assert.StartsWith("000020 ", hang[1]);
    }

    // Print preview gets the document, not the printer; the printer chosen by
    // Configure printer is kept for the next time (Mono's PrinterSettings.Clone drops Copies, so
    // the document's copy cannot be compared). A bad address range prints nothing.
    [Fact]
    public void XemTruoc_MayInDaChon()
    {
        var (c, _) = XN.MoOls();
        using var _c = c;
        var may = new PrinterSettings { Copies = 3 };
        var truoc = new List<PrinterSettings?>();
        c.F.ChonMayInThay = cu => { truoc.Add(cu); return truoc.Count == 1 ? may : cu; };
        c.Bam("Configure printer …");
        c.Bam("Configure printer …");
        Assert.Equal(new[] { null, may }, truoc);
        PrintDocument? xem = null;
        c.F.HopInAnThay = DiaChi("0", "F");
        c.F.XemTruocInThay = (_, doc) => xem = doc;
        var inRa = false;
        c.F.InThay = (_, _) => inRa = true;
        c.Bam("Print preview…");
        Assert.NotNull(xem);
        Assert.False(inRa);
        c.F.HopInAnThay = hop =>
        {
            hop.VungDiaChi.Checked = true;
            hop.DiaChiTu.Text = "20"; hop.DiaChiDen.Text = "10";
            hop.DocVe(out _);
            return DialogResult.OK;
        };
        xem = null;
        c.Bam("Print preview…");
        Assert.Null(xem);
    }
}
