using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using ValsaLor.Engine;
using Microsoft.Win32;

namespace ValsaLor;

/// <summary>
/// Where the WoW Forever client lives, and how to ask Battle.net for it.
/// </summary>
internal static class GameInstall
{
    /// <summary>
    /// The literal "wowf" is repeated in the product.db pattern, InstallArgs and the battlenet link
    /// rather than read from here, so a change must be made in each place.
    /// </summary>
    internal const string Product = "wowf";

    internal const string BattleNetDownload = "https://download.battle.net/desktop";
    internal const string BattleNetInstallerUrl = "https://downloader.battle.net/download/getInstaller?os=win&installer=Battle.net-Setup.exe";

    /// <summary>
    /// Sources are tried in order: the uninstall records (WOW6432Node view first), then the
    /// battlenet protocol handler, then the default Program Files (x86) folder. Null when none of
    /// them names an existing file.
    /// </summary>
    internal static string? BattleNetExe()
    {
        // The uninstall record is the truth wherever it was installed.
        string[] keys =
        {
            @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\Battle.net",
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\Battle.net",
        };

        foreach (string key in keys)
        {
            // A key that can't be opened or read moves on to the next source instead of failing
            // the whole lookup.
            try
            {
                using var uninstall = Registry.LocalMachine.OpenSubKey(key);

                // InstallLocation holds a folder and DisplayIcon an exe path; both are reduced to
                // a folder before the exe names are probed.
                foreach (string name in new[] { "InstallLocation", "DisplayIcon" })
                {
                    string? value = (uninstall?.GetValue(name) as string)?.Trim('"');
                    if (string.IsNullOrEmpty(value)) continue;

                    string dir = value.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
                        ? Path.GetDirectoryName(value)!
                        : value;

                    string exe = Path.Combine(dir, "Battle.net.exe");
                    if (File.Exists(exe)) return exe;

                    exe = Path.Combine(dir, "Battle.net Launcher.exe");
                    if (File.Exists(exe)) return exe;
                }
            }
            catch (Exception) { }
        }

        try
        {
            using var cmd = Registry.ClassesRoot.OpenSubKey(@"battlenet\shell\open\command");
            string? command = cmd?.GetValue("") as string;
            if (command is not null)
            {
                // For "\"C:\X\Battle.net.exe\" --uri=%1" the quoted part is taken; an unquoted
                // command is cut at the first space. A missing closing quote throws and is caught.
                string path = command.StartsWith("\"")
                    ? command[1..command.IndexOf('"', 1)]
                    : command.Split(' ')[0];
                if (File.Exists(path)) return path;
            }
        }
        catch (Exception) { }

        string fallback = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
            "Battle.net", "Battle.net.exe");
        return File.Exists(fallback) ? fallback : null;
    }

    /// <summary>The state the forever product block records — verified read-only.</summary>
    internal sealed record ForeverInstall(string Root, string? Version, string Exe);

    /// <remarks>Pure read of product.db — installing never writes here.</remarks>
    internal static ForeverInstall? ReadProductDb()
    {
        try
        {
            string db = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Battle.net", "Agent", "product.db");
            if (!File.Exists(db)) return null;

            // Latin1 maps each byte to exactly one char, so binary bytes survive the regex and
            // string offsets equal file offsets.
            string text = Encoding.Latin1.GetString(File.ReadAllBytes(db));
            // The block header names the product twice with one byte between — the
            // product field and the install_root command. Body bytes never read so.
            Match header = Regex.Match(text, @"\x12\x04wowf\x1a\x04wowf|wowf[\x00-\x1f]{1,4}wowf");
            if (!header.Success) return null;

            // Only the 1200 chars from the header are searched, or fewer near the end of the file.
            string block = text.Substring(header.Index, Math.Min(1200, text.Length - header.Index));
            Match root = Regex.Match(block, @"([A-Za-z]:/[^\x00-\x1f]{1,240})");
            if (!root.Success) return null;
            // "C:/Games/WoW/" becomes "C:\Games\WoW".
            // The path is stored as UTF-8, so its bytes are read back as such.
            string installRoot = Encoding.UTF8.GetString(Encoding.Latin1.GetBytes(root.Groups[1].Value))
                .Replace('/', '\\').TrimEnd('\\');

            // Matches a version such as 1.2.3.45678; the build part must have five digits, and
            // Version is null when nothing matches.
            Match version = Regex.Match(block, @"1\.\d+\.\d+\.\d{5}");
            string exe = Path.Combine(installRoot, "_forever_", "Wow.exe");
            return new ForeverInstall(installRoot, version.Success ? version.Value : null, exe);
        }
        catch (Exception)
        {
            // Any read failure, such as a locked file, is reported as not installed.
            return null;
        }
    }

    /// <summary>
    /// Start tries these forms in this order.
    /// </summary>
    internal static string[] InstallArgs =
    {
        "--game=wowf --install",
        "--exec=\"install wowf\"",
    };

    internal static bool ForeverReady(out string? exe, out string why)
    {
        ForeverInstall? install = ReadProductDb();
        // exe is set before the checks, so callers get it even on a false return.
        exe = install is not null && File.Exists(install.Exe) ? install.Exe : null;

        if (install is null)
        {
            why = "WoW Forever is not installed in Battle.net.";
            return false; // resolve by installing
        }

        if (exe is null)
        {
            why = "WoW Forever is installing in Battle.net…";
            return false; // in flight — wait
        }

        string server = LauncherProfile.ServerBuild;
        // An unknown version is treated as ready.
        if (install.Version is not null && !LauncherProfile.AcceptsBuild(install.Version))
        {
            why = $"Battle.net has WoW Forever {install.Version} (Zensazo needs "
                  + $"{LauncherProfile.AcceptedText}).";
            // True when the installed version is newer than the server build, compared part by
            // part as numbers, meaning relaunch; false means install.
            return Version.Parse(install.Version) > Version.Parse(server); // ahead → relaunch; behind → install
        }

        why = $"WoW Forever {install.Version} is installed.";
        return true;
    }

    /// <summary>
    /// The installer Blizzard publishes, downloaded to the state directory and run.
    /// The signature is the only check: the file's bytes must match its Authenticode
    /// signature, signed by "Blizzard Entertainment" with a code-signing certificate that
    /// chains to a trusted root. Anything else is deleted.
    /// </summary>
    internal static async Task<string> InstallBattleNetAsync()
    {
        string dir = Path.Combine(LauncherProfile.StateRoot, "downloads");
        Directory.CreateDirectory(dir);
        string file = Path.Combine(dir, "Battle.net-Setup.exe");

        using (var http = new HttpClient { Timeout = TimeSpan.FromMinutes(3) })
        {
            http.DefaultRequestHeaders.UserAgent.ParseAdd($"ValsaLor/{LauncherProfile.LauncherVersion}");
            // A failed request or the 3-minute timeout throws here, before anything is written.
            byte[] data = await http.GetByteArrayAsync(BattleNetInstallerUrl);
            await File.WriteAllBytesAsync(file, data);
        }

        string? signer = null;
        try
        {
#pragma warning disable SYSLIB0057
            // An unsigned file throws, which leaves signer null and leads to the delete below.
            using var cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(file));
#pragma warning restore SYSLIB0057
            using var chain = new X509Chain();
            chain.ChainPolicy.ApplicationPolicy.Add(new Oid("1.3.6.1.5.5.7.3.3"));
            chain.ChainPolicy.RevocationMode = X509RevocationMode.Online;
            // An expired certificate or an unreachable revocation server does not fail the chain;
            // a certificate reported as revoked still does.
            chain.ChainPolicy.VerificationFlags = X509VerificationFlags.IgnoreNotTimeValid
                | X509VerificationFlags.IgnoreEndRevocationUnknown
                | X509VerificationFlags.IgnoreCertificateAuthorityRevocationUnknown
                | X509VerificationFlags.IgnoreRootRevocationUnknown;
            if (SignedFileIntact(file) && chain.Build(cert)) signer = cert.Subject;
        }
        catch (Exception) { }

        if (signer is null
            || !signer.Contains("Blizzard Entertainment", StringComparison.OrdinalIgnoreCase))
        {
            try { File.Delete(file); } catch (Exception) { }
            throw new IOException("The Battle.net installer download was not signed by Blizzard, so it was not started.");
        }

        // Shell execute lets Windows show the elevation prompt the installer asks for.
        Process.Start(new ProcessStartInfo(file) { UseShellExecute = true });
        return $"Started Blizzard's Battle.net installer ({signer}).";
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WinTrustFileInfo { public int cbStruct; public string pcwszFilePath; public IntPtr hFile, pgKnownSubject; }

    [StructLayout(LayoutKind.Sequential)]
    private struct WinTrustData
    {
        public int cbStruct; public IntPtr pPolicyCallbackData, pSIPClientData;
        public int dwUIChoice, fdwRevocationChecks, dwUnionChoice; public IntPtr pFile;
        public int dwStateAction; public IntPtr hWVTStateData, pwszURLReference;
        public int dwProvFlags, dwUIContext; public IntPtr pSignatureSettings;
    }

    [DllImport("wintrust.dll")]
    private static extern int WinVerifyTrust(IntPtr hwnd, ref Guid action, ref WinTrustData data);

    /// <summary>
    /// True only when the file's Authenticode hash matches its signature (WinVerifyTrust with
    /// WTD_HASH_ONLY_FLAG); the signer and its chain are checked by the caller.
    /// </summary>
    private static bool SignedFileIntact(string file)
    {
        var info = new WinTrustFileInfo { cbStruct = Marshal.SizeOf<WinTrustFileInfo>(), pcwszFilePath = file };
        IntPtr pInfo = Marshal.AllocHGlobal(info.cbStruct);
        try
        {
            Marshal.StructureToPtr(info, pInfo, false);
            // No UI, no revocation check, a file, the hash only.
            var data = new WinTrustData
            {
                cbStruct = Marshal.SizeOf<WinTrustData>(), dwUIChoice = 2, dwUnionChoice = 1, pFile = pInfo, dwProvFlags = 0x200,
            };
            var action = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE"); // WINTRUST_ACTION_GENERIC_VERIFY_V2
            return WinVerifyTrust(IntPtr.Zero, ref action, ref data) == 0;
        }
        finally
        {
            Marshal.DestroyStructure<WinTrustFileInfo>(pInfo);
            Marshal.FreeHGlobal(pInfo);
        }
    }

    internal static string Start()
    {
        string? exe = BattleNetExe();
        if (exe is null) return "Battle.net is not installed.";

        // Argument forms drift between releases — try each in turn.
        foreach (string args in InstallArgs)
        {
            try
            {
                // Only a failure to start the process moves on to the next form; a form that
                // Battle.net ignores still counts as success.
                Process.Start(new ProcessStartInfo(exe, args)
                {
                    UseShellExecute = false,
                    WorkingDirectory = Path.GetDirectoryName(exe)!,
                });
                return $"Started Battle.net: \"{exe}\" {args}";
            }
            catch (Exception ex)
            {
                Log.Write($"Battle.net {args}: {ex.Message}");
            }
        }

        // Last resort, and unlike the attempts above, a failure here reaches the caller.
        Process.Start(new ProcessStartInfo("battlenet://wowf") { UseShellExecute = true });
        return "Opened battlenet://wowf";
    }
}
