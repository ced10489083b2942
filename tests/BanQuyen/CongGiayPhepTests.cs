using BeltaNix.Licence;
using Xunit;

namespace MiroviaTune.Tests.BanQuyen;

public class CongGiayPhepTests
{
    /// <summary>
    /// A null plugin list becomes empty, so a test without plugins still reaches the plugin check
    /// and fails there.
    /// </summary>
    static KetQuaGiayPhep Kq(TrangThaiGiayPhep tt, string[]? plugin = null, DateTime? goi = null) =>
        new() { TrangThai = tt, CacPlugin = plugin ?? Array.Empty<string>(), GoiDen = goi };

    /// <summary>
    /// A fixed release date keeps the update-package check independent of today's date.
    /// </summary>
    static readonly DateTime RaDoi = new(2026, 6, 1);

    // Trạng thái khoá → plugin → gói cập nhật → chốt hai; lỗi đầu tiên là phán quyết.
    [Fact]
    public void Hoi_ThuTuQuyetDinh()
    {
        // An expired key is the verdict: no later check is reached.
        var het = CongGiayPhep.Hoi(Kq(TrangThaiGiayPhep.HetHan), false, "Save", "RC810", RaDoi);
        Assert.False(het.Mo);
        Assert.Equal(VeNgu2.Tieu27, het.MaLyDo);
        Assert.Equal("Save" + VeNgu2.Tieu32 + Kq(TrangThaiGiayPhep.HetHan).LyDo, het.LyDo);
        Assert.Equal(Kq(TrangThaiGiayPhep.HetHan).BuocTiep, het.BuocTiep);
        // Even with a blank action name, the reason starts with the same prefix.
        Assert.StartsWith(VeNgu2.Tieu22, CongGiayPhep.Hoi(Kq(TrangThaiGiayPhep.DaGo), true, "  ").LyDo);

        var chuaMua = CongGiayPhep.Hoi(Kq(TrangThaiGiayPhep.HoatDong, new[] { "RC824" }), false, "Calculate checksum", "RC810", RaDoi);
        Assert.Equal(VeNgu2.Tieu33, chuaMua.MaLyDo);
        Assert.Contains("RC810", chuaMua.BuocTiep);

        // The plugin match ignores case, so "rc810" covers "RC810", and the update-package check
        // fails instead.
        var chuaGoi = CongGiayPhep.Hoi(Kq(TrangThaiGiayPhep.HoatDong, new[] { "rc810" }), false, "Save", "RC810", RaDoi);
        Assert.Equal(VeNgu2.Tieu39, chuaGoi.MaLyDo);
        Assert.Contains(VeNgu2.Tieu40, chuaGoi.LyDo);
        // A package one day before the release date is already too old.
        var goiCu = CongGiayPhep.Hoi(Kq(TrangThaiGiayPhep.HoatDong, null, RaDoi.AddDays(-1)), false, "Save", null, RaDoi);
        Assert.Equal(VeNgu2.Tieu39, goiCu.MaLyDo);
        Assert.Contains(VeNgu2.Tieu42, goiCu.LyDo);

        var chotHai = CongGiayPhep.Hoi(Kq(TrangThaiGiayPhep.HoatDong, new[] { cl.dh.j() }, RaDoi), false, "Save", "RC289", RaDoi);
        Assert.Equal(VeNgu2.Tieu46, chotHai.MaLyDo);

        // Only the fourth argument differs from the previous call, and it turns the refusal into
        // an open gate.
        var mo = CongGiayPhep.Hoi(Kq(TrangThaiGiayPhep.HoatDong, new[] { cl.dh.j() }, RaDoi), true, "Save", "RC289", RaDoi);
        Assert.True(mo.Mo);
        Assert.Equal(VeNgu2.Tieu21, mo.MaLyDo);
    }

    // Chốt hai ngoài Windows không đọc được phần cứng nên luôn từ chối.
    [Fact]
    public void ChotHai_NgoaiWindows_TuChoi()
    {
        using var d = new ThuMucTam();
        File.WriteAllText(d["khoa"], "v4.AAAA.AAAA");
        Assert.False(ChotHai.DongY(d["khoa"], "RC810", null, DateTime.Now));
        Assert.False(ChotHai.Hop("v4.AAAA.AAAA", TroGiup.MaMayThu, DateTime.Now, null, null, new KhongKhoa()));
    }
}
