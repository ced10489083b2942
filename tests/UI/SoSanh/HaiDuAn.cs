using System.Reflection;
using BeltaNix.App;
using MiroviaTune.Tests.ChuongTrinh;
using MiroviaTune.Tests.DuAn;
using SolbeVel.Map;

namespace MiroviaTune.Tests.UI.SoSanh;

/// <summary>
/// The program's window (<see cref="CuaSoThu"/>) with the projects a compare test opens; the
/// settings in force before the test are put back at the end.
/// </summary>
sealed class HaiDuAn : IDisposable
{
    public readonly CuaSoThu C = new();
    readonly CauHinh _cauHinh = CauHinh.HienTai.BanSao();
    public MapEditorForm F => C.F;
    /// <summary>Small tips that open by themselves (a plain image opened) are closed unticked.</summary>
    public HaiDuAn() { _loi = null; F.HopMeoThay = _ => false; }
    /// <summary>The first error raised in the message loop during the test (the test fails with it).</summary>
    static Exception? _loi;
    static HaiDuAn() { Application.ThreadException += (_, e) => _loi ??= e.Exception; }
    public DuAnMo? A, B;

    /// <summary>The sample project, each version passed through <paramref name="doi"/>.</summary>
    public static byte[] Ols(Func<byte[], byte[]>? doi = null)
    {
        var t = TaoOls.Mau();
        if (doi != null) t.Version = t.Version.Select(v => (v.Ten, v.ChuThich, doi((byte[])v.Anh.Clone()))).ToList();
        return t.Dung();
    }

    /// <summary><paramref name="anh"/> moved <paramref name="n"/> bytes up, the front filled with 0x5A.</summary>
    public static byte[] Dich(byte[] anh, int n)
    {
        var kq = Enumerable.Repeat((byte)0x5A, anh.Length).ToArray();
        Array.Copy(anh, 0, kq, n, anh.Length - n);
        return kq;
    }

    /// <summary>Writes <paramref name="noiDung"/> as <paramref name="ten"/> and opens it as a new project, the working one.</summary>
    public DuAnMo Mo(string ten, byte[] noiDung)
    {
        C.Mo(C.Tam[ten], noiDung);
        return C.Doc<DuAnMo>("_duAn");
    }

    /// <summary>Opens a.ols and, as file B beside it (embedded compare), the same image with the byte
    /// at 0x42 changed; returns A's project and B's bytes.</summary>
    public (DuAnMo A, byte[] B) MoVoiFileB()
    {
        var a = Mo("a.ols", Ols());
        var b = Anh(a);
        b[0x42] ^= 0xFF;
        File.WriteAllBytes(C.Tam["b.bin"], b);
        F.OpenCompare(C.Tam["b.bin"]);
        CuaSoThu.Cho();
        return (a, b);
    }

    /// <summary>A opens <paramref name="a"/>, B opens <paramref name="b"/>, then A is the working project again.</summary>
    public void MoHai(byte[] a, byte[] b, string duoiB = ".ols")
    {
        A = Mo("a.ols", a);
        B = Mo("b" + duoiB, b);
        F.KichHoatDuAn(A, true);
        CuaSoThu.Cho();
    }

    /// <summary>Connect windows from the Compare menu; the dialog picks B and offset method <paramref name="cach"/>.</summary>
    public void Noi(int cach = 1)
    {
        F.HopNoiThay = h => { h.Cach[cach].Checked = true; h.BamOk(); return h.DialogResult; };
        Menu("Compare", "Connect windows…").PerformClick();
        CuaSoThu.Cho();
    }

    /// <summary>A field of project <paramref name="d"/> (the working one when null).</summary>
    public T Doc<T>(DuAnMo? d, string ten) => F.TrongDuAn(d, () => C.Doc<T>(ten));
    public HexView Hex(DuAnMo? d) => Doc<HexView>(d, "_hex");
    public byte[] Anh(DuAnMo? d) => (byte[])Doc<OlsProject>(d, "_pr").Image.Clone();
    public long Delta => Doc<long>(A, "_delta");
    public string TrangThai => C.Doc<ToolStripStatusLabel>("_stMsg").Text;
    public string CanhBao => Doc<ToolStripLabel>(A, "_cmpWarn").Text.Trim();

    /// <summary>The item of the main menu reached by the texts (without '&amp;') of <paramref name="duong"/>.</summary>
    public ToolStripMenuItem Menu(params string[] duong)
    {
        ToolStripItemCollection ds = F.MainMenuStrip!.Items;
        ToolStripMenuItem? mi = null;
        foreach (var ten in duong)
        {
            mi = ds.OfType<ToolStripMenuItem>().FirstOrDefault(m => m.Text.Replace("&&", "\x01").Replace("&", "").Replace("\x01", "&") == ten)
                ?? throw new InvalidOperationException("no menu item " + ten);
            ds = mi.DropDownItems;
        }
        return mi!;
    }

    /// <summary>The Connect bar item of the working project whose text is <paramref name="chu"/> or whose tooltip starts with it.</summary>
    public ToolStripItem Nut(string chu, int thu = 0)
    {
        var ds = new List<ToolStripItem>();
        void Di(Control c)
        {
            if (c is ToolStrip s) ds.AddRange(s.Items.Cast<ToolStripItem>());
            foreach (Control con in c.Controls) Di(con);
        }
        Di(C.Doc<Panel>("_cmpConnect"));
        return ds.Where(i => i.Text == chu || (i.ToolTipText ?? "").StartsWith(chu, StringComparison.Ordinal)).ElementAt(thu);
    }

    /// <summary>A key pressed in the window (the form sees keys first).</summary>
    public void Phim(Keys phim)
    {
        typeof(Control).GetMethod("OnKeyDown", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(F, new object[] { new KeyEventArgs(phim) });
        CuaSoThu.Cho();
    }

    public void Dispose()
    {
        CauHinh.Luu(_cauHinh);
        C.Dispose();
        if (_loi != null) throw new Exception("error in the message loop", _loi);
    }
}

/// <summary>
/// Answers the next dialog of type <typeparamref name="T"/> that the program shows modally with no
/// test hook of its own: <paramref name="lam"/> runs on it inside its message loop, then it closes.
/// </summary>
sealed class KhiHop<T> : IDisposable where T : Form
{
    readonly System.Windows.Forms.Timer _t = new() { Interval = 30 };
    public bool DaHien;
    Exception? _loi;

    public KhiHop(Action<T> lam)
    {
        _t.Tick += (_, _) =>
        {
            var h = Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Visible && f.Modal);
            if (h == null) return;
            _t.Stop();
            DaHien = true;
            try { lam(h); }
            catch (Exception e) { _loi = e; }
            if (!h.IsDisposed && h.Visible) h.Close();
        };
        _t.Start();
    }

    public void Dispose()
    {
        _t.Dispose();
        if (_loi != null) throw new Exception("in the dialog", _loi);
    }
}
