/*
 * Checks LauncherProfile's server choice, the round trip of a saved selection, and client
 * validation. SelectServer changes static state, so the first test restores the default host in
 * finally. The saved selection lives in the temp state folder that TestSupport sets up through
 * XDG_DATA_HOME.
 */
namespace ValsaLor.Tests;

public class SelectionTests
{
    [Fact]
    public void SelectServer_applies_a_normalized_realmlist_and_refuses_one_with_a_scheme()
    {
        try
        {
            // Spaces around the value are trimmed and the host is lower-cased, so "  Realm.Example
            // " becomes "realm.example".
            LauncherProfile.SelectServer("  Realm.Example ");
            Assert.Equal("realm.example", LauncherProfile.ServerHost);

            // A value with a scheme throws and leaves the host chosen before it in place.
            Assert.Throws<ArgumentException>(() => LauncherProfile.SelectServer("http://other.example"));
            Assert.Equal("realm.example", LauncherProfile.ServerHost);
        }
        finally { LauncherProfile.UseServerHost(LauncherProfile.DefaultServerHost); }
    }

    [Fact]
    public void A_selection_is_saved_and_loaded_back()
    {
        LauncherProfile.SaveSelection("/games/WowB.exe", "/games/Data", "fr", "realm.example");

        Assert.Equal(new LauncherSelection("/games/WowB.exe", "/games/Data", "fr", "realm.example"), LauncherProfile.LoadSavedSelection());
        Assert.Equal("fr", LauncherProfile.InitialLanguageId(LauncherProfile.LoadSavedSelection()));
    }

    [Fact]
    public async Task A_chosen_client_is_checked_by_name_and_build_and_a_Forever_client_gets_its_local_copy()
    {
        var beta = TestSupport.MadeUpInstall();
        Assert.Equal(beta, await LauncherProfile.ValidateClientAsync(beta));

        // A client inside a _forever_ folder must be copied beside itself as
        // WowB-ForeverLocal.exe, with identical bytes. ValidateClientAsync then returns the copy's
        // path instead of the chosen one.
        var forever = Path.Combine(TestSupport.TempDir(), "_forever_", "Wow.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(forever)!);
        File.Copy(beta, forever);
        var local = await LauncherProfile.ValidateClientAsync(forever);
        Assert.Equal(Path.Combine(Path.GetDirectoryName(forever)!, "WowB-ForeverLocal.exe"), local);
        Assert.Equal(File.ReadAllBytes(forever), File.ReadAllBytes(local));

        // Launcher.exe in the install root has the wrong name, and the error must tell the user to
        // choose Wow.exe. A made-up install of another build must also be refused.
        var wrongName = Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(beta))!, "Launcher.exe");
        Assert.Contains("Choose Wow.exe", (await Assert.ThrowsAsync<IOException>(() => LauncherProfile.ValidateClientAsync(wrongName))).Message);
        await Assert.ThrowsAsync<IOException>(() => LauncherProfile.ValidateClientAsync(TestSupport.MadeUpInstall("1.60.1.70170")));
    }
}
