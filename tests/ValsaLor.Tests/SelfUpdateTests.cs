/*
 * Runs SelfUpdate.Apply on a temp install folder, with a staged package whose ValsaLor.exe is a
 * shell script. The script lets each test decide whether the new launcher reports its start. Apply
 * must return 0 after a swap and 2 after a rollback, and the failed version goes into
 * bad-versions.txt under the state root. The tests rely on a Unix shell, the true command and Unix
 * file modes.
 */
using System.Diagnostics;

namespace ValsaLor.Tests;

public class SelfUpdateTests
{
    /// <summary>An old install and a staged package whose ValsaLor.exe runs the given shell lines.</summary>
    private static (string Install, string Staged) Folders(string newLauncher)
    {
        var root = TestSupport.TempDir();
        var install = Path.Combine(root, "ValsaLor");
        var staged = Path.Combine(root, "staged");
        Directory.CreateDirectory(install);
        Directory.CreateDirectory(staged);
        File.WriteAllText(Path.Combine(install, "old.txt"), "old");
        File.WriteAllText(Path.Combine(install, "settings.ini"), "kept");
        var exe = Path.Combine(staged, "ValsaLor.exe");
        // The shebang line and the user execute bit let the OS run this file directly as the new
        // launcher.
        File.WriteAllText(exe, "#!/bin/sh\n" + newLauncher + "\n");
        File.SetUnixFileMode(exe, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return (install, staged);
    }

    private static int ExitedPid()
    {
        // The process is started and awaited first, so the id passed to Apply belongs to a process
        // that has already exited.
        using var gone = Process.Start("true")!;
        gone.WaitForExit();
        return gone.Id;
    }

    [Fact]
    public void Apply_swaps_the_folder_when_the_new_launcher_reports_its_start()
    {
        var marker = SelfUpdate.StartedMarker("9.1.0");
        // The handover that ran before Apply made the updates folder.
        Directory.CreateDirectory(Path.GetDirectoryName(marker)!);
        // The script writes the started marker only when its first argument is --updated-from.
        var (install, staged) = Folders($"[ \"$1\" = --updated-from ] && echo ok > '{marker}'");

        Assert.Equal(0, SelfUpdate.Apply(install, ExitedPid(), "1.4.0", "9.1.0", staged));

        Assert.True(File.Exists(Path.Combine(install, "ValsaLor.exe")));
        // After the swap, settings.ini from the old install must still hold its content beside the
        // new launcher, and no .previous folder may remain.
        Assert.Equal("kept", File.ReadAllText(Path.Combine(install, "settings.ini")));
        Assert.False(Directory.Exists(install + ".previous"));
    }

    [Fact]
    public void Apply_rolls_back_and_marks_the_version_bad_when_the_new_launcher_exits_without_starting()
    {
        // Exiting with code 3 never writes the marker. Apply must then restore old.txt and add
        // 9.2.0 to the bad list.
        var (install, staged) = Folders("exit 3");

        Assert.Equal(2, SelfUpdate.Apply(install, ExitedPid(), "1.4.0", "9.2.0", staged));

        Assert.Equal("old", File.ReadAllText(Path.Combine(install, "old.txt")));
        Assert.False(File.Exists(Path.Combine(install, "ValsaLor.exe")));
        Assert.Contains("9.2.0", File.ReadAllLines(Path.Combine(LauncherProfile.StateRoot, "updates", "bad-versions.txt")));
    }
}
