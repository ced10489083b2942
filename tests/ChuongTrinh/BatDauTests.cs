using System.Windows.Forms;
using BeltaNix.App;
using MiroviaTune.Tests.UI.DuAn;
using SolbeVel;
using SolbeVel.Map;
using Xunit;

namespace MiroviaTune.Tests.ChuongTrinh;

/// <summary>The program's window as its start builds it (<c>MapEditorForm.TaoCuaSoChinh</c>): the
/// first steps after it is shown, the exit, the recovery copies and the error dialog.</summary>
[Collection("CuaSoThu")]
public class BatDauTests
{
    /// <summary>The start's window on fresh settings.</summary>
    static CuaSoThu Mo() => TroGiupDuAn.Mo(() => { TroGiupDuAn.CauHinhMoi(); return MapEditorForm.TaoCuaSoChinh(null); });
    static string[] BanChup(CuaSoThu c) => Directory.GetFiles(c.Tam["khoi-phuc"], "*.json", SearchOption.AllDirectories);
    static T Doc<T>(MapEditorForm f, string ten) => (T)CuaSoThu.Truong(ten).GetValue(f)!;

    /// <summary>A project from the store with an imported version that is not saved yet.</summary>
    static void DoiChuaLuu(CuaSoThu c)
    {
        c.TaoMoi();
        File.WriteAllBytes(c.Tam["v2.bin"], TroGiupDuAn.Anh(0x800, 3));
        c.NhapVersion(c.Tam["v2.bin"]);
    }

    // With unsaved work Exit asks first and Cancel keeps the program open; closing
    // without saving writes the recent list, and the run's recovery folder goes.
    [Fact]
    public void Thoat_HoiTruoc_GhiGanDay()
    {
        using var c = Mo();
        DoiChuaLuu(c);
        var duong = c.Pr()!.Path;
        c.F.ChupKhoiPhuc();
        Assert.True(CuaSoThu.ChoDen(() => BanChup(c).Length == c.SoDuAn()));
        var tra = DialogResult.Cancel;
        int hoi = 0;
        c.F.HopLuuKhiThoatThay = _ => { hoi++; return tra; };
        c.Bam("E&xit");
        Assert.False(c.F.IsDisposed);
        tra = DialogResult.No;
        c.Bam("E&xit");
        Assert.Equal(2, hoi);
        Assert.True(c.F.IsDisposed);
        Assert.Contains(CauHinh.HienTai.GanDay, m => m.DuongDan == duong);
        Assert.Empty(Directory.GetDirectories(c.Tam["khoi-phuc"]));
    }

    // A run keeps a copy of a project with unsaved work. When the run ends without its exit,
    // the next start reopens the session's project from the store, then offers the copy, and Yes
    // opens it as it was.
    [Fact]
    public void PhienChet_KhoiPhucSauPhien()
    {
        using var c = Mo();
        DoiChuaLuu(c);
        var anh = (byte[])c.Pr()!.Image.Clone();
        c.F.ChupKhoiPhuc();
        c.F.ChupKhoiPhuc();   // nothing changed since: no second copy
        int n = c.SoDuAn();
        Assert.True(CuaSoThu.ChoDen(() => BanChup(c).Length == n));
        c.Doc<KhoKhoiPhuc>("_khoKhoiPhuc").Dispose();   // the process dies: its lock goes, its copy stays
        c.Dat("_khoKhoiPhuc", null);
        c.F.HopLuuKhiThoatThay = _ => DialogResult.No;
        var ch = CauHinh.HienTai;
        ch.Phien[ch.PhienDangDung].DuAn = [new MucGanDay { DuongDan = c.Pr()!.Path, Chu = "phien" }];

        var f = MapEditorForm.TaoCuaSoChinh(null);
        int duAnLucHoi = -1;
        byte[]? anhPhien = null;
        f.HoiKhoiPhucThay = cau =>
        {
            duAnLucHoi = Doc<System.Collections.IList>(f, "_cacDuAn").Count;
            anhPhien = Doc<OlsProject>(f, "_pr").Image;
            return DialogResult.Yes;
        };
        f.HopLuuKhiThoatThay = _ => DialogResult.No;
        try
        {
            f.Show();
            Assert.True(CuaSoThu.ChoDen(() => Doc<System.Collections.IList>(f, "_cacDuAn").Count == 1 + n));
            CuaSoThu.Cho();
            Assert.Equal(1, duAnLucHoi);
            Assert.Equal(TroGiupDuAn.Anh(), anhPhien);   // the stored project as a project, not its file's bytes
            Assert.Contains(Doc<System.Collections.IList>(f, "_cacDuAn").Cast<DuAnMo>(), d => f.TrongDuAn(d, () => Doc<OlsProject>(f, "_pr").Image).SequenceEqual(anh));
            Assert.Empty(BanChup(c));
        }
        finally { f.Close(); f.Dispose(); }
    }

    // An unexpected error is logged and shown in the error dialog; "Report problem…" opens
    // the problem report. A write the gate refused is no error.
    [Fact]
    public void LoiBatNgo_HopLoi()
    {
        using var c = Mo();
        var hop = new List<HopLoiUngDung>();
        HopBaoLoi? bao = null;
        HopLoiUngDung.Thay = h => { hop.Add(h); return DialogResult.Retry; };
        HopBaoLoi.Thay = b => bao = b;
        try
        {
            Program.XuLyLoi(new KhoaGhiException("Save", "refused"));
            Assert.Empty(hop);
            Program.XuLyLoi(new InvalidOperationException("broken state"));
        }
        finally { HopLoiUngDung.Thay = null; HopBaoLoi.Thay = null; }
        Assert.Single(hop);
        Assert.NotNull(bao);
        Assert.Contains("broken state", c.Bao());
        Assert.Contains(Directory.GetFiles(NhatKyLoi.ThuMuc), f => File.ReadAllText(f).Contains("broken state"));
    }

    // With "show at start" on, the tip of the day opens once the window is shown.
    [Fact]
    public void MeoNgay_KhiMo()
    {
        int hien = 0;
        using var c = TroGiupDuAn.Mo(() =>
        {
            TroGiupDuAn.CauHinhMoi(ch => ch.MeoNgayKhiMo = true);
            var f = MapEditorForm.TaoCuaSoChinh(null);
            f.HopMeoNgayThay = (so, khiMo) => { hien++; return (khiMo, so); };
            return f;
        });
        Assert.True(CuaSoThu.ChoDen(() => hien == 1));
    }
}
