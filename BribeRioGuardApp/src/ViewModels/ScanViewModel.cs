/*
 * Drives the scan page through three phases. In setup, profile cards show the latest stored run
 * for each mode. In running, a dedicated thread runs FileScanner and reports back through
 * Progress<T>. In done, the report is ranked, filtered and offered for quarantine, opening or
 * export. Start creates a fresh CancellationTokenSource and PauseGate shared with that thread;
 * Cancel and PauseResume act on them, and FinishAsync awaits the thread's TaskCompletionSource
 * before handing the report to the main view model. A language change re-localizes the cards, live
 * counters and any shown report.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using BribeRio.Guard.Core.Inventory;
using BribeRio.Guard.Core.Model;
using BribeRio.Guard.Core.Providers;
using BribeRio.Guard.Core.Reports;
using BribeRio.Guard.Core.Quarantine;
using BribeRio.Guard.Core.Scanning;
using BribeRio.Guard.Core.Storage;

namespace BribeRio.Guard.App.ViewModels;

/// <summary>Prüfung einrichten, ablaufen lassen, das Ergebnis bewerten.</summary>
public sealed partial class ScanViewModel : ObservableObject, IPage
{
    /// <summary>
    /// Owning view model that supplies settings, data store, provider, quarantine, toasts and
    /// navigation.
    /// </summary>
    private readonly MainViewModel _main;
    /// <summary>
    /// Both are created anew by Start for each run and shared with the scan thread; _cts is
    /// disposed and cleared in FinishAsync.
    /// </summary>
    private CancellationTokenSource? _cts;
    private PauseGate? _pause;
    /// <summary>
    /// Only used in screenshot mode: the last report list passed to UpdateProfiles, reused by later
    /// calls without arguments such as after a language change.
    /// </summary>
    private List<ScanReport>? _sample;

    public ScanViewModel(MainViewModel main)
    {
        _main = main;
        // Assigned to the backing fields, so the change handlers that save settings do not run
        // during construction.
        _scopeAll = main.Settings.Scope == ScanScope.AllFiles;
        _gentle = main.Settings.Gentle;
        Profiles = new ObservableCollection<ScanProfileVm>
        {
            new() { Mode = ScanMode.Quick, Icon = "I.Scan", TitleKey = "scan.p.quick", HintKey = "scan.p.quickHint", IsSelected = true },
            new() { Mode = ScanMode.Custom, Icon = "I.Folder", TitleKey = "scan.p.custom", HintKey = "scan.p.customHint" },
            new() { Mode = ScanMode.Removable, Icon = "I.Usb", TitleKey = "scan.p.removable", HintKey = "scan.p.removableHint" },
            new() { Mode = ScanMode.Full, Icon = "I.Hdd", TitleKey = "scan.p.full", HintKey = "scan.p.fullHint" },
        };
        // Live itself does not change here, so OnLiveChanged is called directly to re-raise the
        // two localized count labels.
        Loc.Instance.LanguageChanged += () =>
        {
            foreach (var p in Profiles) p.Relocalize();
            OnLiveChanged(Live);
            UpdateProfiles();
            if (Report != null) ShowReport(Report);
        };
    }

    public ObservableCollection<ScanProfileVm> Profiles { get; }
    /// <summary>
    /// Picks the singular key only when the count is exactly one.
    /// </summary>
    public string LiveDetectedLabel => Loc.T(Live.Detected == 1 ? "ov.counts.detected.one" : "ov.counts.detected");
    public string LiveHintsLabel => Loc.T(Live.Hints == 1 ? "ov.counts.hints.one" : "ov.counts.hints");
    public bool IsSetup => Phase is ScanPhaseUi.Setup;
    public bool IsRunning => Phase is ScanPhaseUi.Running;
    public bool IsDone => Phase is ScanPhaseUi.Done;

    /// <summary>
    /// Falls back to the first card, Quick, when nothing is selected.
    /// </summary>
    public ScanProfileVm SelectedProfile =>
        Profiles.FirstOrDefault(p => p.IsSelected) ?? Profiles[0];

    public ObservableCollection<string> Roots { get; } = new();

    [ObservableProperty] private ScanPhaseUi _phase;
    [ObservableProperty] private bool _scopeAll;
    [ObservableProperty] private bool _gentle;
    [ObservableProperty] private double _progress;
    [ObservableProperty] private bool _counting;
    [ObservableProperty] private string _progressText = "";
    [ObservableProperty] private string? _currentPath;
    [ObservableProperty] private bool _isPaused;
    [ObservableProperty] private ScanCounts _live = new();
    [ObservableProperty] private System.Windows.Shell.TaskbarItemProgressState _taskbarState;

    [ObservableProperty] private ScanReport? _report;
    [ObservableProperty] private string _resultTitle = "";
    [ObservableProperty] private string _resultSummary = "";
    [ObservableProperty] private string _resultState = "ok";
    [ObservableProperty] private string _resultMood = "happy";
    [ObservableProperty] private string _resultIcon = "I.Check";
    [ObservableProperty] private string _providerLine = "";
    [ObservableProperty] private bool _providerAvailable = true;
    public ObservableCollection<string> Limits { get; } = new();

    [ObservableProperty] private int _filter;
    private List<ScanItemVm> _all = new();
    public ObservableCollection<ScanItemVm> Items { get; } = new();
    [ObservableProperty] private ScanItemVm? _selectedItem;
    [ObservableProperty] private bool _detailOpen;

    /// <summary>
    /// These flags are computed from Phase and would not refresh in bindings without being raised
    /// here.
    /// </summary>
    partial void OnPhaseChanged(ScanPhaseUi value)
    {
        OnPropertyChanged(nameof(IsSetup));
        OnPropertyChanged(nameof(IsRunning));
        OnPropertyChanged(nameof(IsDone));
    }

    partial void OnScopeAllChanged(bool value)
    {
        // Every toggle writes the shared settings and saves them at once, so the next Start reads
        // the new scope.
        _main.Settings.Scope = value ? ScanScope.AllFiles : ScanScope.RiskFormats;
        _main.Data.SaveSettings(_main.Settings);
    }

    partial void OnGentleChanged(bool value)
    {
        _main.Settings.Gentle = value;
        _main.Data.SaveSettings(_main.Settings);
    }

    partial void OnLiveChanged(ScanCounts value)
    {
        OnPropertyChanged(nameof(LiveDetectedLabel));
        OnPropertyChanged(nameof(LiveHintsLabel));
    }

    /// <summary>
    /// Filter is an index from 0 to 4; ApplyFilter maps it to an outcome.
    /// </summary>
    partial void OnFilterChanged(int value) => ApplyFilter();

    /// <summary>
    /// The detail pane follows the selection, so clearing SelectedItem is how CloseDetail and
    /// ApplyFilter close it.
    /// </summary>
    partial void OnSelectedItemChanged(ScanItemVm? value) => DetailOpen = value is not null;

    public string LimitsText => string.Join("  ·  ", Limits);
    /// <summary>
    /// The "all" count leaves out entries inside archives, while the other counters come from the
    /// report's counts.
    /// </summary>
    public string FilterAllText => Loc.T("scan.filter.all") + " " + Fmt.Number(_all.Count(i => !i.IsInner));
    public string FilterDetectedText => Loc.T("scan.filter.detected") + " " + Fmt.Number(Report?.Counts.Detected ?? 0);
    public string FilterSuspiciousText => Loc.T("scan.filter.suspicious") + " " + Fmt.Number(Report?.Counts.Suspicious ?? 0);
    public string FilterHintsText => Loc.T("scan.filter.hints") + " " + Fmt.Number(Report?.Counts.Hints ?? 0);
    public string FilterUncheckedText => Loc.T("scan.filter.unchecked") + " " + Fmt.Number(Report?.Counts.Unchecked ?? 0);

    /// <summary>
    /// Re-read on every visit because provider availability can change between visits.
    /// </summary>
    public void OnShown()
    {
        var p = _main.Provider;
        ProviderAvailable = p.Available;
        ProviderLine = p.Available
            ? Loc.F("scan.provider", string.Join(", ", p.ProviderNames))
            : Loc.T("scan.noProvider");
        UpdateProfiles();
    }

    /// <summary>Was der letzte Lauf zeigt, steht auf der Karte.</summary>
    public void UpdateProfiles(IEnumerable<ScanReport>? reports = null)
    {
        // In screenshot mode, reports passed in are cached for later argument-less calls.
        if (reports is not null && _main.ScreenshotMode)
            _sample = reports.ToList();
        // Source order: the passed reports; otherwise the cached sample (or an empty list) in
        // screenshot mode; otherwise the 40 most recent stored reports.
        var all = (reports
                   ?? (_main.ScreenshotMode
                       ? _sample ?? new List<ScanReport>()
                       : _main.Data.LoadReports(40).Select(e => e.Report)))
            .ToList();
        foreach (var p in Profiles)
        {
            // The custom card also counts Files runs, so picked-file scans appear there. The
            // newest run by StartedUtc wins.
            var last = all.Where(r => r.Mode == p.Mode
                                      || (p.Mode == ScanMode.Custom && r.Mode == ScanMode.Files))
                          .OrderByDescending(r => r.StartedUtc).FirstOrDefault();
            p.Last = last == null ? Loc.T("scan.p.never")
                     : Loc.F("scan.p.last", Fmt.When(last.StartedUtc), Duration(last), ResultShort(last));
            // Detections outrank suspicious items. A run that did not complete counts as Attention
            // even without findings, so a cancelled clean run shows Attention rather than Good.
            p.LastState = last == null ? "Unknown"
                : last.Counts.Detected > 0 ? "Problem"
                : last.Counts.Suspicious > 0 || last.State != ScanState.Completed ? "Attention"
                : "Good";
        }
        // The removable card is disabled when no ready removable drive exists, and its text is
        // replaced. Screenshot mode skips this so real drives don't alter the staged cards.
        if (!_main.ScreenshotMode)
        {
            var rem = Profiles.First(p => p.Mode == ScanMode.Removable);
            rem.IsEnabled = RemovableRoots().Count > 0;
            if (!rem.IsEnabled) rem.Last = Loc.T("scan.p.noRemovable");
        }
    }

    /// <summary>
    /// Unfinished runs get no duration. Examples: 0.4 s gives 1 second through Math.Max; 3 min 20 s
    /// gives minutes and seconds; 3 min 0 s and 12 min 30 s give whole minutes only.
    /// </summary>
    private static string Duration(ScanReport r)
    {
        if (r.FinishedUtc is not { } end) return "";
        var span = end - r.StartedUtc;
        return span.TotalMinutes < 1 ? Loc.F("scan.p.seconds", Math.Max(1, (int)span.TotalSeconds))
            : span.TotalMinutes < 10 && span.Seconds != 0 ? Loc.F("scan.p.minutes", (int)span.TotalMinutes, span.Seconds)
            : Loc.F("scan.p.minutesOnly", (int)span.TotalMinutes);
    }

    /// <summary>
    /// Checks detections, then suspicious items, then cancellation; anything else gets the clean
    /// text.
    /// </summary>
    private static string ResultShort(ScanReport r)
    {
        var c = r.Counts;
        if (c.Detected > 0) return Loc.N("res.detected", c.Detected);
        if (c.Suspicious > 0) return Loc.N("res.suspicious", c.Suspicious);
        return r.State == ScanState.Cancelled ? Loc.T("res.cancelled") : Loc.T("res.clean");
    }

    /// <summary>
    /// Only drives that answer IsReady are listed, so an empty card slot or drive without media is
    /// skipped.
    /// </summary>
    private static List<string> RemovableRoots() =>
        DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Removable && SafeReady(d))
            .Select(d => d.RootDirectory.FullName).ToList();

    private static List<string> FixedRoots() =>
        DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Fixed && SafeReady(d))
            .Select(d => d.RootDirectory.FullName).ToList();

    /// <summary>Ein Laufwerk kann zwischen Abfrage und Befragen verschwinden.</summary>
    private static bool SafeReady(DriveInfo d)
    {
        try { return d.IsReady; }
        catch (IOException) { return false; }
    }

    // ---------- die Prüfung einrichten ----------

    [RelayCommand]
    private void SelectProfile(ScanProfileVm profile)
    {
        // Keeps exactly one card selected by reference. SelectedProfile is computed, so its change
        // is raised here.
        foreach (var p in Profiles) p.IsSelected = ReferenceEquals(p, profile);
        OnPropertyChanged(nameof(SelectedProfile));
    }

    [RelayCommand]
    private void StartSelected() => StartProfile(SelectedProfile);

    [RelayCommand]
    private void StartProfile(ScanProfileVm profile)
    {
        // Only Quick, Removable and Full start directly. Custom opens the folder picker and starts
        // only if it is confirmed.
        switch (profile.Mode)
        {
            case ScanMode.Quick:
                Start(ScanMode.Quick, Array.Empty<string>());
                break;
            case ScanMode.Custom:
                ChooseFolders();
                break;
            case ScanMode.Removable:
                // Drives are queried again at click time because one may have been removed since
                // the cards were refreshed.
                var removable = RemovableRoots();
                if (removable.Count > 0) Start(ScanMode.Removable, removable);
                else _main.ShowToast(Loc.T("scan.p.noRemovable"));
                break;
            case ScanMode.Full:
                Start(ScanMode.Full, FixedRoots());
                break;
        }
    }

    [RelayCommand]
    private void ChooseFolders()
    {
        // Dialogs are suppressed in screenshot mode.
        if (_main.ScreenshotMode) return;
        var dialog = new OpenFolderDialog { Title = Loc.T("scan.addFolder"), Multiselect = true };
        if (dialog.ShowDialog() == true) Start(ScanMode.Custom, dialog.FolderNames);
    }

    [RelayCommand]
    private void ChooseFiles()
    {
        if (_main.ScreenshotMode) return;
        var dialog = new OpenFileDialog { Title = Loc.T("scan.addFiles"), Multiselect = true, CheckFileExists = true };
        if (dialog.ShowDialog() == true) Start(ScanMode.Files, dialog.FileNames);
    }

    public void Start(ScanMode mode, IReadOnlyList<string> roots)
    {
        // A second start while a run is active is ignored.
        if (IsRunning) return;
        Roots.Clear();
        foreach (var r in roots) Roots.Add(r);
        Phase = ScanPhaseUi.Running;
        Progress = 0;
        Counting = true;
        IsPaused = false;
        Live = new ScanCounts();
        // Quick mode first reads autostart entries, so this placeholder shows until the first
        // progress report sets a path.
        CurrentPath = mode == ScanMode.Quick ? Loc.T("scan.readingAutostarts") : null;
        ProgressText = "";
        TaskbarState = System.Windows.Shell.TaskbarItemProgressState.Indeterminate;

        // Everything the thread needs is captured into locals here, so the thread never reads view
        // model properties. Progress<T> is created on the UI thread, so OnProgress is posted back
        // to it.
        _cts = new CancellationTokenSource();
        _pause = new PauseGate();
        var progress = new Progress<ScanProgress>(OnProgress);
        var settings = _main.Settings;
        var provider = _main.Provider;
        var data = _main.Data;
        var cached = _main.System.CachedAutostarts;
        var ct = _cts.Token;
        var pause = _pause;

        // Keine Task-Fabrik mit Hintergrundwirkung: der Lauf hört auf die Gentle-Wahl.
        var tcs = new TaskCompletionSource<ScanReport>();
        // A dedicated thread is used so its priority can follow the Gentle setting.
        var thread = new Thread(() =>
        {
            try
            {
                // Quick ignores roots and derives its targets from autostarts. The cached set is
                // used when present; otherwise the entries are collected now with the same token,
                // so cancellation also stops collection.
                var targets = roots.ToList();
                if (mode == ScanMode.Quick)
                    // Die Ansicht Übersicht wird nicht abgewartet.
                    targets = ScanTargets.Quick(cached ?? new AutostartCollector().Collect(ct));
                var options = new ScanOptions
                {
                    Mode = mode, Roots = targets, Scope = settings.Scope,
                    Limits = settings.Limits, Gentle = settings.Gentle,
                    Exclusions = new[] { data.Root },
                };
                var scanner = new FileScanner(provider, threatNames: DefenderNames.ForProvider(provider));
                // The scanner's report, whatever its counts, completes the task that FinishAsync
                // awaits.
                tcs.SetResult(scanner.Run(options, progress, pause, ct));
            }
            catch (OperationCanceledException)
            {
                // Cancellation becomes a Cancelled report instead of an exception, so the result
                // view can show it.
                tcs.SetResult(new ScanReport { Mode = mode, State = ScanState.Cancelled,
                    FinishedUtc = DateTimeOffset.UtcNow, GuardVersion = FileScanner.GuardVersion });
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
            {
                // The three filtered exception types become a Failed report whose FailureCode is
                // the exception type name, for example "IOException".
                tcs.SetResult(new ScanReport { Mode = mode, State = ScanState.Failed,
                    FailureCode = ex.GetType().Name, FinishedUtc = DateTimeOffset.UtcNow,
                    GuardVersion = FileScanner.GuardVersion });
            }
        })
        {
            // A background thread does not keep the process alive if the app closes during a run.
            IsBackground = true,
            Name = "Guard-Prüfung",
            Priority = settings.Gentle ? ThreadPriority.BelowNormal : ThreadPriority.Normal,
        };
        thread.Start();
        // Not awaited, so Start returns at once. FinishAsync's continuation resumes on the calling
        // UI context.
        _ = FinishAsync(tcs.Task);
    }

    private async Task FinishAsync(Task<ScanReport> task)
    {
        var report = await task;
        TaskbarState = System.Windows.Shell.TaskbarItemProgressState.None;
        // The main view model is told first; then the result is shown and the phase switches to
        // Done. The cards are refreshed last, after the token source has been released.
        _main.OnScanFinished(report);
        ShowReport(report);
        Phase = ScanPhaseUi.Done;
        _cts?.Dispose();
        _cts = null;
        UpdateProfiles();
    }

    private void OnProgress(ScanProgress p)
    {
        // While counting, only the counter text is updated and the progress fraction stays
        // untouched.
        Counting = p.Phase == ScanPhase.Counting;
        Live = p.Counts;
        CurrentPath = p.Current;
        IsPaused = p.Paused;
        if (Counting)
        {
            ProgressText = Loc.F("scan.counting", Fmt.Number(p.FilesTotal));
            return;
        }
        // Bytes are preferred when known: 50 MB of 200 MB gives 0.25. Otherwise files are used (30
        // of 120 gives 0.25), else 0.
        Progress = p.BytesTotal > 0 ? (double)p.BytesDone / p.BytesTotal
            : p.FilesTotal > 0 ? (double)p.FilesDone / p.FilesTotal : 0;
        TaskbarState = p.Paused
            ? System.Windows.Shell.TaskbarItemProgressState.Paused
            : System.Windows.Shell.TaskbarItemProgressState.Normal;
        ProgressText = Loc.F("scan.progress",
            Fmt.Number(p.FilesDone), Fmt.Number(p.FilesTotal),
            Fmt.Size(p.BytesDone), Fmt.Size(p.BytesTotal));
    }

    [RelayCommand]
    private void PauseResume()
    {
        // Does nothing before the first run has created a gate.
        if (_pause == null) return;
        if (_pause.IsPaused) _pause.Resume(); else _pause.Pause();
        IsPaused = _pause.IsPaused;
        TaskbarState = IsPaused
            ? System.Windows.Shell.TaskbarItemProgressState.Paused
            : System.Windows.Shell.TaskbarItemProgressState.Normal;
    }

    [RelayCommand]
    private void Cancel()
    {
        // Resumes first so a scanner waiting on the paused gate can continue and notice the
        // cancellation.
        _pause?.Resume();
        _cts?.Cancel();
    }

    [RelayCommand]
    private void NewScan()
    {
        // Clearing SelectedItem also closes the detail pane.
        Report = null;
        Items.Clear();
        SelectedItem = null;
        Phase = ScanPhaseUi.Setup;
        UpdateProfiles();
    }

    /// <summary>
    /// Shows a report loaded from storage without running a scan.
    /// </summary>
    public void ShowStoredReport(ScanReport report)
    {
        ShowReport(report);
        Phase = ScanPhaseUi.Done;
    }

    public void ShowReport(ScanReport report)
    {
        Report = report;
        var c = report.Counts;
        (ResultState, ResultMood, ResultIcon, ResultTitle) = report.State switch
        {
            ScanState.Failed => ("warn", "warn", "I.Alert", Loc.F("err.unexpected", report.FailureCode ?? "?")),
            _ when c.Detected > 0 => ("alert", "alert", "I.Alert", Loc.N("home.alert.title", c.Detected)),
            _ when c.Suspicious > 0 => ("warn", "warn", "I.Alert", Loc.N("home.warn.title", c.Suspicious)),
            ScanState.Cancelled => ("warn", "warn", "I.Alert", Loc.T("scan.cancelled")),
            _ when !report.Provider.Available => ("warn", "warn", "I.Alert", Loc.T("home.noav.title")),
            _ => ("ok", "happy", "I.Check", Loc.T("home.ok.title")),
        };
        ResultSummary = ReportWriter.Summary(report, Loc.De);
        Limits.Clear();
        foreach (var l in report.Limits) Limits.Add(Guard.Core.Texts.CoreTexts.Limit(l, Loc.De));
        // For a cancelled run, the count of items not reached is put at the top of the limits
        // list.
        if (report.State == ScanState.Cancelled && report.NotReached > 0)
            Limits.Insert(0, Loc.F("scan.notReached", Fmt.Number(report.NotReached)));
        OnPropertyChanged(nameof(LimitsText));

        // Most severe rank first, then path case-insensitively, then inner path; the outer file's
        // null inner path becomes "" and so sorts ahead of its archive entries.
        _all = report.Items.OrderByDescending(i => ScanItemResult.Rank(i.Effective))
            .ThenBy(i => i.Path, StringComparer.OrdinalIgnoreCase)
            .ThenBy(i => i.InnerPath ?? "", StringComparer.Ordinal)
            .Select(i => new ScanItemVm(i)).ToList();
        // Setting Filter to a new value runs ApplyFilter through OnFilterChanged. If Filter is
        // already 0, no change fires, so it is called directly.
        if (Filter == 0) ApplyFilter(); else Filter = 0;
        // Die Zähler tragen die Zahl – und die aktuelle Sprache.
        OnPropertyChanged(nameof(FilterAllText));
        OnPropertyChanged(nameof(FilterDetectedText));
        OnPropertyChanged(nameof(FilterSuspiciousText));
        OnPropertyChanged(nameof(FilterHintsText));
        OnPropertyChanged(nameof(FilterUncheckedText));
    }

    private void ApplyFilter()
    {
        SelectedItem = null;
        Items.Clear();
        ItemOutcome? wanted = Filter switch
        {
            1 => ItemOutcome.Detected,
            2 => ItemOutcome.Suspicious,
            3 => ItemOutcome.Hint,
            4 => ItemOutcome.Unchecked,
            _ => null,
        };
        foreach (var vm in _all)
        {
            // Archive entries are matched by their own Outcome, outer files by their Effective
            // result.
            if (wanted != null && (vm.IsInner ? vm.Item.Outcome : vm.Item.Effective) != wanted)
                continue;
            Items.Add(vm);
        }
    }

    [RelayCommand] private void CloseDetail() => SelectedItem = null;

    [RelayCommand]
    private void ToQuarantine()
    {
        var item = SelectedItem?.Item;
        if (item == null) return;
        var path = item.Path;
        // For an archive entry, the hash and outcome come from the outer file's entry, because the
        // whole file is what gets moved.
        var scanned = item.InnerPath != null
            ? Report?.Items.FirstOrDefault(i => i.Path == path && i.InnerPath == null)
            : item;
        var sha = scanned?.Sha256;
        // Without a recorded hash, nothing is moved and the CHANGED_SINCE_SCAN message is shown
        // instead.
        if (sha is null)
        {
            _main.ShowToast(Loc.F("q.failed", Loc.T("q.code.CHANGED_SINCE_SCAN")));
            return;
        }
        var name = Path.GetFileName(path);
        var scanOutcome = scanned!.Effective;
        var msg = item.InnerPath == null
            ? Loc.F("q.confirmMove", name) : Loc.F("q.confirmMoveArchive", name);
        // A trailing backslash is added so a folder that merely starts with the same name does not
        // match. The x86 path is only checked when GetFolderPath returns a non-empty string.
        var pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        var pfx = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
        if (path.StartsWith(pf + "\\", StringComparison.OrdinalIgnoreCase)
            || (pfx.Length > 0 && path.StartsWith(pfx + "\\", StringComparison.OrdinalIgnoreCase)))
            msg += Loc.T("q.confirmProgramFiles");
        // Findings from the outer file and all its archive entries are passed along together.
        var findings = Report!.Items.Where(i => i.Path == path).SelectMany(i => i.Findings).ToList();
        // Isolation runs only after the user confirms. Badges and the overview are then refreshed
        // whether or not the move succeeded.
        _main.Confirm(msg, () =>
        {
            var result = _main.Quarantine.Isolate(path, sha!, scanOutcome, findings);
            _main.ShowToast(result.Ok
                ? Loc.F("q.moved", name)
                : Loc.F("q.failed", Loc.T("q.code." + result.Code)));
            _main.UpdateBadges();
            _main.Overview.Refresh();
        });
    }

    [RelayCommand] private void ShowInExplorer()
    { if (SelectedItem is not null) _main.ShowInExplorer(SelectedItem.Item.Path); }

    [RelayCommand] private void OpenReport()
    { if (Report is not null) _main.Reports.OpenHtml(Report); }

    [RelayCommand] private void ExportReport()
    {
        if (Report is null) return;
        // Export goes through the reports page, which is given this report's id to select before
        // navigating there.
        _main.Reports.Select(Report.Id);
        _main.Navigate("reports");
    }
}
