/*
 * Builds the home page from the state held by MainViewModel. It shows a hero banner, four status
 * tiles and up to three tips. Refresh recomputes all of them from the current scan, the last
 * report, the security items and the isolated quarantine entries. Refresh runs when the language
 * changes, when Security or LastReport change on the main model, and, once OnShown has hooked it,
 * when the scan's phase or progress changes. Set stores the hero texts together with action keys,
 * and the hero commands later pass those keys to Do.
 */
using System.Collections.ObjectModel;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using BribeRio.Guard.Core.Inventory;
using BribeRio.Guard.Core.Model;
using BribeRio.Guard.Core.Quarantine;
using BribeRio.Guard.Core.Storage;

namespace BribeRio.Guard.App.ViewModels;

/// <summary>Startseite: ein Statusbereich oben und eine Reihe klickbarer Kacheln darunter.</summary>
public sealed partial class OverviewViewModel : ObservableObject, IPage
{
    /// <summary>
    /// The shared main model supplies every value shown here, and all navigation and scan starts go
    /// through it.
    /// </summary>
    private readonly MainViewModel _main;
    /// <summary>
    /// Makes the first-show loading in OnShown happen only once.
    /// </summary>
    private bool _loaded;
    /// <summary>
    /// Makes sure the scan handler is attached only once; otherwise each OnShown would add another
    /// handler and Refresh would run several times per change.
    /// </summary>
    private bool _scanHooked;

    /// <summary>
    /// Cleared and rebuilt on every Refresh.
    /// </summary>
    public ObservableCollection<TipVm> Tips { get; } = [];

    /// <summary>
    /// Set writes one of "run", "alert", "warn", "neutral" or "ok" here.
    /// </summary>
    [ObservableProperty]
    private string _heroState = "neutral";
    [ObservableProperty]
    private string _mood = "neutral";
    [ObservableProperty]
    private string _heroIcon = "I.Shield";
    [ObservableProperty]
    private string _heroTitle = "";
    [ObservableProperty]
    private string _heroText = "";
    [ObservableProperty]
    private string _heroPrimaryText = "";
    [ObservableProperty]
    private string _heroSecondaryText = "";
    [ObservableProperty]
    private string _heroPrimaryIcon = "I.Scan";
    [ObservableProperty]
    private bool _isRunning;
    [ObservableProperty]
    private double _runProgress;

    [ObservableProperty]
    private string _avValue = "";
    [ObservableProperty]
    private string _avSub = "";
    /// <summary>
    /// Holds a StateLevel name as text, or "Unknown" while the av item is missing.
    /// </summary>
    [ObservableProperty]
    private string _avState = "Unknown";
    [ObservableProperty]
    private string _scanValue = "";
    [ObservableProperty]
    private string _scanSub = "";
    [ObservableProperty]
    private string _scanState = "Unknown";
    /// <summary>
    /// Action keys that Do reads; the initial values match the neutral hero. The secondary key is
    /// null while a scan runs, so HeroSecondary then does nothing.
    /// </summary>
    private string? _primaryAction = "quick";
    private string? _secondaryAction = "choose";
    [ObservableProperty]
    private string _quarantineValue = "";
    [ObservableProperty]
    private string _quarantineSub = "";
    [ObservableProperty]
    private string _quarantineState = "Info";
    [ObservableProperty]
    private string _windowsValue = "";
    [ObservableProperty]
    private string _windowsSub = "";
    [ObservableProperty]
    private string _windowsState = "Unknown";

    public OverviewViewModel(MainViewModel main)
    {
        _main = main;
        // Rebuilds all localized texts when the language switches.
        Loc.Instance.LanguageChanged += Refresh;
        main.PropertyChanged += (_, e) =>
        {
            switch (e.PropertyName)
            {
                // All other property changes on the main model are ignored.
                case nameof(MainViewModel.Security) or nameof(MainViewModel.LastReport):
                    Refresh();
                    break;
            }
        };
    }

    public void OnShown()
    {
        // Scan progress only reaches this page after the first show, because the handler is
        // attached here and not in the constructor.
        HookScan();
        if (_loaded)
            return;
        _loaded = true;
        // Runs without awaiting; when Security is later set, the main model's change notification
        // calls Refresh again. Screenshot mode skips this load and the stored report below.
        if (_main.Security is null && !_main.ScreenshotMode)
            _ = _main.RefreshSecurityAsync();
        if (_main.LastReport is null && !_main.ScreenshotMode)
            _main.LastReport = _main.Data.LoadReports(1).FirstOrDefault()?.Report;
        _main.UpdateBadges();
        Refresh();
    }

    private void HookScan()
    {
        if (_scanHooked)
            return;
        _scanHooked = true;
        _main.Scan.PropertyChanged += (_, e) =>
        {
            switch (e.PropertyName)
            {
                case nameof(ScanViewModel.Phase) or nameof(ScanViewModel.Progress)
                    or nameof(ScanViewModel.ProgressText):
                    Refresh();
                    break;
            }
        };
    }

    public void Refresh()
    {
        var sec = _main.Security;
        var report = _main.LastReport;
        // Only Isolated entries count, and their original paths form a case-insensitive lookup
        // set.
        var quarantine = _main.Quarantine.List().Where(i => i.State == BribeRio.Guard.Core.Quarantine.QuarantineState.Isolated).ToList();
        var isolatedPaths = quarantine.Select(i => i.OriginalPath).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Ein fund, der in quarantaene schon weg ist, steht noch im alten bericht. erkannter schadcode
        // im aktuellen bericht ist die grobe bedrohung, also der vorrang vor der inventur.
        bool StillThere(ScanItemResult i) => i.InnerPath is null
            && !isolatedPaths.Contains(i.Path) && (_main.ScreenshotMode || File.Exists(i.Path));
        // StillThere drops findings inside archives (InnerPath set), findings whose path is
        // isolated, and, outside screenshot mode, files that no longer exist. For example, 3
        // detected items with one of them quarantined give detected = 2.
        long detected = report?.Items.Count(i => i.Effective == ItemOutcome.Detected && StillThere(i)) ?? 0;
        long suspicious = report?.Items.Count(i => i.Effective == ItemOutcome.Suspicious && StillThere(i)) ?? 0;
        // The first Problem-level security item, if any.
        var problem = sec?.Items.FirstOrDefault(i => i.Level == StateLevel.Problem);

        // The hero picks the first matching case: running scan, detected, suspicious, security
        // problem, no report, scan provider unavailable, then ok. A report with live detections
        // beats a security problem.
        IsRunning = _main.Scan.IsRunning;
        RunProgress = _main.Scan.Progress;
        if (IsRunning)
            Set(
                "run",
                "scan",
                "I.Scan",
                Loc.T("home.run.title"),
                _main.Scan.ProgressText.Length > 0 ? _main.Scan.ProgressText : Loc.T("home.run.text"),
                Loc.T("home.run.open"),
                null,
                "open-scan",
                null);
        else if (detected > 0)
            Set(
                "alert",
                "alert",
                "I.Alert",
                Loc.N("home.alert.title", detected),
                Loc.N("home.alert.text", detected),
                Loc.T("home.showFindings"),
                Loc.T("home.newQuick"),
                "findings",
                "quick");
        else if (suspicious > 0)
            Set(
                "warn",
                "warn",
                "I.Alert",
                Loc.N("home.warn.title", suspicious),
                Loc.N("home.warn.text", suspicious),
                Loc.T("home.showFindings"),
                Loc.T("home.newQuick"),
                "findings",
                "quick");
        else if (problem is not null)
            Set(
                "warn",
                "warn",
                "I.Alert",
                Loc.T("home.problem.title"),
                Loc.Of(problem.Title) + ": " + Loc.Of(problem.Value) + (problem.Detail is { } d ? ". " + Loc.Of(d) : ""),
                Loc.T("home.problem.show"),
                Loc.T("home.quick"),
                "state",
                "quick");
        else if (report is null)
            Set(
                "neutral",
                "neutral",
                "I.Shield",
                Loc.T("home.none.title"),
                Loc.T("home.none.text"),
                Loc.T("home.quick"),
                Loc.T("home.choose"),
                "quick",
                "choose");
        else if (!report.Provider.Available)
            Set(
                "warn",
                "warn",
                "I.Alert",
                Loc.T("home.noav.title"),
                Loc.T("home.noav.text"),
                Loc.T("home.quick"),
                Loc.T("home.choose"),
                "quick",
                "choose");
        else
        {
            // The singular text key is chosen only when exactly one item had no finding.
            var text = Loc.F(
                report.Counts.NoFinding == 1 ? "home.ok.text.one" : "home.ok.text",
                Fmt.Number(report.Counts.NoFinding),
                Fmt.When(report.StartedUtc));
            // Hints do not change the ok state; they only add a sentence.
            if (report.Counts.Hints > 0)
                text += " " + Loc.N("home.ok.hints", report.Counts.Hints);
            Set(
                "ok",
                "happy",
                "I.Check",
                Loc.T("home.ok.title"),
                text,
                Loc.T("home.quick"),
                Loc.T("home.choose"),
                "quick",
                "choose");
        }

        // Both items are looked up by key; a missing av item means security data is still loading.
        var av = sec?.Items.FirstOrDefault(i => i.Key == "av");
        var defender = sec?.Items.FirstOrDefault(i => i.Key == "defender");
        AvValue = av is null ? Loc.T("common.loading") : ShortProduct(Loc.Of(av.Value));
        // Prefers the defender item's value, then the av item's detail, then an empty string.
        AvSub = defender is not null
            ? Loc.Of(defender.Value)
            : (av?.Detail is { } re ? Loc.Of(re) : "");
        AvState = av?.Level.ToString() ?? "Unknown";

        if (report is null)
        {
            ScanValue = Loc.T("home.tile.never");
            ScanSub = Loc.T("home.tile.neverSub");
            ScanState = "Unknown";
        }
        else
        {
            ScanValue = Fmt.When(report.StartedUtc);
            ScanSub = Loc.T("rep.mode." + report.Mode);
            // Uses the report's raw counts, not the StillThere-filtered ones, so this tile can
            // show Problem while the hero shows ok after quarantine. A report that did not reach
            // Completed also counts as Attention.
            ScanState = report.Counts.Detected > 0
                ? "Problem"
                : report.Counts.Suspicious > 0 || report.State != BribeRio.Guard.Core.Model.ScanState.Completed
                    ? "Attention"
                    : "Good";
        }

        QuarantineValue = Loc.N("home.tile.qValue", quarantine.Count);
        QuarantineSub = Loc.T("home.tile.qSub");
        // Any isolated item marks the tile Good; with none it stays Info.
        QuarantineState = quarantine.Count > 0 ? "Good" : "Info";

        var os = sec?.Items.FirstOrDefault(i => i.Key == "os");
        var updates = sec?.Items.FirstOrDefault(i => i.Key == "updates");
        // The updates item wins over the os item for the value.
        WindowsValue = updates is not null ? Loc.Of(updates.Value) : os is not null ? Loc.Of(os.Value) : Loc.T("common.loading");
        // Keeps the text before " (Build", so a name like "Windows 11 Pro (Build 1)" becomes
        // "Windows 11 Pro".
        WindowsSub = os is not null ? sec!.OsName.Split(" (Build")[0] : "";
        // The worst level wins: Problem, then Attention, then Good, then anything else. For
        // example, os Good with updates Attention gives Attention. With neither item it is
        // Unknown.
        WindowsState = new[] { os?.Level, updates?.Level }.Where(l => l.HasValue).Select(l => l!.Value)
            .OrderBy(l => l == StateLevel.Problem ? 0 : l == StateLevel.Attention ? 1 : l == StateLevel.Good ? 2 : 3)
            .FirstOrDefault(StateLevel.Unknown).ToString();

        // Up to three Attention or Problem items come first, Problems ahead. A report older than 7
        // days adds a tip only if there is still room. With three problem items, no age tip is
        // added.
        Tips.Clear();
        if (sec is not null)
            foreach (var i in sec.Items.Where(i => i.Level is StateLevel.Attention or StateLevel.Problem)
                         .OrderBy(i => i.Level == StateLevel.Problem ? 0 : 1).Take(3))
                Tips.Add(new TipVm(Loc.Of(i.Title) + ": " + Loc.Of(i.Detail ?? i.Value), i.Level.ToString(), "state"));
        if (report is not null
            && (DateTimeOffset.UtcNow - report.StartedUtc).TotalDays > 7
            && Tips.Count < 3)
            Tips.Add(new TipVm(Loc.F("home.tip.old", (int)(DateTimeOffset.UtcNow - report.StartedUtc).TotalDays), "Attention", null));
        // Fallback so the tip list is never empty.
        if (Tips.Count == 0)
            Tips.Add(new TipVm(Loc.T("home.tip.none"), "Good", null));
    }

    /// <summary>
    /// primaryAction is never null in any call, so the null-forgiving use in HeroPrimary holds.
    /// </summary>
    private void Set(string state, string mood, string icon, string title, string text,
        string primary, string? secondary, string primaryAction, string? secondaryAction)
    {
        HeroState = state;
        Mood = mood;
        HeroIcon = icon;
        HeroTitle = title;
        HeroText = text;
        HeroPrimaryText = primary;
        HeroSecondaryText = secondary ?? "";
        _primaryAction = primaryAction;
        _secondaryAction = secondaryAction;
        // Actions that only open a view get the eye icon, and scan starts get the scan icon.
        HeroPrimaryIcon = primaryAction switch
        {
            "findings" or "state" or "open-scan" => "I.Eye",
            _ => "I.Scan"
        };
    }

    [RelayCommand]
    private void HeroPrimary() => Do(_primaryAction!);

    [RelayCommand]
    private void HeroSecondary()
    {
        if (_secondaryAction is not null)
            Do(_secondaryAction);
    }

    /// <summary>
    /// Unknown keys, including "open-scan", fall through to the scan page.
    /// </summary>
    private void Do(string action)
    {
        switch (action)
        {
            case "quick":
                _main.StartScan(ScanMode.Quick, []);
                break;
            case "choose":
                ScanFolder();
                break;
            case "findings":
                _main.Navigate("scan");
                // Loads the stored report only when the scan page holds no live or finished scan,
                // so a current result is not replaced.
                if (_main.LastReport is not null && !_main.Scan.IsDone && !_main.Scan.IsRunning)
                    _main.Scan.ShowStoredReport(_main.LastReport);
                break;
            case "state":
                _main.OpenTool("state");
                break;
            default:
                _main.Navigate("scan");
                break;
        }
    }

    [RelayCommand]
    private void ScanFile()
    {
        var dialog = new OpenFileDialog { Multiselect = true, CheckFileExists = true, Title = Loc.T("ov.file") };
        // If the dialog is cancelled, no scan starts.
        if (dialog.ShowDialog() == true)
            _main.StartScan(ScanMode.Files, dialog.FileNames);
    }

    [RelayCommand]
    private void ScanFolder()
    {
        var dialog = new OpenFolderDialog { Multiselect = true, Title = Loc.T("ov.folder") };
        // Several folders can be picked, and all of them go into one custom scan.
        if (dialog.ShowDialog() == true)
            _main.StartScan(ScanMode.Custom, dialog.FolderNames);
    }

    [RelayCommand]
    private void OpenTile(string tile)
    {
        // Unknown tile keys do nothing.
        switch (tile)
        {
            case "av" or "windows":
                _main.OpenTool("state");
                break;
            case "scan":
                // Without any report, the scan page opens instead of the empty report list.
                if (_main.LastReport is null)
                    _main.Navigate("scan");
                else
                    _main.Navigate("reports");
                break;
            case "quarantine":
                _main.Navigate("quarantine");
                break;
        }
    }

    [RelayCommand]
    private void OpenTip(TipVm tip)
    {
        // The age tip and the fallback tip carry no tool, so clicking them does nothing.
        if (tip.Tool is not null)
            _main.OpenTool(tip.Tool);
    }

    /// <summary>
    /// Strips the 10-character suffix only from names longer than 18 characters. A 25-character
    /// name ending in " Antivirus" keeps 15 characters, and a 15-character one stays unchanged.
    /// </summary>
    private static string ShortProduct(string name)
        => name.Length > 18 && name.EndsWith(" Antivirus", StringComparison.OrdinalIgnoreCase)
            ? name[..^" Antivirus".Length]
            : name;
}
