/*
 * Gathers installed-program entries from three uninstall registry roots, in order: the 64-bit
 * machine view, the 32-bit WOW6432Node machine view, and the current user. Entries without a
 * display name, system components and updates are dropped. Duplicates are then merged by
 * case-insensitive name and exact version, keeping the first one read, so the 64-bit machine entry
 * wins. The result is sorted by name.
 */
using System.Globalization;
using Microsoft.Win32;

namespace BribeRio.Guard.Core.Inventory;

/// <summary>
/// Installierte Programme (Registry-Uninstall-Zweige)
///
/// Grundlage: https://learn.microsoft.com/windows/win32/msi/uninstall-registry --
/// Erfasst werden HKLM (64 und 32 Bit) sowie HKCU. Systemkomponenten und Updates werden
/// übersprungen, doppelte Einträge fallen über Name+Version zusammen.
/// </summary>
public sealed record InstalledProgram(
    string Name,
    string? Version,
    string? Publisher,
    DateTime? InstallDate,
    bool Machine,
    bool Is32Bit = false,
    string? InstallLocation = null);

public static class Software
{
    public static List<InstalledProgram> Collect()
    {
        var list = new List<InstalledProgram>();
        Read(list, Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", true, false);
        Read(list, Registry.LocalMachine, @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall", true, true);
        Read(list, Registry.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\Uninstall", false, false);

        // Null versions share one group. Names differing only in case, with the same version,
        // collapse to the first read.
        return list
            .GroupBy(p => (Name: p.Name.ToLowerInvariant(), p.Version))
            .Select(g => g.First())
            .OrderBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    private static void Read(List<InstalledProgram> list, RegistryKey hive, string path, bool machine, bool is32)
    {
        // An access or IO error stops reading the rest of that root. Programs already added from
        // it stay in the list.
        try
        {
            using var root = hive.OpenSubKey(path);
            if (root is null)
            {
                return;
            }

            foreach (var sub in root.GetSubKeyNames())
            {
                using var key = root.OpenSubKey(sub);
                // A subkey that can't be opened gives null and is skipped, just like a blank or
                // non-string DisplayName.
                if (key?.GetValue("DisplayName") is not string name || name.Trim().Length == 0)
                {
                    continue;
                }

                // Only a DWORD value of exactly 1 hides the entry. Other types or values keep it.
                if (key.GetValue("SystemComponent") is int comp &&
                    comp == 1)
                {
                    continue;
                }

                // Entries with a ParentKeyName belong to another product. A ReleaseType containing
                // "Update" in any case is dropped as well.
                if (key.GetValue("ParentKeyName") is string ||
                    key.GetValue("ReleaseType") is string release && release.Contains("Update", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                DateTime? installDate = null;
                // Accepts only an eight-digit year-month-day string. Any other form, such as one
                // with separators, leaves the date null.
                if (key.GetValue("InstallDate") is string raw &&
                    DateTime.TryParseExact(raw, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
                {
                    installDate = date;
                }

                // InstallLocation is stored as read, without trimming.
                list.Add(new InstalledProgram(
                    name.Trim(),
                    (key.GetValue("DisplayVersion") as string)?.Trim(),
                    (key.GetValue("Publisher") as string)?.Trim(),
                    installDate,
                    machine,
                    is32,
                    key.GetValue("InstallLocation") as string));
            }
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
        }
    }
}
