using System.Diagnostics;

namespace BribeRio.Guard.Core.Providers;

/// <summary>The threat names one Defender scan reported, and the resource (file or directory) each is about.
/// The resources may differ — nested archives each report with their own inner path — so the mapping stays 1:N
/// instead of collapsing into one flag per path.</summary>
public sealed record ThreatName(string Threat, string Resource);

/// <summary>Named-threat lookups through Microsoft Defender's command-line scanner.
/// Deliberately separate from <see cref="IContentScanner"/>.</summary>
public static class DefenderNames
{
    /// <summary>Adapter for a content provider: the named-threat lookup when its names really are Defender's,
    /// else null.</summary>
    public static Func<string, IReadOnlyList<ThreatName>>? ForProvider(IContentScanner provider) =>
        provider.Available && provider.ProviderNames.Any(n => n.Contains("Defender", StringComparison.OrdinalIgnoreCase)) && FindMpCmdRun() != null
            ? path => Lookup(path)
            : null;

    /// <summary>Newest MpCmdRun.exe under ProgramData\Microsoft\Windows Defender\Platform, else the classic
    /// Program Files location.</summary>
    public static string? FindMpCmdRun()
    {
        try
        {
            var platform = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Microsoft", "Windows Defender", "Platform");
            // The part of each folder name before the first '-' is parsed as a version; unparsable
            // names rank as 0.0 and sort last. Folders without MpCmdRun.exe are skipped in favour
            // of the next newest.
            if (Directory.Exists(platform) &&
                Directory.EnumerateDirectories(platform)
                    .Select(d => (dir: d, ver: Version.TryParse(Path.GetFileName(d).Split('-')[0], out var v) ? v : new Version(0, 0)))
                    .OrderByDescending(x => x.ver)
                    .Select(x => Path.Combine(x.dir, "MpCmdRun.exe"))
                    .FirstOrDefault(File.Exists) is { } fromPlatform)
                return fromPlatform;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }

        // Also reached when the Platform folder is missing, holds no usable MpCmdRun.exe, or
        // throws IO or access errors while being listed.
        var legacy = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            "Windows Defender", "MpCmdRun.exe");
        return File.Exists(legacy) ? legacy : null;
    }

    /// <summary>Every (threat, resource) pair one quick scan reports — the pairs may differ, since nested
    /// archives each report with their inner path. Empty when nothing is reported, Defender is unavailable, or
    /// the scan fails or exceeds <paramref name="timeout"/> (default 90 seconds); a run that exceeds it is
    /// abandoned. No exit-code parsing, no history scan.</summary>
    public static IReadOnlyList<ThreatName> Lookup(string path, TimeSpan? timeout = default)
    {
        var exe = FindMpCmdRun();
        // Returns empty without starting a process when the scanner or the file is missing.
        if (exe == null || !File.Exists(path)) return Array.Empty<ThreatName>();
        try
        {
            // ArgumentList, never a path concatenated into one command string (CreateProcess re-parses those).
            var psi = new ProcessStartInfo(exe)
            {
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardOutput = true, RedirectStandardError = true,
            };
            string[] args = ["-Scan", "-ScanType", "3", "-File", path, "-DisableRemediation"];
            foreach (var a in args) psi.ArgumentList.Add(a);
            using var p = Process.Start(psi);
            if (p == null) return Array.Empty<ThreatName>();
            // Reading starts before the wait so a full output pipe cannot stall the scanner until
            // the timeout.
            var outTask = p.StandardOutput.ReadToEndAsync();
            if (!p.WaitForExit(timeout ?? TimeSpan.FromSeconds(90)))
            {
                // The process may exit between the wait and this call, in which case Kill throws
                // InvalidOperationException.
                try { p.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
                return Array.Empty<ThreatName>();
            }
            // After exit the read task finishes with the whole output.
            return Parse(outTask.GetAwaiter().GetResult());
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or IOException or InvalidOperationException)
        {
            return Array.Empty<ThreatName>();
        }
    }

    /// <summary>Pair each "Threat" line with the resource (file or directory) of the block it belongs to.
    /// Block order: Threat, then its Resource entries. Only "file" and "containerfile" entries are taken.</summary>
    public static IReadOnlyList<ThreatName> Parse(string output)
    {
        var list = new List<ThreatName>();
        string? threat = null;
        foreach (var raw in output.Split('\n'))
        {
            var line = raw.Trim().TrimEnd('\r');
            var colon = line.IndexOf(':');
            // Skips lines with no key before a colon.
            if (colon <= 0) continue;
            // The split is at the first colon, so "file:C:\a.docx" gives key "file" and value
            // "C:\a.docx".
            var key = line[..colon].Trim();
            var value = line[(colon + 1)..].Trim();
            if (key.Equals("Threat", StringComparison.OrdinalIgnoreCase))
            {
                // The threat applies to every later resource line until the next Threat line;
                // resource lines before any Threat are dropped.
                threat = value;
                continue;
            }
            // Empty values are skipped. Duplicate pairs are kept.
            if (threat != null && (key.Equals("file", StringComparison.OrdinalIgnoreCase)
                                   || key.Equals("containerfile", StringComparison.OrdinalIgnoreCase)) &&
                value.Length > 0)
                list.Add(new ThreatName(threat, value));
        }
        return list;
    }
}
