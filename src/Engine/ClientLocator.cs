namespace ValsaLor.Engine;

/// <summary>
/// Finds the game client without asking: the saved choice first, then the WoW Forever
/// install Battle.net records, then the default Battle.net folders.
/// </summary>
internal static class ClientLocator
{
    /// <summary>The client's full path, or null when no candidate exists.</summary>
    internal static string? Find()
    {
        var candidates = new List<string?> { LauncherProfile.LoadSavedSelection().Client, GameInstall.ReadProductDb()?.Exe };
        foreach (var programs in new[] { Environment.SpecialFolder.ProgramFilesX86, Environment.SpecialFolder.ProgramFiles })
        {
            var folder = Environment.GetFolderPath(programs);
            if (folder.Length == 0) continue;
            candidates.Add(Path.Combine(folder, "World of Warcraft", "_classic_beta_", "WowB.exe"));
            candidates.Add(Path.Combine(folder, "World of Warcraft", "_forever_", "Wow.exe"));
        }
        return candidates.Where(path => !string.IsNullOrWhiteSpace(path) && File.Exists(path))
            .Select(path => Path.GetFullPath(path!)).FirstOrDefault();
    }

    /// <summary>
    /// The saved data root when it belongs to this client; otherwise the install's shared Data
    /// folder, one level above the game folder (where .build.info lives too).
    /// </summary>
    internal static string DataRootFor(string client)
    {
        var saved = LauncherProfile.LoadSavedSelection();
        if (!string.IsNullOrWhiteSpace(saved.DataRoot) && saved.Client != null &&
            string.Equals(Path.GetFullPath(saved.Client), Path.GetFullPath(client), StringComparison.OrdinalIgnoreCase))
            return saved.DataRoot;
        var gameFolder = Path.GetDirectoryName(Path.GetFullPath(client))!;
        return Path.Combine(Path.GetDirectoryName(gameFolder) ?? gameFolder, "Data");
    }
}
