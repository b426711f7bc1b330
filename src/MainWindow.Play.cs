using System.Diagnostics;
using ValsaLor.Engine;

namespace ValsaLor;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms.Integration;
using System.Windows.Interop;

/// <summary>
/// The play column: game, language and realm, then PLAY, which prepares the private
/// profile through the setup helper and starts the client from it.
/// </summary>
internal sealed partial class MainWindow
{
    private readonly GoldButton playButton = new() { Text = "PLAY" };
    private readonly TextBox clientBox = new() { IsReadOnly = true };
    private readonly ComboBox languageBox = new() { ItemsSource = LauncherProfile.GameLanguages };
    private readonly ComboBox realmBox = new() { ItemsSource = Realms.All };
    private readonly TextBox realmlistBox = new();
    private readonly TextBlock playStatus = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
    private readonly StackPanel installPanel = new() { Visibility = Visibility.Collapsed };
    private readonly TextBlock installText = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 6) };
    private readonly Button installButton = new() { Padding = new Thickness(10, 3, 10, 3) };
    private readonly Button downloadButton = new() { Content = "Download the game", Padding = new Thickness(10, 3, 10, 3), Margin = new Thickness(0, 6, 0, 0), Visibility = Visibility.Collapsed };
    private string? client, dataRoot;
    private Uri? downloadUrl;
    private CancellationTokenSource? preparing;
    // Set while the code itself changes a list, so its handlers do not act on it.
    private bool restoring;
    private int pulseTick;
    private bool clientsRunning;

    private string? LanguageId => (languageBox.SelectedItem as GameLanguage)?.Id;

    private void BuildPlay()
    {
        left.Children.Add(Caption("Game"));
        left.Children.Add(Row(clientBox, ActionButton("Browse…", Browse)));
        left.Children.Add(Caption("Game language"));
        left.Children.Add(languageBox);
        left.Children.Add(Caption("Realm"));
        left.Children.Add(realmBox);
        left.Children.Add(Row(realmlistBox, ActionButton("Apply", () => ApplyRealmlist(realmlistBox.Text))));
        installButton.Click += async (_, _) => await InstallAsync();
        downloadButton.Click += (_, _) => OpenLink(downloadUrl);
        installPanel.Children.Add(installText);
        installPanel.Children.Add(installButton);
        installPanel.Children.Add(downloadButton);
        installPanel.Margin = new Thickness(0, 12, 0, 0);
        left.Children.Add(installPanel);
        left.Children.Add(new WindowsFormsHost { Child = playButton, Height = 96, Margin = new Thickness(0, 16, 0, 0), Background = Paint(Brand.Night) });
        left.Children.Add(playStatus);
        realmlistBox.Margin = new Thickness(0, 6, 0, 0);

        playButton.Click += async (_, _) => await PlayAsync();
        languageBox.SelectionChanged += (_, e) => LanguageChanged(e);
        realmBox.SelectionChanged += (_, _) =>
        {
            if (!restoring && realmBox.SelectedItem is RealmDef realm) ApplyRealmlist(realm.Host);
        };

        var saved = LauncherProfile.LoadSavedSelection();
        restoring = true;
        languageBox.SelectedItem = LauncherProfile.GameLanguageById(LauncherProfile.InitialLanguageId(saved));
        restoring = false;
        var packaged = LauncherProfile.Asset(LauncherProfile.ServerHostFile);
        ApplyRealmlist(LauncherProfile.InitialRealmlist(saved.Server ?? "", File.Exists(packaged) ? File.ReadAllText(packaged).Trim() : null) ?? Realms.Live.Host);
        SetClient(ClientLocator.Find());
    }

    private void SetClient(string? path)
    {
        client = path;
        dataRoot = path == null ? null : ClientLocator.DataRootFor(path);
        clientBox.Text = path ?? "No game found";
        installPanel.Visibility = Visibility.Collapsed;
        if (path == null) _ = OfferInstallAsync();
    }

    private void SaveSelection()
    {
        if (client != null && dataRoot != null)
            LauncherProfile.SaveSelection(client, dataRoot, LanguageId, LauncherProfile.ServerHost);
    }

    private async void Browse()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Choose WowB.exe in _classic_beta_ or Wow.exe in _forever_",
            Filter = "WoW game|WowB.exe;Wow.exe;WowB-ForeverLocal.exe|Programs|*.exe",
        };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            SetClient(await LauncherProfile.ValidateClientAsync(dialog.FileName));
            SaveSelection();
            Status("Game selected.");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Report(ex); }
    }

    /// <summary>While a client runs, its Config.wtf must already carry the new language.</summary>
    private void LanguageChanged(SelectionChangedEventArgs e)
    {
        if (restoring || languageBox.SelectedItem is not GameLanguage language) return;
        if (client != null && RunningBetaClients.Count() > 0)
        {
            try { RunningClientSettings.ValidateLanguage(Path.GetDirectoryName(client)!, language.Locale); }
            catch (IOException ex)
            {
                Report(ex);
                restoring = true;
                languageBox.SelectedItem = e.RemovedItems.Count > 0 ? e.RemovedItems[0] : null;
                restoring = false;
                return;
            }
        }
        SaveSelection();
    }

    /// <summary>Applies a realmlist and shows the realm it belongs to, if it is one of ours.</summary>
    private void ApplyRealmlist(string realmlist)
    {
        try { LauncherProfile.SelectServer(realmlist); }
        catch (ArgumentException ex) { Status(ex.Message); return; }
        realmlistBox.Text = LauncherProfile.ServerHost;
        restoring = true;
        realmBox.SelectedItem = Realms.All.FirstOrDefault(realm => realm.Host == LauncherProfile.ServerHost);
        restoring = false;
        SaveSelection();
    }

    /// <summary>The tray's Play and --autoplay: that realm, or the current one, then Play.</summary>
    private async Task PlayRealmAsync(string? realmId)
    {
        if (Realms.ById(realmId) is { } realm) ApplyRealmlist(realm.Host);
        await PlayAsync();
    }

    private async Task PlayAsync()
    {
        // While the game is being prepared the button cancels.
        if (preparing != null) { preparing.Cancel(); return; }
        if (client == null || dataRoot == null) { await OfferInstallAsync(); return; }
        preparing = new CancellationTokenSource();
        playButton.Text = "CANCEL";
        try
        {
            Status("Checking the launcher and the game…");
            LauncherProfile.ValidatePackage();
            var identity = await LauncherProfile.ReadClientIdentityAsync(client);
            if (!LauncherProfile.AcceptsBuild(identity.Build))
            {
                updatingBuild = identity.Build;
                Status(LauncherProfile.UpdatingMessage(identity.Build));
                return;
            }
            LauncherProfile.UseClientBuild(identity.Build);
            if (GameRepair.StaleReason(client, dataRoot) is { } stale &&
                NoticeDialog.Ask(DialogOwner, "Repair game data", "The launcher found that " + stale + ". Clear the prepared game data so it is made again?", "Repair"))
                GameRepair.Clear(client, dataRoot, Log.Write);

            BackendResult result;
            try
            {
                result = await ClientPreparation.RunAsync("prepare", client, preparing.Token, new Progress<string>(Status), dataRoot);
                Diagnostics.LastPrepareResult = result.Ok ? "prepared " + result.Build + " (" + result.ProfileMode + ")" : "failed: " + result.Error;
            }
            catch (Exception ex)
            {
                Diagnostics.LastPrepareResult = (ex is OperationCanceledException ? "cancelled: " : "failed: ") + ex.Message;
                throw;
            }
            if (!result.Ok) throw new IOException(result.Error ?? "The game could not be prepared.");
            await LauncherProfile.ValidatePreparedLaunchAsync(result, client);

            var gameFolder = Path.GetDirectoryName(client)!;
            if (RunningBetaClients.Count() > 0)
            {
                // A running client rewrites Config.wtf when it exits, so it must already be right.
                RunningClientSettings.ValidateLanguage(gameFolder, LauncherProfile.GameLanguageById(LanguageId).Locale);
                if (!RunningClientSettings.IsPortalReady(File.ReadAllText(Path.Combine(gameFolder, "WTF", "Config.wtf"))))
                    throw new IOException("Close all WoW Beta clients so the launcher can set the realm, then click Play again.");
            }
            else LauncherProfile.EnsurePortal(gameFolder, result, LanguageId);
            var cache = GameCache.ClearBeforeLaunch(client, () => RunningBetaClients.Count() > 0);
            Log.Write("Game cache: " + (cache.SkippedBecauseRunning ? "kept, the game is running" : cache.FilesDeleted + " files cleared") + ".");

            Process.Start(new ProcessStartInfo(result.LaunchPath!) { WorkingDirectory = result.WorkingDirectory!, UseShellExecute = false })?.Dispose();
            Log.Write("Started " + result.LaunchPath + " (" + result.Build + ", " + LauncherProfile.ServerHost + ").");
            Status("The game is starting.");
        }
        catch (OperationCanceledException) { Status("Preparing the game was cancelled."); }
        catch (Exception ex) { Report(ex); }
        finally
        {
            preparing.Dispose();
            preparing = null;
            playButton.Text = "PLAY";
        }
    }

    /// <summary>No game yet: say what is missing and offer Battle.net and the server's download.</summary>
    private async Task OfferInstallAsync()
    {
        if (GameInstall.ForeverReady(out var exe, out var why) && exe != null)
        {
            try
            {
                SetClient(await LauncherProfile.ValidateClientAsync(exe));
                SaveSelection();
                return;
            }
            catch (IOException ex) { why = ex.Message; }
        }
        installText.Text = why;
        installButton.Content = GameInstall.BattleNetExe() == null ? "Install Battle.net" : "Install WoW Forever";
        installPanel.Visibility = Visibility.Visible;
        if (probe) return;
        downloadUrl = await ServerInfo.GetDownloadUrlAsync();
        downloadButton.Visibility = downloadUrl != null ? Visibility.Visible : Visibility.Collapsed;
    }

    private async Task InstallAsync()
    {
        try { installText.Text = GameInstall.BattleNetExe() == null ? await GameInstall.InstallBattleNetAsync() : GameInstall.Start(); }
        catch (Exception ex) { Report(ex); }
    }

    private static void OpenLink(Uri? url)
    {
        if (url == null) return;
        try { Process.Start(new ProcessStartInfo(url.ToString()) { UseShellExecute = true })?.Dispose(); }
        catch (Exception ex) { Log.Write("Could not open " + url + ": " + ex.Message); }
    }

    private void Status(string text) => playStatus.Text = text;

    /// <summary>Shows a failure in the window and logs it; a required game change says so.</summary>
    private void Report(Exception ex)
    {
        Log.Write("Play: " + ex);
        Status(ex.Data.Contains(LauncherProfile.RequiredGameChangeMarker)
            ? "The game files need a change before Zensazo can start: " + ex.Message
            : ex.Message);
    }

    /// <summary>PLAY pulses while a client runs; the process list is read once a second.</summary>
    private void StartPulse()
    {
        var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(40) };
        timer.Tick += (_, _) =>
        {
            bool was = clientsRunning;
            if (pulseTick++ % 25 == 0) clientsRunning = RunningBetaClients.Count() > 0;
            if (!clientsRunning && !was) return;
            playButton.SetPulse(clientsRunning ? (float)(0.5 + 0.5 * Math.Sin(pulseTick * 0.16)) : 0f);
            playButton.Invalidate();
        };
        timer.Start();
    }

    private System.Windows.Forms.IWin32Window DialogOwner => new Win32Owner(new WindowInteropHelper(this).Handle);

    private sealed record Win32Owner(IntPtr Handle) : System.Windows.Forms.IWin32Window;
}
