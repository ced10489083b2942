using MiroviaTune.Tests.ChuongTrinh;
using Xunit;

namespace MiroviaTune.Tests.UI.Xem;

/// <summary>Making and changing selections, saving a selection to a block file.</summary>
[Collection("CuaSoThu")]
public class VungChonTests
{
    // Select changes takes the changed cells (again: only the increased), Deselect ▸
    // Negative changed drops the decreased, Select nothing clears, Restore last selection brings
    // the last one back; Select all takes the whole hexdump. No byte changes.
    [Fact]
    public void ChonThayDoi_BoChon_TraLai()
    {
        using var k = new KhungXem();
        k.Mo(KhungXem.MauNhieuDoi());
        var truoc = (byte[])k.Pr.Image.Clone();
        k.Bam("Select changes");
        Assert.Equal(new long[] { 0x40, 0x81, 0x83 }, k.Hex.CacOChon());
        k.Bam("Select changes");
        Assert.Equal(new long[] { 0x81 }, k.Hex.CacOChon());
        k.Bam("Select changes");
        Assert.Equal(new long[] { 0x40, 0x83 }, k.Hex.CacOChon());
        k.Bam("Select changes");
        k.Bam("Negative changed", "Sele&ction");
        Assert.Equal(new long[] { 0x81 }, k.Hex.CacOChon());
        k.Bam("Select &nothing");
        Assert.Empty(k.Hex.CacOChon());
        k.Bam("R&estore last selection");
        Assert.Equal(new long[] { 0x81 }, k.Hex.CacOChon());
        k.Bam("Select all");
        Assert.Equal((0L, k.Pr.Image.Length - 1L), k.Hex.VungChon);
        Assert.Equal(truoc, k.Pr.Image);
    }

    // Create selection… selects from a start to an end address (the cursor's address
    // button fills the start; "+ cursor" takes the texts as offsets from the cursor, where one
    // before the file start is refused); Selection beginning / end select between two cursor
    // places; Invert screen selection keeps what was off it.
    [Fact]
    public void TaoVungChon_DauCuoiVaDao()
    {
        using var k = new KhungXem();
        BeltaNix.App.CauHinh.HienTai.DongBoCoO = false;          // the cells stay bytes
        k.Mo();
        k.DatConTro(0x40);
        k.Bam("Create selection…");
        var kh = k.F.KhungTaoVung!;
        kh.TuConTro.PerformClick();
        kh.Den.Text = (k.Hex.DisplayBase + 0x47).ToString("X");
        kh.Kieu.SelectedIndex = 0;
        kh.ApDung.PerformClick();
        CuaSoThu.Cho();
        Assert.Equal((0x40L, 0x47L), k.Hex.VungChon);
        Assert.EndsWith("Consecutive (8 cells).", k.TrangThai);
        kh.CongConTro.Checked = true;
        kh.Tu.Text = "-50"; kh.Den.Text = "+2";
        kh.ApDung.PerformClick();
        CuaSoThu.Cho();
        Assert.Equal("Create selection: the offset puts the start before the start of the file — nothing selected.", k.TrangThai);
        Assert.Equal((0x40L, 0x47L), k.Hex.VungChon);

        k.Bam("Select &nothing");
        k.DatConTro(0x10);
        k.Bam("Selection &beginning");
        k.DatConTro(0x13);
        k.Bam("Selection end");
        Assert.Equal(new long[] { 0x10, 0x11, 0x12, 0x13 }, k.Hex.CacOChon());
        var (dau, cuoi) = k.Hex.DaiDangThay();
        k.Bam("&Invert screen selection");
        Assert.Equal(cuoi - dau + 1 - 4, k.Hex.CacOChon().Count());
        Assert.False(k.Hex.LaOChon(0x10) || k.Hex.LaOChon(0x13));
        Assert.True(k.Hex.LaOChon(0x14));
    }

    // Selection ▸ Save… writes the selected bytes as a block file (count, then address,
    // length and bytes of each run); with nothing selected it writes nothing and says why; it
    // refuses the path of the open project, and
    // works on the hexdump only (not in a map window).
    [Fact]
    public void LuuVungChon_FileBlk()
    {
        using var k = new KhungXem();
        var olsPath = k.Mo();
        var blk = k.C.Tam["chon.blk"];
        k.F.ChonTepBlkThay = () => blk;
        k.Bam("&Save…", "Sele&ction");
        Assert.False(File.Exists(blk));
        Assert.Equal("Save selection — nothing is selected in the hexdump.", k.TrangThai);

        k.Hex.Chon(0x80, 0x83);
        k.Bam("&Save…", "Sele&ction");
        using (var r = new BinaryReader(File.OpenRead(blk)))
        {
            Assert.Equal(1, r.ReadInt32());
            Assert.Equal(k.Hex.DisplayBase + 0x80, r.ReadUInt32());
            Assert.Equal(4, r.ReadInt32());
            Assert.Equal(k.Pr.Image.Skip(0x80).Take(4), r.ReadBytes(4));
            Assert.Equal(r.BaseStream.Length, r.BaseStream.Position);
        }
        var ols = File.ReadAllBytes(olsPath);
        k.F.ChonTepBlkThay = () => olsPath;
        k.Bam("&Save…", "Sele&ction");
        Assert.Contains("open in MIROVIA Tune", k.TrangThai);
        Assert.Equal(ols, File.ReadAllBytes(olsPath));
        k.F.ChonTepBlkThay = () => blk;
        k.DatConTro(0x80);
        k.Bam("Open map");
        k.Bam("&Save…", "Sele&ction");
        Assert.Equal("Save selection — works on the hexdump selection.", k.TrangThai);
    }
}
