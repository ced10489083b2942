using System.Windows.Forms;
using BeltaNix.App;
using MiroviaTune.Tests.ChuongTrinh;
using SolbeVel.Map;
using TaoOls = MiroviaTune.Tests.DuAn.TaoOls;

namespace MiroviaTune.Tests.UI.DuAn;

/// <summary>What the project tests do with the window: menu clicks, the status line, files.</summary>
static class TroGiupDuAn
{
    /// <summary>The window with the start-up tips answered and the file choosers cancelled, so no
    /// dialog waits for a user; any other modal window left open is closed after a few seconds.</summary>
    public static CuaSoThu Mo(Func<MapEditorForm>? tao = null)
    {
        var c = new CuaSoThu(tao);
        c.F.HopMeoThay = _ => false;
        c.F.ChonFileNhapThay = _ => null;
        var gac = new System.Windows.Forms.Timer { Interval = 4000 };
        gac.Tick += (_, _) => { foreach (var f in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToList()) f.Close(); };
        gac.Start();
        c.F.Disposed += (_, _) => gac.Dispose();
        return c;
    }

    /// <summary>Clicks a menu item as the user does, then lets the window settle.</summary>
    public static void Bam(this CuaSoThu c, string ten)
    {
        c.Muc(ten).PerformClick();
        ChoXong(c);
    }

    /// <summary>Waits until no file is being read in the background.</summary>
    public static void ChoXong(this CuaSoThu c)
    {
        CuaSoThu.ChoDen(() => c.Doc<HashSet<string>>("_dangDocNen").Count == 0);
        CuaSoThu.Cho();
    }

    /// <summary>The full text of the status line.</summary>
    public static string Bao(this CuaSoThu c) => c.Doc<ToolStripStatusLabel>("_stMsg").ToolTipText ?? "";

    public static OlsProject? Pr(this CuaSoThu c) => c.Doc<OlsProject?>("_pr");
    public static int SoDuAn(this CuaSoThu c) => c.Doc<System.Collections.IList>("_cacDuAn").Count;

    /// <summary>Writes the sample project (or <paramref name="t"/>) as <paramref name="ten"/> and opens it.</summary>
    public static string MoOls(this CuaSoThu c, string ten = "thu.ols", TaoOls? t = null, string? thuMuc = null)
        => c.Mo(Path.Combine(thuMuc ?? c.Tam.DuongDan, ten), (t ?? TaoOls.Mau()).Dung());

    /// <summary>A raw image of <paramref name="n"/> bytes that reads as an ECU binary.</summary>
    public static byte[] Anh(int n = 0x800, int hat = 1)
    {
        var b = new byte[n];
        var r = new Random(hat);
        r.NextBytes(b);
        return b;
    }

    /// <summary>Project ▸ New…: writes <paramref name="anh"/> (a sample image when null) as
    /// <paramref name="ten"/> and imports it through the wizard's Finish; returns the file's path.</summary>
    public static string TaoMoi(this CuaSoThu c, byte[]? anh = null, string ten = "ecu.bin")
    {
        var bin = c.Tam[ten];
        File.WriteAllBytes(bin, anh ?? Anh());
        c.F.HopNhapDuAnThay = d =>
        {
            d.DuongDan.Text = bin; d.Xong();
            CuaSoThu.ChoDen(() => d.DialogResult == DialogResult.OK || !d.DangDoc && d.LoiDoc != null);
            return d.DialogResult;
        };
        c.Bam("&New…");
        return bin;
    }

    /// <summary>Import file → new version of the open project, through the wizard's Finish.</summary>
    public static void NhapVersion(this CuaSoThu c, string file)
    {
        c.F.HopNhapVersionThay = d => { d.DuongDan.Text = file; return d.Xong() ? DialogResult.OK : DialogResult.Cancel; };
        c.Bam("&Import file…");
        c.F.HopNhapVersionThay = null;
    }

    /// <summary>Fresh settings for this window (the settings object is cached between tests).</summary>
    public static CauHinh CauHinhMoi(Action<CauHinh>? sua = null)
    {
        var ch = new CauHinh();
        sua?.Invoke(ch);
        CauHinh.Luu(ch);
        return ch;
    }
}
