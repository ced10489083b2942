using System.Windows.Forms;
using SolbeVel.Map;

namespace MiroviaTune.Tests.ChuongTrinh;

/// <summary>The log lines of the window, kept while still reaching the program's own bench.</summary>
sealed class SoGhi(IWorkbench goc) : IWorkbench
{
    /// <summary>
    /// Read it through Het, which takes the same lock as Log.
    /// </summary>
    public readonly List<string> Dong = new();
    public IWin32Window Window => goc.Window;
    public string[] TuneFiles() => goc.TuneFiles();
    public string[] AllFiles() => goc.AllFiles();
    public string[] SelectedPaths() => goc.SelectedPaths();
    /// <summary>
    /// The lock is taken in both Log and Het, so lines added from another thread are never read
    /// half-written. Each line is still passed on to the original bench.
    /// </summary>
    public void Log(string s) { lock (Dong) Dong.Add(s); goc.Log(s); }
    public void SetChecksum(string path, string val) => goc.SetChecksum(path, val);
    public void AddFiles(IEnumerable<string> paths) => goc.AddFiles(paths);
    public void RefreshFileRows() => goc.RefreshFileRows();
    public void RunLong(string title, Action work, Action? done = null) => goc.RunLong(title, work, done);
    public void Progress(string text) => goc.Progress(text);
    public bool Cancelled => goc.Cancelled;
    public bool Busy => goc.Busy;
    public string Het { get { lock (Dong) return string.Join("\n", Dong); } }
}
