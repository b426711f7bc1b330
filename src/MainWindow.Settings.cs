using System.Diagnostics;
using ValsaLor.Engine;

namespace ValsaLor;

using System.Windows;
using System.Windows.Controls;

/// <summary>
/// The settings tab: tray and autostart, launcher updates and diagnostics.
/// </summary>
internal sealed partial class MainWindow
{
    private readonly TabItem settingsTab = new() { Header = "Settings" };
    private readonly TextBlock updateText = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 6) };
    private readonly TextBlock diagnosticsText = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };
    // Offers the player turned down are not put again in this session.
    private readonly HashSet<string> declinedUpdates = new();
    private bool quitting, updating;

    private void BuildSettings()
    {
        var closeToTray = new CheckBox { Content = "Closing the window keeps ValsaLor in the tray", IsChecked = ui.CloseToTray, Foreground = Foreground };
        closeToTray.Click += (_, _) => { ui.CloseToTray = closeToTray.IsChecked == true; ui.Save(); };
        var startWithWindows = new CheckBox { Content = "Start with Windows (in the tray)", IsChecked = UiSettings.StartWithWindowsRegistered(), Foreground = Foreground, Margin = new Thickness(0, 6, 0, 0) };
        startWithWindows.Click += (_, _) =>
        {
            ui.StartWithWindows = startWithWindows.IsChecked == true;
            UiSettings.ApplyStartWithWindows(ui.StartWithWindows);
            ui.Save();
        };
        updateText.Text = "ValsaLor " + LauncherProfile.LauncherVersion;

        var page = new StackPanel { Margin = new Thickness(12) };
        page.Children.Add(Caption("Window"));
        page.Children.Add(closeToTray);
        page.Children.Add(startWithWindows);
        page.Children.Add(Caption("Launcher"));
        page.Children.Add(updateText);
        page.Children.Add(Caption("Diagnostics"));
        var buttons = new StackPanel { Orientation = Orientation.Horizontal };
        var send = ActionButton("Send diagnostics now", () =>
        {
            Diagnostics.Fire("manual");
            diagnosticsText.Text = "Diagnostics are on their way to the Zensazo team.";
        });
        send.Margin = new Thickness(0);
        buttons.Children.Add(send);
        buttons.Children.Add(ActionButton("Open the log", OpenLog));
        page.Children.Add(buttons);
        page.Children.Add(diagnosticsText);
        settingsTab.Content = page;
        tabs.Items.Add(settingsTab);

        Closing += (_, e) =>
        {
            if (quitting || tray == null || !ui.CloseToTray) return;
            e.Cancel = true;
            Hide();
            if (ui.TrayHintShown) return;
            tray.Notify("ValsaLor is still running", "Closing the window keeps the launcher in the tray. Use Quit in its menu to end it, or change this in Settings.");
            ui.TrayHintShown = true;
            ui.Save();
        };
    }

    /// <summary>The update steps at start, the daily diagnostics, then an update poll every 30 minutes.</summary>
    private void StartMaintenance()
    {
        _ = Task.Run(SelfUpdate.CleanUp);
        Diagnostics.DailyIfDue();
        if (UpdatedFrom != null)
        {
            SelfUpdate.MarkStarted();
            Status("ValsaLor was updated from " + UpdatedFrom + " to " + LauncherProfile.LauncherVersion + ".");
        }
        else if (UpdateFailed != null)
            Status("The update to ValsaLor " + UpdateFailed + " did not start, so " + LauncherProfile.LauncherVersion + " stays.");
        _ = PollUpdateAsync();
        var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMinutes(30) };
        timer.Tick += async (_, _) => await PollUpdateAsync();
        timer.Start();
    }

    private async Task PollUpdateAsync()
    {
        if (updating) return;
        updating = true;
        try
        {
            var offer = await SelfUpdate.PollAsync();
            if (offer == null || !declinedUpdates.Add(offer.Version)) return;
            var notes = offer.Notes.Length > 0 ? "\n\n" + offer.Notes : "";
            if (!NoticeDialog.Ask(DialogOwner, "Launcher update", "ValsaLor " + offer.Version + " is ready (you have " + LauncherProfile.LauncherVersion + ")." + notes, "Update now", "Later"))
                return;
            var staged = await SelfUpdate.StageAsync(offer, new Progress<double>(p => updateText.Text = "Downloading ValsaLor " + offer.Version + ": " + p.ToString("P0")));
            updateText.Text = "Starting ValsaLor " + offer.Version + "…";
            if (await SelfUpdate.HandoverAsync(staged, offer.Version)) Quit();
            else updateText.Text = "ValsaLor " + offer.Version + " could not start; " + LauncherProfile.LauncherVersion + " stays.";
        }
        catch (Exception ex)
        {
            Log.Write("Launcher update: " + ex.Message);
            updateText.Text = "The launcher update failed: " + ex.Message;
        }
        finally { updating = false; }
    }

    private void OpenLog()
    {
        // The file exists once something was written to it.
        Log.Write("Log opened from the launcher.");
        try { Process.Start(new ProcessStartInfo(Log.FilePath) { UseShellExecute = true })?.Dispose(); }
        catch (Exception ex) { diagnosticsText.Text = "The log is in " + Log.FilePath + " (" + ex.Message + ")."; }
    }
}
