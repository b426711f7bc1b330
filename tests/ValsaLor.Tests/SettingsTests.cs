/*
 * Uses the isolated profile to check that UiSettings survive Save and Load, and that
 * Social.Restore refuses a session file it cannot read.
 */
namespace ValsaLor.Tests;

public class SettingsTests
{
    [Fact]
    public void Ui_settings_are_saved_and_loaded_back()
    {
        var settings = UiSettings.Load();
        // In the fresh profile, Load must give CloseToTray as true.
        Assert.True(settings.CloseToTray);
        settings.CloseToTray = false;
        settings.TrayHintShown = true;
        settings.ChatCharacter = "guid-7";
        settings.Save();

        var loaded = UiSettings.Load();
        Assert.False(loaded.CloseToTray);
        Assert.True(loaded.TrayHintShown);
        Assert.Equal("guid-7", loaded.ChatCharacter);
    }

    [Fact]
    public void A_session_that_cannot_be_read_back_leaves_the_account_signed_out()
    {
        Assert.False(Social.Restore());
        Directory.CreateDirectory(LauncherProfile.StateRoot);
        // A file of 64 zero bytes that cannot be read back must not restore a session, and Token
        // must stay null.
        File.WriteAllBytes(Path.Combine(LauncherProfile.StateRoot, "account.dat"), new byte[64]);

        Assert.False(Social.Restore());
        Assert.Null(Social.Token);
    }
}
