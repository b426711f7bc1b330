using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using ValsaLor.Engine;
using ZipArchive = System.IO.Compression.ZipArchive;
using ZipArchiveMode = System.IO.Compression.ZipArchiveMode;
using ZipFile = System.IO.Compression.ZipFile;

namespace ValsaLor;

static class Program
{
    [STAThread]
    static int Main(string[] args)
    {
        // Runs first, so the update helper and the check mode get the same switches as the UI.
        WinePlatform.ApplyCompatSwitches();

        // `--apply-update <dir> <parent-pid> <zip> <newexe> <expected-sha256>` —
        // the replace helper. Runs after the launcher that spawned it has exited,
        // unpacks the verified package over the install folder, relaunches the
        // new build, and exits. No window, no mutex, no other side work.
        if (args.Length >= 6 && args[0] == "--apply-update")
        {
            // The folder is normalized to a full path without a trailing separator. args[2] must
            // be the numeric parent process id.
            string dir = Path.GetFullPath(args[1]);
            return SelfUpdate.Apply(
                dir.TrimEnd(Path.DirectorySeparatorChar),
                int.Parse(args[2]),
                args[3], args[4], args[5]);
        }

        // The check runs before UI setup and the mutex, so it works while a launcher is already
        // open. It returns 0 when every step passed and 2 otherwise.
        if (args.Length >= 2 && args[0] == "--check")
            return Check(args[1], args.Length > 2 && args[2] == "beta");

        ApplicationConfiguration.Initialize();

        // Catch anything the per-event handlers miss, log it locally and send it
        // to the reports service. The payload is the crash site and the exception.
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            // A failure while logging or reporting must not replace the original crash.
            try
            {
                string site = CrashSite.Describe(e.ExceptionObject as Exception);
                Log.Write("Crash at " + site + ": " + e.ExceptionObject);
                Diagnostics.SendNow("crash", "at " + site + Environment.NewLine + e.ExceptionObject);
            }
            catch (Exception) { }
        };
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            try { Log.Write("Background error: " + e.Exception); } catch (Exception) { }
            // Marking the exception observed keeps a faulted background task from being escalated.
            e.SetObserved();
        };

        // These arguments come from scripts, autostart or an update relaunch, never from opening a
        // file, so the zip guard is skipped for them.
        bool backgroundLaunch = args.Length >= 1 && (args[0] == "--snapshot" || args[0] == "--fps" || args[0] == "--updated-from" || args[0] == "--update-failed" || args[0] == "--tray" || args[0] == "--autoplay");

        // A double-clicked .zip must never become a second launcher instance;
        // the guard handles it before the single-instance mutex.
        if (!backgroundLaunch)
        {
            try
            {
                if (ZipRunGuard.Handle()) return 0;
            }
            catch (Exception e) { Log.Write("Zip check: " + e.Message); }
        }

        // The mutex is requested as owned; first is false when another instance in this session
        // holds the name.
        var mutex = new Mutex(true, @"Local\ValsaLor", out bool first);

        try
        {
            // Named event a second launch sets to bring the running window forward.
            using var showSignal = new EventWaitHandle(false, EventResetMode.AutoReset, @"Local\ValsaLor.Show");

            // Autostart (and startup shortcuts) pass --tray: such a second instance
            // just exits and never rings the show beacon.
            if (!first)
            {
                // Restore shortcuts ring the beacon so the running launcher shows.
                bool tray = args.Length >= 1 && args[0] == "--tray";
                if (!tray) showSignal.Set();
                return 0;
            }

            try
            {
                MainWindow.UseDisplayFrameRate();
                bool snapshot = args.Length >= 2 && args[0] == "--snapshot";
                bool fpsProbe = args.Length >= 2 && args[0] == "--fps";
                // Closing the main window ends Run, even if other windows are still open.
                var app = new System.Windows.Application { ShutdownMode = System.Windows.ShutdownMode.OnMainWindowClose };
                app.DispatcherUnhandledException += (_, e) =>
                {
                    string site = CrashSite.Describe(e.Exception);
                    Log.Write("Crash (UI) at " + site + ": " + e.Exception);
                    // On Wine/Proton a stray UI exception is usually a compatibility
                    // quirk, not a dead app — losing the launcher mid-update or
                    // mid-snapshot is far worse than the quirk. Keep it alive there.
                    bool survive = WinePlatform.IsWine && CrashSite.MayContinue(e.Exception);
                    Diagnostics.SendNow(survive ? "ui-error" : "crash-ui", "at " + site + Environment.NewLine + e.Exception);
                    if (survive)
                    {
                        e.Handled = true;
                        Log.Write("Kept the launcher running after that error (Wine/Proton compatibility). If something looks wrong, restart the launcher.");
                    }
                };
                var window = new MainWindow(snapshot || fpsProbe)
                {
                    SnapshotPath = snapshot ? Path.GetFullPath(args[1]) : null,
                    SnapshotMode = snapshot && args.Length > 2 ? args[2] : "",
                    FpsProbePath = fpsProbe ? Path.GetFullPath(args[1]) : null,
                    AutoPlayRealm = args.Length >= 2 && args[0] == "--autoplay" ? args[1] : null,
                    UpdatedFrom = args.Length >= 2 && args[0] == "--updated-from" ? args[1] : null,
                    UpdateFailed = args.Length >= 2 && args[0] == "--update-failed" ? args[1] : null,
                };

                // The frame-rate probe needs a visible window: place it near the
                // corner and keep it off the taskbar.
                if (fpsProbe)
                {
                    window.Left = 40;
                    window.Top = 40;
                    window.ShowInTaskbar = false;
                }
                // Set before Run: a tray start must not show in the taskbar or take focus.
                window.StartInTray = args.Length >= 1 && args[0] == "--tray";
                if (window.StartInTray)
                {
                    window.ShowInTaskbar = false;
                    window.WindowState = System.Windows.WindowState.Minimized;
                    window.ShowActivated = false;
                }

                // Second-instance requests (shortcut / Explorer): show the existing
                // window instead of doing nothing. Lives on a background thread so
                // the UI message pump is never blocked.
                if (!snapshot && !fpsProbe)
                {
                    // Once the dispatcher has shut down, Invoke throws and the loop ends. As a
                    // background thread it never keeps the process alive.
                    new Thread(() =>
                    {
                        while (true)
                        {
                            showSignal.WaitOne();
                            try { window.Dispatcher.Invoke(window.ShowFromTray); }
                            catch (Exception) { break; } // app is shutting down
                        }
                    }) { IsBackground = true, Name = "show-signal" }.Start();
                }

                app.Run(window);
                return 0;
            }
            catch (Exception e)
            {
                string site = CrashSite.Describe(e);
                Log.Write("Fatal at " + site + ": " + e);
                Diagnostics.SendNow("startup-crash", "at " + site + Environment.NewLine + e);
                MessageBox.Show(e.Message, "ValsaLor", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 1;
            }
        }
        finally { mutex.Dispose(); }
    }

    /// <summary>Headless probe: resolve everything the UI does and write the result as JSON.</summary>
    static int Check(string output, bool beta = false)
    {
        if (beta)
        {
            // The whole preflight chain — certificate, client build, profile, start /
            // realmlist handling — runs unmodified against the beta endpoint.
            LauncherProfile.UseServerHost(Realms.Beta.Host);
        }

        var r = new Dictionary<string, object?>();
        bool ok = true;
        // Each step records its own result. A null result is stored as "ok", and an exception
        // marks the whole check failed but lets the remaining steps run.
        void step(string name, Func<object?> f) { try { r[name] = f() ?? "ok"; } catch (Exception e) { ok = false; r[name] = "FAIL: " + e.Message; } }

        string? client = ClientLocator.Find();
        // Build metadata after '+' is dropped, for example "1.4.2+abc" gives "1.4.2".
        r["launcher"] = Application.ProductVersion.Split('+')[0];
        r["server"] = LauncherProfile.ServerHost;
        r["wine"] = WinePlatform.Version;
        r["serverBuildsFallback"] = string.Join(",", LauncherProfile.FallbackServerBuilds);
        var betaProbe = Realms.ProbeBetaAsync().GetAwaiter().GetResult();
        r["betaResolves"] = betaProbe.Resolves;
        r["betaReachable"] = betaProbe.Reachable;
        r["homeNetwork"] = Realms.OnHomeNetwork();
        r["betaRootTrusted"] = Realms.BetaRootTrusted();
        r["downloadUrl"] = ServerInfo.GetDownloadUrlAsync().GetAwaiter().GetResult()?.ToString();
        r["client"] = client;
        r["dataRoot"] = client == null ? null : ClientLocator.DataRootFor(client);
        // With no client found, this step fails instead of being skipped.
        step("clientBuild", () => { if (client == null) throw new IOException("game not found"); var id = LauncherProfile.ReadClientIdentityAsync(client).GetAwaiter().GetResult(); LauncherProfile.EnsureSupportedClientBuild(id.Build); return id.Build; });
        step("package", () => { LauncherProfile.ValidatePackage(); return "ok"; });
        r["certificateTrusted"] = CertificateTrust.IsTrusted();
        step("bundledCertificate", () => CertificateTrust.Load().Thumbprint);
        r["battleNetRunning"] = BattleNet.Find().Select(b => b.Name + (b.Path != null ? " @ " + b.Path : "")).ToArray();
        r["wowRunning"] = RunningBetaClients.Count();
        r["activeRealm"] = client == null ? null : Realms.ActiveRealmId(Path.GetDirectoryName(client)!);
        step("status", () => { var s = beta ? ServerInfo.GetStatusAsync(Realms.Beta.StatusUrl).GetAwaiter().GetResult() : ServerInfo.GetStatusAsync().GetAwaiter().GetResult(); if (!s.Reachable) throw new IOException("unreachable"); return s; });
        step("news", () => ServerInfo.GetNewsAsync().GetAwaiter().GetResult());
        step("backendInspect", () =>
        {
            if (client == null) throw new IOException("game not found");
            // No cancellation token; setup progress lines go to the log.
            var res = ClientPreparation.RunAsync("inspect", client, default, new Progress<string>(l => Log.Write("Setup: " + l)), ClientLocator.DataRootFor(client)).GetAwaiter().GetResult();
            return new { ok = res.Ok, prepared = res.Prepared, build = res.Build, profile = res.ProfileMode, verification = res.VerificationMode };
        });
        step("updateCheck", () =>
        {
            var offer = SelfUpdate.CheckAsync().GetAwaiter().GetResult();
            return offer != null ? "verified, offer " + offer.Version : "verified, no newer launcher";
        });
        step("checkExe", () =>
        {
            // This step is optional; an unset or empty variable reports "skipped".
            string? exe = Environment.GetEnvironmentVariable("ZENSAZO_CHECK_EXE");
            if (string.IsNullOrEmpty(exe)) return "skipped";
            ClientIdentity id = LauncherProfile.ReadClientIdentityAsync(exe).GetAwaiter().GetResult();
            return id.Build + " " + id.Sha256;
        });
        step("tlsProbe", () =>
        {
            NetworkSetup.ProbeTlsAsync(new Progress<string>(l => Log.Write("Connection: " + l))).GetAwaiter().GetResult();
            return "ok";
        });

        r["ok"] = ok;
        r["log"] = Log.FilePath;
        // Any existing file at the output path is overwritten.
        File.WriteAllText(output, JsonSerializer.Serialize(r, new JsonSerializerOptions { WriteIndented = true }));
        return ok ? 0 : 2;
    }
}
