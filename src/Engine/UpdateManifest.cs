using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using ValsaLor.UI;

namespace ValsaLor.Engine;

/// <summary>Signed update manifests for the launcher and the client game files:
/// fetch, verify and download from the update server.</summary>
internal static class UpdateManifest
{
    internal const string LauncherUrl = "https://updates.example/launcher/update/latest.json";
    internal const string ClientUrl = "https://updates.example/client-patch.php";

    // ECDSA P-256 public key (base64 SPKI DER). Only signed manifests are trusted.
    private const string PublicKey =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEg0TzHR2G6XG9SNTNhBMHnwLNH30dt4GaQ4CB12itC+jfpACskBzuZrGYaI6hnZm1VHQwBIuIJVieHyHIBa5loA==";

    /// <summary>
    /// Only the exact lowercase value "staging" selects staging. Anything else, or unset, is live.
    /// </summary>
    internal static string Channel =>
        Environment.GetEnvironmentVariable("ZENSAZO_UPDATE_CHANNEL") == "staging" ? "staging" : "live";

    internal static string Url(string baseUrl, string? query = null)
    {
        // On the staging channel, staged manifests live next to the live ones.
        var q = query ?? "";
        // The file name is swapped and no query is added. "…/update/latest.json" becomes
        // "…/update/staging.json", while ClientUrl becomes "client-patch.php?channel=staging".
        if (Channel == "staging" && baseUrl.EndsWith("latest.json"))
            return baseUrl.Replace("latest.json", "staging.json");
        if (Channel == "staging")
            q = (q.Length > 0 ? q + "&" : "") + "channel=staging";
        return q.Length > 0 ? $"{baseUrl}?{q}" : baseUrl;
    }

    internal static HttpClient Http(TimeSpan timeout)
    {
        var http = new HttpClient { Timeout = timeout };
        http.DefaultRequestHeaders.UserAgent.ParseAdd(
            $"ValsaLor/{LauncherProfile.LauncherVersion}");
        return http;
    }

    internal static async Task<JsonDocument?> FetchAsync(string baseUrl, string kind, TimeSpan timeout)
    {
        string body;
        try
        {
            using var http = Http(timeout);
            using var r = await http.GetAsync(Url(baseUrl));
            if (!r.IsSuccessStatusCode)
            {
                // Network and HTTP failures return null, but a body that fails Open throws.
                Log.Write($"Update check: no {kind} manifest (HTTP {(int)r.StatusCode}).");
                return null;
            }
            body = await r.Content.ReadAsStringAsync();
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException)
        {
            Log.Write($"Update check: no {kind} manifest ({ex.GetType().Name}).");
            return null;
        }
        return Open(body, kind);
    }

    // Conditional GET: asks whether the manifest changed since it was last
    // verified, so an unchanged manifest costs a 304 instead of a full download.
    // Validators are only sent when a verified body is held; every body actually
    // received still goes through the signature and kind/channel checks.
    internal enum FetchState { Changed, NotModified, Unavailable }

    internal sealed class Validators
    {
        internal string? ETag;
        internal string? LastModified;
        internal string? Body;     // the representation the validators describe
    }

    internal static async Task<(FetchState State, JsonDocument? Doc)> FetchConditionalAsync(
        string baseUrl, string kind, Validators v, TimeSpan timeout)
    {
        string body;
        string? etag, lastModified;
        try
        {
            using var http = Http(timeout);
            using var req = new HttpRequestMessage(HttpMethod.Get, Url(baseUrl));
            // Validators are sent only alongside a held body, because a 304 with no body would
            // leave nothing to use.
            if (v.Body != null && v.ETag != null)
                req.Headers.TryAddWithoutValidation("If-None-Match", v.ETag);
            if (v.Body != null && v.LastModified != null)
                req.Headers.TryAddWithoutValidation("If-Modified-Since", v.LastModified);
            // no-cache makes intermediaries revalidate instead of serving a stored copy.
            req.Headers.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue { NoCache = true };
            using var r = await http.SendAsync(req);
            // A 304 is accepted only when a verified body is held. Without one, 304 is not a
            // success code, so it falls through to Unavailable.
            if (r.StatusCode == System.Net.HttpStatusCode.NotModified && v.Body != null)
                return (FetchState.NotModified, null);
            if (!r.IsSuccessStatusCode)
            {
                Log.Write($"Update check: no {kind} manifest (HTTP {(int)r.StatusCode}).");
                return (FetchState.Unavailable, null);
            }
            body = await r.Content.ReadAsStringAsync();
            // ToString keeps the quotes and any W/ prefix, which If-None-Match needs verbatim.
            etag = r.Headers.ETag?.ToString();
            // "R" writes the RFC 1123 form that HTTP dates use.
            lastModified = r.Content.Headers.LastModified?.ToString("R");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException)
        {
            Log.Write($"Update check: no {kind} manifest ({ex.GetType().Name}).");
            return (FetchState.Unavailable, null);
        }
        // Open throws on a bad signature, kind or channel, so that failure reaches the caller as
        // an exception rather than as Unavailable.
        var doc = Open(body, kind);
        // Body and its validators only after the signature/kind/channel checks passed.
        (v.Body, v.ETag, v.LastModified) = (body, etag, lastModified);
        return (FetchState.Changed, doc);
    }

    /// <summary>
    /// Unwrap {payload:b64, sig:b64(DER)}, verify the ECDSA signature over the
    /// exact payload bytes, and only then parse and kind/channel-bind. A manifest
    /// that fails any check throws.
    /// </summary>
    internal static JsonDocument? Open(string body, string kind)
    {
        using var env = JsonDocument.Parse(body);
        // A missing property, bad base64 or malformed JSON also throws, with its own exception
        // type.
        var payload = Convert.FromBase64String(env.RootElement.GetProperty("payload").GetString() ?? "");
        var sig = Convert.FromBase64String(env.RootElement.GetProperty("sig").GetString() ?? "");
        if (!Verify(payload, sig))
            throw new InvalidDataException("The " + kind + " manifest signature is not valid.");
        // The exact verified bytes are parsed, so what was signed is what gets used.
        var doc = JsonDocument.Parse(payload);
        // Binding to kind and channel stops a validly signed manifest for the other kind or
        // channel being accepted here. Missing or non-string fields read as "" and fail.
        if (Str(doc.RootElement, "kind") != kind || Str(doc.RootElement, "channel") != Channel)
        {
            doc.Dispose();
            throw new InvalidDataException("The update manifest is for something else.");
        }
        return doc;
    }

    /// <summary>Verify an ECDSA P-256 signature (DER, over the exact manifest bytes) against the
    /// embedded public key. When the system ECDSA is unavailable, the launcher's own
    /// P-256 check is used instead.</summary>
    internal static bool Verify(byte[] payload, byte[] derSignature)
    {
        try
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(PublicKey), out _);
            return ecdsa.VerifyData(payload, derSignature, HashAlgorithmName.SHA256,
                DSASignatureFormat.Rfc3279DerSequence);
        }
        catch (CryptographicException ex)
        {
            if (!managedVerifyLogged)
            {
                managedVerifyLogged = true;
                Log.Write("Update check: system ECDSA unavailable (" + ex.Message + ")" +
                          (WinePlatform.IsWine ? " under " + WinePlatform.Version : "") +
                          "; using the launcher's own signature check.");
            }
            // The fallback is reached only on CryptographicException. A plain false from
            // VerifyData is returned as is.
            return P256Verifier.Verify(Convert.FromBase64String(PublicKey), payload, derSignature);
        }
    }

    private static bool managedVerifyLogged;

    internal static string Str(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    /// <summary>Download to a partial file, hash while copying, and only move into place
    /// once size + checksum match the manifest.</summary>
    internal static async Task DownloadAsync(string url, string dest, string sha256, long size,
        IProgress<double>? progress, CancellationToken ct = default)
    {
        // An existing file is reused only if size and hash already match. The manifest hash must
        // be lowercase hex to compare equal.
        if (File.Exists(dest) && new FileInfo(dest).Length == size && FileSha256(dest) == sha256)
        {
            progress?.Report(1.0);
            return;
        }
        Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
        // FileMode.Create truncates a leftover .part, so an earlier attempt is overwritten, not
        // resumed.
        var part = dest + ".part";
        using var http = Http(TimeSpan.FromMinutes(30));
        using var r = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
        r.EnsureSuccessStatusCode();
        using var h = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        long got = 0;
        await using (var src = await r.Content.ReadAsStreamAsync(ct))
        await using (var dst = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            var buf = new byte[256 * 1024];
            int n;
            while ((n = await src.ReadAsync(buf, ct)) > 0)
            {
                got += n;
                // Aborts as soon as the body passes the announced size, rather than writing it all
                // first.
                if (got > size)
                    throw new InvalidDataException("The download is larger than announced.");
                h.AppendData(buf, 0, n);
                await dst.WriteAsync(buf.AsMemory(0, n), ct);
                // With size 0 any byte throws above, so this never divides with got > 0 and size
                // 0.
                progress?.Report(got / (double)size);
            }
        }
        // Also catches a body shorter than announced.
        if (got != size || Convert.ToHexString(h.GetHashAndReset()).ToLowerInvariant() != sha256)
        {
            // Delete failure is ignored so the checksum error is what surfaces.
            try { File.Delete(part); } catch (IOException) { }
            throw new InvalidDataException("The download failed its checksum.");
        }
        // dest is replaced only after size and hash match, so it never holds a partial file.
        File.Move(part, dest, overwrite: true);
    }

    internal static string FileSha256(string path)
    {
        using var fs = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(fs)).ToLowerInvariant();
    }

    internal static Version ParseVersion(string s)
    {
        // "1.2.3" or "1.2.3-3-gabc"; ignore the suffix, missing or non-numeric parts read as 0.
        var parts = s.Split('-', '+')[0].Split('.');
        int Part(int i) => i < parts.Length && int.TryParse(parts[i], out var n) ? n : 0;
        return new Version(Part(0), Part(1), Part(2));
    }
}

/// <summary>Whether the launcher is running under Wine/Proton, and what is knowable
/// about it in-process.</summary>
internal static class WinePlatform
{
    /// <summary>
    /// Detection runs once per process. Lazy's default mode is thread-safe.
    /// </summary>
    private static readonly Lazy<string?> version = new(Detect);

    /// <summary>Wine/Proton version string, or null when running on real Windows.</summary>
    internal static string? Version => version.Value;
    internal static bool IsWine => version.Value is not null;

    /// <summary>The enclosing translator, as hinted by environment variable names
    /// (plus the W^X setting, when present).</summary>
    internal static string EmulatorHint()
    {
        if (!IsWine) return "";
        try
        {
            var found = new SortedSet<string>();
            foreach (System.Collections.DictionaryEntry kv in Environment.GetEnvironmentVariables())
            {
                // Keys are upper-cased so prefixes match in any case. The SortedSet removes
                // duplicates and keeps the output stable, e.g. "box64,wx=0".
                var k = ((kv.Key as string) ?? "").ToUpperInvariant();
                foreach (var p in new[] { "BOX64", "BOX86", "FEX", "WINLATOR", "MOBOX", "HANGOVER" })
                    if (k.StartsWith(p, StringComparison.Ordinal)) found.Add(p.ToLowerInvariant());
                if (k == "DOTNET_ENABLEWRITEXOREXECUTE")
                    found.Add("wx=" + (kv.Value as string));
            }
            return string.Join(",", found);
        }
        catch (Exception) { return ""; }
    }

    [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern nint GetModuleHandleW(string name);
    [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Ansi, BestFitMapping = false)]
    private static extern nint GetProcAddress(nint module, string name);

    // Under Wine, force interpreted reflection invoke and report dynamic code as
    // unsupported. These AppContext switches must be set before any consuming type
    // loads. ZENSAZO_WINE_EMIT=1 leaves the defaults in place.
    internal static void ApplyCompatSwitches()
    {
        if (!IsWine || Environment.GetEnvironmentVariable("ZENSAZO_WINE_EMIT") == "1") return;
        AppContext.SetSwitch("Switch.System.Reflection.ForceInterpretedInvoke", true);
        AppContext.SetSwitch("System.Runtime.CompilerServices.RuntimeFeature.IsDynamicCodeSupported", false);
    }

    private static string? Detect()
    {
        try
        {
            var ntdll = GetModuleHandleW("ntdll.dll");
            // wine_get_version is exported only by Wine's ntdll. This branch returns "wine", not a
            // version.
            if (ntdll != 0 && GetProcAddress(ntdll, "wine_get_version") != 0)
                return "wine";
            // No CNG crypto is touched here on purpose, because this check
            // exists to explain crypto behaviour.
            var banner = System.Runtime.InteropServices.RuntimeInformation.OSDescription;
            var i = banner.IndexOf("Wine ", StringComparison.OrdinalIgnoreCase);
            // Returns the text after "Wine ". A banner ending in "Wine " with nothing after yields
            // null.
            if (i >= 0 && banner.Length > i + 5)
                return banner[(i + 5)..].Trim();
        }
        catch (Exception)
        {
            // No kernel32/ntdll (non-Windows host); not Wine.
        }
        return null;
    }
}
