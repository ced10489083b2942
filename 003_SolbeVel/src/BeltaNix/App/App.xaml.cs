using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Threading;
using BeltaNix.Licence;

namespace BeltaNix.App
{
    public partial class App : System.Windows.Application
    {
        /// <summary>
        /// Files handed over by a second launch. The queue is read in the same order as it was written.
        /// </summary>
        private readonly ConcurrentQueue<string[]> _tepBanPhu = new();

        /// <summary>
        /// Owned only by the first launch. A second launch disposes it at once and sets it to null,
        /// so OnExit finds nothing to give back.
        /// </summary>
        private Mutex? _banChinh;
        private CancellationTokenSource? _ngheBanPhu;

        /// <summary>
        /// A second launch can hand its file over to this one while the first one is still starting up.
        /// Opening and showing a window in the middle of Loaded makes the two fight over the window.
        /// Such a file waits here until the window has finished opening.
        /// </summary>
        private readonly List<string> _choMo = new();
        /// <summary>
        /// Set once the session call has called back at startup. Until then, handed-over files stay
        /// in _choMo.
        /// </summary>
        private bool _daMoXongLucKhoiDong;
        private FileStream? _khoaAnhMocPhien;

        /// <summary>
        /// Set when a second launch handed something over, even an empty list, so the window is
        /// brought forward even with no file.
        /// </summary>
        private bool _canHienLen;

        /// <summary>
        /// Two errors can arrive together from two different places. They must not open two error windows.
        /// </summary>
        private bool _dangBaoLoi;

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool IsWindowEnabled(IntPtr hWnd);

        /// <summary>
        /// Runs for the second launch too. By then _banChinh is null, so every step in finally is
        /// skipped.
        /// </summary>
        protected override void OnExit(ExitEventArgs e)
        {
            try
            {
                base.OnExit(e);
            }
            finally
            {
                // K5: The mutex is always given back. Even when saving a file causes an exception during the exit.
                // Otherwise `_banChinh` is disposed while it is still owned, and the next launch cannot recognise the first window any more.
                _ngheBanPhu?.Cancel();
                _khoaAnhMocPhien?.Dispose(); // K21: Letting go must not be left out when the process closes.
                // Releasing a mutex this thread does not own throws ApplicationException. That
                // must not stop Dispose below.
                try { _banChinh?.ReleaseMutex(); } catch (ApplicationException) { }
                _banChinh?.Dispose();
            }
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            // F17: Only one window of the program at a time. A second launch only hands over its files.
            var keyPath = CauHinh.DuongDan;
            var slot = MotBan.Khoa(keyPath);
            _banChinh = MotBan.GiuBanChinh(slot, out var hasFirst);
            // hasFirst is false when another process already holds the mutex. This launch then
            // only passes its files on.
            if (!hasFirst)
            {
                // Full paths cross - the two processes can have different working folders.
                var guiDi = e.Args.Where(a => !a.StartsWith("-", StringComparison.Ordinal) && File.Exists(a))
                    .Select(Path.GetFullPath).ToArray();
                // Sends even an empty list, so a bare second launch still brings the first window
                // forward. Waits at most 10 seconds.
                if (!MotBan.GuiSangBanChinh(slot, guiDi, TimeSpan.FromSeconds(10)))
                {
                    System.Windows.MessageBox.Show(
                        "MIROVIA Tune is already running but did not respond. Wait until it is free, or close it, then open the file again.",
                        "MIROVIA Tune", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                // F15: This launch leaves. The mutex handle is closed first.
                _banChinh!.Dispose();
                _banChinh = null;
                Shutdown(0);
                return;
            }
            // An uncaught error used to close the program without a word. The file in the middle of being
            // changed was lost and nobody was told why.
            System.Windows.Forms.Application.EnableVisualStyles();
            // CatchException sends Windows Forms errors to ThreadException instead of ending the
            // process.
            System.Windows.Forms.Application.SetUnhandledExceptionMode(System.Windows.Forms.UnhandledExceptionMode.CatchException);
            // Put the errors into the report as well - otherwise H6 has nothing to send.
            System.Windows.Forms.Application.ThreadException += (s, ev) => XuLyLoi(ev.Exception);
            // Handled = true keeps the program running after the error is shown.
            DispatcherUnhandledException += (s, ev) => { XuLyLoi(ev.Exception); ev.Handled = true; };
            // DispatcherUnhandledException only holds the error on the thread that owns the window.
            // A background thread that fails must not be left out of the report.
            AppDomain.CurrentDomain.UnhandledException += (s, ev) =>
                NhatKyLoi.Ghi(ev.ExceptionObject as Exception, "background thread — the app closes");
            // These two only log. The process may be closing, and they do not run on the window's
            // thread.
            TaskScheduler.UnobservedTaskException += (s, ev) =>
                NhatKyLoi.Ghi(ev.Exception, "unobserved background task");

            // A Windows shutdown or logoff asks the main window first.
            SessionEnding += (s, ev) =>
            {
                try
                {
                    // Any failure while asking also cancels the shutdown, so an open change is not
                    // lost because the check broke.
                    if (MainWindow is ManHinhChinh ch && !ch.ChoPhepTatWindows()) ev.Cancel = true;
                }
                catch (Exception ex) { NhatKyLoi.Ghi(ex, "Windows shutdown check"); ev.Cancel = true; }
            };

            base.OnStartup(e);
            // Interrupted writes outlive the process. Recover them before anything opens.
            var thuMucGiaoDich = KhoiDong.ThuMucGiaoDich;
            var baoLoi = new List<string>();
            // Must run before the main window exists, so no project is opened against a
            // half-written output.
            KhoiDong.PhucHoiTruocKhiMo(thuMucGiaoDich, baoLoi.Add);
            if (baoLoi.Count > 0)
            {
                System.Windows.MessageBox.Show(KhoiDong.CauPhucHoi(baoLoi, thuMucGiaoDich),
                    "MIROVIA Tune - output recovery", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            // Held until OnExit. Disposing it earlier lets go of the session lock while the
            // program still runs.
            _khoaAnhMocPhien = CauHinh.MoKhoAnhMocPhien(CauHinh.DuongDan);

            GiayPhepApp.NapLucMoApp();

            var w = new ManHinhChinh();
            MainWindow = w;
            w.Show();

            // A second launch may pass several files.
            _ngheBanPhu = new CancellationTokenSource();
            // The callback runs on a listening thread, so it only enqueues. The window is touched
            // from the timer alone.
            MotBan.NgheBanPhu(slot, tep => _tepBanPhu.Enqueue(tep), _ngheBanPhu.Token);
            // Checks every 300 ms, at idle priority, so handed-over files never open in the middle
            // of other UI work.
            var timer = new DispatcherTimer(TimeSpan.FromMilliseconds(300), DispatcherPriority.ApplicationIdle, (s, ev) =>
            {
                MoTepBanPhu(w);
            }, w.Dispatcher);

            // Unlike the second-launch list, these paths stay relative to this process's working
            // folder.
            var files = e.Args.Where(a => !a.StartsWith("-", StringComparison.Ordinal) && File.Exists(a)).ToArray();

            // B16: A file is opened only after the window has finished opening. Starting a log, writing a
            // backup and loading a project inside Loaded left the program with nothing on screen while
            // those ran - and a failure inside Loaded ended it without ever showing anything.
            w.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(() =>
            {
                // The files are opened once, even when the session call fails after calling back.
                var daMoFile = false;
                // Can be reached twice: called back by MoPhien, and again from the catch if
                // MoPhien throws after the callback.
                void MoFileSauPhien()
                {
                    if (daMoFile) return;
                    daMoFile = true;
                    _daMoXongLucKhoiDong = true;
                    try
                    {
                        // If the recovery wrapper throws, the files are still opened directly so
                        // the launch does not lose them.
                        w.KhoiPhucRoiMo(() => w.MoNhieuFile(files));
                    }
                    catch (Exception loi) { XuLyLoi(loi); w.MoNhieuFile(files); }
                }

                try
                {
                    // K19: A failure while recovering an application session cannot end a launch that has a window.
                    w.MoPhien(MoFileSauPhien);
                }
                catch (Exception ex) { XuLyLoi(ex); MoFileSauPhien(); }
            }));
        }

        /// <summary>
        /// Runs on the main thread (the dispatcher timer), so the window is only touched there.
        /// </summary>
        private void MoTepBanPhu(ManHinhChinh w)
        {
            while (_tepBanPhu.TryDequeue(out var nhan))
            {
                _choMo.AddRange(nhan);
                _canHienLen = true;
            }
            // Nothing is opened before startup has finished. The files stay in _choMo and the next
            // tick tries again.
            if (!_daMoXongLucKhoiDong || (!_canHienLen && _choMo.Count == 0)) return;

            // Keep the files while a modal dialog disables the main window.
            var handle = new WindowInteropHelper(w).Handle;
            // A zero handle or a disabled window (a modal dialog is open) leaves _choMo and
            // _canHienLen as they are for a later tick.
            if (handle == IntPtr.Zero || !IsWindowEnabled(handle)) return;
            if (_canHienLen)
            {
                _canHienLen = false;
                if (w.WindowState == WindowState.Minimized) w.WindowState = WindowState.Normal;
                w.Activate();
            }
            // Keep only the entries that still exist.
            var files = _choMo.Where(File.Exists).ToArray();
            _choMo.Clear();
            if (files.Length == 0) return;
            try { w.MoNhieuFile(files); }
            catch (Exception ex) { XuLyLoi(ex); }
        }

        /// <summary>
        /// Tells the user that something failed and where the record is.
        /// </summary>
        private void XuLyLoi(Exception ex)
        {
            // The user refused the write to a settings file. Their answer is already on screen.
            if (ex is KhoaGhiException) return;
            // The same refusal wrapped by a reflection call is also ignored.
            if (ex is System.Reflection.TargetInvocationException { InnerException: KhoaGhiException }) return;

            // The error report opens its own window while this one is on screen. An exception in between would show a second one over the first.
            if (_dangBaoLoi) { NhatKyLoi.Ghi(ex, "error reporting"); return; }
            _dangBaoLoi = true;
            try
            {
                var tomTat = ex.GetType().Name + ": " + ex.Message;
                var file = NhatKyLoi.Ghi(ex, "command");
                (MainWindow as ManHinhChinh)?.Bao("Error: " + tomTat);
                if (MainWindow is ManHinhChinh ch) ch.HienLoiUngDung(ex, file);
                else System.Windows.MessageBox.Show(tomTat + (file == null ? "" : "\n\nDetails were saved to:\n" + file),
                    "MIROVIA Tune - error", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            catch (Exception loiHienLoi)
            {
                NhatKyLoi.Ghi(loiHienLoi, "error reporting");
                // Last resort. A plain MessageBox needs neither the main window nor the report
                // code.
                System.Windows.MessageBox.Show("The error report could not be opened. You can try ? > Create problem report later.",
                    "MIROVIA Tune - error", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally
            {
                // Reset in finally so one failed report does not silence every later error.
                _dangBaoLoi = false;
            }
        }
    }
}
