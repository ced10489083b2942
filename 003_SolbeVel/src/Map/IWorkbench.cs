namespace SolbeVel.Map;

/// <summary>
/// What the map editor asks of the program that hosts it: a window to own dialogs, the file list
/// of the host, a log, and a runner for long jobs. <c>LiveBench</c> (the standalone program) and
/// <c>ShotBench</c> (screenshots) implement it.
/// </summary>
internal interface IWorkbench
{
    System.Windows.Forms.IWin32Window Window { get; }
    string[] TuneFiles();
    string[] AllFiles();
    string[] SelectedPaths();
    void Log(string s);
    void SetChecksum(string path, string val);
    void AddFiles(IEnumerable<string> paths);
    void RefreshFileRows();
    /// <summary>Runs <paramref name="work"/> as a long job, then <paramref name="done"/> on the window's thread.</summary>
    void RunLong(string title, Action work, Action? done = null);
    void Progress(string text);
    bool Cancelled { get; }
    bool Busy { get; }
}
