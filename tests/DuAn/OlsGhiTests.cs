using SolbeVel.Map;
using Xunit;

namespace MiroviaTune.Tests.DuAn;

/// <summary>Lớp sửa dự án .ols (OlsGhi) như chương trình gọi: mở, Version, bản ghi, ô, nguồn ngoài.</summary>
public class OlsGhiTests
{
    static HoSoOls Mo(byte[] noiDung, ThuMucTam d)
    {
        File.WriteAllBytes(d["thu.ols"], noiDung);
        return OlsGhi.Mo(d["thu.ols"]);
    }

    // Ô và byte sửa vào ảnh đang mở; đổi Version thì sửa chưa lưu vào vỏ tệp (kèm CRC), cửa sổ thứ hai thấy chúng.
    [Fact]
    public void MoSuaVaDoiVersion()
    {
        using var d = new ThuMucTam();
        var hs = Mo(TaoOls.Mau().Dung(), d);
        Assert.Equal(1, hs.Du.VersionMo);
        Assert.Equal(new[] { "Tbl", "Curve", "Value" }, hs.MapTrongFile.Select(m => m.Name));
        Assert.False(OlsGhi.CoThayDoiChuaLuu(hs));

        var tbl = hs.Du.Maps[0];
        var vals = tbl.Read(hs.Du.Image);
        vals[0, 1] = 1e9; vals[2, 3] = 100;
        Assert.Equal(2, OlsGhi.SuaBang(hs, tbl, vals, out var note));
        Assert.NotNull(note);
        OlsGhi.SuaTho(hs, 0x80, new byte[] { 9 });
        Assert.Throws<ArgumentOutOfRangeException>(() => OlsGhi.SuaTho(hs, 255, new byte[2]));
        Assert.True(OlsGhi.CoDuLieuChuaLuu(hs));
        Assert.Equal(5, Ols.Load(hs.Tho, "", 1).Image[0x80]);

        OlsGhi.MoVersion(hs, 0);
        Assert.Equal(0xFF, hs.Du.Image[0x40]);
        var lai = Ols.Load(hs.Tho, "", 1);
        Assert.Equal((9, 100.0), (lai.Image[0x80], lai.Maps[0].Read(lai.Image)[2, 3]));
        Assert.Equal(OlsBanGhiVersion.Crc(lai.Image, 0, 256), OlsBanGhiVersion.Doc(hs.Tho, out _)!.Crc[1]);
        Assert.True(hs.ThoKhacLucLuu);

        var hai = OlsGhi.MoThemVersion(hs, 1);
        Assert.Same(hs.Tho, hai.Tho);
        Assert.Equal(9, hai.Du.Image[0x80]);
    }

    // Nhân đôi (mang sửa chưa lưu), đổi chỗ (Version mở đi theo ảnh), xoá, sửa thông tin, nhập ảnh thành Version; đọc lại vỏ.
    [Fact]
    public void Version_ThemDoiChoXoa()
    {
        using var d = new ThuMucTam();
        var hs = Mo(TaoOls.Mau(303).Dung(), d);
        Assert.Null(OlsGhi.LyDoKhongDoiCoVersion(hs));
        OlsGhi.SuaTho(hs, 0x10, new byte[] { 11 });

        OlsGhi.NhanDoiVersion(hs, 1);
        Assert.Equal(11, Ols.Load(hs.Tho, "", 2).Image[0x10]);
        OlsGhi.DoiChoVersion(hs, 1, 2, PhanDoiCho.Hexdump);
        Assert.Equal(2, hs.Du.VersionMo);
        OlsGhi.XoaVersion(hs, 1);
        Assert.Equal(1, hs.Du.VersionMo);
        Assert.Throws<InvalidOperationException>(() => OlsGhi.XoaVersion(hs, 1));
        OlsGhi.SuaThongTinVersion(hs, 0, new ThongTinVersion { Ten = "Stock" });
        var anh = new byte[256];
        anh[0] = 42;
        OlsGhi.NhapThanhVersionMoi(hs, anh, "Import", "from file");
        Assert.Throws<ArgumentException>(() => OlsGhi.NhapThanhVersionMoi(hs, new byte[10], "Bad", ""));

        var lai = Ols.Load(hs.Tho, "", -1);
        Assert.Equal(new[] { "Stock", "Import" }, new[] { lai.Versions[0].Name, lai.Versions[2].Name });
        Assert.EndsWith("Stage 1", lai.Versions[1].Name);
        Assert.Equal((10, 11, 42), (lai.Versions[1].Image[0x10], hs.Du.Image[0x10], lai.Versions[2].Image[0]));
        Assert.Equal(4, hs.SoLanDoiVersion);
        Assert.True(OlsGhi.CoThayDoiChuaLuu(hs));
    }

    // Sửa bản ghi map, hoàn tác/làm lại bằng đoạn khối, hexdump, xoá bản ghi rồi cửa sổ khác theo và đánh số lại.
    [Fact]
    public void BanGhi_SuaHoanTacXoaDongBo()
    {
        using var d = new ThuMucTam();
        var hs = Mo(TaoOls.Mau(303).Dung(), d);
        var hai = OlsGhi.MoThemVersion(hs, 0);
        var (curve, value) = (hs.Du.Maps[1], hai.Du.Maps[2]);

        var khoi = OlsGhi.KhoiHienTai(hs);
        Assert.Equal("Table two", OlsGhi.SuaThuocTinhMap(hs, hs.Du.Maps[0], new ThuocTinhMap { Ten = "Table two" }).Name);
        Assert.Same(curve, hs.Du.Maps[1]);
        var buoc = OlsGhi.SoKhoi(khoi, OlsGhi.KhoiHienTai(hs));
        OlsGhi.ApDoanKhoi(hs, buoc, true);
        Assert.Equal(khoi, OlsGhi.KhoiHienTai(hs));
        Assert.Equal("Tbl", hs.Du.Maps[0].Name);
        Assert.Throws<InvalidOperationException>(() => OlsGhi.ApDoanKhoi(hs, buoc, true));
        OlsGhi.ApDoanKhoi(hs, buoc, false);

        Assert.Empty(OlsGhi.SuaThuocTinhHexdump(hs, new ThuocTinhHexdump { HeSo = 2 }));
        OlsGhi.XoaMap(hs, curve);
        Assert.Equal(new[] { 1 }, hs.XoaChuaDongBo);
        Assert.Equal(new[] { 0, -1, 1 }, new[] { 0, 1, 2 }.Select(OlsGhi.DoiChiSoSauXoa(new[] { 1 })));

        OlsGhi.DongBoCuaSo(hai, hs, OlsGhi.DoiChiSoSauXoa(hs.XoaChuaDongBo.ToArray()));
        Assert.Same(hs.Tho, hai.Tho);
        Assert.Equal(new[] { "Table two", "Value" }, hai.MapTrongFile.Select(m => m.Name));
        Assert.Same(value, hai.Du.Maps[1]);
        Assert.Equal((2.0, 0), (hai.Du.Hexdump!.HeSo, hai.Du.VersionMo));
        Assert.True(OlsGhi.CoDuLieuChuaLuu(hai));
    }

    // Từ chối: bố cục khoá (từ 383) không thêm/xoá Version hay bản ghi; danh sách map hỏng thì không sửa bản ghi.
    [Fact]
    public void TuChoi_BoCucKhoa()
    {
        using var d = new ThuMucTam();
        var hs = Mo(TaoOls.Mau().Dung(), d);
        Assert.NotNull(OlsGhi.LyDoKhongDoiCoVersion(hs));
        Assert.Throws<InvalidOperationException>(() => OlsGhi.NhanDoiVersion(hs, 1));
        Assert.Null(OlsGhi.LyDoKhongSuaBanGhi(hs));
        Assert.Throws<InvalidOperationException>(() => OlsGhi.XoaMap(hs, hs.Du.Maps[1]));

        var hong = TaoOls.Mau().Dung();
        BitConverter.GetBytes(2_000_000).CopyTo(hong, hong.AsSpan().IndexOf(new byte[] { 0x77, 0x33, 0x88, 0x11 }) + 4);
        Assert.NotNull(OlsGhi.LyDoKhongSuaBanGhi(Mo(hong, d)));
    }

    // Map A2L và gói map là nguồn ngoài; tự kiểm lại khoá sửa map ngoài; giá trị gói chép vào ảnh.
    [Fact]
    public void Ngoai_A2lGoiTuKiem()
    {
        using var d = new ThuMucTam();
        var hs = Mo(TaoOls.Mau().Dung(), d);
        var a2l = new OlsMap { Name = "A2L map", Addr = 0x80, Cols = 4, Elem = 1 };
        var res = new A2lResult { Project = "P", TuKiem = new KetQuaTuKiem { Nen = KetLuanKiem.Dat } };
        res.Maps.Add(a2l);
        OlsGhi.NhanDinhNghiaA2l(hs, res);
        Assert.Null(OlsGhi.LyDoKhongSua(hs, a2l));
        // Re-checked on this image, one map without axes cannot confirm the A2L base.
        Assert.Throws<InvalidOperationException>(() => OlsGhi.ChotTuKiem(hs, a2l));
        Assert.NotNull(OlsGhi.LyDoKhongSua(hs, a2l));
        Assert.Throws<InvalidOperationException>(() => OlsGhi.SuaBang(hs, a2l, new double[1, 4], out _));
        Assert.Null(OlsGhi.ChotTuKiem(hs, hs.Du.Maps[0]));

        var pm = new OlsMap { Name = "Pack map", Addr = 0x80, Cols = 4, Elem = 1 };
        var pack = new KetQuaKpPack { CoAnhDich = 256, KhoiGiaTri = new byte[] { 1, 2, 3, 4 }, TuKiem = new KetQuaTuKiem { Nen = KetLuanKiem.Dat } };
        pack.Maps.Add(pm);
        pack.GiaTri[pm] = new DoanGiaTriKp { Dai = 4, DiaChi = 0x80 };
        Assert.Throws<InvalidOperationException>(() => OlsGhi.NhanMapPack(hs, new KetQuaKpPack { CoAnhDich = 100 }));
        OlsGhi.NhanMapPack(hs, pack);
        Assert.Null(OlsGhi.LyDoKhongSua(hs, pm));
        Assert.Equal(4, OlsGhi.NhapGiaTriMapPack(hs, pack));
        Assert.Equal(new byte[] { 1, 2, 3, 4 }, hs.Du.Image.Skip(0x80).Take(4));
        pack.TuKiem = null;
        Assert.Throws<InvalidOperationException>(() => OlsGhi.NhapGiaTriMapPack(hs, pack));
    }
}
