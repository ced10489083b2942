using SolbeVel.Map;
using Xunit;

namespace MiroviaTune.Tests.SoSanh;

using SolbeVel.SoSanh;

public class NhapGopTests
{
    // Theo nội dung: map đổi và vùng ngoài map được tìm lại trên bản đích dời 0x20 byte, rồi chép sang.
    [Fact]
    public void NhapThayDoi_TheoNoiDung()
    {
        var goc = Tao.Ngau(512, 1);
        var ban = (byte[])goc.Clone();
        for (int i = 0; i < 4; i++) ban[0x40 + i] ^= 0x55;      // map A changes
        ban[0x101] ^= 0x0F; ban[0x102] ^= 0x0F;                  // loose bytes outside every map
        var a = Tao.Map(0x40, 1, 4, ten: "A");
        var b = Tao.Map(0x80, 1, 4, ten: "B");
        var dichGoc = Tao.Ngau(0x20, 2).Concat(goc).ToArray();

        var kq = NhapThayDoi.Do(goc, ban, new[] { b, a }, dichGoc, null!, CachNhanDiaChi.NoiDung, chiMapDoi: true, boNgoaiMap: false);
        var x = Assert.Single(kq.Map);
        Assert.Equal((a, true, 0x20L), (x.Nguon, x.Doi, x.Offset));
        var v = Assert.Single(kq.Vung);
        Assert.Equal((0x101L, 0x102L, 0x20L), (v.Tu, v.Den, v.Offset));
        Assert.Equal(2, NhapThayDoi.Do(goc, ban, new[] { b, a }, dichGoc, null!, CachNhanDiaChi.NoiDung, false, true).Map.Count(m => m.NhapDuoc));

        var dangMo = (byte[])dichGoc.Clone();
        dangMo[0x10] = 0xEE;                                     // the user's own edit in the open window stays
        var chep = NhapThayDoi.Chep(kq.NhapDuoc, kq.Vung, CheDoNhap.DoiTuyetDoi, goc, ban, dichGoc, dangMo);
        Assert.Equal((4, 2), (chep.SoODoi, chep.SoByteVung));
        var mong = (byte[])dangMo.Clone();
        Array.Copy(ban, 0x40, mong, 0x60, 4);
        Array.Copy(ban, 0x101, mong, 0x121, 2);
        Assert.Equal(mong, chep.Anh);
    }

    // Theo tên và theo định danh: map đích ở chỗ khác; chép theo chênh lệch và theo tỉ lệ.
    [Fact]
    public void NhapThayDoi_TheoTenVaDinhDanh()
    {
        var goc = new byte[16]; var ban = new byte[16]; var dich = new byte[32];
        byte[] g = { 100, 0, 50 }, n = { 110, 5, 50 }, d = { 95, 7, 30 };
        g.CopyTo(goc, 0); n.CopyTo(ban, 0); d.CopyTo(dich, 0x10);
        var nguon = Tao.Map(0, 1, 3, ten: "Tbl"); nguon.IdName = "ID1";
        var dichMap = Tao.Map(0x10, 1, 3, ten: "Tbl"); dichMap.IdName = "ID1";

        foreach (var cach in new[] { CachNhanDiaChi.TenMap, CachNhanDiaChi.MapId })
        {
            var x = Assert.Single(NhapThayDoi.Do(goc, ban, new[] { nguon }, dich, new[] { dichMap }, cach, true, true).Map);
            Assert.Equal((dichMap, 0x10L), (x.Dich, x.Offset));
        }
        var kq = NhapThayDoi.Do(goc, ban, new[] { nguon }, dich, new[] { dichMap }, CachNhanDiaChi.TenMap, true, true);
        // 95 + (110 - 100) = 105; 7 + 5 = 12; the unchanged cell keeps 30.
        var chep = NhapThayDoi.Chep(kq.NhapDuoc, kq.Vung, CheDoNhap.DoiChenhLech, goc, ban, dich, dich);
        Assert.Equal(new byte[] { 105, 12, 30 }, chep.Anh.Skip(0x10).Take(3));
        // 95 × 1.1 = 104.5 → 104; the cell whose original is 0 is skipped.
        chep = NhapThayDoi.Chep(kq.NhapDuoc, kq.Vung, CheDoNhap.DoiPhanTram, goc, ban, dich, dich);
        Assert.Equal(new byte[] { 104, 7, 30 }, chep.Anh.Skip(0x10).Take(3));
        Assert.Equal(1, chep.SoOBoQua);
    }

    // Lỗi: độ dài khác nhau; khoá trống, lặp ở nguồn, thiếu hoặc lặp ở đích, khác cỡ; nội dung không có ở đích.
    [Fact]
    public void NhapThayDoi_KhongNhanDuoc()
    {
        var goc = Tao.Ngau(64, 3);
        Assert.Throws<ArgumentException>(() => NhapThayDoi.Do(goc, new byte[63], null!, goc, null!, CachNhanDiaChi.NoiDung, false, false));
        Assert.Throws<ArgumentException>(() => NhapThayDoi.Chep(null!, null!, CheDoNhap.DoiTuyetDoi, goc, goc, goc, new byte[1]));

        OlsMap M(uint diaChi, string id, int cot = 2) { var m = Tao.Map(diaChi, 1, cot); m.IdName = id; return m; }
        var nguon = new[] { M(0, ""), M(4, "LAP"), M(8, "LAP"), M(12, "THIEU"), M(16, "HAI"), M(20, "CO", 3) };
        var dich = new[] { M(0, "HAI"), M(4, "HAI"), M(8, "CO", 2) };
        var kq = NhapThayDoi.Do(goc, goc, nguon, goc, dich, CachNhanDiaChi.MapId, false, false);
        Assert.Equal(6, kq.MauSo);
        Assert.Equal(0, kq.TuSo);
        Assert.Collection(kq.Map.Select(m => m.LyDo!),
            l => Assert.StartsWith("Ô nguồn không có", l),
            l => Assert.Contains("bị lặp trong dữ liệu gốc", l),
            l => Assert.Contains("bị lặp trong dữ liệu gốc", l),
            l => Assert.StartsWith("Dữ liệu dích không có", l),
            l => Assert.Contains("nhiều chỗ", l),
            l => Assert.Contains("khác kích thước", l));

        // By content: bytes that the target does not hold anywhere give no offset.
        var ban = (byte[])goc.Clone(); ban[0] ^= 1;
        kq = NhapThayDoi.Do(goc, ban, new[] { Tao.Map(0, 1, 8) }, Tao.Ngau(64, 4), null!, CachNhanDiaChi.NoiDung, true, true);
        Assert.False(Assert.Single(kq.Map).NhapDuoc);
        Assert.NotNull(kq.Map[0].LyDo);
    }

    // Gộp theo ba kiểu, kèm xung đột khi hai bản đổi một ô khác nhau.
    [Fact]
    public void GopVersion_BaKieu()
    {
        var moc = new byte[6];
        var v1 = new byte[] { 1, 1, 0, 5, 2, 0 };
        var v2 = new byte[] { 2, 1, 0, 5, 0, 3 };
        var cac = new[] { v1, v2 };

        var kq = GopVersion.Gop(moc, cac, KieuGop.MoiThayDoi);
        Assert.Equal(new byte[] { 2, 1, 0, 5, 2, 3 }, kq.Anh);
        Assert.Equal(5, kq.SoByteDoi);
        var xd = Assert.Single(kq.XungDot);
        Assert.Equal((0, (byte)2), (xd.DiaChi, xd.DaChon));
        Assert.Equal(new byte[] { 1, 2 }, xd.CacBan);

        Assert.Equal(new byte[] { 0, 0, 0, 0, 2, 0 }, GopVersion.Gop(moc, cac, KieuGop.BanDauTruBanKhac).Anh);
        Assert.Equal(new byte[] { 1, 0, 0, 0, 2, 0 }, GopVersion.Gop(moc, cac, KieuGop.BanDauTruBanKhac, true).Anh);
        Assert.Equal(new byte[] { 1, 1, 0, 5, 0, 0 }, GopVersion.Gop(moc, cac, KieuGop.ChiThayDoiChung).Anh);
        Assert.Equal(new byte[] { 0, 1, 0, 5, 0, 0 }, GopVersion.Gop(moc, cac, KieuGop.ChiThayDoiChung, true).Anh);

        // A shorter version cuts the merge; a missing one gives an empty result.
        Assert.Equal(new byte[] { 1, 1, 0 }, GopVersion.Gop(moc, new[] { v1, new byte[] { 0, 1, 0 } }, KieuGop.MoiThayDoi).Anh);
        Assert.Empty(GopVersion.Gop(moc, new[] { v1, null! }, KieuGop.MoiThayDoi).Anh);
    }

    // Truyền thay đổi của một map sang map khác theo giá trị, chênh lệch và tỉ lệ; các lý do từ chối.
    [Fact]
    public void TruyenGiaTri_BaKieuVaTuChoi()
    {
        var nguon = Tao.Map(0, 1, 3);
        var dich = Tao.Map(0x10, 1, 3);
        var goc = new byte[] { 10, 0, 50 };
        var ban = new byte[] { 13, 5, 50 };
        var anh = new byte[0x13];
        new byte[] { 20, 7, 30 }.CopyTo(anh, 0x10);

        var kq = TruyenGiaTri.Truyen(nguon, null, ban, dich, anh, KieuTruyen.TuyetDoi);
        Assert.Equal((true, 3), (kq.LamDuoc, kq.SoODoi));
        Assert.Equal(ban, kq.AnhDich.Skip(0x10));
        kq = TruyenGiaTri.Truyen(nguon, goc, ban, dich, anh, KieuTruyen.ChenhLech);
        Assert.Equal(new byte[] { 23, 12, 30 }, kq.AnhDich.Skip(0x10));
        kq = TruyenGiaTri.Truyen(nguon, goc, ban, dich, anh, KieuTruyen.PhanTram);
        Assert.Equal(new byte[] { 26, 7, 30 }, kq.AnhDich.Skip(0x10));
        Assert.Equal((1, 1), (kq.SoODoi, kq.SoOBoQua));
        Assert.Equal(20, anh[0x10]);

        Assert.Equal(ada.alq.y(), TruyenGiaTri.Truyen(nguon, null, ban, dich, anh, KieuTruyen.ChenhLech).LyDoTuChoi);
        Assert.StartsWith(ada.alq.aA(), TruyenGiaTri.Truyen(nguon, goc, ban, Tao.Map(0x10, 1, 2), anh, KieuTruyen.TuyetDoi).LyDoTuChoi);
        var rong = Tao.Map(0x10, 1, 3, coO: 2);
        Assert.StartsWith(ada.alq.aC(), TruyenGiaTri.Truyen(nguon, goc, ban, rong, anh, KieuTruyen.ChenhLech).LyDoTuChoi);
        // The wider target runs past the image: the write is refused and no image is returned.
        kq = TruyenGiaTri.Truyen(nguon, goc, ban, rong, anh, KieuTruyen.TuyetDoi);
        Assert.StartsWith(ada.alq.aG(), kq.LyDoTuChoi);
        Assert.Empty(kq.AnhDich);
        var hong = Tao.Map(0, 1, 3); hong.KhongDocDuoc = "x";
        Assert.Equal(ada.alq.Z() + "x", TruyenGiaTri.Truyen(hong, goc, ban, dich, anh, KieuTruyen.TuyetDoi).LyDoTuChoi);
    }

    // Vân tay giống: mã hoá rồi đọc lại, điểm giống cùng cỡ và khác cỡ, mã hỏng.
    [Fact]
    public void VanTayGiong_MaVaDoGiong()
    {
        var a = Tao.Ngau(160 * 64, 5);
        Array.Clear(a, 0, 64 * 3);                                // three uniform blocks
        var vt = VanTayGiong.Tinh(a);
        var doc = VanTayGiong.Doc(vt.Ma())!;
        Assert.StartsWith("g1:", vt.Ma());
        Assert.Equal(vt.DoDai, doc.DoDai);
        Assert.Equal(vt.Bam, doc.Bam);
        Assert.Equal(vt.Hang, doc.Hang);
        Assert.Equal(new[] { true, true, true, false }, doc.Hang.Take(4));

        var giong = DoGiong.So(a, (byte[])a.Clone());
        Assert.Equal((true, (int?)100, 100), (giong.GiongHet, giong.PhanTramProject, giong.PhanTramDuLieu));
        var b = (byte[])a.Clone(); b[64 * 80] ^= 1;
        // One of 157 non-uniform blocks differs: 156 × 100 / 157 = 99, capped at 98 (data) and 95 (project).
        var mot = DoGiong.So(doc, a.Length, VanTayGiong.Tinh(b), b.Length, null!, null!, 0)!.Value;
        Assert.Equal((false, (int?)95, 98), (mot.GiongHet, mot.PhanTramProject, mot.PhanTramDuLieu));
        // Two bytes longer: all blocks of the common part match, less the size factor e^-((2/k)^0.96).
        var dai = DoGiong.So(a, a.Concat(new byte[] { 1, 2 }).ToArray());
        Assert.Equal((false, (int?)null, 90), (dai.GiongHet, dai.PhanTramProject, dai.PhanTramDuLieu));
        // Sizes too far apart for the threshold are given up before any data is read.
        Assert.Null(DoGiong.So(vt, a.Length, VanTayGiong.Tinh(new byte[a.Length / 2]), a.Length / 2,
            () => throw new InvalidOperationException(), () => throw new InvalidOperationException(), 10));

        var ma = vt.Ma();
        Assert.Null(VanTayGiong.Doc("g2:" + ma.Substring(3)));
        Assert.Null(VanTayGiong.Doc("g1:not base64!"));
        Assert.Null(VanTayGiong.Doc("g1:" + Convert.ToBase64String(new byte[16])));
        var le = Convert.FromBase64String(ma.Substring(3)); le[0] |= 1;
        Assert.Null(VanTayGiong.Doc("g1:" + Convert.ToBase64String(le)));
        Assert.Null(DoGiong.So(null!, 0, vt, 0, null!, null!, 0));
    }
}
