using System.Reflection;
using System.Windows.Forms;
using MiroviaTune.Tests.ChuongTrinh;
using SolbeVel.Map;

namespace MiroviaTune.Tests.UI.Map;

/// <summary>
/// The real window (<see cref="CuaSoThu"/>) with what a map test reads: the log the window writes
/// (its workbench wrapped), the status line, the menu items by their English name, and the window's
/// own handlers by name.
/// </summary>
sealed class BanThu : IDisposable
{
    public readonly CuaSoThu C = new();
    public readonly List<string> NhatKy;
    public MapEditorForm F => C.F;

    public BanThu()
    {
        var ghi = new SoGhi(C.Doc<IWorkbench>("_wb"));
        C.Dat("_wb", ghi);
        NhatKy = ghi.Dong;
        F.HopMeoThay = _ => false;   // the tips that come up on opening a file stay closed
    }

    /// <summary>Writes <paramref name="noiDung"/> as <paramref name="ten"/> in the temp folder and opens it.</summary>
    public string Mo(string ten, byte[] noiDung) => C.Mo(C.Tam[ten], noiDung);

    /// <summary>The sample project (maps Tbl in Fuel, Curve, Value; Original and Stage 1).</summary>
    public string MoMau() => Mo("thu.ols", MiroviaTune.Tests.DuAn.TaoOls.Mau().Dung());

    public string TrangThai => C.Doc<ToolStripStatusLabel>("_stMsg").Text;
    public OlsProject Pr => C.Doc<OlsProject>("_pr");
    public HexView Hex => C.Doc<HexView>("_hex");
    public OlsMap Map(string ten) => Pr.Maps.Single(m => m.Name == ten);
    public byte[] Anh => (byte[])Pr.Image.Clone();

    /// <summary>The item of the main menu with this English name (the name it was built with).</summary>
    public ToolStripMenuItem Muc(string ten)
        => C.Muc(ten);

    /// <summary>Clicks a menu item as the user does and lets the window settle.</summary>
    public void Bam(string ten) { Muc(ten).PerformClick(); CuaSoThu.Cho(); }

    /// <summary>Runs a handler of the window by its name.</summary>
    public object? Goi(string ten, params object?[] ts)
    {
        var m = typeof(MapEditorForm).GetMethods(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
            .Single(x => x.Name == ten && x.GetParameters().Length == ts.Length);
        try { return m.Invoke(F, ts); }
        catch (TargetInvocationException e) when (e.InnerException != null) { throw e.InnerException; }
    }

    /// <summary>The rows of the map list with every folder loaded.</summary>
    public List<string> Cay() { F.MoHetThuMuc(); CuaSoThu.Cho(); return C.DongCay(); }

    public void Dispose() => C.Dispose();

    /// <summary>Clicks a button of a dialog that is not shown (PerformClick needs a visible button).</summary>
    public static void Nhan(Button nut)
        => typeof(Button).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(nut, new object[] { EventArgs.Empty });
}

/// <summary>
/// Answers the message boxes the window shows without a test hook: while it is in use, every
/// message box that opens is read (its text kept) and answered with <paramref name="traLoi"/>.
/// </summary>
sealed class TraLoiHop : IDisposable
{
    public readonly List<string> Cau = new();
    readonly System.Windows.Forms.Timer _dem = new() { Interval = 20 };

    public TraLoiHop(DialogResult traLoi)
    {
        _dem.Tick += (_, _) =>
        {
            foreach (var f in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm").ToList())
            {
                var chu = f.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(f) as string;
                Cau.Add(chu ?? f.Text);
                var nut = AllControls(f).OfType<Button>().FirstOrDefault(b => b.DialogResult == traLoi || b.Text.Replace("&", "") == traLoi.ToString());
                if (nut != null) nut.PerformClick(); else f.Close();
            }
        };
        _dem.Start();
    }

    static IEnumerable<Control> AllControls(Control c) => c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(AllControls(x)));

    public void Dispose() { _dem.Stop(); _dem.Dispose(); }
}
