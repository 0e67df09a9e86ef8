/*
 * Builds a list of Windows autostart entries and attaches rule findings to each. The sources are
 * registry Run keys, Startup folders, Winlogon, debugger and AppInit registry values, auto-start
 * services, scheduled-task exec actions and WMI event consumers. Collect runs each reader in a
 * fixed order; every reader appends AutostartEntry objects to one shared list and adds the
 * location to Gaps when a read is denied or fails. Collect then calls Assess on every entry.
 * Readers derive FilePath through ResolveCommand and ExpandPath, and Assess checks that file's
 * existence and signature, caching results per path, then matches commands and names against
 * patterns and lists to raise RuleCatalog findings.
 */
using Microsoft.Win32;
using BribeRio.Guard.Core.Content;
using BribeRio.Guard.Core.Model;
using BribeRio.Guard.Core.Rules;
using BribeRio.Guard.Core.Trust;
using System.Text.RegularExpressions;
namespace BribeRio.Guard.Core.Inventory;
/// Windows autostart inventory: Run keys, Startup folder (incl. .lnk targets),
/// RunOnce, services (autostart only), scheduled tasks, WMI event consumers, IFEO
/// debugger, AppInit_DLLs. Every entry is Authenticode-verified and assessed.
public sealed partial class AutostartCollector
{
    /// <summary>
    /// Cache of verification results keyed by resolved file path, compared case-insensitively, so a
    /// binary referenced by several entries is verified once; it lives as long as the instance, so
    /// repeated Collect calls reuse earlier results.
    /// </summary>
    private readonly Dictionary<string, SignatureInfo> _signatures = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Signature check used by Assess; it defaults to Authenticode.Verify and can be replaced
    /// through the constructor.
    /// </summary>
    private readonly Func<string, SignatureInfo> _verify;
    /// <summary>
    /// Windows directory, used as the base for \SystemRoot\ and system32-relative paths and as the
    /// prefix that exempts files from the unsigned-binary finding.
    /// </summary>
    private readonly string _windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
    /// <summary>
    /// Locations that could not be read; the readers only append to it and nothing shown clears it,
    /// so a reused instance keeps gaps from earlier runs.
    /// </summary>
    public List<string> Gaps { get; } = [];
    public AutostartCollector(Func<string, SignatureInfo>? verify = null)
        => _verify = verify ?? Authenticode.Verify;
    /// <summary>
    /// Cancellation is only checked between the later stages and before each assessment; a
    /// cancelled run throws OperationCanceledException and returns no partial list.
    /// </summary>
    public List<AutostartEntry> Collect(CancellationToken ct = default)
    {
        var list = new List<AutostartEntry>();
        // Only the Run keys pass a StartupApproved list name, so only their entries get a
        // looked-up Enabled state and can be toggled; RunOnce and policy entries are always
        // treated as enabled.
        ReadRun(list, Registry.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\Run",
                AutostartSource.RegistryRun, false, "Run");
        ReadRun(list, Registry.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\RunOnce",
                AutostartSource.RegistryRunOnce, false, null);
        ReadRun(list, Registry.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\Policies\Explorer\Run",
                AutostartSource.PolicyRun, false, null);
        ReadRun(list, Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run",
                AutostartSource.RegistryRun, true, "Run");
        ReadRun(list, Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\RunOnce",
                AutostartSource.RegistryRunOnce, true, null);
        // WOW6432Node holds the 32-bit registry view; its Run entries are looked up in the Run32
        // approval list instead of Run.
        ReadRun(list, Registry.LocalMachine, @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Run",
                AutostartSource.RegistryRun, true, "Run32");
        ReadRun(list, Registry.LocalMachine, @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\RunOnce",
                AutostartSource.RegistryRunOnce, true, null);
        ReadRun(list, Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\Explorer\Run",
                AutostartSource.PolicyRun, true, null);
        // Per-user and all-users Startup folders; the machine flag picks HKLM or HKCU for the
        // StartupApproved lookup.
        ReadStartupFolder(list, Environment.GetFolderPath(Environment.SpecialFolder.Startup), false);
        ReadStartupFolder(list, Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup), true);
        ReadWinlogon(list);
        ReadIfeo(list);
        ReadAppInit(list);
        ct.ThrowIfCancellationRequested();
        ReadServices(list);
        ct.ThrowIfCancellationRequested();
        ReadTasks(list);
        ReadWmi(list);
        // Assessment runs only after every reader has finished, so FilePath is already set on each
        // entry and the signature cache is shared across all of them.
        foreach (var e in list) { ct.ThrowIfCancellationRequested(); Assess(e); }
        return list;
    }
    /// <summary>
    /// Lists every non-blank string value of one Run-style key as an entry; toggle names the
    /// StartupApproved list that decides Enabled and makes the entry toggleable, with null meaning
    /// always enabled and not toggleable.
    /// </summary>
    private void ReadRun(List<AutostartEntry> list, RegistryKey hive, string path,
        AutostartSource source, bool machine, string? toggle)
    {
        try
        {
            // A missing key returns null and ends the reader without a gap; only access and I/O
            // errors become gaps, recorded as the subkey path without a hive prefix.
            using var k = hive.OpenSubKey(path);
            if (k == null) return;
            // Reference comparison with Registry.CurrentUser; any other hive passed in is labelled
            // HKLM.
            var loc = hive == Registry.CurrentUser ? "HKCU" : "HKLM";
            foreach (var name in k.GetValueNames())
            {
                // Non-string values such as binary or DWORD data, and blank commands, are skipped;
                // GetValue returns expandable strings already expanded.
                if (k.GetValue(name) is not string cmd || cmd.Trim().Length == 0) continue;
                // StartupApproved: disabled if the first byte has bit 0 set
                var enabled = toggle == null || IsApproved(hive, toggle, name);
                // Id joins source, full key path and value name, for example
                // RegistryRun|HKCU\Software\...\Run|Foo; the unnamed default value is shown as
                // "(Standard)" but keeps its empty name in Id and ToggleKey.
                list.Add(new AutostartEntry
                {
                    Id = $"{source}|{loc}\\{path}|{name}",
                    Source = source,
                    Location = loc + "\\" + path,
                    Name = name.Length == 0 ? "(Standard)" : name,
                    Command = cmd,
                    Machine = machine,
                    Enabled = enabled,
                    CanToggle = toggle != null,
                    ToggleKey = toggle == null ? null : loc + "|" + toggle + "|" + name,
                    FilePath = ResolveCommand(cmd)
                });
            }
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        { Gaps.Add(path); }
    }
    /// <summary>
    /// Lists each file of a Startup folder, resolving .lnk shortcuts through ShortcutInspector; an
    /// enumeration error records the folder in Gaps and keeps the entries added so far.
    /// </summary>
    private void ReadStartupFolder(List<AutostartEntry> list, string folder, bool machine)
    {
        // A missing or empty folder path is skipped without recording a gap.
        if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) return;
        try
        {
            foreach (var file in Directory.EnumerateFiles(folder))
            {
                var name = Path.GetFileName(file);
                // desktop.ini holds folder display settings and is not a startup item.
                if (name.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase)) continue;
                // Non-shortcut files are listed with their own path as both command and file path.
                var cmd = file; string? resolved = file;
                if (name.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        // For shortcuts the command becomes target plus arguments and FilePath the
                        // expanded target; a shortcut without a target keeps the .lnk path as
                        // command and gets a null FilePath, so Assess skips file checks for it. If
                        // parsing fails, both stay at the raw .lnk path.
                        var sc = ShortcutInspector.Parse(File.ReadAllBytes(file));
                        resolved = sc.Target == null ? null : ExpandPath(sc.Target);
                        cmd = (sc.Target ?? file) + (string.IsNullOrEmpty(sc.Arguments) ? "" : " " + sc.Arguments);
                    }
                    catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException) { /* keep raw */ }
                }
                // Every Startup item can be toggled; Enabled comes from the StartupFolder approval
                // list of the matching hive, keyed by file name.
                list.Add(new AutostartEntry
                {
                    Id = $"{AutostartSource.StartupFolder}|{folder}|{name}",
                    Source = AutostartSource.StartupFolder,
                    Location = folder,
                    Name = name,
                    Command = cmd,
                    Machine = machine,
                    Enabled = IsApproved(machine ? Registry.LocalMachine : Registry.CurrentUser, "StartupFolder", name),
                    CanToggle = true,
                    ToggleKey = (machine ? "HKLM" : "HKCU") + "|StartupFolder|" + name,
                    FilePath = resolved
                });
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Gaps.Add(folder); }
    }
    /// <summary>
    /// Reads only the HKLM Shell and Userinit values; FilePath comes from the first comma-separated
    /// part, but Assess judges the whole value and raises no file-based findings for this source.
    /// </summary>
    private void ReadWinlogon(List<AutostartEntry> list)
    {
        const string path = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon";
        using var k = Registry.LocalMachine.OpenSubKey(path);
        if (k == null) return;
        foreach (var name in new[] { "Shell", "Userinit" })
        {
            if (k.GetValue(name) is not string val) continue;
            // Value can carry multiple entries, comma-separated (e.g. ", explorer.exe")
            list.Add(new AutostartEntry
            {
                Id = $"{AutostartSource.Winlogon}|{path}|{name}",
                Source = AutostartSource.Winlogon,
                Location = "HKLM\\" + path,
                Name = name,
                Command = val,
                Machine = true,
                FilePath = ResolveCommand(val.Split(',')[0])
            });
        }
    }
    /// <summary>
    /// Each subkey with a non-blank Debugger value becomes one entry named after the subkey, and
    /// Assess flags every such entry.
    /// </summary>
    private void ReadIfeo(List<AutostartEntry> list)
    {
        const string path = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Image File Execution Options";
        try
        {
            using var ifeo = Registry.LocalMachine.OpenSubKey(path);
            if (ifeo == null) return;
            foreach (var sub in ifeo.GetSubKeyNames())
            {
                using var sk = ifeo.OpenSubKey(sub);
                // A subkey that OpenSubKey returns as null is skipped through the null-conditional
                // check.
                if (sk?.GetValue("Debugger") is not string dbg || dbg.Trim().Length == 0) continue;
                list.Add(new AutostartEntry
                {
                    Id = $"{AutostartSource.Ifeo}|{sub}",
                    Source = AutostartSource.Ifeo,
                    Location = "HKLM\\" + path + "\\" + sub,
                    Name = sub,
                    Command = dbg,
                    Machine = true,
                    FilePath = ResolveCommand(dbg)
                });
            }
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        { Gaps.Add(path); }
    }
    /// <summary>
    /// Checks the native and 32-bit Windows keys; each with a non-blank AppInit_DLLs value yields
    /// one entry, enabled only when LoadAppInit_DLLs is a non-zero DWORD, which is the only case
    /// Assess flags.
    /// </summary>
    private void ReadAppInit(List<AutostartEntry> list)
    {
        foreach (var keyPath in new[] { @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Windows",
                                        @"SOFTWARE\WOW6432Node\Microsoft\Windows NT\CurrentVersion\Windows" })
        {
            using var k = Registry.LocalMachine.OpenSubKey(keyPath);
            if (k?.GetValue("AppInit_DLLs") is not string val || val.Trim().Length == 0) continue;
            var loadEnabled = (k.GetValue("LoadAppInit_DLLs") is int le) && le != 0;
            // FilePath is the first item after splitting on commas and spaces, so "a.dll, b.dll"
            // resolves only a.dll while the full list stays in Command.
            list.Add(new AutostartEntry
            {
                Id = $"{AutostartSource.AppInit}|{keyPath}",
                Source = AutostartSource.AppInit,
                Location = "HKLM\\" + keyPath,
                Name = "AppInit_DLLs",
                Command = val,
                Machine = true,
                Enabled = loadEnabled,
                FilePath = ResolveCommand(val.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries)[0])
            });
        }
    }
    /// <summary>
    /// Lists services that start automatically and run as Win32 service processes, one entry per
    /// service key.
    /// </summary>
    private void ReadServices(List<AutostartEntry> list)
    {
        const string path = @"SYSTEM\CurrentControlSet\Services";
        try
        {
            using var root = Registry.LocalMachine.OpenSubKey(path);
            if (root == null) return;
            foreach (var sub in root.GetSubKeyNames())
            {
                try
                {
                    using var k = root.OpenSubKey(sub);
                    if (k == null) continue;
                    var start = k.GetValue("Start") is int s ? s : -1;        // 2=auto, 3=manual, 4=disabled
                    var type = k.GetValue("Type") is int t ? t : 0;            // 16/32 = service process, 1/2 = driver
                    // For example Start 2 with Type 16 gives 16 & 0x30 = 16 and is kept; Type 1
                    // gives 0 and is skipped; a missing Start reads as -1 and a missing Type as 0,
                    // so either skips the service.
                    if (start != 2 || (type & 0x30) == 0) continue;            // only autostart Win32 services
                    // ImagePath is read unexpanded so that ExpandPath handles %SystemRoot%,
                    // \SystemRoot\ and system32-relative forms in one place; a missing value
                    // becomes an empty string.
                    var image = k.GetValue("ImagePath", "", RegistryValueOptions.DoNotExpandEnvironmentNames) as string ?? "";
                    string? svcDll = null;
                    // When Parameters\ServiceDll exists it replaces ImagePath as FilePath, so a
                    // service run inside a shared host process is judged by its DLL; Command shows
                    // both.
                    using (var p = k.OpenSubKey("Parameters"))
                        svcDll = p?.GetValue("ServiceDll", null, RegistryValueOptions.DoNotExpandEnvironmentNames) as string;
                    var display = k.GetValue("DisplayName") as string ?? sub;
                    // Display names beginning with '@' are indirect strings that are not resolved
                    // here, so the service key name is shown instead.
                    if (display.StartsWith('@')) display = sub;
                    // Id uses the service key name while Name uses the display name; RunAs comes
                    // from ObjectName and is null when absent.
                    list.Add(new AutostartEntry
                    {
                        Id = $"{AutostartSource.Service}|{sub}",
                        Source = AutostartSource.Service,
                        Location = "HKLM\\" + path + "\\" + sub,
                        Name = display,
                        Command = image + (svcDll != null ? "  (" + svcDll + ")" : ""),
                        Machine = true,
                        RunAs = k.GetValue("ObjectName") as string,
                        FilePath = svcDll != null ? ExpandPath(svcDll) : ResolveCommand(image)
                    });
                }
                // One key that cannot be read costs that service only.
                catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
                { Gaps.Add(path + "\\" + sub); }
            }
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        { Gaps.Add(path); }
    }
    /// <summary>
    /// Enumerates tasks through the Task Scheduler COM object, created from its ProgID and driven
    /// via dynamic, so missing members surface as RuntimeBinderException at run time; a missing
    /// ProgID or a failure outside Walk records one gap for the whole scheduler.
    /// </summary>
    private void ReadTasks(List<AutostartEntry> list)
    {
        try
        {
            var t = Type.GetTypeFromProgID("Schedule.Service");
            if (t == null) { Gaps.Add("Schedule.Service"); return; }
            dynamic svc = Activator.CreateInstance(t)!;
            // Connect must run before GetFolder; the root folder "\" is where the recursive walk
            // starts.
            svc.Connect();
            dynamic root = svc.GetFolder(@"\");
            Walk(root, 0);
            // Local function declared after its first call, which C# allows; a failure while
            // listing a folder's tasks or subfolders records that folder's path and skips the rest
            // of that folder.
            void Walk(dynamic folder, int depth)
            {
                if (depth > 12) return;      // guard against weird trees
                try
                {
                    foreach (dynamic task in (System.Collections.IEnumerable)folder.GetTasks(1))
                    {
                        // The path is read outside the inner try so it can name the gap if reading
                        // the task fails.
                        string path = task.Path;
                        try
                        {
                            bool enabled = task.Enabled;
                            dynamic def = task.Definition;
                            string? runAs = null;
                            // A missing or unreadable principal leaves RunAs null instead of
                            // dropping the task.
                            try { runAs = def.Principal.UserId as string; }
                            catch (Exception ex) when (ex is System.Runtime.InteropServices.COMException or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException) { /* ignore field */ }
                            // idx counts every action, not only exec ones, so the Id suffix
                            // matches the position in the task's action list; a task with a COM
                            // action followed by an exec action yields suffix 2.
                            int idx = 0;
                            foreach (dynamic action in (System.Collections.IEnumerable)def.Actions)
                            {
                                idx++;
                                if ((int)action.Type != 0) continue;     // only EXEC actions count, rest are noise
                                string exe = action.Path ?? "";
                                string args = action.Arguments ?? "";
                                // Program paths containing spaces are quoted unless already
                                // quoted, so later command splitting keeps the whole path as one
                                // token; every exec action of one task shares the task's Enabled
                                // state and ToggleKey.
                                list.Add(new AutostartEntry
                                {
                                    Id = $"{AutostartSource.ScheduledTask}|{path}|{idx}",
                                    Source = AutostartSource.ScheduledTask,
                                    Location = path,
                                    Name = (string)task.Name,
                                    Command = (exe.Contains(' ') && !exe.StartsWith('"') ? $"\"{exe}\"" : exe)
                                            + (args.Length > 0 ? " " + args : ""),
                                    Machine = true,
                                    RunAs = runAs,
                                    Enabled = enabled,
                                    CanToggle = true,
                                    ToggleKey = "TASK|" + path,
                                    FilePath = ResolveCommand(exe.Trim('"'))
                                });
                            }
                        }
                        // One unreadable task costs that task only; it is recorded as a gap.
                        catch (Exception ex) when (ex is System.Runtime.InteropServices.COMException or UnauthorizedAccessException) { Gaps.Add(path); }
                    }
                    // Subfolders are walked after the folder's own tasks, one depth level deeper
                    // each time.
                    foreach (dynamic sub in (System.Collections.IEnumerable)folder.GetFolders(0))
                        Walk(sub, depth + 1);
                }
                catch (Exception ex) when (ex is System.Runtime.InteropServices.COMException or UnauthorizedAccessException) { Gaps.Add((string)folder.Path); }
            }
        }
        catch (Exception ex) when (ex is System.Runtime.InteropServices.COMException or UnauthorizedAccessException or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException)
        { Gaps.Add("Aufgabenplanung"); }
    }
    /// <summary>
    /// Queries two consumer classes in root\subscription; any WMI, access or COM failure, including
    /// one in the second query, records a single "WMI" gap while keeping entries already added.
    /// </summary>
    private void ReadWmi(List<AutostartEntry> list)
    {
        try
        {
            using var commandConsumers = new System.Management.ManagementObjectSearcher(
                @"root\subscription", "SELECT Name, CommandLineTemplate, ExecutablePath FROM CommandLineEventConsumer");
            foreach (System.Management.ManagementObject o in commandConsumers.Get())
            {
                var name = o["Name"] as string ?? "?";
                // CommandLineTemplate takes precedence, and ExecutablePath is used only when the
                // template is null; FilePath resolves from whichever is chosen.
                var cmd = o["CommandLineTemplate"] as string ?? o["ExecutablePath"] as string ?? "";
                list.Add(new AutostartEntry
                {
                    Id = $"{AutostartSource.WmiConsumer}|cmd|{name}",
                    Source = AutostartSource.WmiConsumer,
                    Location = @"root\subscription",
                    Name = name,
                    Command = cmd,
                    Machine = true,
                    FilePath = ResolveCommand(cmd)
                });
            }
            using var scriptConsumers = new System.Management.ManagementObjectSearcher(
                @"root\subscription", "SELECT Name, ScriptingEngine FROM ActiveScriptEventConsumer");
            foreach (System.Management.ManagementObject o in scriptConsumers.Get())
            {
                var name = o["Name"] as string ?? "?";
                // Script consumers record only the engine name and get no FilePath, so the
                // file-based checks in Assess do not apply to them.
                list.Add(new AutostartEntry
                {
                    Id = $"{AutostartSource.WmiConsumer}|script|{name}",
                    Source = AutostartSource.WmiConsumer,
                    Location = @"root\subscription",
                    Name = name,
                    Command = "ActiveScript: " + (o["ScriptingEngine"] as string ?? "?"),
                    Machine = true
                });
            }
        }
        catch (Exception ex) when (ex is System.Management.ManagementException or UnauthorizedAccessException or System.Runtime.InteropServices.COMException)
        { Gaps.Add("WMI"); }
    }
    // StartupApproved value: first byte even = enabled, odd (bit 0) = disabled by user
    private static bool IsApproved(RegistryKey hive, string list, string name)
    {
        // A missing key, missing value, non-binary or empty value, or a read error all count as
        // approved, so entries default to enabled; a first byte of 0x03 gives false and 0x02 gives
        // true.
        try
        {
            using var k = hive.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\" + list);
            if (k?.GetValue(name) is not byte[] b || b.Length == 0) return true;
            return (b[0] & 0x1) == 0;
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        { return true; }
    }
    // ---- assessment -------------------------------------------------------

    internal void Assess(AutostartEntry e)
    {
        // FileExists and Signature are set first, and then each rule below adds its Finding
        // independently, so one entry can collect several findings; with a null FilePath both stay
        // at their defaults.
        if (e.FilePath != null)
        {
            e.FileExists = File.Exists(e.FilePath);
            if (e.FileExists)
            {
                // Each distinct path is verified once per collector instance; later entries with
                // the same path, in any letter case, reuse the cached result.
                if (!_signatures.TryGetValue(e.FilePath, out var sig))
                {
                    sig = _verify(e.FilePath);
                    _signatures[e.FilePath] = sig;
                }
                e.Signature = sig;
            }
        }
        // Local helper that copies kind, severity, confidence and version from the catalogue rule
        // into a Finding, whose Id is derived from the entry Id and the rule Id.
        void Add(string ruleId, params Evidence[] ev)
        {
            var r = RuleCatalog.Get(ruleId);
            e.Findings.Add(new Finding
            {
                Id = Classifier.FindingId(e.Id, r.Id), RuleId = r.Id, RuleVersion = r.Version,
                Kind = r.Kind, Severity = r.Severity, Confidence = r.Confidence, Evidence = ev
            });
        }
        // Lowercased once so that the ordinal substring checks and StrongMarkers, which has no
        // IgnoreCase option, match regardless of case; fileLow is empty when there is no FilePath,
        // so path checks cannot match then.
        var cmdLow = e.Command.ToLowerInvariant();
        var fileLow = (e.FilePath ?? "").ToLowerInvariant();
        var fileName = Path.GetFileName(e.FilePath ?? "");
        // Winlogon hijack independent of executable
        if (e.Source is AutostartSource.Winlogon)
        {
            var expected = e.Name == "Shell" ? "explorer.exe" : "userinit.exe";
            var vals = e.Command.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            var anomalous = vals.Length != 1 || !Path.GetFileName(vals[0].Trim('"')).Equals(expected, StringComparison.OrdinalIgnoreCase);
            if (anomalous) Add("AU-005", new Evidence("autostart", "WINLOGON", $"{e.Name} = {e.Command}"));
            return;                      // Winlogon value is not an executable path to assess further
        }
        if (e.Source is AutostartSource.Ifeo)
            Add("AU-006", new Evidence("autostart", "IFEO", $"{e.Name} → {e.Command}"));
        if (e.Source is AutostartSource.AppInit && e.Enabled)
            Add("AU-007", new Evidence("autostart", "APPINIT", e.Command));
        if (e.Source is AutostartSource.WmiConsumer)
            Add("AU-009", new Evidence("autostart", "WMI_CONSUMER", e.Name));
        // Entries without a FilePath are never reported missing, and WMI command consumers are
        // excluded even when their command resolves to a missing path.
        if (e.FilePath != null && !e.FileExists && e.Source is not AutostartSource.WmiConsumer)
            Add("AU-001", new Evidence("autostart", "FILE_MISSING", e.FilePath));
        if (DropFolders.Any(fileLow.Contains))
            Add("AU-002", new Evidence("autostart", "DROP_FOLDER", e.FilePath!));
        // script host + strong marker in the raw command line
        var host = HostOf(e.Command);
        // HostOf reads the raw Command rather than FilePath, so for rundll32 lines the host is
        // rundll32.exe even though FilePath points at the DLL; up to four distinct trimmed markers
        // are joined into the evidence.
        if (ShortcutInspector.ScriptHosts.Contains(host))
        {
            var marks = StrongMarkers().Matches(cmdLow).Select(m => m.Value.Trim()).Distinct().Take(4).ToList();
            if (marks.Count > 0)
                Add("AU-003", new Evidence("autostart", "SCRIPT_HOST", host),
                              new Evidence("autostart", "STRONG_ARGS", string.Join(" ", marks)));
        }
        // unsigned binary outside the Windows folder
        var unsignedExternal = e.FileExists
            && e.Signature is { State: SignatureState.NotSigned or SignatureState.BadDigest or SignatureState.Untrusted }
            && !fileLow.StartsWith(_windows.ToLowerInvariant() + "\\", StringComparison.Ordinal);
        // Only NotSigned, BadDigest and Untrusted count, and only for existing files whose
        // lowercased path does not start with the Windows folder plus a backslash; BadDigest and
        // Untrusted get their own evidence codes and NotSigned gets SIG_NONE.
        if (unsignedExternal)
        {
            Add("AU-004", new Evidence("authenticode",
                e.Signature!.State == SignatureState.BadDigest ? "SIG_BAD_DIGEST"
                : e.Signature.State == SignatureState.Untrusted ? "SIG_UNTRUSTED" : "SIG_NONE",
                fileName));
        }
        // remote admin tool, own list or the shared content catalogue
        var hay = (e.Name + " " + fileName + " " + e.Signature?.Signer).ToLowerInvariant();
        // Name, file name and signer are searched together, and a null signer adds nothing to the
        // text; a substring hit from RemoteTools or a non-null result from RemoteAdmin.Match
        // raises the finding.
        if (RemoteTools.Any(hay.Contains) || RemoteAdmin.Match(new[] { hay }) != null)
            Add("AU-008", new Evidence("autostart", "REMOTE_TOOL", e.Name));
    }

    /// <summary>
    /// Matched against the lowercased command; flags such as -e or -enc must be followed by
    /// whitespace. The markers cover URLs, base64 decoding, download calls, expression invocation,
    /// hidden window style and script URL schemes.
    /// </summary>
    [GeneratedRegex(@"-e(nc|ncodedcommand)?\s|frombase64string|\biex\b|invoke-expression|downloadstring|downloadfile|invoke-webrequest|https?://|-w(indowstyle)?\s+hidden|javascript:|vbscript:|/i:https?|scrobj\.dll")]
    private static partial Regex StrongMarkers();

    // ---- path resolution --------------------------------------------------

    public string? ResolveCommand(string command)
    {
        // Environment variables are expanded before splitting, so quoting and extension matching
        // see real paths; blank input returns null, and otherwise the result is always passed
        // through ExpandPath.
        var cmd = Environment.ExpandEnvironmentVariables(command.Trim());
        if (cmd.Length == 0) return null;
        string exe, args;
        // Quoted form: the text up to the closing quote is the program, so "C:\Program
        // Files\a.exe" /x gives exe C:\Program Files\a.exe and args /x; with no closing quote the
        // whole string, quotes trimmed, is the program and args stay empty.
        if (cmd.StartsWith('"'))
        {
            var end = cmd.IndexOf('"', 1);
            exe = end > 1 ? cmd.Substring(1, end - 1) : cmd.Trim('"');
            args = end > 1 && end + 1 < cmd.Length ? cmd.Substring(end + 1).Trim() : "";
        }
        else
        {
            // Unquoted form: ExeRegex takes the shortest prefix ending in a known extension, so
            // C:\Program Files\App\app.exe -min keeps the full path with args -min; without a
            // known extension the first space-separated token is used.
            var m = ExeRegex().Match(cmd);
            exe = m.Success ? m.Groups[1].Value : cmd.Split(' ')[0];
            args = m.Success ? cmd.Substring(m.Length).Trim() : string.Join(' ', cmd.Split(' ').Skip(1));
        }
        exe = ExpandPath(exe);
        var fileName = Path.GetFileName(exe);
        // These two hosts only load another file, so the returned path is their first non-switch
        // argument when there is one.
        if (fileName.Equals("rundll32.exe", StringComparison.OrdinalIgnoreCase)
            || fileName.Equals("regsvr32.exe", StringComparison.OrdinalIgnoreCase))
        {
            // first non-switch arg is what matters: "E:\evil.dll",EntryPoint
            if (args.Length > 0)
            {
                var p = args.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                            .FirstOrDefault(a => !a.StartsWith('/') && !a.StartsWith('-')) ?? "";
                // Args "C:\x\a.dll",Entry lose the leading quote, split at the comma into
                // C:\x\a.dll" and ExpandPath trims the remaining quote; switch-only args such as
                // /s leave p empty and the host path is returned.
                p = p.Trim('"').Split(',')[0];
                if (p.Length > 0) return ExpandPath(p);
            }
        }
        return exe;
    }

    /// <summary>
    /// Turns registry-style paths into usable file paths by expanding variables, stripping outer
    /// quotes, removing the \??\ prefix, mapping \SystemRoot\ and system32- or syswow64-relative
    /// forms onto the Windows folder, and probing other relative names.
    /// </summary>
    public string ExpandPath(string path)
    {
        var p = Environment.ExpandEnvironmentVariables(path.Trim().Trim('"'));
        if (p.StartsWith(@"\??\", StringComparison.Ordinal)) p = p.Substring(4);
        // \SystemRoot\ is twelve characters long, so \SystemRoot\System32\x.sys becomes the
        // Windows folder joined with System32\x.sys.
        if (p.StartsWith(@"\SystemRoot\", StringComparison.OrdinalIgnoreCase))
            p = Path.Combine(_windows, p.Substring(12));
        // relative refs (common in services: "system32\drivers\x.sys", %SystemRoot% already expanded)
        if (p.StartsWith("system32\\", StringComparison.OrdinalIgnoreCase)
            || p.StartsWith("syswow64\\", StringComparison.OrdinalIgnoreCase))
            p = Path.Combine(_windows, p);
        // For relative "notepad" the probe tries System32\notepad, then System32\notepad.exe, then
        // both under the Windows folder; the first existing file wins, and if none exists the
        // relative string is returned unchanged.
        if (!Path.IsPathRooted(p) && p.Length > 0)
        {
            foreach (var dir in new[] { Environment.SystemDirectory, _windows })
            {
                var c = Path.Combine(dir, p);
                if (File.Exists(c)) return c;
                if (!Path.HasExtension(p) && File.Exists(c + ".exe")) return c + ".exe";
            }
        }
        return p;
    }

    /// <summary>
    /// Splits the command the same way as ResolveCommand but without expansion and returns only the
    /// file name; an opening quote with no closing one makes IndexOf return -1, Math.Max turns the
    /// length into 0, and the host is an empty string.
    /// </summary>
    private static string HostOf(string command)
    {
        var trimmed = command.Trim();
        string exe;
        if (trimmed.StartsWith('"'))
            exe = trimmed.Substring(1, Math.Max(1, trimmed.IndexOf('"', 1)) - 1);
        else
        {
            var m = ExeRegex().Match(trimmed);
            exe = m.Success ? m.Groups[1].Value : trimmed.Split(' ')[0];
        }
        return Path.GetFileName(exe);
    }

    /// <summary>
    /// Anchored at the start and lazy, so the first known extension followed by whitespace, a comma
    /// or the end closes the program name; the comma case covers forms like a.dll,Entry.
    /// </summary>
    [GeneratedRegex(@"^(.+?\.(?:exe|com|bat|cmd|dll|scr|cpl|vbs|vbe|js|jse|wsf|ps1|msc|hta|lnk))(?=\s|,|$)", RegexOptions.IgnoreCase)]
    private static partial Regex ExeRegex();

    /// <summary>
    /// Lowercase fragments compared against the lowercased FilePath, each wrapped in backslashes so
    /// it matches a whole folder name anywhere in the path.
    /// </summary>
    private static readonly string[] DropFolders =
    [
        "\\appdata\\local\\temp\\", "\\windows\\temp\\", "\\downloads\\", "\\users\\public\\",
        "\\$recycle.bin\\", "\\programdata\\temp\\"
    ];

    /// <summary>
    /// Lowercase name fragments matched by plain substring containment against the combined name,
    /// file name and signer text, so any longer name that contains a fragment also counts.
    /// </summary>
    private static readonly string[] RemoteTools =
    [
        "teamviewer", "anydesk", "rustdesk", "screenconnect", "connectwise", "splashtop", "atera",
        "ninjarmm", "logmein", "remote utilities", "rutserv", "supremo", "aeroadmin", "ultraviewer",
        "dwagent", "dwservice", "zoho assist", "parsec", "chrome remote desktop", "remoting_host"
    ];
}
