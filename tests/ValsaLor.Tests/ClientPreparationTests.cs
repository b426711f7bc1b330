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
        Assert.Equal(Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(client))), result.ClientSha256);
        Assert.NotEmpty(progress.All);
        // The launcher's own checks accept what the helper reported.
        await LauncherProfile.ValidateBackendClientIdentityAsync(result, client);
    }
}
