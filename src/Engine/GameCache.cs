/*
 * Deletes the files under the Cache folder beside a chosen game executable, but only while a
 * caller-supplied check reports the game is not running. ClearBeforeLaunch first resolves the
 * executable's folder and opens a handle on every directory from the filesystem root down to it.
 * It then walks the Cache tree and checks each entry's name, attributes, identity and resolved
 * path, holding a delete-capable handle on every file. Deletion starts only after the whole tree
 * passes; any failed check throws before anything is removed. All handles stay in the opened and
 * deletions lists until the finally block closes them.
 */
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace ValsaLor.Engine;

/// <summary>
/// SkippedBecauseRunning is true whenever the running check stopped the work, and FilesDeleted then
/// holds how many files were already removed.
/// </summary>
internal readonly record struct GameCacheResult(bool SkippedBecauseRunning, int FilesDeleted);

/// <summary>
/// Clears the WoW client Cache directory beside the selected verified executable.
/// </summary>
internal static class GameCache
{
    /// <summary>
    /// Counts files and directories together across the whole tree; 20000 entries pass, and the
    /// 20001st throws before any deletion.
    /// </summary>
    internal const int MaximumEntries = 20000;

    /// <summary>
    /// Returns an invalid handle on failure, with the error code kept for Marshal.GetLastWin32Error
    /// because SetLastError is set.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFile(string name, uint access, uint share, nint security, uint creation, uint flags, nint template);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetFileInformationByHandle(SafeFileHandle handle, out FileInformation information);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern uint GetFileType(SafeFileHandle handle);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern uint GetFinalPathNameByHandle(SafeFileHandle handle, StringBuilder path, uint length, uint flags);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetFileInformationByHandle(SafeFileHandle handle, int informationClass, ref FileDisposition information, uint size);

    /// <summary>
    /// Mirrors FILE_DISPOSITION_INFO, whose flag is a one-byte BOOLEAN, hence the U1 marshalling.
    /// </summary>
    private struct FileDisposition
    {
        [MarshalAs(UnmanagedType.U1)] internal bool DeleteFile;
    }

    /// <summary>
    /// Mirrors BY_HANDLE_FILE_INFORMATION; the volume serial plus both file-index halves identify
    /// one filesystem object, and the identity comparisons below rely on that.
    /// </summary>
    private struct FileInformation
    {
        internal uint Attributes;
        internal FILETIME CreationTime, LastAccessTime, LastWriteTime;
        internal uint VolumeSerial, FileSizeHigh, FileSizeLow, NumberOfLinks, FileIndexHigh, FileIndexLow;
    }

    /// <summary>
    /// BackupSemantics is required for CreateFile to open directories at all, and OpenReparsePoint
    /// opens a link itself instead of its target.
    /// </summary>
    private const uint ReadAttributes = 0x80, DeleteAccess = 0x10000, ShareRead = 1, OpenExisting = 3, BackupSemantics = 0x02000000;
    private const uint OpenReparsePoint = 0x00200000, ReparsePoint = 0x0400, DirectoryAttribute = 0x10, ReadOnly = 1, Device = 0x40;

    /// <summary>Removes ordinary Cache entries only while the game is not running.</summary>
    internal static GameCacheResult ClearBeforeLaunch(string verifiedClientPath, Func<bool> gameIsRunning)
    {
        ArgumentNullException.ThrowIfNull(gameIsRunning);
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException("Game cache cleanup requires Windows.");
        }

        // The first running check comes before any filesystem work, so a running game leaves the
        // disk untouched.
        if (gameIsRunning()) return new GameCacheResult(true, 0);

        string game = Path.GetFullPath(verifiedClientPath);
        string name = Path.GetFileName(game);
        if (!name.Equals("WowB.exe", StringComparison.OrdinalIgnoreCase)
            && !name.Equals("WowB-ForeverLocal.exe", StringComparison.OrdinalIgnoreCase)
            && !name.Equals("Wow.exe", StringComparison.OrdinalIgnoreCase))
        {
            throw new IOException("Select a verified WoW Beta executable before clearing its cache.");
        }

        string parent = Path.GetDirectoryName(game) ?? throw new IOException("The selected game folder is missing.");
        var opened = new List<SafeFileHandle>();
        var deletions = new List<(SafeFileHandle Handle, string Path)>();
        int removed = 0;
        try
        {
            using SafeFileHandle gameHandle = Open(parent, ReadAttributes, followLink: true);
            FileInformation gameInfo = Information(gameHandle, parent);
            RequireDirectory(gameInfo, parent);
            string gameFinal = FinalPath(gameHandle, parent);
            // The returned last pinned handle must be the same object as gameHandle; the identity
            // check below throws if the folder was swapped between the two opens.
            SafeFileHandle pinned = PinAncestors(gameFinal, opened);
            FileInformation gameCheck = Information(pinned, gameFinal);
            if (gameInfo.VolumeSerial != gameCheck.VolumeSerial
                || gameInfo.FileIndexHigh != gameCheck.FileIndexHigh
                || gameInfo.FileIndexLow != gameCheck.FileIndexLow)
            {
                throw new IOException("The selected game folder changed while its cache was being checked.");
            }

            string cache = Path.Combine(gameFinal, "Cache");
            // A missing Cache folder is not an error and yields nothing deleted.
            SafeFileHandle? cacheHandle = OpenOptionalDirectory(cache);
            if (cacheHandle is null) return new GameCacheResult(false, 0);
            opened.Add(cacheHandle);
            RequireDirectory(Information(cacheHandle, cache), cache);
            // allowRoot is needed because the Cache path itself equals the containment prefix
            // rather than lying under it.
            RequireContainedPath(cacheHandle, cache, cache, allowRoot: true);

            // Depth-first walk; a directory's handle goes into opened before it is pushed, so
            // every directory being listed stays held open.
            var stack = new Stack<string>();
            stack.Push(cache);
            int entries = 0;
            while (stack.Count > 0)
            {
                foreach (string child in Directory.EnumerateFileSystemEntries(stack.Pop()))
                {
                    entries++;
                    if (entries > MaximumEntries)
                    {
                        throw new IOException($"The game Cache contains more than {MaximumEntries} entries; automatic cleanup stopped before deleting files.");
                    }
                    RequireOrdinaryName(Path.GetFileName(child));
                    // The first open asks only for attribute access and does not follow links, so
                    // a link is inspected rather than its target.
                    SafeFileHandle observed = Open(child, ReadAttributes);
                    FileInformation info;
                    try
                    {
                        info = Information(observed, child);
                        RequireOrdinary(info, child);
                        RequireContainedPath(observed, child, cache);
                    }
                    catch
                    {
                        observed.Dispose();
                        throw;
                    }
                    // Directories are kept open for the rest of the run instead of being queued
                    // for deletion; only files are removed.
                    if ((info.Attributes & DirectoryAttribute) != 0)
                    {
                        opened.Add(observed);
                        stack.Push(child);
                        continue;
                    }
                    // The attribute-only handle is closed and the file reopened with delete
                    // access, and the identity comparison below catches an entry replaced between
                    // the two opens.
                    observed.Dispose();

                    SafeFileHandle file = Open(child, DeleteAccess | ReadAttributes);
                    try
                    {
                        FileInformation pinnedInfo = Information(file, child);
                        RequireOrdinary(pinnedInfo, child);
                        RequireContainedPath(file, child, cache);
                        if (pinnedInfo.VolumeSerial != info.VolumeSerial
                            || pinnedInfo.FileIndexHigh != info.FileIndexHigh
                            || pinnedInfo.FileIndexLow != info.FileIndexLow)
                        {
                            throw new IOException("The game cache entry changed during its safety check: " + child);
                        }

                        // Read-only files are refused instead of having their attribute cleared,
                        // so one read-only entry stops the whole cleanup.
                        if ((pinnedInfo.Attributes & (ReadOnly | DirectoryAttribute)) != 0)
                        {
                            throw new IOException("The game cache entry cannot be cleared safely: " + child);
                        }
                        // Deletion is scheduled through this exact handle after the whole tree
                        // passes validation.
                        deletions.Add((file, child));
                    }
                    catch
                    {
                        file.Dispose();
                        throw;
                    }
                }
            }

            // Checked again because the tree walk can take time; at this point nothing has been
            // deleted yet.
            if (gameIsRunning()) return new GameCacheResult(true, 0);
            foreach ((SafeFileHandle file, string path) in deletions)
            {
                // Checked before each file, so the result reports the partial count already
                // removed.
                if (gameIsRunning()) return new GameCacheResult(true, removed);
                // Delete the exact validated object through its handle,
                // not whatever is later at its pathname.
                var disposition = new FileDisposition { DeleteFile = true };
                // Information class 4 is FileDispositionInfo; the file is marked for deletion and
                // disappears once its last handle closes, which the Dispose below completes.
                if (!SetFileInformationByHandle(file, 4, ref disposition, (uint)Marshal.SizeOf<FileDisposition>()))
                {
                    throw NativeError("Could not clear the game cache file", path);
                }
                file.Dispose();
                removed++;
            }
            return new GameCacheResult(false, removed);
        }
        finally
        {
            // Closes handles of files never marked, leaving those files in place; disposing an
            // already disposed SafeFileHandle does nothing.
            foreach ((SafeFileHandle handle, string _) in deletions) handle.Dispose();
            // Reverse order closes Cache subdirectories before Cache and the pinned ancestors,
            // children before parents.
            for (int i = opened.Count - 1; i >= 0; i--) opened[i].Dispose();
        }
    }

    /// <summary>
    /// For C:\Games\Wow it pins C:\, then C:\Games, then C:\Games\Wow, checking each name, and
    /// returns the last handle; every handle is added to the caller's list for later disposal.
    /// </summary>
    private static SafeFileHandle PinAncestors(string game, List<SafeFileHandle> handles)
    {
        string root = Path.GetPathRoot(game) ?? throw new IOException("The selected game directory has no filesystem root.");
        string current = root;
        SafeFileHandle Pin(string path)
        {
            SafeFileHandle handle = Open(path, ReadAttributes);
            try
            {
                RequireDirectory(Information(handle, path), path);
                handles.Add(handle);
                return handle;
            }
            catch { handle.Dispose(); throw; }
        }
        SafeFileHandle final = Pin(current);
        foreach (string part in game[root.Length..].Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries))
        {
            RequireOrdinaryName(part);
            current = Path.Combine(current, part);
            final = Pin(current);
        }
        return final;
    }

    private static SafeFileHandle? OpenOptionalDirectory(string path)
    {
        // Same flags as Open without following links, but a not-found code is treated as absence
        // instead of failure.
        SafeFileHandle handle = CreateFile(path, ReadAttributes, ShareRead, 0, OpenExisting, BackupSemantics | OpenReparsePoint, 0);
        if (!handle.IsInvalid) return handle;
        int code = Marshal.GetLastWin32Error();
        handle.Dispose();
        // Codes 2 and 3 are the Win32 file-not-found and path-not-found errors.
        if (code is 2 or 3) return null;
        throw NativeError("Could not inspect the game Cache directory", path, code);
    }

    private static SafeFileHandle Open(string path, uint access, bool followLink = false)
    {
        // Opening with only read sharing means no other opener can gain write or delete access
        // while this handle is held.
        SafeFileHandle handle = CreateFile(path, access, ShareRead, 0, OpenExisting,
            BackupSemantics | (followLink ? 0 : OpenReparsePoint), 0);
        if (!handle.IsInvalid) return handle;
        int code = Marshal.GetLastWin32Error();
        handle.Dispose();
        throw NativeError("Could not safely open the game cache path", path, code);
    }

    private static FileInformation Information(SafeFileHandle handle, string path)
    {
        // GetFileType returns 1 for disk files, so pipes and character devices are rejected before
        // their information is read.
        if (GetFileType(handle) != 1) throw new IOException("The game cache path is not an ordinary disk entry: " + path);
        if (!GetFileInformationByHandle(handle, out FileInformation info)) throw NativeError("Could not inspect the game cache path", path);
        return info;
    }

    private static void RequireOrdinary(FileInformation info, string path)
    {
        if ((info.Attributes & (ReparsePoint | Device)) != 0) throw new IOException("Links and special files are not allowed inside the game Cache: " + path);
    }

    private static void RequireDirectory(FileInformation info, string path)
    {
        RequireOrdinary(info, path);
        if ((info.Attributes & DirectoryAttribute) == 0) throw new IOException("Expected an ordinary game cache directory: " + path);
    }

    private static void RequireOrdinaryName(string name)
    {
        // The stem is the text before the first dot, so "nul.txt" checks as "nul"; "LPT1.log" is
        // rejected while "COM10" is allowed because its stem has five characters.
        string stem = name.Split('.')[0];
        // Names ending in a dot or space are rejected because Windows trims those characters, so
        // the name would reach a different entry.
        bool ambiguous = name.Length == 0 || name is "." or ".." || name.EndsWith('.') || name.EndsWith(' ')
            || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
            || stem.Equals("CON", StringComparison.OrdinalIgnoreCase)
            || stem.Equals("PRN", StringComparison.OrdinalIgnoreCase)
            || stem.Equals("AUX", StringComparison.OrdinalIgnoreCase)
            || stem.Equals("NUL", StringComparison.OrdinalIgnoreCase)
            || stem.Equals("CLOCK$", StringComparison.OrdinalIgnoreCase)
            || (stem.Length == 4 && (stem.StartsWith("COM", StringComparison.OrdinalIgnoreCase)
                || stem.StartsWith("LPT", StringComparison.OrdinalIgnoreCase))
                && stem[3] is >= '1' and <= '9' or '\u00B9' or '\u00B2' or '\u00B3');
        if (ambiguous) throw new IOException("An ambiguous Windows path prevents safe game cache cleanup: " + name);
    }

    /// <summary>
    /// For requested C:\G\Cache\a.wdb under cache C:\G\Cache, the resolved path must equal the
    /// requested full path and start with "C:\G\Cache\"; with allowRoot, exactly C:\G\Cache also
    /// passes.
    /// </summary>
    private static void RequireContainedPath(SafeFileHandle handle, string requested, string cache, bool allowRoot = false)
    {
        // GetFinalPathNameByHandle reports the object behind the handle; it must match
        // both the requested path and the Cache tree.
        string observed = FinalPath(handle, requested);
        string requestedFull = Path.GetFullPath(requested);
        string cacheFull = Path.TrimEndingDirectorySeparator(Path.GetFullPath(cache));
        if (!observed.Equals(requestedFull, StringComparison.OrdinalIgnoreCase)
            || !observed.StartsWith(cacheFull + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
               && !(allowRoot && observed.Equals(cacheFull, StringComparison.OrdinalIgnoreCase)))
        {
            throw new IOException("The resolved game cache entry is outside its expected Cache path: " + requested);
        }
    }

    private static string FinalPath(SafeFileHandle handle, string selected)
    {
        // 32768 covers the longest extended-length path; flags 0 ask for a normalized path with a
        // drive letter.
        var builder = new StringBuilder(32768);
        uint length = GetFinalPathNameByHandle(handle, builder, (uint)builder.Capacity, 0);
        // A result at or above the capacity is the required buffer size, meaning the path did not
        // fit.
        if (length == 0 || length >= builder.Capacity) throw NativeError("Could not resolve the selected game directory", selected);
        string value = builder.ToString();
        // Strips the extended-length prefix so results compare with ordinary paths:
        // \\?\UNC\srv\share becomes \\srv\share and \\?\C:\x becomes C:\x.
        if (value.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase)) value = @"\\" + value[8..];
        else if (value.StartsWith(@"\\?\", StringComparison.Ordinal)) value = value[4..];
        return Path.TrimEndingDirectorySeparator(Path.GetFullPath(value));
    }

    /// <summary>
    /// Without a code it reads the last Win32 error at call time, so callers that dispose a handle
    /// first capture the code beforehand.
    /// </summary>
    private static IOException NativeError(string message, string path, int? code = null) =>
        new($"{message}: {path}. {new Win32Exception(code ?? Marshal.GetLastWin32Error()).Message}");
}
