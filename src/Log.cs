using System.IO;
using System.Text;
namespace ValsaLor;

/// <summary>
/// One log the menu can offer, whichever shell reads it.
/// </summary>
/// <remarks>
/// One file per session, and never rotated by truncation: a process that keeps an
/// append handle open across a truncate writes holes into the file from its old
/// offset on.
/// </remarks>
internal static class Log
{
    private static readonly object Gate = new();
    /// <summary>
    /// Raised after the lock is released, so a slow handler doesn't hold up other writers; handler
    /// exceptions are dropped.
    /// </summary>
    internal static event Action<string>? Line;
    private static StreamWriter? writer;

    /// <summary>Per process, so launches never contend for one file.</summary>
    internal static string FilePath { get; } = Path.Combine(Folder,
        $"{DateTime.Now:yyyyMMdd-HHmmss}-{Environment.ProcessId}.log");

    /// <summary>
    /// DoNotVerify returns the path even before the folder exists; Write creates it.
    /// </summary>
    internal static string Folder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify),
        "ValsaLor", "logs");

    /// <remarks>Never throws — logging must not change the path being logged.</remarks>
    internal static void Write(string message)
    {
        string line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}";
        lock (Gate)
        {
            try
            {
                // If opening fails, writer stays null and the next Write tries again.
                if (writer is null)
                {
                    Directory.CreateDirectory(Folder);
                    // ReadWrite sharing lets a viewer read the file while it is still being
                    // written.
                    var stream = new FileStream(FilePath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
                    // AutoFlush puts each line on disk at once, so it is not lost if the process
                    // dies.
                    writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true };
                    // Runs once per session, after the new file exists, so the new file counts
                    // toward the 30.
                    Prune();
                }
                writer.WriteLine(line);
            }
            catch (Exception) { }
        }

        try { Line?.Invoke(line); } catch (Exception) { }
    }

    /// <summary>
    /// Keep the most recent launches — each session writes its own file, so an
    /// uncapped folder grows by one per launch.
    /// </summary>
    private static void Prune()
    {
        try
        {
            var files = new DirectoryInfo(Folder).GetFiles("*.log");
            Array.Sort(files, (a, b) => b.LastWriteTimeUtc.CompareTo(a.LastWriteTimeUtc));
            // The first delete that fails ends pruning for this session.
            for (int i = 30; i < files.Length; i++) files[i].Delete();
        }
        catch (Exception) { }
    }
}
