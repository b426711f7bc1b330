using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using ValsaLor.Engine;

namespace ValsaLor
{
    // Cross-install account + social for the launcher. The session token is stored
    // encrypted with DPAPI.
    internal static class Social
    {
        internal const string Url = "https://service.example/launcher-social.php";
        /// <summary>
        /// One client is shared by every request for the life of the process.
        /// </summary>
        private static readonly HttpClient Http = new();

        internal static string? Token { get; private set; }
        internal static string Email { get; private set; } = "";

        private static string TokenFile => Path.Combine(LauncherProfile.StateRoot, "account.dat");

        /// <summary>
        /// Carries the server's error text together with the HTTP status code, so callers can tell
        /// a 401, for example, from other failures.
        /// </summary>
        internal sealed class ApiError(string msg, int http) : Exception(msg) { public int Code = http; }

        private static async Task<JsonElement> Call(string action, object? body = null, string query = "")
        {
            // The action goes in the a= query parameter. The query string is appended raw, so
            // callers must start it with & and escape values themselves. A null body selects GET,
            // and any body, even an empty object, selects POST.
            using var req = new HttpRequestMessage(body == null ? HttpMethod.Get : HttpMethod.Post, Url + "?a=" + action + query);
            if (Token != null) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Token);
            if (body != null) req.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
            using var r = await Http.SendAsync(req);
            var text = await r.Content.ReadAsStringAsync();
            JsonElement j;
            // Clone detaches the root from the JsonDocument so it stays valid after parsing. Any
            // unparseable reply, such as an HTML error page, becomes ApiError carrying the HTTP
            // status.
            try { j = JsonDocument.Parse(text).RootElement.Clone(); }
            catch (Exception) { throw new ApiError("The Zensazo service is not reachable.", (int)r.StatusCode); }
            // Success needs both a 2xx status and a true ok field, so a 200 reply with ok:false
            // still throws.
            if (!r.IsSuccessStatusCode || !j.TryGetProperty("ok", out var ok) || !ok.GetBoolean())
            {
                var err = j.TryGetProperty("error", out var e) ? (e.GetString() ?? "Error") : "Error";
                // A 401 on any action but login means the stored token is no longer accepted, so
                // it is dropped in memory and on disk. A failed login leaves an existing session
                // alone.
                if (r.StatusCode == System.Net.HttpStatusCode.Unauthorized && action != "login") Forget();
                throw new ApiError(err, (int)r.StatusCode);
            }
            return j;
        }

        private static string S(JsonElement e, string k) => e.TryGetProperty(k, out var v) ? (v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : v.ToString()) : "";
        private static int I(JsonElement e, string k) => e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt32() : 0;
        private static long L(JsonElement e, string k) => e.TryGetProperty(k, out var v) ? (v.ValueKind == JsonValueKind.Number ? v.GetInt64() : (long.TryParse(v.GetString(), out var n) ? n : 0)) : 0;

        private static List<SocialChar> Chars(JsonElement j)
        {
            var list = new List<SocialChar>();
            // GetProperty throws KeyNotFoundException if the reply has no characters array.
            foreach (var c in j.GetProperty("characters").EnumerateArray())
                list.Add(new SocialChar(S(c, "guid"), S(c, "name"), I(c, "level"), I(c, "class"), I(c, "race"), S(c, "faction")));
            return list;
        }

        internal static async Task<List<SocialChar>> SignInAsync(string email, string password)
        {
            var j = await Call("login", new { email, password });
            // Token is set before Save so that the encrypted file holds the new session.
            Token = S(j, "token"); Email = S(j, "email"); Save();
            return Chars(j);
        }

        internal static async Task<List<SocialChar>> MeAsync() => Chars(await Call("me"));

        internal static async Task SignOutAsync()
        {
            // Errors from the server-side logout are ignored so that the local session is always
            // cleared.
            try { await Call("logout", new { }); } catch (Exception) { }
            Forget();
        }

        internal static async Task PresenceAsync(string guid, bool away = false) => await Call("presence", new { guid, away });

        internal static async Task<List<Friend>> FriendsAsync(string guid)
        {
            var j = await Call("friends", null, "&guid=" + Uri.EscapeDataString(guid));
            var list = new List<Friend>();
            foreach (var f in j.GetProperty("friends").EnumerateArray())
                list.Add(new Friend(S(f, "guid"), S(f, "name"), I(f, "level"), I(f, "class"), I(f, "race"), S(f, "status"), S(f, "zone"), L(f, "last_seen")));
            return list;
        }

        internal static async Task FriendAsync(string guid, string op, string? name = null, string? friendGuid = null)
        {
            // The other character is identified either by guid2 or by name; friendGuid wins if
            // both are given.
            object body = friendGuid != null ? new { guid, op, guid2 = friendGuid } : new { guid, op, name = name! };
            await Call("friend", body);
        }

        internal static async Task<string> SendAsync(string guid, string toGuid, string text)
            => S(await Call("send", new { guid, to = toGuid, text }), "route");

        internal static async Task<(string route, SocialChar to)> SendToNameAsync(string guid, string name, string text)
        {
            var j = await Call("send", new { guid, name, text });
            var t = j.GetProperty("to");
            return (S(j, "route"), new SocialChar(S(t, "guid"), S(t, "name"), I(t, "level"), I(t, "class"), I(t, "race"), S(t, "faction")));
        }

        internal static async Task<List<ChatMsg>> ChatAsync(string guid, long since)
        {
            var j = await Call("chat", null, "&guid=" + Uri.EscapeDataString(guid) + "&since=" + since);
            var list = new List<ChatMsg>();
            foreach (var m in j.GetProperty("messages").EnumerateArray())
                list.Add(new ChatMsg(L(m, "id"), S(m, "from"), S(m, "to"), S(m, "from_name"), S(m, "to_name"), I(m, "from_class"), I(m, "to_class"), S(m, "text"), L(m, "time"), m.TryGetProperty("mine", out var mi) && mi.GetBoolean()));
            return list;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct BLOB { public int cbData; public IntPtr pbData; }
        [DllImport("crypt32.dll", SetLastError = true)]
        private static extern bool CryptProtectData(ref BLOB i, [MarshalAs(UnmanagedType.LPWStr)] string d, IntPtr e, IntPtr r, IntPtr p, int f, out BLOB o);
        [DllImport("crypt32.dll", SetLastError = true)]
        private static extern bool CryptUnprotectData(ref BLOB i, IntPtr d, IntPtr e, IntPtr r, IntPtr p, int f, out BLOB o);
        [DllImport("kernel32.dll")] private static extern IntPtr LocalFree(IntPtr h);

        /// <summary>
        /// Encrypts or decrypts with DPAPI bound to the current Windows user. The input array is
        /// pinned so the native call can read it in place. The output buffer is allocated by the
        /// OS, so it is copied into a managed array and released with LocalFree. Returns null when
        /// the call fails, for instance when decrypting a file written under another user.
        /// </summary>
        private static byte[]? Dpapi(byte[] data, bool protect)
        {
            var gch = GCHandle.Alloc(data, GCHandleType.Pinned);
            try
            {
                var i = new BLOB { cbData = data.Length, pbData = gch.AddrOfPinnedObject() };
                var ok = protect
                    ? CryptProtectData(ref i, "Zensazo", IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, 1, out var o)
                    : CryptUnprotectData(ref i, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, 1, out o);
                if (!ok) return null;
                var r = new byte[o.cbData];
                Marshal.Copy(o.pbData, r, 0, o.cbData);
                LocalFree(o.pbData);
                return r;
            }
            finally { gch.Free(); }
        }

        private static void Save()
        {
            try
            {
                // The plaintext is the token, a newline, then the email, and Restore splits it on
                // that newline.
                var bytes = Dpapi(Encoding.UTF8.GetBytes(Token + "\n" + Email), true);
                // If encryption fails nothing is written, so any older file stays in place.
                if (bytes != null) { Directory.CreateDirectory(LauncherProfile.StateRoot); File.WriteAllBytes(TokenFile, bytes); }
            }
            catch (Exception ex) { Log.Write("Account: " + ex.Message); }
        }

        internal static bool Restore()
        {
            try
            {
                if (!File.Exists(TokenFile)) return false;
                var b = Dpapi(File.ReadAllBytes(TokenFile), false);
                if (b == null) return false;
                var parts = Encoding.UTF8.GetString(b).Split('\n');
                // A first part that is not exactly 64 characters is treated as invalid, and Token
                // stays unset.
                if (parts[0].Length != 64) return false;
                // A file with no newline still restores, with an empty email.
                Token = parts[0]; Email = parts.Length > 1 ? parts[1] : "";
                return true;
            }
            catch (Exception) { return false; }
        }

        internal static void Forget()
        {
            Token = null; Email = "";
            // File.Delete does not throw for a missing file. Other IO errors are swallowed because
            // the in-memory state is already cleared.
            try { File.Delete(TokenFile); }
            catch (Exception) { }
        }
    }
}
