namespace ValsaLor;

using System.Net.Http;
using System.Text.Json;
using ValsaLor.Engine;

/// <summary>Reads the server's status (status.php), download entry (launcher-config.php) and news. All are
/// best-effort: short timeouts, and a failed call just leaves the UI in its default state.</summary>
internal static class ServerInfo {
    // Shared by every call here → one keep-alive connection to the server, with a 6s cap
    // so a slow/stalled server can't hang the caller.
    private static readonly HttpClient Http = new HttpClient(new SocketsHttpHandler { UseProxy = true, AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(6) };

    static ServerInfo() {
        Http.DefaultRequestHeaders.UserAgent.ParseAdd("ValsaLor/1.1");
    }

    internal static Task<RealmStatus> GetStatusAsync() => GetStatusAsync("http://portal.game-server.example/status.php");

    internal static async Task<RealmStatus> GetStatusAsync(string url, bool quiet = false) {
        try {
            // The default status URL gets 6s and any other URL 3s. The shared client's 6s timeout
            // applies too, so whichever fires first wins.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(url == "http://portal.game-server.example/status.php" ? 6 : 3));
            var s = await Http.GetStringAsync(url, cts.Token);
            using var j  = JsonDocument.Parse(s);
            var e  = j.RootElement;
            // Missing or wrongly typed fields fall back to false, 0 or "".
            return new RealmStatus(true, B(e, "up"), B(e, "login"), B(e, "world"),
                                   I(e, "online"), S(e, "uptime_text"));
        } catch (Exception ex) {
            if (!quiet) Log.Write("Server status unavailable (" + url + "): " + ex.Message);
            // The first field false means the server was unreachable, as opposed to reachable but
            // reporting down.
            return new RealmStatus(false, false, false, false, 0, "");   // offline / unreachable
        }
    }

    /// <summary>Fetch the client-download link from the server. Returns null when the server has no
    /// "download_url" set (or is unreachable). ALSO reads the server's "server_build" and "server_builds"
    /// (the exe a player needs).</summary>
    internal static async Task<Uri?> GetDownloadUrlAsync() {
        try {
            string s = await Http.GetStringAsync("https://portal.game-server.example/launcher-config.php");
            using var j = JsonDocument.Parse(s);
            if (j.RootElement.ValueKind == JsonValueKind.Object) LauncherProfile.SetServerBuild(S(j.RootElement, "server_build").Trim());
            LauncherProfile.SetServerBuilds(Builds(j.RootElement));
            string raw = j.RootElement.ValueKind == JsonValueKind.Object
                ? S(j.RootElement, "download_url").Trim()
                : "";
            if (raw.Length == 0 || raw.Length > 2048) return null;
            if (!Uri.TryCreate(raw, UriKind.Absolute, out Uri? u)) return null;
            // Only http and https links are returned, so other schemes never reach the caller.
            if (u.Scheme != Uri.UriSchemeHttp && u.Scheme != Uri.UriSchemeHttps) return null;
            if (string.IsNullOrEmpty(u.Host)) return null;
            return u;
        } catch (Exception ex) { Log.Write("Launcher config unavailable: " + ex.Message); return null; }
    }

    static List<string> Builds(JsonElement e) {
        var list = new List<string>();
        // Non-string entries are skipped. A missing or non-array "server_builds" yields an empty
        // list, which is still passed to SetServerBuilds.
        if (e.TryGetProperty("server_builds", out var a) && a.ValueKind == JsonValueKind.Array)
            foreach (var el in a.EnumerateArray())
                if (el.ValueKind == JsonValueKind.String) list.Add(el.GetString() ?? "");
        return list;
    }

    /// <summary>Re-reads ONLY the server build info from launcher-config.php (a small 4s fetch, separate from the
    /// status poll) so the "new build required" banner clears on its own — no relaunch needed once the server's
    /// installed build is the one you have.</summary>
    internal static async Task RefreshServerBuildAsync() {
        try {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(4));
            // Uses a 4s limit, shorter than the client's 6s.
            string s = await Http.GetStringAsync("https://portal.game-server.example/launcher-config.php", cts.Token);
            using var j = JsonDocument.Parse(s);
            if (j.RootElement.ValueKind == JsonValueKind.Object) LauncherProfile.SetServerBuild(S(j.RootElement, "server_build").Trim());
            LauncherProfile.SetServerBuilds(Builds(j.RootElement));
        } catch (Exception ex) { Log.Write("Server build check unavailable: " + ex.Message); }
    }

    /// <summary>The admin-managed NEWS: [{"title":"…","text":"…","blue":true,"url":"/x"}].
    /// "blue" marks an important post. Posts about bots or EXP promotions are skipped.
    /// Best-effort: empty on failure, at most 9 items.</summary>
    internal static async Task<List<NewsItem>> GetNewsAsync() {
        var outList = new List<NewsItem>();
        try {
            string? test = Environment.GetEnvironmentVariable("ZENSAZO_TEST_NEWS");
            // The test file is used only when the variable is set and the file exists; otherwise
            // the news comes from the server.
            string s = !string.IsNullOrEmpty(test) && File.Exists(test)
                ? await File.ReadAllTextAsync(test)
                : await Http.GetStringAsync("https://portal.game-server.example/launcher-news.php");
            using var j = JsonDocument.Parse(s);
            // An object root without "news", or a root that is neither object nor array, throws
            // here. The catch then returns an empty list.
            var arr = j.RootElement.ValueKind == JsonValueKind.Array ? j.RootElement : j.RootElement.GetProperty("news");
            foreach (var n in arr.EnumerateArray()) {
                string title = S(n, "title"), text = S(n, "text");
                if (text.Length == 0) text = S(n, "body");
                // Word boundaries make this match "bot", "bots", "playerbot" and "playbots" but
                // not "robot".
                if (System.Text.RegularExpressions.Regex.IsMatch(title + " " + text,
                        @"\b(play(er)?)?bots?\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase)) continue;              // skip any post about bots
                // Matches "2x exp", "1.5 x xp", "double exp" and "bonus experience". The last
                // alternative also drops any post containing a bare multiplier like "10x".
                if (System.Text.RegularExpressions.Regex.IsMatch(title + " " + text,
                        @"\b\d+(\.\d+)?\s*x\s*(xp|exp|experience)\b|\b(double|triple|bonus)\s+(xp|exp|experience)\b|\b\d+x\b",
                        System.Text.RegularExpressions.RegexOptions.IgnoreCase)) continue; // skip EXP promos
                bool blue = B(n, "blue") || B(n, "blue_post") || B(n, "bluepost");
                // A tag field containing "blue" anywhere, e.g. "type":"bluepost", also marks the
                // post as important.
                foreach (var tagKey in new[] { "type", "style", "kind", "variant", "class" })
                    if (S(n, tagKey).Contains("blue", StringComparison.OrdinalIgnoreCase)) blue = true;
                string? url = null;
                foreach (var urlKey in new[] { "url", "link", "href" }) {
                    string candidate = S(n, urlKey).Trim();
                    if (candidate.Length == 0) continue;
                    if (candidate.StartsWith("/")) candidate = "http://portal.game-server.example" + candidate;
                    if (Uri.TryCreate(candidate, UriKind.Absolute, out var u) &&
                        (u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeHttps)) {
                        url = u.ToString();
                        break;
                    }
                }
                string dateInfo = S(n, "date");
                if (dateInfo.Length == 0) dateInfo = S(n, "posted");
                string author = S(n, "author");
                string? postImage = SiteImage(S(n, "image"));
                string? headerPic = SiteImage(S(n, "hero"));
                // Posts with neither title nor text are dropped. Skipped posts don't count toward
                // the 9-item cap.
                if (title.Length + text.Length > 0) outList.Add(new NewsItem(title, text, blue, url, dateInfo, author, postImage, headerPic));
                if (outList.Count >= 9) break;
            }
        } catch (Exception ex) { Log.Write("News unavailable: " + ex.Message); }
        return outList;
    }

    /// <summary>Only images served by the server's news-image endpoint are accepted.</summary>
    static string? SiteImage(string u) =>
        u.StartsWith("https://portal.game-server.example/launcher-news-img.php?", StringComparison.Ordinal)
        && Uri.TryCreate(u, UriKind.Absolute, out _) ? u : null;

    /// <summary>
    /// True for JSON true, any nonzero number, or the exact strings "1", "true" or "yes". The
    /// string match is case-sensitive, so "Yes" or "TRUE" reads as false.
    /// </summary>
    static bool   B(JsonElement e, string k) => e.TryGetProperty(k, out var v) &&
        (v.ValueKind == JsonValueKind.True ||
         (v.ValueKind == JsonValueKind.Number && v.GetDouble() != 0) ||
         (v.ValueKind == JsonValueKind.String && v.GetString() is "1" or "true" or "yes"));
    /// <summary>
    /// Returns 0 when the key is missing, isn't a number, or doesn't fit an int, such as 1.5 or
    /// 3000000000.
    /// </summary>
    static int    I(JsonElement e, string k) => e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var i) ? i : 0;
    static string S(JsonElement e, string k) => e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
}

/// <summary>Reachable is false when the status could not be read at all.</summary>
internal sealed record RealmStatus(bool Reachable, bool Up, bool Login, bool World, int Online, string UptimeText);
internal sealed record NewsItem(string Title, string Text, bool Blue, string? Url, string Date, string Author, string? Image, string? Hero);
internal sealed record SocialChar(string Guid, string Name, int Level, int Class, int Race, string Faction);
internal sealed record Friend(string Guid, string Name, int Level, int Class, int Race, string Status, string Zone, long LastSeen);
internal sealed record ChatMsg(long Id, string From, string To, string FromName, string ToName, int FromClass, int ToClass, string Text, long Time, bool Mine);
