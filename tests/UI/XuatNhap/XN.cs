using System.IO.Compression;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using MiroviaTune.Tests.ChuongTrinh;
using SolbeVel.Map;
using Xunit;

namespace MiroviaTune.Tests.UI.XuatNhap;

/// <summary>Helpers of the export/import tests: the window with its log recorded, menu items by
/// their English name, the status line.</summary>
static class XN
{
    /// <summary>The window as the program builds it, its log recorded.</summary>
    public static (CuaSoThu C, SoGhi Log) Tao()
    {
        var c = new CuaSoThu();
        var log = new SoGhi(c.Doc<IWorkbench>("_wb"));
        c.Dat("_wb", log);
        c.F.HopMeoThay = _ => false; // the tips stay unshown (a modal box would wait for the user)
        return (c, log);
    }

    /// <summary>The window with the sample .ols (or <paramref name="ols"/>) open.</summary>
    public static (CuaSoThu C, SoGhi Log) MoOls(string ten = "mau.ols", byte[]? ols = null)
    {
        var (c, log) = Tao();
        c.Mo(c.Tam[ten], ols ?? MiroviaTune.Tests.DuAn.TaoOls.Mau().Dung());
        return (c, log);
    }

    /// <summary>Clicks the menu item as the user does, then lets the window's messages run.</summary>
    public static void Bam(this CuaSoThu c, string ten)
    {
        var mi = c.Muc(ten);
        Assert.True(mi.Enabled, ten + " is disabled: " + mi.ToolTipText);
        mi.PerformClick();
        CuaSoThu.Cho();
    }

    /// <summary>The status line the user reads.</summary>
    public static string TrangThai(this CuaSoThu c) => c.Doc<ToolStripStatusLabel>("_stMsg").Text ?? "";

    /// <summary>Runs a private handler of the window that no menu item reaches.</summary>
    public static object? Goi(this CuaSoThu c, string ten, params object?[] thamSo)
        => typeof(MapEditorForm).GetMethod(ten, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)!.Invoke(c.F, thamSo);

    /// <summary>The entries of a ZIP (local headers, stored or deflated).</summary>
    public static Dictionary<string, byte[]> DocZip(byte[] z)
    {
        var kq = new Dictionary<string, byte[]>();
        for (int p = 0; BitConverter.ToUInt32(z, p) == 0x04034B50;)
        {
            int nen = BitConverter.ToInt32(z, p + 18), dai = BitConverter.ToInt32(z, p + 22), ten = BitConverter.ToUInt16(z, p + 26);
            int dau = p + 30 + ten + BitConverter.ToUInt16(z, p + 28);
            var ra = new MemoryStream();
            if (BitConverter.ToUInt16(z, p + 8) == 8)
                using (var df = new DeflateStream(new MemoryStream(z, dau, nen), CompressionMode.Decompress)) df.CopyTo(ra);
            else ra.Write(z, dau, nen);
            kq[Encoding.UTF8.GetString(z, p + 30, ten)] = ra.ToArray();
            p = dau + nen;
        }
        return kq;
    }

    /// <summary>The image of <paramref name="co"/> bytes that the data records of an Intel-Hex
    /// (":" records, types 00 and 04) or S-record (S1-S3) text carry.</summary>
    public static byte[] AnhTuHex(byte[] tep, int co)
    {
        var anh = new byte[co];
        long tren = 0;
        foreach (Match m in Regex.Matches(Encoding.ASCII.GetString(tep), @"(:|S[123])([0-9A-F]{8,})"))
        {
            var b = Enumerable.Range(0, m.Groups[2].Length / 2).Select(i => Convert.ToByte(m.Groups[2].Value.Substring(2 * i, 2), 16)).ToArray();
            int rong = m.Groups[1].Value == ":" ? 2 : m.Groups[1].Value[1] - '0' + 1, dau = m.Groups[1].Value == ":" ? 4 : 1 + rong;
            long dc = b.Skip(1).Take(rong).Aggregate(0L, (a, x) => a << 8 | x);
            if (rong == 2 && b[3] == 4) { tren = (b[4] << 8 | b[5]) << 16; continue; }
            if (rong == 2 && b[3] != 0) continue;
            int n = rong == 2 ? b[0] : b[0] - rong - 1;
            Array.Copy(b, dau, anh, tren + dc, n);
        }
        return anh;
    }

    /// <summary>An Intel-Hex text: one data record per 16 bytes of <paramref name="du"/> from address 0, then the end record.</summary>
    public static string Hex(byte[] du)
    {
        var sb = new StringBuilder();
        void Dong(int dc, int loai, byte[] b)
        {
            var r = new[] { (byte)b.Length, (byte)(dc >> 8), (byte)dc, (byte)loai }.Concat(b).ToArray();
            sb.Append(':').Append(string.Concat(r.Select(x => x.ToString("X2")))).Append(((byte)-r.Sum(x => x)).ToString("X2")).Append("\r\n");
        }
        for (int i = 0; i < du.Length; i += 16) Dong(i, 0, du.Skip(i).Take(16).ToArray());
        Dong(0, 1, []);
        return sb.ToString();
    }

    /// <summary>Runs <paramref name="lam"/>; each modal box it opens without a test hook is read (its
    /// caption) and closed by a timer, as the user would. The captions seen.</summary>
    public static List<string> HopDaDong(Action lam)
    {
        var thay = new List<string>();
        using var t = new System.Windows.Forms.Timer { Interval = 200 };
        t.Tick += (_, _) => { foreach (var f in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToList()) { thay.Add(f.Text); f.Close(); } };
        t.Start();
        lam();
        t.Stop();
        return thay;
    }

    /// <summary>The project image shown in the window.</summary>
    public static byte[] Anh(this CuaSoThu c) => c.Doc<HexView>("_hex").Data;
}
