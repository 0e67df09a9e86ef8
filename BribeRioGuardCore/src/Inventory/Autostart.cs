using System.Runtime.Versioning;
using System.Security.Principal;
using System.Text.Json;
using Microsoft.Win32;
using BribeRio.Guard.Core.Reports;

namespace BribeRio.Guard.Core.Inventory;

/// <summary>
/// Baseline of autostart entries for change detection. Keyed by the entry
/// Id (scope|source|name); the value is the executed command, so a path swap under the
/// same name is still a change. Serialized with the shared GuardJson options.
/// </summary>
public sealed class AutostartBaseline
{
    public enum Change
    {
        /// <summary>Id bekannt, Befehl unverändert.</summary>
        Same,
        /// <summary>Id ist neu.</summary>
        New,
        /// <summary>Id ist bekannt, aber der ausgeführte Befehl hat sich geändert.</summary>
        Changed,
    }

    public DateTimeOffset TakenUtc { get; init; } = DateTimeOffset.UtcNow;

    /// <summary>Id → ausgeführter Befehl; ordinal vergleichend.</summary>
    public Dictionary<string, string> Commands { get; init; } = new(StringComparer.Ordinal);

    public static AutostartBaseline From(IEnumerable<AutostartEntry> entries)
    {
        var b = new AutostartBaseline();
        // A duplicate Id keeps the last command seen.
        foreach (var e in entries) b.Commands[e.Id] = e.Command;
        return b;
    }

    /// <summary>Unbekannte Id ⇒ New, anderer Befehl ⇒ Changed, sonst Same.</summary>
    public Change Compare(AutostartEntry e)
    {
        if (!Commands.TryGetValue(e.Id, out var was)) return Change.New;
        // Ordinal comparison: a change only in letter case counts as Changed.
        return was == e.Command ? Change.Same : Change.Changed;
    }

    /// <summary>Nicht mehr vorhandene Ids — still fortgeschrieben, kein Alarm.</summary>
    public IReadOnlyList<string> Removed(IEnumerable<AutostartEntry> current)
    {
        var ids = current.Select(e => e.Id).ToHashSet(StringComparer.Ordinal);
        // An empty current list reports every baseline Id as removed.
        return Commands.Keys.Where(k => !ids.Contains(k)).ToList();
    }

    public void Save(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Writing a side file and then moving it over the target keeps the old baseline intact if
        // serialization or the write fails.
        var tmp = path + ".neu";
        File.WriteAllText(tmp, JsonSerializer.Serialize(this, GuardJson.Options));
        File.Move(tmp, path, overwrite: true);
    }

    /// <summary>Null ohne Datei oder kaputten Inhalt ⇒ erster Lauf.</summary>
    public static AutostartBaseline? Load(string path)
    {
        try
        {
            return File.Exists(path)
                ? JsonSerializer.Deserialize<AutostartBaseline>(File.ReadAllText(path), GuardJson.Options)
                : null;
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}

/// <summary>
/// Setzt den Autostart-Schalter (Status Enabled/Disabled) so wie der Taskmanager:
/// geplante Tasks über den Schalter IRegisteredTask.Enabled, Registry-Run-Einträge
/// über die StartupApproved-Bytes (Byte 0: 02 = an, 03 = aus; Bytes 4–11:
/// Deaktivierungszeitpunkt als FILETIME-UTC). HKLM braucht Elevation — ohne
/// ⇒ ACCESS_DENIED (Registerkarte „Autostart“).
/// </summary>
[SupportedOSPlatform("windows")]
public static class AutostartToggle
{
    /// <summary>
    /// Null on success, otherwise an error code: NOT_SUPPORTED when the entry cannot be toggled,
    /// ACCESS_DENIED when the write fails.
    /// </summary>
    public static string? SetEnabled(AutostartEntry entry, bool enabled)
    {
        if (!entry.CanToggle || entry.ToggleKey is null) return "NOT_SUPPORTED";
        try
        {
            if (entry.ToggleKey.StartsWith("TASK|", StringComparison.Ordinal))
            {
                var progType = Type.GetTypeFromProgID("Schedule.Service");
                if (progType is null) return "NOT_SUPPORTED";
                dynamic svc = Activator.CreateInstance(progType)!;
                svc.Connect();
                // Drop the five-character "TASK|" prefix; the rest is the task path, e.g.
                // "\Foo\Bar" gives folder "\Foo" and task "Bar".
                var p = entry.ToggleKey[5..];
                var slash = p.LastIndexOf('\\');
                // A slash at index 0, or none at all, means the task sits in the root folder "\".
                dynamic folder = svc.GetFolder(slash <= 0 ? "\\" : p[..slash]);
                dynamic task = folder.GetTask(p[(slash + 1)..]);
                task.Enabled = enabled;
                // The entry's state changes only after the write succeeded, so a thrown exception
                // leaves it as it was.
                entry.Enabled = enabled;
                return null;
            }
            // Key format is root|subkey|value name; the limit of 3 keeps any '|' inside the value
            // name intact.
            var parts = entry.ToggleKey.Split('|', 3);
            var root = parts[0] == "HKLM" ? Registry.LocalMachine : Registry.CurrentUser;
            using var key = root.CreateSubKey(
                $@"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\{parts[1]}", true);
            var bytes = new byte[12];
            bytes[0] = enabled ? (byte)0x02 : (byte)0x03;
            if (!enabled)
                BitConverter.GetBytes(DateTime.UtcNow.ToFileTimeUtc()).CopyTo(bytes, 4);
            key.SetValue(parts[2], bytes, RegistryValueKind.Binary);
            entry.Enabled = enabled;
            return null;
        }
        catch (Exception ex) when (ex is System.Security.SecurityException
                                       or UnauthorizedAccessException
                                       or System.Runtime.InteropServices.COMException
                                       or IOException)
        {
            return "ACCESS_DENIED";
        }
    }
}
