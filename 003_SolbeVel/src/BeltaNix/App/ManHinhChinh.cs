using System.Globalization;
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

    /// <summary>
    /// Offers the snapshots that sessions which ended unexpectedly left behind: each one chosen is
    /// copied out and opened; then <paramref name="mo"/> runs.
    /// </summary>
    internal void KhoiPhucRoiMo(Action mo)
    {
        var goc = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(CauHinh.DuongDan)) ?? "", KhoKhoiPhuc.TEN_GOC);
        var boLai = KhoKhoiPhuc.TimBoLai(goc);
        if (boLai.Count > 0)
        {
            string cau = boLai.Count + " project(s) of a session that ended unexpectedly can be recovered:\r\n\r\n"
                + string.Join("\r\n", boLai.Select(b => (b.TT.DuongDanGoc is { Length: > 0 } g ? Path.GetFileName(g) : b.TT.Ten)
                    + (KhoKhoiPhuc.FileGocMoiHon(b) is { } moi ? " (the original file is newer: " + moi.ToLocalTime().ToString("g", CultureInfo.CurrentCulture) + ")" : "")))
                + "\r\n\r\nOpen the recovered copies now? No discards them.";
            var tra = MessageBox.Show(_ed, cau, "MIROVIA Tune - recovery", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
            if (tra == System.Windows.Forms.DialogResult.Yes)
                foreach (var b in boLai) _ed.OpenAny(KhoKhoiPhuc.ChepRaBanKhoiPhuc(goc, b));
            if (tra != System.Windows.Forms.DialogResult.Cancel) KhoKhoiPhuc.XoaPhien(boLai.Select(b => b.ThuMucPhien));
        }
        KhoKhoiPhuc.DonPhienRong(goc);
        mo();
    }

    /// <summary>Shows an unexpected error; "Report problem…" opens the problem report with this machine's data.</summary>
    internal void HienLoiUngDung(Exception ex, string? file)
    {
        using var h = new SolbeVel.HopLoiUngDung(ex, file);
        if ((SolbeVel.HopLoiUngDung.Thay?.Invoke(h) ?? h.ShowDialog(_ed)) != System.Windows.Forms.DialogResult.Retry) return;
        var luc = DateTime.Now;
        var may = new ThongTinMay
        {
            PhienBan = GiayPhepApp.PhienBanApp, Windows = Environment.OSVersion.VersionString, DotNet = Environment.Version.ToString(),
            TienTrinh = Environment.Is64BitProcess ? "64-bit" : "32-bit", NgonNgu = CultureInfo.CurrentUICulture.Name, Dpi = _ed.DeviceDpi,
            ManHinh = Screen.AllScreens.Select(s => s.Bounds.Width + "x" + s.Bounds.Height).ToArray(),
        };
        var rieng = new[] { new TuRieng(Environment.UserName, "<user>"), new TuRieng(Environment.MachineName, "<computer>") };
        using var bao = new HopBaoLoi(may, BaoLoi.LenhGanDay.DanhSach(), BaoLoi.DocLoiGanDay(NhatKyLoi.ThuMuc, luc), rieng, luc);
        if (HopBaoLoi.Thay != null) HopBaoLoi.Thay(bao); else bao.ShowDialog(_ed);
    }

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
