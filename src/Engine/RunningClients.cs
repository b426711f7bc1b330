using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace ValsaLor.Engine
{
    internal static class RunningBetaClients
    {
        // Counts running client processes; a process whose state cannot be
        // read is counted, one that has already gone is not.
        internal static int Count()
        {
            int count = 0;
            foreach(string name in new[]{"WowB", "WowB-ForeverLocal", "Wow"})
                foreach(Process p in Process.GetProcessesByName(name))
                    using(p)
                        try { if(!p.HasExited) count++; }
                        catch(System.ComponentModel.Win32Exception) { count++; }
                        catch(InvalidOperationException) {}
            return count;
        }
    }

    internal static class RunningClientSettings
    {
        internal static void ValidateLanguage(string gameFolder, string locale)
        {
            string config = File.ReadAllText(Path.Combine(gameFolder, "WTF", "Config.wtf"));
            foreach(string key in new[]{"textLocale", "audioLocale"}) {
                // Each key needs exactly one SET line whose value equals the locale, compared
                // case-sensitively; a missing or repeated line rejects.
                var matches = Regex.Matches(config, "(?im)^\\s*SET\\s+" + key + "\\s+\"([^\"]*)\"\\s*$");
                if(matches.Count != 1 || matches[0].Groups[1].Value != locale)
                    throw LauncherProfile.RequiredGameChange("Close all WoW Beta clients before changing the game language. Then choose the language in the launcher and click Play.", null);
            }
        }

        // Each required key needs at least one SET line (CRLF-insensitive);
        // every portal line must name the managed portal, and the last line
        // of each key must carry a non-blank value.
        internal static bool IsPortalReady(string contents)
        {
            string[] lines = contents.Replace("\r\n", "\n").Split('\n');
            foreach(string key in new[]{"portal", "textLocale", "audioLocale"}) {
                // Requiring whitespace after the key keeps longer keys that begin with it from
                // matching.
                string[] candidates = lines.Where(l => Regex.IsMatch(l, "^\\s*SET\\s+" + key + "\\s+", RegexOptions.IgnoreCase)).ToArray();
                if(candidates.Length == 0) return false;
                if(key == "portal" && candidates.Any(line => !string.Equals(Value(line, key), LauncherProfile.Portal, StringComparison.OrdinalIgnoreCase))) return false;
                // Only the key's last line decides; an unquoted last line yields null and fails.
                if(string.IsNullOrWhiteSpace(Value(candidates[candidates.Length - 1], key))) return false;
            }
            return true;
        }

        static string Value(string line, string key) {
            // The key goes into the pattern unescaped, so it must hold no regex metacharacters.
            var match = Regex.Match(line, "^\\s*SET\\s+" + key + "\\s+\"([^\"]*)\"\\s*$", RegexOptions.IgnoreCase);
            return match.Success ? match.Groups[1].Value : null;
        }
    }
}
