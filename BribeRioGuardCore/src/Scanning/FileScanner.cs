using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using BribeRio.Guard.Core.Content;
using BribeRio.Guard.Core.Knowledge;
using BribeRio.Guard.Core.Model;
using BribeRio.Guard.Core.Providers;
using BribeRio.Guard.Core.Rules;
using BribeRio.Guard.Core.Trust;

namespace BribeRio.Guard.Core.Scanning;

/// <summary>
/// The scan process. Enumeration and item handling: exclusion before any I/O,
/// live <c>Exists</c>/attribute checks (an item that disappeared or turned into a cloud
/// reference becomes NotChecked, never Clean), reparse points not followed, per-folder
/// errors explained rather than fatal, container limits on time, entry count, unpacked size
/// and compression ratio, and decryption through MailInspector's password set with the
/// resulting item scanned exactly like loose content and marked as opened by a password.
///
/// Enumeration order is deterministic: entries are sorted by name within each folder and the
/// root list order is preserved, which makes `Roots` plus the report list reproducible.
///
/// Detection authority lives in <see cref="ScanProvider"/>; this class only decides what is
/// ordinary, what must be contained (archives, OOXML parts, encrypted containers) and what
/// to show.
/// </summary>
public sealed class FileScanner
{
    private readonly IContentScanner _provider;
    private readonly Func<string, SignatureInfo> _verifySignature;
    private readonly Func<string, ZoneInfo?> _readZone;
    private readonly Func<string, IReadOnlyList<ThreatName>>? _threatNames;
    private readonly Dictionary<string, ProviderResult> _providerCache = new(StringComparer.Ordinal);
    private readonly List<DocumentLink> _links = [];
    private readonly List<ScanItemResult> _downloads = [];

    public FileScanner(IContentScanner provider, Func<string, SignatureInfo>? verifySignature = null,
        Func<string, ZoneInfo?>? readZone = null,
        Func<string, IReadOnlyList<ThreatName>>? threatNames = null)
    {
        _provider = provider;
        _verifySignature = verifySignature ?? Authenticode.Verify;
        _readZone = readZone ?? MarkOfTheWeb.Read;
        _threatNames = threatNames;
    }

    /// <summary>
    /// Three components, or "0.0.0" when the assembly has no version.
    /// </summary>
    public static string GuardVersion =>
        typeof(FileScanner).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    public ScanReport Run(ScanOptions options, IProgress<ScanProgress>? progress = null,
        PauseGate? pause = null, CancellationToken ct = default)
    {
        // The roots are copied, so later changes to the options do not alter the report.
        var report = new ScanReport
        {
            Mode = options.Mode,
            Roots = [.. options.Roots],
            GuardVersion = GuardVersion,
            RulesVersion = RuleCatalog.Version,
            Provider = new ProviderInfo(_provider.Available, _provider.ProviderNames,
                _provider.Available ? null : "AMSI_UNAVAILABLE"),
        };

        // These lists serve one scan. Clearing them keeps a second Run from correlating against
        // files of the first.
        _links.Clear();
        _downloads.Clear();

        var previousPriority = Thread.CurrentThread.Priority;
        if (options.Gentle) { Thread.CurrentThread.Priority = ThreadPriority.BelowNormal; }

        var clock = Stopwatch.StartNew();
        // Starts well in the past so the first unforced Report passes the 120 ms throttle at once.
        var lastReport = -1000L;
        long filesTotal = 0, bytesTotal = 0, filesDone = 0, bytesDone = 0, reparse = 0;
        var truncated = false;
        string? current = null;

        void Report(ScanPhase phase, bool force = false)
        {
            if (progress is null) { return; }
            if (!force && clock.ElapsedMilliseconds - lastReport < 120) { return; }
            lastReport = clock.ElapsedMilliseconds;
            // Files can appear between the counting pass and the scanning pass, so the totals are
            // raised to at least the done counts and the fraction shown never exceeds 1.
            progress.Report(new ScanProgress(phase, filesDone, Math.Max(filesTotal, filesDone),
                bytesDone, Math.Max(bytesTotal, bytesDone), current, report.Counts.Clone(),
                pause?.IsPaused ?? false));
        }

        void FolderError(string dir, UncheckedReason reason) =>
            Add(report, options, new ScanItemResult
            {
                Path = dir,
                Outcome = ItemOutcome.Unchecked,
                Unchecked = { new UncheckedPart(reason, "") },
            });

        try
        {
            // Counting pass: cheap, and it lets the bar reach 100% on the scan pass.
            foreach (var fi in Enumerate(options, ct))
            {
                filesTotal++;
                bytesTotal += fi.Length;
                // Every 256 files, and still subject to the throttle.
                if ((filesTotal & 0xFF) == 0) { Report(ScanPhase.Counting); }
            }
            Report(ScanPhase.Counting, force: true);

            // Only this second pass passes the callbacks, so an unreadable folder or a skipped
            // reparse directory is recorded once, not once per pass.
            foreach (var fi in Enumerate(options, ct, FolderError, () => reparse++))
            {
                pause?.Wait(ct);
                ct.ThrowIfCancellationRequested();
                current = fi.FullName;
                Report(ScanPhase.Scanning);
                var results = ScanFile(fi, options, ct);
                // Only the file's own result, always at index 0, is counted; contained parts can
                // reach Items below but are not counted.
                report.Counts.Add(results[0]);
                // Uses the enumerated length, which can differ from what ScanFile read.
                report.Counts.Bytes += fi.Length;
                foreach (var r in results)
                {
                    if (r.Effective is not (ItemOutcome.NoFinding or ItemOutcome.Skipped))
                    {
                        if (report.Items.Count < options.Limits.MaxReportItems) { report.Items.Add(r); }
                        else { truncated = true; }
                    }
                }
                filesDone++;
                bytesDone += fi.Length;
            }

            Correlate(report, options);
            report.State = ScanState.Completed;
        }
        catch (OperationCanceledException)
        {
            report.State = ScanState.Cancelled;
            // Files the counting pass saw that the scan never reached. This is zero when more
            // files were scanned than counted.
            report.NotReached = Math.Max(0, filesTotal - filesDone);
        }
        finally
        {
            // The priority belongs to the calling thread, which outlives this scan, so it is
            // restored on cancellation and failure too.
            if (options.Gentle) { Thread.CurrentThread.Priority = previousPriority; }
        }

        // Limits are written on every exit path, cancellation included, so a partial report still
        // states what was not followed or read.
        if (reparse > 0) { report.Limits.Add($"REPARSE_NOT_FOLLOWED:{reparse}"); }
        if (options.Scope == ScanScope.RiskFormats) { report.Limits.Add("SCOPE_RISK_FORMATS"); }
        report.Limits.Add($"MAX_CONTENT:{options.Limits.MaxContentBytes}");
        report.Limits.Add($"ARCHIVE_DEPTH:{options.Limits.MaxArchiveDepth}");
        if (!_provider.Available) { report.Limits.Add("PROVIDER_UNAVAILABLE"); }
        // Compares the number of counted results that would be listed against the cap. Example:
        // 1200 such results with a cap of 1000 add REPORT_TRUNCATED. Contained parts are not
        // counted, so a part left out of Items adds it too.
        if (truncated || report.Counts.Total - report.Counts.NoFinding - report.Counts.Skipped >
            options.Limits.MaxReportItems)
        {
            report.Limits.Add("REPORT_TRUNCATED");
        }

        report.FinishedUtc = DateTimeOffset.UtcNow;
        // Cleared so the final progress report names no current file.
        current = null;
        Report(ScanPhase.Finishing, force: true);
        return report;
    }

    private static void Add(ScanReport report, ScanOptions options, ScanItemResult result)
    {
        report.Counts.Add(result);
        // Every result is counted, but only one with something to show takes a slot in Items, and
        // only while the cap has room.
        if (result.Effective is ItemOutcome.NoFinding or ItemOutcome.Skipped) { return; }
        if (report.Items.Count < options.Limits.MaxReportItems) { report.Items.Add(result); }
    }

    /// <summary>
    /// Enumerates files with the exclusion list applied before any per-file I/O, following
    /// neither reparse directories nor symlinks. Folder errors and reparse points are
    /// reported through the callbacks rather than thrown, so one protected folder cannot
    /// end the scan.
    /// </summary>
    private static IEnumerable<FileInfo> Enumerate(ScanOptions options, CancellationToken ct,
        Action<string, UncheckedReason>? onFolderError = null, Action? onReparse = null)
    {
        // Exclusions are normalised once, and each tested path is normalised per test, so both
        // sides end in one backslash. Example: "C:\Data" becomes "C:\Data\", which matches
        // "C:\Data\a.txt" but not "C:\DataOld\a.txt".
        var excluded = options.Exclusions.Select(Normalize).ToList();
        bool Excluded(string path) =>
            excluded.Any(x => Normalize(path).StartsWith(x, StringComparison.OrdinalIgnoreCase));

        // Overlapping or repeated roots would otherwise yield a file twice. The set ignores case,
        // matching Windows path comparison.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var root in options.Roots)
        {
            ct.ThrowIfCancellationRequested();
            if (File.Exists(root))
            {
                // A root that is itself a file skips the folder-child checks; ScanFile's own
                // reparse and cloud tests still apply to it.
                if (Excluded(root) || !seen.Add(root)) { continue; }
                yield return new FileInfo(root);
                continue;
            }

            // A root that is neither file nor folder is reported as vanished instead of ending the
            // scan.
            if (!Directory.Exists(root)) { onFolderError?.Invoke(root, UncheckedReason.Vanished); continue; }

            // An explicit stack keeps deep trees from overflowing the call stack. A folder's files
            // are yielded before any subfolder is opened. Subfolders pushed in ascending name
            // order are popped in descending order, and the order is the same on every run.
            var pending = new Stack<string>();
            pending.Push(root);
            while (pending.Count > 0)
            {
                ct.ThrowIfCancellationRequested();
                var dir = pending.Pop();
                if (Excluded(dir)) { continue; }

                IEnumerable<FileSystemInfo> children;
                try
                {
                    // The listing is materialised with ToList inside the try because a yield
                    // return may not sit in a try block that has catch clauses; a lazy listing
                    // would throw its access errors later, outside these handlers.
                    // IgnoreInaccessible is off so a protected folder raises and is reported, and
                    // AttributesToSkip is None so hidden and system entries are scanned too.
                    children = new DirectoryInfo(dir)
                        .EnumerateFileSystemInfos("*", new EnumerationOptions
                        {
                            IgnoreInaccessible = false,
                            RecurseSubdirectories = false,
                            AttributesToSkip = FileAttributes.None,
                            ReturnSpecialDirectories = false,
                        })
                        .ToList();
                }
                catch (UnauthorizedAccessException) { onFolderError?.Invoke(dir, UncheckedReason.FolderUnreadable); continue; }
                catch (DirectoryNotFoundException) { onFolderError?.Invoke(dir, UncheckedReason.Vanished); continue; }
                catch (IOException) { onFolderError?.Invoke(dir, UncheckedReason.FolderUnreadable); continue; }

                foreach (var child in children.OrderBy(c => c.Name, StringComparer.OrdinalIgnoreCase))
                {
                    if (child is DirectoryInfo d)
                    {
                        // Reparse directories (junctions, symlinks, mount points) are counted, not
                        // entered, which also keeps a link back to an ancestor from looping.
                        if ((d.Attributes & FileAttributes.ReparsePoint) != 0) { onReparse?.Invoke(); continue; }
                        pending.Push(d.FullName);
                        continue;
                    }

                    // Entries that are neither folders nor files are ignored, and a file reached
                    // through two roots is yielded once.
                    if (child is not FileInfo f || Excluded(f.FullName) || !seen.Add(f.FullName)) { continue; }
                    yield return f;
                }
            }
        }
    }

    /// <summary>
    /// GetFullPath resolves relative input against the current directory. The forced trailing
    /// separator makes prefix tests stop at folder boundaries: "C:\Data" and "C:\Data\" both become
    /// "C:\Data\".
    /// </summary>
    private static string Normalize(string path) =>
        Path.GetFullPath(path).TrimEnd('\\') + "\\";

    /// <summary>
    /// Folders where installed software lives; items below them are marked as installed
    /// for the rules.
    /// </summary>
    private static readonly string[] InstalledRoots = new[]
    {
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
        Environment.GetFolderPath(Environment.SpecialFolder.Windows),
    }
        .Where(p => p.Length > 0).Select(p => p.TrimEnd('\\') + "\\")
        .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();

    private static readonly HashSet<string> LaunchableExtensions = new(StringComparer.OrdinalIgnoreCase)
    { ".exe", ".msi", ".scr", ".com", ".pif", ".msix", ".appx" };

    /// <summary>
    /// Sites that document links legitimately point at from every part of the web. A link
    /// to one of these identifies nothing about where a download came from, so the
    /// correlation ignores them rather than flagging every page that links to a product.
    /// </summary>
    private static readonly string[] SharedHosts =
    [
        "google.com", "googleusercontent.com", "dropbox.com", "dropboxusercontent.com",
        "microsoft.com", "live.com", "sharepoint.com", "1drv.ms",
        "github.com", "githubusercontent.com", "amazonaws.com", "cloudfront.net",
        "windows.net", "wetransfer.com", "box.com", "mega.nz",
        "discordapp.com", "discordapp.net", "discord.com", "icloud.com", "apple.com",
        "akamaized.net", "azureedge.net",
    ];

    /// <summary>
    /// Scans one file. Returns the item's own result plus contained children (archive
    /// parts), because a child can be the more dangerous sighting.
    /// </summary>
    public IReadOnlyList<ScanItemResult> ScanFile(FileInfo file, ScanOptions options,
        CancellationToken ct = default)
    {
        var results = new List<ScanItemResult>();
        var item = new ScanItemResult { Path = file.FullName };
        results.Add(item);

        try
        {
            // FileInfo caches what enumeration saw. Refresh reads the live state, so a file
            // deleted or dehydrated since then is caught here.
            file.Refresh();
            if (!file.Exists)
            {
                return Unchecked(item, UncheckedReason.Vanished, results, "");
            }

            item.Size = file.Length;
            item.LastWriteUtc = file.LastWriteTimeUtc;
            var attributes = file.Attributes;
            // Opening a file with these attributes would recall its data from remote storage, so
            // it is reported as CloudOnly without being opened.
            if ((attributes & FileAttributes.Offline) != 0 ||
                (attributes & (FileAttributes)0x40000) != 0 || // RECALL_ON_OPEN
                (attributes & (FileAttributes)0x400000) != 0)  // RECALL_ON_DATA_ACCESS
            {
                return Unchecked(item, UncheckedReason.CloudOnly, results, "");
            }
            if ((attributes & FileAttributes.ReparsePoint) != 0)
            {
                return Unchecked(item, UncheckedReason.ReparsePoint, results, "");
            }

            // ReadWrite and Delete sharing let the scan open files other programs hold open, and
            // it does not stop them from being renamed or deleted meanwhile. A buffer size of 1
            // turns off FileStream's own buffering, because reads go straight into the scan
            // buffers.
            using var stream = new FileStream(file.FullName, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete, 1, FileOptions.SequentialScan);
            var fileLength = stream.Length;
            // The open handle's length replaces the enumerated one, because it is the length
            // actually read below.
            item.Size = fileLength;

            // At most 64 KiB, so the int cast cannot overflow. If the file shrinks after opening,
            // ReadExactly throws EndOfStreamException, an IOException that ends in the IOException
            // handlers below.
            var head = new byte[(int)Math.Min(fileLength, 65536)];
            stream.ReadExactly(head);
            item.Kind = FileSniffer.Detect(head, file.Name);
            item.Zone = _readZone(file.FullName);

            // Empty files stay out of the metadata-only path, so they still get a hash and a
            // checked state.
            var lowRiskContent = FileSniffer.IsLowRiskKind(item.Kind) && item.Kind != FileKind.Empty;
            if (options.Scope == ScanScope.RiskFormats && lowRiskContent)
            {
                // RiskFormats never reads or hashes ordinary content.
                var metadataFindings = Classifier.Evaluate(Context(item, file.Name, null), []);
                item.Findings.AddRange(metadataFindings);
                // With no findings the item becomes Skipped, which Run neither lists nor reports
                // as a finding.
                item.Outcome = metadataFindings.Count > 0
                    ? Classifier.Outcome(metadataFindings, Coverage.None)
                    : ItemOutcome.Skipped;
                item.Coverage = Coverage.None;
                return results;
            }

            // Signatures are checked only for program and installer kinds and for scripts whose
            // extension starts with ".ps". Every other item keeps a null Signature, and the brand
            // rule in AddIdentityEvidence then adds nothing.
            if (options.CheckSignatures &&
                (item.Kind is FileKind.Executable or FileKind.Msi or FileKind.Cab ||
                 (item.Kind == FileKind.Script &&
                  Path.GetExtension(file.Name).StartsWith(".ps", StringComparison.OrdinalIgnoreCase))))
            {
                item.Signature = _verifySignature(file.FullName);
            }

            // Executables and installers: record what the file says about itself.
            var evidence = new List<Evidence>();
            if (item.Kind is FileKind.Executable or FileKind.Msi)
            {
                AddIdentityEvidence(file, item, evidence);
            }

            ProviderResult? provider = null;
            // An empty file has nothing to send to the provider, so it counts as checked without a
            // call.
            if (fileLength == 0)
            {
                item.Sha256 = Convert.ToHexString(SHA256.HashData(ReadOnlySpan<byte>.Empty));
                item.ProviderChecked = true;
            }
            else if (fileLength <= options.Limits.MaxContentBytes)
            {
                // The content is read once and that same buffer is assessed: scanning a
                // second copy of it opens a window for an attacker to change a file that
                // has already been judged clean.
                var content = new byte[fileLength];
                // The head already holds the first bytes and the stream is positioned just after
                // them, so only the rest is read.
                head.CopyTo(content, 0);
                if (fileLength > head.Length)
                {
                    stream.ReadExactly(content, head.Length, (int)(fileLength - head.Length));
                }
                item.Sha256 = Convert.ToHexString(SHA256.HashData(content));
                provider = ScanProvider(content, file.FullName, item.Sha256, item);
                InspectContent(item, content, evidence, results, options, 0,
                    new ArchiveBudget(options.Limits), null, ct);
            }
            else
            {
                // The head read moved the position, so hashing restarts from the beginning. The
                // file is hashed by streaming and never sent to the provider, so at best it
                // reaches Partial coverage.
                stream.Position = 0;
                item.Sha256 = Convert.ToHexString(SHA256.HashData(stream));
                item.Unchecked.Add(new UncheckedPart(UncheckedReason.TooLarge, "MAX_CONTENT"));

                // A large zip is read straight from the file stream with no raw buffer, so
                // encrypted entries in it are never decrypted: InspectZip needs the raw bytes for
                // that.
                if (item.Kind == FileKind.Zip)
                {
                    stream.Position = 0;
                    try
                    {
                        InspectZip(item, stream, null, evidence, results, options, 0,
                            new ArchiveBudget(options.Limits), null, ct);
                    }
                    catch (InvalidDataException ex)
                    {
                        // A damaged archive is Damaged, as InspectContent reports it for smaller files.
                        item.Unchecked.Add(new UncheckedPart(UncheckedReason.Damaged, $"{item.Kind}:{ex.Message}"));
                    }
                }
            }

            // If size or write time differ from what was read, the verdict may not describe the
            // current file, and the Changed part keeps it from being Complete. A file deleted in
            // the meantime is not marked here.
            file.Refresh();
            if (file.Exists &&
                (file.Length != fileLength ||
                 file.LastWriteTimeUtc != item.LastWriteUtc))
            {
                item.Unchecked.Add(new UncheckedPart(UncheckedReason.Changed, ""));
            }

            Finish(item, Context(item, file.Name, provider), evidence);
            if (results.Count > 1)
            {
                // The worst contained outcome by Rank, kept beside the file's own outcome.
                item.ContainedOutcome = results.Skip(1).Select(r => r.Outcome).MaxBy(ScanItemResult.Rank);
            }
            // Only top-level files become candidates for download correlation.
            RememberDownload(item);
            AddThreatNames(file.FullName, results);
        }
        catch (OperationCanceledException) { throw; }
        catch (UnauthorizedAccessException)
        {
            return Unchecked(item, UncheckedReason.AccessDenied, results, "");
        }
        catch (FileNotFoundException)
        {
            // FileNotFoundException and DirectoryNotFoundException derive from IOException, so
            // their handlers must stay above the IOException filters.
            return Unchecked(item, UncheckedReason.Vanished, results, "");
        }
        catch (DirectoryNotFoundException)
        {
            return Unchecked(item, UncheckedReason.Vanished, results, "");
        }
        catch (IOException ex) when ((ex.HResult & 0xFFFF) is 225 or 226)
        {
            // The security product blocked the read: that is itself an answer, recorded as
            // a detection rather than left as an unchecked part beside a clean verdict.
            item.Findings.Add(Classifier.Make("GA-003", $"{item.Path}|{item.Sha256}",
                [new Evidence("av", "AV_BLOCKED_READ", $"0x{ex.HResult:X8}")]));
            // The blocked read counts as an answer. The AV_BLOCKED part still holds coverage at
            // Partial.
            item.ProviderChecked = true;
            item.Unchecked.Add(new UncheckedPart(UncheckedReason.AccessDenied, "AV_BLOCKED"));
            item.Coverage = Coverage.Partial;
            item.Outcome = ItemOutcome.Detected;
            AddThreatNames(file.FullName, results);
            return results;
        }
        catch (IOException ex) when ((ex.HResult & 0xFFFF) is 32 or 33)
        {
            return Unchecked(item, UncheckedReason.Locked, results, "");
        }
        catch (IOException ex)
        {
            // Any other I/O failure becomes Damaged, with its HResult kept in the detail.
            return Unchecked(item, UncheckedReason.Damaged, results, $"IO_0x{ex.HResult:X8}");
        }

        return results;
    }

    private static IReadOnlyList<ScanItemResult> Unchecked(ScanItemResult item,
        UncheckedReason reason, List<ScanItemResult> results, string detail = "")
    {
        // Parts already added to results stay there; only the item itself becomes Unchecked with
        // no coverage.
        item.Unchecked.Add(new UncheckedPart(reason, detail));
        item.Coverage = Coverage.None;
        item.Outcome = ItemOutcome.Unchecked;
        return results;
    }

    private static ItemContext Context(ScanItemResult item, string name, ProviderResult? provider,
        bool inArchive = false) => new(name, item.Kind, item.Zone, item.Signature, provider, inArchive,
            $"{item.Path}|{item.InnerPath}|{item.Sha256}", IsInstalled(item.Path));

    /// <summary>
    /// The roots end in a separator, so a folder whose name merely begins with a root's name does
    /// not match. Contained parts test the outer file's path, so parts of an archive under an
    /// installed root count as installed too.
    /// </summary>
    private static bool IsInstalled(string path)
    {
        foreach (var root in InstalledRoots)
        {
            if (path.StartsWith(root, StringComparison.OrdinalIgnoreCase)) { return true; }
        }
        return false;
    }

    private void Finish(ScanItemResult item, ItemContext ctx, List<Evidence> evidence)
    {
        item.Findings.AddRange(Classifier.Evaluate(ctx, evidence));
        // Full needs a provider answer and no unchecked part at all. Anything learned short of
        // that, whether an answer, evidence or only a hash, gives Partial. Example: a file over
        // MaxContentBytes has a hash and TooLarge, so it is Partial.
        item.Coverage = item.ProviderChecked && item.Unchecked.Count == 0
            ? Coverage.Full
            : item.ProviderChecked || evidence.Count > 0 || item.Sha256 is not null
                ? Coverage.Partial
                : Coverage.None;
        item.Outcome = Classifier.Outcome(item.Findings, item.Coverage);
    }

    /// <summary>
    /// Asks the provider about content already in memory and records the answer. Because
    /// the caller holds the same buffer that was hashed, there is no second read for an
    /// attacker to race; the per-scan cache additionally guarantees that one hash always
    /// gets one answer.
    /// </summary>
    private ProviderResult ScanProvider(byte[] content, string contentName, string sha256, ScanItemResult item)
    {
        // The cache lives as long as the instance. Repeated Run calls, and identical content in
        // several files or archive entries, share one provider call per hash.
        if (!_providerCache.TryGetValue(sha256, out var provider))
        {
            provider = _provider.Scan(content, contentName);

            // Only a confirmed answer is kept: availability and failures are transient and
            // must be asked again rather than pinned for the whole scan.
            if (provider.Verdict is ProviderVerdict.NotDetected or ProviderVerdict.Detected
                or ProviderVerdict.BlockedByAdmin)
            {
                _providerCache[sha256] = provider;
            }
        }

        switch (provider.Verdict)
        {
            case ProviderVerdict.NotDetected:
            case ProviderVerdict.Detected:
            case ProviderVerdict.BlockedByAdmin:
                // Admin-blocked content counts as checked, like a definite answer.
                item.ProviderChecked = true;
                break;
            case ProviderVerdict.Unavailable:
                item.Unchecked.Add(new UncheckedPart(UncheckedReason.ProviderUnavailable,
                    provider.Code ?? ""));
                break;
            default:
                item.Unchecked.Add(new UncheckedPart(UncheckedReason.ProviderFailed,
                    provider.Code ?? ""));
                break;
        }

        return provider;
    }

    /// <summary>
    /// When the product detected something, its own name for it is put on the finding of
    /// the matching line, turning an honest "Detected" into an actionable name. Pairing is
    /// by the leaf of the provider's resource against result names; a named path that no
    /// result carries is simply ignored. The name is evidence only, so it never alters the
    /// verdict.
    /// </summary>
    private void AddThreatNames(string path, List<ScanItemResult> results)
    {
        if (_threatNames is null) { return; }
        // Names go only on results that already carry the provider detection or the blocked-read
        // finding.
        var own = results.Where(r => r.Findings.Any(f =>
            f.RuleId is "GA-001" or "GA-003")).ToList();
        if (own.Count == 0) { return; }

        IReadOnlyList<ThreatName> names;
        try { names = _threatNames(path); }
        catch (Exception ex) when (ex is not OperationCanceledException) { return; }

        foreach (var name in names)
        {
            // Example: "C:\x\a.zip->docs/b.exe" gives "docs/b.exe", whose leaf below is "b.exe".
            var marker = name.Resource.Split("->")[^1].Trim(); // innermost frame for direct paths
            if (marker.StartsWith('('))                        // formatted bounce frame
            {
                var close = marker.IndexOf(')');
                if (close > 0) { marker = marker[(close + 1)..]; }
            }
            var leaf = marker.Replace('\\', '/').Split('/')[^1];
            var item = own.FirstOrDefault(r => r.DisplayName.Equals(leaf, StringComparison.OrdinalIgnoreCase));
            if (item is null)
            {
                // A resource without "->" names the file itself, so it goes to the outer result.
                // Otherwise a lone candidate takes the name.
                item = !name.Resource.Contains("->", StringComparison.Ordinal)
                    ? own.FirstOrDefault(r => r.InnerPath is null)
                    : null;
                item ??= own.Count == 1 ? own[0] : null;
            }
            if (item is null) { continue; }

            // The index is always found, because own was filtered on the same rule ids.
            var index = item.Findings.FindIndex(f =>
                f.RuleId is "GA-001" or "GA-003");
            var finding = item.Findings[index];
            // A threat reported twice is added once.
            if (finding.Evidence.Any(e => e.Code == "THREAT_NAME" && e.Detail == name.Threat)) { continue; }

            var evidence = new List<Evidence> { new("defender", "THREAT_NAME", name.Threat) };
            // A threat name that matches a known family adds that family's description.
            if (MalwareCatalog.Default.Find(MalwareCatalog.FamilyFromThreatName(name.Threat)) is { } known)
            {
                evidence.Add(new Evidence("katalog", "KNOWN_FAMILY", MalwareCatalog.Describe(known)));
            }
            // Every field except Evidence is copied unchanged, so severity and confidence, and
            // with them the verdict, stay as they were.
            item.Findings[index] = new Finding
            {
                RuleId = finding.RuleId,
                RuleVersion = finding.RuleVersion,
                Kind = finding.Kind,
                Severity = finding.Severity,
                Confidence = finding.Confidence,
                Evidence = [.. finding.Evidence, .. evidence],
                Id = finding.Id,
            };
        }
    }

    /// <summary>
    /// What an executable says about itself, recorded as evidence for the product-claim
    /// rules.
    /// </summary>
    private static void AddIdentityEvidence(FileInfo file, ScanItemResult item, List<Evidence> evidence)
    {
        // Only files with a launchable extension are described, even when the content is a
        // program.
        if (!LaunchableExtensions.Contains(Path.GetExtension(file.Name))) { return; }

        string? company = null, product = null, description = null, original = null;
        // Version resources are read only for executables. For MSI files only the signer and the
        // file name feed the match.
        if (item.Kind == FileKind.Executable)
        {
            try
            {
                var info = FileVersionInfo.GetVersionInfo(file.FullName);
                company = info.CompanyName;
                product = info.ProductName;
                description = info.FileDescription;
                original = info.OriginalFilename;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { }
        }

        var remoteTool = RemoteAdmin.Match(item.Signature?.Signer, company, product, description, original, file.Name);
        if (remoteTool is not null)
        {
            evidence.Add(new Evidence("pe", "RMM_PRODUCT", remoteTool));
            // A file name that does not mention the tool but carries a document pretext
            // is noted as well.
            if (!RemoteAdmin.NameMentionsProduct(file.Name) &&
                RemoteAdmin.DocumentPretext(file.Name) is { } pretext)
            {
                evidence.Add(new Evidence("name", "NAME_PRETEXT", pretext));
            }
        }

        // A signature result is required. With CheckSignatures off, Signature is null and no brand
        // evidence is added.
        if (RemoteAdmin.ClaimedBrand(file.Name) is { } brand &&
            item.Signature is { State: SignatureState.NotSigned or SignatureState.BadDigest
                or SignatureState.Untrusted })
        {
            evidence.Add(new Evidence("name", "NAME_BRAND_UNSIGNED", brand));
        }
    }

    private static bool CanDescend(ScanItemResult item, int depth, ArchiveBudget budget)
    {
        // Example: with MaxArchiveDepth 2, the file at depth 0 and a part at depth 1 are opened. A
        // part at depth 2 is not opened and gets ARCHIVE_DEPTH.
        if (depth < budget.Limits.MaxArchiveDepth) { return true; }
        item.Unchecked.Add(new UncheckedPart(UncheckedReason.LimitReached, "ARCHIVE_DEPTH"));
        return false;
    }

    private void InspectContent(ScanItemResult item, byte[] content, List<Evidence> evidence,
        List<ScanItemResult> results, ScanOptions options, int depth, ArchiveBudget budget,
        InnerContext? ic, CancellationToken ct)
    {
        try
        {
            switch (item.Kind)
            {
                case FileKind.OfficeOpenXml:
                {
                    // A read-only stream over the same buffer, so the file is not read a second
                    // time.
                    using var archive = new System.IO.Compression.ZipArchive(new MemoryStream(content, false),
                        System.IO.Compression.ZipArchiveMode.Read);
                    var report = OfficeInspector.InspectOoxml(archive, options.Limits.MaxContentBytes);
                    evidence.AddRange(report.Evidence);
                    item.Unchecked.AddRange(report.Unchecked);
                    break;
                }
                case FileKind.OfficeLegacy:
                {
                    var compound = new CompoundFile(content);
                    if (MsgInspector.IsMsg(compound))
                    {
                        // An Outlook message is a compound file too; it is read as mail.
                        item.Kind = FileKind.OutlookMsg;
                        // Compound files are tested for the message layout first. The kind is
                        // rewritten so the result and the rules see mail, not a document.
                        InspectMail(item, MsgInspector.Parse(compound, budget.Limits.MaxContentBytes, 500, 3),
                            evidence, results, options, depth, budget, ct);
                        break;
                    }
                    var report = OfficeInspector.InspectCompound(compound);
                    evidence.AddRange(report.Evidence);
                    item.Unchecked.AddRange(report.Unchecked);
                    break;
                }
                case FileKind.Rtf:
                {
                    var report = OfficeInspector.InspectRtf(content);
                    evidence.AddRange(report.Evidence);
                    break;
                }
                case FileKind.Pdf:
                {
                    var report = PdfInspector.Inspect(content,
                        32L * 1024 * 1024, budget.Limits.MaxContentBytes, 50);
                    evidence.AddRange(report.Evidence);
                    item.Unchecked.AddRange(report.Unchecked);
                    RememberLinks(report.Links, item);
                    // Embedded files are scanned as contained parts.
                    if (report.Embedded.Count > 0 && CanDescend(item, depth, budget))
                    {
                        foreach (var (name, data) in report.Embedded)
                        {
                            if (!NextEntry(item, budget, ct)) { break; }
                            ScanInner(item, name, data, null, item.Zone, evidence,
                                "PDF_EMBEDDED_PROGRAM", results, options, depth, budget, ic, ct);
                        }
                    }
                    break;
                }
                case FileKind.Html:
                {
                    var report = HtmlInspector.Inspect(content, DisplayName(item),
                        budget.Limits.MaxContentBytes, 5);
                    evidence.AddRange(report.Evidence);
                    RememberLinks(report.Links, item);
                    if (report.Payloads.Count > 0 && CanDescend(item, depth, budget))
                    {
                        foreach (var (name, data) in report.Payloads)
                        {
                            if (!NextEntry(item, budget, ct)) { break; }
                            ScanInner(item, name, data, null, item.Zone, evidence,
                                "HTML_PAYLOAD_PROGRAM", results, options, depth, budget, ic, ct);
                        }
                    }
                    break;
                }
                case FileKind.Mail:
                    InspectMail(item, MailInspector.Parse(content, budget.Limits.MaxContentBytes, 500, 12),
                        evidence, results, options, depth, budget, ct);
                    break;
                case FileKind.Shortcut:
                    evidence.AddRange(ShortcutInspector.Inspect(
                        ShortcutInspector.Parse(content)));
                    break;
                case FileKind.Zip:
                    if (CanDescend(item, depth, budget))
                    {
                        InspectZip(item, new MemoryStream(content, false), content, evidence,
                            results, options, depth, budget, ic, ct);
                    }
                    break;
                // This guarded case must stay above the plain DiskImage case below; images that
                // are not ISO 9660 fall through to Unsupported.
                case FileKind.DiskImage when IsoReader.IsIso9660(content):
                    if (CanDescend(item, depth, budget))
                    {
                        InspectIso(item, content, evidence, results, options, depth, budget, ic, ct);
                    }
                    break;
                case FileKind.Rar or FileKind.SevenZip or FileKind.Gzip or FileKind.Cab or FileKind.DiskImage:
                    // Formats without an in-process reader are reported as not checked.
                    item.Unchecked.Add(new UncheckedPart(UncheckedReason.Unsupported,
                        $"ARCHIVE_{item.Kind.ToString().ToUpperInvariant()}"));
                    break;
            }
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) when (ex is InvalidDataException or ArgumentException or
            IndexOutOfRangeException or OverflowException or EndOfStreamException or
            NotSupportedException or IOException or FormatException or
            System.Text.RegularExpressions.RegexMatchTimeoutException)
        {
            // Malformed data is Damaged and keeps the library's message for InvalidDataException.
            // Other listed failures are Error with only the type name. Evidence and children
            // gathered before the throw are kept.
            item.Unchecked.Add(new UncheckedPart(
                ex is InvalidDataException or EndOfStreamException
                    ? UncheckedReason.Damaged : UncheckedReason.ParserFailed,
                $"{item.Kind}:{(ex is InvalidDataException ? ex.Message : ex.GetType().Name)}"));
        }
    }

    /// <summary>
    /// One library path for every container: the entry count is a deliberate cap.
    /// Exhaustion is reported as a limit that was reached, once per container and
    /// however many entries are left over — that is what distinguishes it from clean.
    /// </summary>
    private static bool NextEntry(ScanItemResult container, ArchiveBudget budget,
        CancellationToken ct)
    {
        // Time is tested before the count, so a timed-out container reports TIME_LIMIT without
        // using up entries.
        ct.ThrowIfCancellationRequested();
        if (budget.TimeUp(container)) { return false; }
        // The budget is shared by every container inside one top-level file, so nested archives
        // draw on the same count. Once the count is over, each call still increments it and
        // returns false.
        if (++budget.Entries <= budget.Limits.MaxArchiveEntries) { return true; }
        if (container.Unchecked.All(u => u.Detail != "ARCHIVE_ENTRIES"))
        {
            container.Unchecked.Add(new UncheckedPart(UncheckedReason.LimitReached, "ARCHIVE_ENTRIES"));
        }
        return false;
    }

    private (ScanItemResult Result, List<Evidence> Evidence) ScanInner(ScanItemResult container,
        string name, byte[] data, DateTimeOffset? lastWrite, ZoneInfo? zone, List<Evidence> containerEvidence,
        string programCode, List<ScanItemResult> results, ScanOptions options, int depth,
        ArchiveBudget budget, InnerContext? ic, CancellationToken ct, IEnumerable<Evidence>? extraEvidence = null)
    {
        // " › " is the separator that IsDirectChildOf and DisplayName depend on. Example: "a.zip ›
        // b.zip › c.exe".
        var innerPath = container.InnerPath is null ? name : $"{container.InnerPath} › {name}";
        var child = new ScanItemResult
        {
            Path = container.Path,
            InnerPath = innerPath,
            Size = data.Length,
            Zone = zone,
            LastWriteUtc = lastWrite,
        };
        var evidence = new List<Evidence>(extraEvidence ?? []);

        // Rejected before being counted, so an oversized part does not use up the unpacked budget
        // its siblings need. Example: with 100 MB of budget left and a 150 MB part, the part is
        // TooLarge and 100 MB remain.
        if (data.Length > budget.Limits.MaxContentBytes ||
            budget.Unpacked + data.Length > budget.Limits.MaxArchiveUnpacked)
        {
            child.Unchecked.Add(new UncheckedPart(UncheckedReason.TooLarge, "MAX_CONTENT"));
            FinishChild(child, name, null, evidence, results);
            return (child, evidence);
        }
        budget.Unpacked += data.Length;

        child.Kind = FileSniffer.Detect(data.AsSpan(0, Math.Min(data.Length, 65536)), name);
        child.Sha256 = Convert.ToHexString(SHA256.HashData(data));

        // Program evidence goes on the container once per code, however many programs it holds.
        // The extension test also catches programs whose content was not recognised.
        if (child.Kind is FileKind.Executable or FileKind.Script or FileKind.Shortcut or FileKind.Msi ||
            FileSniffer.ExecutableExtensions.Contains(Path.GetExtension(name)))
        {
            if (containerEvidence.All(e => e.Code != programCode))
            {
                containerEvidence.Add(new Evidence(EvidenceSource(programCode), programCode, name));
            }
        }

        // RiskFormats applies to contained items too: ordinary content is judged on its
        // metadata only.
        if (options.Scope == ScanScope.RiskFormats &&
            FileSniffer.IsLowRiskKind(child.Kind) && child.Kind != FileKind.Empty)
        {
            var metadataFindings = Classifier.Evaluate(Context(child, name, null, inArchive: true), evidence);
            child.Findings.AddRange(metadataFindings);
            child.Outcome = metadataFindings.Count > 0
                ? Classifier.Outcome(metadataFindings, Coverage.None)
                : ItemOutcome.Skipped;
            // A Skipped part is not added to results at all.
            if (child.Outcome != ItemOutcome.Skipped) { results.Add(child); }
            return (child, evidence);
        }

        var provider = data.Length == 0 ? null : ScanProvider(data,
            $"{container.Path}|{innerPath}", child.Sha256, child);
        if (data.Length == 0) { child.ProviderChecked = true; }
        // Signature verification takes a file path, and this part exists only in memory, so it is
        // marked not checked instead of left null.
        if (child.Kind == FileKind.Executable) { child.Signature = new SignatureInfo(SignatureState.NotChecked, null, false, "IN_ARCHIVE"); }
        // With depth + 1, containers inside this part count one level deeper for CanDescend.
        InspectContent(child, data, evidence, results, options, depth + 1, budget, ic, ct);
        FinishChild(child, name, provider, evidence, results);
        return (child, evidence);
    }

    /// <summary>
    /// ISO parts use the ZIP code and so get the "zip" source too.
    /// </summary>
    private static string EvidenceSource(string code) => code switch
    {
        var c when c.StartsWith("MAIL", StringComparison.Ordinal) => "mail",
        var c when c.StartsWith("PDF", StringComparison.Ordinal) => "pdf",
        var c when c.StartsWith("HTML", StringComparison.Ordinal) => "html",
        _ => "zip",
    };

    private void InspectZip(ScanItemResult container, Stream stream, byte[]? raw, List<Evidence> evidence,
        List<ScanItemResult> results, ScanOptions options, int depth, ArchiveBudget budget,
        InnerContext? ic, CancellationToken ct)
    {
        // leaveOpen is false, so the archive disposes of the stream it was given.
        using var archive = new System.IO.Compression.ZipArchive(stream, System.IO.Compression.ZipArchiveMode.Read, false);

        var encrypted = 0;
        var opened = 0;
        var index = -1;
        var decryptAttempts = 0;
        IReadOnlyList<ZipDecryptor.Entry>? zipIndex = null;
        foreach (var entry in archive.Entries)
        {
            index++;
            // Directory entries are skipped before NextEntry and do not consume the entry budget.
            // The index still advances for them because the raw directory lists them too.
            if (entry.FullName.EndsWith('/') || entry.FullName.EndsWith('\\')) { continue; }
            if (!NextEntry(container, budget, ct)) { break; }

            if (entry.IsEncrypted)
            {
                // ZipArchive cannot read encrypted entries: they are counted here and, when
                // a password is known, decrypted separately.
                encrypted++;
                var inner = container.InnerPath is null ? entry.FullName : $"{container.InnerPath} › {entry.FullName}";
                var failure = "ZIP_PASSWORD";
                // Decryption needs the raw archive bytes and passwords taken from a message;
                // without either the entry stays RequiresPassword.
                if (raw is not null && ic?.Passwords is { Count: > 0 } &&
                    decryptAttempts++ < 100) // bounds derivation work on adversarial archives
                {
                    zipIndex ??= ZipDecryptor.ReadEntries(raw);
                    // ZipArchive and the raw directory list entries in the same order, and
                    // both allow duplicate names — probing by name opens the wrong member.
                    var indexAt = index < zipIndex.Count && zipIndex[index].Name == entry.FullName
                        ? index
                        : zipIndex.ToList().FindIndex(d => d.Name == entry.FullName);
                    // Decrypted output is capped by the per-part limit and by what remains of the
                    // unpacked budget. Nothing left gives MAX_CONTENT.
                    var cap = Math.Min(budget.Limits.MaxContentBytes,
                        budget.Limits.MaxArchiveUnpacked - budget.Unpacked);
                    string? verdict = null;
                    var decrypted = indexAt < 0 || cap <= 0 ? null : ZipDecryptor.TryDecrypt(
                        raw, indexAt, ic.Passwords, cap, out verdict);
                    if (decrypted is not null)
                    {
                        opened++;
                        // The decrypted entry is scanned like any other and marked as opened
                        // with a password from the message.
                        ScanInner(container, entry.FullName, decrypted.Data, entry.LastWriteTime,
                            container.Zone, evidence, "ZIP_CONTAINS_EXECUTABLE", results, options, depth,
                            budget, ic, ct).Result.OpenedWithMailPassword = true;
                        continue;
                    }
                    failure = indexAt < 0 ? "ZIP_INDEX"
                        : cap <= 0 ? "MAX_CONTENT"
                        : verdict ?? "ZIP_PASSWORD_WRONG";
                }
                var childItem = new ScanItemResult
                {
                    Path = container.Path, InnerPath = inner, Size = entry.Length, Zone = container.Zone,
                    LastWriteUtc = entry.LastWriteTime,
                };
                // Corruption is a description of the file, not a resource that was lacking.
                childItem.Unchecked.Add(new UncheckedPart(
                    failure is "ZIP_CRC" or "ZIP_AES_AUTH" ? UncheckedReason.Damaged
                    : failure == "MAX_CONTENT" ? UncheckedReason.TooLarge
                    : failure.StartsWith("ZIP_METHOD_", StringComparison.Ordinal) ||
                      failure == "ZIP_ENCRYPTION_UNSUPPORTED" ? UncheckedReason.Unsupported
                    : UncheckedReason.Encrypted, failure));
                FinishChild(childItem, entry.Name, null, new List<Evidence>(), results);
                continue;
            }

            // Only entries over 10 MiB are tested, using the sizes the archive declares and
            // integer division. Example: 200 MiB from 100 KiB gives 2048, which is suspicious when
            // MaxCompressionRatio is lower.
            var ratioSuspicious = entry.Length > 10 * 1024 * 1024 &&
                                  entry.CompressedLength > 0 &&
                                  entry.Length / Math.Max(1, entry.CompressedLength) > budget.Limits.MaxCompressionRatio;
            if (ratioSuspicious || entry.Length > budget.Limits.MaxContentBytes ||
                budget.Unpacked + entry.Length > budget.Limits.MaxArchiveUnpacked)
            {
                // An entry the decompressor never sees cannot attack it.
                var inner = container.InnerPath is null ? entry.FullName : $"{container.InnerPath} › {entry.FullName}";
                var childItem = new ScanItemResult
                {
                    Path = container.Path, InnerPath = inner, Size = entry.Length, Zone = container.Zone,
                    LastWriteUtc = entry.LastWriteTime,
                };
                childItem.Unchecked.Add(new UncheckedPart(ratioSuspicious ? UncheckedReason.LimitReached : UncheckedReason.TooLarge,
                    ratioSuspicious ? "ARCHIVE_RATIO" : "MAX_CONTENT"));
                FinishChild(childItem, entry.Name, null, new List<Evidence>(), results);
                continue;
            }

            byte[] data;
            using (var entryStream = entry.Open())
            {
                // Sized from the declared length, which the checks above already bound by
                // MaxContentBytes.
                var buffer = new MemoryStream((int)entry.Length);
                entryStream.CopyTo(buffer);
                data = buffer.ToArray();
            }
            ScanInner(container, entry.FullName, data, entry.LastWriteTime,
                container.Zone, evidence, "ZIP_CONTAINS_EXECUTABLE", results, options, depth, budget, ic, ct);
        }

        // This evidence lands in the list ScanInner returns for the archive, which is how
        // InspectMail learns that an attachment held encrypted entries.
        if (encrypted > opened)
        {
            evidence.Add(new Evidence("zip", "ZIP_ENCRYPTED", (encrypted - opened).ToString()));
        }
        if (opened > 0)
        {
            evidence.Add(new Evidence("zip", "ZIP_DECRYPTED", opened.ToString()));
        }

        // A container's verdict travels with its contents, so an unchecked
        // direct part inside one propagates upward.
        if (results.Skip(1).Any(r => r.InnerPath is not null && r.Path == container.Path && r.Unchecked.Count > 0 &&
                                     IsDirectChildOf(r, container)))
        {
            // The outer file is results[0] and is skipped. Only parts whose own path marks them as
            // direct count. Example: an unchecked "x.txt" in the outer archive adds ARCHIVE_PARTS
            // to it, while an unchecked "x.zip › y.txt" does not.
            container.Unchecked.Add(new UncheckedPart(UncheckedReason.LimitReached, "ARCHIVE_PARTS"));
        }
    }

    private void InspectIso(ScanItemResult item, byte[] content, List<Evidence> evidence,
        List<ScanItemResult> results, ScanOptions options, int depth, ArchiveBudget budget,
        InnerContext? ic, CancellationToken ct)
    {
        IReadOnlyList<IsoReader.Entry> entries;
        try
        {
            // The reader is capped at the entry limit, so a huge directory is never listed in
            // full.
            entries = IsoReader.ReadEntries(content, budget.Limits.MaxArchiveEntries);
        }
        catch (InvalidDataException ex)
        {
            // A UDF-only or structurally broken image is reported as not checked.
            item.Unchecked.Add(new UncheckedPart(
                ex.Message == "ISO_UDF" ? UncheckedReason.Unsupported : UncheckedReason.Damaged,
                ex.Message));
            return;
        }

        foreach (var entry in entries)
        {
            if (!NextEntry(item, budget, ct)) { return; }
            // Extents are checked against the image buffer before slicing, so a forged offset or
            // length cannot read outside it.
            if (entry.Offset < 0 || entry.Offset + entry.Length > content.Length ||
                entry.Length > budget.Limits.MaxContentBytes)
            {
                var inner = item.InnerPath is null ? entry.Path : $"{item.InnerPath} › {entry.Path}";
                var childItem = new ScanItemResult
                {
                    Path = item.Path, InnerPath = inner, Size = entry.Length, Zone = item.Zone,
                };
                childItem.Unchecked.Add(new UncheckedPart(
                    entry.Length > budget.Limits.MaxContentBytes ? UncheckedReason.TooLarge : UncheckedReason.Damaged,
                    entry.Length > budget.Limits.MaxContentBytes ? "MAX_CONTENT" : "ISO_EXTENT"));
                FinishChild(childItem, Path.GetFileName(entry.Path), null, new List<Evidence>(), results);
                continue;
            }

            // The slice is copied so the part owns its bytes. The casts hold because the extent
            // lies inside the buffer.
            var data = content.AsSpan((int)entry.Offset, (int)entry.Length).ToArray();
            var (child, _) = ScanInner(item, entry.Path, data, null, item.Zone,
                evidence, "ZIP_CONTAINS_EXECUTABLE", results, options, depth, budget, ic, ct);

            // A program or library hidden inside an image is noted once.
            var ext = Path.GetExtension(entry.Path);
            // Noted once per image, however many hidden programs it holds.
            if (entry.Hidden && (child.Kind is FileKind.Executable or FileKind.Script
                or FileKind.Shortcut or FileKind.Msi ||
                FileSniffer.ExecutableExtensions.Contains(ext) ||
                FileSniffer.LibraryExtensions.Contains(ext)) &&
                evidence.All(e => e.Code != "ISO_HIDDEN_PROGRAM"))
            {
                evidence.Add(new Evidence("iso", "ISO_HIDDEN_PROGRAM", entry.Path));
            }
        }
    }

    private void InspectMail(ScanItemResult item, MailMessage mail, List<Evidence> evidence,
        List<ScanItemResult> results, ScanOptions options, int depth, ArchiveBudget budget,
        CancellationToken ct)
    {
        // Parts the mail parser could not read are carried over as the message's own.
        item.Unchecked.AddRange(mail.Unchecked);

        // Links from both bodies, de-duplicated and bounded, feed the evidence below and the
        // download correlation.
        var urls = Links.FromHtml(mail.BodyHtml.ToString(), 200)
            .Concat(Links.FromText(mail.BodyText.ToString(), 200))
            .Distinct(StringComparer.Ordinal).Take(200).ToList();
        // Links are remembered before the depth check below, so a message too deep to open its
        // attachments still feeds the correlation.
        RememberLinks(urls, item);
        // Only the first matching URL of each kind becomes evidence.
        if (urls.FirstOrDefault(Links.PointsToProgram) is { } programUrl)
        {
            evidence.Add(new Evidence("mail", "MAIL_LINK_PROGRAM", Links.ForEvidence(programUrl)));
        }
        if (urls.FirstOrDefault(Links.PointsToArchive) is { } archiveUrl)
        {
            evidence.Add(new Evidence("mail", "MAIL_LINK_ARCHIVE", Links.ForEvidence(archiveUrl)));
        }
        if (urls.FirstOrDefault(Links.HasIpHost) is { } ipUrl)
        {
            evidence.Add(new Evidence("mail", "MAIL_LINK_IP", Links.ForEvidence(ipUrl)));
        }

        if (mail.Attachments.Count == 0 || !CanDescend(item, depth, budget)) { return; }

        // Passwords announced in the subject or text are candidates for attached archives.
        var candidates = MailInspector.PasswordCandidates(mail.Subject + "\n" + mail.BodyText, 8);
        // Only direct attachments receive these passwords. An embedded message derives its own
        // from its own text.
        var childContext = new InnerContext(candidates);

        // The message itself reached this machine; whatever it carries shares that origin
        // for Mark-of-the-Web purposes.
        var mailZone = new ZoneInfo(Math.Max(3, item.Zone?.ZoneId ?? 3),
            item.Zone?.HostUrl, item.Zone?.ReferrerUrl);

        // Attachments get the message's zone raised to at least 3, the Internet zone in
        // Mark-of-the-Web numbering. A message with no zone gives 3, and one marked 4 keeps 4.
        foreach (var attachment in mail.Attachments)
        {
            // Each attachment, embedded messages included, uses one entry of the shared budget.
            if (!NextEntry(item, budget, ct)) { return; }
            if (attachment.Embedded is not null)
            {
                InspectEmbeddedMessage(item, attachment, results, options, depth, budget, ct);
                continue;
            }

            var (_, entryEvidence) = ScanInner(item, attachment.Name, attachment.Data, null,
                mailZone, evidence, "MAIL_ATTACHMENT_PROGRAM", results, options, depth, budget,
                childContext, ct, [new Evidence("mail", "MAIL_ATTACHMENT", attachment.Name)]);

            // An encrypted archive sent together with password candidates in the text is
            // noted once.
            if (candidates.Count > 0 && entryEvidence.Any(e =>
                    e.Code is "ZIP_ENCRYPTED" or "ZIP_DECRYPTED") &&
                evidence.All(e => e.Code != "MAIL_ARCHIVE_PASSWORD"))
            {
                evidence.Add(new Evidence("mail", "MAIL_ARCHIVE_PASSWORD", attachment.Name));
            }
        }
    }

    private void InspectEmbeddedMessage(ScanItemResult container, MailAttachment attachment,
        List<ScanItemResult> results, ScanOptions options, int depth, ArchiveBudget budget,
        CancellationToken ct)
    {
        var innerPath = container.InnerPath is null ? attachment.Name : $"{container.InnerPath} › {attachment.Name}";
        // No provider call is made for the message object itself. It is marked checked, and its
        // attachments are scanned individually.
        var child = new ScanItemResult
        {
            Path = container.Path, InnerPath = innerPath,
            Kind = FileKind.OutlookMsg, Zone = container.Zone, ProviderChecked = true,
        };
        var childEvidence = new List<Evidence>();
        // Depth rises by one, so CanDescend in the nested call bounds chains of messages.
        InspectMail(child, attachment.Embedded!, childEvidence, results, options, depth + 1, budget, ct);
        FinishChild(child, attachment.Name, null, childEvidence, results);
    }

    private static string DisplayName(ScanItemResult item)
    {
        // Example: "a.zip › b.html" for a part, and just "a.zip" for the file itself.
        return item.InnerPath is null ? Path.GetFileName(item.Path) : $"{Path.GetFileName(item.Path)} › {item.InnerPath}";
    }

    private sealed record DocumentLink(string Url, string Source, string SourcePath);

    private void RememberLinks(IEnumerable<string> links, ScanItemResult source)
    {
        // Bounded like every other collection a scan keeps: a folder of link-heavy files
        // cannot grow the correlation input without limit.
        foreach (var url in links)
        {
            if (_links.Count < 50000) { _links.Add(new DocumentLink(url, DisplayName(source), source.Path)); }
        }
    }

    private void RememberDownload(ScanItemResult item)
    {
        // Only things from the internet can be downloads; an unnamed zone is not evidence.
        if (item.Zone is not { FromInternet: true } zone || (zone.HostUrl is null && zone.ReferrerUrl is null))
        {
            return;
        }
        // Only kinds that a user runs or unpacks are correlated; documents and pages are not.
        if (item.Kind is not (FileKind.Executable or FileKind.Script or FileKind.Shortcut or FileKind.Msi
            or FileKind.Zip or FileKind.Rar or FileKind.SevenZip or FileKind.Gzip or FileKind.Cab
            or FileKind.DiskImage))
        {
            return;
        }
        // The same bound as the link list.
        if (_downloads.Count < 50000) { _downloads.Add(item); }
    }

    /// <summary>
    /// Connects downloads to the documents that named them, using only the origin URLs
    /// already read — never a network lookup. The test is deliberately exact:
    /// same normalized URL first, then the same registrable site outside a table of hosts
    /// shared by a large part of the web, and in both cases the linking document must not
    /// be the download itself.
    ///
    /// A match adds a finding naming the zone URL and the linking document; archives and
    /// disk images get Medium severity.
    /// </summary>
    private void Correlate(ScanReport report, ScanOptions options)
    {
        if (_links.Count == 0 || _downloads.Count == 0) { return; }

        var byUrl = new Dictionary<string, DocumentLink>(StringComparer.Ordinal);
        foreach (var link in _links)
        {
            // The first document in scan order that links a normalised URL is kept. URLs that do
            // not normalise are dropped.
            if (Links.Normalize(link.Url) is { } url) { byUrl.TryAdd(url, link); }
        }

        foreach (var item in _downloads)
        {
            // RememberDownload keeps only items with a zone, so this access holds.
            var zone = item.Zone!;
            DocumentLink? origin = null;
            string? matched = null;
            string? linkCode = null;
            // The host URL is tried before the referrer. A link found in the download itself never
            // counts.
            foreach (var candidate in new[] { zone.HostUrl, zone.ReferrerUrl })
            {
                if (candidate is null) { continue; }
                var url = Links.Normalize(candidate);
                if (url is not null && byUrl.TryGetValue(url, out var exact) &&
                    exact.SourcePath != item.Path)
                {
                    (origin, matched, linkCode) = (exact, candidate, "DOC_LINK_EXACT");
                    break;
                }
            }
            if (origin is null)
            {
                foreach (var candidate in new[] { zone.HostUrl, zone.ReferrerUrl })
                {
                    var host = candidate is null ? null : Links.Host(candidate);
                    // Shared hosts are skipped before the search, so a page linking a large file
                    // host cannot claim every download from it.
                    if (host is null || SharedHosts.Any(s => Links.SameSite(host, s))) { continue; }
                    if (_links.FirstOrDefault(l => l.SourcePath != item.Path &&
                        Links.SameSite(Links.Host(l.Url), host)) is { } site)
                    {
                        (origin, matched, linkCode) = (site, candidate, "DOC_LINK_SITE");
                        break;
                    }
                }
            }
            if (origin is null) { continue; }

            // Captured before the new finding changes the outcome, so Counts can move the item
            // from its old bucket to the new one.
            var effective = item.Effective;
            item.Findings.Add(Classifier.Make("GW-003", $"{item.Path}|{item.Sha256}", [
                new Evidence("motw", "ZONE_URL", Links.ForEvidence(matched!)),
                new Evidence("link", linkCode!, origin.Source),
            ], item.Kind is FileKind.Zip or FileKind.Rar or FileKind.SevenZip or FileKind.Gzip
                or FileKind.Cab or FileKind.DiskImage ? Severity.Medium : null));
            item.Outcome = Classifier.Outcome(item.Findings, item.Coverage);
            report.Counts.Replace(effective, item.Effective);
            // A download that had no finding before, and so was never listed, is listed now if the
            // cap allows.
            if (!report.Items.Contains(item) && report.Items.Count < options.Limits.MaxReportItems)
            {
                report.Items.Add(item);
            }
        }
    }

    private static bool IsDirectChildOf(ScanItemResult child, ScanItemResult container)
    {
        // A part of a top-level container is direct when its inner path has no separator. For a
        // nested container the part's path must start with the container's inner path plus the
        // separator. Example: container "x.zip" matches "x.zip › y.exe".
        if (container.InnerPath is null) { return !child.InnerPath!.Contains(" › "); }
        return child.InnerPath!.StartsWith(container.InnerPath + " › ", StringComparison.Ordinal);
    }

    private void FinishChild(ScanItemResult child, string name, ProviderResult? provider,
        List<Evidence> evidence, List<ScanItemResult> results)
    {
        Finish(child, Context(child, name, provider, inArchive: true), evidence);
        // Parts with nothing to report are dropped from results; the container's own record is
        // unaffected.
        if (child.Outcome != ItemOutcome.NoFinding)
        {
            results.Add(child);
        }
    }

    private sealed record InnerContext(IReadOnlyList<string> Passwords);

    /// <summary>
    /// One budget per top-level file: entry count, unpacked bytes and wall clock are shared by
    /// every container nested in it.
    /// </summary>
    private sealed class ArchiveBudget(ScanLimits limits)
    {
        /// <summary>
        /// The clock starts when the budget is created, so the limit covers all container work for
        /// the file, not each container separately.
        /// </summary>
        private readonly Stopwatch _clock = Stopwatch.StartNew();
        private bool _timeNoted;

        public ScanLimits Limits { get; } = limits;
        public long Unpacked;
        public int Entries;

        /// <summary>Container wall-clock budget, reported once rather than
        /// per entry — extraction itself stays synchronous and uninterruptible.</summary>
        public bool TimeUp(ScanItemResult container)
        {
            if (_clock.Elapsed.TotalSeconds <= Limits.MaxContainerSeconds) { return false; }
            // TIME_LIMIT is noted on the first container to run out of time; later checks only
            // return true.
            if (!_timeNoted)
            {
                container.Unchecked.Add(new UncheckedPart(UncheckedReason.LimitReached, "TIME_LIMIT"));
            }
            _timeNoted = true;
            return true;
        }
    }
}
