using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;

namespace BeltaNix.App;

/// <summary>
/// One running copy per settings file. The first copy holds a named mutex and a byte-range lock
/// on a file in the hand-over folder (a named mutex alone is process-local under Mono, the lock is
/// not). A later copy drops its file list into that folder as one request file and waits until the
/// first copy has taken it. No network or pipe is involved.
/// </summary>
internal static class MotBan
{
    const string DUOI_YEU_CAU = ".mo", TEP_KHOA = "ban-chinh.lock";
    /// <summary>Requests older than this come from a launch that died; they are dropped, not opened.</summary>
    static readonly TimeSpan TuoiToiDa = TimeSpan.FromMinutes(1);
    /// <summary>Held by the first copy until the process ends.</summary>
    static FileStream? _khoaFile;

    /// <summary>The hand-over folder that identifies the running copy for this settings file.</summary>
    internal static string Khoa(string duongDanCauHinh) =>
        Path.Combine(Path.GetDirectoryName(Path.GetFullPath(duongDanCauHinh)) ?? "", "instance");

    /// <summary>
    /// Creates the mutex of <paramref name="khoa"/>, owned by this thread when this is the first
    /// copy (<paramref name="laBanChinh"/>). A later copy gets a mutex it does not own.
    /// </summary>
    internal static Mutex GiuBanChinh(string khoa, out bool laBanChinh)
    {
        var mutex = new Mutex(true, TenMutex(khoa), out bool moi);
        laBanChinh = moi && GiuKhoaFile(khoa);
        if (moi && !laBanChinh) mutex.ReleaseMutex();
        return mutex;
    }

    /// <summary>
    /// Hands <paramref name="tep"/> (full paths, possibly none) to the first copy. True once the
    /// first copy has taken the request; false when it did not within <paramref name="cho"/>, and
    /// the request is then withdrawn so it is not opened later.
    /// </summary>
    internal static bool GuiSangBanChinh(string khoa, string[] tep, TimeSpan cho)
    {
        var ten = Path.Combine(khoa, DateTime.UtcNow.Ticks.ToString("D19") + "-" + Guid.NewGuid().ToString("N"));
        var yeuCau = ten + DUOI_YEU_CAU;
        try
        {
            Directory.CreateDirectory(khoa);
            File.WriteAllLines(ten + ".tmp", tep ?? [], new UTF8Encoding(false));
            // The rename makes the request appear complete or not at all.
            File.Move(ten + ".tmp", yeuCau);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            XoaIm(ten + ".tmp");
            return false;
        }
        var dongHo = Stopwatch.StartNew();
        while (dongHo.Elapsed < cho)
        {
            if (!File.Exists(yeuCau)) return true;
            Thread.Sleep(50);
        }
        // Withdrawn by renaming: if the first copy claimed it meanwhile, the rename finds nothing.
        try
        {
            File.Move(yeuCau, ten + ".huy");
            XoaIm(ten + ".huy");
            return false;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return !File.Exists(yeuCau);
        }
    }

    /// <summary>
    /// The first copy's listener: on a background thread, every 200 ms, takes each request in the
    /// order the requests were written and passes its paths to <paramref name="nhan"/>, until
    /// <paramref name="huy"/> is cancelled.
    /// </summary>
    internal static void NgheBanPhu(string khoa, Action<string[]> nhan, CancellationToken huy)
    {
        var luong = new Thread(() =>
        {
            while (!huy.IsCancellationRequested)
            {
                DocYeuCau(khoa, nhan);
                huy.WaitHandle.WaitOne(200);
            }
        }) { IsBackground = true, Name = "MotBan" };
        luong.Start();
    }

    /// <summary>One pass over the hand-over folder.</summary>
    static void DocYeuCau(string khoa, Action<string[]> nhan)
    {
        string[] cac;
        try { cac = Directory.Exists(khoa) ? Directory.GetFiles(khoa) : []; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return; }
        foreach (var f in cac.OrderBy(x => x, StringComparer.Ordinal))
        {
            if (string.Equals(Path.GetFileName(f), TEP_KHOA, StringComparison.OrdinalIgnoreCase)) continue;
            try
            {
                bool cu = DateTime.UtcNow - File.GetLastWriteTimeUtc(f) > TuoiToiDa;
                if (!f.EndsWith(DUOI_YEU_CAU, StringComparison.Ordinal) || cu)
                {
                    // Leftovers (a withdrawn, half-written or dead launch's request) are cleared once old.
                    if (cu) XoaIm(f);
                    continue;
                }
                // Claimed by renaming, so a sender that withdraws at the same moment cannot also win.
                var daNhan = f + ".nhan";
                File.Move(f, daNhan);
                var tep = File.ReadAllLines(daNhan, Encoding.UTF8).Where(s => s.Length > 0).ToArray();
                XoaIm(daNhan);
                nhan(tep);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
    }

    static bool GiuKhoaFile(string khoa)
    {
        FileStream? fs = null;
        try
        {
            Directory.CreateDirectory(khoa);
            fs = new FileStream(Path.Combine(khoa, TEP_KHOA), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Without the folder nothing can be handed over anyway: run as the first copy.
            fs?.Dispose();
            return true;
        }
        try
        {
            fs.Lock(0, 1);
            _khoaFile?.Dispose();
            _khoaFile = fs;
            return true;
        }
        catch (IOException)
        {
            // Locked by the running first copy.
            fs.Dispose();
            return false;
        }
    }

    static string TenMutex(string khoa)
    {
        using var sha = SHA256.Create();
        var bam = sha.ComputeHash(Encoding.UTF8.GetBytes(Path.GetFullPath(khoa).ToUpperInvariant()));
        return @"Local\MIROVIA-Tune-" + BitConverter.ToString(bam, 0, 8).Replace("-", "");
    }

    static void XoaIm(string f)
    {
        try { File.Delete(f); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}
