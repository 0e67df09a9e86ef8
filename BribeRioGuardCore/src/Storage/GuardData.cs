/*
 * Stores the guard's settings and scan reports as JSON files under one data folder, which defaults
 * to a folder in the local application data directory. Loading settings falls back to defaults
 * when the file is missing or unreadable. Settings and reports are written to a temporary file
 * first, which is then moved over the target. A read-only instance skips every save and delete,
 * returning null or false where a result is expected.
 */
using System.Text.Json;

using BribeRio.Guard.Core.Model;
using BribeRio.Guard.Core.Reports;
using BribeRio.Guard.Core.Scanning;

namespace BribeRio.Guard.Core.Storage;

/// <summary>Einstellungen des Guard (einfach gehalten, JSON am selben Ort).</summary>
public sealed class GuardSettings
{
    public string Language { get; set; }
    public string Theme { get; set; }

    public int MaxContentMb { get; set; } = 64;
    public int ArchiveDepth { get; set; } = 3;
    public bool Gentle { get; set; } = true;
    public int BrowserDays { get; set; } = 90;

    public ScanScope Scope { get; set; }

    public bool HideMicrosoftAutostarts { get; set; } = true;

    /// <summary>
    /// Built fresh on each read. Out-of-range values are clamped, not rejected: MaxContentMb 0
    /// gives 1 MB (1048576 bytes), 1000 gives 512 MB, and ArchiveDepth 10 gives 6. The byte product
    /// is computed as long.
    /// </summary>
    public ScanLimits Limits => new ScanLimits
    {
        MaxContentBytes = Math.Clamp(MaxContentMb, 1, 512) * 1024L * 1024L,
        MaxArchiveDepth = Math.Clamp(ArchiveDepth, 1, 6)
    };
}

/// <summary>Ein Bericht von der Platte: Dateiname und geladener Berichtstext.</summary>
public sealed record ReportEntry(string File, ScanReport Report);

/// <summary>Datenordner des Guard unter %LOCALAPPDATA%\BribeRio Guard.</summary>
public sealed class GuardData
{
    public GuardData(string root)
    {
        // The root is normalized so that DeleteReport can compare a file's full directory path
        // with ReportsDir.
        Root = Path.GetFullPath(root);
    }

    public static GuardData Default() => new(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BribeRio Guard"));

    public string Root { get; }

    /// <summary>Nur lesen: Einstellungen und Berichte werden nicht geschrieben.</summary>
    public bool ReadOnly { get; init; }
    public string ReportsDir => Path.Combine(Root, "Berichte");
    public string QuarantineDir => Path.Combine(Root, "Quarantaene");
    public string BaselinePath => Path.Combine(Root, "autostarts-referenz.json");
    public string SettingsPath => Path.Combine(Root, "einstellungen.json");

    public string TempDir => Path.Combine(Root, "Zwischenablage");

    public GuardSettings LoadSettings()
    {
        try
        {
            if (File.Exists(SettingsPath))
            {
                // A file containing only JSON null also yields defaults. Only IO, JSON and access
                // errors are swallowed; any other exception reaches the caller.
                return JsonSerializer.Deserialize<GuardSettings>(File.ReadAllText(SettingsPath), GuardJson.Options) ?? new GuardSettings();
            }
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { }
        return new GuardSettings();
    }

    public void SaveSettings(GuardSettings settings)
    {
        if (ReadOnly) { return; }
        try
        {
            _ = Directory.CreateDirectory(Root);
            // Failures are silent, so the caller cannot tell whether the settings were stored.
            AtomicWrite(SettingsPath, JsonSerializer.Serialize(settings, GuardJson.Options));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>Speichert einen Bericht als JSON und gibt den Dateinamen zurueck.</summary>
    public string? SaveReport(ScanReport report)
    {
        if (ReadOnly) { return null; }
        _ = Directory.CreateDirectory(ReportsDir);
        // The year comes first and every field is zero-padded, so the names sort in start order,
        // followed by the first 8 hex digits of the id. Unlike SaveSettings, IO errors propagate
        // to the caller.
        string name = report.StartedUtc.ToLocalTime().ToString("yyyy-MM-dd_HHmmss") + "_" + report.Id.ToString("N")[..8] + ".json";
        string path = Path.Combine(ReportsDir, name);
        AtomicWrite(path, ReportWriter.Json(report));
        return path;
    }

    /// <summary>Die letzten Berichte, neueste zuerst.</summary>
    public List<ReportEntry> LoadReports(int max = 60)
    {
        List<ReportEntry> reports = [];
        if (!Directory.Exists(ReportsDir))
        {
            return reports;
        }
        // Take runs before any file is read, so unreadable or null reports still use up the max
        // and the list can be shorter than max.
        foreach (string file in Directory.EnumerateFiles(ReportsDir, "*.json").OrderByDescending(f => f, StringComparer.Ordinal).Take(max))
        {
            try
            {
                ScanReport? report = ReportWriter.ReadJson(File.ReadAllText(file));
                if (report is not null)
                {
                    reports.Add(new ReportEntry(file, report));
                }
            }
            catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { }
        }
        return reports;
    }

    public bool DeleteReport(string file)
    {
        if (ReadOnly) { return false; }
        try
        {
            // nur innerhalb des Berichte-Ordners löschen
            if (Path.GetDirectoryName(Path.GetFullPath(file))!.Equals(ReportsDir, StringComparison.OrdinalIgnoreCase) && File.Exists(file))
            {
                File.Delete(file);
            }
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
    }

    private static void AtomicWrite(string path, string text)
    {
        // If writing fails midway, the existing file stays intact and only the ".neu" file is left
        // behind.
        string tmp = path + ".neu";
        File.WriteAllText(tmp, text);
        File.Move(tmp, path, overwrite: true);
    }
}
