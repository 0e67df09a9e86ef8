using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BribeRio.Guard.Core.Inventory;
using BribeRio.Guard.Core.Model;

namespace BribeRio.Guard.App.ViewModels;

/// <summary>
/// Werkzeuge: sechs Kacheln für Autostarts, Erweiterungen, Browser-Einstellungen, Downloads,
/// Sicherheitszustand und Software. Jede zeigt, was ihr Werkzeug zuletzt gelesen hat, und öffnet es.
/// </summary>
public sealed partial class ToolsViewModel : ObservableObject, IPage
{
    private readonly MainViewModel _main;

    public ToolsViewModel(MainViewModel main)
    {
        _main = main;
        // The security snapshot arrives in the background, so the state tile follows it.
        main.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(MainViewModel.Security)) Refresh();
        };
        // The tile texts are fixed copies, so a language switch builds the tiles again.
        Loc.Instance.LanguageChanged += Refresh;
    }

    public ObservableCollection<ToolTileVm> Tiles { get; } = [];

    public void OnShown() => Refresh();

    /// <summary>
    /// Builds the tiles anew. A tool that has read nothing yet shows "not checked yet": the system
    /// tools until their first collection (CachedAutostarts), the browser tools until a check
    /// (HasRun), the security state until a snapshot exists.
    /// </summary>
    public void Refresh()
    {
        var system = _main.System;
        var browser = _main.Browser;
        var security = _main.Security;
        bool read = system.CachedAutostarts is not null;
        Tiles.Clear();
        Add("autostarts", "tools.autostarts", read ? Status(system.CachedAutostarts!.Select(a => a.Findings)) : null);
        Add("extensions", "tools.browser", browser.HasRun ? Status(browser.Extensions.Select(r => r.FindingList)) : null);
        Add("browsersettings", "tools.browserSettings", browser.HasRun ? Status(browser.Settings.Select(r => r.FindingList)) : null);
        Add("downloads", "tools.downloads", browser.HasRun ? Status(browser.Downloads.Select(r => r.FindingList)) : null);
        Add("state", "tools.state", security is null ? null : (Loc.T("state." + security.Overall), Level(security.Overall)));
        Add("software", "tools.software", read ? (Fmt.Number(system.SoftwareCount), "info") : null);
    }

    [RelayCommand]
    private void Open(string key) => _main.OpenTool(key);

    private void Add(string key, string titleKey, (string Text, string State)? status) =>
        Tiles.Add(new ToolTileVm(key, Loc.T(titleKey), Loc.T(titleKey + "Hint"),
            status?.Text ?? Loc.T("tools.notRun"), status?.State ?? ""));

    /// <summary>
    /// Counts the rows with findings and names them by the weightiest kind among them: detections,
    /// then suspicious, then notices. Rows without any finding read "no finding".
    /// </summary>
    private static (string Text, string State) Status(IEnumerable<IEnumerable<Finding>> rows)
    {
        var flagged = rows.Select(r => r.ToList()).Where(r => r.Count > 0).ToList();
        var all = flagged.SelectMany(r => r).ToList();
        if (flagged.Count == 0) return (Loc.T("ov.counts.clean"), "ok");
        if (all.Any(f => f.Kind == FindingKind.Malware)) return (Loc.N("res.detected", flagged.Count), "alert");
        if (all.Any(f => f.Kind != FindingKind.Hint)) return (Loc.N("res.suspicious", flagged.Count), "warn");
        return (Loc.N("home.ok.hints", flagged.Count), "info");
    }

    private static string Level(StateLevel level) => level switch
    {
        StateLevel.Good => "ok",
        StateLevel.Attention => "warn",
        StateLevel.Problem => "alert",
        _ => "info",
    };
}

/// <summary>Eine Werkzeug-Kachel. State ist alert, warn, ok, info oder leer (noch nicht geprüft).</summary>
public sealed record ToolTileVm(string Key, string Title, string Hint, string Status, string State);
