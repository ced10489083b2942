using SolbeVel.DinhDang;
using SolbeVel.Map;
using Xunit;

namespace MiroviaTune.Tests.DuAn;

public class DuAnTests
{
    static (ThuMucTam d, string path) Ghi(byte[] noiDung)
    {
        var d = new ThuMucTam();
        var p = d["thu.ols"];
        File.WriteAllBytes(p, noiDung);
        return (d, p);
    }

    // Mở dự án .ols như chương trình: Version, map (tên, địa chỉ, cỡ, trục, giá trị), thư mục, bản ghi hỏng.
    [Fact]
    public void MoDuAn_DocVersionVaMap()
    {
        // Ghi hands back the temporary folder, and the caller must dispose it.
        var (d, path) = Ghi(TaoOls.Mau().Dung());
        using var _ = d;
        Assert.True(Ols.Looks(path));
        var img = MapImage.Open(path);
        Assert.Equal("ols", img.Kind);
        var pr = img.Project!;
        Assert.Equal(new[] { "Original", "Stage 1" }, pr.Versions.Select(v => v.Name));
        Assert.Equal(1, pr.VersionMo);
        Assert.Equal("Audi A4", pr.Title);
        Assert.Equal("SW123", pr.Sw);
        Assert.Equal("CAGA", pr.ThuocTinh!.EngineName);
        Assert.Equal(new[] { "Tbl", "Curve", "Value" }, pr.Maps.Select(m => m.Name));
        // Kind 9 is reported in Notes instead of failing the load. It and the kind-1 hexdump
        // window are absent from Maps.
        Assert.Contains(pr.Notes, n => n.Contains("window kind 9"));
        Assert.NotNull(pr.Hexdump);

        var tbl = pr.Maps[0];
        Assert.Equal((0x40u, 3, 4, 2, true, true), (tbl.Addr, tbl.Rows, tbl.Cols, tbl.Elem, tbl.Be, tbl.Signed));
        Assert.Equal(new double[] { 10, 20, 30, 40 }, tbl.X!.Values);
        // The embedded Y bytes 1,0,2,0,3,0 read as 16-bit little-endian 1, 2, 3.
        Assert.Equal(new double[] { 1, 2, 3 }, tbl.Y!.Values);
        // Stage 1 overwrote the high byte of -20 (0xFFEC), so the raw value is 0x7FEC, which the
        // 0.5 factor turns into 16374. The original keeps -20 * 0.5 = -10.
        Assert.Equal(0x7FEC * 0.5, tbl.Read(pr.Image)[0, 0]);
        Assert.Equal(-10, tbl.Read(pr.Original!)[0, 0]);
        Assert.Equal("Fuel", OlsThuMuc.DuongDan(pr.ThuMuc, tbl.ThuMuc));
        Assert.Equal(new double[] { 5, 6, 7, 8 }, Enumerable.Range(0, 4).Select(i => pr.Maps[1].Read(pr.Image)[0, i]));
        Assert.Equal(2.5, pr.Maps[2].Read(pr.Image)[0, 0]);
        Assert.Null(pr.Eprom is null ? "eprom missing: " + pr.LyDoEprom : null);
    }

    // Lỗi: tệp cụt, dấu danh sách map hỏng, phiên bản lạ.
    [Fact]
    public void MoDuAn_TepHong()
    {
        var tot = TaoOls.Mau().Dung();
        // Cutting 300 bytes removes part of the trailing images.
        Assert.Throws<InvalidDataException>(() => Ols.Load(tot.Take(tot.Length - 300).ToArray(), "cut.ols", -1));

        var hong = (byte[])tot.Clone();
        // The first match is the map-list marker, because it is written before the images.
        int dau = hong.AsSpan().IndexOf(new byte[] { 0x77, 0x33, 0x88, 0x11 });
        hong[dau] = 0;
        Assert.Throws<InvalidDataException>(() => Ols.Load(hong, "marker.ols", -1));

        var la = (byte[])tot.Clone();
        // Offset 16 holds PhienBan, directly after the length-prefixed magic and its NUL.
        BitConverter.GetBytes(12345u).CopyTo(la, 16);
        var (d, path) = Ghi(la);
        using var _ = d;
        Assert.False(Ols.Looks(path));
    }

    // Nhân đôi, xoá Version rồi ghi lại; bố cục khoá từ phiên bản 383 thì từ chối đổi cỡ.
    [Fact]
    public void Version_NhanDoiXoaGhiLai()
    {
        var goc = TaoOls.Mau().Dung();
        // At version 503 the layout is locked, so khoaBoCuc: false is required. The same call
        // without it, further down, throws.
        var nhanDoi = OlsVersionGhi.NhanDoi(goc, 1, new DateTime(2026, 1, 2, 0, 0, 0, DateTimeKind.Utc), khoaBoCuc: false);
        var pr = Ols.Load(nhanDoi, "a.ols", -1);
        Assert.Equal(3, pr.Versions.Count);
        Assert.EndsWith("Stage 1", pr.Versions[2].Name);
        Assert.Equal(pr.Versions[1].Image, pr.Versions[2].Image);
        Assert.Equal(3, pr.Maps.Count);

        var xoa = OlsVersionGhi.Xoa(nhanDoi, 1, khoaBoCuc: false);
        // Deleting index 1 keeps Original first and leaves the duplicate as the second version.
        Assert.Equal(new[] { "Original" }, Ols.Load(xoa, "b.ols", -1).Versions.Take(1).Select(v => v.Name));
        Assert.Equal(2, Ols.Load(xoa, "b.ols", -1).Versions.Count);

        var doi = OlsVersionGhi.SuaThongTin(goc, 1, new ThongTinVersion { Ten = "Stage 2", MoTa = "more" }, DateTime.UtcNow, khoaBoCuc: false);
        Assert.Equal(("Stage 2", "more"), (Ols.Load(doi, "c.ols", -1).Versions[1].Name, Ols.Load(doi, "c.ols", -1).Versions[1].ChuThich));

        Assert.Throws<InvalidOperationException>(() => OlsVersionGhi.NhanDoi(goc, 1, DateTime.UtcNow));
        // Version 0 cannot be deleted even with the lock off.
        Assert.Throws<InvalidOperationException>(() => OlsVersionGhi.Xoa(goc, 0, khoaBoCuc: false));
    }

    // Ghi thuộc tính map và hexdump, xoá một bản ghi, đọc lại.
    [Fact]
    public void ThuocTinh_GhiVaXoaBanGhi()
    {
        // Version 303 is below 383, so resizing strings and records is allowed.
        var goc = TaoOls.Mau(303).Dung();
        var pr = Ols.Load(goc, "p.ols", -1);
        var tbl = pr.BanGhiMap!.First(r => r.Ten == "Tbl");
        var sua = OlsThuocTinhGhi.Va(goc, tbl.ViTri, new ThuocTinhMap
        {
            Ten = "Table two", HeSo = 0.25, Cot = 2, Hang = 2, X = new ThuocTinhTruc { Ten = "Load %" },
        });
        var pr2 = Ols.Load(sua, "p.ols", -1);
        var m = pr2.Maps.First(x => x.Name == "Table two");
        // Rows and columns change while the address stays 0x40.
        Assert.Equal((0.25, 2, 2, 0x40u), (m.Factor, m.Rows, m.Cols, m.Addr));
        Assert.Equal("Load %", m.X!.Name);
        Assert.Equal(new[] { "Table two", "Curve", "Value" }, pr2.Maps.Select(x => x.Name));

        var hex = pr2.BanGhiMap!.First(r => r.Kieu == 1);
        // khongLuu lists hexdump fields the record could not hold, and none are expected here.
        var sua2 = OlsThuocTinhGhi.VaHexdump(sua, hex.ViTri, new ThuocTinhHexdump { HeSo = 2, Precision = 3 }, out var khongLuu);
        Assert.Empty(khongLuu);
        Assert.Equal((2.0, 3), (Ols.Load(sua2, "p.ols", -1).Hexdump!.HeSo, Ols.Load(sua2, "p.ols", -1).Hexdump!.Precision));

        var curve = pr2.BanGhiMap!.First(r => r.Ten == "Curve");
        var xoa = OlsThuocTinhGhi.XoaBanGhi(sua2, curve.ViTri);
        var pr3 = Ols.Load(xoa, "p.ols", -1);
        Assert.Equal(new[] { "Table two", "Value" }, pr3.Maps.Select(x => x.Name));
        // SoMapKhai counts all records, including the broken and hexdump ones, so removing one of
        // 5 leaves 4.
        Assert.Equal(4, pr3.SoMapKhai);
        Assert.Equal(pr.Versions[1].Image, pr3.Versions[1].Image);

        // Phiên bản từ 383 khoá bố cục: đổi cỡ chuỗi bị từ chối.
        var moi = TaoOls.Mau(503).Dung();
        var r503 = Ols.Load(moi, "n.ols", -1).BanGhiMap!.First(r => r.Ten == "Tbl");
        Assert.Throws<InvalidOperationException>(() => OlsThuocTinhGhi.Va(moi, r503.ViTri, new ThuocTinhMap { Ten = "Longer name" }));
        // At 503 a same-length rename ("Tbl" to "Tbx") is still accepted.
        Assert.Equal("Tbx", Ols.Load(OlsThuocTinhGhi.Va(moi, r503.ViTri, new ThuocTinhMap { Ten = "Tbx" }), "n.ols", -1).Maps[0].Name);
    }

    // Xuất ảnh Version với eprom đảo đường dữ liệu, và gốc + Version chung một eprom.
    [Fact]
    public void Eprom_XuatAnh()
    {
        var t = TaoOls.Mau();
        t.EpromHoan = true;
        var pr = Ols.Load(t.Dung(), "e.ols", -1);
        Assert.True(pr.Eprom!.HoanDuongBienDoi);
        var ra = OlsEprom.AnhXuat(pr, 1);
        Assert.Equal(HoanDuongEprom.Xuat(pr.Versions[1].Image, pr.Eprom.DuongDuLieu, pr.Eprom.DaoDuLieu), ra);
        // Data lines 0 and 1 swap: 0x15 (…0101) becomes 0x16 (…0110); the high byte keeps its bits.
        Assert.Equal(new byte[] { 0x16, 0x28 }, HoanDuongEprom.Xuat(new byte[] { 0x15, 0x28 }, pr.Eprom.DuongDuLieu, pr.Eprom.DaoDuLieu));

        t.EpromHoan = false; t.EpromGhep = true;
        var pr2 = Ols.Load(t.Dung(), "e.ols", -1);
        // With EpromGhep the export is the original image followed by the version image.
        Assert.Equal(pr2.Versions[0].Image.Concat(pr2.Versions[1].Image), OlsEprom.AnhXuat(pr2, 1));
        t.EpromHoan = true;
        // Combining a shared eprom with swapped data lines is refused.
        Assert.Throws<LoiDinhDang>(() => OlsEprom.AnhXuat(Ols.Load(t.Dung(), "e.ols", -1), 1));
    }

    // Ghi ô và cả bảng vào ảnh, chặn giá trị, từ chối NaN mà không ghi gì.
    [Fact]
    public void Map_GhiO()
    {
        var pr = Ols.Load(TaoOls.Mau().Dung(), "m.ols", -1);
        var tbl = pr.Maps[0];
        var img = (byte[])pr.Image.Clone();
        Assert.True(tbl.WriteCell(img, 2, 3, 100));
        // Cell (2,3) is element 2*4+3 = 11, at 0x40 + 22. 100 / 0.5 = 200 is stored big-endian as
        // 00 C8.
        Assert.Equal(new byte[] { 0x00, 0xC8 }, img.Skip(0x40 + 2 * 11).Take(2));
        Assert.Equal(100, tbl.Read(img)[2, 3]);
        tbl.WriteCell(img, 0, 1, 1e9);
        // 1e9 clamps to the raw maximum 32767, which reads back as 16383.5.
        Assert.Equal(short.MaxValue * 0.5, tbl.Read(img)[0, 1]);
        var vals = tbl.Read(img);
        vals[1, 1] = double.NaN;
        var truoc = (byte[])img.Clone();
        Assert.Throws<ArgumentException>(() => tbl.Write(img, vals));
        // A NaN anywhere rejects the whole write before any byte changes.
        Assert.Equal(truoc, img);
        var f = pr.Maps[2];
        f.WriteCell(img, 0, 0, -1.25);
        Assert.Equal(-1.25f, BitConverter.ToSingle(img, 0xA0));
    }

    // Tự kiểm nhận ra nền địa chỉ lệch và đề xuất độ dời.
    [Fact]
    public void TuKiem_NenLech()
    {
        var img = new byte[0x6000];
        // Noise everywhere, so a wrong base reads jagged axes rather than flat ones.
        new Random(7).NextBytes(img);
        var maps = new List<OlsMap>();
        for (int k = 0; k < 12; k++)
        {
            // Real axis data sits 0x1000 above the declared axis address, so the suggested shift
            // is 0x1000.
            uint at = (uint)(0x3000 + 16 * k);
            // The axes rise by 20 and differ per map through k.
            for (int i = 0; i < 4; i++) img[at + i] = (byte)(10 + 20 * i + k);
            maps.Add(new OlsMap { Name = "m" + k, Addr = (uint)(0x2000 + 16 * k), Rows = 1, Cols = 4, Elem = 1,
                X = new OlsAxis { Addr = at - 0x1000, Count = 4, Elem = 1, DataSrc = 1 } });
        }
        var lech = TuKiemDinhNghia.Kiem(img, maps);
        Assert.Equal(KetLuanKiem.KhongRo, lech.Nen);
        Assert.Equal(0x1000, lech.UngVien[0].DoDoi);

        foreach (var m in maps) m.X!.Addr += 0x1000;
        Assert.Equal(KetLuanKiem.Dat, TuKiemDinhNghia.Kiem(img, maps).Nen);
    }
}
