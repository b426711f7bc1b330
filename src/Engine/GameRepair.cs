namespace ValsaLor.Engine;

/// <summary>
/// Stale prepared-data detection and removal.
///
/// Ready receipts, derived builds, profiles and interrupted prepare folders are
/// looked for in the launcher state root and in the game's own state root.
/// Every removal and every failure is reported through the supplied log.
/// </summary>
internal static class GameRepair
{
    // Roots to search: the launcher state root and, when it can be resolved,
    // the game's own state root.
    private static IEnumerable<string> Roots(string client, string dataRoot)
    {
        // The launcher root always comes first. The game root is added only when it resolves and
        // differs, ignoring case.
        var roots = new List<string> { LauncherProfile.StateRoot };
        try
        {
            string gameRoot = LauncherProfile.GameStateRoot(client, dataRoot);
            if (!roots.Contains(gameRoot, StringComparer.OrdinalIgnoreCase))
                roots.Add(gameRoot);
        }
        catch { }
        return roots;
    }

    private static string BuildNo =>
        LauncherProfile.ServerBuild.Split('.').Last();

    /// <summary>Returns why receipts exist while the derived data or the build's profile is missing, or null when nothing is stale.</summary>
    internal static string? StaleReason(string client, string dataRoot)
    {
        string build = BuildNo;
        foreach (string root in Roots(client, dataRoot))
        {
            string receipts = Path.Combine(root, "ready-receipts");
            bool anyReceipt = Directory.Exists(receipts) && Directory.EnumerateFileSystemEntries(receipts).Any();
            // A root without receipts is never reported as stale.
            if (!anyReceipt) continue;
            string derived = Path.Combine(root, "derived-builds");
            if (!Directory.Exists(derived) || !Directory.EnumerateFileSystemEntries(derived).Any())
                return "the prepared game data is missing";
            string profiles = Path.Combine(root, "profiles");
            // A profile folder for this build is named with the build number, a dash, and any
            // suffix.
            if (!Directory.Exists(profiles) || !Directory.EnumerateDirectories(profiles, build + "-*").Any())
                return "the game profile for " + LauncherProfile.ServerBuild + " is missing";
        }
        return null;
    }

    /// <summary>
    /// Removes stale receipts, the derived builds, the profile for this
    /// build, and leftovers from any interrupted prepare for this build.
    /// Logs each removal and each failure.
    /// </summary>
    internal static int Clear(string client, string dataRoot, Action<string> log)
    {
        int removed = 0;
        string build = BuildNo;
        foreach (string root in Roots(client, dataRoot))
        {
            if (!Directory.Exists(root)) continue;
            var dirs = new List<string>
            {
                Path.Combine(root, "ready-receipts"),
                Path.Combine(root, "derived-builds"),
            };
            string profiles = Path.Combine(root, "profiles");
            if (Directory.Exists(profiles))
                dirs.AddRange(Directory.EnumerateDirectories(profiles, build + "-*"));
            // Interrupted prepares leave folders named with the build number followed by
            // -prepare-, directly under the root.
            dirs.AddRange(Directory.EnumerateDirectories(root, build + "-prepare-*"));
            foreach (string d in dirs)
            {
                // Fixed entries in the list may not exist.
                if (!Directory.Exists(d)) continue;
                try
                {
                    DeleteTree(d);
                    removed++;
                    log("Repair: removed " + d);
                }
                catch (Exception ex)
                {
                    // A failure is logged and left out of the count, and the next folder is still
                    // tried.
                    log("Repair: could not remove " + d + ": " + ex.Message);
                }
            }
        }
        return removed;
    }

    // Deletes a directory tree without following links: Directory.Delete with the
    // recursive flag deletes what a junction inside the tree points to, not just the link.
    private static void DeleteTree(string dir)
    {
        var info = new DirectoryInfo(dir);
        if (info.Attributes.HasFlag(FileAttributes.ReparsePoint))
        {
            // A link is removed itself, and its target is left untouched.
            info.Delete(false);
            return;
        }
        foreach (var f in info.EnumerateFiles())
        {
            // Clearing the read-only attribute lets Delete succeed.
            f.Attributes = FileAttributes.Normal;
            f.Delete();
        }
        foreach (var sub in info.EnumerateDirectories())
            DeleteTree(sub.FullName);
        info.Delete(false);
    }
}
