using System.Net.Security;
using System.Net.Sockets;
using ValsaLor.Engine;

namespace ValsaLor;

/// <summary>Connection checks that explain why the server cannot be reached.</summary>
internal static class NetworkSetup
{
    /// <summary>
    /// Resolves the server, connects to its HTTPS port and completes a TLS handshake,
    /// reporting each stage. Throws with the failing stage named.
    /// </summary>
    internal static async Task ProbeTlsAsync(IProgress<string> progress)
    {
        var host = LauncherProfile.ServerHost;
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        progress.Report("resolving " + host);
        var addresses = await System.Net.Dns.GetHostAddressesAsync(host, cts.Token);
        progress.Report("connecting to " + string.Join(", ", addresses.Select(a => a.ToString())) + " port 443");
        using var tcp = new TcpClient();
        await tcp.ConnectAsync(addresses, 443, cts.Token);
        progress.Report("TLS handshake with " + host);
        await using var tls = new SslStream(tcp.GetStream());
        await tls.AuthenticateAsClientAsync(new SslClientAuthenticationOptions { TargetHost = host }, cts.Token);
        progress.Report("TLS " + tls.SslProtocol + ", " + tls.NegotiatedCipherSuite + ", certificate " + tls.RemoteCertificate?.Subject);
    }
}
