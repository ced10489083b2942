using System.Collections.Concurrent;
using System.Diagnostics;
using BeltaNix.App;
using Xunit;

namespace MiroviaTune.Tests.NenTang;

/// <summary>A second launch hands its files to the running first copy (MotBan).</summary>
public class MotBanTests
{
    static bool ChoDen(Func<bool> xong, int ms = 5000)
    {
        var dh = Stopwatch.StartNew();
        while (!xong() && dh.ElapsedMilliseconds < ms) Thread.Sleep(20);
        return xong();
    }

    // The slot of a settings file is held by the first copy only; requests reach its listener whole
    // and in the order they were written, an empty one too (it only brings the window forward); a
    // request nobody takes in time is withdrawn, and a dead launch's old request is dropped, never opened.
    [Fact]
    public void BanPhu_GiaoTepChoBanChinh()
    {
        using var d = new ThuMucTam();
        var slot = MotBan.Khoa(d["settings.json"]);
        Assert.Equal(d["instance"], slot);
        var chinh = MotBan.GiuBanChinh(slot, out var laChinh);
        var nhan = new ConcurrentQueue<string[]>();
        var huy = new CancellationTokenSource();
        try
        {
            Assert.True(laChinh);
            using (MotBan.GiuBanChinh(slot, out var laChinh2)) Assert.False(laChinh2);

            // Two launches write before the listener runs: the earlier one is opened first.
            var a = Task.Run(() => MotBan.GuiSangBanChinh(slot, ["/x/a.ols", "/x/b ố.bin"], TimeSpan.FromSeconds(10)));
            Assert.True(ChoDen(() => Directory.GetFiles(slot, "*.mo").Length == 1));
            var b = Task.Run(() => MotBan.GuiSangBanChinh(slot, [], TimeSpan.FromSeconds(10)));
            Assert.True(ChoDen(() => Directory.GetFiles(slot, "*.mo").Length == 2));
            // A request left by a launch that died a while ago.
            var chet = Path.Combine(slot, "0000000000000000001-chet.mo");
            File.WriteAllText(chet, "/x/cu.ols");
            File.SetLastWriteTimeUtc(chet, DateTime.UtcNow.AddMinutes(-5));

            MotBan.NgheBanPhu(slot, nhan.Enqueue, huy.Token);
            Assert.True(a.Result);
            Assert.True(b.Result);
            Assert.True(ChoDen(() => !File.Exists(chet)));
            Assert.Equal(new[] { new[] { "/x/a.ols", "/x/b ố.bin" }, Array.Empty<string>() }, nhan.ToArray());

            // The first copy stops answering: the sender gives up and its request is not opened later.
            huy.Cancel();
            Thread.Sleep(300);
            Assert.False(MotBan.GuiSangBanChinh(slot, ["/x/tre.ols"], TimeSpan.FromMilliseconds(400)));
            Assert.Empty(Directory.GetFiles(slot, "*.mo"));
            huy = new CancellationTokenSource();
            MotBan.NgheBanPhu(slot, nhan.Enqueue, huy.Token);
            Thread.Sleep(600);
            Assert.Equal(2, nhan.Count);
        }
        finally
        {
            huy.Cancel();
            if (laChinh) chinh.ReleaseMutex();
            chinh.Dispose();
        }
    }
}
