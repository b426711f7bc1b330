using System.Diagnostics;

namespace ValsaLor;

/// <summary>Battle.net processes running now: they update and lock the game files.</summary>
internal static class BattleNet
{
    internal sealed record Running(string Name, string? Path);

    internal static List<Running> Find()
    {
        var found = new List<Running>();
        foreach (var name in new[] { "Battle.net", "Agent" })
            foreach (var process in Process.GetProcessesByName(name))
                using (process)
                {
                    // The path needs access to the process; without it only the name is known.
                    string? path = null;
                    try { path = process.MainModule?.FileName; } catch (Exception) { }
                    found.Add(new Running(process.ProcessName, path));
                }
        return found;
    }
}
