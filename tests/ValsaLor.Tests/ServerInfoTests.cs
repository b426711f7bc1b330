/*
 * Feeds ServerInfo JSON, either from LocalServer or from a file named by an environment variable,
 * and checks how status and news are read. Status parsing is lenient: odd values become false, 0
 * or empty rather than failing. News reading filters the list, reorders it and trims it.
 */
namespace ValsaLor.Tests;

public class ServerInfoTests
{
    [Fact]
    public async Task The_realm_status_is_read_from_its_endpoint()
    {
        using (var up = new LocalServer("{\"up\":true,\"login\":1,\"world\":\"yes\",\"online\":42,\"uptime_text\":\"3 days\"}"))
            Assert.Equal(new RealmStatus(true, true, true, true, 42, "3 days"), await ServerInfo.GetStatusAsync(up.Url));

        using (var down = new LocalServer("{\"up\":false,\"login\":\"Yes\",\"online\":1.5}"))
            Assert.Equal(new RealmStatus(true, false, false, false, 0, ""), await ServerInfo.GetStatusAsync(down.Url));

        using (var malformed = new LocalServer("<html>maintenance</html>"))
            Assert.False((await ServerInfo.GetStatusAsync(malformed.Url)).Reachable);

        Assert.False((await ServerInfo.GetStatusAsync($"http://127.0.0.1:{LocalServer.FreePort()}/status", quiet: true)).Reachable);
    }

    [Fact]
    public async Task News_skips_bot_and_exp_posts_marks_blue_ones_makes_links_absolute_and_keeps_nine()
    {
        var posts = new List<string>
        {
            "{\"title\":\"Playerbots are here\",\"text\":\"x\"}",
            "{\"title\":\"Weekend\",\"text\":\"Enjoy 2x XP\"}",
            "{\"title\":\"Patch\",\"body\":\"Notes\",\"type\":\"bluepost\",\"url\":\"/news/7\",\"posted\":\"today\",\"author\":\"GM\"}",
            "{\"title\":\"Robots\",\"text\":\"built by robots\",\"link\":\"javascript:alert(1)\"}",
        };
        // Ten more plain posts push the list past nine, so the count check below proves the list
        // is trimmed.
        posts.AddRange(Enumerable.Range(1, 10).Select(i => $"{{\"title\":\"Post {i}\",\"text\":\"t\"}}"));
        var file = Path.Combine(TestSupport.TempDir(), "news.json");
        File.WriteAllText(file, "{\"news\":[" + string.Join(",", posts) + "]}");
        Environment.SetEnvironmentVariable("ZENSAZO_TEST_NEWS", file);
        try
        {
            var news = await ServerInfo.GetNewsAsync();

            Assert.Equal(9, news.Count);
            // The bot post and the XP post are dropped, and the blue post comes first although it
            // was listed third. Its relative url becomes absolute. The javascript: link yields a
            // null Url and the post stays not blue.
            Assert.Equal(["Patch", "Robots"], news.Take(2).Select(n => n.Title));
            Assert.Equal(new NewsItem("Patch", "Notes", true, "http://portal.game-server.example/news/7", "today", "GM", null, null), news[0]);
            Assert.Null(news[1].Url);
            Assert.False(news[1].Blue);
        }
        finally { Environment.SetEnvironmentVariable("ZENSAZO_TEST_NEWS", null); }
    }
}
