namespace ValsaLor.Tests;

/// <summary>The rules the --check steps rest on.</summary>
public class CheckRulesTests
{
    private static async Task<string> Refusal(byte[] executable)
    {
        var path = Path.Combine(TestSupport.TempDir(), "WowB.exe");
        File.WriteAllBytes(path, executable);
        return (await Assert.ThrowsAsync<IOException>(() => LauncherProfile.ReadClientIdentityAsync(path))).Message;
    }

    [Fact]
    public async Task The_client_identity_is_read_from_the_version_resource_of_a_64_bit_executable()
    {
        var client = TestSupport.MadeUpInstall();

        var identity = await LauncherProfile.ReadClientIdentityAsync(client);

        Assert.Equal("1.60.1.70500", identity.Build);
        Assert.Equal(new FileInfo(client).Length, identity.Size);
        Assert.Matches("^[0-9A-F]{64}$", identity.Sha256);
    }

    [Fact]
    public async Task Executables_that_are_not_complete_64_bit_clients_are_refused()
    {
        Assert.Contains("not a Windows game executable", await Refusal(new byte[300]));
        Assert.Contains("64-bit", await Refusal(TestSupport.Executable("1.60.1.70500", machine: 0x14C)));
        Assert.Contains("64-bit", await Refusal(TestSupport.Executable("1.60.1.70500", characteristics: 0x2022)));
        Assert.Contains("complete client build", await Refusal(TestSupport.Executable(null)));
        Assert.Contains("complete client build", await Refusal(TestSupport.Executable("1.60.1")));
        Assert.Throws<IOException>(() => LauncherProfile.EnsureSupportedClientBuild("1.60.1.70170"));
    }

    [Fact]
    public void Package_validation_fails_on_a_missing_file()
    {
        var error = Assert.Throws<IOException>(LauncherProfile.ValidatePackage);
        Assert.Contains("incomplete: runtime/python.exe", error.Message);
    }

    [Fact]
    public void The_active_realm_is_the_one_the_games_portal_names()
    {
        var game = TestSupport.TempDir();
        Assert.Null(Realms.ActiveRealmId(game));
        Directory.CreateDirectory(Path.Combine(game, "WTF"));
        File.WriteAllText(Path.Combine(game, "WTF", "Config.wtf"), "SET portal \"zensazo.example\"\r\nSET portal \"BETA.zensazo.example\"\r\n");
        Assert.Equal("beta", Realms.ActiveRealmId(game));
        File.WriteAllText(Path.Combine(game, "WTF", "Config.wtf"), "SET portal \"elsewhere.example\"\r\n");
        Assert.Null(Realms.ActiveRealmId(game));
    }

    [Fact]
    public void The_saved_client_is_found_with_its_data_root_and_another_client_gets_its_installs_Data()
    {
        var saved = TestSupport.MadeUpInstall();
        LauncherProfile.SaveSelection(saved, "/games/storage");
        var other = TestSupport.MadeUpInstall();

        Assert.Equal(saved, ClientLocator.Find());
        Assert.Equal("/games/storage", ClientLocator.DataRootFor(saved));
        Assert.Equal(Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(other))!, "Data"), ClientLocator.DataRootFor(other));

        File.Delete(saved);
        Assert.Null(ClientLocator.Find());
    }

    private static void Fails() => throw new InvalidOperationException("boom");

    [Fact]
    public void A_crash_is_described_by_its_innermost_type_and_the_launchers_own_frame()
    {
        Exception caught;
        try { Fails(); throw null!; } catch (Exception e) { caught = new AggregateException(e); }

        Assert.StartsWith("InvalidOperationException in CheckRulesTests.Fails (", CrashSite.Describe(caught));
        Assert.Equal("unknown", CrashSite.Describe(null!));
    }

    [Fact]
    public void Fatal_faults_never_continue_and_the_rest_continue_only_up_to_the_cap()
    {
        Assert.False(CrashSite.MayContinue(new Exception("wrapper", new OutOfMemoryException())));
        var answers = Enumerable.Range(0, 30).Select(_ => CrashSite.MayContinue(new InvalidOperationException())).ToList();
        Assert.True(answers[0]);
        Assert.False(answers[^1]);
    }

    [Fact]
    public void A_launcher_in_a_temp_folder_or_without_its_setup_runtime_counts_as_run_from_a_zip()
    {
        var temp = Environment.GetEnvironmentVariable("TMPDIR");
        try
        {
            // Wherever this checkout is, a temp folder elsewhere makes only the package count.
            Environment.SetEnvironmentVariable("TMPDIR", TestSupport.TempDir());
            Assert.True(ZipRunGuard.RunningFromZip(out var why));
            Assert.StartsWith("package incomplete: ", why);
            using (new StandInPackage())
            {
                Assert.False(ZipRunGuard.RunningFromZip(out _));
                Environment.SetEnvironmentVariable("TMPDIR", Path.GetDirectoryName(AppContext.BaseDirectory.TrimEnd('/')));
                Assert.True(ZipRunGuard.RunningFromZip(out why));
                Assert.StartsWith("temp folder: ", why);
            }
        }
        finally { Environment.SetEnvironmentVariable("TMPDIR", temp); }
    }

    [Fact]
    public void Redact_hides_secret_values_of_four_or_more_characters()
    {
        Assert.Equal("login token=[redacted]&user=x", Diagnostics.Redact("login token=abcd1234&user=x"));
        Assert.Equal("session key: '[redacted]'", Diagnostics.Redact("session key: 'abcdefgh'"));
        Assert.Equal("pwd=abc", Diagnostics.Redact("pwd=abc"));
    }
}
