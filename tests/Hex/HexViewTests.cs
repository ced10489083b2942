using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using SolbeVel;
using SolbeVel.Map;
using SolbeVel.SoSanh;
using Xunit;

namespace MiroviaTune.Tests.Hex;

// The hexdump control: cell text per format, cursor and selection, the in-place edit event, and
// the difference colours. Needs a display (Xvfb) under Mono.
public class HexViewTests
{
    private static readonly byte[] Mau = { 0x34, 0x12, 0x78, 0x56, 0xFF, 0xFE, 0x00, 0x80, 0x00, 0x00, 0xC0, 0x3F, 0x3F, 0xC0, 0x00, 0x00 };

    private static HexView Tao(byte[] data, byte[]? moc = null, (long, long)? mien = null)
    {
        var hv = new HexView { Size = new Size(900, 300) };
        hv.SetData(data, moc, 0x8000, mien);
        return hv;
    }

    /// <summary>Text of the cell at byte o as the hexdump shows it.</summary>
    private static string O(HexView hv, long o) => hv.HangIn(hv.HangCuaOffset(o)).O[hv.CotCuaByte(o)].Trim();

    [Fact]
    public void CoO_VaThuTuByte()
    {
        var hv = Tao(Mau);
        Assert.Equal("34", O(hv, 0));
        Assert.Equal("8000", hv.HangIn(0).Dao.TrimStart('0'));
        hv.Elem = 2;
        Assert.Equal("1234", O(hv, 0));
        hv.Be = true;
        Assert.Equal("3412", O(hv, 0));
        hv.Elem = 4;
        Assert.Equal("34127856", O(hv, 0));
        hv.Be = false;
        Assert.Equal("56781234", O(hv, 0));
        // A row is PerRow bytes: 16 bytes of 4-byte cells are 4 cells of equal width.
        Assert.All(hv.HangIn(0).O, s => Assert.Equal(8, s.Length));
        Assert.Equal(4, hv.HangIn(0).O.Length);
    }

    [Fact]
    public void CoSo_HexThapPhanNhiPhan()
    {
        var hv = Tao(Mau);
        hv.HexBase = false;
        Assert.Equal("52", O(hv, 0));
        hv.Elem = 2;
        Assert.Equal("4660", O(hv, 0));
        hv.Elem = 1;
        hv.Binary = true;
        Assert.Equal("00110100", O(hv, 0));
        // Choosing hex again leaves binary.
        hv.HexBase = true;
        Assert.Equal("34", O(hv, 0));
    }

    [Fact]
    public void CoDau()
    {
        var hv = Tao(Mau);
        hv.HexBase = false;
        Assert.Equal("255", O(hv, 4));
        hv.Signed = true;
        Assert.Equal("-1", O(hv, 4));
        hv.Elem = 2;
        Assert.Equal("-257", O(hv, 4));
        hv.HexBase = true;
        Assert.Equal("-0101", O(hv, 4));
        Assert.Equal("1234", O(hv, 0));
    }

    [Fact]
    public void SoThuc()
    {
        var hv = Tao(Mau);
        hv.Elem = 4;
        hv.SoThuc = true;
        hv.HexBase = false;
        Assert.Equal("1.500", O(hv, 8));
        hv.PrecisionHex = 1;
        Assert.Equal("1.5", O(hv, 8));
        hv.Be = true;
        Assert.Equal("1.5", O(hv, 12));
        hv.HexBase = true;
        Assert.Equal("3FC00000", O(hv, 12));
        Assert.Equal(HexView.ChuOSoThucCoSo(1.5, false), O(hv, 12));
    }

    [Fact]
    public void HeSoVaDoDoi()
    {
        var hv = Tao(Mau);
        hv.HexBase = false;
        hv.Factor = 0.5;
        hv.DoDoi = 10;
        // 0x34 = 52 → 52 × 0.5 + 10; a factor of 0.5 needs one decimal.
        Assert.Equal("36.0", O(hv, 0));
        hv.SoLeHien = 2;
        Assert.Equal("36.00", O(hv, 0));
        Assert.Equal(36.0, hv.GiaTriO(0));
        hv.SoLeHien = -1;
        hv.Factor = 1;
        hv.DoDoi = 0;
        Assert.Equal("52", O(hv, 0));
    }

    [Fact]
    public void ConTro_VaChon()
    {
        var hv = Tao(new byte[64]);
        hv.Elem = 2;
        int doi = 0, nguoi = 0;
        hv.CursorMoved += () => doi++;
        hv.NguoiDoiConTro += () => nguoi++;
        hv.GotoOffset(5);
        Assert.Equal(4, hv.CursorOffset);
        Assert.Equal((1, 0), (doi, nguoi));
        hv.XuLyPhim(new KeyEventArgs(Keys.Right));
        Assert.Equal(6, hv.CursorOffset);
        hv.XuLyPhim(new KeyEventArgs(Keys.Down));
        Assert.Equal(22, hv.CursorOffset);
        hv.XuLyPhim(new KeyEventArgs(Keys.End));
        Assert.Equal(30, hv.CursorOffset);
        hv.XuLyPhim(new KeyEventArgs(Keys.Home));
        Assert.Equal(16, hv.CursorOffset);
        Assert.Equal(4, nguoi);

        // Shift extends from the anchor: two 2-byte cells.
        hv.XuLyPhim(new KeyEventArgs(Keys.Right | Keys.Shift));
        Assert.Equal(new[] { (16L, 18L) }, hv.DoanChon);
        Assert.Equal((16L, 4), hv.Selection);
        Assert.True(hv.LaOChon(19));
        Assert.False(hv.LaOChon(20));

        // A rectangle: rows 0..2, columns 1..3 of 2-byte cells.
        hv.ChonTheoKieu(0x02, 0x26, KieuChon.ChuNhat);
        Assert.Equal(new[] { (2L, 6L), (18L, 22L), (34L, 38L) }, hv.DoanChon);
        Assert.Equal(9, hv.CacOChon().Count());
        Assert.False(hv.VungLienMach(out _, out _));

        hv.XuLyPhim(new KeyEventArgs(Keys.Delete));
        Assert.Null(hv.VungChon);
        Assert.True(hv.TraVungTruoc());
        Assert.Equal(3, hv.DoanChon.Count);
    }

    [Fact]
    public void SuaTaiCho_ChuSoMoOSua()
    {
        var data = new byte[32];
        var hv = Tao(data);
        hv.GotoOffset(3);
        TextBox? o = null;
        int lan = 0;
        // The owner's handler: an editor over the cursor cell, as the map editor opens it.
        hv.SuaTaiCho += () =>
        {
            lan++;
            o = new TextBox { Text = "00" };
            hv.Controls.Add(o);
            o.SelectAll();
        };
        var phim = new KeyPressEventArgs('7');
        typeof(Control).GetMethod("OnKeyPress", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(hv, new object[] { phim });
        Assert.True(phim.Handled);
        Assert.Equal(1, lan);
        Assert.Equal("7", o!.Text);
        Assert.False(hv.HinhChuO(3).IsEmpty);

        hv.XuLyPhim(new KeyEventArgs(Keys.Enter));
        Assert.Equal(2, lan);

        // The owner writes the value into the shown image; the view shows the new byte.
        data[hv.CursorOffset] = 0x7F;
        hv.RefreshData();
        Assert.Equal("7F", O(hv, 3));

        // Other characters go to the owner's commands.
        char nhan = '\0';
        hv.PhimLenh = k => { nhan = k; return true; };
        var lenh = new KeyPressEventArgs('k');
        typeof(Control).GetMethod("OnKeyPress", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(hv, new object[] { lenh });
        Assert.Equal(('k', true, 2), (nhan, lenh.Handled, lan));
    }

    [Fact]
    public void MauKhacBiet_DungByteKhac()
    {
        var moc = Enumerable.Range(0, 16).Select(i => (byte)(i * 10)).ToArray();
        var data = (byte[])moc.Clone();
        data[2] += 5; data[5] -= 3; data[9] += 1;
        var hv = Tao(data, moc);
        Assert.True(hv.HasOriginal);
        int[] mong = new int[16];
        mong[2] = 1; mong[5] = -1; mong[9] = 1;
        Assert.Equal(mong, hv.HangIn(0).VungO);

        // A tolerance of 1 hides the +1; "increases only" hides the decrease.
        hv.DungSaiMoc = 1;
        mong[9] = 0;
        Assert.Equal(mong, hv.HangIn(0).VungO);
        hv.KieuMoc = KieuSoSanh.LonHon;
        mong[5] = 0;
        Assert.Equal(mong, hv.HangIn(0).VungO);

        // Outside the valid range of a shifted reference nothing is marked.
        var ngoai = Tao(data, moc, (4, 16));
        Assert.Equal(new[] { 5, 9 }, Enumerable.Range(0, 16).Where(i => ngoai.KhacGoc(i)));

        // Jumps go from run to run and report the end.
        int het = 0;
        ngoai.KhongConChoKhac += () => het++;
        Assert.True(ngoai.NhayChoKhacBao(0));
        Assert.Equal(5, ngoai.CursorOffset);
        Assert.True(ngoai.NhayChoKhacBao(1));
        Assert.Equal(9, ngoai.CursorOffset);
        Assert.False(ngoai.NhayChoKhacBao(1));
        Assert.Equal(1, het);
    }
}
