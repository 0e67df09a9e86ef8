/*
 * Scans Office documents in three container forms (OOXML zip packages, OLE compound files and RTF
 * text) and turns what it finds into a Report of Evidence codes plus a list of parts it could not
 * check. Each public Inspect method builds and returns its own fresh Report. The zip and compound
 * paths share private helpers for VBA projects and for embedded OLE objects, which append to the
 * Report passed in. Parts that are too large, encrypted or fail to parse with InvalidDataException
 * are recorded as UncheckedPart entries with a reason instead of ending the scan.
 */
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using BribeRio.Guard.Core.Model;

namespace BribeRio.Guard.Core.Content;

public static partial class OfficeInspector
{
    // Equation Editor's fixed CLSID; its presence in an embedded object is
    // the signal.
    public static readonly Guid EquationEditorClsid =
        new("0002CE02-0000-0000-C000-000000000046");

    /// <summary>
    /// Holds the findings. Each Evidence carries a source tag ("ooxml", "ole", "rtf" or "vba"), a
    /// code and a detail string. Unchecked lists parts that were skipped, each with a reason.
    /// </summary>
    public sealed class Report
    {
        public List<Evidence> Evidence { get; } = [];
        public List<UncheckedPart> Unchecked { get; } = [];
    }

    /// <summary>
    /// Each branch ends in continue, so an entry is handled only by the first rule it matches.
    /// Embedded and ActiveX parts are only counted inside the loop and reported once after it, so
    /// three embeddings give one OLE_EMBEDDED with detail "3". maxPartBytes caps the VBA, embedding
    /// and document.xml reads.
    /// </summary>
    public static Report InspectOoxml(ZipArchive zip, long maxPartBytes)
    {
        var report = new Report();
        var embedded = 0;
        var activeX = 0;

        foreach (var entry in zip.Entries)
        {
            // Normalizing backslashes lets the "/macrosheets/"-style path checks match archives
            // written with Windows separators.
            var name = entry.FullName.Replace('\\', '/');

            if (name.EndsWith("vbaProject.bin", StringComparison.OrdinalIgnoreCase))
            {
                var bytes = ReadEntry(entry, maxPartBytes, report);
                if (bytes is not null) InspectVba(bytes, report, "ooxml");
                continue;
            }

            if (name.Contains("/macrosheets/", StringComparison.OrdinalIgnoreCase)
                && name.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
            {
                // Only one XLM_MACROSHEET is kept however many macro sheets exist; its detail is
                // the first sheet's file name.
                if (!report.Evidence.Any(e => e.Code == "XLM_MACROSHEET"))
                    report.Evidence.Add(new Evidence("ooxml", "XLM_MACROSHEET", entry.Name));
                continue;
            }

            if (name.Contains("/embeddings/", StringComparison.OrdinalIgnoreCase))
            {
                embedded++;
                if (name.EndsWith(".bin", StringComparison.OrdinalIgnoreCase))
                {
                    var bytes = ReadEntry(entry, maxPartBytes, report);
                    // Only .bin embeddings that parse as a compound file are inspected further;
                    // other embeddings are counted but not opened.
                    if (bytes is not null && CompoundFile.IsCompoundFile(bytes))
                    {
                        try { InspectEmbeddedObject(new CompoundFile(bytes), report); }
                        catch (InvalidDataException)
                        { report.Unchecked.Add(new UncheckedPart(UncheckedReason.Damaged, entry.FullName)); }
                    }
                }
                continue;
            }

            if (name.Contains("/activeX/", StringComparison.OrdinalIgnoreCase)
                && name.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
            { activeX++; continue; }

            if (name.EndsWith(".rels", StringComparison.OrdinalIgnoreCase))
            {
                // Relationship parts use a fixed 4 MiB cap, independent of maxPartBytes.
                var bytes = ReadEntry(entry, 4 * 1024 * 1024, report);
                if (bytes is not null)
                    InspectRelationships(Encoding.UTF8.GetString(bytes), report);
                continue;
            }

            // The DDE scan runs only on the main Word body part, matched by exact path.
            if (name.Equals("word/document.xml", StringComparison.OrdinalIgnoreCase))
            {
                var bytes = ReadEntry(entry, maxPartBytes, report);
                if (bytes is not null && DdeRegex().IsMatch(Encoding.UTF8.GetString(bytes)))
                    report.Evidence.Add(new Evidence("ooxml", "DDE_FIELD", ""));
            }
        }

        if (embedded > 0)
            report.Evidence.Add(new Evidence("ooxml", "OLE_EMBEDDED", embedded.ToString()));
        if (activeX > 0)
            report.Evidence.Add(new Evidence("ooxml", "ACTIVEX", activeX.ToString()));
        return report;
    }

    /// <summary>
    /// If an encryption stream is present, the method returns straight away with only the Encrypted
    /// entry, so no VBA or embedded-object checks run.
    /// </summary>
    public static Report InspectCompound(CompoundFile cfb)
    {
        var report = new Report();

        // An encrypted document is a Compound File wrapping an
        // encrypted-package stream: the VBA streams inside it are
        // unreadable ciphertext, so it is reported as unchecked.
        if (cfb.Find("EncryptedPackage") is not null || cfb.Find("EncryptionInfo") is not null)
        {
            report.Unchecked.Add(new UncheckedPart(UncheckedReason.Encrypted, "OFFICE_PASSWORD"));
            return report;
        }

        var word = cfb.Find("WordDocument");
        if (word is not null && word.IsStream)
        {
            try
            {
                // Reads at most 64 MiB of the stream. The Length > 12 guard ensures the two bytes
                // at offset 0x0A exist before the flag word is read.
                var head = cfb.ReadStream(word, 64 * 1024 * 1024);
                // FIB flag at 0x0A; fEncrypted is bit 8.
                if (head.Length > 12 && (BitConverter.ToUInt16(head, 0x0A) & 0x0100) != 0)
                    report.Unchecked.Add(new UncheckedPart(UncheckedReason.Encrypted, "OFFICE_PASSWORD"));
            }
            catch (InvalidDataException)
            {
                report.Unchecked.Add(new UncheckedPart(UncheckedReason.Damaged, "WordDocument"));
            }
        }

        // A file can hold several VBA storages; each adds its own VBA_PROJECT evidence.
        foreach (var storage in VbaProject.FindVbaStorages(cfb))
            InspectVbaStorage(cfb, storage, report, "ole");

        // An ObjectPool storage or any storage named with the MBD prefix counts as embedded
        // content.
        bool hasObjectPool = cfb.Entries.Any(e => e.IsStorage
            && e.Name.Equals("ObjectPool", StringComparison.OrdinalIgnoreCase));
        bool hasMbd = cfb.Entries.Any(e => e.IsStorage
            && e.Name.StartsWith("MBD", StringComparison.OrdinalIgnoreCase));
        if (hasObjectPool || hasMbd)
            report.Evidence.Add(new Evidence("ole", "OLE_EMBEDDED", ""));

        // The whole file is also scanned as an embedded object, so an Equation Editor CLSID or
        // Ole10Native stream anywhere in it is reported.
        InspectEmbeddedObject(cfb, report);
        return report;
    }

    /// <summary>
    /// Only the first 32 MiB of the input are examined.
    /// </summary>
    public static Report InspectRtf(ReadOnlySpan<byte> data)
    {
        var report = new Report();
        // ASCII view: \object control words and hex-packed \objdata payloads
        // are ASCII; Latin1 keeps byte positions stable.
        var text = Encoding.Latin1.GetString(data[..Math.Min(data.Length, 32 * 1024 * 1024)]);

        // CountOf skips longer control words, so "\objectoffset" is not counted as an object.
        int objects = CountOf(text, @"\object");
        if (objects > 0)
            report.Evidence.Add(new Evidence("rtf", "OLE_EMBEDDED", objects.ToString()));
        // RTF_OBJUPDATE is added only when at least one object was counted.
        if (text.Contains(@"\objupdate", StringComparison.OrdinalIgnoreCase) && objects > 0)
            report.Evidence.Add(new Evidence("rtf", "RTF_OBJUPDATE", ""));
        // Either literal is enough, and matching ignores case.
        if (text.Contains("Equation.3", StringComparison.OrdinalIgnoreCase)
            || text.Contains("4571756174696f6e2e33", StringComparison.OrdinalIgnoreCase))
            report.Evidence.Add(new Evidence("rtf", "OLE_EQUATION", ""));
        if (text.Contains(@"\objclass Package", StringComparison.OrdinalIgnoreCase)
            || text.Contains("5061636b61676500", StringComparison.OrdinalIgnoreCase))
            report.Evidence.Add(new Evidence("rtf", "OLE_PACKAGE", ""));

        return report;
    }

    /// <summary>
    /// If the part parses but holds no VBA storage, a bare VBA_PROJECT is still added so the
    /// presence of the part is reported. A parse failure adds both that evidence and a Damaged
    /// entry.
    /// </summary>
    private static void InspectVba(byte[] vbaProjectBin, Report r, string source)
    {
        try
        {
            var cfb = new CompoundFile(vbaProjectBin);
            var storages = VbaProject.FindVbaStorages(cfb).ToList();
            if (storages.Count == 0)
                r.Evidence.Add(new Evidence(source, "VBA_PROJECT", ""));
            foreach (var storage in storages)
                InspectVbaStorage(cfb, storage, r, source);
        }
        catch (InvalidDataException)
        {
            r.Evidence.Add(new Evidence(source, "VBA_PROJECT", ""));
            r.Unchecked.Add(new UncheckedPart(UncheckedReason.Damaged, "vbaProject.bin"));
        }
    }

    /// <summary>Runs the full vbaProject.bin walk over one VBA storage:
    /// module summary, auto-exec and risky-verb indicators.</summary>
    private static void InspectVbaStorage(
        CompoundFile cfb, string storage, Report r, string source)
    {
        // The detail lists at most the first 8 module names.
        var project = VbaProject.Read(cfb, storage);
        r.Evidence.Add(new Evidence(
            source, "VBA_PROJECT",
            string.Join(", ", project.Modules.Select(m => m.Name).Take(8))));

        // When module source cannot be read, the auto-exec and risky-call checks are skipped
        // entirely.
        if (!project.SourceReadable)
        {
            r.Unchecked.Add(new UncheckedPart(
                UncheckedReason.ParserFailed, "VBA " + project.Error));
            return;
        }

        // Names are deduplicated ignoring case, so the same entry point in two modules is reported
        // once; at most 6 are listed.
        var autoexec = project.Modules
            .SelectMany(m => VbaProject.AutoExecNames(m.Source))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (autoexec.Count > 0)
        {
            r.Evidence.Add(new Evidence(
                "vba", "VBA_AUTOEXEC", string.Join(", ", autoexec.Take(6))));
        }

        // Deduplicated the same way, with at most 8 names listed.
        var risky = project.Modules
            .SelectMany(m => VbaProject.RiskyCalls(m.Source))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (risky.Count > 0)
        {
            r.Evidence.Add(new Evidence(
                "vba", "VBA_RISKY", string.Join(", ", risky.Take(8))));
        }
    }

    /// <summary>
    /// OLE_EQUATION is added only if the Report lacks it, so repeated calls on one Report yield a
    /// single entry. Every Ole10Native stream adds its own OLE_PACKAGE.
    /// </summary>
    private static void InspectEmbeddedObject(CompoundFile cfb, Report r)
    {
        bool equationClsid = cfb.Entries.Any(e => e.Clsid == EquationEditorClsid);
        bool equationStream = cfb.Entries.Any(e => e.IsStream
            && e.Name.Equals("Equation Native", StringComparison.OrdinalIgnoreCase));
        if ((equationClsid || equationStream)
            && !r.Evidence.Any(e => e.Code == "OLE_EQUATION"))
        {
            r.Evidence.Add(new Evidence("ole", "OLE_EQUATION", ""));
        }

        foreach (var entry in cfb.Entries.Where(e => e.IsStream && e.Name == "\x01Ole10Native"))
        {
            string? file = null;
            // If reading or name extraction fails, file stays null and the evidence is still added
            // with an empty detail.
            try { file = PackageFileName(cfb.ReadStream(entry, 64 * 1024 * 1024)); }
            catch (InvalidDataException) { }   // overflowing/cyclic chain: composite verdict
            catch (ArgumentException) { }      // invalid path char in the extracted name
            r.Evidence.Add(new Evidence("ole", "OLE_PACKAGE", file ?? ""));
        }
    }

    /// <summary>
    /// Ole10Native header: Size(4) + TypeFlags(2), then the ANSI strings
    /// Label and FileName. A package wrapping a renamed payload shows as
    /// e.g. invoice.pdf.exe – the name itself is the signal.
    /// </summary>
    internal static string? PackageFileName(byte[] native)
    {
        // Example: after the 6 header bytes, "a.txt\0C:\tmp\a.txt.exe\0" gives a display name of
        // "a.txt" and a file name of "C:\tmp\a.txt.exe". The file name is chosen, its backslashes
        // become slashes so Path.GetFileName splits on any platform, and "a.txt.exe" is returned.
        int pos = 6;                      // skip Size + TypeFlags
        string? display = ReadZ(native, ref pos);
        string? file = ReadZ(native, ref pos);

        // Falls back to the label when the file name is null, empty or whitespace.
        string? chosen = !string.IsNullOrWhiteSpace(file) ? file : display;
        return chosen is null ? null : Path.GetFileName(chosen.Replace('\\', '/'));
    }

    /// <summary>
    /// Reads a zero-terminated Latin1 string starting at pos and moves pos past the terminator. It
    /// returns null and leaves pos unchanged at end of data, when no terminator exists, or when the
    /// string would exceed 1024 bytes.
    /// </summary>
    private static string? ReadZ(byte[] data, ref int pos)
    {
        if (pos >= data.Length) return null;
        int end = Array.IndexOf(data, (byte)0, pos);
        if (end < 0 || end - pos > 1024) return null;   // implausible name length
        var s = Encoding.Latin1.GetString(data, pos, end - pos);
        pos = end + 1;
        return s;
    }

    private static void InspectRelationships(string xml, Report r)
    {
        foreach (Match m in RelationshipRegex().Matches(xml))
        {
            var tag = m.Value;
            if (!tag.Contains("TargetMode=\"External\"", StringComparison.OrdinalIgnoreCase))
                continue;
            var type = AttrRegex("Type").Match(tag).Groups[1].Value;
            var target = AttrRegex("Target").Match(tag).Groups[1].Value;

            // http(s), UNC, and file:// only.
            bool remote = target.StartsWith("http", StringComparison.OrdinalIgnoreCase)
                || target.StartsWith(@"\\")
                || target.StartsWith("file://", StringComparison.OrdinalIgnoreCase);
            if (!remote) continue;

            // Template and frame links map to REMOTE_TEMPLATE and oleObject links map to
            // REMOTE_OLE; other external types are ignored.
            if (type.EndsWith("/attachedTemplate", StringComparison.OrdinalIgnoreCase)
                || type.EndsWith("/frame", StringComparison.OrdinalIgnoreCase))
                r.Evidence.Add(new Evidence("ooxml", "REMOTE_TEMPLATE", HostOf(target)));
            else if (type.EndsWith("/oleObject", StringComparison.OrdinalIgnoreCase))
                r.Evidence.Add(new Evidence("ooxml", "REMOTE_OLE", HostOf(target)));
        }
    }

    /// <summary>
    /// An absolute URI with a host returns that host. Otherwise a UNC path such as \\srv\share\a
    /// loses its leading backslashes and yields "srv". Anything else, including a file URI with an
    /// empty host, gives "".
    /// </summary>
    public static string HostOf(string target)
    {
        if (Uri.TryCreate(target, UriKind.Absolute, out var uri) && !string.IsNullOrEmpty(uri.Host))
            return uri.Host;
        if (target.StartsWith(@"\\"))
            return target.TrimStart('\\').Split('\\', StringSplitOptions.None)[0];
        return "";
    }

    /// <summary>
    /// The declared uncompressed length is checked against max before the entry is opened; a
    /// decompression failure is recorded as Damaged.
    /// </summary>
    private static byte[]? ReadEntry(ZipArchiveEntry entry, long max, Report r)
    {
        if (entry.Length > max)
        {
            r.Unchecked.Add(new UncheckedPart(UncheckedReason.TooLarge, entry.FullName));
            return null;
        }
        try
        {
            using var s = entry.Open();
            // Presizes the buffer to the declared length, clamped to int.MaxValue because
            // MemoryStream capacity is an int.
            var ms = new MemoryStream((int)Math.Min(entry.Length, int.MaxValue));
            s.CopyTo(ms);
            return ms.ToArray();
        }
        catch (InvalidDataException)
        {
            r.Unchecked.Add(new UncheckedPart(UncheckedReason.Damaged, entry.FullName));
            return null;
        }
    }

    /// <summary>
    /// Counts case-insensitive occurrences of token that are not followed by a letter. For example,
    /// "\object\objupdate" counts 1 because a backslash follows, while "\objectoffset" counts 0.
    /// </summary>
    private static int CountOf(string text, string token)
    {
        int count = 0, i = 0;
        while ((i = text.IndexOf(token, i, StringComparison.OrdinalIgnoreCase)) >= 0)
        {
            int after = i + token.Length;
            // \object followed by a letter is \objectemb, \objectcomposition,
            // \objectoffset, ... - a different control word, not an object.
            if (after >= text.Length || !char.IsLetter(text[after])) count++;
            i = after;
        }
        return count;
    }

    /// <summary>
    /// Captures the double-quoted value of the named attribute as group 1. With no match,
    /// Groups[1].Value is "", which fails every prefix test.
    /// </summary>
    private static Regex AttrRegex(string name) =>
        new(name + "=\"([^\"]*)\"", RegexOptions.IgnoreCase);

    /// <summary>
    /// Matches one Relationship start tag, up to its first '&gt;'.
    /// </summary>
    [GeneratedRegex(@"<Relationship\b[^>]*>", RegexOptions.IgnoreCase)]
    private static partial Regex RelationshipRegex();

    /// <summary>
    /// Matches DDEAUTO anywhere, an instrText element whose text begins with the word DDE, or a
    /// fldSimple whose instr attribute begins with DDE.
    /// </summary>
    [GeneratedRegex(@"DDEAUTO|<w:instrText[^>]*>\s*DDE\b|<w:fldSimple[^>]*w:instr=""\s*DDE",
        RegexOptions.IgnoreCase)]
    private static partial Regex DdeRegex();
}
