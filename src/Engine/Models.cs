/*
 * Records that carry data between the setup helper, the launcher's checks and the saved settings,
 * plus the hash table for the packaged helper files. BackendResult is what the helper reports, and
 * LaunchBuildProfile is the part of it that the launch checks compare against files on disk.
 * BackendIntegrity.Validate hashes each packaged file with SHA-256 and is called by
 * LauncherProfile.ValidatePackage.
 */
using System.IO;

namespace ValsaLor.Engine;

/// <summary>
/// The defaults of empty strings and zeros make a partial result fail
/// ValidateBackendProfileMetadata, since schema 0 and an empty mode are both rejected.
/// </summary>
internal record BackendResult(bool Ok, string? Error, string Build, string? LaunchPath, string? WorkingDirectory, string? DataRoot, bool Prepared, string? ProfileRoot, string PrivateBuildKey, string PrivateBuildConfigKey, string PrivateBuildConfigSha256, string CdnConfigKey, string ServerSource = "", string SourceBuildConfigKey = "", int ProfileSchema = 0, string ProfileMode = "", string Product = "", long ClientSize = 0, string ClientSha256 = "", string Warning = "", string FileVersionName = "", string VerificationMode = "");

internal sealed record BackendProgress(string[] Activity, int? Elapsed = null, string Detail = "", int? Percent = null, long? Completed = null, long? Total = null, double? Rate = null);
/// <summary>The saved game choice; any part may be null when nothing was saved.</summary>
internal sealed record LauncherSelection(string? Client, string? DataRoot, string? Language, string? Server);

/// <summary>
/// Canonical build, byte length and uppercase hex SHA-256 of one executable, as returned by
/// ReadClientIdentityAsync.
/// </summary>
internal sealed record ClientIdentity(string Build, long Size, string Sha256);

/// <summary>
/// ProfileFromResult fills it with lowercase keys and an uppercase hash. The checks compare these
/// values case-insensitively, but config paths use the key text as stored.
/// </summary>
internal sealed record LaunchBuildProfile(
    string Build,
    string PrivateBuildKey,
    string CdnKey,
    string PrivateBuildConfigSha256)
{
    /// <summary>
    /// Baseline profile built from the LauncherProfile constants; BuildInfoSelectsPrivateBuildText
    /// falls back to it when no profile is given.
    /// </summary>
    internal static LaunchBuildProfile Pinned { get; } = new(
        LauncherProfile.Build,
        LauncherProfile.PrivateBuildKey,
        LauncherProfile.CdnKey,
        LauncherProfile.PrivateBuildConfigSha256);
}

internal static class BackendIntegrity
{
    /// <summary>
    /// Maps a relative package path to an uppercase hex SHA-256. The comparer makes path lookups
    /// case-insensitive, and the hash comparison also ignores case.
    /// </summary>
    private static readonly Dictionary<string, string> Expected = new(StringComparer.OrdinalIgnoreCase)
    {
        ["runtime/python.exe"] = "FE55501042732A2CB19DD96F7C383C103EC7BA9D95B9ADCFCDF1960B0C453A83",
        ["runtime/python312.zip"] = "15F8DD758632D6FA924F596E50F2B98EE3FBFA23BCD39301B3BA576036D5C8DC",
        ["setup/prepare_client.pyd"] = "C298F952B2DF3CE250054C25ED6ECDB95C0B21981AAD5EF09E3DA949541E7F1F",
        ["setup/zensazo_wowf_bridge.py"] = "CBA32DCDBFBC6F024584130CED9455921F16DDC572690CCF551E853F70C59956",
        ["setup/casc.pyd"] = "66CA3520A38A1BA95A7D4D033A1B0782BCB26030A898B20E3E97888EFCF84E4E",
        ["setup/blte.pyd"] = "AFAE1AFB8A37B27EB17588998926A59027E53189EA2B1691EB82E350817A0827",
        ["setup/jenkins.pyd"] = "A82308A664CD31C6C9A3A08E6B162E982BCB03E53AEB7B1D3C64AB6C43313BB5",
        ["setup/delta.pyd"] = "E50A33A44C1494671F12C72263EDA24FD73CFF48393E66168C945AC1DCA060B2",
        ["setup/auto_overlay.pyd"] = "76AB9A081D726E6F1D687CC2456E2A3A32834311D88FD504EE4C9E3E28A99948",
        ["assets/overlay/Data/data/auto-overlay.MPQ"] = "25A455F2B3F3A9571589E8F9534660CC284ADCE5A2C8D3B73E11F908F680067A",
        ["assets/overlay/Interface/AddOns/BLIZZARD_INTERFACE_ARTWORK/CharacterCreate.toc"] = "06199483FEE7FBBCB596191C7A60FAC6C1B852923E61D69378653233F6CDC3FE",
        ["assets/overlay/Interface/AddOns/BLIZZARD_INTERFACE_ARTWORK/Expansion3.blp"] = "D77C4E8C6BA53BA058C84B9E1FE1AD9C746C6C393720CB9E06C4D543D423D7E2",
        ["assets/overlay/manifest.json"] = "727E86C1A32DC677D4F5A00E025D4C2302E435182FC1410AD3575C9931AC4F6D",
        ["assets/overlay/build-config"] = "2C7AF0DA450C6F4E37EE6B3B0FAF71DE7BA5392FAD7F7E4C7992408DC97DA7C8"
    };

    /// <summary>
    /// Throws at the first missing file or hash mismatch. Each file is streamed through SHA-256
    /// instead of being loaded whole.
    /// </summary>
    internal static void Validate()
    {
        foreach (var (relative, expectedHash) in Expected)
        {
            var path = LauncherProfile.Asset(relative);
            if (!File.Exists(path)) throw new IOException("Launcher package is incomplete: " + relative + ". Extract the full package.");
            using var stream = File.OpenRead(path);
            var actual = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream));
            if (!actual.Equals(expectedHash, StringComparison.OrdinalIgnoreCase))
                throw new IOException("A launcher package file changed after it was verified. Extract the full launcher again.");
        }
    }
}
