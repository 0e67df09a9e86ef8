/*
 * Decodes the page's bytes to text and caps it at 32 MiB of characters. It then tests that text
 * with lower-case substring checks and generated regular expressions for three behaviours:
 * building and saving a file, sending a password, and redirecting. Long base64 blocks are decoded
 * through MailInspector.DecodeBase64 and classified by FileSniffer.Detect, and TryAddPayload keeps
 * and names only the riskier kinds. Evidence, kept payloads and links from Links.FromHtml build up
 * in a single Report, which Inspect returns.
 */
using System.Text.RegularExpressions;
using BribeRio.Guard.Core.Model;

namespace BribeRio.Guard.Core.Content;

/// <summary>
/// What a web page file can do beyond being displayed: rebuild and save a file embedded
/// in it, ask for a password and send it somewhere else, or forward the reader to
/// another address.
/// </summary>
public static partial class HtmlInspector
{
    /// <summary>
    /// Filled by one Inspect call and then handed back; each payload pairs a display name with the
    /// decoded bytes.
    /// </summary>
    public sealed class Report
    {
        public List<Evidence> Evidence { get; } = [];
        public List<(string Name, byte[] Bytes)> Payloads { get; } = [];
        public List<string> Links { get; } = [];
    }

    /// <summary>
    /// maxPayloads counts kept payloads across both scan loops together, so data URIs found first
    /// can use up the whole quota.
    /// </summary>
    public static Report Inspect(ReadOnlySpan<byte> data, string fileName, long maxPayloadBytes, int maxPayloads = 5)
    {
        var report = new Report();
        var text = Decode(data);
        if (text.Length > 32 * 1024 * 1024)
        {
            text = text[..(32 * 1024 * 1024)];
        }

        // Kept beside the original text so substring tests ignore case, while the regexes, which
        // ignore case themselves, run on the original.
        var lower = text.ToLowerInvariant();
        var builtInSave = lower.Contains("mssaveoropenblob") || lower.Contains("mssaveblob");
        var blobSave = lower.Contains("createobjecturl") &&
                       (lower.Contains("new blob(") || lower.Contains("new file("));
        var downloadClick = DownloadAttrRegex().IsMatch(text) ||
                            lower.Contains(".click()") || lower.Contains("dispatchevent(");
        var decodesData = lower.Contains("atob(") || lower.Contains("uint8array") ||
                          lower.Contains("fromcharcode") || lower.Contains("base64");
        // A save path counts as built when it uses the msSaveOrOpenBlob family, a blob URL
        // together with a download or click trigger, or a download attribute next to an
        // application data URI.
        var built = builtInSave || (blobSave && downloadClick) ||
                    (DownloadAttrRegex().IsMatch(text) && lower.Contains("data:application/"));

        // Taken from the first download name or msSaveOrOpenBlob argument; for a.download =
        // "Rechnung.zip" it is Rechnung.zip. Detect gets it as a name hint, and it can become the
        // first payload's name.
        var suggested = DownloadNameRegex().Match(text) is { Success: true } named
            ? named.Groups["n"].Value.Trim()
            : null;
        // Shared by both loops and advanced only when TryAddPayload keeps a block, so kept
        // payloads are numbered 1, 2, 3 in the order they were kept.
        var index = 0;
        var largestEmbedded = 0L;
        foreach (Match match in DataUriRegex().Matches(text))
        {
            if (report.Payloads.Count >= maxPayloads)
            {
                break;
            }

            var bytes = MailInspector.DecodeBase64(System.Text.Encoding.ASCII.GetBytes(match.Groups["b"].Value), maxPayloadBytes + 1);
            // Updated before the kind and size checks, so blocks that are dropped still count
            // toward HTML_EMBEDDED_DATA below.
            largestEmbedded = Math.Max(largestEmbedded, bytes.Length);
            TryAddPayload(report, bytes, fileName, suggested, ref index, maxPayloadBytes);
        }

        // A large block of base64 in a string variable without the data: scheme still
        // rebuilds a file when the page asks to; only decoded content of a risky kind is
        // kept, since icons written out in base64 are ordinary.
        foreach (Match match in Base64LiteralRegex().Matches(text))
        {
            if (report.Payloads.Count >= maxPayloads)
            {
                break;
            }

            var encoded = match.Groups["b"].Value;
            var bytes = MailInspector.DecodeBase64(System.Text.Encoding.ASCII.GetBytes(encoded), maxPayloadBytes + 1);
            largestEmbedded = Math.Max(largestEmbedded, bytes.Length);
            TryAddPayload(report, bytes, fileName, suggested, ref index, maxPayloadBytes);
        }

        // A save mechanism alone is not enough; the page must also decode data or carry a kept
        // payload.
        if (built && (decodesData || report.Payloads.Count > 0))
        {
            report.Evidence.Add(new Evidence("html", "HTML_BUILDS_FILE", suggested ?? (builtInSave ? "msSaveOrOpenBlob" : "createObjectURL")));
        }

        if (report.Payloads.Count > 0)
        {
            // Only the text after the last " › " of each payload name is listed.
            report.Evidence.Add(new Evidence("html", "HTML_EMBEDDED_PAYLOAD",
                string.Join(", ", report.Payloads.Select(
                    static p => p.Name.Split(" › ")[^1]))));
        }
        else if (built && largestEmbedded >= 4096)
        {
            report.Evidence.Add(new Evidence("html", "HTML_EMBEDDED_DATA", largestEmbedded.ToString()));
        }

        if (PasswordInputRegex().IsMatch(text))
        {
            // Only absolute http or https actions match, so a relative action counts only through
            // the script network calls checked below.
            var action = FormActionRegex().Match(text);
            var target = action.Success ? Links.ForEvidence(action.Groups["u"].Value) : "";
            var opensElsewhere = action.Success ||
                                 lower.Contains("xmlhttprequest") ||
                                 lower.Contains("fetch(") ||
                                 lower.Contains("$.post(") ||
                                 lower.Contains("$.ajax(");
            // A password field with nowhere to send its value is not reported; when only script
            // calls qualify, the target stays empty.
            if (opensElsewhere)
            {
                report.Evidence.Add(new Evidence("html", "HTML_PASSWORD_FORM", target));
            }
        }

        var refresh = MetaRefreshRegex().Match(text);
        var jsRedirect = JsRedirectRegex().Match(text);
        // At most one redirect is recorded. A meta refresh wins, and a script redirect counts only
        // in text shorter than 200,000 characters.
        if (refresh.Success)
        {
            report.Evidence.Add(new Evidence("html", "HTML_REDIRECT", Links.ForEvidence(refresh.Groups["u"].Value)));
        }
        else if (jsRedirect.Success && text.Length < 200_000)
        {
            report.Evidence.Add(new Evidence("html", "HTML_REDIRECT", Links.ForEvidence(jsRedirect.Groups["u"].Value)));
        }

        foreach (var link in Links.FromHtml(text, 200))
        {
            report.Links.Add(link);
        }

        return report;
    }

    private static void TryAddPayload(Report r, byte[] bytes, string fileName, string? suggested, ref int index, long maxPayloadBytes)
    {
        // Blocks under 64 bytes are dropped, and so are blocks over the limit; Detect sees at most
        // the first 64 KiB of what is left.
        if (bytes.Length < 64 || bytes.Length > maxPayloadBytes)
        {
            return;
        }

        // The suggested name matters here: with a .msi or .msp suggestion, compound-file bytes
        // become Msi rather than OfficeLegacy.
        var kind = FileSniffer.Detect(bytes.AsSpan(0, Math.Min(bytes.Length, 64 * 1024)), suggested ?? "");
        if (kind is not (FileKind.Executable or FileKind.Msi or FileKind.Shortcut or FileKind.Script or
            FileKind.Zip or FileKind.OfficeOpenXml or FileKind.OfficeLegacy or FileKind.Pdf or FileKind.Rtf or
            FileKind.Rar or FileKind.SevenZip or FileKind.Cab or FileKind.DiskImage or FileKind.Gzip or FileKind.Html))
        {
            return;
        }

        index += 1;
        // Only the first kept payload takes the suggested name, reduced to its file part after
        // backslashes become slashes. Later ones are built from the source, e.g. page.html with
        // index 2 and kind Zip gives page-Daten-2.zip.
        var name = suggested is not null && index == 1
            ? Path.GetFileName(suggested.Replace('\\', '/'))
            : $"{Path.GetFileNameWithoutExtension(fileName)}-Daten-{index}{ExtensionOf(kind)}";
        // If the derived name is empty, the fallback is Daten-{index} with the kind's extension.
        r.Payloads.Add((name.Length > 0 ? name : $"Daten-{index}{ExtensionOf(kind)}", bytes));
    }

    private static string ExtensionOf(FileKind kind) => kind switch
    {
        FileKind.Executable => ".exe",
        FileKind.Msi => ".msi",
        FileKind.Zip => ".zip",
        FileKind.OfficeOpenXml => ".docx",
        FileKind.OfficeLegacy => ".doc",
        FileKind.Pdf => ".pdf",
        FileKind.Rtf => ".rtf",
        FileKind.Rar => ".rar",
        FileKind.SevenZip => ".7z",
        FileKind.Cab => ".cab",
        FileKind.DiskImage => ".iso",
        FileKind.Shortcut => ".lnk",
        FileKind.Gzip => ".gz",
        FileKind.Html => ".html",
        FileKind.Script => ".js",
        _ => ".bin",
    };

    private static string Decode(ReadOnlySpan<byte> data)
    {
        // A UTF-16 byte-order mark selects the matching byte order, and the two mark bytes are
        // skipped before decoding.
        if (data.Length >= 2 && data[0] == 0xFF && data[1] == 0xFE)
        {
            return System.Text.Encoding.Unicode.GetString(data[2..]);
        }

        if (data.Length >= 2 && data[0] == 0xFE && data[1] == 0xFF)
        {
            return System.Text.Encoding.BigEndianUnicode.GetString(data[2..]);
        }

        // A UTF-8 byte-order mark is removed so it does not end up as a character at the start of
        // the text.
        if (data.Length >= 3 && data[0] == 0xEF && data[1] == 0xBB && data[2] == 0xBF)
        {
            data = data[3..];
        }

        // Strict UTF-8 first so a genuinely UTF-8 name survives; the many mail encodings
        // that are not fall back to Latin-1, which never fails and keeps the text intact.
        try
        {
            return new System.Text.UTF8Encoding(false, throwOnInvalidBytes: true).GetString(data);
        }
        catch (System.Text.DecoderFallbackException)
        {
            return System.Text.Encoding.Latin1.GetString(data);
        }
    }

    /// <summary>
    /// At least 1000 payload characters are required. Whitespace and backslashes may appear inside
    /// the match so that wrapped or escaped data still matches; the media type and any parameters
    /// are optional.
    /// </summary>
    [GeneratedRegex(@"data:(?<t>[a-z0-9.+\-]+/[a-z0-9.+\-]+)?(?:;[a-z0-9=\-]+)*;base64,(?<b>[A-Za-z0-9+/=\s\\]{1000,})", RegexOptions.IgnoreCase, 5000)]
    private static partial Regex DataUriRegex();

    // Base64 quoted straight in a script (var b64 = "TVqQAAMAAAAEAAAA..."); matches a
    // quoted literal of plausible base64 whose length and padding suggest an encoded
    // file rather than an ordinary string such as a hash.
    [GeneratedRegex(@"[""'`](?<b>[A-Za-z0-9+/]{4000,}={0,2})[""'`]", RegexOptions.None, 5000)]
    private static partial Regex Base64LiteralRegex();

    /// <summary>
    /// Matches either a script assignment to .download or a download attribute with a quoted value.
    /// </summary>
    [GeneratedRegex(@"(?:\.download\s*=|\bdownload\s*=\s*[""'])", RegexOptions.IgnoreCase, 2000)]
    private static partial Regex DownloadAttrRegex();

    /// <summary>
    /// The [^,]{1,200} part skips the first msSave argument, so the quoted second argument is
    /// captured; the name must end in a dot and an extension of 1 to 8 characters.
    /// </summary>
    [GeneratedRegex(@"(?:\.download\s*=\s*|\bdownload\s*=\s*|mssaveoropenblob\s*\([^,]{1,200},\s*|mssaveblob\s*\([^,]{1,200},\s*)[""'](?<n>[^""'<>\r\n]{1,120}\.[a-z0-9]{1,8})[""']", RegexOptions.IgnoreCase, 2000)]
    private static partial Regex DownloadNameRegex();

    /// <summary>
    /// The type value may be quoted or unquoted.
    /// </summary>
    [GeneratedRegex(@"<input\b[^>]*\btype\s*=\s*[""']?password", RegexOptions.IgnoreCase, 2000)]
    private static partial Regex PasswordInputRegex();

    [GeneratedRegex(@"<form\b[^>]*\baction\s*=\s*[""']?(?<u>https?://[^""'\s>]+)", RegexOptions.IgnoreCase, 2000)]
    private static partial Regex FormActionRegex();

    /// <summary>
    /// Matches only when http-equiv comes before content inside the same meta tag, and only for
    /// absolute http or https targets.
    /// </summary>
    [GeneratedRegex(@"<meta\b[^>]*http-equiv\s*=\s*[""']?refresh[^>]*content\s*=\s*[""']?\s*\d*\s*;?\s*url\s*=\s*['""]?(?<u>https?://[^""'\s>]+)", RegexOptions.IgnoreCase, 2000)]
    private static partial Regex MetaRefreshRegex();

    // A redirect performed in script, which takes the reader forward without asking.
    [GeneratedRegex(@"(?:window\.|document\.|self\.|top\.)?location(?:\.href)?\s*(?:=|\.replace\(|\.assign\()\s*[""'](?<u>https?://[^""'\s]+)", RegexOptions.IgnoreCase, 2000)]
    private static partial Regex JsRedirectRegex();
}
