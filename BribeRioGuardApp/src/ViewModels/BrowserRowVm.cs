using BribeRio.Guard.Core.Model;

namespace BribeRio.Guard.App.ViewModels;

/// <summary>
/// Eine Zeile der Browserseite. Col3–Col5 tragen je Unterseite Herkunft, Rechte und Zustand
/// (Erweiterungen), den Wert (Einstellungen) oder Datum, Herkunft und Zustand (Downloads).
/// </summary>
public sealed class BrowserRowVm
{
    public string Name { get; init; } = "";
    public string Profile { get; init; } = "";
    public string? Col3 { get; init; }
    public string? Col4 { get; init; }
    public string? Col5 { get; init; }
    /// <summary>Text of the detail pane.</summary>
    public string Detail { get; init; } = "";
    /// <summary>The file on disk, set only for downloads that still exist.</summary>
    public string? Path { get; init; }
    public IReadOnlyList<Finding> FindingList { get; init; } = [];

    /// <summary>A new list of row models on every read, like the other detail panes.</summary>
    public IReadOnlyList<FindingVm> Findings => FindingList.Select(f => new FindingVm(f)).ToList();

    /// <summary>alert for a detection, warn for any other finding but a notice, info for notices only, else "".</summary>
    public string State =>
        FindingList.Any(f => f.Kind == FindingKind.Malware) ? "alert"
        : FindingList.Any(f => f.Kind != FindingKind.Hint) ? "warn"
        : FindingList.Count > 0 ? "info" : "";
}
