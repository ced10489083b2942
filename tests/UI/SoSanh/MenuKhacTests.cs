using System.Text;
using BeltaNix.App;
using MiroviaTune.Tests.ChuongTrinh;
using SolbeVel.Map;
using Xunit;

namespace MiroviaTune.Tests.UI.SoSanh;

/// <summary>Menus Miscellaneous, ? and Hardware: licence, updates, configuration, help, tips,
/// problem report, About, plug-ins, and the items built as not available.</summary>
[Collection("CuaSo")]
public class MenuKhacTests
{
    // Account && licence shows this computer's licence state; Sign in reaches no server
    // (this build's connection refuses every request): no seat is offered and no key file is written.
    [Fact]
    public void GiayPhep_DangNhapBiTuChoi()
    {
        using var h = new HaiDuAn();
        string? trangThai = null, ghe = null; bool dangKy = true;
        using (var k = new KhiHop<HopGiayPhep>(f =>
        {
            trangThai = f.OTrangThai.Text;
            f.OTaiKhoan.Text = "user@example.com"; f.OMatKhau.Text = "pw";
            f.NutXemGhe.PerformClick();
            CuaSoThu.ChoDen(() => f.OGhe.Text.Length > 0);
            (ghe, dangKy) = (f.OGhe.Text, f.NutDangKy.Visible);
        }))
        {
            h.Menu("Miscellaneous", "Account & licence…").PerformClick();
            Assert.True(k.DaHien);
        }
        Assert.False(string.IsNullOrEmpty(ghe));
        Assert.Contains(HopGiayPhep.ChuTrangThai(GiayPhepApp.GiayPhep.KetQua), trangThai);
        Assert.False(dangKy);
        Assert.False(File.Exists(GiayPhepApp.GiayPhep.FileKhoa));
        Assert.False(GiayPhepApp.Hoi("Edit data").Mo);
    }

    // The dialog fits a 1000 px screen: both groups take the width of their rows, so every
    // row down to Close lies inside the dialog and on the screen.
    [Fact]
    public void GiayPhep_VuaManHinh()
    {
        using var h = new HaiDuAn();
        Rectangle hop = default, dong = default;
        using (new KhiHop<HopGiayPhep>(f =>
        {
            CuaSoThu.Cho();
            var nut = (Button)f.CancelButton!;
            (hop, dong) = (f.Bounds, nut.RectangleToScreen(nut.ClientRectangle));
        }))
            h.Menu("Miscellaneous", "Account & licence…").PerformClick();
        Assert.InRange(hop.Height, 1, 1000);
        Assert.InRange(dong.Bottom, hop.Top, Math.Min(hop.Bottom, 1000));
    }

    // Software updates shows this copy's version and says no server is contacted.
    [Fact]
    public void CapNhat_HienPhienBan()
    {
        using var h = new HaiDuAn();
        string? phienBan = null, bao = null;
        using (new KhiHop<HopCapNhatPhanMem>(f => (phienBan, bao) = (f.PhienBan.Text, f.ThongBao.Text)))
            h.Menu("Miscellaneous", "Software updates…").PerformClick();
        Assert.StartsWith("MIROVIA Tune " + GiayPhepApp.PhienBanApp, phienBan);
        Assert.Contains("contacts no server", bao);
    }

    // Configuration: a ticked option is saved to the settings file; a faulty field keeps
    // the dialog open and saves nothing.
    [Fact]
    public void CauHinh_LuuVaoFile()
    {
        using var h = new HaiDuAn();
        bool truoc = CauHinh.HienTai.ThangY2d;
        string? loi = "";
        h.F.HopCauHinhThay = f =>
        {
            Tat<CheckBox>(f).Single(c => c.Text == "Show Y scale").Checked = !truoc;
            var cot = Tat<TextBox>(f).First(t => !t.Multiline && !t.ReadOnly);
            string cu = cot.Text;
            cot.Text = "0";
            f.BaoThay = _ => { };
            loi = f.BamOk();
            if (loi == null) return f.DialogResult;
            cot.Text = cu;
            f.BamOk();
            return f.DialogResult;
        };
        h.Menu("Miscellaneous", "Configuration…").PerformClick();
        Assert.NotNull(loi);
        Assert.Equal(!truoc, CauHinh.Doc(CauHinh.DuongDan).ThangY2d);
    }

    static IEnumerable<T> Tat<T>(Control c) where T : Control =>
        c.Controls.Cast<Control>().SelectMany(con => (con is T t ? new[] { t } : Array.Empty<T>()).Concat(Tat<T>(con)));

    // ? ▸ What's new? opens the help window at its topic.
    [Fact]
    public void TroGiup_MoChuDe()
    {
        using var h = new HaiDuAn();
        try
        {
            h.Menu("?", "What's new?").PerformClick();
            CuaSoThu.Cho();
            var w = MiroviaHelp.Window;
            Assert.True(w is { Visible: true });
            Assert.StartsWith("Topic: changes", Tat<TextBox>(w!).Single().Text);
        }
        finally { MiroviaHelp.Window?.Dispose(); }
    }

    // A small tip answered "don't show again", and "Don't show tips any more", are saved.
    [Fact]
    public void Meo_KhongHienLai_LuuCauHinh()
    {
        using var h = new HaiDuAn();
        int? hien = null;
        h.F.HopMeoThay = so => { hien = so; return true; };
        h.Menu("?", "More", "\"A small tip\"", "2. Recognize checksums").PerformClick();
        Assert.Equal(2, hien);
        Assert.Contains(2, CauHinh.Doc(CauHinh.DuongDan).MeoDaTat);
        h.Menu("?", "More", "\"A small tip\"", "Don't show tips any more").PerformClick();
        Assert.True(CauHinh.Doc(CauHinh.DuongDan).MeoTatHet);
    }

    // Create problem report saves a zip of the report: the version, the description with private data (e-mail) filtered.
    [Fact]
    public void BaoLoi_LuuZip()
    {
        using var h = new HaiDuAn();
        var zip = h.C.Tam["report.zip"];
        string json = "";
        h.F.HopBaoLoiThay = f =>
        {
            HopBaoLoi.ChonFileThay = _ => zip;
            try { f.MoTa.Text = "crash, mail me@example.com"; f.CapNhat(); Assert.True(f.BamLuu()); }
            finally { HopBaoLoi.ChonFileThay = null; }
            json = f.Json;
            return DialogResult.OK;
        };
        h.Menu("?", "Create problem report…").PerformClick();
        var goi = Encoding.ASCII.GetString(File.ReadAllBytes(zip));
        Assert.StartsWith("PK", goi);
        Assert.Contains("problem-report.json", goi);
        Assert.Contains(GiayPhepApp.PhienBanApp, json);
        Assert.Contains("crash, mail <email>", json);
        Assert.DoesNotContain("me@example.com", json);
    }

    // About shows the version and this computer's licence state.
    [Fact]
    public void GioiThieu_PhienBanVaGiayPhep()
    {
        using var h = new HaiDuAn();
        string? phienBan = null, giayPhep = null;
        h.F.HopAboutThay = f => { (phienBan, giayPhep) = (f.PhienBan.Text, f.GiayPhep.Text); return DialogResult.OK; };
        h.Menu("?", "About MIROVIA Tune…").PerformClick();
        Assert.Contains(GiayPhepApp.PhienBanApp, phienBan);
        Assert.Contains(HopGiayPhep.ChuTrangThai(GiayPhepApp.GiayPhep.KetQua), giayPhep);
    }

    // About plug-ins lists every built-in checksum family, none registered without a licence.
    [Fact]
    public void Plugin_ChuaDangKy()
    {
        using var h = new HaiDuAn();
        List<string[]>? dong = null; bool[]? nut = null;
        using (new KhiHop<HopThongTinPlugin>(f =>
        {
            dong = f.BangChecksum.Items.Cast<ListViewItem>().Select(i => i.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text).ToArray()).ToList();
            nut = new[] { f.NutXungDot.Enabled, f.NutThuMuc.Enabled };
        }))
            h.Menu("?", "About plug-ins…").PerformClick();
        Assert.Equal(SolbeVel.Cs.Router.CaiSan.Count(), dong!.Count);
        Assert.All(dong, d => Assert.Equal("No", d[4]));
        Assert.Equal(new[] { false, false }, nut);
    }

    // Items built as not available stay disabled, with their reason;
    // the AI assistant is not in the ? menu.
    [Fact]
    public void MucChuaCo_Tat()
    {
        using var h = new HaiDuAn();
        string phanCung = "Not available yet: MIROVIA Tune does not read / write ECUs through hardware (BDM, BSL, Eprom…) — it works on files only.";
        foreach (var (duong, lyDo) in new (string[], string)[]
        {
            (new[] { "Miscellaneous", "Synchronize projects with notebook…" }, "not available"),
            (new[] { "Hardware", "Producer…" }, phanCung),
            (new[] { "Hardware", "BDM" }, phanCung), (new[] { "Hardware", "BSL" }, phanCung),
            (new[] { "Hardware", "Eprom" }, phanCung), (new[] { "Hardware", "Simulator" }, phanCung),
            (new[] { "Window", "LUA…" }, "Not available yet: LUA scripts."),
            (new[] { "Window", "Map database…" }, "Not available yet: the Map database"),
            (new[] { "Find", "Solutions…" }, "Not available in MIROVIA Tune."),
            (new[] { "Find", "Axis description profiles…" }, "Not available yet."),
        })
        {
            var mi = h.Menu(duong);
            Assert.False(mi.Enabled, duong[1]);
            Assert.Contains(lyDo, mi.ToolTipText);
        }
        Assert.DoesNotContain(h.Menu("?").DropDownItems.Cast<ToolStripItem>(), i => i.Text == "AI assistant");
    }
}
