/*
 * Tests ReportWriter's JSON, HTML, CSV and one-line summary, and Redactor's anonymized copy of a
 * report. One sample report is used for all of it: a detected download with an internet zone, a
 * ZIP on a share named after this machine that is left unchecked, and a clean text file whose name
 * holds a comma. Sample adds each item to both Items and Counts and marks the scan completed two
 * minutes after its start.
 */
using BribeRio.Guard.Core.Model;
using BribeRio.Guard.Core.Providers;
using BribeRio.Guard.Core.Reports;
using BribeRio.Guard.Core.Rules;

namespace BribeRio.Guard.Core.Tests;

public sealed class ReportTests
{
    /// <summary>
    /// The real profile path and machine name are used, so the redaction test looks for values that
    /// really occur on this machine.
    /// </summary>
    private static readonly string Profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
    private static readonly string Share = $@"\\{Environment.MachineName}\Freigabe";

    /// <summary>A report as a finished scan leaves it: a detection from the internet, an unchecked archive, a clean file.</summary>
    private static ScanReport Sample()
    {
        var report = new ScanReport
        {
            Mode = ScanMode.Custom, Roots = [Profile, @"C:\Users\Erika\Desktop"], GuardVersion = "1.0.0", RulesVersion = RuleCatalog.Version,
            Provider = new ProviderInfo(true, ["Test AV"], null),
        };
        // The zone URL has query parameters that redaction has to cut off.
        var detected = new ScanItemResult
        {
            Path = Path.Combine(Profile, "Downloads", "Rechnung.pdf.exe"), Size = 3000, Sha256 = new string('A', 64),
            Kind = FileKind.Executable, Outcome = ItemOutcome.Detected, ProviderChecked = true,
            Zone = new ZoneInfo(3, "https://dl.example.com/get?id=4711&mail=erika@example.com", null),
        };
        detected.Findings.Add(Classifier.Make("GA-001", detected.Path, [new Evidence("amsi", "AMSI_DETECTED", "32768")]));
        var archive = new ScanItemResult { Path = Share + @"\Angebot.zip", Kind = FileKind.Zip, Outcome = ItemOutcome.Unchecked };
        // The archive's unchecked part is a depth limit, and the English HTML is expected to call
        // it nested too deeply.
        archive.Unchecked.Add(new UncheckedPart(UncheckedReason.LimitReached, "ARCHIVE_DEPTH:5"));
        var clean = new ScanItemResult { Path = @"C:\Users\Erika\Desktop\Liste, neu.txt", Kind = FileKind.Text, Outcome = ItemOutcome.NoFinding };
        foreach (var item in new[] { detected, archive, clean })
        {
            report.Items.Add(item);
            report.Counts.Add(item);
        }
        report.State = ScanState.Completed;
        report.FinishedUtc = report.StartedUtc.AddMinutes(2);
        return report;
    }

    [Fact]
    public void Writer_gives_html_json_csv_and_summary_of_a_report()
    {
        var report = Sample();

        var json = ReportWriter.Json(report);
        // Writing, reading back and writing again gives the same JSON, so no field is lost or
        // changed in the round trip.
        Assert.Equal(json, ReportWriter.Json(ReportWriter.ReadJson(json)!));

        var html = ReportWriter.Html(report, de: false);
        Assert.Contains("Antivirus detections (1)", html);
        Assert.Contains("Rechnung.pdf.exe", html);
        Assert.Contains("Test AV", html);
        Assert.Contains("nested too deeply", html);

        // The German CSV uses semicolons and starts with Ergebnis;Pfad;. It has one header line
        // plus one line per item, four in all, and the path with a comma stays whole inside
        // quotes.
        var csv = ReportWriter.Csv(report, de: true).TrimEnd().Split(Environment.NewLine);
        Assert.Equal(4, csv.Length);
        Assert.StartsWith("Ergebnis;Pfad;", csv[0]);
        Assert.Contains("\"C:\\Users\\Erika\\Desktop\\Liste, neu.txt\"", csv[3]);

        Assert.Equal("Your antivirus reports 1 file as malicious. Please review the detections.", ReportWriter.Summary(report, de: false));
    }

    [Fact]
    public void Redacted_export_holds_no_user_path_url_parameter_or_computer_name_and_leaves_the_original()
    {
        var report = Sample();
        var before = ReportWriter.Json(report);

        // All three redactions are on: user paths, URL parameters and the computer name.
        var red = new Redactor(new RedactionOptions(Paths: true, Urls: true, Computer: true)).Apply(report);

        foreach (var text in new[] { ReportWriter.Json(red), ReportWriter.Csv(red, de: true), ReportWriter.Html(red, de: false) })
        {
            Assert.DoesNotContain(Profile + Path.DirectorySeparatorChar, text);
            Assert.DoesNotContain("Erika", text, StringComparison.OrdinalIgnoreCase);
            Assert.DoesNotContain("4711", text);
            Assert.DoesNotContain(Environment.MachineName + "\\", text, StringComparison.OrdinalIgnoreCase);
            Assert.Contains("Rechnung.pdf.exe", text);
        }
        // The user folder name becomes %USERNAME%, and the URL keeps scheme, host and path up to
        // the question mark, followed by an ellipsis.
        Assert.Equal(@"C:\Users\%USERNAME%\Desktop", red.Roots[1]);
        Assert.Equal("https://dl.example.com/get?…", red.Items[0].Zone!.HostUrl);
        // Redaction leaves the effective outcome as it was.
        Assert.Equal(ItemOutcome.Detected, red.Items[0].Effective);
        // Apply returns a new report; the original still gives the same JSON as before.
        Assert.Equal(before, ReportWriter.Json(report));
    }
}
