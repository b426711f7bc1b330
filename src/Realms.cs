using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using ValsaLor.Engine;

namespace ValsaLor;

/// <summary>
/// The realms the launcher offers. Live is the public server; beta is the test realm,
/// reached on its own host and status port.
/// </summary>
internal static class Realms
{
    internal static readonly RealmDef Live = new("live", "Zensazo", "The live realm",
        LauncherProfile.DefaultServerHost, "http://portal.game-server.example/status.php", false);
    internal static readonly RealmDef Beta = new("beta", "Zensazo Beta", "The test realm: new patches first",
        "beta.zensazo.example", "http://beta.zensazo.example:18090/status", true);

    internal static readonly RealmDef[] All = [Live, Beta];

    internal static RealmDef? ById(string? id) =>
        All.FirstOrDefault(realm => string.Equals(realm.Id, id, StringComparison.OrdinalIgnoreCase));

    /// <summary>Whether the beta host resolves at all, and whether its status answers.</summary>
    internal static async Task<(bool Resolves, bool Reachable)> ProbeBetaAsync()
    {
        if (BetaAddresses().Length == 0) return (false, false);
        var status = await ServerInfo.GetStatusAsync(Beta.StatusUrl, quiet: true);
        return (true, status.Reachable);
    }

    /// <summary>
    /// True when the beta host resolves to an address on one of this machine's own subnets,
    /// i.e. the beta server sits on the player's home network.
    /// </summary>
    internal static bool OnHomeNetwork()
    {
        var addresses = BetaAddresses().Where(a => a.AddressFamily == AddressFamily.InterNetwork).ToArray();
        if (addresses.Length == 0) return false;
        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up) continue;
                foreach (var unicast in nic.GetIPProperties().UnicastAddresses)
                {
                    if (unicast.Address.AddressFamily != AddressFamily.InterNetwork || IPAddress.IsLoopback(unicast.Address)) continue;
                    uint mask = Bits(unicast.IPv4Mask), local = Bits(unicast.Address);
                    if (mask != 0 && addresses.Any(a => (Bits(a) & mask) == (local & mask))) return true;
                }
            }
        }
        catch (NetworkInformationException) { }
        return false;
    }

    /// <summary>The beta realm's TLS root is the certificate bundled with the launcher.</summary>
    internal static bool BetaRootTrusted() => CertificateTrust.IsTrusted();

    /// <summary>
    /// The realm whose host the game's Config.wtf names as its portal, or null when the game
    /// has no portal line or points elsewhere.
    /// </summary>
    internal static string? ActiveRealmId(string gameFolder)
    {
        try
        {
            var config = File.ReadAllText(Path.Combine(gameFolder, "WTF", "Config.wtf"));
            var portal = Regex.Matches(config, @"(?im)^\s*SET\s+portal\s+""([^""]*)""\s*$").LastOrDefault()?.Groups[1].Value;
            return All.FirstOrDefault(realm => string.Equals(realm.Host, portal, StringComparison.OrdinalIgnoreCase))?.Id;
        }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }

    private static IPAddress[] BetaAddresses()
    {
        try { return Dns.GetHostAddresses(Beta.Host); }
        catch (SocketException) { return []; }
    }

    private static uint Bits(IPAddress address)
    {
        var bytes = address.GetAddressBytes();
        return (uint)(bytes[0] << 24 | bytes[1] << 16 | bytes[2] << 8 | bytes[3]);
    }
}
