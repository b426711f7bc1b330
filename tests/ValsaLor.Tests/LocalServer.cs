/*
 * Serves one fixed body over HTTP on a loopback port chosen by FreePort. A background loop answers
 * requests until Dispose closes the listener. Every request gets the same bytes with a matching
 * Content-Length, whatever its path or method.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace ValsaLor.Tests;

/// <summary>An HTTP endpoint on 127.0.0.1 that answers every request with one body.</summary>
internal sealed class LocalServer : IDisposable
{
    private readonly HttpListener listener = new();
    internal readonly string Url;

    internal LocalServer(byte[] body)
    {
        Url = $"http://127.0.0.1:{FreePort()}/";
        listener.Prefixes.Add(Url);
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                // Once Close stops the listener, GetContextAsync throws, and the loop returns
                // instead of leaving the task faulted.
                try { context = await listener.GetContextAsync(); } catch (Exception) { return; }
                context.Response.ContentLength64 = body.Length;
                await context.Response.OutputStream.WriteAsync(body);
                context.Response.Close();
            }
        });
    }

    internal LocalServer(string body) : this(Encoding.UTF8.GetBytes(body)) { }

    /// <summary>A port nothing listens on once this returns.</summary>
    internal static int FreePort()
    {
        // Port 0 lets the OS choose a free port. The probe is stopped before returning, so that
        // HttpListener can bind the same port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    public void Dispose() => listener.Close();
}
