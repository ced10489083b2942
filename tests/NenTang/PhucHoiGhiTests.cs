using System.Diagnostics;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using SolbeVel.Map;
using Xunit;

namespace MiroviaTune.Tests.NenTang;

/// <summary>
/// A safe write (GhiFileAnToan) cut off before its commit is finished, rolled back or reported
/// at the next start.
/// </summary>
public class PhucHoiGhiTests
{
    /// <summary>The start's recovery (KhoiDong.PhucHoiTruocKhiMo, as App and Program run it) with its reports.</summary>
    static List<string> PhucHoiTruocKhiMo(string thuMuc)
    {
        var bao = new List<string>();
        BeltaNix.App.KhoiDong.PhucHoiTruocKhiMo(thuMuc, bao.Add);
        return bao;
    }

    /// <summary>
    /// What a write leaves when the process dies between its record and its commit: the record (the
    /// program's own record type) naming the target, the temporary file and the backup.
    /// </summary>
    static string BienBanDo(string thuMuc, string dich, byte[] noiDung, bool coDuPhong)
    {
        var ma = Guid.NewGuid().ToString("N");
        var loai = typeof(GhiFileAnToan).GetNestedType("BienBan", BindingFlags.NonPublic)!;
        var b = Activator.CreateInstance(loai)!;
        void Dat(string ten, object? v) => loai.GetProperty(ten)!.SetValue(b, v);
        Dat("Dich", dich);
        Dat("Tam", dich + "." + ma + ".tmp");
        Dat("DuPhong", coDuPhong ? dich + "." + ma + ".bak" : null);
        Dat("Dai", (long)noiDung.Length);
        using (var sha = SHA256.Create()) Dat("Sha256", BitConverter.ToString(sha.ComputeHash(noiDung)).Replace("-", ""));
        Directory.CreateDirectory(thuMuc);
        File.WriteAllBytes(Path.Combine(thuMuc, ma + ".json"), JsonSerializer.SerializeToUtf8Bytes(b, loai));
        return ma;
    }

    static T VoiThuMuc<T>(Func<T> lam)
    {
        var cu = GhiFileAnToan.ThuMucGiaoDich;
        try { return lam(); } finally { GhiFileAnToan.ThuMucGiaoDich = cu; }
    }

    // The new content complete in its temporary file: it is put in place. The new content cut short
    // after the old file went to its backup: the old file comes back. Until then the target is not
    // written again; afterwards it is.
    [Fact]
    public void DoDang_DuocHoanTatHoacTraLai()
    {
        using var d = new ThuMucTam();
        byte[] cu = [1, 2, 3], moi = [9, 8, 7, 6];
        var xong = d["xong.bin"];
        File.WriteAllBytes(xong, cu);
        var ma1 = BienBanDo(d["rec"], xong, moi, true);
        File.WriteAllBytes(xong + "." + ma1 + ".tmp", moi);
        var tra = d["tra.bin"];
        var ma2 = BienBanDo(d["rec"], tra, moi, true);
        File.WriteAllBytes(tra + "." + ma2 + ".tmp", new byte[] { 9, 8 });
        File.WriteAllBytes(tra + "." + ma2 + ".bak", cu);

        VoiThuMuc(() =>
        {
            GhiFileAnToan.ThuMucGiaoDich = d["rec"];
            var chan = Assert.Throws<IOException>(() => GhiFileAnToan.Ghi(xong, [0]));
            Assert.Contains(ma1, chan.Message);
            Assert.Equal(cu, File.ReadAllBytes(xong));

            Assert.Empty(PhucHoiTruocKhiMo(d["rec"]));
            Assert.Equal(d["rec"], GhiFileAnToan.ThuMucGiaoDich);
            Assert.Equal(moi, File.ReadAllBytes(xong));
            Assert.Equal(cu, File.ReadAllBytes(tra));
            Assert.Empty(Directory.GetFiles(d["rec"]));
            Assert.Equal(new[] { "tra.bin", "xong.bin" }, Directory.GetFiles(d.DuongDan).Select(Path.GetFileName).OrderBy(x => x));

            GhiFileAnToan.Ghi(xong, [5]);
            Assert.Equal(new byte[] { 5 }, File.ReadAllBytes(xong));
            return 0;
        });
    }

    // A record whose target and backup cannot be found (drive gone) is reported, kept, and writing
    // that target stays blocked; an unreadable record is reported by name.
    [Fact]
    public void KhongGiaiDuoc_BaoVaChan()
    {
        using var d = new ThuMucTam();
        var mat = Path.Combine(d["o-mat"], "x.bin");
        var ma = BienBanDo(d["rec"], mat, [1], false);
        File.WriteAllText(Path.Combine(d["rec"], "hong.json"), "{ \"Dich\": ");

        VoiThuMuc(() =>
        {
            var bao = PhucHoiTruocKhiMo(d["rec"]);
            Assert.Equal(2, bao.Count);
            Assert.Contains(bao, s => s.StartsWith(mat + ":"));
            Assert.Contains(bao, s => s.StartsWith(Path.Combine(d["rec"], "hong.json") + ":"));
            Assert.True(File.Exists(Path.Combine(d["rec"], ma + ".json")));

            Directory.CreateDirectory(d["o-mat"]);
            Assert.Throws<IOException>(() => GhiFileAnToan.Ghi(mat, [2]));
            Assert.False(File.Exists(mat));
            return 0;
        });
    }

    // The program started as users start it finishes an interrupted write before its
    // window opens; a second copy started beside it comes up as well.
    [Fact]
    public void ChuongTrinh_HoanTatKhiMo_BanThuHaiCungChay()
    {
        using var d = new ThuMucTam();
        var goc = Path.Combine(d.DuongDan, "MIROVIA Tune");
        byte[] moi = [9, 8, 7];
        var xong = d["xong.bin"];
        File.WriteAllBytes(xong, [1]);
        var ma = BienBanDo(Path.Combine(goc, "output-recovery"), xong, moi, true);
        File.WriteAllBytes(xong + "." + ma + ".tmp", moi);
        var exe = new Uri(typeof(MapEditorForm).Assembly.CodeBase).LocalPath;
        Process Chay()
        {
            var p = new ProcessStartInfo("mono", "\"" + exe + "\"") { UseShellExecute = false };
            p.EnvironmentVariables["XDG_DATA_HOME"] = d.DuongDan;
            return Process.Start(p)!;
        }
        int SoPhien() => Directory.Exists(Path.Combine(goc, "khoi-phuc")) ? Directory.GetDirectories(Path.Combine(goc, "khoi-phuc")).Length : 0;
        static bool Cho(Func<bool> xong) { for (int i = 0; i < 600 && !xong(); i++) Thread.Sleep(100); return xong(); }
        Process? a = null, b = null;
        try
        {
            a = Chay();
            Assert.True(Cho(() => SoPhien() == 1));
            Assert.Equal(moi, File.ReadAllBytes(xong));
            b = Chay();
            Assert.True(Cho(() => SoPhien() == 2 || b.HasExited));
            Assert.False(b.HasExited);
            Assert.False(a.HasExited);
        }
        finally
        {
            foreach (var p in new[] { a, b }) { if (p is { HasExited: false }) p.Kill(); p?.Dispose(); }
        }
    }
}
