/*
 * Backs a tools page with three tabs: autostart entries, system security state and installed
 * software. Loading happens at most once per session, started when the page is shown; autostarts
 * and programs are collected off the UI thread and handed to SetData. SetData compares each entry
 * against a saved baseline, sorts the results into the full private lists, and refills the bound
 * collections. Filter flags and the software search text rebuild the visible collections from
 * those full lists. Security state comes from MainViewModel and refills when that property
 * changes. Saving a baseline reruns SetData with the cached inputs, so change markers update
 * without collecting again.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BribeRio.Guard.Core.Inventory;
using BribeRio.Guard.Core.Model;

namespace BribeRio.Guard.App.ViewModels;

/// <summary>
/// Obsah taskpanu Nástroje: Stav systému, Autostart a Software. Jde o data jádra
/// (BribeRio.Guard.Core.Inventory.*); sběr může chvíli trvat, takže běží na
/// pozadí. Běh se spouští VÝHRADNĚ ze zobrazené karty — nic se nespustí
/// samovolně při startu aplikace.
/// </summary>
public sealed partial class SystemViewModel : ObservableObject, IPage
{
    private readonly MainViewModel _main;
    private bool _loaded;

    public SystemViewModel(MainViewModel main)
    {
        _main = main;
        // The backing field is assigned directly, so the generated OnHideMicrosoftChanged does not
        // run here; the settings are not saved again and the still empty list is not filtered.
        _hideMicrosoft = main.Settings.HideMicrosoftAutostarts;
        // Keeps the state tab in step with whatever security snapshot MainViewModel publishes
        // later, including one requested from LoadAsync.
        main.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(MainViewModel.Security)) FillState();
        };
        // Reruns every step that builds localized text. ToolTitle and ToolHint are computed
        // properties, so they need an explicit change notification.
        Loc.Instance.LanguageChanged += () =>
        {
            ApplyFilter();
            FillState();
            UpdateBaselineText();
            OnPropertyChanged(nameof(ToolTitle));
            OnPropertyChanged(nameof(ToolHint));
        };
    }

    public ObservableCollection<AutostartVm> Autostarts { get; } = new();
    public ObservableCollection<StateItemVm> State { get; } = new();
    public ObservableCollection<SoftwareVm> Software { get; } = new();

    /// <summary>
    /// Every autostart wrapper in sorted order; Autostarts is only the filtered view of this list.
    /// </summary>
    private List<AutostartVm> _all = new();
    private List<SoftwareVm> _software = new();
    // What the last SetData got, so saving a baseline can redraw without losing dates or gaps.
    private IReadOnlyCollection<string> _gaps = [];
    private List<InstalledProgram> _programs = new();
    /// <summary>Naposledy načtená data — slouží k uložení baseliny a pro Zjednodušený pohled.</summary>
    public IReadOnlyList<AutostartEntry>? CachedAutostarts { get; private set; }

    [ObservableProperty] private int _tab;
    [ObservableProperty] private bool _busy;
    [ObservableProperty] private bool _hideMicrosoft;
    [ObservableProperty] private bool _onlyFindings;
    [ObservableProperty] private AutostartVm? _selected;
    [ObservableProperty] private string _baselineText = "";
    [ObservableProperty] private string _gapsText = "";
    [ObservableProperty] private string _softwareFilter = "";
    [ObservableProperty] private string _osName = "";
    /// <summary>Otevřený detail (karta položky autostartu).</summary>
    [ObservableProperty] private bool _detailOpen;
    public bool ShowRestartAdmin => !_main.IsElevated && !_main.ScreenshotMode;
    public int SoftwareCount => _software.Count;

    /// <summary>
    /// Tab 1 is state and 2 is software; any other value, including 0, falls back to autostarts.
    /// </summary>
    public string ToolTitle => Tab switch { 1 => Loc.T("tools.state"), 2 => Loc.T("tools.software"), _ => Loc.T("tools.autostarts") };
    public string ToolHint => Tab switch { 1 => Loc.T("tools.stateHint"), 2 => Loc.T("tools.softwareHint"), _ => Loc.T("tools.autostartsHint") };

    [RelayCommand]
    private void CloseDetail() => Selected = null;

    partial void OnTabChanged(int value)
    {
        OnPropertyChanged(nameof(ToolTitle));
        OnPropertyChanged(nameof(ToolHint));
        // Clearing the selection also closes the detail card through OnSelectedChanged.
        Selected = null;
    }

    partial void OnHideMicrosoftChanged(bool value)
    {
        // The setting is persisted on every toggle, then the list is refiltered.
        _main.Settings.HideMicrosoftAutostarts = value;
        _main.Data.SaveSettings(_main.Settings);
        ApplyFilter();
    }

    partial void OnOnlyFindingsChanged(bool value) => ApplyFilter();
    partial void OnSelectedChanged(AutostartVm? value) => DetailOpen = value is not null;
    partial void OnSoftwareFilterChanged(string value) => FillSoftware();

    [RelayCommand]
    private void Back() => _main.Navigate("tools");

    /// <summary>Načte data nejvýš jednou za relaci (jednorázový sběr na pozadí).</summary>
    public void EnsureLoaded(Action? done)
    {
        // _loaded is set before the background run starts, so a second call during loading starts
        // no new run. That call's callback fires at once, before data arrives. In screenshot mode
        // nothing is collected.
        if (_loaded || _main.ScreenshotMode) { done?.Invoke(); return; }
        _loaded = true;
        _ = Run();

        async Task Run()
        {
            await LoadAsync();
            done?.Invoke();
        }
    }

    public void OnShown()
    {
        EnsureLoaded(null);
        OnPropertyChanged(nameof(ToolTitle));
        OnPropertyChanged(nameof(ToolHint));
    }

    [RelayCommand]
    private async Task LoadAsync()
    {
        Busy = true;
        // Not awaited; when the snapshot arrives later, the PropertyChanged handler fills the
        // state tab.
        if (_main.Security is null) _main.RefreshSecurityAsync();
        var collector = new AutostartCollector();
        // Both collectors run one after the other on a single thread-pool task; SetData then runs
        // on the context that awaited.
        var (entries, software) = await Task.Run(() => (collector.Collect(), BribeRio.Guard.Core.Inventory.Software.Collect()));
        SetData(entries, collector.Gaps, software);
        Busy = false;
    }

    public void SetData(List<AutostartEntry> entries, IReadOnlyCollection<string> gaps,
        List<InstalledProgram> software)
    {
        CachedAutostarts = entries;
        _gaps = gaps;
        _programs = software;
        // With no saved baseline, Compare is skipped and every entry counts as Same.
        var baseline = AutostartBaseline.Load(_main.Data.BaselinePath);
        // Sorted by outcome rank descending, then changed entries first (descending puts true
        // before false), then by source, then by name ignoring case. Two entries with equal rank,
        // one New and one Same, list the New one first.
        _all = entries
            .Select(e => new AutostartVm(e, baseline?.Compare(e) ?? AutostartBaseline.Change.Same))
            .OrderByDescending(a => ScanItemResult.Rank(a.Entry.Outcome))
            .ThenByDescending(a => a.Change != AutostartBaseline.Change.Same)
            .ThenBy(a => a.Entry.Source)
            .ThenBy(a => a.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
        // Duplicate gap names are joined only once; no gaps gives an empty text.
        GapsText = gaps.Count == 0 ? "" : Loc.F("sys.gaps", string.Join(", ", gaps.Distinct()));

        // A missing version shows the localized unknown text, while missing publisher or date
        // become empty strings. The publisher is therefore never null when the search runs
        // Contains on it.
        _software = software
            .Select(p => new SoftwareVm(p.Name, p.Version ?? Loc.T("common.unknown"),
                p.Publisher ?? "",
                p.InstallDate?.ToString("d", Loc.Instance.Culture) ?? ""))
            .ToList();

        ApplyFilter();
        FillSoftware();
        FillState();
        UpdateBaselineText();
    }

    private void ApplyFilter()
    {
        // The selected entry's id is remembered so the detail stays open on that entry. If the new
        // filter hides it, Selected becomes null and the detail closes.
        var keep = Selected?.Entry.Id;
        Autostarts.Clear();
        foreach (var a in _all)
        {
            // "Skrýt Microsoft" umí seznam výrazně zmenšit; položky s nálezy
            // a změny proti baselině se neschovávají nikdy.
            if (HideMicrosoft && a.Entry.IsMicrosoft && a.Entry.Findings.Count == 0
                && a.Change == AutostartBaseline.Change.Same) continue;
            // Unlike the Microsoft filter, this hides changed entries too when they have no
            // findings.
            if (OnlyFindings && a.Entry.Findings.Count == 0) continue;
            Autostarts.Add(a);
        }
        // Detail držíme na stejné položce i po obnově filtru.
        Selected = Autostarts.FirstOrDefault(a => a.Entry.Id == keep);
    }

    private void FillState()
    {
        State.Clear();
        var s = _main.Security;
        // Without a snapshot the list stays empty and OsName keeps its previous value.
        if (s is null) return;
        OsName = s.OsName;
        foreach (var it in s.Items) State.Add(new StateItemVm(it));
    }

    private void FillSoftware()
    {
        Software.Clear();
        // An empty search shows everything; otherwise the name or publisher must contain the text,
        // ignoring case under the current culture.
        foreach (var s in _software.Where(s =>
                     SoftwareFilter.Length == 0
                     || s.Name.Contains(SoftwareFilter, StringComparison.CurrentCultureIgnoreCase)
                     || s.Publisher.Contains(SoftwareFilter, StringComparison.CurrentCultureIgnoreCase)))
            Software.Add(s);
    }

    private void UpdateBaselineText()
    {
        var b = AutostartBaseline.Load(_main.Data.BaselinePath);
        if (b is null || CachedAutostarts is null)
        {
            BaselineText = Loc.T("sys.baselineNone");
            return;
        }
        // These count New entries, Changed entries, and baseline entries that are no longer
        // present.
        var added = _all.Count(a => a.Change == AutostartBaseline.Change.New);
        var changed = _all.Count(a => a.Change == AutostartBaseline.Change.Changed);
        var removed = b.Removed(CachedAutostarts).Count;
        BaselineText = Loc.F("sys.baselineFrom", Fmt.When(b.TakenUtc), added, changed, removed);
    }

    [RelayCommand]
    private void SaveBaseline()
    {
        // Without collected data there is nothing to save.
        if (CachedAutostarts is null || _main.ScreenshotMode) return;
        try
        {
            AutostartBaseline.From(CachedAutostarts).Save(_main.Data.BaselinePath);
            // Přebarvení i bez přenačtení (není drahé).
            SetData(CachedAutostarts.ToList(), _gaps, _programs);
            _main.ShowToast(Loc.T("sys.baselineSaved"));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only file-access errors are turned into a toast; any other exception propagates.
            _main.ShowToast(Loc.F("err.unexpected", ex.GetType().Name));
        }
    }

    [RelayCommand]
    private void Toggle()
    {
        var a = Selected;
        if (a is null || !a.CanToggle) return;
        // A null result means success; otherwise the returned code selects the localized message
        // under the "q.code." prefix.
        var code = AutostartToggle.SetEnabled(a.Entry, !a.Entry.Enabled);
        if (code is not null) _main.ShowToast(Loc.F("q.failed", Loc.T("q.code." + code)));
        a.Refresh(); // zapsaný příznak promítne do seznamu
    }

    [RelayCommand]
    private void ScanFile()
    {
        var path = Selected?.Entry.FilePath;
        // A path whose file no longer exists is ignored without a message.
        if (path is not null && File.Exists(path))
            _main.StartScan(ScanMode.Files, [path]);
    }

    [RelayCommand]
    private void ShowInExplorer()
    {
        var path = Selected?.Entry.FilePath;
        if (path is not null) _main.ShowInExplorer(path);
    }

    /// <summary>
    /// Offered only when ShowRestartAdmin holds, that is, when the app is not elevated and not in
    /// screenshot mode.
    /// </summary>
    [RelayCommand]
    private void RestartAdmin() => _main.RestartElevated();

}
