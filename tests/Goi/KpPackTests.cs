using System.IO.Compression;
using System.Text;
using MiroviaTune.Tests.DuAn;
using SolbeVel.Map;
using Xunit;

namespace MiroviaTune.Tests.Goi;

/// <summary>
/// Dựng gói .kp nhỏ nhất mà KpPack đọc được: đầu tệp (11, chữ ký, 0), phiên bản ở 16, độ dài tệp ở 20,
/// cặp (vị trí dấu khối giá trị, độ dài khối) ở 24, dấu danh sách map, cờ 1 và độ dài khối zip ngay trước
/// zip (chỗ KpKiemVo tìm chúng), một mục zip nén deflate chứa luồng danh sách map (byte 0, số map, các
/// bản ghi, như KpKiemVo kiểm), cây thư mục, rồi dấu 33 88 72 98 và khối giá trị ở cuối tệp. Không có
/// bảng Version trước dấu danh sách map.
/// </summary>
sealed class TaoKp
{
    public TaoOls Ols = new() { PhienBan = 503, CoAnh = 512 };
    public byte[] GiaTri = Array.Empty<byte>();
    public bool CoKhoiGiaTri = true;
    public ushort PhuongPhap = 8, Co;

    public byte[] Luong()
    {
        var d = new MemoryStream();
        d.WriteByte(0);
        d.Viet(BitConverter.GetBytes(Ols.BanGhi.Count));
        foreach (var b in Ols.BanGhi) d.Viet(b);
        return d.ToArray();
    }

    public byte[] Dung()
    {
        var luong = Luong();
        var nen = new MemoryStream();
        using (var df = new DeflateStream(nen, CompressionMode.Compress, true)) df.Write(luong, 0, luong.Length);
        var data = nen.ToArray();
        uint crc = SolbeVel.DinhDang.Crc32.Tinh(luong, 0, luong.Length);
        var ten = Encoding.ASCII.GetBytes("m");

        var zip = new MemoryStream();
        void U16(int v) => zip.Viet(BitConverter.GetBytes((ushort)v));
        void U32(uint v) => zip.Viet(BitConverter.GetBytes(v));
        U32(0x04034B50); U16(20); U16(Co); U16(PhuongPhap); U16(0); U16(0);
        U32(crc); U32((uint)data.Length); U32((uint)luong.Length); U16(ten.Length); U16(0);
        zip.Viet(ten); zip.Viet(data);
        int tt = (int)zip.Position;
        U32(0x02014B50); U16(20); U16(20); U16(Co); U16(PhuongPhap); U16(0); U16(0);
        U32(crc); U32((uint)data.Length); U32((uint)luong.Length); U16(ten.Length); U16(0); U16(0);
        U16(0); U16(0); U32(0); U32(0); zip.Viet(ten);
        int ket = (int)zip.Position;
        U32(0x06054B50); U16(0); U16(0); U16(1); U16(1); U32((uint)(ket - tt)); U32((uint)tt); U16(0);

        var f = new MemoryStream();
        f.Viet(BitConverter.GetBytes(11)); f.Viet(Encoding.ASCII.GetBytes(KpPack.Magic)); f.WriteByte(0);
        f.Viet(BitConverter.GetBytes(Ols.PhienBan)); f.Viet(new byte[4]);
        f.Viet(new byte[8]);                                           // pointer pair, filled below
        f.Viet(new byte[] { 0x77, 0x33, 0x88, 0x11, 1 }); f.Viet(BitConverter.GetBytes((uint)zip.Length));
        f.Viet(zip.ToArray());
        f.Viet(Ols.Cay());
        int dau = (int)f.Position;
        if (CoKhoiGiaTri) { f.Viet(new byte[] { 0x33, 0x88, 0x72, 0x98 }); f.Viet(GiaTri); }
        var kp = f.ToArray();
        BitConverter.GetBytes((uint)kp.Length).CopyTo(kp, 20);
        BitConverter.GetBytes((uint)dau).CopyTo(kp, 24);
        BitConverter.GetBytes((uint)GiaTri.Length).CopyTo(kp, 28);
        return kp;
    }

    /// <summary>
    /// Gói thử: một cửa sổ hexdump (không vào gói), bảng "Tbl" 2×3 16 bit cao-thấp ở 0x40 với trục X
    /// 3 byte đọc trong ảnh ở 0x10 và thuộc thư mục "Fuel", đường "Curve" 4 byte ở 0x80. Khối giá trị:
    /// 12 byte ô bảng, 3 byte trục X, 4 byte ô đường.
    /// </summary>
    public static TaoKp Mau()
    {
        var t = new TaoKp();
        var o = t.Ols;
        o.BanGhi.Add(o.Map(1, "", 1, 16, 1, 0));
        o.BanGhi.Add(o.Map(5, "Tbl", 3, 3, 2, 0x40, x: o.Truc("load", 1, 0x10, 1), thuMuc: 1));
        o.BanGhi.Add(o.Map(4, "Curve", 1, 4, 1, 0x80));
        o.ThuMuc.Add((1, -1, "Fuel"));
        t.GiaTri = Enumerable.Range(1, 12).Select(i => (byte)i).Concat(new byte[] { 10, 20, 30, 5, 6, 7, 8 }).ToArray();
        return t;
    }
}

public class KpPackTests
{
    static string Ghi(ThuMucTam d, byte[] kp, string ten = "thu.kp")
    {
        File.WriteAllBytes(d[ten], kp);
        return d[ten];
    }

    // Mở gói lên ảnh với địa chỉ dời 0x100: map, trục, thư mục, tỉ lệ trong ảnh và giống ảnh; chép giá trị gói vào ảnh.
    [Fact]
    public void Doc_MoGoiLenAnh()
    {
        using var d = new ThuMucTam();
        var mau = TaoKp.Mau();
        var path = Ghi(d, mau.Dung());
        Assert.True(KpPack.Looks(path));

        var anh = new byte[512];
        mau.GiaTri.Take(12).ToArray().CopyTo(anh, 0x140);
        anh[0x140] = 0xAA; anh[0x145] = 0xBB;                     // two bytes differ from the pack
        new byte[] { 10, 20, 30 }.CopyTo(anh, 0x110);
        new byte[] { 5, 6, 7, 8 }.CopyTo(anh, 0x180);

        var kq = KpPack.Doc(path, anh, out var lyDo, 0x100, 0);
        Assert.Null(lyDo);
        Assert.Equal((503u, 3, 2, 512), (kq.PhienBan, kq.SoBanGhi, kq.SoMapPack, kq.CoAnh));
        Assert.Equal(new[] { "Tbl", "Curve" }, kq.Maps.Select(m => m.Name));
        var tbl = kq.Maps[0];
        Assert.Equal((0x140u, 2, 3, 2, true), (tbl.Addr, tbl.Rows, tbl.Cols, tbl.Elem, tbl.Be));
        Assert.Equal(new double[] { 10, 20, 30 }, tbl.X!.Values);
        Assert.Equal(0x180u, kq.Maps[1].Addr);
        Assert.Equal("Fuel", kq.ThuMucNhap(tbl));
        Assert.Null(kq.ThuMucNhap(kq.Maps[1]));
        Assert.Equal(mau.GiaTri, kq.KhoiGiaTri);
        Assert.Equal(100.0, kq.TiLeTrong);
        Assert.Equal(100.0 * 17 / 19, kq.TiLeGiong!.Value, 9);
        Assert.NotNull(kq.TuKiem);

        Assert.Equal(2, KpPack.ChepGiaTri(kq, anh));
        Assert.Equal(mau.GiaTri.Take(12), anh.Skip(0x140).Take(12));

        // A map already in the project is dropped from the pack along with its value slice.
        Assert.Equal(1, kq.BoMapTrung(new[] { KpPack.Doc(path, anh, out _, 0x100, 0).Maps[0] }, false, false));
        Assert.Equal(new[] { "Curve" }, kq.Maps.Select(m => m.Name));
    }

    // Lỗi: tệp thiếu, đầu sai, không có zip, nén lạ, cờ mô tả sau, quá trần, danh sách map hỏng,
    // map ngoài ảnh, khối giá trị thiếu hay rỗng, chép vào ảnh khác cỡ.
    [Fact]
    public void Doc_GoiHong()
    {
        using var d = new ThuMucTam();
        var mau = TaoKp.Mau();
        var kp = mau.Dung();
        var anh = new byte[512];

        Assert.Null(KpPack.Doc(d["khong.kp"], anh, out var lyDo));
        Assert.StartsWith(ada.alq.wJ(), lyDo);
        var dau = (byte[])kp.Clone(); dau[4] ^= 0x20;
        Assert.False(KpPack.Looks(Ghi(d, dau)));
        Assert.Null(KpPack.Doc(Ghi(d, dau), anh, out lyDo));
        Assert.Equal(ada.alq.wj(), lyDo);

        var zip = kp.AsSpan().IndexOf(new byte[] { 0x50, 0x4B, 3, 4 });
        var khongZip = (byte[])kp.Clone(); khongZip[zip + 2] = 9;
        Assert.Null(KpPack.Doc(Ghi(d, khongZip), anh, out lyDo));
        Assert.Equal(ada.alq.wk() + ada.alq.wo(), lyDo);
        var hong = new TaoKp { Ols = mau.Ols, GiaTri = mau.GiaTri, PhuongPhap = 0 };
        Assert.Null(KpPack.Doc(Ghi(d, hong.Dung()), anh, out lyDo));
        Assert.Equal(ada.alq.wk() + ada.alq.wq() + 0 + ada.alq.wR(), lyDo);
        hong = new TaoKp { Ols = mau.Ols, GiaTri = mau.GiaTri, Co = 8 };
        Assert.Null(KpPack.Doc(Ghi(d, hong.Dung()), anh, out lyDo));
        Assert.Equal(ada.alq.wk() + ada.alq.wQ(), lyDo);
        var ex = Assert.Throws<InvalidDataException>(() => KpPack.LayLuongIntern(kp, 16));
        Assert.StartsWith(ada.alq.wr(), ex.Message);

        Assert.Null(OlsDanhSachMap.DocMapPack(mau.Luong().Skip(1).ToArray(), 503, out _));
        var cut = new TaoKp { Ols = new TaoOls { PhienBan = 503 }, GiaTri = mau.GiaTri };
        cut.Ols.BanGhi.Add(mau.Ols.BanGhi[1].Take(100).ToArray());
        Assert.Null(KpPack.Doc(Ghi(d, cut.Dung()), anh, out lyDo));
        Assert.StartsWith(ada.alq.wl() + 503 + ada.alq.fm(), lyDo);

        // Curve lands at 0x180, past a 0x150-byte image: counted, and kept only on request.
        var kq = KpPack.Doc(Ghi(d, kp), new byte[0x150], out _, 0x100, 0);
        Assert.Equal((1, "Tbl"), (kq.SoMapNgoai, Assert.Single(kq.Maps).Name));
        kq = KpPack.Doc(Ghi(d, kp), new byte[0x150], out _, 0x100, 0, caMapNgoai: true);
        Assert.NotNull(kq.Maps[1].KhongDocDuoc);
        Assert.Equal(50.0, kq.TiLeTrong);
        // Tbl's X axis lands before the image and is not compared; Curve still compares its own slice.
        var lui = new byte[512];
        mau.GiaTri.Take(12).ToArray().CopyTo(lui, 0x20);
        mau.GiaTri.Skip(15).ToArray().CopyTo(lui, 0x60);
        Assert.Equal(100.0, KpPack.Doc(Ghi(d, kp), lui, out _, 0, 0x20).TiLeGiong);

        var thieu = new TaoKp { Ols = mau.Ols, GiaTri = mau.GiaTri, CoKhoiGiaTri = false };
        kq = KpPack.Doc(Ghi(d, thieu.Dung()), anh, out lyDo);
        Assert.Null(lyDo);
        Assert.Equal(2, kq.Maps.Count);
        Assert.Null(kq.KhoiGiaTri);
        Assert.StartsWith(ada.alq.wt(), kq.LyDoKhongGiaTri);
        Assert.Null(kq.TiLeGiong);
        Assert.Throws<InvalidOperationException>(() => KpPack.ChepGiaTri(kq, anh));
        var rong = new TaoKp { Ols = mau.Ols };
        Assert.StartsWith(ada.alq.ws(), KpPack.Doc(Ghi(d, rong.Dung()), anh, out _).LyDoKhongGiaTri);

        kq = KpPack.Doc(Ghi(d, kp), anh, out _);
        Assert.Throws<InvalidOperationException>(() => KpPack.ChepGiaTri(kq, new byte[511]));
    }

    // Vỏ .kp bị từ chối khi quá ngắn hoặc đầu tệp sai; khi đó không kiểm gì thêm.
    [Fact]
    public void KiemVo_TuChoiVoHong()
    {
        Assert.Equal(ada.alq.wW(), KpKiemVo.Kiem(null!).LyDoKhongKiem);
        Assert.Equal(ada.alq.wW(), KpKiemVo.Kiem(new byte[217]).LyDoKhongKiem);

        var kp = TaoKp.Mau().Dung();
        Assert.True(kp.Length >= 218);
        foreach (var o in new[] { 0, 4, 15 })
        {
            var hong = (byte[])kp.Clone(); hong[o] ^= 0x41;
            var kq = KpKiemVo.Kiem(hong, 3);
            Assert.Equal(ada.alq.ww(), kq.LyDoKhongKiem);
            Assert.False(kq.Dat);
            Assert.Empty(kq.Loi);
            Assert.Equal((0u, -1, (uint?)null), (kq.PhienBan, kq.DauZip, kq.SoBanGhiKhai));
        }
    }
}
