/*
 * Tests the autostart inventory: AutostartCollector's rules, signature checks and command parsing,
 * the JSON baseline of entries, the Windows end-of-support lookup and the single-instance hand-off
 * of file paths. Each test instance gets its own temp folder, made when the field is set and
 * deleted with all its contents in Dispose, so tests that write files keep apart.
 */
using BribeRio.Guard.Core.Inventory;
using BribeRio.Guard.Core.Model;
using BribeRio.Guard.Core.Platform;

namespace BribeRio.Guard.Core.Tests;

public sealed class InventoryTests : IDisposable
{
    /// <summary>
    /// CreateTempSubdirectory adds a random suffix to the prefix, so each instance gets a folder of
    /// its own.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("brg-inventory-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// Sorts the rule IDs and joins them with single spaces, so AU-002 and AU-001 give "AU-001
    /// AU-002" whatever order Assess adds them in, and an entry with no findings gives the "" that
    /// the cases expect.
    /// </summary>
    private static string Rules(AutostartEntry e) => string.Join(" ", e.Findings.Select(f => f.RuleId).Order());

    // Entries shaped as AutostartCollector reads them; the files named do not exist. Paths are
    // Windows paths, which the assessment lowercases and searches for backslash folder fragments.
    [Theory]
    [InlineData(AutostartSource.Winlogon, "Shell", "explorer.exe", "C:\\Windows\\explorer.exe", true, "")]
    [InlineData(AutostartSource.Winlogon, "Userinit", "userinit.exe,", null, true, "")]
    [InlineData(AutostartSource.Winlogon, "Userinit", "userinit.exe, C:\\Users\\Public\\svc.exe", null, true, "AU-005")]
    [InlineData(AutostartSource.Ifeo, "sethc.exe", "cmd.exe", null, true, "AU-006")]
    [InlineData(AutostartSource.AppInit, "AppInit_DLLs", "C:\\Tools\\hook.dll", null, true, "AU-007")]
    [InlineData(AutostartSource.AppInit, "AppInit_DLLs", "C:\\Tools\\hook.dll", null, false, "")]
    [InlineData(AutostartSource.WmiConsumer, "Updater", "C:\\Tools\\gone.exe", "C:\\Tools\\gone.exe", true, "AU-009")]
    [InlineData(AutostartSource.RegistryRun, "Gone", "C:\\Tools\\gone.exe", "C:\\Tools\\gone.exe", true, "AU-001")]
    [InlineData(AutostartSource.StartupFolder, "h.lnk", "C:\\Users\\bob\\AppData\\Local\\Temp\\h.exe", "C:\\Users\\bob\\AppData\\Local\\Temp\\h.exe", true, "AU-001 AU-002")]
    [InlineData(AutostartSource.RegistryRun, "Updater", "powershell.exe -w hidden -enc SQBFAFgA", null, true, "AU-003")]
    [InlineData(AutostartSource.ScheduledTask, "Backup", "powershell.exe -File C:\\Tools\\backup.ps1", null, true, "")]
    [InlineData(AutostartSource.Service, "AnyDesk Service", "anydesk.exe --service", null, true, "AU-008")]
    public void Assess_applies_the_autostart_rules(AutostartSource source, string name, string command, string? file, bool enabled, string expected)
    {
        // FilePath stays null in the cases where only the command text is judged.
        var e = new AutostartEntry { Id = $"{source}|test|{name}", Source = source, Name = name, Command = command, FilePath = file, Enabled = enabled };

        // The verifier throws on any call, since none of the paths named here exist on disk and no
        // signature result is meant to reach these findings.
        new AutostartCollector(_ => throw new InvalidOperationException("no file exists")).Assess(e);

        Assert.Equal(expected, Rules(e));
    }

    [Fact]
    public void Assess_flags_badly_signed_existing_files_and_verifies_each_path_once()
    {
        var tool = Path.Combine(_dir, "tool.exe");
        var lib = Path.Combine(_dir, "lib.dll");
        // Real files on disk, so Assess sees them as existing and passes them to the verifier.
        File.WriteAllText(tool, "MZ");
        File.WriteAllText(lib, "MZ");
        var calls = new List<string>();
        // The stub records each path it is asked about and answers NotSigned for tool and
        // BadDigest for lib, so the two evidence codes can be told apart.
        var collector = new AutostartCollector(p =>
        {
            calls.Add(p);
            return p == tool ? new SignatureInfo(SignatureState.NotSigned, null) : new SignatureInfo(SignatureState.BadDigest, "Vendor");
        });
        AutostartEntry Entry(string id, string path) => new() { Id = id, Source = AutostartSource.RegistryRun, Name = id, Command = path, FilePath = path };
        // Two entries share tool, yet calls is expected to hold tool only once: one collector
        // checks a path once and still gives every entry on that path its own AU-004 finding.
        var entries = new[] { Entry("a", tool), Entry("b", tool), Entry("c", lib) };

        foreach (var e in entries) collector.Assess(e);

        Assert.Equal([tool, lib], calls);
        Assert.All(entries, e => Assert.True(e.FileExists));
        // NotSigned becomes SIG_NONE and BadDigest becomes SIG_BAD_DIGEST, as the first evidence
        // code of the one AU-004 finding.
        Assert.Equal(["SIG_NONE", "SIG_NONE", "SIG_BAD_DIGEST"], entries.Select(e => Assert.Single(e.Findings, f => f.RuleId == "AU-004").Evidence[0].Code));
    }

    /// <summary>
    /// A quoted path ends at its closing quote, an unquoted path with spaces is still found up to
    /// .exe, rundll32 gives the quoted DLL rather than itself, the \??\ prefix is cut off, and a
    /// blank command gives null.
    /// </summary>
    [Theory]
    [InlineData("\"C:\\Program Files\\A\\a.exe\" -x", "C:\\Program Files\\A\\a.exe")]
    [InlineData("C:\\Program Files\\A\\a.exe -x", "C:\\Program Files\\A\\a.exe")]
    [InlineData("rundll32.exe \"C:\\Users\\bob\\evil.dll\",Start", "C:\\Users\\bob\\evil.dll")]
    [InlineData("\\??\\C:\\Drivers\\x.sys", "C:\\Drivers\\x.sys")]
    [InlineData("  ", null)]
    public void ResolveCommand_finds_the_file_a_command_runs(string command, string? expected)
        => Assert.Equal(expected, new AutostartCollector(_ => new SignatureInfo(SignatureState.NotChecked, null)).ResolveCommand(command));

    [Fact]
    public void AutostartBaseline_round_trips_and_reports_new_changed_and_removed_entries()
    {
        AutostartEntry Entry(string id, string cmd) => new() { Id = id, Command = cmd };
        var path = Path.Combine(_dir, "sub", "baseline.json");
        // The baseline is saved into a sub folder that does not exist yet, so Save has to create
        // it.
        AutostartBaseline.From([Entry("RegistryRun|HKCU|A", "a.exe"), Entry("RegistryRun|HKCU|B", "b.exe"), Entry("Service|C", "c.exe")]).Save(path);

        var loaded = AutostartBaseline.Load(path)!;
        // A is unchanged; B differs only in the case of its command and is expected as Changed, so
        // commands compare case by case; Service|D is new and Service|C is reported as removed.
        var now = new[] { Entry("RegistryRun|HKCU|A", "a.exe"), Entry("RegistryRun|HKCU|B", "B.exe"), Entry("Service|D", "d.exe") };

        Assert.Equal([AutostartBaseline.Change.Same, AutostartBaseline.Change.Changed, AutostartBaseline.Change.New], now.Select(loaded.Compare));
        Assert.Equal(["Service|C"], loaded.Removed(now));
        // Broken JSON and a missing file both make Load return null instead of throwing.
        File.WriteAllText(path, "{ broken");
        Assert.Null(AutostartBaseline.Load(path));
        Assert.Null(AutostartBaseline.Load(Path.Combine(_dir, "none.json")));
    }

    /// <summary>
    /// The same build 26100 gives different end dates per edition; the server build and the old
    /// 9600 build give null.
    /// </summary>
    [Theory]
    [InlineData(26100, "Professional", "Windows 10 Pro", "2026-10-13")]
    [InlineData(26100, "Enterprise", "Windows 10 Enterprise", "2027-10-12")]
    [InlineData(26100, "EnterpriseS", "Windows 10 Enterprise LTSC 2024", "2029-10-09")]
    [InlineData(19044, "IoTEnterpriseS", "Windows 10 IoT Enterprise LTSC 2021", "2032-01-13")]
    [InlineData(19045, "Professional", "Windows 10 Pro", "2025-10-14")]
    [InlineData(20348, "ServerStandard", "Windows Server 2022 Standard", null)]
    [InlineData(9600, "Core", "Windows 8.1", null)]
    public void WindowsLifecycle_finds_the_end_of_support(int build, string edition, string product, string? end)
        => Assert.Equal(end, WindowsLifecycle.Find(build, edition, product)?.End.ToString("yyyy-MM-dd"));

    [Fact]
    public async Task SingleInstance_hands_existing_paths_from_a_second_instance_to_the_first()
    {
        // A unique name per run keeps this channel apart from any running instance and from other
        // tests.
        var name = "brg-test-" + Guid.NewGuid().ToString("N");
        var file = Path.Combine(_dir, "mail.eml");
        File.WriteAllText(file, "x");
        Assert.False(new SingleInstance(name).TrySend([file], 100));   // nobody listens yet

        using var first = new SingleInstance(name);
        var got = new TaskCompletionSource<IReadOnlyList<string>>();
        first.Listen(p => got.TrySetResult(p));

        // One existing and one missing path are sent, and only the existing one arrives, so paths
        // that do not exist are dropped on the way.
        Assert.True(new SingleInstance(name).TrySend([file, Path.Combine(_dir, "missing.eml")], 5000));
        // WaitAsync caps the wait, so a lost message fails the test instead of hanging it.
        Assert.Equal([file], await got.Task.WaitAsync(TimeSpan.FromSeconds(10)));
    }
}
