using SolbeVel.Map;

namespace BeltaNix.App;

/// <summary>
/// The WPF main window: hosts the map editor (a Windows Forms form) in a <see cref="MiroviaFormsHost"/>
/// and hands the shell's requests to it — session, crash recovery, files to open, messages, errors,
/// the exit and Windows shutdown checks.
/// </summary>
internal sealed class ManHinhChinh : System.Windows.Window
{
    private readonly MapEditorForm _ed;

    internal ManHinhChinh()
    {
        Title = "MIROVIA Tune";
        var ban = new BanLamViec();
        _ed = new MapEditorForm(ban) { TopLevel = false, FormBorderStyle = FormBorderStyle.None, Dock = DockStyle.Fill };
        ban.Form = _ed;
        _ed.Show();
        _ed.BatKhoiPhuc();
        Content = new MiroviaFormsHost { Child = _ed };
        Closing += (_, e) => e.Cancel = !_ed.ChoPhepThoat();
    }

    internal void MoPhien(Action moFileSauPhien) => _ed.MoPhienKhiKhoiDong(moFileSauPhien);

    internal void MoNhieuFile(string[] files)
    {
        foreach (var f in files) _ed.OpenAny(f);
    }

    internal void Bao(string s) => _ed.Bao(s);

    internal bool ChoPhepTatWindows() => _ed.ChoPhepTatWindows();

    internal void KhoiPhucRoiMo(Action mo) => _ed.KhoiPhucRoiMo(mo);

    internal void HienLoiUngDung(Exception ex, string? file) => _ed.HienLoiUngDung(ex, file);

    /// <summary>What the hosted editor asks of its host: a log, and long jobs off the window's thread.</summary>
    private sealed class BanLamViec : IWorkbench
    {
        internal Form? Form;
        public IWin32Window Window => Form!;
        public string[] TuneFiles() => [];
        public string[] AllFiles() => [];
        public string[] SelectedPaths() => [];
        public void Log(string s) => System.Diagnostics.Trace.WriteLine(s);
        public void SetChecksum(string path, string val) { }
        public void AddFiles(IEnumerable<string> paths) { }
        public void RefreshFileRows() { }
        public void Progress(string text) => Log(text);
        public bool Cancelled => false;
        public bool Busy => _dangChay > 0;
        private int _dangChay;

        public void RunLong(string title, Action work, Action? done = null)
        {
            Interlocked.Increment(ref _dangChay);
            Task.Run(() =>
            {
                try { work(); }
                catch (Exception ex) { NhatKyLoi.Ghi(ex, title); }
                finally { Interlocked.Decrement(ref _dangChay); }
                if (Form is { IsDisposed: false, IsHandleCreated: true } f) f.BeginInvoke(done ?? (() => { }));
            });
        }
    }
}
