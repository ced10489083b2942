using System.Reflection;
using System.Windows.Forms;
using BeltaNix.App;
using SolbeVel.Map;

namespace MiroviaTune.Tests.ChuongTrinh;

/// <summary>
/// The program's main window, built as <c>MapEditorForm.RunStandalone</c> builds it (its own
/// <c>LiveBench</c>, the form, shown), with the settings and the project store in a temporary folder.
/// </summary>
sealed class CuaSoThu : IDisposable
{
    public readonly ThuMucTam Tam = new();
    public readonly MapEditorForm F;

    /// <summary>xunit runs a shadow copy of SolbeVel.exe; Mono looks for the Windows-call stand-in
    /// (App.config's dllmap) beside that copy, so the library goes there too.</summary>
    static CuaSoThu()
    {
        const string ten = "libmiroviawin32.so";
        var asm = typeof(MapEditorForm).Assembly;
        var goc = Path.Combine(Path.GetDirectoryName(new Uri(asm.CodeBase).LocalPath)!, ten);
        var bong = Path.Combine(Path.GetDirectoryName(asm.Location)!, ten);
        if (File.Exists(goc) && !File.Exists(bong)) File.Copy(goc, bong);
    }

    /// <param name="tao">Builds the window instead (the program's start, <c>MapEditorForm.TaoCuaSoChinh</c>).</param>
    public CuaSoThu(Func<MapEditorForm>? tao = null)
    {
        CauHinh.DuongDan = Tam["settings.json"];
        KhoProject.GocThay = Tam["Projects"];
        if (tao != null) F = tao();
        else
        {
            var loai = typeof(MapEditorForm).GetNestedType("LiveBench", BindingFlags.NonPublic)!;
            var bench = (IWorkbench)Activator.CreateInstance(loai, true)!;
            F = new MapEditorForm(bench);
            loai.GetField("Host")!.SetValue(bench, F);
            Dat("_hideOnClose", false);
        }
        F.Show();
        Cho();
    }

    /// <summary>Writes <paramref name="noiDung"/> to <paramref name="path"/> and opens it as the program does; returns the path.</summary>
    public string Mo(string path, byte[] noiDung)
    {
        File.WriteAllBytes(path, noiDung);
        F.OpenPathSync(path);
        Cho();
        return path;
    }

    /// <summary>Lets the window's pending messages (layout, paint, posted completions) run.</summary>
    public static void Cho(int lan = 5) { for (int i = 0; i < lan; i++) { Application.DoEvents(); Thread.Sleep(10); } }

    /// <summary>Waits (pumping messages) until <paramref name="xong"/> holds, at most a few seconds.</summary>
    public static bool ChoDen(Func<bool> xong)
    {
        for (int i = 0; i < 500 && !xong(); i++) { Application.DoEvents(); Thread.Sleep(10); }
        return xong();
    }

    /// <summary>A field of the window that the test reads as a user sees it.</summary>
    public T Doc<T>(string ten) => (T)Truong(ten).GetValue(F)!;
    public void Dat(string ten, object? giaTri) => Truong(ten).SetValue(F, giaTri);
    public static FieldInfo Truong(string ten) => typeof(MapEditorForm).GetField(ten, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
        ?? throw new MissingFieldException(nameof(MapEditorForm), ten);

    /// <summary>The main-menu item built with the English name <paramref name="ten"/> (or showing it
    /// as its text), searched below <paramref name="trong"/> when given.</summary>
    public ToolStripMenuItem Muc(string ten, ToolStripItemCollection? trong = null)
    {
        ToolStripMenuItem? Tim(ToolStripItemCollection ds)
        {
            foreach (var mi in ds.OfType<ToolStripMenuItem>())
                if (mi.Name == ten || mi.Text == ten) return mi;
                else if (mi.HasDropDownItems && Tim(mi.DropDownItems) is { } con) return con;
            return null;
        }
        return Tim(trong ?? F.MainMenuStrip!.Items) ?? throw new KeyNotFoundException("no menu item " + ten);
    }

    /// <summary>The texts of every node of the map list.</summary>
    public List<string> DongCay()
    {
        var kq = new List<string>();
        void Di(TreeNodeCollection ns) { foreach (TreeNode n in ns) { kq.Add(n.Text); Di(n.Nodes); } }
        Di(Doc<TreeView>("_tree").Nodes);
        return kq;
    }

    public void Dispose()
    {
        if (!F.IsDisposed) F.Close();
        F.Dispose();
        KhoProject.GocThay = null!;
        Tam.Dispose();
    }
}
