namespace ValsaLor.Tests;

public class SelectionTests
{
    [Fact]
    public void SelectServer_applies_a_normalized_realmlist_and_refuses_one_with_a_scheme()
    {
        try
        {
            LauncherProfile.SelectServer("  Realm.Example ");
            Assert.Equal("realm.example", LauncherProfile.ServerHost);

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
}
