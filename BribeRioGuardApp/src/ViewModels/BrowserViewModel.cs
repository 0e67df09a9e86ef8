/*
 * Drives the browser check page. On first display it lists the detected browser profiles and the
 * files in the download folder. The Check command reads the extensions, settings and download
 * history of the ticked profiles, plus the policies, on a worker thread. Fill puts the results
 * into three lists with suspicious and severe rows first. Tab picks which list is shown, and
 * choosing a row opens its detail. The day window is saved through the main view model's settings,
 * and ScanDownloads hands the listed files to the main scan.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BribeRio.Guard.Core.Browser;
using BribeRio.Guard.Core.Model;
using BribeRio.Guard.Core.Texts;

namespace BribeRio.Guard.App.ViewModels;

/// <summary>Browserprüfung: Erweiterungen, Einstellungen und Downloads der Profile.</summary>
public sealed partial class BrowserViewModel : ObservableObject, IPage
{
    private readonly MainViewModel _main;
    /// <summary>
    /// Set once profile detection has run or sample data was injected, so later visits do not add
    /// the same profiles again.
    /// </summary>
    private bool _profilesLoaded;

    public ObservableCollection<ProfileVm> Profiles { get; } = [];
    public ObservableCollection<BrowserRowVm> Extensions { get; } = [];
    public ObservableCollection<BrowserRowVm> Settings { get; } = [];
    public ObservableCollection<BrowserRowVm> Downloads { get; } = [];

    /// <summary>
    /// These are the choices offered for Days; Days itself starts from the saved setting and is not
    /// checked against this list.
    /// </summary>
    public int[] DayOptions { get; } = [30, 90, 365];

    [ObservableProperty] private int _days;
    [ObservableProperty] private int _tab; // 0 Erweiterungen, 1 Einstellungen, 2 Downloads
    [ObservableProperty] private bool _hasRun;
    [ObservableProperty] private bool _busy;
    [ObservableProperty] private BrowserRowVm? _selected;
    [ObservableProperty] private bool _detailOpen;

    public BrowserViewModel(MainViewModel main)
    {
        _main = main;
        // Assigns the backing field directly, so the generated OnDaysChanged does not run and save
        // the value that was just loaded.
        _days = main.Settings.BrowserDays;
    }

    public bool HasProfiles => Profiles.Count > 0;

    /// <summary>Überschrift der gewählten Unterseite.</summary>
    public string ToolTitle => Loc.T(Tab switch
    {
        1 => "tools.browserSettings",
        2 => "tools.downloads",
        _ => "tools.browser"
    });

    /// <summary>Hinweis zur gewählten Unterseite.</summary>
    public string ToolHint => Loc.T(Tab switch
    {
        1 => "tools.browserSettingsHint",
        2 => "tools.downloadsHint",
        _ => "tools.browserHint"
    });

    [RelayCommand] private void CloseDetail() => Selected = null;
    [RelayCommand] private void Back() => _main.Navigate("tools");

    /// <summary>Erkennt die Profile beim ersten Anzeigen, im Bildschirmfoto-Modus nicht.</summary>
    public void EnsureProfiles()
    {
        // In screenshot mode this returns before the flag is set, so detection still runs the
        // first time the page is shown with screenshot mode off.
        if (_profilesLoaded || _main.ScreenshotMode) return;
        _profilesLoaded = true;

        foreach (var p in Browsers.FindProfiles())
            Profiles.Add(new ProfileVm(p));

        // HasProfiles is computed from the collection, but Profiles.Add does not raise it on this
        // view model, so it is raised by hand once the list is complete.
        OnPropertyChanged(nameof(HasProfiles));
        // The download folder is listed here rather than in Check, so the Downloads tab has rows
        // before any check has run.
        LoadDownloadFolder();
    }

    public void OnShown()
    {
        EnsureProfiles();
        OnPropertyChanged(nameof(ToolTitle));
        OnPropertyChanged(nameof(ToolHint));
    }

    /// <summary>Eigenschaft geändert: Einstellung merken.</summary>
    partial void OnDaysChanged(int value)
    {
        // Each change of Days writes the whole settings object through SaveSettings.
        _main.Settings.BrowserDays = value;
        _main.Data.SaveSettings(_main.Settings);
    }

    /// <summary>Diese Unterseite ist gewählt.</summary>
    partial void OnTabChanged(int value)
    {
        // Clearing the selection also closes the detail through OnSelectedChanged, since the
        // chosen row belongs to the previous tab's list.
        Selected = null;
        OnPropertyChanged(nameof(ToolTitle));
        OnPropertyChanged(nameof(ToolHint));
    }

    /// <summary>Eigenschaft geändert: Detailansicht öffnen, sobald eine Zeile gewählt ist.</summary>
    partial void OnSelectedChanged(BrowserRowVm? value) => DetailOpen = value is not null;

    public void SetSample(System.Collections.Generic.IEnumerable<ProfileVm> profiles,
        System.Collections.Generic.IEnumerable<BrowserRowVm> ext, System.Collections.Generic.IEnumerable<BrowserRowVm> settings, System.Collections.Generic.IEnumerable<BrowserRowVm> downloads)
    {
        // Marking profiles as loaded keeps a later EnsureProfiles from adding detected profiles on
        // top of the sample ones.
        _profilesLoaded = true;
        Profiles.Clear();
        foreach (var p in profiles)
            Profiles.Add(p);

        Fill(Extensions, ext);
        Fill(Settings, settings);
        Fill(Downloads, downloads);
        HasRun = true;
        OnPropertyChanged(nameof(HasProfiles));
    }


    /// <summary>Auffälliges zuerst, danach nach Schwere, der Rest nach Name.</summary>
    private static void Fill(ObservableCollection<BrowserRowVm> target, IEnumerable<BrowserRowVm> rows)
    {
        target.Clear();
        // Rows without findings rank as -1, below any finding whose severity casts to zero or
        // more. Example: A (suspicious, severity 1), B (severity 3), C (none) gives A, B, C.
        foreach (var r in rows
                .OrderByDescending(r => r.FindingList.Any(f => f.Kind == FindingKind.Suspicious))
                .ThenByDescending(r => r.FindingList.Count > 0 ? (int)r.FindingList.Max(f => f.Severity) : -1)
                .ThenBy(r => r.Name, StringComparer.CurrentCultureIgnoreCase))
            target.Add(r);
    }

    private void LoadDownloadFolder()
    {
        // Both texts are resolved once, before the deferred Select runs inside Fill.
        var folder = Loc.T("br.folder");
        var exists = Loc.T("br.exists");
        var files = DownloadFolder.List();
        // Col4 shows the host of the zone's recorded address when there is one, otherwise the zone
        // description. Col5 always reads "exists", because these rows come from files listed in
        // the folder.
        var rows = files.Select(f => new BrowserRowVm
        {
            Name = System.IO.Path.GetFileName(f.Path),
            Profile = folder,
            Col3 = Fmt.Date(new System.DateTimeOffset(f.LastWriteUtc, System.TimeSpan.Zero)),
            Col4 = f.Zone?.HostUrl is { } host ? HostOnly(host) : CoreTexts.Zone(f.Zone, Loc.De),
            Col5 = exists,
            Path = f.Path,
            Detail = f.Path
        });
        Fill(Downloads, rows);
    }

    [RelayCommand]
    private async Task Check()
    {
        // Returns at once while a check is running, so two runs cannot fill the lists at the same
        // time.
        if (Busy) return;
        Busy = true;

        // The ticked profiles, the time window and the temp folder are read on the calling thread
        // before Task.Run, and the worker uses only these copies. Example: Days 90 gives since =
        // now minus 90 days.
        var chosen = Profiles.Where(p => p.IsChecked).Select(p => p.Profile).ToList();
        var since = System.DateTimeOffset.UtcNow.AddDays(-Days);
        var temp = _main.Data.TempDir;

        // Busy is reset in finally, so a profile that throws does not block every later check.
        try
        {
            // Rows are built into local lists on the worker, and the observable collections are
            // filled only after the await returns.
            var (ext, settings, downloads) = await Task.Run(() =>
            {
                var e = new List<BrowserRowVm>();
                var s = new List<BrowserRowVm>();
                var d = new List<BrowserRowVm>();
                foreach (var profile in chosen)
                {
                    foreach (var x in Browsers.ReadExtensions(profile))
                        e.Add(new BrowserRowVm
                        {
                            Name = x.Name,
                            Profile = profile.Display,
                            Col3 = Loc.T("br.src." + x.Source),
                            Col4 = x.Hosts.Any(h => h.Contains('*') || h == "<all_urls>")
                                ? (Loc.De ? "Alle Webseiten" : "All websites") + (x.Permissions.Count > 0 ? " · " + string.Join(", ", x.Permissions.Take(3)) : "")
                                : string.Join(", ", x.Permissions.Take(4)),
                            Col5 = x.Enabled ? Loc.T("br.enabled") : Loc.T("br.disabled"),
                            FindingList = x.Findings,
                            Detail = x.Id + (x.Version is null ? "" : " · " + x.Version)
                        });

                    foreach (var x in Browsers.ReadSettings(profile))
                        s.Add(new BrowserRowVm
                        {
                            Name = Loc.Of(x.Title),
                            Profile = x.Scope,
                            Col3 = x.Value,
                            FindingList = x.Findings,
                            Detail = x.Value
                        });

                    // The temp folder is created before each profile's history is read, because
                    // ReadDownloads is given it as a working folder.
                    System.IO.Directory.CreateDirectory(temp);
                    foreach (var x in Browsers.ReadDownloads(profile, since, temp))
                        d.Add(new BrowserRowVm
                        {
                            Name = System.IO.Path.GetFileName(x.TargetPath),
                            Profile = profile.Display,
                            Col3 = Fmt.Date(x.Started),
                            Col4 = x.Url is not null ? HostOnly(x.Url) : "",
                            Col5 = x.Exists ? Loc.T("br.exists") : Loc.T("br.missing"),
                            Path = x.Exists ? x.TargetPath : null,
                            FindingList = x.Findings,
                            Detail = x.TargetPath + (x.Url is null ? "" : "\n" + x.Url)
                        });
                }
                // Policies are read once, outside the profile loop, and added to the Settings
                // list, even when no profile is ticked.
                foreach (var x in Browsers.ReadPolicies())
                    s.Add(new BrowserRowVm
                    {
                        Name = Loc.Of(x.Title),
                        Profile = x.Scope,
                        Col3 = x.Value,
                        FindingList = x.Findings,
                        Detail = x.Value
                    });
                return (e, s, d);
            });

            Fill(Extensions, ext);
            Fill(Settings, settings);
            // When the history returns no rows, the download folder rows from LoadDownloadFolder
            // stay in place instead of being cleared.
            if (downloads.Count > 0) Fill(Downloads, downloads);
            HasRun = true;
            Selected = null;
            _main.Tools.Refresh();
        }
        finally
        {
            Busy = false;
        }
    }

    /// <summary>Startet eine Prüfung über genau die Dateien, die hier als Download stehen.</summary>
    [RelayCommand]
    private void ScanDownloads()
    {
        // Only rows whose file still exists are passed on. Paths differing only in case are
        // merged, so a file listed both from the folder and from history is scanned once. Example:
        // C:\D\a.exe and c:\d\A.EXE become one entry.
        var files = Downloads.Where(d => d.Path is not null && System.IO.File.Exists(d.Path)).Select(d => d.Path!)
            .Distinct(System.StringComparer.OrdinalIgnoreCase).ToList();
        // No scan is started when no file is left.
        if (files.Count > 0)
            _main.StartScan(ScanMode.Files, files);
    }

    [RelayCommand]
    private void ShowInExplorer()
    {
        // History rows have a Path only when their file existed at check time, so for the others
        // nothing happens.
        if (Selected?.Path is not null) _main.ShowInExplorer(Selected.Path);
    }

    /// <summary>Nur der Rechner aus einer Adresse, wenn überhaupt eine Adresse.</summary>
    private static string HostOnly(string url) =>
        System.Uri.TryCreate(url, System.UriKind.Absolute, out var uri) && uri.Host.Length > 0 ? uri.Host : url;
}
