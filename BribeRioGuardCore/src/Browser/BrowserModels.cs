/*
 * Plain data types describe browser profiles and the extensions, settings and downloads found in
 * them; each carries its own list of findings, and required members must be set in the object
 * initializer.
 */
using BribeRio.Guard.Core.Model;
using BribeRio.Guard.Core.Rules;

namespace BribeRio.Guard.Core.Browser;

public sealed record BrowserProfile(BrowserKind Browser, string Id, string Name, string Folder)
{
    /// <summary>
    /// Joins the browser kind's text and the profile name with a middle dot.
    /// </summary>
    public string Display => $"{Browser} · {Name}";
}

public sealed class BrowserExtension
{
    public required BrowserProfile Profile { get; init; }
    public required string Id { get; init; }
    public required string Name { get; init; }
    public string? Version { get; init; }
    public bool Enabled { get; init; }
    public List<string> Permissions { get; init; } = new();
    public List<string> Hosts { get; init; } = new();
    public ExtensionSource Source { get; init; }
    public DateTimeOffset? Installed { get; init; }
    /// <summary>
    /// Get-only but starts empty, so findings are added to this list rather than replacing it.
    /// </summary>
    public List<Finding> Findings { get; } = new();
}

public sealed class BrowserSetting
{
    public required string Key { get; init; }
    public required Text2 Title { get; init; }
    public required string Value { get; init; }
    public required string Scope { get; init; }
    public List<Finding> Findings { get; } = new();
}

public sealed class DownloadRecord
{
    public required BrowserProfile Profile { get; init; }
    public DateTimeOffset? Started { get; init; }
    public string? Url { get; init; }
    public string? Referrer { get; init; }
    public required string TargetPath { get; init; }
    /// <summary>
    /// Exists, Size and Zone use set instead of init, so they can be filled in after the record is
    /// built.
    /// </summary>
    public bool Exists { get; set; }
    public long? Size { get; set; }
    public int? DangerType { get; init; }
    public bool Completed { get; init; }
    public ZoneInfo? Zone { get; set; }
    public List<Finding> Findings { get; } = new();
}
