// Stand-in for the maker's plug-in catalog server (its web shop), which cannot be had here: a small
// HTTP server on this machine that serves the catalog at the address of the setting
// CauHinh.DiaChiDanhMucPlugin. It lists the correction modules the program knows
// (ChecksumPluginOffer.Codes) with buying closed: like any purchase stand-in, nothing is bought here.
using System.Net;
using System.Text;
using System.Text.Json;

namespace SolbeVel.Map;

internal static class MayChuDanhMucPlugin
{
    static HttpListener? _nghe;

    /// <summary>Serves the catalog at <paramref name="diaChi"/> when that names this machine; else does nothing.</summary>
    internal static void BatDau(string diaChi)
    {
        if (_nghe != null || !Uri.TryCreate(diaChi, UriKind.Absolute, out var u) || !u.IsLoopback) return;
        var nghe = new HttpListener();
        nghe.Prefixes.Add(u.GetLeftPart(UriPartial.Authority) + "/");
        try { nghe.Start(); }
        catch (Exception e) when (e is HttpListenerException or System.Net.Sockets.SocketException) { return; } // the port is taken: another copy serves it
        _nghe = nghe;
        _ = Task.Run(async () =>
        {
            while (nghe.IsListening)
            {
                HttpListenerContext c;
                try { c = await nghe.GetContextAsync().ConfigureAwait(false); }
                catch (Exception e) when (e is HttpListenerException or ObjectDisposedException) { return; }
                TraLoi(c, u.AbsolutePath);
            }
        });
    }

    static void TraLoi(HttpListenerContext c, string duong)
    {
        using var tra = c.Response;
        if (c.Request.HttpMethod != "GET" || c.Request.Url!.AbsolutePath.TrimEnd('/') != duong.TrimEnd('/'))
        {
            tra.StatusCode = 404;
            return;
        }
        byte[] noi = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new
        {
            schema = 1,
            checkoutReady = false,
            plugins = ChecksumPluginOffer.Codes.Select(ma => new { code = ma, available = true }),
        }));
        tra.ContentType = "application/json";
        tra.ContentLength64 = noi.Length;
        tra.OutputStream.Write(noi, 0, noi.Length);
    }
}
