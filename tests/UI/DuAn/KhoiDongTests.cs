using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using BeltaNix.App;
using MiroviaTune.Tests.ChuongTrinh;
using SolbeVel.Map;
using Xunit;

namespace MiroviaTune.Tests.UI.DuAn;

[Collection("CuaSoThu")]
public class KhoiDongTests
{
    // At start the projects of the active session reopen; a missing one is skipped and
    // named in the status line.
    [Fact]
    public void PhienLucMo_BoFileMat()
    {
        using var c = TroGiupDuAn.Mo();
        var ols = c.Tam["thu.ols"];
        File.WriteAllBytes(ols, MiroviaTune.Tests.DuAn.TaoOls.Mau().Dung());
        var mat = c.Tam["mat.ols"];
        var ch = CauHinh.HienTai;
        ch.Phien[ch.PhienDangDung].DuAn = [new MucGanDay { DuongDan = mat, Chu = "mat" }, new MucGanDay { DuongDan = ols, Chu = "thu" }];
        bool xong = false;
        c.F.MoPhienKhiKhoiDong(() => xong = true);
        Assert.True(CuaSoThu.ChoDen(() => xong));
        Assert.Equal(ols, c.Pr()!.Path);
        Assert.Equal(1, c.SoDuAn());
        Assert.Contains("missing and were skipped", c.Bao());
        Assert.Contains(mat, c.Bao());
    }

    // Windows shutdown is refused while a project has unsaved changes, allowed when none
    // has, and then the open projects are written to the recent list.
    [Fact]
    public void TatWindows()
    {
        using var c = TroGiupDuAn.Mo();
        c.TaoMoi();
        File.WriteAllBytes(c.Tam["v2.bin"], TroGiupDuAn.Anh(0x800, 3));
        c.NhapVersion(c.Tam["v2.bin"]);
        Assert.False(c.F.ChoPhepTatWindows());
        c.Bam("Close all without saving");
        var ols = c.MoOls();
        Assert.True(c.F.ChoPhepTatWindows());
        Assert.Contains(CauHinh.HienTai.GanDay, m => m.DuongDan == ols);
    }

    // A file dropped on the window opens by its type after the drop returns (an .ols asks
    // for its version).
    [Fact]
    public void ThaFile_Mo()
    {
        using var c = TroGiupDuAn.Mo();
        var ols = c.Tam["tha.ols"];
        File.WriteAllBytes(ols, MiroviaTune.Tests.DuAn.TaoOls.Mau().Dung());
        int hoi = 0;
        c.F.HopChonVersionThay = h => { hoi++; h.Chon(0); return DialogResult.OK; };
        var p = c.F.PointToScreen(new Point(5, 5));
        var e = new DragEventArgs(new DataObject(DataFormats.FileDrop, new[] { ols }), 0, p.X, p.Y, DragDropEffects.Copy, DragDropEffects.Copy);
        typeof(Control).GetMethod("OnDragDrop", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(c.F, new object[] { e });
        Assert.Null(c.Pr());
        Assert.True(CuaSoThu.ChoDen(() => c.Pr() != null));
        c.ChoXong();
        Assert.Equal(ols, c.Pr()!.Path);
        Assert.Equal(1, hoi);
        Assert.Equal(0, c.Pr()!.VersionMo);
    }

    // On a fresh profile Shot renders the editor with a binary sample as text, 2d and 3d
    // pictures of the window's size, and beside an .ols of two versions a compare picture, with no
    // window waiting for a click.
    [Fact]
    public void ChupManHinh()
    {
        using var c = TroGiupDuAn.Mo();
        TroGiupDuAn.CauHinhMoi();
        var mau = MiroviaTune.Tests.DuAn.TaoOls.Mau();
        var bin = c.Tam["ecu.bin"];
        File.WriteAllBytes(bin, mau.Version[0].Anh);
        var ols = c.Tam["thu.ols"];
        File.WriteAllBytes(ols, mau.Dung());
        var thu = c.Tam["shot"];
        var cho = new List<string>();
        using var soi = new System.Windows.Forms.Timer { Interval = 100 };
        soi.Tick += (_, _) => cho.AddRange(Application.OpenForms.Cast<Form>().Where(f => f.Modal).Select(f => f.Text));
        soi.Start();
        MapEditorForm.Shot(thu, 1f, bin, ols);
        soi.Stop();
        Assert.Empty(cho);
        var anh = Directory.GetFiles(thu, "*.png").Select(Path.GetFileName).OrderBy(x => x).ToArray();
        Assert.Equal(new[] { "100-mapeditor-2d.png", "100-mapeditor-3d.png", "100-mapeditor-compare.png", "100-mapeditor-text.png" }, anh.Where(a => !a!.Contains("delta")));
        using var b = new Bitmap(Path.Combine(thu, "100-mapeditor-text.png"));
        Assert.True(b.Width >= 1600 && b.Height >= 950);
    }
}
