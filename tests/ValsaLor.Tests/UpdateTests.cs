/*
 * Covers the launcher's update path. SelfUpdate.OfferFrom picks an offer from a manifest's win
 * entry, and UpdateManifest.DownloadAsync checks size and SHA-256. SelfUpdate.StageAsync unpacks a
 * zip under the state root, and UpdateManifest.Url switches to the staging channel. LocalServer
 * serves the download bytes, and bad-versions.txt in the isolated state folder feeds the offer
 * filter.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ValsaLor.Tests;

public class UpdateTests
{
    private static SelfUpdate.Offer? Offer(string version, string url = "https://update-host.example/launcher/update/ValsaLor-win.zip")
    {
        // The anonymous object is serialized to JSON, so OfferFrom sees a win entry with version,
        // sha256, size, url and notes.
        using var doc = JsonDocument.Parse(JsonSerializer.Serialize(new { win = new { version, sha256 = new string('a', 64), size = 10, url, notes = "Fixes" } }));
        return SelfUpdate.OfferFrom(doc, false);
    }

    [Fact]
    public void An_offer_is_taken_only_when_newer_on_the_update_host_and_not_bad_listed()
    {
        // 9.5.0 is offered with its fields copied over. 1.3.9 is older, and a different host or
        // plain http is refused, so each of those gives null.
        Assert.Equal(new SelfUpdate.Offer("9.5.0", new string('a', 64), 10, "https://update-host.example/launcher/update/ValsaLor-win.zip", "Fixes"), Offer("9.5.0"));
        Assert.Null(Offer("1.3.9"));
        Assert.Null(Offer("9.5.0", "https://elsewhere.example/launcher/update/ValsaLor-win.zip"));
        Assert.Null(Offer("9.5.0", "http://update-host.example/launcher/update/ValsaLor-win.zip"));

        Directory.CreateDirectory(Path.Combine(LauncherProfile.StateRoot, "updates"));
        // A version listed in bad-versions.txt is skipped even though it would otherwise pass.
        File.AppendAllLines(Path.Combine(LauncherProfile.StateRoot, "updates", "bad-versions.txt"), ["9.6.0"]);
        Assert.Null(Offer("9.6.0"));
    }

    /// <summary>
    /// Gives lower-case hex, the form passed to DownloadAsync as the expected hash.
    /// </summary>
    private static string Sha256(byte[] data) => Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();

    [Fact]
    public async Task A_download_is_kept_only_when_its_size_and_hash_match()
    {
        var body = Encoding.UTF8.GetBytes("launcher package bytes");
        var dest = Path.Combine(TestSupport.TempDir(), "package.zip");
        using var server = new LocalServer(body);

        await UpdateManifest.DownloadAsync(server.Url, dest, Sha256(body), body.Length, null);
        Assert.Equal(body, File.ReadAllBytes(dest));

        var other = Path.Combine(TestSupport.TempDir(), "package.zip");
        // Announcing one byte fewer than is served must fail as "larger than announced". A hash of
        // the body without its first byte must fail the checksum. Neither failure may leave the
        // file or its .part behind.
        var longer = await Assert.ThrowsAsync<InvalidDataException>(() => UpdateManifest.DownloadAsync(server.Url, other, Sha256(body), body.Length - 1, null));
        Assert.Contains("larger than announced", longer.Message);
        var altered = await Assert.ThrowsAsync<InvalidDataException>(() => UpdateManifest.DownloadAsync(server.Url, other, Sha256(body[1..]), body.Length, null));
        Assert.Contains("checksum", altered.Message);
        Assert.False(File.Exists(other) || File.Exists(other + ".part"));
    }

    [Fact]
    public async Task Staging_refuses_a_package_with_an_unsafe_path()
    {
        var zip = new MemoryStream();
        // leaveOpen keeps the MemoryStream usable, so ToArray can read it once the archive has
        // been disposed and written out.
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
            using (var entry = new StreamWriter(archive.CreateEntry("../outside.txt").Open()))
                entry.Write("escape");
        var body = zip.ToArray();
        using var server = new LocalServer(body);

        var error = await Assert.ThrowsAsync<InvalidDataException>(() =>
            SelfUpdate.StageAsync(new SelfUpdate.Offer("9.7.0", Sha256(body), body.Length, server.Url), new Progress<double>()));
        Assert.Contains("unsafe path", error.Message);
        Assert.False(File.Exists(Path.Combine(LauncherProfile.StateRoot, "updates", "outside.txt")));
    }

    [Fact]
    public void The_staging_channel_swaps_the_manifest_and_adds_its_query()
    {
        // Setting the channel to staging swaps the launcher manifest for staging.json and appends
        // channel=staging after any query already given.
        Environment.SetEnvironmentVariable("ZENSAZO_UPDATE_CHANNEL", "staging");
        try
        {
            Assert.Equal("https://updates.example/launcher/update/staging.json", UpdateManifest.Url(UpdateManifest.LauncherUrl));
            Assert.Equal("https://updates.example/client-patch.php?build=1&channel=staging", UpdateManifest.Url(UpdateManifest.ClientUrl, "build=1"));
        }
        finally { Environment.SetEnvironmentVariable("ZENSAZO_UPDATE_CHANNEL", null); }
        // Once the variable is cleared, the client URL comes back unchanged.
        Assert.Equal(UpdateManifest.ClientUrl, UpdateManifest.Url(UpdateManifest.ClientUrl));
    }
}
