using System.Globalization;
using BeltaNix.App;

namespace SolbeVel.Map;

/// <summary>
/// What the program's start and exit do around the window, for the Windows Forms start and the
/// WPF shell alike: the recovery copies of open projects, the offer of the copies that a crashed
/// session left, the order of the first steps after the window is shown, and the error dialog.
/// </summary>
internal sealed partial class MapEditorForm
{
    /// <summary>This run's recovery store (its session folder, locked while the program runs); null when none runs.</summary>
    private KhoKhoiPhuc? _khoKhoiPhuc;
    private bool _loiChupDaBao;
    /// <summary>Test hook: answers the question about the copies of crashed sessions.</summary>
    internal Func<string, DialogResult>? HoiKhoiPhucThay;

    static string GocKhoiPhuc => Path.Combine(Path.GetDirectoryName(Path.GetFullPath(CauHinh.DuongDan)) ?? "", KhoKhoiPhuc.TEN_GOC);

    /// <summary>The program's window as the start builds it; <see cref="RunStandalone"/> runs it.</summary>
    internal static MapEditorForm TaoCuaSoChinh(string? path)
    {
        var bench = new LiveBench();
        var f = new MapEditorForm(bench);
        bench.Host = f;
        f._hideOnClose = false;
        f.BatKhoiPhuc();
        // As the shell does: Exit and the close box ask about unsaved work first.
        f.FormClosing += (_, e) => e.Cancel = e.Cancel || !f.ChoPhepThoat();
        // After the form is shown, so every box has a visible owner.
        f.Shown += (_, _) => f.BeginInvoke(new Action(() => f.MoLucKhoiDong(path)));
        return f;
    }

    /// <summary>
    /// The first steps in the shell's order: the active session reopens, the copies of crashed
    /// sessions are offered, the file named at start opens; then the tip of the day.
    /// </summary>
    internal void MoLucKhoiDong(string? path) => MoPhienKhiKhoiDong(() => KhoiPhucRoiMo(() =>
    {
        if (!string.IsNullOrEmpty(path))
            try { OpenAny(path!); } catch (Exception ex) { MessageBox.Show(this, ex.Message, "Open file", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        MeoNgayLucMo();
    }));

    /// <summary>
    /// Offers the snapshots that sessions which ended unexpectedly left behind: each one chosen is
    /// copied out and opened; then <paramref name="mo"/> runs.
    /// </summary>
    internal void KhoiPhucRoiMo(Action mo)
    {
        var goc = GocKhoiPhuc;
        var boLai = KhoKhoiPhuc.TimBoLai(goc);
        if (boLai.Count > 0)
        {
            string cau = boLai.Count + " project(s) of a session that ended unexpectedly can be recovered:\r\n\r\n"
                + string.Join("\r\n", boLai.Select(b => (b.TT.DuongDanGoc is { Length: > 0 } g ? Path.GetFileName(g) : b.TT.Ten)
                    + (KhoKhoiPhuc.FileGocMoiHon(b) is { } moi ? " (the original file is newer: " + moi.ToLocalTime().ToString("g", CultureInfo.CurrentCulture) + ")" : "")))
                + "\r\n\r\nOpen the recovered copies now? No discards them.";
            var tra = HoiKhoiPhucThay?.Invoke(cau) ?? MessageBox.Show(this, cau, "MIROVIA Tune - recovery", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
            if (tra == DialogResult.Yes)
                foreach (var b in boLai) OpenAny(KhoKhoiPhuc.ChepRaBanKhoiPhuc(goc, b));
            if (tra != DialogResult.Cancel) KhoKhoiPhuc.XoaPhien(boLai.Select(b => b.ThuMucPhien));
        }
        KhoKhoiPhuc.DonPhienRong(goc);
        mo();
    }

    /// <summary>Opens this run's session folder and starts the recovery copies every <c>KhoiPhucGiay</c> seconds.</summary>
    internal void BatKhoiPhuc()
    {
        _khoKhoiPhuc = KhoKhoiPhuc.MoPhienMoi(GocKhoiPhuc, DateTime.Now, System.Diagnostics.Process.GetCurrentProcess().Id);
        _dongHoChup = new System.Windows.Forms.Timer();
        DoiNhipKhoiPhuc(CauHinh.HienTai.KhoiPhucGiay);
        _dongHoChup.Tick += (_, _) => ChupKhoiPhuc();
        _dongHoChup.Start();
    }

    /// <summary>
    /// One round: each open project with unsaved changes that changed since its last copy is
    /// copied (its bytes taken here, the file written off the window's thread); the copies of
    /// projects saved or closed since are removed.
    /// </summary>
    internal void ChupKhoiPhuc()
    {
        if (_khoKhoiPhuc == null) return;
        foreach (var d in _maChup.Keys.Where(d => !_cacDuAn.Contains(d)).ToList()) BoChup(d);
        foreach (var d in _cacDuAn)
        {
            try
            {
                // ChuaLuu false: nothing unsaved (any copy goes); NoiDung null: unchanged since the last copy.
                var chup = TrongDuAn<(bool ChuaLuu, byte[]? NoiDung, ThongTinBanChup? TT)>(d, () =>
                {
                    if (_pr == null || !CoDoiChuaLuu) return (false, null, null);
                    var dau = DauHieuChup();
                    if (_dauChup.TryGetValue(d, out var cu) && Equals(cu, dau)) return (true, null, null);
                    _dauChup[d] = dau;
                    return (true, ChupProjectRiengTho().Item1.NoiDung, new ThongTinBanChup
                        { Ten = TenDuAnChuan, DuongDanGoc = _luuRa ?? _img?.Path ?? "", Version = _pr.VersionMo, ChupLuc = DateTime.UtcNow });
                });
                if (!chup.ChuaLuu) { BoChup(d); continue; }
                if (chup.NoiDung == null) continue;
                if (!_maChup.TryGetValue(d, out var ma)) _maChup[d] = ma = Guid.NewGuid().ToString("N");
                XepHangKhoiPhuc(k => k.Ghi(ma, chup.NoiDung, chup.TT!));
            }
            catch (Exception ex) when (ex is InvalidDataException or IOException or ArgumentException or InvalidOperationException)
            {
                NhatKyLoi.GhiDaXuLy(ex, "recovery copy");
                if (!_loiChupDaBao) Bao("Recovery copy not made: " + ex.Message);
                _loiChupDaBao = true;
            }
        }
    }

    /// <summary>Removes the recovery copy of <paramref name="d"/> (saved or closed).</summary>
    private void BoChup(DuAnMo d)
    {
        _dauChup.Remove(d);
        if (_maChup.TryGetValue(d, out var ma) && _maChup.Remove(d)) XepHangKhoiPhuc(k => k.Xoa(ma));
    }

    /// <summary>Queues a write of the recovery store behind the earlier ones, off the window's thread.</summary>
    private void XepHangKhoiPhuc(Action<KhoKhoiPhuc> viec)
    {
        if (_khoKhoiPhuc is not { } kho) return;
        lock (_khoaHangKhoiPhuc)
            _hangDoiKhoiPhuc = _hangDoiKhoiPhuc.ContinueWith(_ =>
            {
                try { viec(kho); }
                catch (Exception ex) { NhatKyLoi.Ghi(ex, "recovery copy"); }
            }, TaskScheduler.Default);
    }

    /// <summary>A clean exit: the queued writes finish and this run's session folder goes.</summary>
    private void DongKhoiPhuc()
    {
        _dongHoChup?.Stop();
        if (_khoKhoiPhuc is not { } kho) return;
        lock (_khoaHangKhoiPhuc) _hangDoiKhoiPhuc.Wait();
        _khoKhoiPhuc = null;
        kho.DongSach();
    }

    /// <summary>Shows an unexpected error; "Report problem…" opens the problem report with this machine's data.</summary>
    internal void HienLoiUngDung(Exception ex, string? file)
    {
        using var h = new HopLoiUngDung(ex, file);
        if ((HopLoiUngDung.Thay?.Invoke(h) ?? h.ShowDialog(this)) != DialogResult.Retry) return;
        var luc = DateTime.Now;
        var may = new ThongTinMay
        {
            PhienBan = GiayPhepApp.PhienBanApp, Windows = Environment.OSVersion.VersionString, DotNet = Environment.Version.ToString(),
            TienTrinh = Environment.Is64BitProcess ? "64-bit" : "32-bit", NgonNgu = CultureInfo.CurrentUICulture.Name, Dpi = DeviceDpi,
            ManHinh = Screen.AllScreens.Select(s => s.Bounds.Width + "x" + s.Bounds.Height).ToArray(),
        };
        var rieng = new[] { new TuRieng(Environment.UserName, "<user>"), new TuRieng(Environment.MachineName, "<computer>") };
        using var bao = new HopBaoLoi(may, BaoLoi.LenhGanDay.DanhSach(), BaoLoi.DocLoiGanDay(NhatKyLoi.ThuMuc, luc), rieng, luc);
        if (HopBaoLoi.Thay != null) HopBaoLoi.Thay(bao); else bao.ShowDialog(this);
    }
}
