/*
 * Parses a PDF tolerantly into a map of numbered objects. It finds offsets in latin1Text and uses
 * them to index data, so that text must be the one-char-per-byte Latin-1 decoding of those bytes.
 * The constructor runs three passes in order: a scan that records each object's dictionary text
 * and stream bounds, a pass that applies indirect /Length values, and a pass that unpacks object
 * streams into further objects. DecodeStream runs the filter chain and charges every inflated byte
 * to one budget shared by all streams of the document. Failures are recorded as codes in Problems
 * instead of being thrown.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;

namespace BribeRio.Guard.Core.Content;

/// <summary>Toleranter PDF-Leser: Objekte, direkte und indirekte Stream-Längen, Objektströme (ObjStm) und die Filter Flate, ASCIIHex und ASCII85. Fehler werden in <see cref="Problems"/> gesammelt.</summary>
internal sealed partial class PdfDocument
{
    /// <summary>
    /// Raw bytes that RawStream cuts stream spans from, using offsets found in the Latin-1 text.
    /// </summary>
    private readonly byte[] _data;
    private readonly long _maxInflate;
    /// <summary>
    /// Running total of inflated bytes across every Inflate call on this instance, so the limit
    /// applies to the whole document and not to each stream.
    /// </summary>
    private long _inflated;
    public bool InflateLimitReached => _inflated > _maxInflate;

    /// <summary>
    /// For stream objects Text holds only the dictionary part before the "stream" keyword. For
    /// other objects it holds the body up to "endobj". For objects unpacked from an object stream
    /// it holds their decoded slice.
    /// </summary>
    internal sealed class PdfObject
    {
        public int Number { get; init; }
        public string Text { get; init; } = "";
        /// <summary>
        /// -1 means unset; HasStream needs both StreamStart and StreamLength to be set, and
        /// StreamStart is an offset into _data.
        /// </summary>
        public int StreamStart { get; set; } = -1;
        public int StreamLength { get; set; } = -1;
        public bool InObjectStream { get; init; }
        public bool HasStream => StreamStart >= 0 && StreamLength >= 0;
    }

    /// <summary>
    /// The top-level scan assigns by index, so a later object with the same number replaces an
    /// earlier one; unpacked objects use TryAdd and never replace; negative keys hold whole object
    /// streams whose entries could not be read.
    /// </summary>
    public Dictionary<int, PdfObject> Objects { get; } = [];
    public List<string> Problems { get; } = [];

    /// <summary>
    /// The order matters: indirect lengths can only be resolved once every object is known, and
    /// object streams must be decoded with their final lengths.
    /// </summary>
    public PdfDocument(byte[] data, string latin1Text, long maxInflate)
    {
        _data = data;
        _maxInflate = maxInflate;
        ReadObjects(latin1Text);
        ResolveIndirectLengths();
        ReadObjectStreams();
    }

    private void ReadObjects(string text)
    {
        const int maxObjects = 500_000;
        var objects = 0;
        foreach (Match m in ObjectRegex().Matches(text))
        {
            if (++objects > maxObjects) { Problems.Add("PDF_OBJECTS"); break; }
            // The regex limits the number to seven digits, so it always fits an int.
            if (!int.TryParse(m.Groups["n"].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var num)) continue;
            var headerEnd = m.Index + m.Length;
            // If "endobj" is missing, the search for "stream" runs to the end of the text and may
            // reach into later objects.
            var endObj = text.IndexOf("endobj", headerEnd, StringComparison.Ordinal);
            var streamPos = FindStreamKeyword(text, headerEnd, endObj < 0 ? text.Length : endObj);
            if (streamPos >= 0)
            {
                // Skips the keyword, then an optional CR and an optional LF, so CRLF, LF or a lone
                // CR after "stream" is not counted as data.
                var dataStart = streamPos + 6; // "stream"
                if (dataStart < text.Length && text[dataStart] == '\r') dataStart++;
                if (dataStart < text.Length && text[dataStart] == '\n') dataStart++;
                var dict = text[headerEnd..streamPos];
                var obj = new PdfObject { Number = num, Text = dict, StreamStart = dataStart };
                var len = DirectLength(dict);
                // A direct length is trusted only if it fits inside the text and "endstream"
                // follows it; e.g. data at 500 with /Length 100 needs "endstream" to start within
                // 32 characters of offset 600.
                if (len >= 0 && len <= text.Length - dataStart && EndStreamFollows(text, dataStart + len))
                {
                    obj.StreamLength = len;
                }
                else
                {
                    // Länge ist Objekt-Referenz (auflösung danach) oder ungültig: bis "endstream".
                    var end = text.IndexOf("endstream", dataStart, StringComparison.Ordinal);
                    // Without "endstream" the stream runs to the end of the text.
                    if (end < 0) end = text.Length;
                    // EOL vor endstream gehört zum Begrenzer, nicht zum Stream.
                    var trim = end;
                    // Strips an LF first, then a CR, so "\r\n", "\n" or "\r" is removed; e.g. data
                    // at 10 and "endstream" at 15 after "\r\n" gives length 3.
                    if (trim > dataStart && text[trim - 1] == '\n') trim--;
                    if (trim > dataStart && text[trim - 1] == '\r') trim--;
                    obj.StreamLength = Math.Max(0, trim - dataStart);
                }
                Objects[num] = obj;
            }
            else
            {
                // Without "endobj" the body is capped at 64 KiB after the header.
                var bodyEnd = endObj < 0 ? Math.Min(text.Length, headerEnd + 65536) : endObj;
                Objects[num] = new PdfObject { Number = num, Text = text[headerEnd..bodyEnd] };
            }
        }
    }

    /// <summary>
    /// Returns the first "stream" starting before to that is not the tail of "endstream" and is
    /// followed by CR or LF; a keyword at the very end of the text counts as followed by a newline.
    /// </summary>
    private static int FindStreamKeyword(string text, int from, int to)
    {
        var i = from;
        while (true)
        {
            i = text.IndexOf("stream", i, StringComparison.Ordinal);
            if (i < 0 || i >= to) return -1;
            var afterEnd = i >= 3 && string.CompareOrdinal(text, i - 3, "end", 0, 3) == 0;
            var next = i + 6 < text.Length ? text[i + 6] : '\n';
            if (!afterEnd && (next == '\n' || next == '\r')) return i;
            i += 6;
        }
    }

    /// <summary>Nach der direkten Länge muss (nach Leerraum innerhalb von 32 Zeichen) „endstream" folgen – sonst wird bis „endstream" gelesen.</summary>
    private static bool EndStreamFollows(string text, int pos)
    {
        // Whitespace is skipped only inside a 32-character window, and "endstream" must start
        // within it.
        var end = Math.Min(text.Length, pos + 32);
        while (pos < end && text[pos] is ' ' or '\t' or '\r' or '\n') pos++;
        if (pos >= end) return false;
        return string.CompareOrdinal(text, pos, "endstream", 0, 9) == 0;
    }

    /// <summary>
    /// Returns -1 when /Length is absent, is a reference such as "7 0 R", or has a value too large
    /// for an int; only the first /Length in the dictionary is considered.
    /// </summary>
    private static int DirectLength(string dict)
    {
        var m = LengthRegex().Match(dict);
        if (!m.Success || m.Groups["ref"].Success) return -1;
        return int.TryParse(m.Groups["v"].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var v) ? v : -1;
    }

    private void ResolveIndirectLengths()
    {
        foreach (var obj in Objects.Values.Where(o => o.HasStream))
        {
            var m = LengthRegex().Match(obj.Text);
            // Referenz-Länge wurde beim Einlesen bis endstream angenommen; jetzt
            // korrigieren, falls das Referenzziel existiert und direkt angibt.
            if (!m.Success || !m.Groups["ref"].Success) continue;
            if (!int.TryParse(m.Groups["v"].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var refNum)) continue;
            if (!Objects.TryGetValue(refNum, out var lenObj)) continue;
            // The target object's body, trimmed, must be a bare non-negative integer such as "\n
            // 1234\n"; otherwise the length guessed up to "endstream" stays.
            if (!int.TryParse(lenObj.Text.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var len)) continue;
            // The check is against the size of _data, not against "endstream"; the long cast keeps
            // the sum from overflowing.
            if (len < 0 || (long)obj.StreamStart + len > _data.Length) continue;
            obj.StreamLength = len;
        }
    }

    /// <summary>Objektströme (ObjStm) sind in PDF 1.5+ der Normalfall – ohne dieses Entpacken bleibt verschachteltes Skript unentdeckt.</summary>
    private void ReadObjectStreams()
    {
        // ToList takes a snapshot because the loop adds to Objects while it iterates.
        foreach (var obj in Objects.Values.Where(o => o.HasStream && !o.InObjectStream && ObjStmRegex().IsMatch(o.Text)).ToList())
        {
            var bytes = DecodeStream(obj);
            if (bytes is null) continue;
            // IntValue returns -1 when the key is absent, so a missing /N or /First is reported as
            // PDF_OBJSTM.
            var n = IntValue(obj.Text, "/N");
            var first = IntValue(obj.Text, "/First");
            if (n <= 0 || first <= 0 || first > bytes.Length || n > 100_000)
            {
                Problems.Add("PDF_OBJSTM");
                continue;
            }
            var all = Encoding.Latin1.GetString(bytes);
            // The header before /First is whitespace-separated tokens that alternate between
            // object number and offset.
            var nums = all[..first].Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            var entries = new List<(int num, int off)>();
            // Korruptes /N darf die Tokenzahl nicht übersteigen (Desync als Angriff).
            for (var i = 0; i + 1 < nums.Length && entries.Count < n; i += 2)
            {
                if (int.TryParse(nums[i], out var enNum) && int.TryParse(nums[i + 1], out var enOff))
                    entries.Add((enNum, enOff));
            }
            if (entries.Count == 0)
            {
                // Angekündigte Einträge nicht lesbar: der dekodierte Strom bleibt als Ganzes inspizierbar.
                Objects.TryAdd(-obj.Number - 1, new PdfObject { Number = -obj.Number - 1, Text = all, InObjectStream = true });
                continue;
            }
            for (var i = 0; i < entries.Count; i++)
            {
                // Offsets are relative to /First, and each object runs until the next entry's
                // offset or the end of the data; e.g. First 20 with offsets 0 and 35 gives the
                // first object bytes 20 to 55.
                var start = first + entries[i].off;
                var end = i + 1 < entries.Count ? first + entries[i + 1].off : bytes.Length;
                // Negative offsets, offsets past the data and entries that are not in ascending
                // order are skipped.
                if (start < first || start > bytes.Length || end < start) continue;
                var text = Encoding.Latin1.GetString(bytes, start, Math.Min(end, bytes.Length) - start);
                // A top-level object with the same number keeps priority.
                Objects.TryAdd(entries[i].num, new PdfObject { Number = entries[i].num, Text = text, InObjectStream = true });
            }
        }
    }

    private static int IntValue(string dict, string key)
    {
        // Needs at least one whitespace character between the key and the digits, so "/N 3"
        // matches and "/Name 3" does not.
        var m = Regex.Match(dict, Regex.Escape(key) + @"\s+(\d+)", RegexOptions.None, TimeSpan.FromSeconds(1));
        return m.Success && int.TryParse(m.Groups[1].Value, out var v) ? v : -1;
    }

    public ReadOnlySpan<byte> RawStream(PdfObject obj)
    {
        // A start beyond the data yields an empty span, and the length is clipped at the end of
        // the data; e.g. start 90, length 20 and 100 bytes give 10 bytes.
        if (!obj.HasStream || obj.StreamStart > _data.Length) return Span<byte>.Empty;
        var len = Math.Min(obj.StreamLength, _data.Length - obj.StreamStart);
        return _data.AsSpan(obj.StreamStart, len);
    }

    /// <summary>Filterkette anwenden; Datenbegrenzung: jeder inflate-Schritt zählt gegen das Budget.</summary>
    public byte[]? DecodeStream(PdfObject obj)
    {
        if (!obj.HasStream) return null;
        var filters = Filters(obj.Text);
        var data = RawStream(obj).ToArray();
        // Streams that declare a predictor from 2 to 19 are refused with PDF_PREDICTOR, so callers
        // never receive unpredicted output.
        if (Regex.IsMatch(obj.Text, @"/Predictor\s+([2-9]|1\d)", RegexOptions.None, TimeSpan.FromSeconds(1)))
        {
            Problems.Add("PDF_PREDICTOR");
            return null;
        }
        // Filters run in the listed order, and an empty list returns the raw bytes.
        foreach (var f in filters)
        {
            byte[]? next = f switch
            {
                "FlateDecode" or "Fl" => Inflate(data),
                "ASCIIHexDecode" or "AHx" => AsciiHex(data),
                "ASCII85Decode" or "A85" => Ascii85(data),
                _ => null
            };
            if (next is null)
            {
                // A failing known filter gives PDF_STREAM_DAMAGED, and an unsupported name gives a
                // code built from it, e.g. "PDF_FILTER_DCTDecode".
                Problems.Add(f is "FlateDecode" or "Fl" or "ASCIIHexDecode" or "AHx" or "ASCII85Decode" or "A85" ? "PDF_STREAM_DAMAGED" : "PDF_FILTER_" + f);
                return null;
            }
            data = next;
        }
        return data;
    }

    /// <summary>
    /// Only the first /Filter is read; an array is limited to 500 characters, and every name inside
    /// it is returned.
    /// </summary>
    private static List<string> Filters(string dict)
    {
        var m = FilterRegex().Match(dict);
        if (!m.Success) return [];
        var v = m.Groups["v"].Value;
        return NameRegex().Matches(v).Select(x => x.Groups[1].Value).ToList();
    }

    /// <summary>FlateDecode: zlib-Format mit Raw-Deflate als Fallback (manche Erzeuger lassen den zlib-Header weg).</summary>
    private byte[]? Inflate(byte[] input)
    {
        // Tries the zlib format first and switches to raw deflate only on InvalidDataException;
        // bytes counted during a failed first attempt stay in the budget.
        foreach (var wrapped in new[] { true, false })
        {
            try
            {
                Stream s = wrapped ? new ZLibStream(new MemoryStream(input), CompressionMode.Decompress) : new DeflateStream(new MemoryStream(input), CompressionMode.Decompress);
                using (s)
                {
                    var output = new MemoryStream();
                    var buffer = new byte[81920];
                    int read;
                    while ((read = s.Read(buffer)) > 0)
                    {
                        output.Write(buffer, 0, read);
                        _inflated += read;
                        // Going over the budget returns null at once without trying raw deflate,
                        // so DecodeStream then also records PDF_STREAM_DAMAGED.
                        if (_inflated > _maxInflate) { Problems.Add("PDF_INFLATE_LIMIT"); return null; }
                    }
                    return output.ToArray();
                }
            }
            catch (InvalidDataException) { }
        }
        return null;
    }

    /// <summary>
    /// '&gt;' ends the data and any non-hex character, whitespace included, is skipped; an odd
    /// final digit is padded with zero, e.g. "4A3&gt;" gives 0x4A, 0x30.
    /// </summary>
    private static byte[]? AsciiHex(byte[] input)
    {
        var result = new List<byte>(input.Length / 2);
        var hi = -1;
        foreach (var c in input)
        {
            if (c == '>') break;
            var v = c is >= (byte)'0' and <= (byte)'9' ? c - '0'
                : c is >= (byte)'A' and <= (byte)'F' ? c - 'A' + 10
                : c is >= (byte)'a' and <= (byte)'f' ? c - 'a' + 10
                : -1;
            if (v < 0) continue;
            if (hi < 0) hi = v; else { result.Add((byte)((hi << 4) | v)); hi = -1; }
        }
        if (hi >= 0) result.Add((byte)(hi << 4));
        return [.. result];
    }

    /// <summary>
    /// Each group of five characters from '!' to 'u' forms a base-85 number written as four
    /// big-endian bytes; 'z' at the start of a group gives four zero bytes; '~' ends the input;
    /// other characters outside that range return null.
    /// </summary>
    private static byte[]? Ascii85(byte[] input)
    {
        var result = new List<byte>(input.Length);
        uint value = 0;
        var count = 0;
        foreach (var c in input)
        {
            if (c == '~') break;
            if (c is 0 or 9 or 10 or 12 or 13 or 32) continue;
            if (c == 'z' && count == 0) { result.AddRange(new byte[4]); continue; }
            if (c is < (byte)'!' or > (byte)'u') return null;
            value = value * 85 + (uint)(c - '!');
            if (++count == 5)
            {
                result.AddRange([(byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value]);
                value = 0; count = 0;
            }
        }
        // A partial group of k characters is padded with 'u' (84) and yields k-1 bytes, e.g. three
        // characters give two bytes; a single leftover character yields nothing.
        if (count > 1)
        {
            for (var i = count; i < 5; i++) value = value * 85 + 84;
            for (var i = 0; i < count - 1; i++) result.Add((byte)(value >> (24 - i * 8)));
        }
        return [.. result];
    }

    /// <summary>PDF-String: Literal (Klammern, Escapes) oder Hex. Gibt den dekodierten Text zurück und die Position nach dem String.</summary>
    public static string? ReadString(string text, int pos, out int end)
    {
        // On failure end stays at the original position.
        end = pos;
        while (pos < text.Length && text[pos] is ' ' or '\t' or '\r' or '\n' or '\f') pos++;
        if (pos >= text.Length) return null;
        var bytes = new List<byte>();
        if (text[pos] == '(')
        {
            // depth tracks nesting: the outer '(' is not stored, inner parentheses are kept as
            // text, and the ')' that brings depth back to zero ends the string.
            var depth = 0;
            var i = pos;
            // Decoded output is capped at 65536 bytes.
            for (; i < text.Length && bytes.Count < 65536; i++)
            {
                var c = text[i];
                if (c == '\\' && i + 1 < text.Length)
                {
                    var e = text[++i];
                    // Octal escapes take up to three digits, and the byte cast keeps the low eight
                    // bits, e.g. \777 gives 0xFF.
                    if (e is >= '0' and <= '7')
                    {
                        var oct = e - '0';
                        for (var k = 0; k < 2 && i + 1 < text.Length && text[i + 1] is >= '0' and <= '7'; k++)
                            oct = oct * 8 + (text[++i] - '0');
                        bytes.Add((byte)oct);
                        continue;
                    }
                    switch (e)
                    {
                        // A backslash before a line end continues the line and adds nothing.
                        case '\r':
                            if (i + 1 < text.Length && text[i + 1] == '\n') i++;
                            continue;
                        case '\n': continue;
                        case 'n': bytes.Add((byte)'\n'); continue;
                        case 'r': bytes.Add((byte)'\r'); continue;
                        case 't': bytes.Add((byte)'\t'); continue;
                        case 'b': bytes.Add(8); continue;
                        case 'f': bytes.Add(12); continue;
                        // Any other escaped character, such as \(, \) or \\, is stored as itself.
                        default: bytes.Add((byte)e); continue;
                    }
                }
                if (c == '(') { if (depth++ == 0) continue; }
                else if (c == ')') { if (--depth == 0) break; }
                bytes.Add((byte)c);
            }
            // end points one past the character where scanning stopped, which for a closed string
            // is the closing parenthesis.
            end = i + 1;
        }
        else if (text[pos] == '<' && (pos + 1 >= text.Length || text[pos + 1] != '<'))
        {
            // '<' not followed by a second '<' starts a hex string, and reading stops at the first
            // '>'.
            var gt = text.IndexOf('>', pos + 1);
            if (gt < 0) return null;
            var raw = AsciiHex(Encoding.Latin1.GetBytes(text[(pos + 1)..gt]));
            if (raw is null) return null;
            bytes.AddRange(raw);
            end = gt + 1;
        }
        else return null;
        var b = bytes.ToArray();
        // A UTF-16BE or UTF-8 byte-order mark selects that encoding; otherwise the bytes are
        // decoded as Latin-1.
        if (b.Length >= 2 && b[0] == 0xFE && b[1] == 0xFF) return Encoding.BigEndianUnicode.GetString(b, 2, b.Length - 2);
        if (b.Length >= 3 && b[0] == 0xEF && b[1] == 0xBB && b[2] == 0xBF) return Encoding.UTF8.GetString(b, 3, b.Length - 3);
        return Encoding.Latin1.GetString(b);
    }

    /// <summary>String-Wert eines Wörterbuchschlüssels – nur Schlüsseltreffer, auf die kein Buchstabe und keine Ziffer folgt, gelten.</summary>
    public static string? StringValue(string dict, string key)
    {
        // Tries each occurrence of the key in turn; e.g. key "/JS" skips "/JSX", and an occurrence
        // whose value is not a string, such as a reference, moves the search on.
        var from = 0;
        while ((from = dict.IndexOf(key, from, StringComparison.Ordinal)) >= 0)
        {
            var after = from + key.Length;
            if (after < dict.Length && char.IsLetterOrDigit(dict[after])) { from = after; continue; }
            var s = ReadString(dict, after, out _);
            if (s is not null) return s;
            from = after;
        }
        return null;
    }

    public static int Reference(string dict, string key)
    {
        // Returns the object number from "key n g R", or -1 when the key is absent or not followed
        // by a reference.
        var m = Regex.Match(dict, Regex.Escape(key) + @"\s+(\d+)\s+\d+\s+R", RegexOptions.None, TimeSpan.FromSeconds(1));
        return m.Success && int.TryParse(m.Groups[1].Value, out var n) ? n : -1;
    }

    /// <summary>
    /// The lookbehind keeps the match from starting in the middle of a longer number.
    /// </summary>
    [GeneratedRegex(@"(?<![0-9])(?<n>\d{1,7})\s+(?<g>\d{1,5})\s+obj\b", RegexOptions.None, 10000)]
    private static partial Regex ObjectRegex();

    /// <summary>
    /// The optional ref group separates "/Length 12 0 R" from a direct "/Length 12".
    /// </summary>
    [GeneratedRegex(@"/Length\s+(?<v>\d{1,10})(?<ref>\s+\d+\s+R)?", RegexOptions.None, 1000)]
    private static partial Regex LengthRegex();

    [GeneratedRegex(@"/Type\s*/ObjStm\b", RegexOptions.None, 1000)]
    private static partial Regex ObjStmRegex();

    /// <summary>
    /// The value is either a single name or a bracketed array of up to 500 characters.
    /// </summary>
    [GeneratedRegex(@"/Filter\s*(?<v>/[A-Za-z0-9]+|\[[^\]]{0,500}\])", RegexOptions.None, 1000)]
    private static partial Regex FilterRegex();

    [GeneratedRegex(@"/([A-Za-z0-9]+)", RegexOptions.None, 1000)]
    private static partial Regex NameRegex();
}
