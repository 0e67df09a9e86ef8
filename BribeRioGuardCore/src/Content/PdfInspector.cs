/*
 * Inspects raw PDF bytes for active or risky constructs and collects evidence, embedded files, web
 * links and lure wording into a Report. Inspect reads the bytes as Latin-1 and counts marker names
 * in the raw text. If it finds an encryption reference, it stops there with only those counts.
 * Otherwise it parses objects through PdfDocument and adds counts from objects held in object
 * streams. It then runs ReadEmbeddedFiles, ReadLinks and ReadLure in that order; ReadLure returns
 * early unless ReadLinks has already filled Links. Every scan passes object text through Normalize
 * first, so #xx-escaped names still match.
 */
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using BribeRio.Guard.Core.Model;

namespace BribeRio.Guard.Core.Content
{
    /// <summary>
    /// Structure-based PDF inspection. Text (content streams, cross-reference streams, object
    /// streams) is deflated and then scanned for the known dangerous/active constructs. Strings
    /// are evidence only; no verdict is derived from name matching.
    /// </summary>
    public static partial class PdfInspector
    {
        /// <summary>
        /// Marker table for Count. /JavaScript and /JS both map to PDF_JAVASCRIPT, so their hits
        /// are summed under one key.
        /// </summary>
        private static readonly (string Name, string Key)[] Names =
        [
            ("/JavaScript", "PDF_JAVASCRIPT"),
            ("/JS", "PDF_JAVASCRIPT"),
            ("/OpenAction", "PDF_OPENACTION"),
            ("/AA", "PDF_AUTOACTION"),
            ("/Launch", "PDF_LAUNCH"),
            ("/EmbeddedFile", "PDF_EMBEDDED_FILE"),
            ("/RichMedia", "PDF_RICHMEDIA"),
            ("/XFA", "PDF_XFA"),
            ("/SubmitForm", "PDF_SUBMITFORM"),
            ("/ImportData", "PDF_IMPORTDATA"),
        ];

        /// <summary>
        /// Collected result. Evidence holds findings, Unchecked lists parts that were skipped and
        /// why, and Embedded holds decoded attachments that passed the count and size limits.
        /// </summary>
        public sealed class Report
        {
            public List<Evidence> Evidence { get; } = new();
            public List<UncheckedPart> Unchecked { get; } = new();
            public List<(string Name, byte[] Content)> Embedded { get; } = new();
            /// <summary>HTTP(S) URI actions found in the document.</summary>
            public List<string> Links { get; } = new();
            /// <summary>Format name if the PDF carries a recognised electronic invoice (CII/UBL).</summary>
            public string EInvoice { get; set; }
        }

        /// <summary>
        /// Copies the span into an array and defers to the array overload.
        /// </summary>
        public static Report Inspect(ReadOnlySpan<byte> data, long maxInflate = 32L * 1024 * 1024,
            long maxEmbeddedBytes = 64L * 1024 * 1024, int maxEmbedded = 50)
            => Inspect(data.ToArray(), maxInflate, maxEmbeddedBytes, maxEmbedded);

        /// <summary>
        /// maxInflate is handed to PdfDocument. maxEmbeddedBytes applies to each decoded
        /// attachment, and maxEmbedded caps how many attachments are kept.
        /// </summary>
        public static Report Inspect(byte[] data, long maxInflate = 32L * 1024 * 1024,
            long maxEmbeddedBytes = 64L * 1024 * 1024, int maxEmbedded = 50)
        {
            var report = new Report();
            // Latin-1 maps each byte to exactly one char, so binary content survives and string
            // offsets equal byte offsets.
            var raw = Encoding.Latin1.GetString(data);
            var counts = new Dictionary<string, int>(StringComparer.Ordinal);

            // Counting the raw text before parsing means markers are still reported when the file
            // is encrypted.
            Count(Normalize(raw), counts);
            // The cheap Contains check runs before the regex. An encrypted file yields only the
            // raw counts and any launch target, and no parsing is attempted.
            if (raw.Contains("/Encrypt", StringComparison.Ordinal) && EncryptRegex().IsMatch(raw))
            {
                report.Unchecked.Add(new UncheckedPart(UncheckedReason.Encrypted, "PDF_ENCRYPTED"));
                AddCounts(report, counts, raw);
                return report;
            }

            var doc = new PdfDocument(data, raw, maxInflate);
            // Only objects flagged InObjectStream are added to the raw counts; other objects are
            // not recounted here.
            foreach (var o in doc.Objects.Values.Where(o => o.InObjectStream))
            {
                Count(Normalize(o.Text), counts);
            }

            AddCounts(report, counts, raw);
            ReadEmbeddedFiles(doc, report, maxEmbeddedBytes, maxEmbedded);
            ReadLinks(doc, report);
            ReadLure(doc, report);
            // Distinct gives one entry per problem code. Codes that map to Unsupported are dropped
            // rather than reported.
            foreach (var p in doc.Problems.Distinct())
            {
                var reason = p switch
                {
                    "PDF_INFLATE_LIMIT" or "PDF_OBJECTS" => UncheckedReason.LimitReached,
                    "PDF_STREAM_DAMAGED" or "PDF_OBJSTM" => UncheckedReason.Damaged,
                    _ => UncheckedReason.Unsupported,
                };
                if (reason != UncheckedReason.Unsupported)
                {
                    report.Unchecked.Add(new UncheckedPart(reason, p));
                }
            }

            return report;
        }

        /// <summary>
        /// Keys are sorted ordinally so the evidence order stays stable; each value is the hit
        /// count as text.
        /// </summary>
        private static void AddCounts(Report r, Dictionary<string, int> counts, string text)
        {
            foreach (var (key, n) in counts.OrderBy(k => k.Key, StringComparer.Ordinal))
            {
                r.Evidence.Add(new Evidence("pdf", key, n.ToString()));
            }

            if (counts.ContainsKey("PDF_LAUNCH"))
            {
                // Runs on the raw, non-normalized text and reports only the first match, reduced
                // by Path.GetFileName, so "/F (bin/run.sh)" gives "run.sh".
                var m = LaunchTargetRegex().Match(text);
                if (m.Success)
                {
                    r.Evidence.Add(new Evidence("pdf", "PDF_LAUNCH_TARGET", Path.GetFileName(m.Groups[1].Value)));
                }
            }
        }

        /// <summary>
        /// Two passes. The first maps stream object numbers to display names taken from /EF
        /// dictionaries. The second selects streams that are either named this way or typed
        /// /EmbeddedFile, decodes them in object-number order and applies the limits.
        /// </summary>
        private static void ReadEmbeddedFiles(PdfDocument doc, Report r, long maxBytes, int maxCount)
        {
            var names = new Dictionary<int, string>();
            foreach (var o in doc.Objects.Values)
            {
                var t = Normalize(o.Text);
                var ef = t.IndexOf("/EF", StringComparison.Ordinal);
                // Only the first /EF in each object is examined; a longer name such as /EFx is
                // skipped.
                if (ef < 0 || ef + 3 < t.Length && char.IsLetterOrDigit(t[ef + 3]))
                {
                    continue;
                }

                // Looks at the 400 chars after /EF. If /EF is an indirect reference, the
                // referenced object's text replaces that window.
                var window = t[ef..Math.Min(t.Length, ef + 400)];
                var efTarget = PdfDocument.Reference(window, "/EF");
                if (efTarget >= 0 && doc.Objects.TryGetValue(efTarget, out var efObject))
                {
                    window = Normalize(efObject.Text);
                }

                // The display name is taken from the whole object, preferring /UF, then /F, then
                // /Desc.
                var display = PdfDocument.StringValue(t, "/UF") ?? PdfDocument.StringValue(t, "/F")
                    ?? PdfDocument.StringValue(t, "/Desc") ?? "";
                // Both the /F and /UF entries of the EF dictionary may point at streams. TryAdd
                // keeps the first name seen for a given stream number.
                foreach (var key in new[] { "/F", "/UF" })
                {
                    var streamNumber = PdfDocument.Reference(window, key);
                    if (streamNumber >= 0)
                    {
                        names.TryAdd(streamNumber, display);
                    }
                }
            }

            var embedded = doc.Objects.Values
                .Where(o => o.HasStream && (names.ContainsKey(o.Number)
                    || EmbeddedTypeRegex().IsMatch(Normalize(o.Text))))
                .OrderBy(o => o.Number)
                .ToList();
            // index is incremented before decoding, so rejected streams still use up a number; the
            // third stream is labelled "Eingebettete Datei 3" even when the second one failed.
            var index = 0;
            foreach (var stream in embedded)
            {
                // Checked before decoding. Once the cap is reached, one LimitReached entry is
                // added and the remaining streams are ignored.
                if (r.Embedded.Count >= maxCount)
                {
                    r.Unchecked.Add(new UncheckedPart(UncheckedReason.LimitReached, "PDF_EMBEDDED_COUNT"));
                    return;
                }

                index++;
                var display = names.GetValueOrDefault(stream.Number);
                var name = display is { Length: > 0 } ? SafeName(display) : $"Eingebettete Datei {index}";
                // A null result is recorded as Unsupported, with the file name appended to the
                // code.
                var content = doc.DecodeStream(stream);
                if (content == null)
                {
                    r.Unchecked.Add(new UncheckedPart(UncheckedReason.Unsupported, "PDF_EMBEDDED_FILTER:" + name));
                    continue;
                }

                // The size limit applies to the decoded length, so the content is decoded before
                // it is checked.
                if (content.Length > maxBytes)
                {
                    r.Unchecked.Add(new UncheckedPart(UncheckedReason.TooLarge, "PDF_EMBEDDED:" + name));
                    continue;
                }

                r.Embedded.Add((name, content));
                // Only the first recognised invoice is recorded, both in EInvoice and as evidence.
                if (r.EInvoice == null && EInvoiceFormat(content) is { } format)
                {
                    r.EInvoice = format + " (" + name + ")";
                    r.Evidence.Add(new Evidence("pdf", "PDF_EINVOICE", r.EInvoice));
                }
            }
        }

        /// <summary>Recognises an electronic-invoice payload (CII / UBL) by namespace markers.</summary>
        public static string EInvoiceFormat(ReadOnlySpan<byte> content)
        {
            // Only the first 8192 bytes are decoded as UTF-8; markers after that point are not
            // seen.
            var slice = content[..Math.Min(content.Length, 8192)];
            var text = Encoding.UTF8.GetString(slice);
            if (text.Contains("CrossIndustryInvoice", StringComparison.Ordinal))
            {
                // The specific labels are tested before the generic CII label, so a payload
                // carrying both markers gets the specific one.
                return text.Contains("xrechnung", StringComparison.OrdinalIgnoreCase) ? "XRechnung (CII)"
                    : text.Contains("factur-x", StringComparison.OrdinalIgnoreCase)
                        || text.Contains("zugferd", StringComparison.OrdinalIgnoreCase)
                        || text.Contains("urn:cen.eu:en16931", StringComparison.Ordinal) ? "ZUGFeRD/Factur-X"
                    : "E-Rechnung (CII)";
            }

            if (text.Contains("urn:oasis:names:specification:ubl:schema:xsd:Invoice-2", StringComparison.Ordinal)
                || text.Contains("urn:oasis:names:specification:ubl:schema:xsd:CreditNote-2", StringComparison.Ordinal))
            {
                return text.Contains("xrechnung", StringComparison.OrdinalIgnoreCase) ? "XRechnung (UBL)" : "E-Rechnung (UBL)";
            }

            return null;
        }

        /// <summary>
        /// Turns an attacker-supplied name into a display label. Backslashes become slashes and
        /// only the part after the last slash is kept, so "..\dir/a.exe" gives "a.exe". Control
        /// chars are then removed, the result is trimmed and cut to 200 chars, and an empty result
        /// becomes the generic label.
        /// </summary>
        private static string SafeName(string name)
        {
            var s = name.Replace('\\', '/');
            s = s[(s.LastIndexOf('/') + 1)..];
            s = new string(s.Where(c => !char.IsControl(c)).ToArray()).Trim();
            return s.Length == 0 ? "Eingebettete Datei" : s[..Math.Min(200, s.Length)];
        }

        /// <summary>
        /// Every /URI key in every object is read. Only http and https values are kept,
        /// deduplicated ordinally and capped at 200. The first object containing /OpenAction or /AA
        /// that yields a URI supplies auto.
        /// </summary>
        private static void ReadLinks(PdfDocument doc, Report r)
        {
            var distinct = new HashSet<string>(StringComparer.Ordinal);
            string auto = null;
            foreach (var o in doc.Objects.Values)
            {
                var t = Normalize(o.Text);
                var from = 0;
                while ((from = t.IndexOf("/URI", from, StringComparison.Ordinal)) >= 0)
                {
                    var after = from + 4;
                    from = after;
                    if (after < t.Length && char.IsLetterOrDigit(t[after]))
                    {
                        continue; // /URIxyz is not a URI action
                    }

                    var uri = PdfDocument.ReadString(t, after, out _)?.Trim();
                    // distinct.Add runs before the cap check, so the set keeps growing after the
                    // list stops at 200.
                    if (uri != null && (uri.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                        || uri.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                        && distinct.Add(uri) && r.Links.Count < 200)
                    {
                        r.Links.Add(uri);
                    }
                }

                if (auto == null && (t.Contains("/OpenAction", StringComparison.Ordinal)
                    || t.Contains("/AA", StringComparison.Ordinal)))
                {
                    auto = AutoUri(doc, t);
                }
            }

            // With no listed links, no URI evidence is written at all, including the automatic
            // one.
            if (r.Links.Count == 0)
            {
                return;
            }

            r.Evidence.Add(new Evidence("pdf", "PDF_URI", r.Links.Count.ToString()));
            // For each Links predicate, only the first matching link is reported.
            if (r.Links.FirstOrDefault(Links.PointsToProgram) is { } program)
            {
                r.Evidence.Add(new Evidence("pdf", "PDF_URI_PROGRAM", Links.ForEvidence(program)));
            }
            if (r.Links.FirstOrDefault(Links.PointsToArchive) is { } archive)
            {
                r.Evidence.Add(new Evidence("pdf", "PDF_URI_ARCHIVE", Links.ForEvidence(archive)));
            }
            if (r.Links.FirstOrDefault(Links.HasIpHost) is { } ip)
            {
                r.Evidence.Add(new Evidence("pdf", "PDF_URI_IP", Links.ForEvidence(ip)));
            }
            if (auto != null)
            {
                r.Evidence.Add(new Evidence("pdf", "PDF_URI_AUTO", Links.ForEvidence(auto)));
            }
        }

        /// <summary>URI opened automatically (/OpenAction or an /AA event) - direct or via a
        /// referenced action object, also one that an /AA event references.</summary>
        private static string AutoUri(PdfDocument doc, string t)
        {
            // Each /OpenAction or /AA match supplies a dictionary, either inline (up to the first
            // >> within 800 chars) or by reference to a normalized object. An unresolvable
            // reference yields an empty string.
            foreach (Match action in AutoActionRegex().Matches(t))
            {
                var dict = action.Groups["inline"].Success ? action.Groups["inline"].Value
                    : int.TryParse(action.Groups["ref"].Value, out var num) && doc.Objects.TryGetValue(num, out var o) ? Normalize(o.Text) : "";
                // The events of an /AA dictionary may name their actions as separate objects,
                // which are read with it.
                if (action.Value.StartsWith("/AA", StringComparison.Ordinal))
                {
                    // Only one level is followed; references inside the appended objects are not
                    // resolved further.
                    foreach (Match re in Regex.Matches(dict, @"(\d+)\s+\d+\s+R\b", RegexOptions.None, TimeSpan.FromSeconds(1)))
                    {
                        dict += int.TryParse(re.Groups[1].Value, out var n) && doc.Objects.TryGetValue(n, out var a) ? " " + Normalize(a.Text) : "";
                    }
                }
                // The dictionary must declare the action type /S /URI; any other action is
                // skipped.
                if (!UriActionRegex().IsMatch(dict))
                {
                    continue;
                }

                // Returns the first /URI string that starts with "http" case-insensitively. It is
                // not trimmed and not checked for "://".
                var from = dict.IndexOf("/URI", StringComparison.Ordinal);
                while (from >= 0)
                {
                    var uri = PdfDocument.ReadString(dict, from + 4, out _);
                    if (uri != null && uri.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                    {
                        return uri;
                    }

                    from = dict.IndexOf("/URI", from + 4, StringComparison.Ordinal);
                }
            }

            return null;
        }

        /// <summary>
        /// A new array is built on each access.
        /// </summary>
        private static string[] OfficialViewerHosts => ["adobe.com", "microsoft.com", "foxit.com", "pdf-xchange.com", "tracker-software.com"];

        /// <summary>
        /// Runs only when links exist. It gathers /Title, /Subject and /Keywords strings plus the
        /// operands of text-show operators, then tests the collapsed text for lure wording.
        /// Evidence is added only if at least one link points outside the listed viewer hosts.
        /// </summary>
        private static void ReadLure(PdfDocument doc, Report r)
        {
            if (r.Links.Count == 0)
            {
                return;
            }

            var extra = new StringBuilder();
            var inflateBudget = 16L * 1024 * 1024;
            foreach (var o in doc.Objects.Values)
            {
                // Limits are checked only when an object starts, so a single object can push past
                // 400000 chars or the 16 MiB decode budget.
                if (extra.Length > 400_000 || inflateBudget <= 0)
                {
                    break;
                }

                var t = Normalize(o.Text);
                foreach (var key in new[] { "/Title", "/Subject", "/Keywords" })
                {
                    if (t.Contains(key, StringComparison.Ordinal))
                    {
                        var v = PdfDocument.StringValue(t, key);
                        if (v is { Length: > 0 })
                        {
                            extra.Append(v).Append(' ');
                        }
                    }
                }

                // Skips images, attachments, xref, object stream, metadata and font streams, plus
                // streams whose StreamLength is above 4 MiB.
                if (o.HasStream && !NotContentRegex().IsMatch(t) && o.StreamLength <= 4 * 1024 * 1024)
                {
                    var content = doc.DecodeStream(o);
                    if (content != null)
                    {
                        inflateBudget -= content.Length;
                        var s = Encoding.Latin1.GetString(content);
                        // A quick test for the operator names before the heavier regex runs.
                        if (s.Contains("Tj", StringComparison.Ordinal) || s.Contains("TJ", StringComparison.Ordinal))
                        {
                            foreach (Match show in TextShowRegex().Matches(s))
                            {
                                var op = show.Value;
                                // Pulls every parenthesized string out of the operator. Strings in
                                // a TJ array are joined without separators, and the numbers
                                // between them are skipped.
                                var i = 0;
                                while (i < op.Length)
                                {
                                    var open = op.IndexOf('(', i);
                                    if (open < 0)
                                    {
                                        break;
                                    }

                                    var str = PdfDocument.ReadString(op, open, out var after);
                                    if (str != null)
                                    {
                                        extra.Append(str);
                                    }

                                    // Math.Max guarantees the loop advances even if ReadString
                                    // reports an end at or before the opening parenthesis.
                                    i = Math.Max(after, open + 1);
                                }

                                // A space separates the text of successive operators.
                                extra.Append(' ');
                                if (extra.Length > 400_000)
                                {
                                    break;
                                }
                            }
                        }
                    }
                }
            }

            // The lure regex is written in lower case only, so the text is lowercased and
            // whitespace runs are squeezed first.
            var text = Collapse(extra.ToString());
            var match = LureRegex().Match(text);
            if (match is { Success: true } && r.Links.Any(l => !IsOfficial(l)))
            {
                // The evidence value is cut to 80 chars.
                r.Evidence.Add(new Evidence("pdf", "PDF_LURE", match.Value.Length > 80 ? match.Value[..80] : match.Value));
            }
        }

        /// <summary>
        /// A URL with no readable host counts as not official.
        /// </summary>
        private static bool IsOfficial(string url)
        {
            var host = Links.Host(url);
            return host != null && OfficialViewerHosts.Any(h => Links.SameSite(host, h));
        }

        /// <summary>
        /// Collapses each run of whitespace to one space and lowercases everything else with the
        /// invariant culture, so "Update  the\nREADER" becomes "update the reader". Leading
        /// whitespace stays as a single space.
        /// </summary>
        private static string Collapse(string s)
        {
            var sb = new StringBuilder(s.Length);
            var space = false;
            foreach (var c in s)
            {
                if (char.IsWhiteSpace(c))
                {
                    if (!space)
                    {
                        sb.Append(' ');
                    }

                    space = true;
                }
                else
                {
                    sb.Append(char.ToLowerInvariant(c));
                    space = false;
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Counts non-overlapping hits and ignores any hit followed by a letter or digit. For
        /// example, "/AA /AAx /AA" gives 2 for PDF_AUTOACTION.
        /// </summary>
        private static void Count(string text, Dictionary<string, int> counts)
        {
            foreach (var (name, key) in Names)
            {
                int from = 0, hits = 0;
                while ((from = text.IndexOf(name, from, StringComparison.Ordinal)) >= 0)
                {
                    var next = from + name.Length;
                    if (next >= text.Length || !char.IsLetterOrDigit(text[next]))
                    {
                        hits++;
                    }

                    from = next;
                }

                if (hits > 0)
                {
                    counts[key] = counts.GetValueOrDefault(key) + hits;
                }
            }
        }

        /// <summary>Resolves #xx escapes in names (e.g. /Open#41ction = /OpenAction).</summary>
        internal static string Normalize(string text)
        {
            // Text without '#' is returned unchanged. Otherwise only names containing at least one
            // #xx are rewritten, so "/J#53" becomes "/JS". A '#' not followed by two hex digits is
            // kept as it is.
            if (!text.Contains('#'))
            {
                return text;
            }

            return HexNameRegex().Replace(text, m =>
            {
                var sb = new StringBuilder(m.Length);
                var value = m.Value;
                for (var j = 0; j < value.Length; j++)
                {
                    if (value[j] == '#' && j + 2 < value.Length && Uri.IsHexDigit(value[j + 1]) && Uri.IsHexDigit(value[j + 2]))
                    {
                        sb.Append((char)Convert.ToInt32(value.Substring(j + 1, 2), 16));
                        j += 2;
                    }
                    else
                    {
                        sb.Append(value[j]);
                    }
                }

                return sb.ToString();
            });
        }

        /// <summary>
        /// Matches a whole name that contains at least one #xx escape. All regex timeouts in this
        /// class are in milliseconds.
        /// </summary>
        [GeneratedRegex(@"/[A-Za-z0-9#]*#[0-9A-Fa-f]{2}[A-Za-z0-9#]*", RegexOptions.None, 10000)]
        private static partial Regex HexNameRegex();

        /// <summary>
        /// Matches either /Encrypt inside a trailer dictionary before the first '&gt;', or an
        /// indirect /Encrypt reference anywhere.
        /// </summary>
        [GeneratedRegex(@"trailer\s*<<[^>]*/Encrypt|/Encrypt\s+\d+\s+\d+\s+R", RegexOptions.Singleline, 10000)]
        private static partial Regex EncryptRegex();

        /// <summary>
        /// Captures a /F string of 1 to 260 chars that follows /Launch with no '&gt;' in between.
        /// </summary>
        [GeneratedRegex(@"/Launch[^>]*?/F\s*\(([^)]{1,260})\)", RegexOptions.Singleline, 10000)]
        private static partial Regex LaunchTargetRegex();

        [GeneratedRegex(@"/Type\s*/EmbeddedFile\b", RegexOptions.None, 1000)]
        private static partial Regex EmbeddedTypeRegex();

        /// <summary>
        /// The named groups ref and inline tell AutoUri whether to resolve an object or use the
        /// text directly.
        /// </summary>
        [GeneratedRegex(@"/(?:OpenAction|AA)\s*(?:(?<ref>\d+)\s+\d+\s+R|(?<inline><<.{0,800}?>>))", RegexOptions.Singleline, 1000)]
        private static partial Regex AutoActionRegex();

        [GeneratedRegex(@"/S\s*/URI\b", RegexOptions.None, 1000)]
        private static partial Regex UriActionRegex();

        /// <summary>
        /// Stream kinds that hold no page text; ReadLure does not decode them.
        /// </summary>
        [GeneratedRegex(@"/Subtype\s*/Image\b|/Type\s*/(?:EmbeddedFile|XRef|ObjStm|Metadata)\b|/Length1\b|/Subtype\s*/(?:Type1C|CIDFontType0C|OpenType)\b", RegexOptions.None, 1000)]
        private static partial Regex NotContentRegex();

        /// <summary>
        /// Matches a string of up to 2000 chars shown with Tj, ' or ", or an array of up to 8000
        /// chars shown with TJ.
        /// </summary>
        [GeneratedRegex(@"\((?:\\.|[^\\)]){0,2000}\)\s*(?:Tj|'|"")|\[(?:[^\]]){0,8000}\]\s*TJ", RegexOptions.Singleline, 5000)]
        private static partial Regex TextShowRegex();

        /// <summary>
        /// Phrases in English and German about installing or updating a viewer, content that cannot
        /// be displayed, or a protected document. They are matched against text that Collapse has
        /// already lowercased.
        /// </summary>
        [GeneratedRegex(@"(?:pdf|adobe|acrobat)[ \-]?(?:viewer|reader)\b.{0,80}?(?:install|update|aktualisier|herunterlad|download|neueste|latest|erforderlich|required)|(?:install|update|aktualisier|herunterlad|download)\w*.{0,60}?(?:pdf|adobe|acrobat)[ \-]?(?:viewer|reader)\b|(?:kann|konnte|können|koennen)\s+nicht\s+(?:korrekt\s+|richtig\s+)?angezeigt|nicht\s+korrekt\s+angezeigt|(?:cannot|can't|could\s+not|couldn't|unable\s+to)\s+(?:be\s+)?display|(?:geschütztes|gesichertes|verschlüsseltes)\s+dokument|(?:protected|secured|encrypted)\s+(?:document|pdf|file)\b|dokument\s+ist\s+(?:geschützt|gesichert)", RegexOptions.CultureInvariant, 5000)]
        private static partial Regex LureRegex();
    }
}
