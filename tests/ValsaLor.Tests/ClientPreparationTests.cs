/*
 * Drives ClientPreparation.RunAsync in its "inspect" and "prepare" modes against installs built by
 * TestSupport.MadeUpInstall. StandInPackage places the setup helper that RunAsync starts, and
 * removes it when the test ends. The results are handed to LauncherProfile's launch checks, so
 * each test ties the helper's report to what the launcher accepts. GameRepair is then checked
 * against the state that a prepare leaves behind.
 */
using System.Security.Cryptography;

namespace ValsaLor.Tests;

public class ClientPreparationTests
{
    [Fact]
    public async Task Inspect_runs_the_setup_helper_and_returns_the_clients_build_size_and_hash()
    {
        var client = TestSupport.MadeUpInstall();
        var progress = new Lines();
        using var package = new StandInPackage();

        var result = await ClientPreparation.RunAsync("inspect", client, default, progress, ClientLocator.DataRootFor(client));

        Assert.True(result.Ok);
        Assert.False(result.Prepared);
        Assert.Equal("1.60.1.70500", result.Build);
        Assert.Equal(new FileInfo(client).Length, result.ClientSize);
        // Convert.ToHexString gives upper-case hex, so the reported hash must use exactly that
        // case to match.
        Assert.Equal(Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(client))), result.ClientSha256);
        Assert.NotEmpty(progress.All);
        // The launcher's own checks accept what the helper reported.
        await LauncherProfile.ValidateBackendClientIdentityAsync(result, client);
    }

    [Fact]
    public async Task Prepare_builds_a_profile_that_passes_the_launch_checks_until_a_config_changes()
    {
        var client = TestSupport.MadeUpInstall();
        var dataRoot = ClientLocator.DataRootFor(client);
        var progress = new Lines();
        using var package = new StandInPackage();

        var result = await ClientPreparation.RunAsync("prepare", client, default, progress, dataRoot);

        Assert.True(result.Prepared);
        await LauncherProfile.ValidatePreparedLaunchAsync(result, client);
        // A prepare must report its linking step through the IProgress it is given, as a line
        // starting "Linking game data".
        Assert.Contains(progress.All, line => line.StartsWith("Linking game data"));
        // Inspect reports the prepared profile from its receipt.
        Assert.Equal(result.ProfileRoot, (await ClientPreparation.RunAsync("inspect", client, default, progress, dataRoot)).ProfileRoot);

        var gameFolder = Path.GetDirectoryName(client)!;
        // EnsurePortal writes WTF/Config.wtf in the client's own folder. Language "de" must come
        // out as textLocale deDE, and the portal line must be the last line, ending in CRLF.
        LauncherProfile.EnsurePortal(gameFolder, result, "de");
        var config = File.ReadAllText(Path.Combine(gameFolder, "WTF", "Config.wtf"));
        Assert.Contains("SET textLocale \"deDE\"", config);
        Assert.EndsWith("SET portal \"" + LauncherProfile.Portal + "\"\r\n", config);

        var key = result.PrivateBuildConfigKey;
        // The appended text lands at the path ConfigPath builds from the key's first two and next
        // two characters. Changing that file must make the launch check throw an IOException whose
        // Data holds RequiredGameChangeMarker.
        File.AppendAllText(TestSupport.ConfigPath(Path.Combine(result.ProfileRoot!, "Data"), key), "changed\n");
        var error = await Assert.ThrowsAsync<IOException>(() => LauncherProfile.ValidatePreparedLaunchAsync(result, client));
        Assert.True(error.Data.Contains(LauncherProfile.RequiredGameChangeMarker));
    }

    [Fact]
    public async Task Stale_receipts_without_their_prepared_data_are_found_and_cleared()
    {
        var client = TestSupport.MadeUpInstall();
        var dataRoot = ClientLocator.DataRootFor(client);
        using (new StandInPackage())
            await ClientPreparation.RunAsync("prepare", client, default, new Lines(), dataRoot);
        Assert.Null(GameRepair.StaleReason(client, dataRoot));
        var derived = Path.Combine(LauncherProfile.StateRoot, "derived-builds");
        // Single() also requires that the install holds exactly one data.* file, the data.000 that
        // MadeUpInstall writes.
        var linkedData = Directory.GetFiles(dataRoot, "data.*", SearchOption.AllDirectories).Single();

        // Deleting derived-builds under the state root turns a fresh prepare, which has no stale
        // reason, into one whose prepared data is missing.
        Directory.Delete(derived, true);
        Assert.Equal("the prepared game data is missing", GameRepair.StaleReason(client, dataRoot));

        var log = new List<string>();
        // Clear must report 2 for this state and log through the callback. Afterwards there is no
        // stale reason and the profiles folder is empty.
        Assert.Equal(2, GameRepair.Clear(client, dataRoot, log.Add));
        Assert.Null(GameRepair.StaleReason(client, dataRoot));
        Assert.Empty(Directory.GetDirectories(Path.Combine(LauncherProfile.StateRoot, "profiles")));
        // The profile's links go, the game and its data stay.
        Assert.True(File.Exists(client) && File.Exists(linkedData));
    }
}
