/*
 * Gathers a snapshot of launcher, OS, Wine, game-install and state-folder details into a
 * dictionary, serializes it to JSON, gzips it and POSTs it to a support endpoint. DailyIfDue, Fire
 * and SendNow are three ways of starting SendAsync: a background run once a day, fire-and-forget,
 * or a call that blocks with a timeout. All three share one semaphore, so only one upload runs at
 * a time and an overlapping request returns false at once instead of queuing. Collect runs each
 * probe through a wrapper that turns an exception into an error string, so one failing probe does
 * not lose the rest. Text taken from files and logs passes through Redact before it is stored.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using ValsaLor.Engine;
using Microsoft.Win32;

namespace ValsaLor;

/// <summary>
/// End-to-end diagnostics for support. One POST collects what explains a
/// launcher/patch/launch failure: launcher + Windows + Wine state, the game install
/// (.build.info / WTF / Logs / listing with SHA-256), the prepared game
/// profiles, the StateRoot, and where the 7725530 overlay patch files are.
/// Sent at most once per calendar day, in the background, or right before an error shows.
/// Passwords/tokens/session keys are redacted.
/// </summary>
internal static class Diagnostics
{
    /// <summary>
    /// Used as a non-blocking single-flight lock: SendAsync waits on it with a zero timeout.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);
    /// <summary>
    /// Holds the UTC date (yyyy-MM-dd) of the last successful daily upload. The path is rebuilt
    /// from StateRoot on each access.
    /// </summary>
    private static string DailyStamp => Path.Combine(LauncherProfile.StateRoot, "diag-last-daily.txt");
    /// <summary>
    /// 5 MiB is 5,242,880 bytes. A compressed payload above this makes SendAsync rebuild it once
    /// with smaller log and JSON budgets.
    /// </summary>
    private const int MaxBytes = 5 * 1024 * 1024;

    /// <summary>
    /// Group 1 is the key word and group 2 the separator: a colon or equals sign with optional
    /// quotes, or plain whitespace. Group 3 is a value of four or more characters that stops at
    /// whitespace, a quote, a comma, a semicolon or an ampersand. For example, password="abcd1234"
    /// becomes password="[redacted]" because the closing quote is not part of group 3.
    /// </summary>
    private static readonly Regex Secret = new(
        @"(?i)(password|passwd|pwd|token|secret|bearer|authorization|session[_ ]?key|auth[_ ]?key|cookie|ticket|apikey|api_key)(\s*[""']?\s*[:=]\s*[""']?|\s+)([^\s""',;&]{4,})",
        RegexOptions.Compiled);

    /// <summary>The last install-prepare outcome, carried into every diagnostics upload.</summary>
    internal static string? LastPrepareResult;

    /// <summary>
    /// Keeps the key and separator and replaces only the value. It then blanks out any literal copy
    /// of the signed-in token, which catches a token that appears without a key word before it.
    /// </summary>
    internal static string Redact(string s)
    {
        s = Secret.Replace(s, m => m.Groups[1].Value + m.Groups[2].Value + "[redacted]");
        if (!string.IsNullOrEmpty(Social.Token))
            s = s.Replace(Social.Token!, "[redacted]");
        return s;
    }

    /// <summary>At most once per UTC day (no setting gates this).</summary>
    internal static void DailyIfDue()
    {
        try
        {
            // The UTC date makes the once-per-day boundary the same in every local time zone.
            var today = DateTime.UtcNow.ToString("yyyy-MM-dd");
            // A missing stamp, or one holding another date, means the upload is due.
            if (File.Exists(DailyStamp) && File.ReadAllText(DailyStamp).Trim() == today) return;
            // The stamp is written only after a success response. A failed upload, or one skipped
            // because another held the gate, is therefore tried again on the next call.
            _ = Task.Run(async () =>
            {
                if (await SendAsync("daily"))
                    try { File.WriteAllText(DailyStamp, today); } catch { }
            });
        }
        catch { }
    }

    /// <summary>Fire-and-forget (failure paths cannot wait on the network).</summary>
    internal static void Fire(string trigger, string? detail = null)
        => _ = Task.Run(() => SendAsync(trigger, detail));

    /// <summary>
    /// Send now, block up to 20 seconds (called right before an error
    /// window shows, so the log line really lands instead of racing the process).
    /// </summary>
    internal static void SendNow(string trigger, string? detail)
    {
        try
        {
            // Waits at most 20 seconds. On timeout the upload keeps running on the thread pool and
            // this method returns anyway.
            Task.Run(() => SendAsync(trigger, detail)).Wait(TimeSpan.FromSeconds(20));
        }
        catch { }
    }

    internal static async Task<bool> SendAsync(string trigger, string? detail = null)
    {
        // If another upload holds the gate, this returns false at once. The finally below is
        // reached only after the gate was taken here, so each release matches an acquire.
        if (!await Gate.WaitAsync(0)) return false;
        try
        {
            // Collect runs synchronously and hashes files, so this step can take a while on large
            // installs.
            byte[] body = Gzip(JsonSerializer.SerializeToUtf8Bytes(Collect(trigger, detail)));
            // The small pass cuts game-log lines from 200 to 60, the JSON budget from 400,000 to
            // 20,000 and the launcher-log budget from 3,000,000 to 400,000 characters or bytes.
            // The listings keep their full size.
            if (body.Length > MaxBytes)
                body = Gzip(JsonSerializer.SerializeToUtf8Bytes(Collect(trigger, detail, small: true)));
            // A new client on each call uses the system proxy and gives up after 30 seconds.
            using var http = new HttpClient(new SocketsHttpHandler { UseProxy = true }) { Timeout = TimeSpan.FromSeconds(30) };
            using var req = new HttpRequestMessage(HttpMethod.Post,
                "https://zensazo.example/launcher-diag.php?t=" + Uri.EscapeDataString(trigger));
            req.Content = new ByteArrayContent(body);
            // The body is raw gzip bytes labelled as octet-stream. The custom header below tells
            // the receiver to decompress it.
            req.Content.Headers.TryAddWithoutValidation("Content-Type", "application/octet-stream");
            req.Headers.TryAddWithoutValidation("X-Diag-Encoding", "gzip");
            // The bearer header is added only when a session token exists.
            if (!string.IsNullOrEmpty(Social.Token))
                req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + Social.Token);
            using var resp = await http.SendAsync(req);
            // The size is the compressed byte count divided by 1024 with integer division, so
            // 1,536 bytes logs as 1 KB.
            Log.Write($"Diagnostics ({trigger}) sent to the Zensazo team: "
                    + $"{(int)resp.StatusCode}, {body.Length / 1024} KB.");
            // A non-2xx status returns false, so DailyIfDue does not write its stamp.
            return resp.IsSuccessStatusCode;
        }
        catch (Exception ex)
        {
            // Any exception, including a timeout or a collection error, is logged and reported as
            // false.
            Log.Write("Diagnostics upload skipped: " + ex.Message);
            return false;
        }
        finally { Gate.Release(); }
    }

    private static byte[] Gzip(byte[] raw)
    {
        using var ms = new MemoryStream();
        // leaveOpen is true so the MemoryStream outlives the gzip stream. The gzip stream must be
        // disposed before ToArray so its footer is flushed into the buffer.
        using (var g = new GZipStream(ms, CompressionLevel.SmallestSize, true))
            g.Write(raw);
        return ms.ToArray();
    }

    private static Dictionary<string, object?> Collect(string trigger, string? detail, bool small = false)
    {
        var d = new Dictionary<string, object?>();
        // Stores the probe's value under key k, or "ERROR: message" if it throws.
        void Probe(string k, Func<object?> f)
        {
            try { d[k] = f(); } catch (Exception e) { d[k] = "ERROR: " + e.Message; }
        }
        d["trigger"] = trigger;
        // A null detail stays null; any other detail is redacted.
        d["detail"] = detail == null ? null : Redact(detail);
        d["time"] = DateTimeOffset.Now.ToString("o");
        d["launcherVersion"] = LauncherProfile.LauncherVersion;
        d["launcherPath"] = AppContext.BaseDirectory;
        d["serverBuild"] = LauncherProfile.ServerBuild;
        d["signedInEmail"] = Social.Email;
        Probe("windows", () => Environment.OSVersion.VersionString + " | "
            + System.Runtime.InteropServices.RuntimeInformation.OSDescription
            + (Environment.Is64BitOperatingSystem ? " x64" : " x86"));
        Probe("wine", () => WinePlatform.Version ?? "no");
        // These two probes are only added when running under Wine.
        if (WinePlatform.IsWine)
        {
            Probe("wineEmulator", () => WinePlatform.EmulatorHint());
            Probe("dynamicCode", () => System.Runtime.CompilerServices.RuntimeFeature.IsDynamicCodeSupported
                ? "on" : "off (Wine compat)");
        }
        // Each registry value defaults to an empty string when it is missing, so the pieces still
        // join as "A build B.C".
        Probe("windowsBuild", () =>
            Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "DisplayVersion", "")
            + " build " + Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion",
                "CurrentBuild", "") + "." + Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "UBR", ""));
        d["lastPrepareResult"] = LastPrepareResult;

        // The lambdas assign these as a side effect. If ClientLocator.Find throws, client stays
        // null and every game-specific probe is skipped.
        string? client = null, dataRoot = null;
        Probe("wowClient", () => client = ClientLocator.Find());
        if (client != null)
        {
            Probe("dataRoot", () => dataRoot = ClientLocator.DataRootFor(client));
            Probe("clientBuild", () => LauncherProfile.ReadClientIdentityAsync(client).GetAwaiter().GetResult());
            Probe("gameStateRoot", () => LauncherProfile.GameStateRoot(client, dataRoot));
            // gameFolder is the folder holding the client executable. Its parent holds
            // .build.info, and the parent falls back to gameFolder at a drive root.
            var gameFolder = Path.GetDirectoryName(client)!;
            var root = Path.GetDirectoryName(gameFolder) ?? gameFolder;
            Probe("buildInfo", () => ReadText(Path.Combine(root, ".build.info"), 20000));
            Probe("flavorInfo", () => ReadText(Path.Combine(gameFolder, ".flavor.info"), 2000));
            // The result is keyed by file name, with each *.wtf file capped at 20,000 bytes; it is
            // null when there is no WTF folder.
            Probe("wtfFiles", () => Directory.Exists(Path.Combine(gameFolder, "WTF"))
                ? Directory.GetFiles(Path.Combine(gameFolder, "WTF"), "*.wtf")
                    .ToDictionary(Path.GetFileName, f => ReadText(f, 20000)) : null);
            // Depth 1 lists the top-level files and names the first-level folders without entering
            // them. Files over 8,000,000 bytes are listed without a hash.
            Probe("gameFolderListing", () => Listing(gameFolder, depth: 1, max: 400, hashMax: 8_000_000));
            Probe("wowLogs", () => WowLogs(gameFolder, small ? 60 : 200));
            Probe("gameStateListing", () =>
            {
                var gameState = LauncherProfile.GameStateRoot(client, dataRoot);
                // Skipped when the game state root is the launcher StateRoot, because that folder
                // is listed below anyway.
                return Directory.Exists(gameState) && !SamePath(gameState, LauncherProfile.StateRoot)
                    ? Listing(gameState, depth: 6, max: 3000, hashMax: 64_000_000) : null;
            });
        }
        // skipDir drops only the top-level logs folder. Launcher logs arrive separately through
        // LauncherLogs.
        Probe("launcherStateListing", () =>
            Listing(LauncherProfile.StateRoot, depth: 6, max: 3000, hashMax: 64_000_000, skipDir: "logs"));
        // The launcher's *.json files, so a failed run is reconstructable.
        Probe("receipts", () => SmallJsonFiles(LauncherProfile.StateRoot, small ? 20000 : 400_000));
        if (client != null)
            Probe("gameStateReceipts", () =>
            {
                var g = LauncherProfile.GameStateRoot(client, dataRoot);
                return !SamePath(g, LauncherProfile.StateRoot) ? SmallJsonFiles(g, small ? 20000 : 400_000) : null;
            });
        if (client != null)
            Probe("gameStateProfileBuildInfos", () =>
            {
                var ps = Path.Combine(LauncherProfile.GameStateRoot(client, dataRoot), "profiles");
                // Returns null when both profiles folders resolve to one place, because
                // profileBuildInfos already covers it.
                if (SamePath(ps, Path.Combine(LauncherProfile.StateRoot, "profiles")) || !Directory.Exists(ps))
                    return null;
                return Directory.GetDirectories(ps).ToDictionary(p => Path.GetFileName(p) ?? p,
                    p => ReadText(Path.Combine(p, ".build.info"), 8000));
            });
        // Where the 7725530 overlay patch files are, with size and SHA-256.
        Probe("overlay7725530", () => FindNamed(
            new[] { LauncherProfile.StateRoot, client == null ? null : LauncherProfile.GameStateRoot(client, dataRoot) }, "7725530"));
        // Maps each profile folder name to its .build.info text, capped at 8,000 bytes.
        Probe("profileBuildInfos", () =>
        {
            if (!Directory.Exists(Path.Combine(LauncherProfile.StateRoot, "profiles"))) return null;
            return Directory.GetDirectories(Path.Combine(LauncherProfile.StateRoot, "profiles"))
                .ToDictionary(Path.GetFileName, p => ReadText(Path.Combine(p, ".build.info"), 8000));
        });
        // Keeps only the hosts-file lines that mention either of the two host names,
        // case-insensitively. These lines are not redacted.
        Probe("hostsZensazo", () => string.Join("\n",
            File.ReadAllLines(Path.Combine(Environment.SystemDirectory, "drivers", "etc", "hosts"))
                .Where(l => l.Contains("zensazo", StringComparison.OrdinalIgnoreCase)
                         || l.Contains("battle.net", StringComparison.OrdinalIgnoreCase))));
        Probe("launcherLogs", () => LauncherLogs(small ? 400_000 : 3_000_000));
        return d;
    }

    /// <summary>
    /// Compares full paths with any trailing separator trimmed, ignoring case. An invalid path
    /// yields false, so callers treat the two paths as different.
    /// </summary>
    private static bool SamePath(string a, string b)
    {
        try
        {
            return string.Equals(Path.GetFullPath(a).TrimEnd(Path.DirectorySeparatorChar),
                Path.GetFullPath(b).TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    /// <summary>Read at most <paramref name="max"/> bytes so a huge Wine log can't bloat or stall.</summary>
    private static string? ReadText(string path, int max)
    {
        // A missing file gives null rather than throwing.
        if (!File.Exists(path)) return null;
        // The share flags let this read files that the game or launcher still has open for
        // writing.
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        // For example, a 50,000-byte file with max 20,000 gets a 20,000-byte buffer. Only the
        // bytes actually read are decoded, and a cut inside a multibyte character decodes as a
        // replacement character.
        var buf = new byte[Math.Min(max, (int)Math.Min(fs.Length, int.MaxValue))];
        int read = fs.Read(buf, 0, buf.Length);
        return Redact(Encoding.UTF8.GetString(buf, 0, read));
    }

    /// <summary>The last <paramref name="lines"/> lines within the last 512KB of a log.</summary>
    private static string? Tail(string path, int lines)
    {
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        // Starts 512 KiB before the end, or at 0 for smaller files.
        long start = Math.Max(0, fs.Length - 512 * 1024);
        fs.Seek(start, SeekOrigin.Begin);
        using var sr = new StreamReader(fs);
        // Seeking into the middle of a file can make the first element a partial line. Lines split
        // on '\n' keep any trailing '\r'. With 1,000 pieces and lines = 200, the first 800 are
        // skipped.
        var all = sr.ReadToEnd().Split('\n');
        return Redact(string.Join("\n", all.Skip(Math.Max(0, all.Length - lines))));
    }

    /// <summary>Manifest with relative path, size, mtime and SHA-256 (capped; skipDir skips one top-level folder).</summary>
    private static List<object?> Listing(string dir, int depth, int max, long hashMax, string? skipDir = null)
    {
        var list = new List<object?>();
        void Walk(string d, int lvl)
        {
            // Both folder entries and file entries count toward max, so a walk can stop partway
            // through a folder.
            if (list.Count >= max) return;
            var di = new DirectoryInfo(d);
            // Reparse points such as symlinks and junctions are recorded with their target but not
            // entered, which keeps the walk inside the tree and out of loops.
            bool reparse = di.Attributes.HasFlag(FileAttributes.ReparsePoint);
            // The root itself gets no entry; relative paths are measured from it.
            if (lvl > 0) list.Add(new
            {
                dir = Path.GetRelativePath(dir, d) + Path.DirectorySeparatorChar,
                reparseTarget = reparse ? di.LinkTarget ?? "reparse" : null
            });
            // A folder at lvl equal to depth is named but its contents are not listed.
            if (reparse || lvl >= depth) return;
            try
            {
                foreach (var f in di.EnumerateFiles())
                {
                    if (list.Count >= max) return;
                    string? sha = null;
                    try
                    {
                        // A file over hashMax gets a null hash; a read failure gets the
                        // "unreadable" text instead.
                        if (f.Length <= hashMax)
                        {
                            using var s = new FileStream(f.FullName, FileMode.Open, FileAccess.Read,
                                FileShare.ReadWrite | FileShare.Delete);
                            sha = Convert.ToHexString(SHA256.HashData(s)).ToLowerInvariant();
                        }
                    }
                    catch (Exception ex) { sha = "unreadable: " + ex.Message; }
                    list.Add(new { path = Path.GetRelativePath(dir, f.FullName), size = f.Length,
                        modified = f.LastWriteTime.ToString("yyyy-MM-dd HH:mm:ss"), sha256 = sha });
                }
                // Subfolders are walked after the files. skipDir applies only to folders directly
                // under the root.
                foreach (var sub in di.EnumerateDirectories())
                    if (skipDir == null || lvl != 0 || !sub.Name.Equals(skipDir, StringComparison.OrdinalIgnoreCase))
                        Walk(sub.FullName, lvl + 1);
            }
            catch (Exception ex) { list.Add(new { dir = Path.GetRelativePath(dir, d), error = ex.Message }); }
        }
        // A missing root yields an empty list.
        if (Directory.Exists(dir)) Walk(dir, 0);
        return list;
    }

    /// <summary>Small *.json files under a root: the launcher's receipts, caches and markers.</summary>
    private static Dictionary<string, string?> SmallJsonFiles(string root, int budget)
    {
        var outp = new Dictionary<string, string?>();
        if (!Directory.Exists(root)) return outp;
        // Searches up to four levels below the root and silently skips folders it cannot access.
        foreach (var f in Directory.EnumerateFiles(root, "*.json",
            new EnumerationOptions { RecurseSubdirectories = true, MaxRecursionDepth = 4, IgnoreInaccessible = true }))
        {
            // never token or account files
            var name = Path.GetFileName(f);
            // Files are skipped by file name alone, whatever their content.
            if (name.Contains("token", StringComparison.OrdinalIgnoreCase)
                || name.Contains("account", StringComparison.OrdinalIgnoreCase)) continue;
            // Files over 200,000 bytes are skipped. The budget is reduced by characters read, so
            // with 20,000 a 15,000-character file leaves 5,000. One more file is then read whole,
            // and after that every file is skipped.
            if (new FileInfo(f).Length > 200_000 || budget <= 0) continue;
            var t = ReadText(f, 200_000);
            budget -= t?.Length ?? 0;
            outp[Path.GetRelativePath(root, f)] = t;
        }
        return outp;
    }

    /// <summary>Locator for files and folders whose name holds <paramref name="needle"/>.</summary>
    private static List<object?> FindNamed(string?[] roots, string needle)
    {
        var hits = new List<object?>();
        // Distinct drops a game state root that is the same string as StateRoot. A null root, used
        // when no client was found, is skipped below.
        foreach (var root in roots.Distinct())
        {
            if (root == null || !Directory.Exists(root)) continue;
            // Matches files and folders whose name contains the needle anywhere, up to eight
            // levels deep.
            foreach (var f in Directory.EnumerateFileSystemEntries(root, "*" + needle + "*",
                new EnumerationOptions { RecurseSubdirectories = true, MaxRecursionDepth = 8, IgnoreInaccessible = true }))
            {
                var fi = new FileInfo(f);
                string? sha = null;
                try
                {
                    // Folders get no hash; only files under 64,000,000 bytes are hashed.
                    if (File.Exists(f) && fi.Length < 64_000_000)
                        using (var s = File.OpenRead(f)) sha = Convert.ToHexString(SHA256.HashData(s)).ToLowerInvariant();
                }
                catch (Exception ex) { sha = "unreadable: " + ex.Message; }
                // Size -1 marks a folder. Unlike Listing, the path here is the full path.
                hits.Add(new { path = f, size = File.Exists(f) ? fi.Length : -1,
                    modified = fi.LastWriteTime.ToString("yyyy-MM-dd HH:mm:ss"), sha256 = sha });
                // Returns as soon as the list holds more than 50 hits.
                if (hits.Count > 50) return hits;
            }
        }
        return hits;
    }

    /// <summary>The few most recently written game logs.</summary>
    private static Dictionary<string, string?> WowLogs(string gameFolder, int lines)
    {
        var outp = new Dictionary<string, string?>();
        var logs = Path.Combine(gameFolder, "Logs");
        if (!Directory.Exists(logs)) return outp;
        // Takes the eight newest non-empty files from the top level of Logs, newest first.
        foreach (var f in new DirectoryInfo(logs).GetFiles("*.*", SearchOption.TopDirectoryOnly)
            .Where(f => f.Length > 0).OrderByDescending(f => f.LastWriteTimeUtc).Take(8))
            outp[f.Name + " (" + f.LastWriteTime.ToString("yyyy-MM-dd HH:mm") + ")"] = Tail(f.FullName, lines);
        return outp;
    }

    /// <summary>Recent launcher logs (the ends of the newest *.log files in the log folder).</summary>
    private static Dictionary<string, string?> LauncherLogs(int budget)
    {
        var outp = new Dictionary<string, string?>();
        if (!Directory.Exists(Log.Folder)) return outp;
        // Takes the six newest *.log files, newest first. All of them share one byte budget.
        foreach (var f in new DirectoryInfo(Log.Folder).GetFiles("*.log")
            .OrderByDescending(f => f.LastWriteTimeUtc).Take(6))
        {
            if (budget <= 0) break;
            using var fs = new FileStream(f.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            // Reads the last min(budget, length) bytes. With 3,000,000 and a 1,000,000-byte newest
            // log, the whole file is read and 2,000,000 is left. A 5,000,000-byte next log then
            // gives its last 2,000,000 bytes, and the loop stops.
            long start = Math.Max(0, fs.Length - Math.Min(budget, fs.Length));
            fs.Seek(start, SeekOrigin.Begin);
            var buf = new byte[fs.Length - start];
            int read = fs.Read(buf, 0, buf.Length);
            budget -= read;
            outp[f.Name] = Redact(Encoding.UTF8.GetString(buf, 0, read));
        }
        return outp;
    }
}
