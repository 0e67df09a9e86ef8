/*
 * Tests FileScanner.Run end to end on a temp folder of sample files, with the real AMSI scanner or
 * with stub providers, and also tests threat-name parsing, the malware catalog and
 * ScanTargets.Quick. Run builds a Custom-mode scan rooted at that folder, so every file written
 * there before the call is scanned; progress, pause gate, token and limits are passed straight
 * through. Results are looked up by file name and, for parts found inside archives or mails, by
 * InnerPath. The builders at the end write only the header fields the tests need for a file to
 * count as a program or a shell link.
 */
using System.Text;
using BribeRio.Guard.Core.Inventory;
using BribeRio.Guard.Core.Knowledge;
using BribeRio.Guard.Core.Model;
using BribeRio.Guard.Core.Providers;
using BribeRio.Guard.Core.Scanning;
using BribeRio.Guard.Core.Trust;

namespace BribeRio.Guard.Core.Tests;

public sealed class ScanTests : IDisposable
{
    /// <summary>
    /// A folder with a new Guid in its name for each test instance.
    /// </summary>
    private readonly string _dir = Directory.CreateDirectory(
        Path.Combine(Path.GetTempPath(), "guard-scan-" + Guid.NewGuid().ToString("N"))).FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    private string Write(string name, byte[] data)
    {
        var path = Path.Combine(_dir, name);
        File.WriteAllBytes(path, data);
        return path;
    }

    private ScanReport Run(IContentScanner provider, Func<string, IReadOnlyList<ThreatName>>? threatNames = null,
        IProgress<ScanProgress>? progress = null, PauseGate? pause = null, CancellationToken ct = default,
        ScanLimits? limits = null) =>
        new FileScanner(provider, threatNames: threatNames)
            .Run(new ScanOptions { Mode = ScanMode.Custom, Roots = [_dir], Limits = limits ?? new() }, progress, pause, ct);

    /// <summary>
    /// Single throws when the name and inner path pair is missing or appears twice, so each lookup
    /// also checks that the item is there exactly once.
    /// </summary>
    private static ScanItemResult Item(ScanReport report, string name, string? inner = null) =>
        report.Items.Single(i => Path.GetFileName(i.Path) == name && i.InnerPath == inner);

    private static IEnumerable<string> Rules(ScanItemResult item) => item.Findings.Select(f => f.RuleId);

    [Fact]
    public void Run_WithTheProgramsAmsiScanner_ReportsOutcomesFindingsAndCounts()
    {
        // A PDF whose catalog opens a JavaScript action; the scan is expected to mark it
        // Suspicious with GP-002.
        Write("Formular.pdf", "%PDF-1.6\n1 0 obj<</Type/Catalog/OpenAction 2 0 R>>endobj\n2 0 obj<</S/JavaScript/JS(app.alert(1);)>>endobj\n%%EOF"u8.ToArray());
        // A program saved under a .pdf name; its kind is expected to be Executable, with GT-001.
        Write("Rechnung.pdf", PeStub());
        // A link that starts a shell with a hidden window and encoded arguments, expected to give
        // GL-001.
        Write("Angebot.lnk", Lnk("powershell.exe", "-w hidden -enc SQBFAFgAIAAoAE4AZQB3AC0ATwBiAGoAZQBjAHQAKQA="));
        Write("Rechnung_Dezember.eml", Encoding.ASCII.GetBytes(ContentTests.SampleMail()));
        // Plain text, expected to be skipped and left out of Items.
        Write("Notiz.txt", "Einkaufsliste: Brot, Milch\n"u8.ToArray());
        var progress = new List<ScanProgress>();
        // The assertions below expect this scanner to be unavailable in the test environment, with
        // code AMSI_UNAVAILABLE.
        using var amsi = new AmsiScanner("BribeRio Guard");

        var report = Run(amsi, progress: new Sync(progress), pause: new PauseGate(), ct: new CancellationTokenSource().Token);

        Assert.Equal(ScanState.Completed, report.State);
        Assert.False(report.Provider.Available);
        Assert.Equal("AMSI_UNAVAILABLE", report.Provider.Code);
        Assert.Contains("PROVIDER_UNAVAILABLE", report.Limits);
        Assert.Equal(ScanPhase.Finishing, progress[^1].Phase);
        // Five files are done, and that count includes the skipped text file.
        Assert.Equal(5, progress[^1].FilesDone);

        var pdf = Item(report, "Formular.pdf");
        Assert.Equal(ItemOutcome.Suspicious, pdf.Outcome);
        Assert.Contains("GP-002", Rules(pdf));
        // Nothing was asked of an antivirus, so no file is fully covered.
        Assert.Contains(pdf.Unchecked, u => u.Reason == UncheckedReason.ProviderUnavailable && u.Detail == "AMSI_UNAVAILABLE");

        var program = Item(report, "Rechnung.pdf");
        Assert.Equal(FileKind.Executable, program.Kind);
        Assert.Contains("GT-001", Rules(program));
        // The signature is reported as not checked, with code WINTRUST_UNAVAILABLE.
        Assert.Equal(new SignatureInfo(SignatureState.NotChecked, null, false, "WINTRUST_UNAVAILABLE"), program.Signature);

        var lnk = Item(report, "Angebot.lnk");
        Assert.Contains("GL-001", Rules(lnk));

        // The mail names the password of its ZIP; the script inside is opened with it.
        var mail = Item(report, "Rechnung_Dezember.eml");
        Assert.Contains("GM-002", Rules(mail));
        // An inner path joins each container and entry with ›, here the ZIP in the mail and then
        // the script in the ZIP.
        var script = Item(report, "Rechnung_Dezember.eml", "Rechnung_Dezember.zip › Rechnung-2026-12.js");
        Assert.True(script.OpenedWithMailPassword);
        Assert.Equal(FileKind.Script, script.Kind);
        // The script counts as from the internet, though it never stood on disk with a zone mark
        // of its own.
        Assert.True(script.Zone!.FromInternet);

        Assert.DoesNotContain(report.Items, i => Path.GetFileName(i.Path) == "Notiz.txt");
        // The total covers all five files: four are Suspicious and the text file is Skipped.
        Assert.Equal(5, report.Counts.Total);
        Assert.Equal(4, report.Counts.Suspicious);
        Assert.Equal(1, report.Counts.Skipped);
    }

    [Fact]
    public void Run_ReadsTheZoneIdentifierAsFromTheInternet()
    {
        var path = Write("Lieferschein.js", "var a = 1;"u8.ToArray());
        // Zone 3 with a host URL is written as the file's Zone.Identifier stream.
        MarkOfTheWeb.Write(path, new ZoneInfo(3, "https://download.beispiel.invalid/Lieferschein.js", null));

        var item = Item(Run(new TestScanner(false)), "Lieferschein.js");

        Assert.Equal(3, item.Zone!.ZoneId);
        var finding = Assert.Single(item.Findings);
        Assert.Equal("GW-001", finding.RuleId);
        // The evidence detail holds the zone number and the host only, not the full URL.
        Assert.Equal("3 download.beispiel.invalid", Assert.Single(finding.Evidence).Detail);
    }

    [Fact]
    public void Run_ProviderDetection_GivesGA001WithDefenderNameAndKnownFamily()
    {
        var path = Write("Rechnung.js", "var a = 1;"u8.ToArray());
        // MpCmdRun output as DefenderNames.Lookup hands it to Parse: a family of the catalog and one that is not.
        var output = $"Threat                  : Trojan:Win32/Emotet.A!ml\r\nResources               : 1 total\r\n    file                : {path}\r\n" +
                     $"Threat                  : Trojan:Win32/Wacatac.B!ml\r\n    file                : {path}\r\n";

        // The threatNames callback ignores the path it gets and always returns the names parsed
        // from the fixed output.
        var report = Run(new TestScanner(true), _ => DefenderNames.Parse(output));

        Assert.True(report.Provider.Available);
        Assert.DoesNotContain("PROVIDER_UNAVAILABLE", report.Limits);
        Assert.Equal(1, report.Counts.Detected);
        var item = Item(report, "Rechnung.js");
        Assert.Equal(ItemOutcome.Detected, item.Outcome);
        Assert.Equal(Coverage.Full, item.Coverage);
        var finding = item.Findings.Single(f => f.RuleId == "GA-001");
        // The order is the provider hit, then each threat name in output order, with KNOWN_FAMILY
        // right after the name whose family is in the catalog; the second name gets no family
        // line.
        Assert.Equal(new[] { "AMSI_DETECTED", "THREAT_NAME", "KNOWN_FAMILY", "THREAT_NAME" },
            finding.Evidence.Select(e => e.Code));
        // The family detail starts with the name and the catalog id in parentheses.
        Assert.StartsWith("Emotet (S0367): ", finding.Evidence.Single(e => e.Code == "KNOWN_FAMILY").Detail);
    }

    [Fact]
    public void Run_CancelledWhilePaused_IsCancelledWithFilesNotReached()
    {
        foreach (var name in new[] { "a.js", "b.js", "c.js" }) { Write(name, "var a = 1;"u8.ToArray()); }
        var pause = new PauseGate();
        // The gate is paused before Run starts, so no file is reached; only the 300 ms token
        // timeout ends the wait.
        pause.Pause();
        using var cts = new CancellationTokenSource(TimeSpan.FromMilliseconds(300));

        var report = Run(new TestScanner(false), pause: pause, ct: cts.Token);

        Assert.Equal(ScanState.Cancelled, report.State);
        // All three files count as not reached and none go into Counts, yet FinishedUtc is still
        // set.
        Assert.Equal(3, report.NotReached);
        Assert.Equal(0, report.Counts.Total);
        Assert.NotNull(report.FinishedUtc);
    }

    [Fact]
    public void Run_DamagedZipAboveTheContentLimit_IsDamagedAndTheScanGoesOn()
    {
        // A ZIP local-header signature followed by zeros, 304 bytes in all, which is above the
        // 100-byte MaxContentBytes; it is expected as Damaged, and the scan still completes.
        Write("Archiv.zip", [.. "PK\x03\x04"u8, .. new byte[300]]);
        Write("b.js", "var a = 1;"u8.ToArray());

        var report = Run(new TestScanner(false), limits: new ScanLimits { MaxContentBytes = 100 });

        Assert.Equal(ScanState.Completed, report.State);
        Assert.Contains(Item(report, "Archiv.zip").Unchecked, u => u.Reason == UncheckedReason.Damaged);
    }

    [Fact]
    public void Run_ContainedPartsBeyondTheItemCap_MarkTheReportTruncated()
    {
        // The archive and its two scripts, with every part detected, give more items than
        // MaxReportItems of 2, so Items stops at 2 and the report lists REPORT_TRUNCATED.
        using (var zip = new System.IO.Compression.ZipArchive(File.Create(Path.Combine(_dir, "Paket.zip")), System.IO.Compression.ZipArchiveMode.Create))
            foreach (var name in new[] { "a.js", "b.js" })
                using (var w = new StreamWriter(zip.CreateEntry(name).Open())) { w.Write("var a = 1;"); }

        var report = Run(new TestScanner(true), limits: new ScanLimits { MaxReportItems = 2 });

        Assert.Equal(2, report.Items.Count);
        Assert.Contains("REPORT_TRUNCATED", report.Limits);
    }

    /// <summary>
    /// The family is the text after the slash, up to the first dot, ! or #; nothing after the
    /// slash, or no type:platform/ prefix at all, gives null.
    /// </summary>
    [Theory]
    [InlineData("Trojan:Win32/Emotet.A!ml", "Emotet")]
    [InlineData("TrojanDownloader:O97M/Qakbot.PE!MTB", "Qakbot")]
    [InlineData("Backdoor:Win64/CobaltStrike", "CobaltStrike")]
    [InlineData("Ransom:Win32/WannaCrypt#MTB", "WannaCrypt")]
    [InlineData("Trojan:Win32/", null)]
    [InlineData("Emotet", null)]
    public void FamilyFromThreatName_TakesTheFamilyPartOfADefenderName(string threat, string? family) =>
        Assert.Equal(family, MalwareCatalog.FamilyFromThreatName(threat));

    /// <summary>
    /// The lowercase alias qbot is found; a name that is not in the catalog and a null name both
    /// give null.
    /// </summary>
    [Theory]
    [InlineData("CobaltStrike", "S0154")]
    [InlineData("qbot", "S0650")]
    [InlineData("WannaCrypt", "S0366")]
    [InlineData("Wacatac", null)]
    [InlineData(null, null)]
    public void Find_MatchesNamesAndAliasesIgnoringCaseAndSpaces(string? family, string? id) =>
        Assert.Equal(id, MalwareCatalog.Default.Find(family)?.Id);

    [Fact]
    public void Quick_TakesExistingFoldersAndAutostartProgramsOnce()
    {
        var program = Write("helper.exe", PeStub());
        AutostartEntry Entry(string? file) => new() { Id = "RunKey|HKCU|" + file, FilePath = file };

        // The program is listed twice, plus a missing file and a null path: the program appears
        // once, the other two drop out, and the temp folder is among the targets.
        var targets = ScanTargets.Quick([Entry(program), Entry(program), Entry(Path.Combine(_dir, "gone.exe")), Entry(null)]);

        Assert.Contains(Path.GetTempPath(), targets);
        Assert.Single(targets, program);
        Assert.All(targets, t => Assert.True(Directory.Exists(t) || File.Exists(t)));
        // No two targets differ only by case.
        Assert.Equal(targets.Count, targets.Distinct(StringComparer.OrdinalIgnoreCase).Count());
    }

    /// <summary>A content provider that answers as an antivirus would.</summary>
    private sealed class TestScanner(bool detect) : IContentScanner
    {
        public bool Available => true;
        public IReadOnlyList<string> ProviderNames => ["Test Antivirus"];
        public ProviderResult Scan(ReadOnlySpan<byte> content, string contentName) =>
            detect ? new ProviderResult(ProviderVerdict.Detected, 32768) : new ProviderResult(ProviderVerdict.NotDetected, 1);
        public void Dispose() { }
    }

    /// <summary>Progress that records on the scan thread (Progress&lt;T&gt; would post later).</summary>
    private sealed class Sync(List<ScanProgress> list) : IProgress<ScanProgress>
    {
        public void Report(ScanProgress value) => list.Add(value);
    }

    // ---- sample files as App/Screenshots.cs builds them ----------------------

    /// <summary>"MZ", the header offset 128 at byte 60 and "PE\0\0" at 128.</summary>
    private static byte[] PeStub()
    {
        var b = new byte[1024];
        b[0] = (byte)'M';
        b[1] = (byte)'Z';
        // The four-byte value 128 at offset 60 points to where the PE signature is written next.
        BitConverter.GetBytes(128).CopyTo(b, 60);
        "PE\0\0"u8.CopyTo(b.AsSpan(128));
        return b;
    }

    /// <summary>A shell link with an ID list holding the target and a command-line argument string.</summary>
    private static byte[] Lnk(string target, string arguments)
    {
        using var ms = new MemoryStream();
        using var w = new BinaryWriter(ms);
        w.Write(0x0000004Cu);
        w.Write(new Guid("00021401-0000-0000-C000-000000000046").ToByteArray());
        w.Write(0xA2u);
        w.Write(0x20u);
        w.Write(new byte[24]);
        w.Write(0u); w.Write(0); w.Write(1u); w.Write((ushort)0); w.Write((ushort)0); w.Write(0u); w.Write(0u);
        var id = new byte[17];
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(id, 17);
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(id.AsSpan(4), 3);
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(id.AsSpan(12), 16);
        var atomic = Encoding.Latin1.GetBytes(target + "\0");
        // header is the 28-byte fixed part plus the 17-byte block, and bodyStart is where the
        // target bytes end. For "powershell.exe", 14 characters plus the NUL make 15 bytes, so
        // header is 45, bodyStart is 60 and the first size field is 61, which also counts the zero
        // byte written after the target.
        int header = 28 + id.Length, bodyStart = header + atomic.Length;
        w.Write((uint)(bodyStart + 1)); w.Write(28u); w.Write(1u); w.Write(28u); w.Write((uint)header);
        w.Write(0u); w.Write((uint)bodyStart);
        w.Write(id); w.Write(atomic); w.Write((byte)0);
        // The argument string is a count of UTF-16 characters followed by those characters at two
        // bytes each, so Length is the right count.
        w.Write((ushort)arguments.Length);
        w.Write(Encoding.Unicode.GetBytes(arguments));
        w.Write(0u);
        // Flush before ToArray, so every byte written is in the stream.
        w.Flush();
        return ms.ToArray();
    }
}
