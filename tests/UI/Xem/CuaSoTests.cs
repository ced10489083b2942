using System.Collections;
using System.Reflection;
using System.Windows.Forms;
using MiroviaTune.Tests.ChuongTrinh;
using SolbeVel.Map;
using Xunit;

namespace MiroviaTune.Tests.UI.Xem;

/// <summary>Overview, preview, Tri-View, window arrangement, visualizer, output
/// calculator and calculator.</summary>
[Collection("CuaSoThu")]
public class CuaSoTests
{
    // Window ▸ Overview… shows the blocks the maps cover by cell width, and with "Show
    // differences" the changed runs; clicking the chart moves the hexdump cursor there.
    [Fact]
    public void TongQuan_MapVaKhacBiet()
    {
        using var k = new KhungXem();
        k.Mo(KhungXem.MauNhieuDoi());
        k.Bam("Overview…");
        var tq = k.Doc<CuaSoTongQuan>("_tongQuan");
        Assert.True(tq.Visible);
        tq.TinhLop();
        Assert.Equal(LopKhoi.Map32, tq.BanDo.LopCuaO(0));     // the one 256-byte block: Value (float) is the last map over it
        Assert.Null(tq.BieuDo.KhacBiet);
        ((CheckBox)KhungXem.TruongCua(tq, "_khacBiet")!).Checked = true;
        Assert.Equal(new (long, long)[] { (0x40, 0x41), (0x81, 0x82), (0x83, 0x84) }, tq.BieuDo.KhacBiet);

        int x = (int)Math.Ceiling(0xC0 * (double)tq.BieuDo.Width / k.Pr.Image.Length);
        long dich = tq.BieuDo.OffsetTai(x);
        typeof(Control).GetMethod("OnMouseDown", BindingFlags.Instance | BindingFlags.NonPublic)!
            .Invoke(tq.BieuDo, [new MouseEventArgs(MouseButtons.Left, 1, x, 2, 0)]);
        CuaSoThu.Cho();
        Assert.Equal(dich, k.Hex.CursorOffset);
    }

    // Window ▸ Preview… shows the pane with the map at the cursor, then the hexdump
    // selection; again hides it.
    [Fact]
    public void XemTruoc_MapVaVungChon()
    {
        using var k = new KhungXem();
        k.Mo();
        var khung = k.Doc<Control>("_khungXemTruoc");
        var mat = k.Doc<Control>("_xemTruoc");
        k.DatConTro(0x80);
        k.Bam("Preview…");
        Assert.True(khung.Visible);
        var ve = () => (OlsMap?)mat.GetType().GetProperty("MapDangVe", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(mat);
        Assert.Same(k.Map("Curve"), ve());
        k.Hex.Chon(0x40, 0x4F);
        k.DatConTro(0x40);
        Assert.StartsWith("Selection ", ve()!.Name);
        Assert.Equal(0x40u, ve()!.Addr);
        k.Bam("Preview…");
        Assert.False(khung.Visible);
        Assert.Equal("Preview hidden.", k.TrangThai);
    }

    // Window ▸ Tri-View splits the hexdump window into Text and 2d panes stacked, and the
    // map window follows the hexdump cursor from map to map.
    [Fact]
    public void TriView_TheoConTro()
    {
        using var k = new KhungXem();
        k.Mo();
        k.Bam("Tri-View");
        var doi = k.Doc<IList>("_dsDoiHex");
        Assert.Contains(doi.Cast<object>(), d => (int)KhungXem.TruongCua(d, "CheDo")! == 1);
        Assert.Equal(VungMdi.Xep.Doc, k.Doc<VungMdi>("_vung").KieuXep);
        Assert.Equal(0, k.Doc<int>("_hexMode"));
        k.DatConTro(0x40);
        Assert.Same(k.Map("Tbl"), k.Doc<MapEditorForm.MapPane>("_active").Map);
        k.DatConTro(0x81);
        Assert.Same(k.Map("Curve"), k.Doc<MapEditorForm.MapPane>("_active").Map);
        Assert.Equal(0, k.Doc<int>("_page"));
    }

    // The Window menu arranges the hexdump and map windows: tile vertically / horizontally
    // (side by side / one above the other), maximize, cascade (active window on top, offset frames),
    // tab mode with a split into two tab groups and back; the menu checks the mode.
    [Fact]
    public void XepCuaSo_TheVaTach()
    {
        using var k = new KhungXem();
        k.Mo();
        k.DatConTro(0x40);
        k.Bam("Open map");
        var vung = k.Doc<VungMdi>("_vung");
        var ds = vung.CacCuaSo.Where(c => c.Hien).ToList();
        Assert.Equal(2, ds.Count);
        k.Bam("Tile vertically");
        Assert.Equal(VungMdi.Xep.Doc, vung.KieuXep);
        Assert.Equal(ds[0].Top, ds[1].Top);
        Assert.NotEqual(ds[0].Left, ds[1].Left);
        k.MoMenu("&Window");
        Assert.True(k.Muc("Tile vertically").Checked);
        Assert.False(k.Muc("Split window vertically").Enabled);      // tab mode only
        k.Bam("Tile horizontally");
        Assert.Equal(ds[0].Left, ds[1].Left);
        Assert.NotEqual(ds[0].Top, ds[1].Top);
        k.Bam("Maximize");
        Assert.Equal(VungMdi.Xep.PhongTo, vung.KieuXep);
        k.Bam("Cascade");
        Assert.Equal(VungMdi.Xep.TuDo, vung.KieuXep);
        Assert.NotEqual(ds[0].Location, ds[1].Location);
        Assert.Same(vung.DangLamViec, vung.Controls.Cast<Control>().OfType<CuaSoCon>().First(c => c.Hien));

        k.Bam("Tab mode");
        Assert.True(vung.CheDoThe);
        k.MoMenu("&Window");
        Assert.True(k.Muc("Split window vertically").Enabled);
        k.Bam("Split window vertically");
        Assert.Equal(2, vung.SoNhomTheHien);
        k.Bam("Tab mode");
        Assert.False(vung.CheDoThe);
        k.Bam("Toggle floating windows");
        Assert.Equal("Toggle floating windows — no floating window is open.", k.TrangThai);
    }

    // Window ▸ Visualizer… over the open map: a log's channels put on the axes give the
    // working point and the interpolated value; moving the time bar follows the log.
    [Fact]
    public void Visualizer_DiemLamViec()
    {
        using var k = new KhungXem();
        k.Mo();
        k.DatConTro(0x40);
        k.Bam("Open map");
        HopVisualizer? v = null;
        k.F.HienVisualizerThay = h => v = h;
        k.Bam("Visualizer…", "&Window");
        Assert.NotNull(v);
        using var _ = v;
        var tbl = k.Map("Tbl");
        var csv = k.C.Tam["log.csv"];
        File.WriteAllText(csv, FormattableString.Invariant($"Time;Load;Speed\n0;20;{tbl.Y!.Values[1]}\n1;40;{tbl.Y.Values[2]}\n"));
        v!.NapNhatKy(NhatKyObd.Doc(csv));
        v.KenhX.SelectedIndex = v.KenhX.Items.IndexOf("Load");
        v.KenhY.SelectedIndex = v.KenhY.Items.IndexOf("Speed");
        var gt = k.Doc<double[,]>("_vals");
        Assert.Equal((1.0, 1.0, gt[1, 1]), v.DiemTren(tbl, gt) is { } d ? (d.Hang, d.Cot, d.GiaTri) : default);
        v.Thanh.Value = 1;
        Assert.Equal((2.0, 3.0, gt[2, 3]), v.DiemTren(tbl, gt) is { } e ? (e.Hang, e.Cot, e.GiaTri) : default);
        Assert.StartsWith("Load = 40 · Speed = ", v.DongGiaTri.Text);
        Assert.EndsWith(" → Tbl = 45 (row 3, column 4)", v.DongGiaTri.Text);
    }

    // Window ▸ Calculate output… turns torque and rpm into kW, PS and in-lbs; a wrong
    // number is reported and leaves the results empty; the menu brings the open window back.
    [Fact]
    public void TinhCongSuat()
    {
        using var k = new KhungXem();
        HopTinhCongSuat? h = null;
        k.F.HienHopCongSuatThay = x => h = x;
        k.Bam("Calculate output…");
        using var _ = h;
        h!.MoMen.Text = "100";
        h.VongQuay.Text = "6000";
        Assert.Equal(("62.83", "85.43", "885.07"), (h.Kw.Text, h.Ps.Text, h.InLbs.Text));
        Assert.Equal("", h.Loi.Text);
        h.VongQuay.Text = "-1";
        Assert.Equal(("", "885.07"), (h.Kw.Text, h.InLbs.Text));
        Assert.NotEqual("", h.Loi.Text);
        k.F.HienHopCongSuatThay = x => h = null;
        k.Bam("Calculate output…");
        Assert.NotNull(h);
    }

    // Miscellaneous ▸ Calculator… starts calc.exe; where it is not installed (this
    // machine) the status line says so.
    [Fact]
    public void MayTinh_KhongCo()
    {
        using var k = new KhungXem();
        System.Diagnostics.ProcessStartInfo? chay = null;
        k.F.MoMayTinhThay = p => chay = p;
        k.Bam("C&alculator…");
        Assert.Equal("calc.exe", chay!.FileName);
        k.F.MoMayTinhThay = null;
        k.Bam("C&alculator…");
        Assert.StartsWith("Calculator — calc.exe could not be started: ", k.TrangThai);
    }
}
