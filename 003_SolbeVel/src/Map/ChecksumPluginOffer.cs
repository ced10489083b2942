/*
 * Builds the checksum-correction plugin offer for a checked image and downloads the plugin
 * catalog. For maps the report's family to a plugin code, decides whether correction can apply to
 * this image, asks the licence state for that code and picks one message for the user. GetCatalog
 * fetches a small JSON catalog and keeps only the codes in Codes that are marked available. The
 * only thing the two methods share is that list of codes.
 */
using SolbeVel.Cs;
using static SolbeVel.Cs.Router;
using BeltaNix.App;

namespace SolbeVel.Map;

internal sealed record ChecksumCatalog(
    bool CheckoutReady,
    System.Collections.Generic.IReadOnlyCollection<string> Available);

/// <summary>The correction module for a checked image: its code, whether it fits this layout, is registered here or is not bought yet, and the text for the user.</summary>
internal sealed record ChecksumOffer(string? Code, bool Matched, bool Registered, bool ChuaMua, string Detail);

internal static class ChecksumPluginOffer
{
    /// <summary>
    /// GetCatalog keeps only these codes, so any other code in the catalog is dropped.
    /// </summary>
    internal static readonly string[] Codes = ["RC280", "RC289", "RC807", "RC810", "RC824"];
    /// <summary>
    /// Redirects and cookies are off and requests time out after five seconds, so a catalog fetch
    /// can only reach the configured endpoint and cannot hang the offer.
    /// </summary>
    private static readonly HttpClient Client = new(new HttpClientHandler
    {
        AllowAutoRedirect = false,
        UseCookies = false
    })
    { Timeout = TimeSpan.FromSeconds(5) };

    internal static ChecksumOffer For(
        ImgCs report,
        byte[] image,
        byte[] original,
        LoadedImage? source = null)
    {
        var code = GiayPhepApp.PluginChecksum(report.Fam);
        // A family with no plugin code gives an offer whose code is null and whose flags are all
        // false.
        if (code == null)
            return new ChecksumOffer(null, false, false, false,
                "No compatible correction product is available for this ECU variant.");

        // LyDoTat must return null and the report must have no probe. The Cat family then also
        // needs the loaded source's Cat lines to pass CoTheSuaH9, so a Cat report with no source
        // is never matched. Other families use SuaDaKiem on the image and the original bytes.
        bool matched = LyDoTat(report.Fam) == null &&
            report.Probe == null && (report.Fam == Family.Cat
                ? source?.Cat != null && CatFls.CoTheSuaH9(source.Cat.Lines, out _)
                : SuaDaKiem(report.Fam, image, original));
        var q = GiayPhepApp.Hoi("Calculate checksum", code!);
        // The message is chosen in this order: unmatched layout, then registered, then any reason
        // other than "chua-mua-plugin" (which asks for a licence refresh), and only the not-bought
        // case gets the matched-module text. The flags still come from the query, so an unmatched
        // offer can have Registered set.
        string detail = !matched ? "This layout is not supported for correction. Buying " + code +
                " will not enable correction for this image." :
            q.Mo ? code + " is registered on this computer." :
            q.MaLyDo != "chua-mua-plugin" ? "Activate or refresh the licence to verify ownership before buying this plugin." :
            "Matched correction module: " + code + ". Availability is checked on mirovia.com; no ECU data is sent.";
        return new ChecksumOffer(code, matched, q.Mo,
            q.MaLyDo == "chua-mua-plugin", detail);
    }

    internal static async Task<ChecksumCatalog> GetCatalog(CancellationToken cancellation)
    {
        using HttpResponseMessage response = await Client.GetAsync(
            CauHinh.HienTai.DiaChiDanhMucPlugin, cancellation)
            .ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        string json = await response.Content.ReadAsStringAsync(cancellation)
            .ConfigureAwait(false);
        // The limit is checked after the whole body has been read and before parsing.
        if (json.Length > 32768)
            throw new InvalidOperationException(
                "Plugin catalog response is too large.");
        using var body = System.Text.Json.JsonDocument.Parse(json);
        System.Text.Json.JsonElement root = body.RootElement;
        // A missing property or one of the wrong kind makes GetProperty or the getter throw. Only
        // schema 1 is accepted.
        if (root.GetProperty("schema").GetInt32() != 1)
            throw new InvalidOperationException("Unsupported plugin catalog response.");
        var available = root.GetProperty("plugins").EnumerateArray()
            .Where(p => p.GetProperty("available").GetBoolean())
            .Select(p => p.GetProperty("code").GetString())
            .Where(c => c is not null && Codes.Contains(c))
            .ToHashSet(StringComparer.Ordinal);
        return new ChecksumCatalog(root.GetProperty("checkoutReady").GetBoolean(), available!);
    }
}
