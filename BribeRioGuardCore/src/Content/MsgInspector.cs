using System.Buffers.Binary;
using System.Formats.Asn1;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Text.Unicode;
using BribeRio.Guard.Core.Model;

namespace BribeRio.Guard.Core.Content;

/// <summary>
/// Öffnet Outlook-MSG-Dateien (CFB) und liefert eine <see cref="MailMessage"/>:
/// Header, Text- und HTML-Bodies, Attachments sowie eingebettete Messages
/// und S/MIME mit pkcs7-signature/pkcs7-mime.
///
/// Jeder Teil wird einzeln gelesen und kann fehlschlagen, ohne den Rest zu
/// verlieren. Konsequenzen von Einschraenkungen stehen in <see cref="MailMessage.Unchecked"/>,
/// nie als Gesamturteil des Dokuments.
/// </summary>
public static partial class MsgInspector
{
    // Stream name prefixes of the CFB layout.
    private const string PropertiesStream = "__properties_version1.0";
    private const string SubstgPrefix = "__substg1.0_";    // + 8 hex digits type
    private const string AttachPrefix = "__attach_version1.0_#";
    private const string RecipPrefix = "__recip_version1.0_#";

    // Property types (low 16 bits of the property tag).
    private const ushort PtInt16 = 0x0002;
    private const ushort PtInt32 = 0x0003;
    private const ushort PtBoolean = 0x000B;
    private const ushort PtObject = 0x000D;
    private const ushort PtString8 = 0x001E;
    private const ushort PtUnicode = 0x001F;
    private const ushort PtTime = 0x0040;
    private const ushort PtBinary = 0x0102;

    // Property identifiers (high 16 bits of the tag).
    private const ushort PidMessageClass = 0x001A;
    private const ushort PidSubject = 0x0037;
    private const ushort PidClientSubmitTime = 0x0039;
    private const ushort PidSubjectPrefix = 0x003D;
    private const ushort PidSentRepresentingName = 0x0042;
    private const ushort PidSentRepresentingEmail = 0x0065;
    private const ushort PidTransportHeaders = 0x007D;
    private const ushort PidSenderName = 0x0C1A;
    private const ushort PidSenderEmail = 0x0C1F;
    private const ushort PidDisplayTo = 0x0E04;
    private const ushort PidDeliveryTime = 0x0E06;
    private const ushort PidNormalizedSubject = 0x0E1D;
    private const ushort PidInternetCodepage = 0x3FDE;
    private const ushort PidMessageCodepage = 0x3FFD;
    private const ushort PidSenderSmtp = 0x5D01;
    private const ushort PidSentRepresentingSmtp = 0x5D02;
    private const ushort PidBody = 0x1000;
    private const ushort PidRtfCompressed = 0x1009;
    private const ushort PidHtml = 0x1013;

    // Recipient and attachment storages.
    private const ushort PidRecipientType = 0x0C15;
    private const ushort PidDisplayName = 0x3001;
    private const ushort PidEmailAddress = 0x3003;
    private const ushort PidSmtpAddress = 0x39FE;
    private const ushort PidAttachData = 0x3701;
    private const ushort PidAttachExtension = 0x3703;
    private const ushort PidAttachFilename = 0x3704;
    private const ushort PidAttachMethod = 0x3705;
    private const ushort PidAttachLongFilename = 0x3707;
    private const ushort PidAttachMimeTag = 0x370E;
    private const ushort PidAttachContentId = 0x3712;
    private const ushort PidAttachFlags = 0x3714;
    private const ushort PidAttachmentHidden = 0x7FFE;

    // Limits.
    private const long MaxPropertyBytes = 4 * 1024 * 1024;
    private const long MaxHeaderBytes = 4 * 1024 * 1024;
    private const long MaxBodyBytes = 32 * 1024 * 1024;
    /// <summary>
    /// Counts multipart and CMS nesting inside one S/MIME container, which starts at 0.
    /// </summary>
    private const int MaxMimeDepth = 16;
    private const int MaxMimeParts = 2000;
    private const int MaxRecipients = 500;

    /// <summary>True when the compound file looks like an Outlook message.</summary>
    public static bool IsMsg(CompoundFile cf)
    {
        var properties = false;
        var substg = false;
        foreach (var entry in cf.Entries)
        {
            // Only top level streams count. A path containing '/' is nested.
            if (!entry.IsStream || entry.Path.Length == 0 || entry.Path.Contains('/'))
                continue;
            if (entry.Name.Equals(PropertiesStream, StringComparison.OrdinalIgnoreCase))
                properties = true;
            else if (entry.Name.StartsWith(SubstgPrefix, StringComparison.OrdinalIgnoreCase))
                substg = true;
        }
        return properties && substg;
    }

    /// <summary>
    /// Reads a message from an opened compound file. Never throws for bad
    /// content, broken parts are collected in <see cref="MailMessage.Unchecked"/>.
    /// </summary>
    /// <param name="maxAttachmentBytes">Per attachment read limit. Lets a
    /// pre-extraction size check run before more of the data is read.</param>
    /// <param name="maxAttachments">Budget for attachments, recipients and MIME
    /// parts across all nesting levels of one document.</param>
    public static MailMessage Parse(CompoundFile cf, long maxAttachmentBytes, int maxAttachments, int maxDepth = 3)
    {
        var msg = new MailMessage();
        try
        {
            ReadMessage(new Reader
            {
                Cf = cf,
                MaxAttachmentBytes = maxAttachmentBytes,
                MaxAttachments = maxAttachments,
                MaxDepth = maxDepth,
                Children = ChildrenOf(cf)
            },
                "", 32, 0, Windows1252, msg);
        }
        catch (OperationCanceledException)
        {
            // Cancellation passes through. Any other exception becomes one "MSG" entry, and what
            // was read so far is returned.
            throw;
        }
        catch (Exception ex)
        {
            msg.Unchecked.Add(Failure(ex, "MSG"));
        }
        return msg;
    }

    // Parent path ("" for the top level) to child storages and streams.
    private static Dictionary<string, List<CompoundFile.Entry>> ChildrenOf(CompoundFile cf)
    {
        // Case-insensitive, matching the name comparisons elsewhere.
        var map = new Dictionary<string, List<CompoundFile.Entry>>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in cf.Entries)
        {
            // The root entry (empty path) and entries that are neither stream nor storage are left
            // out.
            if (entry.Path.Length == 0 || !(entry.IsStream || entry.Type == CompoundFile.EntryType.Storage))
                continue;
            // Example: "__attach_version1.0_#00000000/__substg1.0_37010102" is filed under
            // "__attach_version1.0_#00000000".
            var i = entry.Path.LastIndexOf('/');
            var parent = i < 0 ? "" : entry.Path.Substring(0, i);
            if (!map.TryGetValue(parent, out var list))
                map[parent] = list = [];
            list.Add(entry);
        }
        return map;
    }

    // ---------------------------------------------------------------------
    // Property storage: __properties_version1.0 plus __substg1.0_TTTTVVVV.

    private sealed class Bag
    {
        public required List<CompoundFile.Entry> Children { get; init; }
        /// <summary>
        /// Keyed by the full tag from Tag(id, type). Example: id 0x0037 with type 0x001F gives
        /// 0x0037001F, the stream "__substg1.0_0037001F".
        /// </summary>
        public Dictionary<uint, CompoundFile.Entry> Variable { get; } = new();
        public Dictionary<ushort, (ushort Type, ulong Value)> Fixed { get; } = new();
        /// <summary>
        /// Open replaces this with the storage's own code page or the parent's.
        /// </summary>
        public Encoding Ansi { get; set; } = Windows1252;
    }

    /// <summary>
    /// One instance per Parse call. Its counters and flags are shared by every nesting level, so
    /// the limits cover the whole document.
    /// </summary>
    internal sealed class Reader
    {
        public required CompoundFile Cf { get; init; }
        public required long MaxAttachmentBytes { get; init; }
        public required int MaxAttachments { get; init; }
        public required int MaxDepth { get; init; }
        public required Dictionary<string, List<CompoundFile.Entry>> Children { get; init; }
        public int Attachments;
        public int MimeParts;
        public bool AttachmentLimitReported;
        public bool MimeLimitReported;
    }

    /// <summary>
    /// Latin-1 stands in when the provider has no 1252.
    /// </summary>
    private static Encoding Windows1252 { get; } = CodePagesEncodingProvider.Instance.GetEncoding(1252) ?? Encoding.Latin1;

    private static Bag Open(
        Reader r, string path, int headerSize, Encoding inheritedAnsi,
        MailMessage report, bool required = true)
    {
        var bag = new Bag { Children = r.Children.GetValueOrDefault(path) ?? [] };
        CompoundFile.Entry? properties = null;
        foreach (var child in bag.Children)
        {
            // The first entry of each tag is kept.
            if (child.Name.Length == SubstgPrefix.Length + 8 &&
                child.Name.StartsWith(SubstgPrefix, StringComparison.OrdinalIgnoreCase) &&
                uint.TryParse(child.Name.AsSpan(SubstgPrefix.Length), NumberStyles.AllowHexSpecifier,
                    CultureInfo.InvariantCulture, out var tag))
            {
                // Names must be the prefix plus exactly 8 hex digits. Anything else is ignored.
                bag.Variable.TryAdd(tag, child);
            }
            else if (child.IsStream && child.Name.Equals(PropertiesStream, StringComparison.OrdinalIgnoreCase))
            {
                // A second properties stream is ignored.
                properties ??= child;
            }
        }

        if (properties != null)
        {
            if (Read(r, properties, MaxPropertyBytes, report, "MSG_PROPERTIES") is { } data)
                ReadFixed(data, headerSize, bag, report);
        }
        else if (required)
        {
            // required is false only for recipient storages, whose problems go to a scratch
            // report.
            report.Unchecked.Add(new UncheckedPart(UncheckedReason.Damaged, "MSG_PROPERTIES"));
        }

        // The message code page is preferred here. HtmlBody uses the opposite order.
        var codepage = Int(bag, PidMessageCodepage) ?? Int(bag, PidInternetCodepage);
        // CodePage refuses UTF-7, UTF-16 and UTF-32 here, so ANSI streams are never decoded as one
        // of these.
        bag.Ansi = (codepage is { } cp ? CodePage(cp) : null) ?? inheritedAnsi;
        return bag;
    }

    // __properties_version1.0: header, then 16 byte property entries. The top
    // level object has a 32 byte header, embedded messages 24, attachments and
    // recipients 8. Files with other sizes exist, so the entries are searched
    // in the 32 and 24 byte header variants too.
    private static void ReadFixed(byte[] data, int headerSize, Bag bag, MailMessage report)
    {
        var start = headerSize;
        if (data.Length < start || (data.Length - start) % 16 != 0)
        {
            // Only the 32 and 24 byte layouts stand in for each other. An 8 byte header that does
            // not fit is reported at once. Example: a 24 byte header with three entries is 72
            // bytes. With headerSize 32 that leaves 40, not a multiple of 16, so 24 is tried and
            // fits.
            var guess = headerSize == 32 ? 24 : headerSize == 24 ? 32 : -1;
            if (guess > 0 && data.Length >= guess && (data.Length - guess) % 16 == 0)
                start = guess;
            else
                report.Unchecked.Add(new UncheckedPart(UncheckedReason.Damaged, "MSG_PROPERTIES"));
        }

        // After a report the entries are still read from headerSize. A stream shorter than the
        // header yields none.
        for (var pos = start; pos + 16 <= data.Length; pos += 16)
        {
            // Each entry is a 4 byte tag (type low, id high), 4 bytes not read here, and the 8
            // byte value at offset 8.
            var dword = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(pos));
            var type = (ushort)dword;
            var id = (ushort)(dword >> 16);
            // Only types with a value stored inline are kept.
            if (type is PtInt16 or PtInt32 or PtBoolean or PtTime)
                bag.Fixed.TryAdd(id, (type, BinaryPrimitives.ReadUInt64LittleEndian(data.AsSpan(pos + 8))));
        }
    }

    private static uint Tag(ushort id, ushort type) => ((uint)id << 16) | type;

    private static int? Int(Bag bag, ushort id) =>
        bag.Fixed.TryGetValue(id, out var p)
            ? p.Type switch
            {
                PtInt16 => (short)(ushort)p.Value,
                PtInt32 => (int)(uint)p.Value,
                _ => (int?)null
            }
            : null;

    private static bool Bool(Bag bag, ushort id) =>
        bag.Fixed.TryGetValue(id, out var p) && p.Type == PtBoolean && (p.Value & 0xFFFF) != 0;

    private static ulong? Time(Bag bag, ushort id) =>
        bag.Fixed.TryGetValue(id, out var p) && p.Type == PtTime ? p.Value : null;

    // Unicode (PtUnicode) beats the ANSI (PtString8) stream of the same name.
    // The stream is one NUL terminated string. whole keeps the text after an
    // embedded NUL too and only trims trailing NULs.
    private static string? Text(
        Reader r, Bag bag, ushort id, MailMessage report,
        long max = MaxPropertyBytes, bool whole = false)
    {
        // Example: id 0x0037 is reported as "MSG_PROPERTY:0037".
        var detail = id is PidBody or PidHtml ? "MSG_BODY" : "MSG_PROPERTY:" + id.ToString("X4", CultureInfo.InvariantCulture);
        string? value = null;
        if (bag.Variable.TryGetValue(Tag(id, PtUnicode), out var unicode) && unicode.IsStream)
        {
            if (Read(r, unicode, max, report, detail) is { } bytes)
                value = Encoding.Unicode.GetString(bytes, 0, bytes.Length & ~1);
        }
        // The ANSI stream is read whenever no Unicode value came out, also when the Unicode stream
        // was too large or damaged and reported.
        if (value == null && bag.Variable.TryGetValue(Tag(id, PtString8), out var ansi) && ansi.IsStream
            && Read(r, ansi, max, report, detail) is { } raw)
        {
            value = bag.Ansi.GetString(raw);
        }
        if (value == null)
            return null;
        if (whole)
            return value.TrimEnd('\0');
        // Without whole, text after the first NUL is discarded.
        var nul = value.IndexOf('\0');
        return nul < 0 ? value : value[..nul];
    }

    // Streams above max are reported, not read; unreadable ones count as damaged.
    private static byte[]? Read(Reader r, CompoundFile.Entry entry, long max, MailMessage report, string detail)
    {
        // The size check comes before reading, so an oversized stream is never read.
        if (entry.Size > max)
        {
            report.Unchecked.Add(new UncheckedPart(UncheckedReason.TooLarge, detail));
            return null;
        }
        try
        {
            // A negative size gets past the > max test and is reported as damaged here.
            if (entry.Size < 0)
                throw new InvalidDataException("CFB_SIZE");
            return r.Cf.ReadStream(entry, max);
        }
        catch (Exception ex) when (ex is InvalidDataException or OverflowException or ArgumentException)
        {
            report.Unchecked.Add(new UncheckedPart(UncheckedReason.Damaged, detail));
            return null;
        }
    }

    // Each section is read on its own, a broken one costs that section only.
    internal static void Section(MailMessage msg, string where, Action action)
    {
        try
        {
            action();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            msg.Unchecked.Add(Failure(ex, where));
        }
    }

    // Damaged input explains itself in its message, anything else is internal.
    private static UncheckedPart Failure(Exception ex, string where) =>
        ex is InvalidDataException or EndOfStreamException or AsnContentException
            ? new UncheckedPart(UncheckedReason.Damaged, where + ":" + (ex is InvalidDataException ? ex.Message : ex.GetType().Name))
            : new UncheckedPart(UncheckedReason.ParserFailed, where + ":" + ex.GetType().Name);

    private static void ReadMessage(Reader r, string path, int headerSize, int depth, Encoding inheritedAnsi, MailMessage msg)
    {
        var bag = Open(r, path, headerSize, inheritedAnsi, msg);
        string? messageClass = null;
        // The header goes first because the message class it returns drives S/MIME handling in
        // ReadAttachments. If it fails, the class stays null and no missing S/MIME part is
        // reported.
        Section(msg, "MSG_HEADER", () => messageClass = ReadHeader(r, bag, msg));
        Section(msg, "MSG_BODY", () => ReadBodies(r, bag, msg));
        Section(msg, "MSG_ATTACH", () => ReadAttachments(r, bag, depth, messageClass, msg));
    }

    private static string? ReadHeader(Reader r, Bag bag, MailMessage msg)
    {
        var messageClass = Text(r, bag, PidMessageClass, msg);
        // Subject, else the prefix joined with the normalized subject as stored.
        msg.Subject = Clean(Text(r, bag, PidSubject, msg)) ?? Clean(Text(r, bag, PidSubjectPrefix, msg)
            + Text(r, bag, PidNormalizedSubject, msg));

        // First value that looks like an address, else the sender's or the
        // sent-representing address as stored.
        var senderEmail = Text(r, bag, PidSenderEmail, msg);
        var representingEmail = Text(r, bag, PidSentRepresentingEmail, msg);
        // The first candidate containing '@' wins, in this order: sender SMTP, sender address,
        // representing SMTP, representing address.
        var email = new[] { Text(r, bag, PidSenderSmtp, msg), senderEmail,
            Text(r, bag, PidSentRepresentingSmtp, msg), representingEmail }
            .FirstOrDefault(s => s?.Contains('@') == true)
            ?? senderEmail ?? representingEmail;
        // The sender name comes first even when the address came from the representing side.
        msg.From = Address(Text(r, bag, PidSenderName, msg) ?? Text(r, bag, PidSentRepresentingName, msg), email);

        // PidTagDisplayTo, else the To recipients of the recipient storages.
        msg.To = Clean(Text(r, bag, PidDisplayTo, msg)) ?? Recipients(r, bag);

        // ClientSubmitTime beats MessageDeliveryTime.
        msg.Date = IsoTime(Time(bag, PidClientSubmitTime)) ?? IsoTime(Time(bag, PidDeliveryTime));

        // Transport headers fill what is still missing.
        var headers = Text(r, bag, PidTransportHeaders, msg, whole: true);
        // Read whole so NULs inside do not cut the block. Only fields still unset are filled.
        if (!string.IsNullOrWhiteSpace(headers))
            ApplyHeaders(ParseHeaders(headers), msg);

        return messageClass;
    }

    // Display addresses of the To recipients (type 1) from the
    // __recip_version1.0 storages, used when PidTagDisplayTo is missing.
    private static string? Recipients(Reader r, Bag message)
    {
        // Problems in recipient storages go to this throwaway report and never reach Unchecked.
        var scratch = new MailMessage();
        var lines = new List<string>();
        // At most 500 storages, in hex suffix order.
        foreach (var child in Sorted(message.Children, RecipPrefix).Take(MaxRecipients))
        {
            var bag = Open(r, child.Path, 8, message.Ansi, scratch, required: false);
            // A missing type counts as To. Only the low four bits are compared, so 0x11 counts as
            // To as well.
            if (((Int(bag, PidRecipientType) ?? 1) & 0xF) != 1)
                continue;
            var smtp = Text(r, bag, PidSmtpAddress, scratch) ?? Text(r, bag, PidEmailAddress, scratch);
            if (Address(Text(r, bag, PidDisplayName, scratch), smtp) is { } line)
                lines.Add(line);
        }
        return lines.Count > 0 ? string.Join("; ", lines) : null;
    }

    private static string? Address(string? name, string? address)
    {
        name = Clean(name);
        address = Clean(address);
        // Example: name "A" and address "a@x" give "A <a@x>". A name equal to the address,
        // ignoring case, gives the address alone. Without an address the name is returned.
        return address == null
            ? name
            : name == null || name.Equals(address, StringComparison.OrdinalIgnoreCase)
                ? address
                : name + " <" + address + ">";
    }

    // Display line without control characters.
    private static string? Clean(string? s)
    {
        if (string.IsNullOrWhiteSpace(s))
            return null;
        // Control characters, tabs and line breaks included, become spaces before trimming, so
        // whitespace-only input gives null.
        if (s.Any(char.IsControl))
            s = string.Create(s.Length, s, (span, src) =>
            {
                for (var i = 0; i < src.Length; i++)
                    span[i] = char.IsControl(src[i]) ? ' ' : src[i];
            });
        s = s.Trim();
        return s.Length == 0 ? null : s;
    }

    private static string? IsoTime(ulong? fileTime)
    {
        // Zero and missing values give no date.
        if (fileTime is not (> 0 and <= 2650467743999999999UL))
            return null;
        var t = DateTime.FromFileTimeUtc((long)fileTime.Value);
        // Implausible years give no timestamp.
        return t.Year is >= 1970 and <= 4000 ? t.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture) : null;
    }

    // ---------------------------------------------------------------------
    // Body.

    private static void ReadBodies(Reader r, Bag bag, MailMessage msg)
    {
        var text = Text(r, bag, PidBody, msg, MaxBodyBytes, whole: true);
        if (!string.IsNullOrWhiteSpace(text))
            AppendText(msg.BodyText, text);

        // The HTML body also yields plain text.
        var html = HtmlBody(r, bag, msg);
        if (!string.IsNullOrWhiteSpace(html))
        {
            AppendText(msg.BodyHtml, html);
            // BodyText gathers the plain body and the text of the HTML body, so both may appear.
            AppendText(msg.BodyText, HtmlToText(html));
        }

        // RTF only as a fallback when neither text nor HTML is present.
        if (string.IsNullOrWhiteSpace(text) && string.IsNullOrWhiteSpace(html)
            && bag.Variable.TryGetValue(Tag(PidRtfCompressed, PtBinary), out var rtf)
            && rtf.IsStream)
        {
            ReadRtfBody(r, rtf, msg);
        }
    }

    private static void AppendText(StringBuilder sb, string text)
    {
        if (text.Length == 0)
            return;
        // Pieces are separated by one newline unless the previous one ends with one. Empty text
        // adds nothing.
        if (sb.Length > 0 && sb[^1] != '\n')
            sb.Append('\n');
        sb.Append(text);
    }

    private static string? HtmlBody(Reader r, Bag bag, MailMessage msg)
    {
        if (bag.Variable.TryGetValue(Tag(PidHtml, PtBinary), out var binary) && binary.IsStream)
        {
            // Binary PR_HTML carries no encoding of its own, it is detected.
            return Read(r, binary, MaxBodyBytes, msg, "MSG_BODY") is { } bytes
                ? DecodeHtml(bytes, Int(bag, PidInternetCodepage) ?? Int(bag, PidMessageCodepage))
                : null;
        }
        return Text(r, bag, PidHtml, msg, MaxBodyBytes, whole: true);
    }

    // Document encoding: UTF-8/16 BOM, then the message codepage, then a meta
    // charset declaration in the first 4 KB, then strict UTF-8, then ANSI.
    private static string DecodeHtml(byte[] data, int? codepage)
    {
        if (data.Length >= 3 && data[0] == 0xEF && data[1] == 0xBB && data[2] == 0xBF)
            return Encoding.UTF8.GetString(data, 3, data.Length - 3).TrimEnd('\0');
        if (data.Length >= 2 && data[0] == 0xFF && data[1] == 0xFE)
            return Encoding.Unicode.GetString(data, 2, (data.Length - 2) & ~1).TrimEnd('\0');
        if (data.Length >= 2 && data[0] == 0xFE && data[1] == 0xFF)
            return Encoding.BigEndianUnicode.GetString(data, 2, (data.Length - 2) & ~1).TrimEnd('\0');
        // A message code page may select UTF-16 here. The meta charset goes through CodePage
        // without that permission, so a declared UTF-16 or UTF-7 falls through to the UTF-8 test.
        var encoding = (codepage is { } cp ? CodePage(cp, unicode: true) : null)
            ?? MetaCharset(data)
            ?? (Utf8.IsValid(data) ? Encoding.UTF8 : Windows1252);
        return encoding.GetString(data).TrimEnd('\0');
    }

    // First charset= declaration in the first 4 KB of the document.
    private static Encoding? MetaCharset(byte[] data)
    {
        // ASCII turns other bytes into '?', which does not disturb the search. Example:
        // charset="iso-8859-2" reads iso-8859-2.
        var head = Encoding.ASCII.GetString(data, 0, Math.Min(data.Length, 4096));
        var at = head.IndexOf("charset=", StringComparison.OrdinalIgnoreCase);
        if (at < 0)
            return null;
        at += "charset=".Length;
        while (at < head.Length && head[at] is ' ' or '"' or '\'')
            at++;
        var start = at;
        while (at < head.Length && (char.IsAsciiLetterOrDigit(head[at]) || head[at] is '-' or '.' or ':' or '_'))
            at++;
        return at > start && EncodingByName(head[start..at]) is { } enc ? CodePage(enc.CodePage, unicode: false) : null;
    }

    // Tags that start a new line in the plain text.
    private static readonly HashSet<string> BlockTags = new(StringComparer.Ordinal)
    {
        "br", "p", "div", "tr", "li", "ul", "ol", "table", "h1", "h2", "h3", "h4", "h5", "h6",
        "blockquote", "hr", "pre", "section", "article", "header", "footer"
    };

    /// <summary>Plain text of an HTML fragment.</summary>
    internal static string HtmlToText(string html)
    {
        // The capacity is capped at 1M characters. The builder still grows past it.
        var sb = new StringBuilder(Math.Min(html.Length, 1 << 20));
        var i = 0;
        var n = html.Length;
        while (i < n)
        {
            var lt = html.IndexOf('<', i);
            var end = lt < 0 ? n : lt;
            if (end > i)
                AppendHtmlText(sb, html.AsSpan(i, end - i));
            if (lt < 0)
                break;
            if (html.AsSpan(lt).StartsWith("<!--"))
            {
                var close = html.IndexOf("-->", lt + 4, StringComparison.Ordinal);
                // An unterminated comment hides the rest.
                i = close < 0 ? n : close + 3;
                continue;
            }
            var gt = html.IndexOf('>', lt + 1);
            // A '<' without a later '>' ends the conversion and drops the rest.
            if (gt < 0)
                break;
            var closing = html[lt + 1] == '/';
            var nameStart = closing ? lt + 2 : lt + 1;
            var p = nameStart;
            // The name holds letters and digits only, so "<br/>" gives "br" and "<!DOCTYPE" gives
            // an empty name.
            while (p < gt && char.IsAsciiLetterOrDigit(html[p]))
                p++;
            var name = html[nameStart..p].ToLowerInvariant();
            i = gt + 1;
            if (!closing && name is "script" or "style" or "title")
            {
                // Content of script, style and title is no readable text.
                var close = html.IndexOf("</" + name, i, StringComparison.OrdinalIgnoreCase);
                var cgt = close < 0 ? -1 : html.IndexOf('>', close);
                i = cgt < 0 ? n : cgt + 1;
                continue;
            }
            // Closing tags break lines too, so "</p>" adds one.
            if (BlockTags.Contains(name))
                sb.Append('\n');
            else if (name is "td" or "th")
                sb.Append(' ');
        }
        return Tidy(sb.ToString());
    }

    private static void AppendHtmlText(StringBuilder sb, ReadOnlySpan<char> raw)
    {
        // Entities are decoded before the whitespace mapping, so &nbsp; also becomes a space.
        var decoded = raw.Contains('&') ? WebUtility.HtmlDecode(raw.ToString()) : raw.ToString();
        foreach (var c in decoded)
            sb.Append(c is '\t' or '\n' or '\f' or '\r' or '\u00A0' ? ' ' : c);
    }

    // Runs of spaces collapse, line breaks are kept up to two in a row.
    private static string Tidy(string s)
    {
        var sb = new StringBuilder(s.Length);
        var newlines = 0;
        var space = false;
        foreach (var c in s)
        {
            // A newline cancels a pending space, so spaces around line breaks vanish.
            if (c == '\n') { newlines++; space = false; continue; }
            if (c == ' ') { space = true; continue; }
            // Leading whitespace is never written, and trailing whitespace never gets a following
            // character. Example: "a \n\n\n b " gives "a\n\nb".
            if (sb.Length > 0)
            {
                if (newlines > 0)
                    sb.Append('\n', Math.Min(newlines, 2));
                else if (space)
                    sb.Append(' ');
            }
            newlines = 0;
            space = false;
            sb.Append(c);
        }
        return sb.ToString();
    }

    private static void ReadRtfBody(Reader r, CompoundFile.Entry entry, MailMessage msg)
    {
        if (Read(r, entry, MaxBodyBytes, msg, "MSG_RTF_BODY") is not { } data)
            return;
        byte[] rtf;
        try
        {
            rtf = DecompressRtf(data, MaxBodyBytes);
        }
        catch (NotSupportedException)
        {
            msg.Unchecked.Add(new UncheckedPart(UncheckedReason.Unsupported, "MSG_RTF_BODY"));
            return;
        }
        catch (InvalidDataException ex)
        {
            // Only RTF_TOO_LARGE counts as too large. Every other code counts as damaged.
            msg.Unchecked.Add(new UncheckedPart(
                ex.Message == "RTF_TOO_LARGE" ? UncheckedReason.TooLarge : UncheckedReason.Damaged, "MSG_RTF_BODY"));
            return;
        }
        var (html, text, hasObject) = ReadRtf(rtf);
        if (html != null)
            AppendText(msg.BodyHtml, html);
        AppendText(msg.BodyText, text);
        // The text is kept and the embedded object is only reported.
        if (hasObject)
            msg.Unchecked.Add(new UncheckedPart(UncheckedReason.Unsupported, "MSG_RTF_OBJECT"));
    }

    // CRC-32 table of [MS-OXRTFCP] (reversed polynomial 0xEDB88320).
    private static uint[] BuildCrcTable()
    {
        var table = new uint[256];
        for (uint i = 0; i < 256; i++)
        {
            var c = i;
            for (var bit = 0; bit < 8; bit++)
                c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
            table[i] = c;
        }
        return table;
    }

    private static readonly uint[] CrcTable = BuildCrcTable();

    internal static uint RtfCrc(ReadOnlySpan<byte> data)
    {
        // Starts at zero with no final inversion, so results differ from the common CRC-32 over
        // the same table.
        uint c = 0;
        foreach (var b in data)
            c = CrcTable[(c ^ b) & 0xFF] ^ (c >> 8);
        return c;
    }

    private const uint RtfCompressed = 0x75465A4C;      // "LZFu"
    private const uint RtfUncompressed = 0x414C454D;    // "MELA"

    // Preset dictionary of the LZFu compression.
    private static readonly byte[] RtfDictionary = Encoding.ASCII.GetBytes(
        "{\\rtf1\\ansi\\mac\\deff0\\deftab720{\\fonttbl;}{\\f0\\fnil \\froman \\fswiss \\fmodern \\fscript \\fdecor MS Sans SerifSymbolArialTimes New RomanCourier{\\colortbl\\red0\\green0\\blue0\r\n\\par \\pard\\plain\\f0\\fs20\\b\\i\\u\\tab\\tx");

    // [MS-OXRTFCP] compressed RTF: MELA stores it uncompressed, LZFu uses a
    // 4 KB ring buffer dictionary.
    internal static byte[] DecompressRtf(ReadOnlySpan<byte> data, long maxBytes)
    {
        if (data.Length < 16)
            throw new InvalidDataException("RTF_HEADER");
        var compressedSize = BinaryPrimitives.ReadUInt32LittleEndian(data);
        var rawSize = BinaryPrimitives.ReadUInt32LittleEndian(data[4..]);
        var compType = BinaryPrimitives.ReadUInt32LittleEndian(data[8..]);
        var crc = BinaryPrimitives.ReadUInt32LittleEndian(data[12..]);

        if (compType == RtfUncompressed)
        {
            if (data.Length - 16 > maxBytes)
                throw new InvalidDataException("RTF_TOO_LARGE");
            return data[16..].ToArray();
        }
        if (compType != RtfCompressed)
            throw new NotSupportedException("RTF_COMPTYPE");
        // The slice below treats compressedSize as counting every byte after the size field, so
        // the payload runs from byte 16 to compressedSize + 4. At least 12 keeps its length
        // non-negative. Example: compressedSize 100 gives 88 payload bytes.
        if (compressedSize < 12 || compressedSize > data.Length - 4)
            throw new InvalidDataException("RTF_SIZE");

        var compressed = data.Slice(16, (int)compressedSize + 4 - 16);
        // The CRC covers the payload only, not the 16 byte header.
        if (RtfCrc(compressed) != crc)
            throw new InvalidDataException("RTF_CRC");

        var dict = new byte[4096];
        RtfDictionary.CopyTo(dict.AsSpan());
        // Writing continues right after the preset text, and the ring wraps at 4096.
        var writeOffset = RtfDictionary.Length;
        // The declared raw size only sets the initial capacity, capped at 1 MB and at maxBytes.
        // Growth is limited by the check after each item.
        var output = new MemoryStream((int)Math.Min(rawSize, Math.Min(maxBytes, 1 << 20)));

        var i = 0;
        while (true)
        {
            if (i >= compressed.Length)
                throw new InvalidDataException("RTF_TRUNCATED");
            // Each flag byte describes the next eight items, lowest bit first. 0 is a literal
            // byte, 1 a two byte reference.
            int flags = compressed[i++];
            for (var bit = 0; bit < 8; bit++)
            {
                if ((flags & (1 << bit)) == 0)
                {
                    if (i >= compressed.Length)
                        throw new InvalidDataException("RTF_TRUNCATED");
                    byte b = compressed[i++];
                    output.WriteByte(b);
                    dict[writeOffset] = b;
                    writeOffset = (writeOffset + 1) & 4095;
                }
                else
                {
                    if (i + 1 >= compressed.Length)
                        throw new InvalidDataException("RTF_TRUNCATED");
                    int token = (compressed[i] << 8) | compressed[i + 1];
                    i += 2;
                    // 12 bit ring offset and 4 bit length plus 2, so a reference copies 2 to 17
                    // bytes. Example: token 0x0123 copies 5 bytes from offset 18.
                    int dictOffset = token >> 4;
                    int length = (token & 0xF) + 2;
                    // A reference to the current write position ends the data. Data without it
                    // fails as RTF_TRUNCATED.
                    if (dictOffset == writeOffset)
                        return output.ToArray();    // end of stream marker
                    for (var n = 0; n < length; n++)
                    {
                        // Copying byte by byte through the ring lets a reference overlap the bytes
                        // it is writing, which repeats them.
                        byte b = dict[(dictOffset + n) & 4095];
                        output.WriteByte(b);
                        dict[writeOffset] = b;
                        writeOffset = (writeOffset + 1) & 4095;
                    }
                }
                // Checked after every item, so the output passes maxBytes by at most 17 bytes
                // before failing.
                if (output.Length > maxBytes)
                    throw new InvalidDataException("RTF_TOO_LARGE");
            }
        }
    }

    // MS-OXRTFEX encapsulation: a body that began as HTML or plain text is an
    // rtf1 document carrying \fromhtml1 or \fromtext and the original content
    // behind \htmlrtf settings.
    private enum RtfMode { Plain, FromText, FromHtml }

    // Readable text of the document; with HTML encapsulation the HTML too.
    internal static (string? html, string text, bool hasObject) ReadRtf(byte[] rtf)
    {
        var mode = Encapsulation(rtf);
        var reader = new RtfReader(rtf, mode);
        var output = reader.Run();
        return mode == RtfMode.FromHtml
            ? (output, HtmlToText(output), reader.HasObject)
            : (null, output, reader.HasObject);
    }

    // Destinations whose content is no body text.
    private static readonly HashSet<string> RtfSkipped = new(StringComparer.Ordinal)
    {
        "colortbl", "stylesheet", "info", "pict", "nonshppict", "header", "headerl", "headerr",
        "headerf", "footer", "footerl", "footerr", "footerf", "listtable", "listoverridetable",
        "revtbl", "rsidtbl", "generator", "xmlnstbl", "themedata", "colorschememapping", "datastore",
        "latentstyles", "filetbl", "pgdsctbl", "objdata", "mhtmltag"
    };

    private sealed class RtfReader
    {
        private const int MaxGroups = 512;

        private readonly byte[] _rtf;
        private readonly RtfMode _mode;
        private readonly StringBuilder _out = new();
        private readonly List<Group> _stack = new();
        private readonly Dictionary<int, int> _fonts = new();
        private readonly List<byte> _bytes = new();
        private Group _g = new() { Uc = 1 };
        private int _overflow;
        private int _skip;
        private int _fontDef = -1;
        private int _defaultCp = 1252;
        private int _bytesCp;

        public RtfReader(byte[] rtf, RtfMode mode) { _rtf = rtf; _mode = mode; }

        public bool HasObject { get; private set; }

        public string Run()
        {
            int i = 0, n = _rtf.Length;
            var star = false;
            while (i < n)
            {
                var c = _rtf[i];
                switch (c)
                {
                    case (byte)'{':
                        // A pending byte run never spans a brace.
                        Flush();
                        if (_stack.Count < MaxGroups)
                            _stack.Add(_g);
                        else
                            _overflow++;
                        _skip = 0;
                        star = false;
                        i++;
                        continue;

                    case (byte)'}':
                        Flush();
                        if (_overflow > 0)
                            _overflow--;
                        else if (_stack.Count > 0)
                        {
                            _g = _stack[^1];
                            _stack.RemoveAt(_stack.Count - 1);
                        }
                        _skip = 0;
                        star = false;
                        i++;
                        continue;

                    case (byte)'\\':
                        i = Control(i, ref star);
                        continue;

                    case 0:
                    case (byte)'\r':
                    case (byte)'\n':
                        // Line breaks in the source text are no content, only
                        // \par is one.
                        i++;
                        continue;

                    default:
                        if (c < 0x80)
                            Char((char)c);
                        else
                            Byte(c);
                        star = false;
                        i++;
                        continue;
                }
            }
            Flush();
            return _out.ToString();
        }

        // Returns the position after the control symbol or control word.
        private int Control(int i, ref bool star)
        {
            var n = _rtf.Length;
            if (i + 1 >= n)
                return n;
            var d = _rtf[i + 1];
            if (IsAsciiLetter(d))
            {
                var start = i + 1;
                var j = start;
                // Only the first 32 letters form the word. A longer word is still consumed whole
                // and matches nothing below.
                while (j < n && IsAsciiLetter(_rtf[j]) && j - start < 32)
                    j++;
                var word = Encoding.ASCII.GetString(_rtf, start, j - start);
                while (j < n && IsAsciiLetter(_rtf[j]))
                    j++;
                // A '-' is a sign only when a digit follows.
                var neg = j + 1 < n && _rtf[j] == '-' && IsAsciiDigit(_rtf[j + 1]);
                if (neg)
                    j++;
                var hasParam = false;
                long value = 0;
                while (j < n && IsAsciiDigit(_rtf[j]))
                {
                    // Once the value reaches 100000000000, further digits are consumed but not
                    // added, so the long never overflows. The result is then clamped to the int
                    // range.
                    if (value < 100000000000L)
                        value = value * 10 + (_rtf[j] - '0');
                    hasParam = true;
                    j++;
                }
                // One space after a control word is its delimiter and no text.
                if (j < n && _rtf[j] == 0x20)
                    j++;
                var destination = star;
                star = false;
                return Word(word, hasParam, (int)Math.Clamp(neg ? -value : value, int.MinValue, int.MaxValue), destination, j);
            }

            star = false;
            switch (d)
            {
                case (byte)'\'':
                    // A malformed \' symbol consumes only the backslash and quote, and the
                    // following characters are read as ordinary text.
                    if (i + 3 < n && IsHex(_rtf[i + 2]) && IsHex(_rtf[i + 3]))
                    {
                        Byte((byte)((HexValue(_rtf[i + 2]) << 4) | HexValue(_rtf[i + 3])));
                        return i + 4;
                    }
                    return i + 2;
                case (byte)'*':
                    // Marks the next control word as a destination. Any other token clears the
                    // mark.
                    star = true;
                    return i + 2;
                case (byte)'\\':
                case (byte)'{':
                case (byte)'}':
                    Char((char)d);
                    return i + 2;
                case (byte)'~':
                    Char('\u00A0');
                    return i + 2;
                case (byte)'_':
                    Char('\u2011');
                    return i + 2;
                case (byte)'\r':
                case (byte)'\n':
                    Text("\r\n");
                    return i + 2;
                default:
                    // Other control symbols such as \- carry no text.
                    return i + 2;
            }
        }

        private int Word(string word, bool hasParam, int param, bool destination, int next)
        {
            // Starred destinations are skipped unless handled here, so unknown optional
            // destinations never reach the text.
            if (destination)
            {
                if (word == "htmltag" && _mode == RtfMode.FromHtml)
                {
                    Flush();
                    // The flag sits on the group opened just before \*\htmltag and ends with its
                    // closing brace.
                    _g.HtmlTag = true;
                }
                else if (word == "fldinst" && _mode != RtfMode.FromHtml)
                {
                    // Outside HTML encapsulation a field code becomes a space.
                    Char(' ');
                }
                else
                {
                    Flush();
                    _g.Skip = true;
                }
                return next;
            }
            if (word == "u")
            {
                if (!hasParam)
                    return next;
                _skip = 0;
                Char((char)(param < 0 ? param + 0x10000 : param));
                _skip = _g.Uc;
                return next;
            }
            // Any other control word ends a pending fallback run.
            _skip = 0;
            switch (word)
            {
                case "bin":
                    // \binN data is skipped whole.
                    Flush();
                    // Skips param bytes after the word. A negative count skips nothing, and the
                    // end is capped at the data length.
                    return (int)Math.Min(_rtf.Length, (long)next + Math.Max(0, param));
                case "ansicpg":
                    if (hasParam && param > 0)
                        _defaultCp = param;
                    break;
                case "fonttbl":
                    Flush();
                    _g.Skip = true;
                    _g.FontTable = true;
                    break;
                case "f":
                    if (_g.FontTable)
                        _fontDef = param;
                    else
                        _g.CodePage = _fonts.GetValueOrDefault(param);
                    break;
                case "fcharset":
                    if (_g.FontTable && _fontDef >= 0)
                        _fonts[_fontDef] = CharsetCodePage(param);
                    break;
                case "cpg":
                    if (_g.FontTable && _fontDef >= 0 && hasParam)
                        _fonts[_fontDef] = param;
                    break;
                case "uc":
                    if (hasParam)
                        _g.Uc = Math.Clamp(param, 0, 8);
                    break;
                case "par":
                case "row":
                case "line":
                case "sect":
                case "page":
                    Text("\r\n");
                    break;
                case "tab":
                case "cell":
                    Char('\t');
                    break;
                case "emdash":
                    Char('—');
                    break;
                case "endash":
                    Char('–');
                    break;
                case "bullet":
                    Char('•');
                    break;
                case "lquote":
                    Char('‘');
                    break;
                case "rquote":
                    Char('’');
                    break;
                case "ldblquote":
                    Char('“');
                    break;
                case "rdblquote":
                    Char('”');
                    break;
                case "htmlrtf":
                    if (!_g.HtmlTag)
                    {
                        Flush();
                        // \htmlrtf and \htmlrtf1 hide, \htmlrtf0 shows. Inside an \htmltag group
                        // it has no effect.
                        _g.HtmlRtf = !hasParam || param != 0;
                    }
                    break;
                case "object":
                    HasObject = true;
                    Flush();
                    _g.Skip = true;
                    break;
                case "fldinst":
                    if (_mode == RtfMode.FromHtml)
                    {
                        Flush();
                        _g.Skip = true;
                    }
                    else
                        Char(' ');
                    break;
                default:
                    if (RtfSkipped.Contains(word))
                    {
                        Flush();
                        _g.Skip = true;
                    }
                    break;
            }
            return next;
        }

        // Skipped groups are hidden; with HTML encapsulation so is \htmlrtf
        // content outside \htmltag groups.
        private bool Visible =>
            !_g.Skip && (_mode != RtfMode.FromHtml || _g.HtmlTag || !_g.HtmlRtf);

        private void Char(char c)
        {
            if (_skip > 0)
            {
                _skip--;
                return;
            }
            if (!Visible)
                return;
            // Pending bytes go out first so the output keeps source order.
            Flush();
            _out.Append(c);
        }

        private void Text(string s)
        {
            if (!Visible)
                return;
            Flush();
            _out.Append(s);
        }

        private void Byte(byte b)
        {
            if (_skip > 0)
            {
                _skip--;
                return;
            }
            if (!Visible)
                return;
            // Inside \htmltag groups the bytes belong to the HTML source and use the \ansicpg code
            // page, not the current font's.
            var cp = _g.HtmlTag || _g.CodePage == 0 ? _defaultCp : _g.CodePage;
            // Bytes are decoded as one run per code page, so a double byte pair written as two
            // \'hh symbols stays together. A change of code page closes the run.
            if (_bytes.Count > 0 && cp != _bytesCp)
                Flush();
            _bytesCp = cp;
            _bytes.Add(b);
        }

        private void Flush()
        {
            if (_bytes.Count == 0)
                return;
            _out.Append((CodePage(_bytesCp) ?? Windows1252).GetString(
                System.Runtime.InteropServices.CollectionsMarshal.AsSpan(_bytes)));
            _bytes.Clear();
        }

        /// <summary>
        /// Group is a value type, so the push on '{' stores a copy and the pop on '}' restores
        /// every setting the inner group changed, including Skip, HtmlRtf, Uc and the font code
        /// page.
        /// </summary>
        private struct Group
        {
            public bool Skip;
            public bool HtmlTag;
            public bool HtmlRtf;
            public bool FontTable;
            public int Uc;     // fallback characters skipped after \u
            public int CodePage;
        }
    }

    private static RtfMode Encapsulation(byte[] rtf)
    {
        // Not RTF, not encapsulated.
        if (!rtf.AsSpan().StartsWith("{\\rtf"u8))
            return RtfMode.Plain;

        // \fromhtml or \fromtext stands among the leading control words.
        int i = 0, tokens = 0, n = rtf.Length;
        // tokens counts both opening braces and control words, so only the first ten such tokens
        // are examined. Any other character ends the search as Plain. Example:
        // "{\rtf1\ansi\fromhtml1" reaches fromhtml as the fourth token and yields FromHtml.
        while (i < n && tokens < 10)
        {
            var c = rtf[i];
            if (c == '\n' || c == '\r')
                i++;
            else if (c == '{')
            {
                tokens++;
                i++;
            }
            else if (c == '\\' && i + 1 < n && IsAsciiLetter(rtf[i + 1]))
            {
                var start = ++i;
                while (i < n && IsAsciiLetter(rtf[i]))
                    i++;
                var word = Encoding.ASCII.GetString(rtf, start, Math.Min(i - start, 32));
                var digits = i;
                if (i < n && rtf[i] == '-')
                    i++;
                while (i < n && IsAsciiDigit(rtf[i]))
                    i++;
                // The parameter text keeps a leading '-', so "\fromhtml-1" and a bare "\fromhtml"
                // both give Plain.
                var param = Encoding.ASCII.GetString(rtf, digits, i - digits);
                if (i < n && rtf[i] == ' ')
                    i++;
                if (word == "fromhtml")
                    return param == "1" ? RtfMode.FromHtml : RtfMode.Plain;
                if (word == "fromtext")
                    return RtfMode.FromText;
                tokens++;
            }
            else
                return RtfMode.Plain;
        }
        return RtfMode.Plain;
    }

    private static bool IsAsciiLetter(byte b) => (uint)((b | 0x20) - 'a') <= 'z' - 'a';
    private static bool IsAsciiDigit(byte b) => (uint)(b - '0') <= 9;
    private static bool IsHex(byte b) => IsAsciiDigit(b) || (uint)((b | 0x20) - 'a') <= 5;
    private static int HexValue(byte b) => IsAsciiDigit(b) ? b - '0' : (b | 0x20) - 'a' + 10;

    // \fcharset value to code page.
    private static int CharsetCodePage(int charset) => charset switch
    {
        77 => 10000, 128 => 932, 129 => 949, 130 => 1361, 134 => 936, 136 => 950,
        161 => 1253, 162 => 1254, 163 => 1258, 177 => 1255, 178 => 1256, 186 => 1257,
        204 => 1251, 222 => 874, 238 => 1250, 254 => 437, 255 => 850, _ => 0,
    };

    // ---------------------------------------------------------------------
    // Attachments and embedded messages.

    // Storages of one prefix in numeric order of their hex suffix.
    private static IEnumerable<CompoundFile.Entry> Sorted(List<CompoundFile.Entry> children, string prefix) =>
        children.Where(e => e.Type == CompoundFile.EntryType.Storage
                && e.Name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            .OrderBy(e => uint.TryParse(e.Name.AsSpan(prefix.Length), NumberStyles.AllowHexSpecifier,
                CultureInfo.InvariantCulture, out var n) ? n : uint.MaxValue)
            .ThenBy(e => e.Name, StringComparer.Ordinal);

    private static void ReadAttachments(Reader r, Bag message, int depth, string? messageClass, MailMessage msg)
    {
        var smimeClass = messageClass?.StartsWith("IPM.Note.SMIME", StringComparison.OrdinalIgnoreCase) == true;
        var smimeSeen = false;
        var number = 0;
        foreach (var storage in Sorted(message.Children, AttachPrefix))
        {
            // Counted before the budget check so fallback names follow storage position, for
            // example "Anhang 3" for the third storage.
            number++;
            // The budget is shared with MIME attachments and nested messages at every level.
            if (!Budget(r, msg))
                break;
            Section(msg, "MSG_ATTACH", () =>
                smimeSeen |= ReadAttachment(r, storage, message, depth, smimeClass, number, msg));
        }
        // Once storages were left unread at the limit, the missing S/MIME part is not reported.
        if (smimeClass && !smimeSeen && !r.AttachmentLimitReported)
        {
            // S/MIME message class without a readable S/MIME part.
            msg.Unchecked.Add(new UncheckedPart(UncheckedReason.Unsupported, "MSG_SMIME"));
        }
    }

    private static bool Budget(Reader r, MailMessage msg)
    {
        // The counter keeps rising past the limit, so every later call fails. The report is made
        // once.
        if (++r.Attachments <= r.MaxAttachments)
            return true;
        if (!r.AttachmentLimitReported)
            msg.Unchecked.Add(new UncheckedPart(UncheckedReason.LimitReached, "MSG_ATTACH_COUNT"));
        r.AttachmentLimitReported = true;
        return false;
    }

    private static bool ReadAttachment(Reader r, CompoundFile.Entry storage, Bag message, int depth,
        bool smimeClass, int ordinal, MailMessage msg)
    {
        var bag = Open(r, storage.Path, 8, message.Ansi, msg);

        string FallbackName() => "Anhang " + ordinal.ToString(CultureInfo.InvariantCulture)
            + Extension(Text(r, bag, PidAttachExtension, msg));

        var name = Clean(Text(r, bag, PidAttachLongFilename, msg)) ?? Clean(Text(r, bag, PidAttachFilename, msg))
            ?? Clean(Text(r, bag, PidDisplayName, msg));
        var mime = Clean(Text(r, bag, PidAttachMimeTag, msg));
        var inline = !string.IsNullOrWhiteSpace(Text(r, bag, PidAttachContentId, msg))
            && Bool(bag, PidAttachmentHidden)
            || (((Int(bag, PidAttachFlags) ?? 0) & 4) != 0);

        // Attachment data as a binary stream or an object storage.
        CompoundFile.Entry? data = bag.Variable.TryGetValue(Tag(PidAttachData, PtBinary), out var binary) && binary.IsStream
            ? binary
            : null;
        CompoundFile.Entry? embedded = bag.Variable.TryGetValue(Tag(PidAttachData, PtObject), out var obj) && obj.Type == CompoundFile.EntryType.Storage
            ? obj
            : null;

        var method = Int(bag, PidAttachMethod);
        if (method is null or 0)
        {
            // Without a method the stored data decides.
            method = data != null ? 1 : embedded == null ? (int?)null : IsMessageStorage(r, embedded) ? 5 : 6;
        }
        if (method is null)
            return false;

        switch (method.Value)
        {
            case 1:     // by value
            {
                var entryName = name ?? FallbackName();
                var smimeName = IsSmimeContainer(entryName, mime, smimeClass);
                if (data == null)
                {
                    msg.Unchecked.Add(new UncheckedPart(UncheckedReason.Damaged, "MSG_ATTACH_DATA:" + entryName));
                    // Returns smimeName even on failure, so a named S/MIME container does not also
                    // raise the MSG_SMIME report.
                    return smimeName;
                }
                // Checked against the declared stream size before any read.
                if (data.Size > r.MaxAttachmentBytes)
                {
                    msg.Unchecked.Add(new UncheckedPart(UncheckedReason.TooLarge, "MSG_ATTACH_SIZE:" + entryName));
                    return smimeName;
                }
                if (Read(r, data, r.MaxAttachmentBytes, msg, "MSG_ATTACH_DATA:" + entryName) is not { } content)
                    return smimeName;
                // Checked after reading. Rights-protected content is reported as encrypted and is
                // neither listed nor counted as S/MIME.
                if (IsRightsProtected(entryName, mime))
                {
                    msg.Unchecked.Add(new UncheckedPart(UncheckedReason.Encrypted, "MSG_RPMSG"));
                    return false;
                }
                if (smimeName)
                {
                    // The S/MIME container is unpacked instead of listed.
                    ReadSmime(r, content, msg, depth, 0);
                    return true;
                }
                msg.Attachments.Add(new MailAttachment { Name = entryName, ContentType = mime, Data = content, Inline = inline });
                return false;
            }
            case 5:     // embedded message
            {
                if (embedded == null)
                {
                    msg.Unchecked.Add(new UncheckedPart(UncheckedReason.Damaged, "MSG_ATTACH_DATA:" + (name ?? FallbackName())));
                    return false;
                }
                // With maxDepth 3 the top level is 0, messages nested three deep are read, and a
                // fourth level is reported.
                if (depth + 1 > r.MaxDepth)
                {
                    msg.Unchecked.Add(new UncheckedPart(UncheckedReason.LimitReached, "MSG_DEPTH"));
                    return false;
                }
                var child = new MailMessage();
                // Embedded messages use the 24 byte header and inherit the attachment storage's
                // code page.
                ReadMessage(r, embedded.Path, 0x18, depth + 1, bag.Ansi, child);
                msg.Attachments.Add(new MailAttachment
                {
                    Name = name ?? Clean(child.Subject) ?? FallbackName(),
                    ContentType = mime,
                    Embedded = child,
                    Inline = inline
                });
                return false;
            }
            case 6:     // OLE object
                // Reported even when a package is extracted below, since only the package contents
                // are read.
                msg.Unchecked.Add(new UncheckedPart(UncheckedReason.Unsupported, "MSG_ATTACH_OLE"));
                if (embedded != null)
                    ReadOlePackage(r, embedded, msg);
                return false;
            case 2:     // references
            case 3:
            case 4:
            case 7:
                msg.Unchecked.Add(new UncheckedPart(UncheckedReason.Unsupported, "MSG_ATTACH_REFERENCE"));
                return false;
            default:
                msg.Unchecked.Add(new UncheckedPart(UncheckedReason.Unsupported,
                    "MSG_ATTACH_METHOD:" + method.Value.ToString(CultureInfo.InvariantCulture)));
                return false;
        }
    }

    // An object storage holding a property stream is an embedded message.
    private static bool IsMessageStorage(Reader r, CompoundFile.Entry storage) =>
        r.Children.GetValueOrDefault(storage.Path) is { } children
        && children.Any(e => e.IsStream && e.Name.Equals(PropertiesStream, StringComparison.OrdinalIgnoreCase));

    // Dot plus up to 15 characters, no path, no separator.
    private static string Extension(string? extension)
    {
        extension = Clean(extension);
        // ".pdf" is kept. "pdf", ".a b" and anything over 16 characters give an empty string.
        return extension is { Length: >= 2 and <= 16 } && extension[0] == '.'
            && extension.IndexOfAny(['\\', '/', ':', ' ']) < 0
                ? extension
                : "";
    }

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so "smime.p7m" counts in any message class, the MIME types
    /// only in an S/MIME class.
    /// </summary>
    private static bool IsSmimeContainer(string name, string? mime, bool smimeClass)
        => name.Equals("smime.p7m", StringComparison.OrdinalIgnoreCase)
            || smimeClass
            && mime != null
            && (mime.StartsWith("multipart/signed", StringComparison.OrdinalIgnoreCase)
                || mime.Contains("pkcs7-mime", StringComparison.OrdinalIgnoreCase));

    private static bool IsRightsProtected(string name, string? mime) =>
        name.EndsWith(".rpmsg", StringComparison.OrdinalIgnoreCase)
        || (mime?.Contains("rpmsg", StringComparison.OrdinalIgnoreCase) ?? false);

    private static void ReadOlePackage(Reader r, CompoundFile.Entry storage, MailMessage msg)
    {
        var native = r.Children.GetValueOrDefault(storage.Path)?.FirstOrDefault(e => e.IsStream && e.Name == "\u0001Ole10Native");
        // Declared size plus header; the package itself is bounded by the
        // attachment limit.
        var max = Math.Min(r.MaxAttachmentBytes, long.MaxValue - 65536) + 65536;
        if (native == null || Read(r, native, max, msg, "MSG_ATTACH_OLE") is not { } data)
            return;

        // Ole10Native: size, flags, label, path, then a length prefixed temp
        // path and the length prefixed data.
        var pos = 4 + 2;
        var label = ReadZ(data, ref pos);
        var path = ReadZ(data, ref pos);
        if (label == null || path == null || pos + 8 > data.Length)
            return;
        // Skips the 4 bytes after the path.
        pos += 4;
        var tempPathLength = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(pos));
        pos += 4;
        // Must leave room for the temp path and the 4 byte size field. The comparison runs in
        // long, so a negative right side rejects.
        if (tempPathLength > data.Length - pos - 4)
            return;
        pos += (int)tempPathLength;
        var size = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(pos));
        pos += 4;

        // The declared size must fit the remaining bytes.
        if (size > data.Length - pos)
            return;
        // The path is preferred over the label, and only its file name part is used. "Paket"
        // remains when nothing is left.
        var candidate = path.Length > 0 ? path : label;
        var name = Clean(Path.GetFileName(candidate.Replace('\\', '/'))) ?? "Paket";
        if (size > r.MaxAttachmentBytes)
        {
            msg.Unchecked.Add(new UncheckedPart(UncheckedReason.TooLarge, "MSG_ATTACH_SIZE:" + name));
            return;
        }
        msg.Attachments.Add(new MailAttachment
        {
            Name = name,
            Data = data.AsSpan(pos, (int)size).ToArray()
        });
    }

    private static string? ReadZ(byte[] data, ref int pos)
    {
        if (pos >= data.Length)
            return null;
        var end = Array.IndexOf(data, (byte)0, pos);
        // null without a NUL or past 4096 bytes. pos moves past the NUL only on success.
        if (end < 0 || end - pos > 4096)
            return null;
        var value = Windows1252.GetString(data, pos, end - pos);
        pos = end + 1;
        return value;
    }

    // Data starting with a SEQUENCE is CMS, everything else is MIME.
    private static void ReadSmime(Reader r, byte[] data, MailMessage msg, int depth, int mimeDepth)
    {
        // 0x30 is the tag byte of a SEQUENCE.
        if (data is [0x30, ..])
        {
            ReadCms(r, data, msg, depth, mimeDepth);
            return;
        }
        ReadMime(r, data, msg, depth, mimeDepth);
    }

    private static void ReadCms(Reader r, byte[] data, MailMessage msg, int depth, int mimeDepth)
    {
        // Encrypted content cannot be read; signed data with embedded content
        // is read as MIME.
        string oid;
        byte[]? inner;
        try
        {
            (oid, inner) = CmsContent(data);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // CMS that cannot be parsed is reported as unsupported, not damaged.
            msg.Unchecked.Add(new UncheckedPart(UncheckedReason.Unsupported, "MSG_SMIME"));
            return;
        }
        if (oid is OidEnvelopedData or OidAuthEnvelopedData)
        {
            msg.Unchecked.Add(new UncheckedPart(UncheckedReason.Encrypted, "MSG_SMIME"));
            return;
        }
        // A detached signature (inner null) falls through to unsupported.
        if (oid == OidSignedData && inner != null)
        {
            ReadMime(r, inner, msg, depth, mimeDepth + 1);
            return;
        }
        msg.Unchecked.Add(new UncheckedPart(UncheckedReason.Unsupported, "MSG_SMIME"));
    }

    // Two levels of BER sequences and one OID, no general parser needed for a
    // fixed outer structure.
    internal static (string Oid, byte[]? Inner) CmsContent(byte[] data)
    {
        var outer = new AsnReader(data, AsnEncodingRules.BER).ReadSequence();
        var oid = outer.ReadObjectIdentifier();
        // For any other content type only the OID is read.
        if (oid != OidSignedData || !outer.HasData)
            return (oid, null);
        // [0] content, then SignedData: version, digestAlgorithms and the encapsulated content
        // info with its own OID.
        var content = outer.ReadSequence(new Asn1Tag(TagClass.ContextSpecific, 0));
        var signedData = content.ReadSequence();
        signedData.ReadInteger();
        signedData.ReadEncodedValue();    // digestAlgorithms
        var ci = signedData.ReadSequence();
        ci.ReadObjectIdentifier();
        // No embedded eContent: a detached signature.
        return (oid, ci.HasData ? ci.ReadSequence(new Asn1Tag(TagClass.ContextSpecific, 0)).ReadOctetString() : null);
    }

    private const string OidSignedData = "1.2.840.113549.1.7.2";
    private const string OidEnvelopedData = "1.2.840.113549.1.7.3";
    private const string OidAuthEnvelopedData = "1.2.840.113549.1.9.16.1.23";

    internal static void ReadMime(Reader r, byte[] data, MailMessage msg, int depth, int mimeDepth, bool messageHeaders = false)
    {
        // Latin-1 maps bytes 1:1, so every part can be turned back into its
        // original bytes.
        var s = Encoding.Latin1.GetString(data);
        ReadEntity(r, s, 0, s.Length, msg, depth, mimeDepth, messageHeaders);
    }

    private static void ReadEntity(Reader r, string s, int start, int end, MailMessage msg,
        int depth, int mimeDepth, bool messageHeaders)
    {
        // Depth is checked before the part counter, so a too deep entity uses no part budget.
        if (mimeDepth > MaxMimeDepth)
        {
            msg.Unchecked.Add(new UncheckedPart(UncheckedReason.LimitReached, "MSG_MIME_DEPTH"));
            return;
        }
        // MimeParts is shared by the whole document. The report is made once.
        if (++r.MimeParts > MaxMimeParts)
        {
            if (!r.MimeLimitReported)
                msg.Unchecked.Add(new UncheckedPart(UncheckedReason.LimitReached, "MSG_MIME_PARTS"));
            r.MimeLimitReported = true;
            return;
        }

        var contentStart = HeaderEnd(s, start, end, out var headerEnd);
        var headers = ParseHeaders(s[start..headerEnd]);
        if (messageHeaders)
            ApplyHeaders(headers, msg);

        // ParseHeaderValue lowercases the type, so the comparisons below ignore case. An empty
        // type means text/plain.
        var (type, typeParams) = ParseHeaderValue(Header(headers, "Content-Type") ?? "text/plain");
        if (type.Length == 0)
            type = "text/plain";
        var (disposition, dispParams) = ParseHeaderValue(Header(headers, "Content-Disposition") ?? "");
        var transfer = (Header(headers, "Content-Transfer-Encoding") ?? "").Trim().ToLowerInvariant();
        // filename wins over name.
        var name = Clean(dispParams.GetValueOrDefault("filename") ?? typeParams.GetValueOrDefault("name"));
        var raw = s.AsSpan(contentStart, end - contentStart);

        if (type.StartsWith("multipart/", StringComparison.Ordinal))
        {
            if (!typeParams.TryGetValue("boundary", out var boundary) || boundary.Length == 0)
            {
                msg.Unchecked.Add(new UncheckedPart(UncheckedReason.Damaged, "MSG_MIME_BOUNDARY"));
                return;
            }
            foreach (var (from, to) in SplitMultipart(s, contentStart, end, boundary))
                ReadEntity(r, s, from, to, msg, depth, mimeDepth + 1, false);
            return;
        }

        if (type is "application/pkcs7-signature" or "application/x-pkcs7-signature")
            return;     // detached signature entity of multipart/signed
        if (type is "application/pkcs7-mime" or "application/x-pkcs7-mime")
        {
            ReadCms(r, DecodeTransfer(raw, transfer), msg, depth, mimeDepth + 1);
            return;
        }
        if (type == "message/rfc822")
        {
            // Nested messages use the attachment budget and the depth limit like embedded MSG
            // storages.
            if (!Budget(r, msg))
                return;
            if (depth + 1 > r.MaxDepth)
            {
                msg.Unchecked.Add(new UncheckedPart(UncheckedReason.LimitReached, "MSG_DEPTH"));
                return;
            }
            var child = new MailMessage();
            ReadMime(r, DecodeTransfer(raw, transfer), child, depth + 1, mimeDepth + 1, messageHeaders: true);
            msg.Attachments.Add(new MailAttachment { Name = name ?? Clean(child.Subject) ?? "Anhang " + (msg.Attachments.Count + 1), ContentType = type, Embedded = child, Inline = disposition == "inline" });
            return;
        }
        // Only unnamed text parts not marked as attachment become body. A named text part is an
        // attachment.
        if (disposition != "attachment" && name == null)
        {
            if (type is "text/plain" or "text/html")
            {
                var text = DecodeText(DecodeTransfer(raw, transfer), typeParams.GetValueOrDefault("charset"));
                if (type == "text/html")
                {
                    AppendText(msg.BodyHtml, text);
                    AppendText(msg.BodyText, HtmlToText(text));
                }
                else
                    AppendText(msg.BodyText, text);
                return;
            }
        }

        // Everything else is an attachment and counts against the budget.
        if (!Budget(r, msg))
            return;
        // Numbered from the attachments listed so far, for example "Anhang 3" when two are listed.
        name ??= "Anhang " + (msg.Attachments.Count + 1);
        var data = DecodeTransfer(raw, transfer);
        // Checked after decoding, against the real data size.
        if (data.Length > r.MaxAttachmentBytes)
        {
            msg.Unchecked.Add(new UncheckedPart(UncheckedReason.TooLarge, "MSG_ATTACH_SIZE:" + name));
            return;
        }
        // Without a disposition, a Content-ID marks the part as inline.
        var inline = disposition == "inline" || (disposition.Length == 0 && Header(headers, "Content-ID") != null);
        msg.Attachments.Add(new MailAttachment { Name = name, ContentType = type, Data = data, Inline = inline });
    }

    // Header block of an entity ends at the first blank line (CRLF or LF); a
    // leading blank line means no headers, no blank line means no body.
    private static int HeaderEnd(string s, int start, int end, out int headerEnd)
    {
        var rest = s.AsSpan(start, end - start);
        if (rest.StartsWith("\r\n"))
        {
            headerEnd = start;
            return start + 2;
        }
        if (rest.StartsWith("\n"))
        {
            headerEnd = start;
            return start + 1;
        }
        var crlf = rest.IndexOf("\r\n\r\n");
        var lflf = rest.IndexOf("\n\n");
        // Whichever blank line comes first ends the headers. Example: "A: b\r\n\r\nbody" gives
        // headers "A: b" and the body at offset 8.
        if (crlf >= 0 && (lflf < 0 || crlf < lflf))
        {
            headerEnd = start + crlf;
            return start + crlf + 4;
        }
        if (lflf >= 0)
        {
            headerEnd = start + lflf;
            return start + lflf + 2;
        }
        // Without a blank line the whole entity is headers and the body is empty.
        headerEnd = end;
        return end;
    }

    // A delimiter starts a line and is followed by whitespace, a line end or
    // "--", RFC 2046 5.1.1.
    private static List<(int Start, int End)> SplitMultipart(string s, int start, int end, string boundary)
    {
        var parts = new List<(int, int)>();
        var delimiter = "--" + boundary;
        var partStart = -1;
        var pos = start;
        // At most MaxMimeParts parts per multipart.
        while (pos < end && parts.Count < MaxMimeParts)
        {
            var at = s.IndexOf(delimiter, pos, end - pos, StringComparison.Ordinal);
            if (at < 0)
                break;
            var after = at + delimiter.Length;
            var close = after + 1 < end && s[after] == '-' && s[after + 1] == '-';
            // The delimiter must start a line, so "--b" inside text is ignored.
            var lineStart = at == start || s[at - 1] == '\n';
            // For boundary "b", "--bx" is not a delimiter.
            var lineEnd = close || after >= end
                || s[after] is ' ' or '\t' or '\r' or '\n';
            if (!lineStart || !lineEnd)
            {
                pos = after;
                continue;
            }
            // The preamble before the first delimiter never becomes a part.
            if (partStart >= 0)
            {
                // The CRLF before the delimiter belongs to it, not to the octets.
                var partEnd = at;
                if (partEnd > partStart && s[partEnd - 1] == '\n')
                    partEnd--;
                if (partEnd > partStart && s[partEnd - 1] == '\r')
                    partEnd--;
                parts.Add((partStart, partEnd));
            }
            if (close)
                return parts;
            // The rest of the delimiter line is skipped. Example: "--b\r\nX\r\n--b--" gives one
            // part "X".
            var newline = s.IndexOf('\n', after, end - after);
            partStart = newline < 0 ? end : newline + 1;
            pos = partStart;
        }
        // Damaged producers that lost the final delimiter.
        if (partStart >= 0 && partStart < end)
            parts.Add((partStart, end));
        return parts;
    }

    /// <summary>
    /// 7bit, 8bit, binary and unknown encodings go through Latin-1, which gives back the original
    /// bytes.
    /// </summary>
    private static byte[] DecodeTransfer(ReadOnlySpan<char> raw, string transfer) => transfer switch
    {
        "base64" => DecodeBase64(raw),
        "quoted-printable" => DecodeQuotedPrintable(raw),
        _ => Encoding.Latin1.GetBytes(raw.ToString())
    };

    // Tolerant base64: characters outside the alphabet are skipped, padding
    // ends the data, so no length has to be valid.
    internal static byte[] DecodeBase64(ReadOnlySpan<char> s)
    {
        // Upper bound: 4 characters yield at most 3 bytes, and up to 3 leftover characters yield
        // at most 2.
        var output = new byte[s.Length / 4 * 3 + 3];
        var written = 0;
        var acc = 0;
        var bits = 0;
        foreach (var c in s)
        {
            int value = c switch
            {
                >= 'A' and <= 'Z' => c - 'A',
                >= 'a' and <= 'z' => c - 'a' + 26,
                >= '0' and <= '9' => c - '0' + 52,
                '+' => 62,
                '/' => 63,
                _ => -1,
            };
            // Padding ends the data even when more follows. Example: "TWE=" gives "Ma".
            if (c == '=')
                break;
            if (value < 0)
                continue;
            acc = (acc << 6) | value;
            bits += 6;
            if (bits >= 8)
            {
                bits -= 8;
                output[written++] = (byte)(acc >> bits);
                // Fewer than 8 leftover bits at the end are dropped.
                acc &= (1 << bits) - 1;
            }
        }
        return output[..written];
    }

    private static byte[] DecodeQuotedPrintable(ReadOnlySpan<char> s)
    {
        // The output is never longer than the input.
        var output = new byte[s.Length];
        var written = 0;
        for (var i = 0; i < s.Length; i++)
        {
            var c = s[i];
            if (c == '=')
            {
                // Soft line break, with and without carriage return.
                if (i + 1 < s.Length && s[i + 1] == '\n')
                {
                    i++;
                    continue;
                }
                if (i + 2 < s.Length && s[i + 1] == '\r' && s[i + 2] == '\n')
                {
                    i += 2;
                    continue;
                }
                if (i + 2 < s.Length && Uri.IsHexDigit(s[i + 1]) && Uri.IsHexDigit(s[i + 2]))
                {
                    output[written++] = (byte)Convert.ToInt32(s.Slice(i + 1, 2).ToString(), 16);
                    i += 2;
                    continue;
                }
            }
            // The input comes from Latin-1, so the cast restores the original byte. A malformed
            // '=' is kept as it is.
            output[written++] = (byte)c;
        }
        return output[..written];
    }

    private static string DecodeText(byte[] bytes, string? charset)
    {
        // The declared charset comes first, then UTF-8 if valid, else Windows-1252. Unknown names
        // fall back the same way.
        var encoding = charset is not null ? EncodingByName(charset) : null;
        encoding ??= Utf8.IsValid(bytes) ? Encoding.UTF8 : Windows1252;
        return encoding.GetString(bytes);
    }

    // ---------------------------------------------------------------------
    // Headers. RFC 5322 fields, RFC 2231 parameter attributes and RFC 2047
    // encoded words. Shared by the MIME layer and the stored transport headers.

    // Header fields in order, folded lines joined, at most 5000 fields.
    internal static List<KeyValuePair<string, string>> ParseHeaders(string block)
    {
        var result = new List<KeyValuePair<string, string>>();
        string? name = null;
        StringBuilder? value = null;
        foreach (var raw in block.Split('\n'))
        {
            var line = raw.TrimEnd('\r');
            if (line.Length == 0)
            {
                // The first blank line after a field ends the block.
                if (name != null)
                    break;              // end of block
                if (result.Count > 0)
                    break;
                continue;               // blank lines before the headers
            }
            if (line[0] is '\t' or ' ')
            {
                // Folded lines are joined with one space. A continuation after a line without a
                // colon is dropped.
                value?.Append(' ').Append(line.Trim());     // continuation
                continue;
            }
            if (name != null)
                result.Add(new KeyValuePair<string, string>(name, value!.ToString().Trim()));
            name = null;
            value = null;
            // At most 5000 fields.
            if (result.Count >= 5000)
                break;
            var colon = line.IndexOf(':');
            // A line without a colon, or with one at position 0, is ignored.
            if (colon > 0)
            {
                name = line[..colon].Trim();
                value = new StringBuilder(line[(colon + 1)..].Trim());
            }
        }
        if (name != null)
            result.Add(new KeyValuePair<string, string>(name, value!.ToString().Trim()));
        return result;
    }

    private static string? Header(List<KeyValuePair<string, string>> headers, string name)
    {
        foreach (var (n, v) in headers)
            if (n.Equals(name, StringComparison.OrdinalIgnoreCase))
                return v.Length == 0 ? null : v;
        return null;
    }

    // Fills message fields that have not been set yet.
    private static void ApplyHeaders(List<KeyValuePair<string, string>> headers, MailMessage msg)
    {
        // ??= lets values from MSG properties or earlier headers win.
        msg.AuthenticationResults ??= Header(headers, "Authentication-Results");
        msg.ReplyTo ??= Clean(DecodeWords(Header(headers, "Reply-To")));
        // Date stays the raw header text, not the ISO form IsoTime produces.
        msg.Date ??= Header(headers, "Date");
        msg.From ??= Clean(DecodeWords(Header(headers, "From")));
        msg.To ??= Clean(DecodeWords(Header(headers, "To")));
        msg.Subject ??= Clean(DecodeWords(Header(headers, "Subject")));
    }

    // Media type plus parameter list. Attribute values are unquoted and
    // RFC 2231 encoded, continuations are stitched in sequence order, ext
    // values carry the charset in the first segment.
    private static (string Type, Dictionary<string, string> Params) ParseHeaderValue(string header)
    {
        var parts = SplitParams(header);
        var type = parts[0].Trim().ToLowerInvariant();
        var raws = new List<(string Name, int Order, bool Ext, string Value)>();
        foreach (var part in parts.Skip(1))
        {
            var eq = part.IndexOf('=');
            if (eq <= 0)
                continue;
            var key = part[..eq].Trim().ToLowerInvariant();
            var value = Unquote(part[(eq + 1)..].Trim());
            var ext = key.EndsWith('*');
            if (ext)
                key = key[..^1];
            int order = -1;
            var section = key.LastIndexOf('*');
            if (section > 0 && int.TryParse(key.AsSpan(section + 1), NumberStyles.None,
                    CultureInfo.InvariantCulture, out var n))
            {
                order = n;
                key = key[..section];
            }
            // At most 200 parameters per header value.
            if (raws.Count < 200)   // plenty for rfc2231 parameter continuations
                raws.Add((key, order, ext, value));
        }

        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var group in raws.GroupBy(t => t.Name))
        {
            // Once numbered or starred segments exist, plain values of that name are ignored.
            // "name*" without a number sorts as segment 0. Example: filename*0*=utf-8''%E2%82%AC;
            // filename*1=.txt gives "€.txt".
            var segments = group.Where(t => t.Order >= 0 || t.Ext).OrderBy(t => Math.Max(t.Order, 0)).ToList();
            if (segments.Count == 0)
            {
                // With no segments the first plain value wins, with encoded words decoded.
                result[group.Key] = DecodeWords(group.First().Value) ?? "";
                continue;
            }
            Encoding? charset = null;
            var bytes = new List<byte>();
            for (var i = 0; i < segments.Count; i++)
            {
                var (_, _, ext, text) = segments[i];
                if (!ext)
                {
                    // Plain segments are taken as they are.
                    bytes.AddRange(Encoding.Latin1.GetBytes(text));
                    continue;
                }
                // The charset is read only from the first segment. The text between the two quotes
                // is dropped.
                if (i == 0)
                {
                    var q1 = text.IndexOf('\'');
                    var q2 = q1 < 0 ? -1 : text.IndexOf('\'', q1 + 1);
                    if (q2 > q1)
                    {
                        charset = EncodingByName(text[..q1]);
                        text = text[(q2 + 1)..];
                    }
                }
                for (var p = 0; p < text.Length; p++)
                {
                    if (text[p] == '%' && p + 2 < text.Length && Uri.IsHexDigit(text[p + 1]) && Uri.IsHexDigit(text[p + 2]))
                    {
                        bytes.Add((byte)Convert.ToInt32(text.Substring(p + 1, 2), 16));
                        p += 2;
                    }
                    else
                        bytes.Add((byte)text[p]);
                }
            }
            // Without a charset the bytes are decoded as UTF-8.
            result[group.Key] = (charset ?? Encoding.UTF8).GetString(bytes.ToArray());
        }
        return (type, result);
    }

    // Split at ";", ignoring separators inside quotes.
    private static List<string> SplitParams(string s)
    {
        var result = new List<string>();
        var current = new StringBuilder();
        var quoted = false;
        for (var i = 0; i < s.Length; i++)
        {
            var c = s[i];
            // The escaping backslash is kept so Unquote can remove it.
            if (quoted && c == '\\' && i + 1 < s.Length)
                current.Append(c).Append(s[++i]);
            else
            {
                if (c == '"')
                    quoted = !quoted;
                if (c == ';' && !quoted)
                {
                    result.Add(current.ToString());
                    current.Clear();
                }
                else
                    current.Append(c);
            }
        }
        result.Add(current.ToString());
        return result;
    }

    private static string Unquote(string v)
    {
        if (v.Length < 2 || v[0] != '"' || v[^1] != '"')
            return v;
        var sb = new StringBuilder(v.Length);
        for (var i = 1; i < v.Length - 1; i++)
        {
            // A backslash escapes the next character, except the closing quote.
            if (v[i] == '\\' && i + 1 < v.Length - 1)
                i++;
            sb.Append(v[i]);
        }
        return sb.ToString();
    }

    // RFC 2047 encoded-words, whitespace between consecutive encoded-words is
    // discarded.
    internal static string? DecodeWords(string? value)
    {
        if (value == null || !value.Contains("=?", StringComparison.Ordinal))
            return value;
        // Joins adjacent encoded words first. Example: "=?utf-8?Q?a?= =?utf-8?Q?b?=" gives "ab".
        value = EncodedWordGap().Replace(value, "$1$2");
        return EncodedWord().Replace(value, m =>
        {
            // Anything after '*' in the charset is dropped.
            var encoding = EncodingByName(m.Groups[1].Value.Split('*')[0]);
            if (encoding == null)
                return m.Value;     // unknown charset keeps the original text
            var text = m.Groups[3].Value;
            var bytes = m.Groups[2].Value is "B" or "b"
                ? DecodeBase64(text)
                : DecodeQ(text);
            return encoding.GetString(bytes);
        });
    }

    // RFC 2047 Q-encoding: "_" stands for SPACE, "=XX" for hex octets.
    // Malformed sequences are kept 1:1.
    private static byte[] DecodeQ(string text)
    {
        // Example: "a_b=3D" gives "a b=".
        var bytes = new List<byte>(text.Length);
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            if (c == '_')
                bytes.Add((byte)' ');
            else if (c == '=' && i + 2 < text.Length && Uri.IsHexDigit(text[i + 1]) && Uri.IsHexDigit(text[i + 2]))
            {
                bytes.Add((byte)Convert.ToInt32(text.Substring(i + 1, 2), 16));
                i += 2;
            }
            else
                bytes.Add((byte)c);
        }
        return [.. bytes];
    }

    [GeneratedRegex(@"=\?([^?\s]+)\?([BbQq])\?([^?\s]*)\?=")]
    private static partial Regex EncodedWord();

    [GeneratedRegex(@"(\?=)\s+(=\?)")]
    private static partial Regex EncodedWordGap();

    private static Encoding? CodePage(int codepage, bool unicode = false)
    {
        // UTF-7 is never accepted, UTF-16 and UTF-32 only where the caller
        // allows them.
        if (codepage <= 0 || codepage == 65000 || (!unicode && codepage is 1200 or 1201 or 12000 or 12001))
        {
            return null;
        }
        try
        {
            // The code pages provider is asked first. Unsupported numbers give null.
            return CodePagesEncodingProvider.Instance.GetEncoding(codepage) ?? Encoding.GetEncoding(codepage);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException)
        {
            return null;
        }
    }

    private static Encoding? EncodingByName(string name)
    {
        // Surrounding spaces and quotes are trimmed before lookup.
        name = name.Trim().Trim('"');
        if (name.Length == 0 || name.Equals("utf-7", StringComparison.OrdinalIgnoreCase))
            return null;
        try
        {
            return CodePagesEncodingProvider.Instance.GetEncoding(name) ?? Encoding.GetEncoding(name);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException)
        {
            return null;
        }
    }
}
