/*
 * Tests the storage layer: a scan report with items, findings, counts and limits written by
 * GuardData and read back, read-only mode writing nothing, settings persisting with their limits
 * clamped, and ScanCounts sorting items into outcome buckets. Each test works in its own temporary
 * directory, created when the class is constructed and deleted on Dispose.
 */
using BribeRio.Guard.Core.Model;
using BribeRio.Guard.Core.Providers;
using BribeRio.Guard.Core.Rules;
using BribeRio.Guard.Core.Storage;

namespace BribeRio.Guard.Core.Tests;

public sealed class StorageTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for every test, so no test sees another's files.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("guard-storage-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public void SavedReportLoadsBackWithItemsFindingsAndCounts()
    {
        var data = new GuardData(_dir);
        var item = new ScanItemResult
        {
            Path = @"C:\Users\a\Downloads\rechnung.pdf.exe",
            Kind = FileKind.Executable,
            Outcome = ItemOutcome.Detected,
            Signature = new SignatureInfo(SignatureState.NotSigned, null),
            Zone = new ZoneInfo(3, "https://example.test/x", null),
            Coverage = Coverage.Partial,
            Unchecked = { new UncheckedPart(UncheckedReason.Encrypted, "ZIP_PASSWORD") },
        };
        // The finding copies its version, kind, severity and confidence from the catalog entry,
        // and its Id is derived from the item path plus the rule id.
        var rule = RuleCatalog.Get("GA-001");
        item.Findings.Add(new Finding
        {
            Id = Classifier.FindingId(item.Path, rule.Id), RuleId = rule.Id, RuleVersion = rule.Version,
            Kind = rule.Kind, Severity = rule.Severity, Confidence = rule.Confidence,
            Evidence = [new Evidence("amsi", "AMSI_DETECTED", "32768")],
        });
        var report = new ScanReport
        {
            Mode = ScanMode.Custom, Roots = [@"C:\Users\a\Downloads"], State = ScanState.Completed,
            Provider = new ProviderInfo(true, ["Windows Defender"], null),
        };
        report.Items.Add(item);
        // Counts are filled explicitly, apart from Items, and the test expects Detected to load
        // back as 1.
        report.Counts.Add(item);
        report.Limits.Add("MAX_CONTENT:67108864");

        // SaveReport returns non-null on a successful write; the read-only test below expects null
        // instead.
        Assert.NotNull(data.SaveReport(report));
        var loaded = Assert.Single(data.LoadReports()).Report;

        Assert.Equal(report.Id, loaded.Id);
        Assert.Equal(ScanMode.Custom, loaded.Mode);
        Assert.Equal(report.TimeZone, loaded.TimeZone);
        Assert.Equal(["Windows Defender"], loaded.Provider.Providers);
        Assert.Equal(1, loaded.Counts.Detected);
        Assert.Equal(["MAX_CONTENT:67108864"], loaded.Limits);
        var back = Assert.Single(loaded.Items);
        // With no ContainedOutcome set, the effective outcome is just the item's own Detected
        // outcome.
        Assert.Equal(ItemOutcome.Detected, back.Effective);
        Assert.Equal(SignatureState.NotSigned, back.Signature!.State);
        // Zone id 3 is expected to come back with FromInternet true.
        Assert.True(back.Zone!.FromInternet);
        Assert.Equal(new UncheckedPart(UncheckedReason.Encrypted, "ZIP_PASSWORD"), Assert.Single(back.Unchecked));
        var finding = Assert.Single(back.Findings);
        Assert.Equal(("GA-001", FindingKind.Malware), (finding.RuleId, finding.Kind));
        Assert.Equal("AMSI_DETECTED", Assert.Single(finding.Evidence).Code);
    }

    [Fact]
    public void ReadOnlyDataWritesNeitherReportsNorSettings()
    {
        var data = new GuardData(_dir) { ReadOnly = true };
        Assert.Null(data.SaveReport(new ScanReport()));
        data.SaveSettings(new GuardSettings());
        // An empty directory shows that neither a report nor a settings file, nor any subfolder,
        // was created.
        Assert.Empty(Directory.EnumerateFileSystemEntries(_dir));
    }

    [Fact]
    public void SettingsSurviveSaveAndLoadAndLimitsAreClamped()
    {
        var data = new GuardData(_dir);
        // 9000 MB is above the content cap and 0 is below the minimum archive depth, so both
        // values should be clamped on load.
        data.SaveSettings(new GuardSettings { Language = "en", MaxContentMb = 9000, ArchiveDepth = 0, Scope = Scanning.ScanScope.AllFiles });

        var loaded = data.LoadSettings();

        Assert.Equal(("en", Scanning.ScanScope.AllFiles), (loaded.Language, loaded.Scope));
        // 9000 MB is cut to 512 MiB, which is 536,870,912 bytes.
        Assert.Equal(512L * 1024 * 1024, loaded.Limits.MaxContentBytes);
        Assert.Equal(1, loaded.Limits.MaxArchiveDepth);
    }

    [Fact]
    public void CountsBucketByEffectiveOutcomeAndReplaceMovesOne()
    {
        var counts = new ScanCounts();
        counts.Add(new ScanItemResult { Path = "a.zip", Outcome = ItemOutcome.NoFinding, ContainedOutcome = ItemOutcome.Suspicious });
        counts.Add(new ScanItemResult { Path = "b.txt", Outcome = ItemOutcome.Hint });
        counts.Add(new ScanItemResult { Path = "c.bin", Outcome = ItemOutcome.Skipped });

        // Replace moves one item from the Hint bucket into Detected and leaves Total unchanged.
        counts.Replace(ItemOutcome.Hint, ItemOutcome.Detected);

        // a.zip counts as Suspicious through its contained outcome rather than NoFinding, so
        // NoFinding is 0, Hints drop to 0 after the replace, and Skipped stays 1.
        Assert.Equal((3L, 1L, 1L, 0L, 0L, 1L),
            (counts.Total, counts.Suspicious, counts.Detected, counts.Hints, counts.NoFinding, counts.Skipped));
    }
}
