using System.Reflection;
using BeltaNix.App;
using BeltaNix.Licence;
using SolbeVel.Cs;
using Xunit;

namespace MiroviaTune.Tests.NenTang;

/// <summary>
/// The licence and its gate: GiayPhepApp pointed at the test machine's licence
/// (TroGiup.MayThu: a public key that accepts nothing), so no key can be valid.
/// </summary>
[Collection(CauHinhTests.NHOM)]
public class GiayPhepAppTests
{
    /// <summary>Every command name the program asks the gate, with the plug-in it names.</summary>
    static readonly (string Lenh, string? Plugin)[] CacLenh =
    [
        ("Edit data", null), ("Edit map properties", null), ("Delete map", null), ("Insert / edit comment", null),
        ("Copy comments / markers", null), ("Copy text infos", null), ("Scripts", null), ("Save", null),
        ("Undo", null), ("Cut", null), ("Paste", null), ("Copy memory ranges", null), ("AI assistant: apply proposal", null),
        .. Router.CaiSan.SelectMany(ho => new (string, string?)[]
            { ("Calculate checksum", GiayPhepApp.PluginChecksum(ho)), ("Fix checksum " + Router.Label(ho), GiayPhepApp.PluginChecksum(ho)) }),
    ];

    /// <summary>Runs <paramref name="lam"/> with GiayPhepApp answering from <paramref name="gp"/>, then puts the program's licence back.</summary>
    static void VoiGiayPhep(GiayPhepMayNay gp, Action lam)
    {
        var truong = typeof(GiayPhepApp).GetField("_gp", BindingFlags.Static | BindingFlags.NonPublic)!;
        var cu = truong.GetValue(null);
        truong.SetValue(null, gp);
        try { lam(); } finally { truong.SetValue(null, cu); }
    }

    // Without a key every gated command is refused with the library's reason and next step, and
    // ChayLenh reports it without running the command; each recognised checksum family names its
    // plug-in and is refused too. A key of another product, loaded at start, is refused with its own reason.
    [Fact]
    public void KhongGiayPhep_MoiLenhBiChan()
    {
        using var d = new ThuMucTam();
        var gp = TroGiup.MayThu(d.DuongDan, new DateTime(2026, 3, 1));
        VoiGiayPhep(gp, () =>
        {
            GiayPhepApp.NapLucMoApp();
            Assert.False(gp.KetQua.DungDuoc);
            Assert.All(Router.CaiSan, ho => Assert.NotNull(GiayPhepApp.PluginChecksum(ho)));
            Assert.Equal(Router.CaiSan.Count, Router.CaiSan.Select(GiayPhepApp.PluginChecksum).Distinct().Count());
            foreach (var (lenh, plugin) in CacLenh)
            {
                var q = GiayPhepApp.Hoi(lenh, plugin);
                var thuVien = gp.Hoi(lenh, plugin);
                Assert.False(q.Mo, lenh);
                Assert.Equal(thuVien.MaLyDo, q.MaLyDo);
                Assert.Equal(thuVien.LyDo + " " + thuVien.BuocTiep, q.Cau);
                Assert.StartsWith(lenh, q.Cau);
            }

            bool chay = false;
            string? bao = null;
            Assert.False(GiayPhepApp.ChayLenh("Save", () => chay = true, s => bao = s));
            Assert.False(chay);
            Assert.Equal(GiayPhepApp.Hoi("Save").Cau, bao);

            var khongKhoa = GiayPhepApp.Hoi("Edit data").MaLyDo;
            // A key of another product on disk, read at start.
            File.WriteAllText(gp.FileKhoa, cl.dh.bU() + ".AAAA.AAAA");
            GiayPhepApp.NapLucMoApp();
            Assert.Equal(TrangThaiGiayPhep.KhacSanPham, gp.KetQua.TrangThai);
            var q2 = GiayPhepApp.Hoi("Edit data");
            Assert.False(q2.Mo);
            Assert.Equal(gp.Hoi("Edit data").MaLyDo, q2.MaLyDo);
            Assert.NotEqual(khongKhoa, q2.MaLyDo);
        });
    }

    // A licence that cannot even be evaluated opens nothing: the command is refused with the error,
    // not run, and the error is kept in the day's log, where the problem report reads it. A log that
    // cannot be written does not raise a second error.
    [Fact]
    public void KhongKiemDuoc_ChanVaGhiNhatKy()
    {
        using var d = new ThuMucTam();
        var hong = new GiayPhepMayNay(d.DuongDan, TroGiup.MaMayThu, new KhongKhoa(),
            () => throw new InvalidOperationException("clock unreadable"), new DemLuot(new ONhoBoNho()));
        CauHinhTests.VoiCauHinh(d["settings.json"], () => VoiGiayPhep(hong, () =>
        {
            var q = GiayPhepApp.Hoi("Delete map");
            Assert.False(q.Mo);
            Assert.Equal("khong-kiem-duoc", q.MaLyDo);
            Assert.Contains("clock unreadable", q.Cau);
            bool chay = false;
            Assert.False(GiayPhepApp.ChayLenh("Paste", () => chay = true, _ => { }));
            Assert.False(chay);

            Assert.Equal(Path.Combine(d.DuongDan, "logs"), NhatKyLoi.ThuMuc);
            var file = NhatKyLoi.Ghi(new IOException("disk gone"), "command");
            Assert.Equal(Path.Combine(NhatKyLoi.ThuMuc, "loi-" + DateTime.Now.ToString("yyyyMMdd") + ".log"), file);
            var loi = BaoLoi.DocLoiGanDay(NhatKyLoi.ThuMuc, DateTime.Now);
            Assert.Equal(3, loi.Count);
            Assert.Contains("Licence check for Delete map (handled)", loi[0]);
            Assert.Contains("clock unreadable", loi[0]);
            Assert.Contains("Licence check for Paste (handled)", loi[1]);
            Assert.Contains("disk gone", loi[2]);
            Assert.DoesNotContain("(handled)", loi[2]);

            File.WriteAllText(d["chan"], "");
            CauHinh.DuongDan = Path.Combine(d["chan"], "settings.json");
            Assert.Null(NhatKyLoi.Ghi(new IOException("again"), "command"));
            Assert.False(GiayPhepApp.Hoi("Save").Mo);
        }));
    }
}
