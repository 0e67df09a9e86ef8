/*
 * Wraps a stored scan report as one row of the report list. Date, mode, file count and result text
 * are localized each time they are read. State yields a fixed key string, and Summary delegates to
 * ReportWriter.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using BribeRio.Guard.Core;
using BribeRio.Guard.Core.Model;
using BribeRio.Guard.Core.Reports;
using BribeRio.Guard.Core.Storage;

namespace BribeRio.Guard.App.ViewModels;

/// <summary>Eine Berichtszeile.</summary>
public sealed class ReportVm
{
    public ReportVm(ReportEntry entry) => Entry = entry;
    public ReportEntry Entry { get; }
    public ScanReport Report => Entry.Report;

    public string Date => Fmt.When(Report.StartedUtc);
    /// <summary>
    /// A cancelled run gets a cancelled suffix after its mode name.
    /// </summary>
    public string Mode => Loc.T("rep.mode." + Report.Mode)
        + (Report.State == ScanState.Cancelled ? (Loc.De ? " · abgebrochen" : " · cancelled") : "");
    public string Files => Fmt.Number(Report.Counts.Total);
    public string State
    {
        get
        {
            var c = Report.Counts;
            // Checks go by severity: with 0 detected, 2 suspicious and 5 hints, the result is
            // "Suspicious".
            if (c.Detected > 0) return "Detected";
            if (c.Suspicious > 0) return "Suspicious";
            if (c.Hints > 0) return "Hint";
            // Keine Funde, aber die Prüfmaschine lief nicht oder nicht vollständig: das ist
            // keine saubere Seite, auch wenn beides für sich genommen grün aussieht.
            return Report.Provider.Available && Report.State == ScanState.Completed && c.Unchecked == 0
                ? "NoFinding" : "Unchecked";
        }
    }

    /// <summary>„1 Fund", „2 Funde" – das Fundergebnis des Laufs.</summary>
    public string Result
    {
        get
        {
            // The singular is used only when n is exactly 1, so 0 would take the plural.
            string N(long n, string one, string many) => Fmt.Number(n) + " " + (n == 1 ? one : many);
            var c = Report.Counts;
            bool de = Loc.De;
            var parts = new System.Collections.Generic.List<string>();
            // For example, 2 detected and 1 hint give "2 detections · 1 notice".
            if (c.Detected > 0) parts.Add(N(c.Detected, de ? "Fund" : "detection", de ? "Funde" : "detections"));
            if (c.Suspicious > 0) parts.Add(N(c.Suspicious, de ? "Verdachtsfall" : "suspicious", de ? "Verdachtsfälle" : "suspicious"));
            if (c.Hints > 0) parts.Add(N(c.Hints, de ? "Hinweis" : "notice", de ? "Hinweise" : "notices"));
            if (c.Unchecked > 0) parts.Add(N(c.Unchecked, de ? "ungeprüft" : "not checked", de ? "ungeprüft" : "not checked"));
            // The clean text depends only on all four counts being zero.
            return parts.Count == 0 ? Loc.T("ov.counts.clean") : string.Join(" · ", parts);
        }
    }

    /// <summary>One-line summary of the report.</summary>
    public string Summary => ReportWriter.Summary(Report, Loc.De);
}
