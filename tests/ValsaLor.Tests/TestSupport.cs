using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ValsaLor.Tests;

internal static class TestSupport
{
    /// <summary>Every state, settings and log path lands in a fresh folder, never the real profile.</summary>
    [ModuleInitializer]
    internal static void IsolateProfile() =>
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("valsalor-tests-").FullName);

    internal static string TempDir() => Directory.CreateTempSubdirectory("valsalor-").FullName;

    internal static string Md5(string text) => Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();

    internal static string ConfigPath(string storage, string key) => Path.Combine(storage, "config", key[..2], key[2..4], key);

    /// <summary>
    /// A 64-bit PE with one .rsrc section holding RT_VERSION/1/0x409, whose data is a
    /// FileVersion string block. machine and characteristics let a test break the header.
    /// </summary>
    internal static byte[] Executable(string? version, ushort machine = 0x8664, ushort characteristics = 0x22)
    {
        var rsrc = new byte[0x58 + 64];
        void U16(byte[] b, int at, int v) => BitConverter.TryWriteBytes(b.AsSpan(at), (ushort)v);
        void U32(byte[] b, int at, uint v) => BitConverter.TryWriteBytes(b.AsSpan(at), v);
        // Root, type and name directories, each one id entry; then the data entry.
        U16(rsrc, 0x0E, 1); U32(rsrc, 0x10, 16); U32(rsrc, 0x14, 0x80000018);
        U16(rsrc, 0x26, 1); U32(rsrc, 0x28, 1); U32(rsrc, 0x2C, 0x80000030);
        U16(rsrc, 0x3E, 1); U32(rsrc, 0x40, 0x409); U32(rsrc, 0x44, 0x48);
        U32(rsrc, 0x48, 0x1058); U32(rsrc, 0x4C, 64);
        if (version != null)
        {
            var value = Encoding.Unicode.GetBytes(version + "\0");
            U16(rsrc, 0x58, 32 + value.Length); U16(rsrc, 0x5A, version.Length + 1); U16(rsrc, 0x5C, 1);
            Encoding.Unicode.GetBytes("FileVersion\0").CopyTo(rsrc, 0x5E);
            value.CopyTo(rsrc, 0x58 + 32);
        }
        var pe = new byte[0x200 + rsrc.Length];
        pe[0] = (byte)'M'; pe[1] = (byte)'Z'; U32(pe, 0x3C, 0x40);
        U32(pe, 0x40, 0x4550); U16(pe, 0x44, machine); U16(pe, 0x46, 1); U16(pe, 0x54, 0xF0); U16(pe, 0x56, characteristics);
        U16(pe, 0x58, 0x20B);
        U32(pe, 0x58 + 112 + 16, 0x1000); U32(pe, 0x58 + 112 + 20, (uint)rsrc.Length);
        Encoding.ASCII.GetBytes(".rsrc").CopyTo(pe, 0x148);
        U32(pe, 0x150, (uint)rsrc.Length); U32(pe, 0x154, 0x1000); U32(pe, 0x158, (uint)rsrc.Length); U32(pe, 0x15C, 0x200);
        rsrc.CopyTo(pe, 0x200);
        return pe;
    }

    /// <summary>
    /// A Battle.net-style install: .build.info, Data storage with the source build and CDN
    /// configs, and the client in _classic_beta_. Returns the client's path.
    /// </summary>
    internal static string MadeUpInstall(string build = "1.60.1.70500")
    {
        var root = TempDir();
        var storage = Path.Combine(root, "Data");
        Directory.CreateDirectory(Path.Combine(storage, "data"));
        File.WriteAllText(Path.Combine(storage, "data", "data.000"), "game data");
        const string source = "# Build Configuration\nroot = 0123\nbuild-name = WOW-70500patch\n";
        const string cdn = "# CDN Configuration\narchives = aa bb\n";
        foreach (var text in new[] { source, cdn })
        {
            var path = ConfigPath(storage, Md5(text));
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, text);
        }
        File.WriteAllText(Path.Combine(root, ".build.info"),
            "Branch!STRING:0|Active!DEC:1|Build Key!HEX:16|CDN Key!HEX:16|CDN Path!STRING:0|Version!STRING:0|Product!STRING:0|Tags!STRING:0\n" +
            $"eu|1|{Md5(source)}|{Md5(cdn)}|tpr/wow|{build}|wow_classic_beta|Windows x86_64 EU? enUS text? enUS speech?\n");
        var client = Path.Combine(root, "_classic_beta_", "WowB.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(client)!);
        File.WriteAllBytes(client, Executable(build));
        return client;
    }
}

/// <summary>Collects progress lines as they are reported, on the reporting thread.</summary>
internal sealed class Lines : IProgress<string>
{
    internal readonly List<string> All = new();
    public void Report(string value) { lock (All) All.Add(value); }
}

/// <summary>
/// Puts the stand-in setup helper where the package keeps its own (setup/), with
/// runtime/python.exe starting this machine's python3; removed again on dispose.
/// </summary>
internal sealed class StandInPackage : IDisposable
{
    private readonly string python = LauncherProfile.Asset("runtime/python.exe");
    private readonly string bridge = LauncherProfile.Asset("setup/zensazo_wowf_bridge.py");

    internal StandInPackage()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(python)!);
        Directory.CreateDirectory(Path.GetDirectoryName(bridge)!);
        File.WriteAllText(python, "#!/bin/sh\nexec python3 \"$@\"\n");
        File.SetUnixFileMode(python, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        File.Copy(Path.Combine(AppContext.BaseDirectory, "stubs", "zensazo_wowf_bridge.py"), bridge, true);
    }

    public void Dispose()
    {
        Directory.Delete(Path.GetDirectoryName(python)!, true);
        Directory.Delete(Path.GetDirectoryName(bridge)!, true);
    }
}
