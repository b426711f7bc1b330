/*
 * Runs the launcher's update cycle across two processes that share state only through files in
 * Dir. CheckAsync and PollAsync turn the fetched manifest into an Offer through OfferFrom.
 * StageAsync downloads and unpacks it into a versioned folder. HandoverAsync starts a copy of the
 * running launcher with --apply-update. In that copy, Apply swaps the install folder for the
 * staged one and waits for the new launcher to call MarkStarted; if it doesn't, Restore brings
 * back the previous folder. CleanUp later prunes the markers, staged folders and zips that these
 * steps leave in Dir.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Text.Json;

namespace ValsaLor.Engine;

/// <summary>
/// Launcher self-update: reads the update manifest, stages a verified package, hands over
/// to a helper copy that swaps the install folder, and rolls back (marking the version as
/// bad) when the new launcher does not report that it started.
/// </summary>
internal static class SelfUpdate
{
    private const string ExeName = "ValsaLor.exe";
    private const string ManifestUrl = "https://update-host.example/launcher/update/latest.json";
    private const string ManifestHost = "update-host.example";
    private const string ZipPrefix = "ValsaLor-win-";

    /// <summary>
    /// Last offer built by PollAsync. It is returned again when the server reports no change or the
    /// fetch fails, so a quiet poll keeps a known offer. On NotModified it is rechecked against the
    /// bad list, so a version marked bad since the last fetch is dropped.
    /// </summary>
    private static Offer? lastPolled;
    /// <summary>
    /// Validators handed to every conditional fetch in PollAsync so the server can answer
    /// NotModified; CheckAsync fetches without them.
    /// </summary>
    private static readonly UpdateManifest.Validators pollCache = new();

    private static string Dir => Path.Combine(LauncherProfile.StateRoot, "updates");

    private static string BadList => Path.Combine(Dir, "bad-versions.txt");

    /// <summary>
    /// The trailing separator is trimmed so suffixes join the folder name, e.g.
    /// "C:\Games\ValsaLor\" + ".previous" gives "C:\Games\ValsaLor.previous".
    /// </summary>
    internal static string InstallDir =>
        Path.GetFullPath(AppContext.BaseDirectory).TrimEnd(Path.DirectorySeparatorChar);

    /// <summary>
    /// One-shot check that passes logRejects as true, so the reasons an offer is skipped reach the
    /// log, unlike PollAsync; a null document yields no offer.
    /// </summary>
    internal static async Task<Offer?> CheckAsync()
    {
        using var doc = await UpdateManifest.FetchAsync(ManifestUrl, "valsalor", TimeSpan.FromSeconds(8));
        return doc == null ? null : OfferFrom(doc, true);
    }

    internal static async Task<Offer?> PollAsync()
    {
        var (state, doc) = await UpdateManifest.FetchConditionalAsync(
            ManifestUrl, "valsalor", pollCache, TimeSpan.FromSeconds(10));
        // A using block accepts a null document, so each early return below still disposes a
        // fetched one.
        using (doc)
        {
            if (state == UpdateManifest.FetchState.NotModified)
            {
                return lastPolled != null && !BadVersions().Contains(lastPolled.Version) ? lastPolled : null;
            }

            if (state == UpdateManifest.FetchState.Unavailable)
            {
                return lastPolled;
            }

            // Any state other than NotModified or Unavailable is taken to carry a document; a
            // fresh result replaces lastPolled even when it is null.
            lastPolled = OfferFrom(doc!, false);
            return lastPolled;
        }
    }

    /// <summary>
    /// Runs the checks in order and returns null at the first that fails, so an Offer exists only
    /// for a well-formed, newer, not-bad version that can be installed here.
    /// </summary>
    internal static Offer? OfferFrom(JsonDocument doc, bool logRejects)
    {
        if (!doc.RootElement.TryGetProperty("win", out var win))
        {
            return null;
        }

        var version = UpdateManifest.Str(win, "version");
        var sha256 = UpdateManifest.Str(win, "sha256").ToLowerInvariant();
        var size = win.TryGetProperty("size", out var sizeElement) ? sizeElement.GetInt64() : 0L;
        var url = UpdateManifest.Str(win, "url");
        // A missing size reads as 0 and is rejected here, as is any sha256 that isn't 64
        // characters long, the length of a hex SHA-256 digest.
        if (version.Length == 0 || sha256.Length != 64 || size <= 0)
        {
            return null;
        }

        // The package URL must be absolute https on ManifestHost under /launcher/update/; this
        // rejection is logged even when logRejects is false.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)
            || uri.Scheme != "https"
            || uri.Host != ManifestHost
            || !uri.AbsolutePath.StartsWith("/launcher/update/"))
        {
            Log.Write("Launcher update: manifest URL rejected (" + url + ").");
            return null;
        }

        // Only strictly newer versions pass, so a manifest naming the running version gives no
        // offer.
        if (UpdateManifest.ParseVersion(version) <= UpdateManifest.ParseVersion(LauncherProfile.LauncherVersion))
        {
            return null;
        }

        if (BadVersions().Contains(version))
        {
            if (logRejects)
            {
                Log.Write("Launcher update " + version + " skipped: it failed to start here before.");
            }
            return null;
        }

        // Probes the parent of InstallDir, e.g. C:\Games for C:\Games\ValsaLor, because Apply
        // moves the install folder and creates the .previous and .failed siblings there.
        if (!CanWrite(Path.GetDirectoryName(InstallDir)!))
        {
            if (logRejects)
            {
                Log.Write("Launcher update " + version + " available, but the launcher folder isn't writable; skipped.");
            }
            return null;
        }

        var notes = UpdateManifest.Str(win, "notes").Trim();
        // Notes are trimmed and capped at 300 characters.
        return new Offer(version, sha256, size, url, notes.Length > 300 ? notes[..300] : notes);
    }

    /// <summary>
    /// Re-read on every call. Lines are trimmed and blanks dropped; a missing or unreadable file
    /// gives an empty set, so no version is blocked.
    /// </summary>
    private static HashSet<string> BadVersions()
    {
        try
        {
            return File.ReadAllLines(BadList)
                .Select(l => l.Trim())
                .Where(l => l.Length > 0)
                .ToHashSet();
        }
        catch (Exception)
        {
            return new HashSet<string>();
        }
    }

    /// <summary>
    /// Writes and removes an empty probe file named with the process id. Any failure, including a
    /// denied write or delete, reports the folder as not writable.
    /// </summary>
    private static bool CanWrite(string dir)
    {
        try
        {
            var probe = Path.Combine(dir, ".zensazo-write-test-" + Environment.ProcessId);
            File.WriteAllText(probe, "");
            File.Delete(probe);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Hands the expected hash and size to DownloadAsync, extracts into staged-&lt;version&gt;, and
    /// checks the result. It returns the inner ValsaLor folder and throws InvalidDataException when
    /// the package is unsafe, incomplete or the wrong version.
    /// </summary>
    internal static async Task<string> StageAsync(Offer o, IProgress<double> progress)
    {
        var zip = Path.Combine(Dir, ZipPrefix + o.Version + ".zip");
        await UpdateManifest.DownloadAsync(o.Url, zip, o.Sha256, o.Size, progress, default);

        var staged = Path.Combine(Dir, "staged-" + o.Version);
        // The folder is wiped first so files left from an earlier extraction of the same version
        // can't mix into this one.
        if (Directory.Exists(staged))
        {
            Directory.Delete(staged, true);
        }
        Directory.CreateDirectory(staged);

        // The trailing separator makes the prefix test exact. An entry "../x" resolves to
        // updates\x and fails it, and so would a sibling such as staged-1.5.0x.
        var root = Path.GetFullPath(staged) + Path.DirectorySeparatorChar;
        using (var archive = ZipFile.OpenRead(zip))
        {
            foreach (var entry in archive.Entries)
            {
                var dest = Path.GetFullPath(Path.Combine(staged,
                    entry.FullName.Replace('/', Path.DirectorySeparatorChar)));
                if (!dest.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException("The launcher package has an unsafe path.");
                }

                // Zip entries whose names end in "/" are folders and carry no data to extract.
                if (entry.FullName.EndsWith("/"))
                {
                    Directory.CreateDirectory(dest);
                }
                else
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                    entry.ExtractToFile(dest, true);
                }
            }
        }

        var pkg = Path.Combine(staged, "ValsaLor");
        var exe = Path.Combine(pkg, ExeName);
        if (!File.Exists(exe))
        {
            throw new InvalidDataException("The launcher package is incomplete.");
        }

        // Build metadata after "+" is dropped, e.g. "1.5.0+abc" gives "1.5.0", and versions are
        // compared through ParseVersion rather than as text.
        var packaged = FileVersionInfo.GetVersionInfo(exe).ProductVersion?.Split('+')[0] ?? "";
        if (UpdateManifest.ParseVersion(packaged) != UpdateManifest.ParseVersion(o.Version))
        {
            throw new InvalidDataException($"The launcher package has version {packaged}, expected {o.Version}.");
        }

        // Beyond the executable, these files must exist under the package folder or staging fails.
        foreach (var required in new[]
                 {
                     "runtime/python.exe",
                     "setup/prepare_client.pyd",
                     "setup/zensazo_wowf_bridge.py",
                     "assets/overlay/manifest.json",
                 })
        {
            if (!File.Exists(Path.Combine(pkg, required.Replace('/', Path.DirectorySeparatorChar))))
            {
                throw new InvalidDataException("The launcher package is incomplete (" + required + ").");
            }
        }

        return pkg;
    }

    private static string AckFile(string version) => Path.Combine(Dir, "applying-" + version);

    /// <summary>
    /// Returns true only once the helper has written the acknowledgement file; on a failed start or
    /// a timeout, newVersion is marked bad and false is returned.
    /// </summary>
    internal static async Task<bool> HandoverAsync(string stagedPkg, string newVersion)
    {
        try
        {
            // A leftover acknowledgement from an earlier attempt would otherwise be taken as this
            // helper's answer.
            File.Delete(AckFile(newVersion));
        }
        catch (Exception)
        {
        }

        var applierDir = Path.Combine(Dir, "applier");
        var applierExe = Path.Combine(applierDir, ExeName);
        try
        {
            Directory.CreateDirectory(applierDir);
            var current = Environment.ProcessPath ?? Path.Combine(InstallDir, ExeName);
            // The helper runs from a copy outside InstallDir, which keeps its executable out of
            // the folder Apply moves. An existing copy is reused when it has the same length and
            // SHA-256 as the running executable; lengths are compared first so different sizes
            // skip hashing.
            if (!File.Exists(applierExe)
                || new FileInfo(applierExe).Length != new FileInfo(current).Length
                || UpdateManifest.FileSha256(applierExe) != UpdateManifest.FileSha256(current))
            {
                File.Copy(current, applierExe, true);
            }

            // DLLs beside the executable are copied too, compared by length only.
            foreach (var dll in Directory.GetFiles(Path.GetDirectoryName(current)!, "*.dll"))
            {
                var copy = Path.Combine(applierDir, Path.GetFileName(dll));
                if (!File.Exists(copy) || new FileInfo(copy).Length != new FileInfo(dll).Length)
                {
                    File.Copy(dll, copy, true);
                }
            }
        }
        catch (Exception e)
        {
            Log.Write("Launcher update: could not prepare the update helper (" + e.Message + ").");
            return false;
        }

        // Arguments follow the order of Apply's parameters: install folder, old process id, old
        // version, new version, staged folder. ArgumentList quotes each one, so paths with spaces
        // arrive whole.
        var psi = new ProcessStartInfo(applierExe) { UseShellExecute = false, WorkingDirectory = applierDir };
        foreach (var arg in new[]
                 {
                     "--apply-update", InstallDir, Environment.ProcessId.ToString(),
                     LauncherProfile.LauncherVersion, newVersion, stagedPkg,
                 })
        {
            psi.ArgumentList.Add(arg);
        }

        Log.Write($"Launcher update {LauncherProfile.LauncherVersion} -> {newVersion}: handing over to the new launcher.");

        Process? p;
        try
        {
            p = Process.Start(psi);
        }
        catch (Exception e)
        {
            Log.Write("The new launcher " + newVersion + " could not be started (" + e.Message + "); keeping "
                      + LauncherProfile.LauncherVersion + ".");
            // Marking the version bad stops OfferFrom from offering it again.
            MarkBad(newVersion);
            return false;
        }

        using (p)
        {
            // Up to 60 checks 250 ms apart, about 15 seconds. The acknowledgement is checked
            // before the exit test, so a helper that wrote it and then exited still counts.
            for (var i = 0; i < 60; i++)
            {
                if (File.Exists(AckFile(newVersion)))
                {
                    return true;
                }

                if (p == null || p.HasExited)
                {
                    break;
                }

                await Task.Delay(250);
            }

            Log.Write("The new launcher " + newVersion + " did not start its update step; keeping "
                      + LauncherProfile.LauncherVersion + ".");
            MarkBad(newVersion);
            return false;
        }
    }

    /// <summary>
    /// Appends without checking for duplicates; BadVersions folds repeats into a set. Failures are
    /// ignored.
    /// </summary>
    private static void MarkBad(string version)
    {
        try
        {
            Directory.CreateDirectory(Dir);
            File.AppendAllLines(BadList, new[] { version });
        }
        catch (Exception)
        {
        }
    }

    internal static string StartedMarker(string version) => Path.Combine(Dir, "started-" + version);

    /// <summary>
    /// Returns 0 when the new launcher reports that it started, 1 when the swap never happened or
    /// copying failed, and 2 when the new launcher didn't report in and was rolled back.
    /// </summary>
    internal static int Apply(string installDir, int oldPid, string oldVersion, string newVersion, string stagedDir)
    {
        var staged = Path.GetFullPath(stagedDir).TrimEnd(Path.DirectorySeparatorChar);
        var backup = installDir + ".previous";
        var exe = Path.Combine(installDir, ExeName);
        Log.Write($"Launcher update {oldVersion} -> {newVersion}: applying from {staged} to {installDir}.");

        try
        {
            // Written first, before any waiting, so HandoverAsync sees the helper within its
            // 15-second window.
            File.WriteAllText(AckFile(newVersion), Environment.ProcessId.ToString());
        }
        catch (Exception)
        {
        }

        try
        {
            // Waits up to 60 seconds for the old launcher. An ArgumentException means that process
            // id is no longer running, so the update goes ahead.
            using var old = Process.GetProcessById(oldPid);
            if (!old.WaitForExit(60000))
            {
                Log.Write("The old launcher did not exit; update cancelled.");
                return 1;
            }
        }
        catch (ArgumentException)
        {
        }

        // A staged folder equal to the install folder would be moved away with it, so the update
        // stops here.
        if (string.Equals(staged, installDir, StringComparison.OrdinalIgnoreCase))
        {
            return 1;
        }

        var installPrefix = installDir + Path.DirectorySeparatorChar;
        // Stops python and pythonw processes whose executable lies under the install folder before
        // it is moved. The prefix ends with a separator so a sibling such as ValsaLor.previous
        // doesn't match, and processes whose module can't be read are skipped.
        foreach (var name in new[] { "python", "pythonw" })
        {
            foreach (var proc in Process.GetProcessesByName(name))
            {
                using (proc)
                {
                    try
                    {
                        var path = proc.MainModule?.FileName;
                        if (path != null && path.StartsWith(installPrefix, StringComparison.OrdinalIgnoreCase))
                        {
                            Log.Write("Launcher update: stopping setup helper " + proc.Id + ".");
                            proc.Kill();
                            proc.WaitForExit(5000);
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        try
        {
            // An older .previous is removed so the move has a free target. If the move fails, the
            // untouched install is relaunched with --update-failed.
            if (Directory.Exists(backup))
            {
                Directory.Delete(backup, true);
            }
            MoveWithRetry(installDir, backup);
        }
        catch (Exception e)
        {
            Log.Write("Launcher update: the current launcher folder could not be moved (" + e.Message + "); keeping it.");
            Start(exe, "--update-failed", newVersion);
            return 1;
        }

        try
        {
            // After the staged tree is copied in, top-level files from the old folder that the
            // package lacks are carried over; subfolders of the old folder are not.
            CopyTree(staged, installDir);
            foreach (var file in Directory.GetFiles(backup))
            {
                var dest = Path.Combine(installDir, Path.GetFileName(file));
                if (!File.Exists(dest))
                {
                    File.Copy(file, dest);
                }
            }
        }
        catch (Exception e)
        {
            Log.Write("Launcher update: copying the new launcher failed (" + e.Message + "); restoring the previous one.");
            Restore(installDir, backup, newVersion);
            return 1;
        }

        try
        {
            // A stale started marker is cleared so only a fresh MarkStarted call from the new
            // launcher ends the wait.
            File.Delete(StartedMarker(newVersion));
        }
        catch (Exception)
        {
        }

        var launched = Start(exe, "--updated-from", oldVersion);
        var clock = Stopwatch.StartNew();
        // Polls every 500 ms for up to 90 seconds, and stops early if the new process exits. When
        // it couldn't be started at all, the loop is skipped and rollback follows.
        while (launched != null && clock.Elapsed < TimeSpan.FromSeconds(90))
        {
            if (File.Exists(StartedMarker(newVersion)))
            {
                try
                {
                    // On success the acknowledgement file is no longer needed.
                    File.Delete(AckFile(newVersion));
                }
                catch (Exception)
                {
                }

                Log.Write("Launcher " + newVersion + " started; update complete.");
                DeleteOld(backup);
                return 0;
            }

            if (launched.HasExited)
            {
                break;
            }

            Thread.Sleep(500);
        }

        Log.Write("Launcher " + newVersion + " did not start"
                  + (launched == null
                      ? " (Windows did not allow it to run)"
                      : launched.HasExited ? $" (exit {launched.ExitCode})" : "")
                  + "; rolling back to " + oldVersion + ".");
        try
        {
            if (launched != null && !launched.HasExited)
            {
                // Kills the whole process tree, then pauses one second so its open files are
                // released before Restore moves the folders.
                launched.Kill(true);
            }
        }
        catch (Exception)
        {
        }

        if (launched != null)
        {
            Thread.Sleep(1000);
        }

        Restore(installDir, backup, newVersion);
        return 2;
    }

    /// <summary>
    /// Waits 3 seconds, then makes up to 10 attempts 1 second apart. A folder still left is removed
    /// by CleanUp on a later start.
    /// </summary>
    private static void DeleteOld(string backup)
    {
        Thread.Sleep(3000);
        for (var attempt = 0; attempt < 10 && Directory.Exists(backup); attempt++)
        {
            try
            {
                Directory.Delete(backup, true);
            }
            catch (Exception)
            {
                Thread.Sleep(1000);
            }
        }

        Log.Write(Directory.Exists(backup)
            ? "Could not delete the previous launcher in " + backup + " (it is removed on the next start)."
            : "Previous launcher deleted.");
    }

    /// <summary>
    /// Moves the failed install aside to .failed, moves the backup back, then marks the version
    /// bad, clears its acknowledgement and relaunches with --update-failed. Any error is logged,
    /// and no launch happens.
    /// </summary>
    private static void Restore(string installDir, string backup, string badVersion)
    {
        try
        {
            var failed = installDir + ".failed";
            try
            {
                if (Directory.Exists(failed))
                {
                    Directory.Delete(failed, true);
                }
            }
            catch (Exception)
            {
            }

            if (Directory.Exists(installDir))
            {
                MoveWithRetry(installDir, failed);
            }

            try
            {
                MoveWithRetry(backup, installDir);
            }
            catch (Exception)
            {
                // If restoring the backup fails, the failed folder is moved back so the install
                // folder isn't left missing, and the error is rethrown.
                if (!Directory.Exists(installDir) && Directory.Exists(failed))
                {
                    MoveWithRetry(failed, installDir);
                }
                throw;
            }

            try
            {
                Directory.Delete(failed, true);
            }
            catch (Exception)
            {
            }

            MarkBad(badVersion);
            try
            {
                File.Delete(AckFile(badVersion));
            }
            catch (Exception)
            {
            }
        }
        catch (Exception e)
        {
            Log.Write("Launcher rollback problem: " + e.Message + ". The previous launcher is in " + backup);
            return;
        }

        Start(Path.Combine(installDir, ExeName), "--update-failed", badVersion);
    }

    /// <summary>
    /// Returns null instead of throwing, which Apply reads as Windows refusing to run the program.
    /// </summary>
    private static Process? Start(string exe, params string[] args)
    {
        try
        {
            var psi = new ProcessStartInfo(exe) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(exe) };
            foreach (var arg in args)
            {
                psi.ArgumentList.Add(arg);
            }
            return Process.Start(psi);
        }
        catch (Exception e)
        {
            Log.Write("Could not start " + exe + ": " + e.Message);
            return null;
        }
    }

    /// <summary>
    /// Up to 21 attempts 500 ms apart, about 10 seconds. Once the filters stop matching, the last
    /// IOException or UnauthorizedAccessException propagates, and other exceptions propagate at
    /// once.
    /// </summary>
    private static void MoveWithRetry(string from, string to)
    {
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                Directory.Move(from, to);
                return;
            }
            catch (IOException) when (attempt < 20)
            {
                Thread.Sleep(500);
            }
            catch (UnauthorizedAccessException) when (attempt < 20)
            {
                Thread.Sleep(500);
            }
        }
    }

    /// <summary>
    /// All folders are created first, so empty ones are copied too; files then overwrite any
    /// existing ones at the target.
    /// </summary>
    private static void CopyTree(string from, string to)
    {
        Directory.CreateDirectory(to);
        foreach (var dir in Directory.GetDirectories(from, "*", SearchOption.AllDirectories))
        {
            Directory.CreateDirectory(Path.Combine(to, Path.GetRelativePath(from, dir)));
        }

        foreach (var file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
        {
            File.Copy(file, Path.Combine(to, Path.GetRelativePath(from, file)), true);
        }
    }

    /// <summary>
    /// Each step is best effort: it removes .previous, staged folders and zips not newer than the
    /// running version, the applier folder, and every acknowledgement file.
    /// </summary>
    internal static void CleanUp()
    {
        try
        {
            var previous = InstallDir + ".previous";
            if (Directory.Exists(previous))
            {
                Directory.Delete(previous, true);
            }
        }
        catch (Exception)
        {
        }

        try
        {
            var current = UpdateManifest.ParseVersion(LauncherProfile.LauncherVersion);
            foreach (var dir in Directory.GetDirectories(Dir, "staged-*"))
            {
                // The version comes from the folder name, e.g. "staged-1.4.0" gives "1.4.0";
                // staged folders newer than the running version are kept.
                if (UpdateManifest.ParseVersion(Path.GetFileName(dir)["staged-".Length..]) <= current)
                {
                    try
                    {
                        Directory.Delete(dir, true);
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            var applierDir = Path.Combine(Dir, "applier");
            // The applier folder is kept while this process runs from it.
            if (!string.Equals(Path.GetDirectoryName(Environment.ProcessPath), applierDir, StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    Directory.Delete(applierDir, true);
                }
                catch (Exception)
                {
                }
            }

            foreach (var ack in Directory.GetFiles(Dir, "applying-*"))
            {
                try
                {
                    File.Delete(ack);
                }
                catch (Exception)
                {
                }
            }

            // The pattern also matches names continuing after ".zip". Splitting on ".zip" keeps
            // the version, e.g. "ValsaLor-win-1.5.0.zip.tmp" gives "1.5.0".
            foreach (var zip in Directory.GetFiles(Dir, ZipPrefix + "*.zip*"))
            {
                var version = Path.GetFileName(zip)[ZipPrefix.Length..].Split(".zip")[0];
                if (UpdateManifest.ParseVersion(version) <= current)
                {
                    try
                    {
                        File.Delete(zip);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Writes the started-&lt;version&gt; marker that Apply waits for. Only its existence matters;
    /// the content is a local timestamp in sortable format.
    /// </summary>
    internal static void MarkStarted()
    {
        try
        {
            Directory.CreateDirectory(Dir);
            File.WriteAllText(StartedMarker(LauncherProfile.LauncherVersion), DateTime.Now.ToString("s"));
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// A manifest entry that passed OfferFrom; Sha256 is lower-cased and Notes holds at most 300
    /// characters.
    /// </summary>
    internal sealed record Offer(string Version, string Sha256, long Size, string Url, string Notes = "");
}
