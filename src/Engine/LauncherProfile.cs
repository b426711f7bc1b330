/*
 * Holds the launcher's fixed baseline build profile and its shared server state, and checks each
 * step from picking a game executable to launching it. ValidateClientAsync takes a chosen
 * executable and reads its PE header, build and SHA-256 through ReadClientIdentityAsync. A setup
 * helper's BackendResult is checked by ValidateBackendProfileMetadata and turned into a
 * LaunchBuildProfile. ValidatePreparedLaunch then confirms that the prepared profile's junctions,
 * .build.info and config files still match that profile, and EnsurePortal rewrites WTF\Config.wtf
 * with locale and portal settings. ServerHost, ServerBuild and ServerBuilds are static state
 * shared by every caller and changed only through the Use and Set methods.
 */
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace ValsaLor.Engine;

internal static class LauncherProfile
{
    /// <summary>
    /// The verified baseline build. A pinned backend profile must equal it exactly, a derived
    /// profile must be strictly newer, and LaunchBuildProfile.Pinned uses it as its Build.
    /// </summary>
    internal const string Build = "1.60.1.70170";
    /// <summary>
    /// Lowest executable build that EnsureSupportedClientBuild accepts, compared as a
    /// System.Version, so 1.60.1.70449 is rejected and 1.60.1.71139 passes.
    /// </summary>
    internal const string MinimumClientBuild = "1.60.1.70450";
    /// <summary>
    /// Uppercase hex SHA-256 of the baseline client. A pinned result must match it
    /// case-insensitively, and a derived result must carry a different hash.
    /// </summary>
    internal const string ClientSha256 = "369CE842043F6177850947274287FC5A6CEC3EE033A891FAA0400A1D0A475D8E";
    /// <summary>
    /// Byte size that a pinned result's ClientSize must equal.
    /// </summary>
    internal const long ClientSize = 102788816L;
    /// <summary>
    /// 32-hex key that a pinned result's SourceBuildConfigKey must match, ignoring case.
    /// </summary>
    internal const string SourceBuildKey = "d3f2837397a016e380ea51c4e1e78d1d";
    /// <summary>
    /// Names the private build config. ValidateBuildConfig requires that file's MD5 to equal this
    /// key, and the file is stored under config/&lt;first two chars&gt;/&lt;next two
    /// chars&gt;/&lt;key&gt;.
    /// </summary>
    internal const string PrivateBuildKey = "ff256854f2b9a857300741132a8bea80";
    /// <summary>
    /// SHA-256 that the same private build config file must also have, so the file is pinned by two
    /// hashes.
    /// </summary>
    internal const string PrivateBuildConfigSha256 = "aff3cca772520a03781dc95096c581877e4e0447b84822b2f443f5115a193d23";
    /// <summary>
    /// Key of the CDN config file. ValidateCdnConfig requires the file's MD5 to equal it and finds
    /// the file with the same two-level folder layout.
    /// </summary>
    internal const string CdnKey = "7bfef39ed156aa00019d651013213326";
    internal const string DefaultServerHost = "zensazo.example";
    internal const string ServerHostFile = "server-host.txt";
    /// <summary>
    /// Server build assumed until SetServerBuild receives a valid different value; it is also the
    /// first entry of FallbackServerBuilds.
    /// </summary>
    internal const string FallbackServerBuild = "1.60.1.71139";

    /// <summary>
    /// Blank or whitespace input restores DefaultServerHost; anything else is only trimmed here, so
    /// input that needs validation goes through SelectServer.
    /// </summary>
    internal static void UseServerHost(string host) =>
        ServerHost = string.IsNullOrWhiteSpace(host) ? DefaultServerHost : host.Trim();
    internal static string LauncherVersion { get; } =
        (typeof(LauncherProfile).Assembly.GetName().Version ?? throw new InvalidOperationException("Launcher version metadata is missing.")).ToString(3);
    /// <summary>
    /// Current portal host, lowercase when it comes through SelectServer. Portal returns it and
    /// PortalText writes it into Config.wtf.
    /// </summary>
    internal static string ServerHost { get; private set; } = DefaultServerHost;
    internal static string ServerBuild { get; private set; } = FallbackServerBuild;
    internal static readonly string[] FallbackServerBuilds = [FallbackServerBuild, "1.60.1.71091"];
    /// <summary>
    /// Starts as a copy of the fallback list and is replaced as a whole by SetServerBuilds;
    /// AcceptsBuild and AcceptedText read it.
    /// </summary>
    internal static List<string> ServerBuilds { get; private set; } = new(FallbackServerBuilds);
    internal static string Portal => ServerHost;
    internal static string PackageRoot => AppContext.BaseDirectory;

    /// <summary>
    /// Accepts only four-part builds that start with 1 and end in five or six digits, e.g.
    /// 1.60.1.71139. A malformed or unchanged value is ignored silently, and only a real change is
    /// logged.
    /// </summary>
    internal static void SetServerBuild(string b)
    {
        if (!string.IsNullOrWhiteSpace(b) && Regex.IsMatch(b, @"\A1\.[0-9]+\.[0-9]+\.[0-9]{5,6}\z") && b != ServerBuild)
        {
            Log.Write("Server build: " + b + " (from server, was " + ServerBuild + ")");
            ServerBuild = b;
        }
    }

    internal static void SetServerBuilds(IEnumerable<string> list)
    {
        // Null entries become empty strings and fail the pattern. Valid entries are trimmed and
        // deduplicated in first-seen order, so [" 1.60.1.71139", "1.60.1.71139", "x"] becomes
        // ["1.60.1.71139"].
        var all = (list ?? Array.Empty<string>())
            .Select(x => (x ?? "").Trim())
            .Where(x => Regex.IsMatch(x, @"\A1\.[0-9]+\.[0-9]+\.[0-9]{5,6}\z"))
            .Distinct()
            .ToList();
        // An empty result keeps the previous list, so a reply with no usable builds never leaves
        // ServerBuilds empty.
        if (all.Count == 0) return;
        // Logs only when content or order differs from the current list; the assignment below runs
        // either way.
        if (!all.SequenceEqual(ServerBuilds)) Log.Write("Server builds: " + string.Join(", ", all));
        ServerBuilds = all;
    }

    // Is the game's build one the server accepts right now?
    internal static bool AcceptsBuild(string b) =>
        !string.IsNullOrEmpty(b) && (ServerBuilds.Contains(b) || b == ServerBuild);

    // Launch as the client the user actually has.
    internal static void UseClientBuild(string b)
    {
        // Switches only to a build the server accepts. With ServerBuilds [1.60.1.71139,
        // 1.60.1.71091], a client on 1.60.1.71091 becomes ServerBuild, while an unlisted build
        // leaves ServerBuild as it was.
        if (!AcceptsBuild(b) || b == ServerBuild) return;
        Log.Write("Using game build " + b + " (accepted: " + string.Join(", ", ServerBuilds) + ")");
        ServerBuild = b;
    }

    /// <summary>
    /// Example: with ServerBuilds ["1.60.1.71139", "1.60.1.71091"] and ServerBuild "1.60.1.70999",
    /// this reads "1.60.1.71139 or 1.60.1.71091 or 1.60.1.70999".
    /// </summary>
    internal static string AcceptedText =>
        string.Join(" or ", ServerBuilds.Contains(ServerBuild)
            ? ServerBuilds
            : ServerBuilds.Append(ServerBuild));
    /// <summary>
    /// Joins the given game build with AcceptedText. It reads static state, so it lists the builds
    /// known at the moment it is called.
    /// </summary>
    internal static string UpdatingMessage(string build) =>
        "Zensazo is updating for the new game patch. Your game is " + build +
        " and the server is still on " + AcceptedText +
        ". Battle.net and Blizzard's realms keep working; try Zensazo again soon (watch the news on the right).";
    /// <summary>
    /// Per-user ValsaLor folder under local application data. DoNotVerify returns the path even if
    /// the folder does not exist yet, which is why SaveSelection creates it before writing.
    /// </summary>
    internal static string StateRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify),
        "ValsaLor");
    /// <summary>
    /// JSON file that LoadSavedSelection reads and SaveSelection replaces.
    /// </summary>
    internal static string SettingsPath => Path.Combine(StateRoot, "settings.json");

    /// <summary>
    /// Applies a realmlist typed or chosen by the player. NormalizeServer's ArgumentException
    /// reaches the caller, and the current server stays.
    /// </summary>
    internal static void SelectServer(string realmlist) => UseServerHost(NormalizeServer(realmlist));

    /// <summary>
    /// A packaged realmlist wins even when a saved one exists. Otherwise a non-blank saved value is
    /// returned trimmed, and with neither the method returns null.
    /// </summary>
    internal static string InitialRealmlist(string saved, string? packaged)
    {
        return packaged ?? (!string.IsNullOrWhiteSpace(saved) ? saved.Trim() : null);
    }

    /// <summary>
    /// Null or blank input maps to DefaultServerHost. An accepted value is returned lowercased,
    /// e.g. " MyRealm " becomes "myrealm".
    /// </summary>
    internal static string NormalizeServer(string? realmlist)
    {
        var value = realmlist?.Trim() ?? "";
        if (value.Length == 0) return DefaultServerHost;
        if (value.Length > 253 || value.Contains("..") || !Regex.IsMatch(value, @"\A[A-Za-z0-9](?:[A-Za-z0-9.-]*[A-Za-z0-9])?\z") || Uri.CheckHostName(value) == UriHostNameType.Unknown)
            throw new ArgumentException("Enter the realmlist as a server name or IPv4 address, without http://, a port or a path.");
        return value.ToLowerInvariant();
    }

    /// <summary>
    /// Resolves a forward-slash package path such as "setup/casc.pyd" under the application base
    /// directory, using the platform separator.
    /// </summary>
    internal static string Asset(string relative) =>
        Path.Combine(PackageRoot, relative.Replace('/', Path.DirectorySeparatorChar));

    /// <summary>
    /// Path comparisons in the prepared-launch checks ignore case only on Windows.
    /// </summary>
    private static StringComparison PathComparison =>
        OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
    /// <summary>
    /// State normally lives under LocalApplicationData. It moves to
    /// "&lt;drive&gt;\ValsaLor-State" only when the game data (dataRoot, or else the
    /// client) is on another drive and the client's grandparent folder is not that drive's root.
    /// Example: D:\Games\WoW\_classic_beta_\WowB.exe gives D:\ValsaLor-State, while
    /// D:\_classic_beta_\WowB.exe keeps StateRoot.
    /// </summary>
    internal static string GameStateRoot(string client, string? dataRoot)
    {
        // The drive root comes from dataRoot when it is given, else from the client. GetFullPath
        // first resolves relative inputs against the current directory.
        var root = Path.GetPathRoot(!string.IsNullOrWhiteSpace(dataRoot) ? Path.GetFullPath(dataRoot) : Path.GetFullPath(client));
        var systemRoot = Path.GetPathRoot(StateRoot);
        // The same drive as the per-user StateRoot, or a path with no root at all, keeps the
        // default location.
        if (string.IsNullOrEmpty(root) || string.Equals(root, systemRoot, StringComparison.OrdinalIgnoreCase)) return StateRoot;
        var wowFolder = Path.GetDirectoryName(Path.GetFullPath(client));
        var baseFolder = wowFolder == null ? null : Path.GetDirectoryName(wowFolder);
        // Trailing separators are trimmed on both sides, so a grandparent of "D:\" compares equal
        // to the root "D:\".
        if (baseFolder == null || string.Equals(Path.GetFullPath(baseFolder).TrimEnd(Path.DirectorySeparatorChar), root.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
            return StateRoot;
        return Path.Combine(root, "ValsaLor-State");
    }

    /// <summary>
    /// Maps launcher language ids to display names and client locale codes. Both English entries
    /// use enUS, so a lookup by locale always resolves enUS to the first entry, eu-en.
    /// </summary>
    internal static readonly GameLanguage[] GameLanguages =
    [
        new("eu-en", "English (Europe)", "enUS"),
        new("us-en", "English (Americas)", "enUS"),
        new("de", "Deutsch (Europe)", "deDE"), new("fr", "Français (Europe)", "frFR"),
        new("es", "Español (Europe)", "esES"), new("es-mx", "Español (América Latina)", "esMX"),
        new("it", "Italiano (Europe)", "itIT"), new("pt", "Português (Brasil)", "ptBR"),
        new("ru", "Русский (Europe)", "ruRU"), new("ko", "한국어 (Korea)", "koKR"), new("zh-tw", "繁體中文 (Taiwan)", "zhTW"), new("zh-cn", "简体中文 (China)", "zhCN")
    ];

    /// <summary>
    /// Ids match exactly and case-sensitively. A null or unknown id throws, so PortalText with a
    /// bad languageId fails before it touches the config text.
    /// </summary>
    internal static GameLanguage GameLanguageById(string? id) =>
        GameLanguages.FirstOrDefault(language => language.Id == id)
        ?? throw new ArgumentException("Choose a game language from the launcher.");

    internal static string InitialLanguageId(LauncherSelection saved)
    {
        // A saved id that is still in the list wins; the null-forgiving return holds because Any
        // matched a non-null id.
        if (GameLanguages.Any(language => language.Id == saved.Language)) return saved.Language!;

        try
        {
            // Reads Config.wtf in the WTF folder beside the saved client. A null client makes the
            // path calls throw, and the catch below turns that into the default.
            var config = File.ReadAllText(Path.Combine(Path.GetDirectoryName(saved.Client)!, "WTF", "Config.wtf"));
            var locale = config.Replace("\r\n", "\n").Split('\n')
                .Where(line => IsSetting(line, "textLocale"))
                .Select(line => SettingValue(line, "textLocale"))
                .LastOrDefault();
            // The last textLocale line decides, with enGB mapped to enUS; e.g. frFR gives "fr",
            // and an unknown or missing locale gives eu-en.
            return GameLanguages.FirstOrDefault(language => language.Locale == NormalizeClientLocale(locale ?? ""))?.Id ?? "eu-en";
        }
        catch
        {
            return "eu-en";
        }
    }

    /// <summary>
    /// Win32 call that adds a second name for an existing file's data. It returns false rather than
    /// throwing when linking fails, e.g. across volumes.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern bool CreateHardLink(string lpFileName, string lpExistingFileName, IntPtr lpSecurityAttributes);
    /// <summary>
    /// Key that RequiredGameChange sets to true in Exception.Data, which separates "game files
    /// changed, verify again" failures from other IOExceptions.
    /// </summary>
    internal const string RequiredGameChangeMarker = "Zensazo.RequiredGameChange";
    /// <summary>
    /// Produces WowB-ForeverLocal.exe beside the chosen executable, sourced from Wow.exe in that
    /// folder when it exists and otherwise from the chosen file. It returns the local path, which
    /// the later checks and launch use.
    /// </summary>
    internal static string EnsureForeverLocalExecutable(string path)
    {
        path = Path.GetFullPath(path);
        var folder = Path.GetDirectoryName(path)
            ?? throw new IOException("The selected game folder is missing.");
        var spare = Path.Combine(folder, "Wow.exe");
        var local = Path.Combine(folder, "WowB-ForeverLocal.exe");
        var source = File.Exists(spare) ? spare : path;
        if (!File.Exists(source)) throw new FileNotFoundException("Wow.exe is missing from the Forever game folder.", source);
        // An existing local copy is reused only when its length equals the source's. Selecting the
        // local copy itself with no Wow.exe present therefore returns it, because a file always
        // matches its own length.
        if (File.Exists(local))
        {
            try
            {
                if (new FileInfo(local).Length == new FileInfo(source).Length)
                    return local;
            }
            catch (IOException) { }
            // A failed delete is ignored; the linked or copied file is then written over it by the
            // overwriting copy below.
            try { File.Delete(local); } catch (IOException) { }
        }
        // Tries a hard link first and falls back to an overwriting copy when the call returns
        // false or throws.
        try { if (!CreateHardLink(local, source, IntPtr.Zero)) File.Copy(source, local, true); }
        catch (Exception) { File.Copy(source, local, true); }
        return local;
    }
    /// <summary>
    /// Accepts Wow.exe, WowB.exe or WowB-ForeverLocal.exe, or any file inside a _forever_ or
    /// _classic_beta_ folder. Forever executables are swapped for the local copy before their build
    /// is read, so the returned path can differ from the input, and the build must meet
    /// MinimumClientBuild.
    /// </summary>
    internal static async Task<string> ValidateClientAsync(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) throw new IOException("Select your complete WoW Beta 1.60.1.70450 game folder or a compatible newer client.");
        var path = Path.GetFullPath(value.Trim());
        var name = Path.GetFileName(path);
        // WowB-ForeverLocal.exe counts as both forever and classic, so it always passes through
        // EnsureForeverLocalExecutable.
        bool forever = name.Equals("Wow.exe", StringComparison.OrdinalIgnoreCase) ||
            name.Equals("WowB-ForeverLocal.exe", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(Path.GetFileName(Path.GetDirectoryName(path)), "_forever_", StringComparison.OrdinalIgnoreCase);
        bool classic = name.Equals("WowB.exe", StringComparison.OrdinalIgnoreCase) ||
            name.Equals("WowB-ForeverLocal.exe", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(Path.GetFileName(Path.GetDirectoryName(path)), "_classic_beta_", StringComparison.OrdinalIgnoreCase);
        if (!forever && !classic) throw new IOException("Choose Wow.exe in World of Warcraft\\_forever_ (latest) or WowB.exe in _classic_beta_.");
        if (!File.Exists(path)) throw new FileNotFoundException("The selected client executable is missing.", path);
        if (forever) path = EnsureForeverLocalExecutable(path);
        EnsureSupportedClientBuild((await ReadClientIdentityAsync(path)).Build);
        return path;
    }

    /// <summary>
    /// Requires four numeric parts in canonical form: "1.60.1" fails the pattern, and
    /// "1.60.1.070450" fails the round-trip through Version.ToString. The build is then compared
    /// with MinimumClientBuild part by part.
    /// </summary>
    internal static void EnsureSupportedClientBuild(string build)
    {
        if (!Regex.IsMatch(build, @"\A[0-9]+\.[0-9]+\.[0-9]+\.[0-9]+\z") ||
            !Version.TryParse(build, out var parsed) || parsed.ToString() != build ||
            parsed < Version.Parse(MinimumClientBuild))
            throw new IOException("This launcher requires WoW Beta 1.60.1.70450 or a compatible newer client. Select or update to the latest Beta client.");
    }

    private static bool CompleteBuild(string text) =>
        Regex.IsMatch(text, @"\A[0-9]+\.[0-9]+\.[0-9]+\.[0-9]+\z") &&
        Version.TryParse(text, out var parsed) && parsed.Major > 0 && parsed.Revision > 0 && parsed.ToString() == text;

    /// <summary>
    /// Checks the PE headers, reads the build, then hashes the whole file from the same stream.
    /// FileShare.Read keeps writers out while the stream is open, so size and hash come from one
    /// unchanged file.
    /// </summary>
    internal static async Task<ClientIdentity> ReadClientIdentityAsync(string path)
    {
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 4 * 1024 * 1024, FileOptions.SequentialScan);
        using (var reader = new BinaryReader(stream, Encoding.UTF8, true))
        {
            // Requires at least 256 bytes and the "MZ" DOS signature, read little-endian as
            // 0x5A4D.
            if (stream.Length < 256 || reader.ReadUInt16() != 0x5a4d) throw new IOException("The selected file is not a Windows game executable.");
            // Offset 60 holds e_lfanew, the file offset of the PE header; the check below ensures
            // the 26 bytes read from there lie inside the file.
            stream.Position = 60; var offset = reader.ReadUInt32();
            if (offset > stream.Length - 26) throw new IOException("The selected game has an invalid executable header.");
            // Requires the "PE\0\0" signature followed by machine type 0x8664 (x64).
            stream.Position = offset; if (reader.ReadUInt32() != 0x4550 || reader.ReadUInt16() != 0x8664)
                throw new IOException("Choose the Windows 64-bit Beta game executable.");
            // offset+22 is the COFF Characteristics field, and offset+24 is the Magic field at the
            // start of the optional header.
            stream.Position = offset + 22; var characteristics = reader.ReadUInt16(); var optional = reader.ReadUInt16();
            // Characteristics bit 2 marks an executable image and bit 0x2000 a DLL; Magic 0x20B
            // marks PE32+.
            if ((characteristics & 2) == 0 || (characteristics & 0x2000) != 0 || optional != 0x20b) throw new IOException("Choose the Windows 64-bit Beta game executable.");
        }
        // Use the executable's own version resource when FileVersionInfo
        // does not report a complete build.
        string build = "";
        // FileVersionInfo failures are swallowed; the resulting empty build then triggers the
        // PeVersion fallback below.
        try { build = FileVersionInfo.GetVersionInfo(path).FileVersion?.Trim() ?? ""; } catch (Exception) { }
        // PeVersion is consulted only when the reported version is incomplete, and its value is
        // used only when it is complete itself.
        if (!CompleteBuild(build) && PeVersion.ReadFileVersion(path)?.Trim() is { Length: > 0 } peVersion && CompleteBuild(peVersion))
        {
            Log.Write("Game version read from the executable's version resource (" + peVersion + "); Windows reported \"" + build + "\"" + (WinePlatform.IsWine ? " under " + WinePlatform.Version : "") + ".");
            build = peVersion;
        }
        if (!CompleteBuild(build) || !Version.TryParse(build, out var parsedBuild))
            throw new IOException("The game executable does not identify a complete client build version.");
        var normalizedBuild = parsedBuild.ToString();
        // Rewinds after the header reads so the hash covers the file from byte 0.
        // Convert.ToHexString yields uppercase, and later comparisons ignore case.
        stream.Position = 0;
        var sha256 = Convert.ToHexString(await SHA256.HashDataAsync(stream));
        return new(normalizedBuild, stream.Length, sha256);
    }

    /// <summary>
    /// Checks the shape of the helper's result: schema 1, mode pinned or derived, the beta product,
    /// a canonical four-part build, a positive size and hex fields of the right lengths. A pinned
    /// result must then match every baseline constant; a derived one must have a build above Build
    /// and a hash other than ClientSha256.
    /// </summary>
    internal static void ValidateBackendProfileMetadata(BackendResult result, bool requireCandidate)
    {
        static bool Equal(string left, string right) => left.Equals(right, StringComparison.OrdinalIgnoreCase);
        static bool Hex(string value, int size) => Regex.IsMatch(value, $@"\A[0-9a-fA-F]{{{size}}}\z");
        // An unprepared derived result may leave both private config fields empty, but only when
        // the caller does not require a candidate.
        var noProfileIsExpected = !requireCandidate && !result.Prepared &&
            result.ProfileMode == "derived" &&
            result.PrivateBuildConfigKey.Length == 0 && result.PrivateBuildConfigSha256.Length == 0;
        if (result.ProfileSchema != 1 || result.ProfileMode is not ("pinned" or "derived") ||
            result.Product != "wow_classic_beta" ||
            !Regex.IsMatch(result.Build, @"\A[0-9]+\.[0-9]+\.[0-9]+\.[0-9]+\z") ||
            !Version.TryParse(result.Build, out var parsedBuild) ||
            parsedBuild.ToString() != result.Build || result.ClientSize <= 0 ||
            !Hex(result.ClientSha256, 64) || !Hex(result.SourceBuildConfigKey, 32) ||
            !Hex(result.CdnConfigKey, 32) || (!noProfileIsExpected &&
            (!Hex(result.PrivateBuildConfigKey, 32) || !Hex(result.PrivateBuildConfigSha256, 64))))
            throw new IOException("The game setup helper did not return a complete verified Beta build profile. Extract the current full launcher package.");

        if (result.ProfileMode == "pinned")
        {
            if (result.Build != Build || result.ClientSize != ClientSize ||
                !Equal(result.ClientSha256, ClientSha256) || !Equal(result.SourceBuildConfigKey, SourceBuildKey) ||
                !Equal(result.PrivateBuildConfigKey, PrivateBuildKey) ||
                !Equal(result.PrivateBuildConfigSha256, PrivateBuildConfigSha256))
                throw new IOException("The prepared baseline Beta profile differs from the launcher's verified build.");
        }
        else if (parsedBuild <= Version.Parse(Build) || Equal(result.ClientSha256, ClientSha256))
        {
            // For example, a derived result claiming 1.60.1.70170 or lower, or carrying the
            // baseline hash, ends here.
            throw new IOException("A locally derived Beta profile must belong to a newer client build.");
        }
    }

    /// <summary>
    /// Validates with requireCandidate true, so the private key and hash are always required. Keys
    /// are lowercased for building paths, and the config hash is uppercased.
    /// </summary>
    internal static LaunchBuildProfile ProfileFromResult(BackendResult result)
    {
        ValidateBackendProfileMetadata(result, true);
        return new(result.Build, result.PrivateBuildConfigKey.ToLowerInvariant(), result.CdnConfigKey.ToLowerInvariant(), result.PrivateBuildConfigSha256.ToUpperInvariant());
    }

    /// <summary>
    /// The private fields are required only once the result says it is prepared. The executable is
    /// then read and hashed again; any difference in build, size or hash from the result counts as
    /// a game change, and the minimum build check runs last.
    /// </summary>
    internal static async Task ValidateBackendClientIdentityAsync(BackendResult result, string path)
    {
        ValidateBackendProfileMetadata(result, result.Prepared);
        var identity = await ReadClientIdentityAsync(path);
        if (identity.Build != result.Build || identity.Size != result.ClientSize || !identity.Sha256.Equals(result.ClientSha256, StringComparison.OrdinalIgnoreCase))
            throw RequiredGameChange("The selected game changed after its build was checked. Close the game updater and try Play again.");
        EnsureSupportedClientBuild(identity.Build);
    }

    /// <summary>
    /// Hashes every file BackendIntegrity knows first, then checks that each listed required file
    /// exists; any failure throws an IOException that names the file or asks to extract the package
    /// again.
    /// </summary>
    internal static void ValidatePackage()
    {
        BackendIntegrity.Validate();
        foreach (var required in new[] { "runtime/python.exe", "runtime/python312.zip", "setup/prepare_client.pyd", "setup/zensazo_wowf_bridge.py", "setup/casc.pyd",
                "setup/blte.pyd", "setup/jenkins.pyd", "setup/delta.pyd", "setup/auto_overlay.pyd",
                "assets/overlay/manifest.json", "assets/overlay/build-config" })
            if (!File.Exists(Asset(required))) throw new IOException("Launcher package is incomplete: " + required + ". Extract the full package.");
    }

    // Checks the prepared profile's paths only; nothing here hashes a file.
    internal static LaunchBuildProfile ValidatePreparedLaunchResult(BackendResult result, string clientPath)
    {
        // The build must meet the minimum before ProfileFromResult validates the rest of the
        // metadata.
        EnsureSupportedClientBuild(result.Build);
        var build = ProfileFromResult(result);
        if (!result.Ok || !result.Prepared || string.IsNullOrWhiteSpace(result.LaunchPath) ||
            string.IsNullOrWhiteSpace(result.WorkingDirectory) || string.IsNullOrWhiteSpace(result.ProfileRoot))
            throw new IOException("The game profile is not fully prepared.");
        var fullLaunchPath = Path.GetFullPath(result.LaunchPath);
        var workingDirectory = Path.GetFullPath(result.WorkingDirectory);
        var profileRoot = Path.GetFullPath(result.ProfileRoot);
        // The prepared executable must keep the client's file name, e.g. both end in
        // WowB-ForeverLocal.exe.
        if (!Path.GetFileName(fullLaunchPath).Equals(Path.GetFileName(clientPath), StringComparison.OrdinalIgnoreCase))
            throw new IOException("Prepared profile has an unexpected executable name.");
        // Enforces the layout ProfileRoot\<game folder>\<executable>: the working directory is the
        // executable's folder, and its parent is exactly the profile root.
        if (!workingDirectory.Equals(Path.GetDirectoryName(fullLaunchPath), PathComparison))
            throw new IOException("Prepared profile has an invalid game working directory.");
        if (!string.Equals(Path.GetDirectoryName(workingDirectory), profileRoot, PathComparison))
            throw new IOException("Prepared game directory is outside its private build profile.");
        return build;
    }

    /// <summary>
    /// Runs the path checks again, then inspects the disk. The game folder and Data must be
    /// junctions, the game junction must lead to the client's real folder, and Data must lead to
    /// storage holding a config folder and a data folder with at least one data.* file. Both config
    /// files must then match their hashes.
    /// </summary>
    internal static void ValidatePreparedLaunch(BackendResult result, string clientPath)
    {
        var build = ValidatePreparedLaunchResult(result, clientPath);
        var fullLaunchPath = Path.GetFullPath(result.LaunchPath!);
        var workingDirectory = Path.GetFullPath(result.WorkingDirectory!);
        var profileRoot = Path.GetFullPath(result.ProfileRoot!);
        if (!Directory.Exists(workingDirectory) || !File.Exists(fullLaunchPath)) throw new IOException("Prepared profile has an invalid game working directory.");
        if (!File.Exists(Path.Combine(profileRoot, ".build.info")) || !Directory.Exists(Path.Combine(profileRoot, "Data")))
            throw new IOException("Prepared profile is missing its private build selector or Data directory.");
        if (!BuildInfoSelectsPrivateBuild(Path.Combine(profileRoot, ".build.info"), build))
            throw RequiredGameChange("The private game profile no longer selects the Beta build that was verified.");

        var release = Path.GetDirectoryName(clientPath)!;
        var gameInfo = new DirectoryInfo(workingDirectory);
        var dataInfo = new DirectoryInfo(Path.Combine(profileRoot, "Data"));
        if (!gameInfo.Attributes.HasFlag(FileAttributes.ReparsePoint) || !dataInfo.Attributes.HasFlag(FileAttributes.ReparsePoint))
            throw RequiredGameChange("The profile must use verified game and Data junctions, without another game copy.");
        var target = gameInfo.ResolveLinkTarget(true)?.FullName;
        // The client's folder may itself be a link, so both sides are resolved to their final
        // targets before they are compared; a folder that is not a link compares as itself.
        var releaseTarget = new DirectoryInfo(release).ResolveLinkTarget(true)?.FullName ?? release;
        if (target == null || !Path.GetFullPath(target).TrimEnd(Path.DirectorySeparatorChar).Equals(Path.GetFullPath(releaseTarget).TrimEnd(Path.DirectorySeparatorChar), PathComparison))
            throw RequiredGameChange("The private game junction points to a different Beta folder.");
        var dataTarget = dataInfo.ResolveLinkTarget(true)?.FullName;
        // A Data junction that does not resolve, or storage with no data.* file, counts as a game
        // change; missing data or config folders are a plain IOException.
        if (dataTarget == null)
            throw RequiredGameChange("The private Data junction does not resolve to the prepared game storage.");
        if (!Directory.Exists(Path.Combine(dataTarget, "data")) || !Directory.Exists(Path.Combine(dataTarget, "config")))
            throw new IOException("The private Data junction does not resolve to the prepared game storage.");
        if (!Directory.EnumerateFiles(Path.Combine(dataTarget, "data"), "data.*").Any())
            throw RequiredGameChange("The private Data junction does not resolve to the prepared game storage.");
        var privateKey = build.PrivateBuildKey;
        // The path uses the key's first two and next two characters as folders: a key "abcd…"
        // lives at config\ab\cd\abcd….
        var configPath = Path.Combine(dataTarget, "config", privateKey[..2], privateKey[2..4], privateKey);
        var configInfo = new FileInfo(configPath);
        if (!configInfo.Exists)
            throw new IOException("The prepared game configuration is missing or has an unexpected size. Verify game data before launching.");
        // Limits the size to between 1 byte and 4 MiB before the whole file is read into memory
        // for hashing.
        if (configInfo.Length <= 0 || configInfo.Length > 4 * 1024 * 1024)
            throw RequiredGameChange("The prepared game configuration is missing or has an unexpected size. Verify game data before launching.");
        ValidateBuildConfig(File.ReadAllBytes(configPath), build);
        ValidateCdnConfig(dataTarget, build);
    }

    internal static async Task ValidatePreparedLaunchAsync(BackendResult result, string clientPath)
    {
        // Checks the executable's identity, including a full hash, before the on-disk profile
        // checks.
        await ValidateBackendClientIdentityAsync(result, clientPath);
        ValidatePreparedLaunch(result, clientPath);
    }

    /// <summary>
    /// Builds an IOException tagged with RequiredGameChangeMarker so callers can detect the tag
    /// through Exception.Data.
    /// </summary>
    internal static IOException RequiredGameChange(string message, Exception? inner = null) =>
        new(message, inner) { Data = { [RequiredGameChangeMarker] = true } };

    /// <summary>
    /// The file's MD5 must equal the private build key, which names the file by its own content
    /// hash, and its SHA-256 must equal the profile's config hash.
    /// </summary>
    internal static void ValidateBuildConfig(byte[] contents, LaunchBuildProfile expected)
    {
        var md5 = Convert.ToHexString(MD5.HashData(contents));
        var sha256 = Convert.ToHexString(SHA256.HashData(contents));
        if (!md5.Equals(expected.PrivateBuildKey, StringComparison.OrdinalIgnoreCase) ||
            !sha256.Equals(expected.PrivateBuildConfigSha256, StringComparison.OrdinalIgnoreCase))
            throw RequiredGameChange("The prepared game configuration changed after verification. Close the game updater and verify game data.");
    }

    /// <summary>
    /// Rejects an invalid key, a missing file, a reparse point, a size of zero or over 4 MiB, and
    /// any MD5 that differs from the key.
    /// </summary>
    internal static void ValidateCdnConfig(string dataDirectory, LaunchBuildProfile expected)
    {
        var key = expected.CdnKey;
        if (!Regex.IsMatch(key, @"\A[0-9a-fA-F]{32}\z")) throw new IOException("The prepared Beta profile has an invalid CDN configuration key.");
        var path = Path.Combine(dataDirectory, "config", key[..2], key[2..4], key);
        var info = new FileInfo(path);
        if (!info.Exists) throw new IOException("The selected Beta CDN configuration is missing or linked. Verify game data before launching.");
        if (info.Attributes.HasFlag(FileAttributes.ReparsePoint))
            throw RequiredGameChange("The selected Beta CDN configuration is missing or linked. Verify game data before launching.");
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (stream.Length <= 0 || stream.Length > 4 * 1024 * 1024 || !Convert.ToHexString(MD5.HashData(stream)).Equals(key, StringComparison.OrdinalIgnoreCase))
            throw RequiredGameChange("The selected Beta CDN configuration changed after verification. Close the game updater and verify game data.");
    }

    internal static bool BuildInfoSelectsPrivateBuild(string buildInfoPath, LaunchBuildProfile? expected = null)
    {
        return BuildInfoSelectsPrivateBuildText(File.ReadAllText(buildInfoPath), expected);
    }

    /// <summary>
    /// Parses the pipe-separated .build.info, using the pinned profile when expected is null.
    /// Header cells keep only the text before '!', so "Active!DEC:1" names the Active column.
    /// Header names must be unique and must include the six required columns.
    /// </summary>
    internal static bool BuildInfoSelectsPrivateBuildText(string contents, LaunchBuildProfile? expected = null)
    {
        expected ??= LaunchBuildProfile.Pinned;
        var lines = contents.Replace("\r\n", "\n").Split('\n');
        if (lines.Length < 2) return false;
        var columns = lines[0].Split('|').Select(cell => cell.Split('!')[0]).ToArray();
        if (columns.Distinct(StringComparer.OrdinalIgnoreCase).Count() != columns.Length) return false;
        var product = Array.FindIndex(columns, h => h.Equals("Product", StringComparison.OrdinalIgnoreCase));
        var buildKey = Array.FindIndex(columns, h => h.Equals("Build Key", StringComparison.OrdinalIgnoreCase));
        var active = Array.FindIndex(columns, h => h.Equals("Active", StringComparison.OrdinalIgnoreCase));
        var version = Array.FindIndex(columns, h => h.Equals("Version", StringComparison.OrdinalIgnoreCase));
        var cdnKey = Array.FindIndex(columns, h => h.Equals("CDN Key", StringComparison.OrdinalIgnoreCase));
        var cdnPath = Array.FindIndex(columns, h => h.Equals("CDN Path", StringComparison.OrdinalIgnoreCase));
        if (product < 0 || buildKey < 0 || active < 0 || version < 0 || cdnKey < 0 || cdnPath < 0)
            return false;

        var selected = 0;
        foreach (var line in lines.Skip(1))
        {
            var cells = line.Split('|');
            // Rows for other products, or too short to hold a Product cell, are skipped.
            if (cells.Length <= product || !cells[product].Equals("wow_classic_beta", StringComparison.OrdinalIgnoreCase)) continue;
            // A beta row too short for the widest required column fails the whole file instead of
            // being skipped.
            if (cells.Length <= new[] { product, buildKey, active, version, cdnKey, cdnPath }.Max()) return false;
            // Every beta row must be active and carry the expected build key, version, CDN key and
            // the tpr/wow path; one mismatching row makes the whole result false.
            if (cells[active] != "1" || !cells[buildKey].Equals(expected.PrivateBuildKey, StringComparison.OrdinalIgnoreCase)
                || !cells[version].Equals(expected.Build, StringComparison.OrdinalIgnoreCase) || !cells[cdnKey].Equals(expected.CdnKey, StringComparison.OrdinalIgnoreCase)
                || !cells[cdnPath].Equals("tpr/wow", StringComparison.OrdinalIgnoreCase)) return false;
            selected++;
        }
        // No beta row, or two matching rows, both return false.
        return selected == 1;
    }

    /// <summary>
    /// Drops every SET portal line, optionally rewrites textLocale and audioLocale, then appends
    /// SET portal with the current ServerHost. The output uses CRLF, ends with exactly one CRLF and
    /// has leading blank lines removed.
    /// </summary>
    internal static string PortalText(string original, (string Text, string Audio)? installedLocale = null, string? languageId = null)
    {
        var selectedLanguage = languageId == null ? null : GameLanguageById(languageId);
        // A chosen language overrides the locales installed with the build.
        if (selectedLanguage != null) installedLocale = (selectedLanguage.Locale, selectedLanguage.Locale);
        var lines = original.Replace("\r\n", "\n").Split('\n').Where(line => !Regex.IsMatch(line, @"^\s*SET\s+portal\s+", RegexOptions.IgnoreCase)).ToList();
        if (installedLocale is {} locale)
        {
            var requiredSettings = new (string Name, string Value)[]
            {
                ("textLocale", locale.Text),
                ("audioLocale", locale.Audio)
            };
            foreach (var (name, installed) in requiredSettings)
            {
                var matching = lines.Where(line => IsSetting(line, name)).ToList();
                var current = matching.Count > 0 ? SettingValue(matching[^1], name) : null;
                // With a chosen language, a single line already holding that locale is kept;
                // duplicate lines or a different value are rewritten.
                if (selectedLanguage != null && matching.Count == 1 && current == selectedLanguage.Locale) continue;
                // Without a chosen language, keep a valid language already set in the game config.
                if (selectedLanguage == null && !string.IsNullOrWhiteSpace(current) && NormalizeClientLocale(current) == current) continue;
                // Priority: the chosen locale, then the last non-blank existing value, then the
                // installed locale. For example, with no chosen language, SET textLocale "enGB"
                // becomes SET textLocale "enUS".
                var replacement = NormalizeClientLocale(selectedLanguage?.Locale ?? matching.Select(line => SettingValue(line, name)).LastOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? installed);
                // Every old line for the setting is removed before the one new line is appended at
                // the end.
                lines.RemoveAll(line => IsSetting(line, name));
                lines.Add($"SET {name} \"{NormalizeClientLocale(replacement)}\"");
            }
        }
        return (string.Join("\r\n", lines).TrimEnd('\r', '\n') + "\r\nSET portal \"" + Portal + "\"\r\n").TrimStart('\r', '\n');
    }

    /// <summary>
    /// Case-insensitive "SET name" match that allows leading whitespace; the required whitespace
    /// after the name keeps textLocale from matching textLocaleX.
    /// </summary>
    private static bool IsSetting(string line, string name) => Regex.IsMatch(line, @"^\s*SET\s+" + Regex.Escape(name) + @"\s+", RegexOptions.IgnoreCase);
    /// <summary>
    /// Treats enGB as enUS; every other code passes through unchanged.
    /// </summary>
    private static string NormalizeClientLocale(string locale) => locale.Equals("enGB", StringComparison.OrdinalIgnoreCase) ? "enUS" : locale;
    /// <summary>
    /// Returns the quoted value only when the whole line is SET name "value"; an unquoted value or
    /// trailing text gives null.
    /// </summary>
    private static string? SettingValue(string line, string name)
    {
        var match = Regex.Match(line, @"^\s*SET\s+" + Regex.Escape(name) + @"\s+""([^""]*)""\s*$", RegexOptions.IgnoreCase);
        return match.Success ? match.Groups[1].Value : null;
    }

    /// <summary>
    /// Runs only on a file that passes BuildInfoSelectsPrivateBuildText. The Tags cell of the beta
    /// row must hold exactly one "xxYY text?" tag and one "xxYY speech?" tag; e.g. "deDE speech?
    /// enUS text?" gives (enUS, deDE), and zero or several of either gives null.
    /// </summary>
    internal static (string Text, string Audio)? LocaleFromBuildInfo(string contents, LaunchBuildProfile? expected = null)
    {
        if (!BuildInfoSelectsPrivateBuildText(contents, expected)) return null;
        var lines = contents.Replace("\r\n", "\n").Split('\n');
        var columns = lines[0].Split('|').Select(cell => cell.Split('!')[0]).ToArray();
        if (columns.Count(column => column.Equals("Tags", StringComparison.OrdinalIgnoreCase)) != 1 ||
            columns.Count(column => column.Equals("Product", StringComparison.OrdinalIgnoreCase)) != 1)
            return null;
        var tags = Array.FindIndex(columns, column => column.Equals("Tags", StringComparison.OrdinalIgnoreCase));
        var product = Array.FindIndex(columns, column => column.Equals("Product", StringComparison.OrdinalIgnoreCase));
        // Single cannot throw here: the check above found exactly one beta row at this same
        // Product index.
        var selected = lines.Skip(1).Select(line => line.Split('|'))
            .Single(cells => cells.Length > product && cells[product].Equals("wow_classic_beta", StringComparison.OrdinalIgnoreCase));
        if (selected.Length <= tags)
            return null;
        var textTags = Regex.Matches(selected[tags], @"\b([a-z]{2}[A-Z]{2}) text\?");
        var audioTags = Regex.Matches(selected[tags], @"\b([a-z]{2}[A-Z]{2}) speech\?");
        if (textTags.Count != 1 || audioTags.Count != 1) return null;
        return (textTags[0].Groups[1].Value, audioTags[0].Groups[1].Value);
    }

    /// <summary>
    /// Requires the profile's .build.info to still select the profile's build, then computes the
    /// new Config.wtf text. Both locale settings must end up non-blank, or the method throws before
    /// anything is written. Changed text is written after a UTC-timestamped backup, as UTF-8
    /// without a BOM; unchanged text leaves the file alone.
    /// </summary>
    internal static void EnsurePortal(string gameFolder, BackendResult result, string? languageId = null)
    {
        var build = ProfileFromResult(result);
        var path = Path.Combine(gameFolder, "WTF", "Config.wtf");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var original = File.Exists(path) ? File.ReadAllText(path) : "";
        var buildInfoPath = Path.Combine(result.ProfileRoot!, ".build.info");
        var buildInfo = File.ReadAllText(buildInfoPath);
        if (!BuildInfoSelectsPrivateBuildText(buildInfo, build))
            throw new IOException("The prepared Beta profile changed before configuring the game. Verify game data and try again.");
        var locale = LocaleFromBuildInfo(buildInfo, build);
        var updated = PortalText(original, locale, languageId);
        var finalLines = updated.Replace("\r\n", "\n").Split('\n');
        foreach (var name in new[] { "textLocale", "audioLocale" })
        {
            var finalSetting = finalLines.LastOrDefault(line => IsSetting(line, name));
            if (finalSetting == null || string.IsNullOrWhiteSpace(SettingValue(finalSetting, name)))
                throw new IOException("This fresh game folder needs a language setting, but its matching beta profile does not identify the installed text/audio languages.");
        }
        if (original != updated)
        {
            if (File.Exists(path)) File.Copy(path, path + ".zensazo-" + DateTime.UtcNow.ToString("yyyyMMddHHmmssfff") + ".bak");
            File.WriteAllText(path, updated, new UTF8Encoding(false));
        }
    }

    /// <summary>
    /// A missing file, invalid JSON or a non-string property makes every field null, not just the
    /// bad one.
    /// </summary>
    internal static LauncherSelection LoadSavedSelection()
    {
        try
        {
            using var document = System.Text.Json.JsonDocument.Parse(File.ReadAllText(SettingsPath));
            return new(
                document.RootElement.TryGetProperty("client", out var client) ? client.GetString() : null,
                document.RootElement.TryGetProperty("dataRoot", out var dataRoot) ? dataRoot.GetString() : null,
                document.RootElement.TryGetProperty("language", out var language) ? language.GetString() : null,
                document.RootElement.TryGetProperty("server", out var server) ? server.GetString() : null);
        }
        catch { return new(null, null, null, null); }
    }

    /// <summary>
    /// Writes to a uniquely named temporary file beside settings.json and then moves it over the
    /// old file, so a failed write leaves the previous settings in place; a null language or server
    /// is stored as JSON null.
    /// </summary>
    internal static void SaveSelection(string path, string dataRoot, string? language = null, string? server = null)
    {
        Directory.CreateDirectory(StateRoot);
        var temporary = SettingsPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        File.WriteAllText(temporary, System.Text.Json.JsonSerializer.Serialize(new { client = path, dataRoot, language, server }), new UTF8Encoding(false));
        File.Move(temporary, SettingsPath, true);
    }
}
