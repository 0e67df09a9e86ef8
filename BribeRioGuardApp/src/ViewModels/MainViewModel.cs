using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BribeRio.Guard.Core.Inventory;
using BribeRio.Guard.Core.Model;
using BribeRio.Guard.Core.Platform;
using BribeRio.Guard.Core.Providers;
using BribeRio.Guard.Core.Quarantine;
using BribeRio.Guard.Core.Scanning;
using BribeRio.Guard.Core.Storage;

namespace BribeRio.Guard.App.ViewModels;

/// <summary>
/// Das Hauptfenster: Navigation, die Seiten, Bestätigung, Meldungen und was die Seiten gemeinsam
/// nutzen. The property named System hides the System namespace inside this class.
/// </summary>
public sealed partial class MainViewModel : ObservableObject
{
    private readonly DispatcherTimer _toastTimer = new() { Interval = TimeSpan.FromSeconds(5) };
    private readonly Queue<(ScanMode Mode, IReadOnlyList<string> Roots)> _queued = new();
    private Action? _onYes;
    private Task? _securityRun;
    private SingleInstance? _instance;
    private bool _isDark;

    /// <summary>
    /// withStartup applies the saved language and theme and shows the start page; without it the
    /// object is only built.
    /// </summary>
    public MainViewModel(GuardData data, IContentScanner provider, bool withStartup)
    {
        Data = data;
        Provider = provider;
        Settings = data.LoadSettings();
        // Only the sample views of the screenshots use a read-only data store.
        ScreenshotMode = data.ReadOnly;
        Quarantine = new QuarantineStore(data.QuarantineDir);
        // The page view models read Settings, Data and ScreenshotMode in their constructors.
        Overview = new OverviewViewModel(this);
        Scan = new ScanViewModel(this);
        QuarantinePage = new QuarantineViewModel(this);
        Reports = new ReportsViewModel(this);
        System = new SystemViewModel(this);
        Browser = new BrowserViewModel(this);
        Tools = new ToolsViewModel(this);
        SettingsPage = new SettingsViewModel(this);
        Nav =
        [
            new("overview", "nav.home", "I.Home"),
            new("scan", "nav.scan", "I.Scan"),
            new("quarantine", "nav.quarantine", "I.Lock"),
            new("tools", "nav.tools", "I.Tools"),
            new("reports", "nav.reports", "I.Report"),
            new("settings", "nav.settings", "I.Gear"),
        ];
        _toastTimer.Tick += (_, _) => DismissToast();
        Loc.Instance.LanguageChanged += () => OnPropertyChanged(nameof(IsGerman));
        if (!withStartup)
            return;
        if (Settings.Language is "de" or "en")
            Loc.Instance.SetLanguage(Settings.Language);
        SetTheme(Settings.Theme == "dark", persist: false);
        Navigate("overview");
    }

    public GuardData Data { get; }
    public GuardSettings Settings { get; }
    public IContentScanner Provider { get; }
    /// <summary>The store; the quarantine page is <see cref="QuarantinePage"/>.</summary>
    public QuarantineStore Quarantine { get; }
    public bool ScreenshotMode { get; }
    public bool IsElevated { get; } = SecurityState.IsElevated();
    public string Version { get; } = FileScanner.GuardVersion;

    public OverviewViewModel Overview { get; }
    public ScanViewModel Scan { get; }
    public QuarantineViewModel QuarantinePage { get; }
    public ReportsViewModel Reports { get; }
    public SystemViewModel System { get; }
    public BrowserViewModel Browser { get; }
    public ToolsViewModel Tools { get; }
    public SettingsViewModel SettingsPage { get; }
    public ObservableCollection<NavItem> Nav { get; }

    [ObservableProperty] private object? _currentPage;
    [ObservableProperty] private SecuritySnapshot? _security;
    [ObservableProperty] private ScanReport? _lastReport;
    [ObservableProperty] private bool _showAbout;
    /// <summary>The confirm dialog shows while this is not empty.</summary>
    [ObservableProperty] private string _confirmText = "";
    [ObservableProperty] private bool _confirmDanger;
    /// <summary>The toast shows while this is not empty.</summary>
    [ObservableProperty] private string _toastText = "";

    /// <summary>Setting it switches the theme and saves the choice.</summary>
    public bool IsDark
    {
        get => _isDark;
        set => SetTheme(value, persist: true);
    }

    /// <summary>Follows Loc; setting it switches the language and saves the choice.</summary>
    public bool IsGerman
    {
        get => Loc.De;
        set { if (value != Loc.De) SetLanguage(value ? "de" : "en"); }
    }

    public void SetTheme(bool dark, bool persist)
    {
        // The theme is the first dictionary that App.xaml merges; Common.xaml follows it.
        Application.Current.Resources.MergedDictionaries[0] = new ResourceDictionary
        {
            Source = new Uri($"pack://application:,,,/src/Themes/{(dark ? "Dark" : "Light")}.xaml")
        };
        SetProperty(ref _isDark, dark, nameof(IsDark));
        if (!persist)
            return;
        Settings.Theme = dark ? "dark" : "light";
        Data.SaveSettings(Settings);
    }

    [RelayCommand]
    public void SetLanguage(string language)
    {
        Loc.Instance.SetLanguage(language);
        Settings.Language = language;
        Data.SaveSettings(Settings);
    }

    [RelayCommand]
    public void Navigate(string key)
    {
        IPage page = key switch
        {
            "scan" => Scan,
            "quarantine" => QuarantinePage,
            "tools" => Tools,
            "reports" => Reports,
            "settings" => SettingsPage,
            _ => Overview,
        };
        foreach (var n in Nav) n.IsSelected = n.Key == key;
        Show(page);
    }

    /// <summary>The system and browser pages are tools; the navigation stays on "tools".</summary>
    [RelayCommand]
    public void OpenTool(string tool)
    {
        foreach (var n in Nav) n.IsSelected = n.Key == "tools";
        // The tab is set first, so OnShown loads what that tab shows.
        if (tool is "extensions" or "browsersettings" or "downloads")
        {
            Browser.Tab = tool == "browsersettings" ? 1 : tool == "downloads" ? 2 : 0;
            Show(Browser);
        }
        else
        {
            System.Tab = tool == "state" ? 1 : tool == "software" ? 2 : 0;
            Show(System);
        }
    }

    private void Show(IPage page)
    {
        CurrentPage = page;
        page.OnShown();
    }

    public void ShowToast(string text)
    {
        ToastText = text;
        _toastTimer.Stop();
        _toastTimer.Start();
    }

    [RelayCommand]
    private void DismissToast()
    {
        _toastTimer.Stop();
        ToastText = "";
    }

    public void Confirm(string text, Action onYes, bool danger = false)
    {
        _onYes = onYes;
        ConfirmDanger = danger;
        ConfirmText = text;
    }

    [RelayCommand]
    private void ConfirmYes()
    {
        // The action is cleared before it runs, because it may ask the next question itself, as
        // Restore does for a file that is still detected.
        var action = _onYes;
        _onYes = null;
        ConfirmText = "";
        action?.Invoke();
    }

    [RelayCommand]
    private void ConfirmNo()
    {
        _onYes = null;
        ConfirmText = "";
    }

    [RelayCommand] private void OpenAbout() => ShowAbout = true;
    [RelayCommand] private void CloseAbout() => ShowAbout = false;

    /// <summary>
    /// Shows the scan page and starts at once. ScanViewModel ignores a start during a run, so such
    /// a request waits until the run ends.
    /// </summary>
    public void StartScan(ScanMode mode, IReadOnlyList<string> roots)
    {
        if (Scan.IsRunning)
        {
            _queued.Enqueue((mode, roots));
            ShowToast(Loc.T("scan.queued"));
            return;
        }
        Navigate("scan");
        Scan.Start(mode, roots);
    }

    /// <summary>Dropped or handed-over paths: only files make a Files run, any folder a Custom one.</summary>
    public void ScanPaths(IReadOnlyList<string> paths)
    {
        if (paths.Count > 0)
            StartScan(paths.All(File.Exists) ? ScanMode.Files : ScanMode.Custom, paths);
    }

    /// <summary>Called before the scan page shows the result.</summary>
    public void OnScanFinished(ScanReport report)
    {
        Data.SaveReport(report);
        LastReport = report;
        UpdateBadges();
        if (CurrentPage == Reports)
            Reports.Reload();
        // A waiting request starts once the scan page has taken this result.
        if (_queued.TryDequeue(out var next))
            Application.Current.Dispatcher.InvokeAsync(() => StartScan(next.Mode, next.Roots));
    }

    /// <summary>
    /// Quarantine: the files still isolated. Scan: the findings of the last report that are still
    /// open, counted as on the start page.
    /// </summary>
    public void UpdateBadges()
    {
        var isolated = Quarantine.List().Where(i => i.State == QuarantineState.Isolated).ToList();
        Nav.First(n => n.Key == "quarantine").Badge = isolated.Count;
        var paths = isolated.Select(i => i.OriginalPath).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var open = LastReport?.Items.Where(i => i.InnerPath is null
            && (i.Effective is ItemOutcome.Detected or ItemOutcome.Suspicious)
            && !paths.Contains(i.Path) && (ScreenshotMode || File.Exists(i.Path))).ToList() ?? [];
        var scan = Nav.First(n => n.Key == "scan");
        scan.Badge = open.Count;
        scan.BadgeState = open.Any(i => i.Effective == ItemOutcome.Detected) ? "alert" : "warn";
    }

    /// <summary>A call during a running collection gets that collection's task.</summary>
    public Task RefreshSecurityAsync() => _securityRun ??= CollectSecurityAsync();

    private async Task CollectSecurityAsync()
    {
        try { Security = await Task.Run(() => SecurityState.Collect()); }
        finally { _securityRun = null; }
    }

    /// <summary>Paths from later starts arrive on a pool thread and are scanned on the UI thread.</summary>
    public void Listen(SingleInstance instance)
    {
        _instance = instance;
        var dispatcher = Application.Current.Dispatcher;
        instance.Listen(paths => dispatcher.InvokeAsync(() => ScanPaths(paths)));
    }

    public void StopListening()
    {
        _instance?.Dispose();
        _instance = null;
    }

    public void RestartElevated()
    {
        // The listener goes first, or the elevated copy would hand its start to this one and end.
        StopListening();
        try
        {
            Process.Start(new ProcessStartInfo(Environment.ProcessPath!) { UseShellExecute = true, Verb = "runas" });
            Application.Current.Shutdown();
        }
        catch (Win32Exception)
        {
            // The prompt was cancelled, so this instance keeps receiving paths.
            Listen(new SingleInstance());
        }
    }

    [RelayCommand]
    public void OpenUrl(string url)
    {
        if (!ScreenshotMode)
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
    }

    /// <summary>A folder opens as itself; a file opens its folder with the file selected.</summary>
    public void ShowInExplorer(string path)
    {
        if (!ScreenshotMode)
            Process.Start("explorer.exe", Directory.Exists(path) ? $"\"{path}\"" : $"/select,\"{path}\"");
    }
}
