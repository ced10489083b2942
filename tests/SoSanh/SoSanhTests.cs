using SolbeVel.Map;
using Xunit;

namespace MiroviaTune.Tests.SoSanh;

using SolbeVel.SoSanh;

/// <summary>Dựng map và ảnh thử cho các bài so sánh.</summary>
static class Tao
{
    public static OlsMap Map(uint diaChi, int hang, int cot, int coO = 1, string ten = "", bool be = false, double heSo = 1)
        => new() { Addr = diaChi, Rows = hang, Cols = cot, Elem = coO, Name = ten, Be = be, Factor = heSo };

    /// <summary>Byte ngẫu nhiên cố định theo hạt giống.</summary>
    public static byte[] Ngau(int n, int hat)
    {
        var b = new byte[n];
        new Random(hat).NextBytes(b);
        return b;
    }
}

public class SoSanhTests
{
    // Vùng lệch gom theo khe và ngưỡng, gắn map, mốc đối chiếu, so lớn hơn và so dịch địa chỉ.
    [Fact]
    public void So_VungLechVaMoc()
    {
        var goc = Enumerable.Range(0, 64).Select(i => (byte)(i + 50)).ToArray();
        var moi = (byte[])goc.Clone();
        moi[10] += 5; moi[12] += 5;          // one equal byte between: one region
        moi[20] -= 3;                        // a region of its own
        moi[40] += 1;                        // under a tolerance of 1

        var kq = SoSanh.So(goc, moi, khe: 1, nguongChenh: 1);
        Assert.Equal(3, kq.TongByteLech);
        Assert.Equal(new[] { (10, 13, 2), (20, 21, 1) }, kq.Vung.Select(v => (v.Dau, v.Cuoi, v.SoByteLech)));
        Assert.Equal(2, SoSanh.So(goc, moi, khe: 0, nguongChenh: 1).Vung.Count(v => v.Dau < 20));

        var a = Tao.Map(8, 1, 4, ten: "A");
        var gan = VungTheoMap.GanTen(kq, new[] { Tao.Map(30, 1, 4), a });
        Assert.Same(a, Assert.Single(gan[0].Map));
        Assert.True(gan[1].NgoaiMap);

        var ds = ChonMoc.TuProject(new[] { goc, moi }, new[] { "", "Stage" }, moi);
        Assert.Equal(new[] { 4, 0 }, ds.Select(m => m.ByteLech));
        var moc = ChonMoc.MacDinh(ds);
        Assert.Same(ds[0], moc);
        Assert.True(moc.LaOriginal);
        // Larger-than keeps only the bytes that grew (10, 12, 40), not 20 which shrank.
        Assert.Equal(3, ChonMoc.So(moc, moi, KieuSoSanh.LonHon).TongByteLech);
        Assert.Equal(1, ChonMoc.So(moc, moi, KieuSoSanh.NhoHon).TongByteLech);

        // The new image has 4 extra bytes in front: with the shift it matches, regions read as original addresses.
        var dich = new byte[4].Concat(moi).ToArray();
        Assert.Equal(new[] { 10, 20, 40 }, SoSanh.SoLechDiaChi(goc, dich, 4).Vung.Select(v => v.Dau));
        Assert.Equal(new[] { 10, 20, 40 }, ChonMoc.So(moc, dich, KieuSoSanh.Khac, offset: 4).Vung.Select(v => v.Dau));
        var gocDai = new byte[4].Concat(goc).ToArray();
        Assert.Equal(new[] { 14, 24, 44 }, SoSanh.SoLechDiaChi(gocDai, moi, -4).Vung.Select(v => v.Dau));
    }

    // Bảng khác biệt theo byte, theo ô 16 bit có pha, theo bit; lọc vùng, nhảy, sửa nhanh, tiêu đề.
    [Fact]
    public void KhacBiet_BangNhayVaSuaNhanh()
    {
        var goc = Enumerable.Range(0, 32).Select(i => (byte)i).ToArray();
        var xem = (byte[])goc.Clone();
        xem[4] = 0x12; xem[5] = 0x34; xem[10] = 15; xem[20] = 0xFF;

        var bang = KhacBiet.Bang(goc, xem);
        Assert.Equal(new[] { (1, 4), (2, 5), (3, 10), (4, 20) }, bang.Select(d => (d.So, d.DiaChi)));
        var o16 = KhacBiet.Bang(goc, xem, coO: 2, be: true);
        Assert.Equal((4, (double)0x0405, (double)0x1234), (o16[0].DiaChi, o16[0].Goc, o16[0].BanXem));
        Assert.Equal(new[] { 3, 5, 9, 19 }, KhacBiet.Bang(goc, xem, coO: 2, pha: 1).Select(d => d.DiaChi));
        // A float cell that became NaN is a change.
        Assert.Single(KhacBiet.Bang(new byte[] { 0, 0, 0x80, 0x3F }, new byte[] { 0, 0, 0xC0, 0x7F }, coO: 4, soThuc: true));
        // Byte 10 goes from 0b1010 to 0b1111: bits 0 and 2.
        Assert.Equal(new[] { (10, 0, 0.0, 1.0), (10, 2, 0.0, 1.0) },
            KhacBiet.BangBit(goc, xem, 8, 12, 0, 0, null).Select(d => (d.DiaChi, d.Bit, d.Goc, d.BanXem)));

        // Own map over 0..8, candidate map (Gen 1) over 8..12, byte 20 outside both.
        var maps = new[] { Tao.Map(0, 1, 8), new OlsMap { Addr = 8, Cols = 4, Elem = 1, Gen = 1 } };
        Assert.Equal(new[] { (1, 4), (2, 5) }, KhacBiet.LocTheoVung(bang, maps, true, false, false).Select(d => (d.So, d.DiaChi)));
        Assert.Equal(new[] { 10 }, KhacBiet.LocTheoVung(bang, maps, false, true, false).Select(d => d.DiaChi));
        Assert.Equal(new[] { (1, 20) }, KhacBiet.LocTheoVung(bang, maps, false, false, true).Select(d => (d.So, d.DiaChi)));

        Assert.Equal(2, KhacBiet.HangTheoDiaChi(bang, 6));
        Assert.Equal(3, KhacBiet.HangTheoDiaChi(bang, 99));
        Assert.Equal((4, 20, 10, 5), (KhacBiet.NhayDau(bang), KhacBiet.NhayCuoi(bang), KhacBiet.NhaySau(bang, 5), KhacBiet.NhayTruoc(bang, 10)));
        Assert.Equal(-1, KhacBiet.NhaySau(bang, 20));

        var sua = KhacBiet.SuaNhanh(xem, goc, new[] { 10, 20 }, LenhSuaNhanh.VeGoc, out int doi);
        Assert.Equal((2, goc[10], goc[20], (byte)0x12), (doi, sua[10], sua[20], sua[4]));
        Assert.Equal(0xFF, xem[20]);
        // 0xFF + 1 is clamped, not wrapped; a 16-bit big-endian cell gets 100 added across both bytes.
        KhacBiet.SuaNhanh(xem, goc, new[] { 20 }, LenhSuaNhanh.Cong1, out doi);
        Assert.Equal(0, doi);
        sua = KhacBiet.SuaNhanh(xem, goc, new[] { 4 }, LenhSuaNhanh.Cong100, out doi, coO: 2, be: true);
        Assert.Equal((1, (byte)0x12, (byte)0x98), (doi, sua[4], sua[5]));

        Assert.Equal(ada.alq.T(), KhacBiet.TieuDe(new MocDoiChieu { Ten = "Gốc" }));
        Assert.Equal(ada.alq.s() + "Stage", KhacBiet.TieuDe(new MocDoiChieu { Ten = "Stage", ChiSo = 1 }));
    }

    // Map nào đổi, bao nhiêu ô, ô đầu tiên; xếp theo địa chỉ.
    [Fact]
    public void MapDaDoi_TimMapDoi()
    {
        var goc = Enumerable.Range(0, 64).Select(i => (byte)i).ToArray();
        var moi = (byte[])goc.Clone();
        moi[0x15] = 0x99; moi[0x16] = 0x99;              // cells 2 and 3 of the 16-bit map at 0x10
        moi[0x3F] = 0;                                   // inside a map that runs past the image
        var m16 = Tao.Map(0x10, 2, 2, coO: 2, ten: "M16", be: true);
        var m8 = Tao.Map(0x20, 1, 4, ten: "M8");
        moi[0x21] = 0x99;
        var ngoai = Tao.Map(0x3E, 1, 2, coO: 2);

        var ds = MapDaDoi.Tim(goc, moi, new[] { ngoai, m8, m16 });
        Assert.Equal(new[] { m16, m8 }, ds.Select(d => d.Map));
        Assert.Equal((2, 4, 2), (ds[0].SoODoi, ds[0].TongO, ds[0].ODauTien));
        Assert.Equal((1, 1), (ds[1].SoODoi, ds[1].ODauTien));
    }

    // Ma trận chênh (vật lý), phần trăm có cắt biên, tóm tắt theo bộ lọc ô, kiểu hiện mặc định.
    [Fact]
    public void HienChenh_ChenhVaPhanTram()
    {
        var m = Tao.Map(0, 2, 2, heSo: 0.5);
        var goc = new byte[] { 50, 100, 0, 10, 1 };
        var xem = new byte[] { 75, 100, 4, 2, 1 };

        Assert.Equal(new[,] { { 12.5, 0 }, { 2, -4 } }, HienChenh.Chenh(m, goc, xem));
        Assert.Equal(new[,] { { 25.0, 0 }, { 4, -8 } }, HienChenh.Chenh(m, goc, xem, theoVatLy: false));
        Assert.Equal(new[,] { { 50.0, 0 }, { 100, -80 } }, HienChenh.PhanTram(m, goc, xem));
        Assert.Equal(HienChenh.TRAN_PHAN_TRAM, HienChenh.PhanTram(Tao.Map(4, 1, 1), goc, new byte[] { 0, 0, 0, 0, 100 })![0, 0]);
        Assert.Equal((3, 12.5), HienChenh.TomTat(m, goc, xem));
        Assert.Equal((2, -4.0), HienChenh.TomTat(m, goc, xem, duMoc: (i, j) => i == 1));

        Assert.Equal(KieuHienO.Chenh, HienChenh.KieuMacDinh(new OlsMap { Delta = true, PhanTram = true }));
        Assert.Equal(KieuHienO.PhanTram, HienChenh.KieuMacDinh(new OlsMap { PhanTram = true }));
        Assert.True(HienChenh.MoBoHeSo(new OlsMap { BoHeSo = true }));
        Assert.False(HienChenh.MoBoHeSo(new OlsMap { BoHeSo = true, PhanTram = true }));
    }

    // Lỗi: đầu vào null, hết giới hạn vùng, không còn phần chung, ô ngoài ảnh, cỡ ô lạ, trần số dòng.
    [Fact]
    public void SoSanh_DauVaoHong()
    {
        var kq = SoSanh.So(null!, new byte[4]);
        Assert.Equal((0, 0), (kq.TongByteLech, kq.Vung.Count));
        var le = new byte[2 * SoSanh.TRAN_VUNG + 10];
        for (int i = 0; i < le.Length; i += 2) le[i] = 1;      // every other byte differs
        kq = SoSanh.So(new byte[le.Length], le, khe: 0);
        Assert.True(kq.ChamTran);
        Assert.Equal(SoSanh.TRAN_VUNG, kq.Vung.Count);
        Assert.True(SoSanh.So(new byte[8], new byte[9]).LechCoAnh);
        kq = SoSanh.SoLechDiaChi(new byte[4], new byte[4], 8);
        Assert.True(kq.LechCoAnh && kq.CoAnh == 0 && kq.Vung.Count == 0);
        Assert.Null(ChonMoc.MacDinh(new List<MocDoiChieu>()));
        Assert.Equal(1, ChonMoc.MacDinh(ChonMoc.TuProject(new byte[][] { null!, new byte[2] }, null!, null!))!.ChiSo);

        var goc = new byte[16];
        var xem = Enumerable.Repeat((byte)1, 16).ToArray();
        Assert.Empty(KhacBiet.Bang(null!, xem));
        Assert.Empty(KhacBiet.Bang(goc, xem, tuDiaChi: 16));
        Assert.Equal(16, KhacBiet.Bang(goc, xem, coO: 3).Count);       // odd cell size falls back to bytes
        Assert.Equal(5, KhacBiet.Bang(goc, xem, max: 5).Count);
        Assert.Equal(4, KhacBiet.Bang(goc, xem, denDiaChi: 4).Count);
        Assert.Empty(KhacBiet.BangBit(goc, xem, 0, 0, 0, 0, null));
        Assert.Empty(KhacBiet.BangBit(goc, xem, 0, 16, 0, 1, null));    // a tolerance of 1 hides every bit
        Assert.Equal(-1, KhacBiet.HangTheoDiaChi(new List<DongKhacBiet>(), 0));
        var sua = KhacBiet.SuaNhanh(xem, goc, new[] { -1, 15, 16 }, LenhSuaNhanh.VeGoc, out int doi, coO: 2);
        Assert.Equal(0, doi);
        Assert.Equal(xem, sua);
        Assert.NotSame(xem, sua);

        var m = Tao.Map(14, 2, 2);
        Assert.Null(HienChenh.Chenh(m, goc, xem));
        Assert.Null(HienChenh.PhanTram(m, goc, null));
        Assert.Equal((0, 0.0), HienChenh.TomTat(m, goc, xem));
        Assert.Empty(MapDaDoi.Tim(goc, xem, new[] { m, new OlsMap { Rows = 0 } }));
    }
}
