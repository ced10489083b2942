using System.Reflection;
using System.Windows.Forms;
using BeltaNix.App;
using MiroviaTune.Tests.ChuongTrinh;
using SolbeVel.Map;
using Xunit;
using TaoOls = MiroviaTune.Tests.DuAn.TaoOls;

namespace MiroviaTune.Tests.UI.Xem;

/// <summary>
/// The real window (<see cref="CuaSoThu"/>) with fresh settings, the small tips answered "not
/// again", the workbench log kept, and what the view, find and window jobs read: the menu items
/// by the English name they were built with, the window's handlers by name, the status line.
/// </summary>
sealed class KhungXem : IDisposable
{
    public readonly CuaSoThu C = new();
    public readonly List<string> NhatKy;
    public MapEditorForm F => C.F;

    public KhungXem()
    {
        CauHinh.Luu(new CauHinh());
        var ghi = new SoGhi(C.Doc<IWorkbench>("_wb"));
        C.Dat("_wb", ghi);
        NhatKy = ghi.Dong;
        F.HopMeoThay = _ => false;
    }

    /// <summary>Writes the project (the sample by default) and opens it.</summary>
    public string Mo(TaoOls? t = null, string ten = "thu.ols") => C.Mo(C.Tam[ten], (t ?? TaoOls.Mau()).Dung());

    /// <summary>The sample project with more changes in Stage 1: Curve (0x80..0x83) 5 6 7 8 → 5 9 7 1,
    /// and the Curve's values again at 0xC0 in both versions.</summary>
    public static TaoOls MauNhieuDoi()
    {
        var t = TaoOls.Mau();
        foreach (var (_, _, anh) in t.Version) { anh[0xC0] = 5; anh[0xC1] = 6; anh[0xC2] = 7; anh[0xC3] = 8; }
        t.Version[1].Anh[0x81] = 9; t.Version[1].Anh[0x83] = 1;
        return t;
    }

    public HexView Hex => C.Doc<HexView>("_hex");
    public OlsProject Pr => C.Doc<OlsProject>("_pr");
    public OlsMap Map(string ten) => Pr.Maps.Single(m => m.Name == ten);
    public string TrangThai => C.Doc<ToolStripStatusLabel>("_stMsg").ToolTipText ?? "";
    public T Doc<T>(string ten) => C.Doc<T>(ten);

    /// <summary>The item of the main menu with this English name (inside the top menu <paramref name="trong"/>).</summary>
    public ToolStripMenuItem Muc(string ten, string? trong = null)
        => C.Muc(ten, trong == null ? null : Muc(trong).DropDownItems);

    /// <summary>Opens a top menu as the user does (its items get their states), then closes it.</summary>
    public ToolStripMenuItem MoMenu(string ten)
    {
        var m = Muc(ten);
        m.ShowDropDown();
        CuaSoThu.Cho();
        m.HideDropDown();
        return m;
    }

    /// <summary>Clicks a menu item as the user does and lets the window settle.</summary>
    public void Bam(string ten, string? trong = null)
    {
        var m = Muc(ten, trong);
        Assert.True(m.Enabled, ten + " is disabled");
        m.PerformClick();
        CuaSoThu.Cho();
    }

    /// <summary>Clicks a symbol-bar or tab button held in a field of the window.</summary>
    public void BamNut(string truong)
    {
        var b = Doc<ToolStripItem>(truong);
        Assert.True(b.Enabled, truong + " is disabled");
        b.PerformClick();
        CuaSoThu.Cho();
    }

    /// <summary>The hexdump cell at <paramref name="off"/> read as a number (decimal display).</summary>
    public double So(long off) => double.Parse(O(off).Chu.TrimEnd('%'), System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>Runs a handler of the window by its name.</summary>
    public object? Goi(string ten, params object?[] ts)
    {
        var m = typeof(MapEditorForm).GetMethods(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
            .Single(x => x.Name == ten && x.GetParameters().Length == ts.Length);
        try { var kq = m.Invoke(F, ts); CuaSoThu.Cho(); return kq; }
        catch (TargetInvocationException e) when (e.InnerException != null) { throw e.InnerException; }
    }

    /// <summary>A field of one of the window's private helper objects (a twin pane, …).</summary>
    public static object? TruongCua(object o, string ten)
        => o.GetType().GetField(ten, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)!.GetValue(o);

    /// <summary>Moves the hexdump cursor as the user does with the keys.</summary>
    public void DatConTro(long off) { Hex.DatConTro(off, false, true); CuaSoThu.Cho(); }

    /// <summary>The hexdump cell at <paramref name="off"/> as shown, and its change colour (+1, -1, 0).</summary>
    public (string Chu, int Doi) O(long off)
    {
        var h = Hex.HangIn(Hex.HangCuaOffset(off));
        int c = Hex.CotCuaByte(off);
        return (h.O[c].Trim(), h.VungO[c]);
    }

    /// <summary>Closes the window; fails when it had already closed itself (an error while it ran).</summary>
    public void Dispose()
    {
        bool song = !F.IsDisposed;
        C.Dispose();
        Assert.True(song, "the window closed itself during the test");
    }
}
