namespace Launcher;

using System.Net.Http;
using System.Text.Json;

public sealed record Feed(ServerState Status, IReadOnlyList<FeedItem> News);

public static class NewsFeed
{
    // The launcher's own endpoint — one request gives us both server status
    // and the news, ready to display.
    public static readonly Uri Url = new("https://privitra.example/launcher/feed");
    const string Site = "https://privitra.example";

    /// An article's page on the website.
    public static Uri ArticleUrl(int id) => new($"{Site}/news/{id}");

    /// Fetch the feed. The caller supplies the CancellationToken.
    public static async Task<Feed> GetAsync(HttpClient http, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, Url);
        req.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
        using var resp = await http.SendAsync(req, ct);
        // A non-success status throws HttpRequestException before any parsing happens.
        resp.EnsureSuccessStatusCode();
        return Parse(await resp.Content.ReadAsStringAsync(ct));
    }

    /// Every field is optional and type-checked — a renamed, removed or
    /// wrongly typed field falls back to a sensible default.
    public static Feed Parse(string json)
    {
        // Only fields are tolerated: text that is not valid JSON still throws JsonException.
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;

        // The match ignores case. An absent or non-string status is null, which falls to Unknown.
        var status = Str(root, "status")?.ToLowerInvariant() switch
        {
            "online" => ServerState.Online,
            "maintenance" => ServerState.Maintenance,
            "offline" => ServerState.Offline,
            _ => ServerState.Unknown,
        };

        var items = new List<FeedItem>();
        // A missing or non-array "news" gives an empty list rather than an error.
        if (root.TryGetProperty("news", out var arr) && arr.ValueKind == JsonValueKind.Array)
            foreach (var a in arr.EnumerateArray())
            {
                // An item without a positive id has nowhere to link to, so drop it.
                if (!a.TryGetProperty("id", out var idEl) ||
                    idEl.ValueKind != JsonValueKind.Number ||
                    !idEl.TryGetInt32(out var id) || id <= 0) continue;
                // Items keep the feed's order. Strings come from GetString, so they outlive the
                // disposed document.
                items.Add(new FeedItem(
                    id,
                    Str(a, "title") ?? "",
                    Str(a, "type") ?? "",
                    // #RRGGBB or the default — never an arbitrary string.
                    Str(a, "color") is { Length: 7 } c && c[0] == '#' && c.Skip(1).All(Uri.IsHexDigit)
                        ? c : "#E2B65C",
                    DateTime.TryParse(Str(a, "date"),
                        null,
                        System.Globalization.DateTimeStyles.RoundtripKind, out var d)
                        ? d : null,
                    Str(a, "preview") ?? "",
                    // Accept https only, a bad URL means no image.
                    Uri.TryCreate(Str(a, "image"), UriKind.Absolute, out var img) && img.Scheme == Uri.UriSchemeHttps
                        ? img : null));
            }
        return new Feed(status, items);
    }

    // A string property that may be absent or a different type — never throws.
    static string? Str(JsonElement e, string name) =>
        e.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() : null;
}
