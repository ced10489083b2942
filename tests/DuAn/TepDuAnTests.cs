using System.Collections;
using System.Reflection;
using SolbeVel.Map;
using Xunit;

namespace MiroviaTune.Tests.DuAn;

public class TepDuAnTests
{
    /// <summary>Dự án riêng dựng từ .ols mẫu, thêm các trường mà mẫu để trống; cửa sổ mở version 1 và có sửa chưa lưu.</summary>
    static HoSoDuAn MauDuAn()
    {
        var tho = TaoOls.Mau().Dung();
        var pr = Ols.Load(tho, "mau.ols", -1);
        pr.SyncBlock = [new SyncBlockOls { Dich = 1, Nguon = 2, SoByte = 3, Con = [9] }];
        pr.GhiChu = [new GhiChuOls { Dau = 4, Cuoi = 8, Chu = "note" }];
        // Giong compares boxed doubles with Equals, which treats NaN as equal to NaN, so this
        // field can round-trip where == would always fail.
        pr.Maps[0].ValueRangeMin = double.NaN;
        pr.ThuocTinh!.KhoangElementDau = (1, 2);
        pr.Image[0] = 0x55;
        var h = new HoSoDuAn { Du = pr, TepNguon = tho, LoaiNguon = ".ols", MapTuFile = pr.Maps.Take(2).ToList(), MapTuChon = [pr.Maps[2]] };
        h.MapLienKet[pr.Maps[2]] = pr.Maps[1];
        // Marks which maps came from the file. The save test expects the first two maps true and
        // the third, chosen by hand, false.
        TepDuAn.GiuNguonMapPhien(h);
        TepDuAn.TachAnhCuaSo(h);
        return h;
    }

    /// <summary>Every public and internal field, through lists and nested objects, holds the same value.</summary>
    static void Giong(object? a, object? b, string duong)
    {
        // Strings are caught here before the IEnumerable branch, so they are compared whole rather
        // than char by char.
        if (a is null || b is null || a is string || a is DateTime || a.GetType().IsPrimitive || a.GetType().IsEnum)
        {
            Assert.True(Equals(a, b), duong + ": " + a + " / " + b);
            return;
        }
        // Sequences must match in length and element order. b is assumed to be enumerable whenever
        // a is.
        if (a is IEnumerable ea)
        {
            var x = ea.Cast<object?>().ToList();
            var y = ((IEnumerable)b).Cast<object?>().ToList();
            Assert.True(x.Count == y.Count, duong + ".Count");
            for (int i = 0; i < x.Count; i++) Giong(x[i], y[i], duong + "[" + i + "]");
            return;
        }
        // Only fields are walked. Auto-properties are still covered through their non-public
        // backing fields.
        foreach (var f in a.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            Giong(f.GetValue(a), f.GetValue(b), duong + "." + f.Name);
    }

    [Fact]
    public void LuuRoiMo_GiuNguyenDuAn()
    {
        using var d = new ThuMucTam();
        var h = MauDuAn();
        // The path is set before saving so the reopened project carries the same Path and Giong
        // can match it.
        var path = h.Du.Path = d["a.rignostune"];
        TepDuAn.Luu(path, h);
        var img = MapImage.Open(path);
        var m = img.DuAnRieng!;
        Assert.Equal(("rignostune", m.Du), (img.Kind, img.Project));
        Giong(h.Du, m.Du, "Du");
        Assert.Equal(h.TepNguon, m.TepNguon);
        Assert.Equal(".ols", m.LoaiNguon);
        Assert.Same(m.Du.Versions[1], m.VersionCuaSo);
        // The open window version holds its own image array, separate from the project's working
        // image.
        Assert.NotSame(m.Du.Image, m.VersionCuaSo!.Image);
        Assert.Equal(m.Du.Maps.Take(2), m.MapTuFile);
        Assert.Same(m.Du.Maps[1], m.MapLienKet[m.Du.Maps[2]]);
        Assert.Equal(new[] { true, true, false }, m.Du.Maps.Select(x => m.NguonMapPhien[x]));
    }

    [Fact]
    public void ChupTho_KhongTheoSuaSau()
    {
        var h = MauDuAn();
        // The snapshot is taken before the edits below. The expected 0x7F and the old names show
        // those edits do not reach it.
        var ban = TepDuAn.ChupTho(h);
        h.Du.Image[0x40]++;
        h.Du.Maps[0].Name = h.Du.Versions[1].Name = "doi";
        var a = TepDuAn.DocTho(ban);
        var b = TepDuAn.DocTho(ban);
        Assert.Equal((0x7F, "Tbl", "Stage 1"), (a.Du.Image[0x40], a.Du.Maps[0].Name, a.Du.Versions[1].Name));
        // Each DocTho builds new objects. Two reads still produce the same content mark, and the
        // edited project produces a different one.
        Assert.NotSame(a.Du.Maps[0], b.Du.Maps[0]);
        Assert.Same(a.Du.Maps[0], a.MapTuFile[0]);
        Assert.Equal(TepDuAn.MocNoiDung(a), TepDuAn.MocNoiDung(b));
        Assert.NotEqual(TepDuAn.MocNoiDung(a), TepDuAn.MocNoiDung(h));
    }

    [Fact]
    public void Cuu_DuAnBiCat()
    {
        var tep = TepDuAn.TaoNoiDung(MauDuAn());
        // Passing the full length makes Cuu report the file as intact.
        Assert.True(TepDuAn.Cuu(tep, tep.Length).NguyenVen);
        // The last block is the image of "Stage 1".
        var cut = tep.Take(tep.Length - 10).ToArray();
        // Strict reading refuses the cut file. Cuu keeps what was read and lists the lost version
        // in Mat.
        Assert.Throws<InvalidDataException>(() => TepDuAn.DocTho(new TepDuAn.BanChupTho(cut)));
        var kq = TepDuAn.Cuu(cut, tep.Length);
        Assert.False(kq.NguyenVen);
        Assert.True(kq.DinhNghiaDaKiem);
        Assert.Equal(new[] { "Original" }, kq.HoSo!.Du.Versions.Select(v => v.Name));
        Assert.Equal(3, kq.HoSo.Du.Maps.Count);
        Assert.Contains(kq.Mat, s => s.Contains("Stage 1"));
    }

    [Fact]
    public void CuuOls_TepBiCat()
    {
        var tho = TaoOls.Mau().Dung();
        var kq = TepDuAn.CuuOls(tho.Take(tho.Length - 100).ToArray(), "x.ols");
        Assert.False(kq.NguyenVen);
        Assert.Equal(new[] { "Original" }, kq.HoSo!.Du.Versions.Select(v => v.Name));
        Assert.Equal(new[] { "Tbl", "Curve", "Value" }, kq.HoSo.Du.Maps.Select(m => m.Name));
        Assert.Contains(kq.Mat, s => s.Contains("Stage 1"));
    }

    [Fact]
    public void Version_ThemDoiChoXoa()
    {
        var h = MauDuAn();
        var vs = h.Du.Versions;
        TepDuAn.NhanDoiVersion(h, 1);
        Assert.Equal(vs[1].Image, vs[2].Image);
        Assert.NotSame(vs[1].Image, vs[2].Image);
        // Hexdump swaps only the data. Names stay where they were, and slot 0 keeps the very array
        // held as Original.
        TepDuAn.DoiChoVersion(h, 0, 2, PhanDoiCho.Hexdump);
        Assert.Equal(("Original", 0x7F), (vs[0].Name, vs[0].Image[0x40]));
        Assert.Same(vs[0].Image, h.Du.Original);
        // TenMoTa swaps only name and description, so "Original" moves to slot 2 while slot 0's
        // image stays unchanged.
        TepDuAn.DoiChoVersion(h, 0, 2, PhanDoiCho.TenMoTa);
        Assert.Equal(("Original", 0x7F), (vs[2].Name, vs[0].Image[0x40]));
        TepDuAn.SuaThongTinVersion(h, 2, new ThongTinVersion { Ten = "Goc", TrangThai = 3 });
        Assert.Equal(("Goc", 3u), (vs[2].Name, vs[2].TrangThai));
        TepDuAn.NhapThanhVersionMoi(h, new byte[256], "Moi", "");
        var w = TepDuAn.MoThemVersion(h, 3);
        Assert.Same(vs, w.Du.Versions);
        Assert.NotSame(h.Du.Maps[0], w.Du.Maps[0]);
        Assert.Same(h.Du.Maps[0], w.MapLienKet[w.Du.Maps[0]]);
        // Deleting slot 2 moves "Moi" down from 3 to 2. DongBoVersion then moves window w's open
        // index from 3 to 2, and h stays on 1.
        TepDuAn.XoaVersion(h, 2);
        TepDuAn.DongBoVersion(w);
        Assert.Equal((1, 2, "Moi"), (h.Du.VersionMo, w.Du.VersionMo, vs[2].Name));
    }

    [Fact]
    public void TuChoi_Version()
    {
        var h = MauDuAn();
        // Slot 0 (Original) and the open version 1 cannot be deleted. Swapping a slot with itself,
        // a blank name and a 10-byte image against 256 bytes are refused too.
        Assert.Throws<InvalidOperationException>(() => TepDuAn.XoaVersion(h, 0));
        Assert.Throws<InvalidOperationException>(() => TepDuAn.XoaVersion(h, 1));
        Assert.Throws<ArgumentException>(() => TepDuAn.DoiChoVersion(h, 1, 1, PhanDoiCho.TatCa));
        Assert.Throws<ArgumentException>(() => TepDuAn.SuaThongTinVersion(h, 1, new ThongTinVersion { Ten = " " }));
        Assert.Throws<ArgumentException>(() => TepDuAn.NhapThanhVersionMoi(h, new byte[10], "X", ""));
        // The refused calls left the version list unchanged.
        Assert.Equal(new[] { "Original", "Stage 1" }, h.Du.Versions.Select(v => v.Name));
    }

    [Fact]
    public void SuaBang_ChiMapTuFile()
    {
        var h = MauDuAn();
        var anh = (byte[])h.Du.Image.Clone();
        // Map 2 is a chosen map, not one from the file. It gets a reason, and editing it throws
        // without touching the image.
        Assert.NotNull(TepDuAn.LyDoKhongSuaMap(h, h.Du.Maps[2]));
        Assert.Throws<InvalidOperationException>(() => TepDuAn.SuaBang(h, h.Du.Maps[2], new double[1, 1] { { 7 } }, out _));
        Assert.Equal(anh, h.Du.Image);
        var tbl = h.Du.Maps[0];
        var v = tbl.Read(h.Du.Image);
        // 1e9 is beyond the cell's range. One cell changes, a note is returned, and the byte
        // written at Addr+1 is 0xFF.
        v[0, 0] = 1e9;
        Assert.Equal(1, TepDuAn.SuaBang(h, tbl, v, out var note));
        Assert.NotNull(note);
        Assert.Equal(0xFF, h.Du.Image[tbl.Addr + 1]);
    }
}
