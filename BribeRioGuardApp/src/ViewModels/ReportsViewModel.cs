/*
 * Backs the reports page. It loads up to 60 stored scan reports into an observable list and tracks
 * the selected one. For that report it shows a redacted preview, rebuilt whenever the selection or
 * any of the three redaction switches changes. Opening writes the unredacted report as HTML to the
 * temp folder and starts it through the shell. Exporting writes the redacted report as JSON, CSV
 * or HTML to a file the user picks, and deleting asks for confirmation first. Screenshot mode
 * keeps sample data and never launches files.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BribeRio.Guard.Core.Model;
using BribeRio.Guard.Core.Reports;
using BribeRio.Guard.Core.Storage;
using System.ComponentModel;
using System.Diagnostics;

namespace BribeRio.Guard.App.ViewModels;

public sealed partial class ReportsViewModel : ObservableObject, IPage
{
    private readonly MainViewModel _main;
    /// <summary>
    /// Report id requested through Select and used by the next Reload to preselect that report. It
    /// is cleared there, so it applies only once.
    /// </summary>
    private Guid? _select;

    public ReportsViewModel(MainViewModel main)
    {
        _main = main;
        Loc.Instance.LanguageChanged += Reload;
    }
    public ObservableCollection<ReportVm> Items { get; } = new();
    [ObservableProperty] private ReportVm? _selected;
    [ObservableProperty] private bool _detailOpen;
    [ObservableProperty] private bool _redactPaths = true;
    [ObservableProperty] private bool _redactUrls = true;
    [ObservableProperty] private bool _redactComputer = true;
    [ObservableProperty] private string _preview = "";

    partial void OnSelectedChanged(ReportVm? value)
    {
        DetailOpen = value != null;
        UpdatePreview();
    }

    partial void OnRedactPathsChanged(bool value) => UpdatePreview();

    partial void OnRedactUrlsChanged(bool value) => UpdatePreview();

    partial void OnRedactComputerChanged(bool value) => UpdatePreview();

    [RelayCommand] private void CloseDetail() => Selected = null;

    public void OnShown() => Reload();

    public void Select(Guid id) => _select = id;

    public void Reload()
    {
        // Vorschaudaten: keine echten Berichte von der Platte einlesen.
        if (_main.ScreenshotMode && Items.Count > 0) return;
        // A pending Select id wins over the current selection, which keeps the choice across a
        // reload. If no reloaded item has that id, Selected becomes null and the detail closes.
        var keep = _select ?? Selected?.Report.Id; _select = null;
        Items.Clear();
        foreach (var e in _main.Data.LoadReports(60)) Items.Add(new ReportVm(e));
        Selected = Items.FirstOrDefault(i => i.Report.Id == keep);
    }

    /// <summary>Befüllt die Liste mit Beispieldaten (Vorschau/Screenshot-Modus).</summary>
    public void SetSample(IEnumerable<ReportEntry> entries)
    {
        Items.Clear();
        foreach (var e in entries) Items.Add(new ReportVm(e));
    }

    private Redactor Redactor() => new(new RedactionOptions(RedactPaths, RedactUrls, RedactComputer));

    private void UpdatePreview()
    {
        var r = Selected?.Report; if (r is null) { Preview = ""; return; }
        var red = Redactor();
        var lines = new List<string>();
        // The preview is only a sample: at most two roots and three items. An item's inner path is
        // joined with › and its host URL goes on an indented extra line.
        foreach (var root in r.Roots.Take(2)) lines.Add(red.Apply(root));
        foreach (var it in r.Items.Take(3))
        {
            lines.Add(red.Apply(it.Path) + (it.InnerPath is null ? "" : " › " + red.Apply(it.InnerPath)));
            if (it.Zone?.HostUrl is string u) lines.Add("  " + red.Apply(u));
        }
        // Distinct drops lines that come out identical after redaction, such as two items with
        // equal redacted paths.
        Preview = string.Join(Environment.NewLine, lines.Distinct());
    }

    public void OpenHtml(ScanReport report)
    {
        if (_main.ScreenshotMode) return; // Screenshot: keine Datei/Anwendung starten.
        try
        {
            Directory.CreateDirectory(_main.Data.TempDir);
            // Uses the first 8 hex digits of the id, so reopening the same report overwrites the
            // same file.
            var file = Path.Combine(_main.Data.TempDir, "Bericht-" + report.Id.ToString("N")[..8] + ".html");
            File.WriteAllText(file, ReportWriter.Html(report, Loc.De), Encoding.UTF8);
            // UseShellExecute opens the .html in the associated application. A failed launch
            // surfaces as the Win32Exception caught below.
            Process.Start(new ProcessStartInfo(file) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or Win32Exception)
        { _main.ShowToast(Loc.F("err.unexpected", ex.GetType().Name)); }
    }

    [RelayCommand]
    private void Open() { if (Selected is not null) OpenHtml(Selected.Report); }

    [RelayCommand]
    private void Export(string format)
    {
        var r = Selected?.Report; if (r is null) return;
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            FileName = "Guard-Bericht-" + r.StartedUtc.ToLocalTime().ToString("yyyy-MM-dd_HHmm") + $".{format}",
            Filter = format switch { "json" => "JSON|*.json", "csv" => "CSV|*.csv", _ => "HTML|*.html" },
        };
        if (dlg.ShowDialog() != true) return;
        // Export redacts the whole report with the current switches. OpenHtml writes it
        // unredacted.
        var red = Redactor().Apply(r);
        string content = format switch
        {
            "json" => ReportWriter.Json(red), "csv" => ReportWriter.Csv(red, Loc.De), _ => ReportWriter.Html(red, Loc.De),
        };
        try
        {
            // Only CSV gets a UTF-8 byte order mark. JSON and HTML are written without one.
            File.WriteAllText(dlg.FileName, content, new UTF8Encoding(format == "csv"));
            _main.ShowToast(Loc.F("rep.saved", dlg.FileName));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { _main.ShowToast(Loc.F("err.unexpected", ex.GetType().Name)); }
    }

    [RelayCommand]
    private void Delete()
    {
        var it = Selected; if (it is null) return;
        // The item is captured before confirmation, so a later change of selection does not change
        // what gets deleted.
        _main.Confirm(Loc.T("rep.confirmDelete"), () =>
        {
            _main.Data.DeleteReport(it.Entry.File);
            // If the deleted report was the last report, the newest remaining one replaces it, or
            // null when none are left.
            if (_main.LastReport?.Id == it.Report.Id)
                _main.LastReport = _main.Data.LoadReports(1).FirstOrDefault()?.Report;
            Reload(); _main.UpdateBadges();
        });
    }
}

public sealed record Capability(bool Yes, string Text);
