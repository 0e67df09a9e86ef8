using BribeRio.Guard.Core.Model;

namespace BribeRio.Guard.Core.Content;

/// <summary>
/// Identifies a file independently of its name or extension. Emails and browsers happily
/// hand out executables named "invoice.pdf"; what actually runs is determined by the
/// bytes, so that is what every check here is keyed on.
/// </summary>
public static class FileSniffer
{
    // Code, remotely executable scripts and everything that runs as the current user
    // when opened.
    public static readonly IReadOnlySet<string> ExecutableExtensions = new HashSet<string>(
        [
            ".exe", ".scr", ".com", ".pif", ".cpl", ".msi", ".msp", ".msc", ".bat", ".cmd",
            ".ps1", ".psm1", ".vbs", ".vbe", ".js", ".jse", ".wsf", ".wsh", ".hta", ".lnk",
            ".jar", ".reg", ".scf", ".url", ".appref-ms", ".application", ".gadget", ".inf",
            ".chm", ".msix", ".msixbundle", ".appx", ".appxbundle",
        ],
        StringComparer.OrdinalIgnoreCase);

    // Code libraries are not in the executable set yet still execute inside any process
    // that loads them, e.g. via rundll32 or an Office add-in.
    public static readonly IReadOnlySet<string> LibraryExtensions = new HashSet<string>(
        [
            ".dll", ".sys", ".ocx", ".drv", ".cpl", ".ax", ".efi", ".mui", ".winmd", ".node",
            ".pyd", ".xll", ".tlb", ".acm", ".tsp", ".ime",
        ],
        StringComparer.OrdinalIgnoreCase);

    // What a file with this name should, by its extension, *be*. The set exists to spot
    // a name that claims to be a document while being something else.
    public static readonly IReadOnlySet<string> DocumentLikeExtensions = new HashSet<string>(
        [
            ".pdf", ".doc", ".docx", ".xls", ".xlsx", ".ppt", ".pptx", ".odt", ".ods", ".rtf",
            ".txt", ".csv", ".jpg", ".jpeg", ".png", ".gif", ".bmp", ".tif", ".tiff", ".heic",
            ".webp", ".mp3", ".wav", ".mp4", ".mov", ".avi", ".mkv", ".zip", ".xml", ".htm",
            ".html", ".eml", ".msg", ".ics", ".vcf",
        ],
        StringComparer.OrdinalIgnoreCase);

    public static readonly IReadOnlySet<string> ScriptExtensions = new HashSet<string>(
        [".bat", ".cmd", ".ps1", ".psm1", ".psd1", ".vbs", ".vbe", ".js", ".jse", ".wsf", ".wsh", ".hta", ".sct", ".py", ".sh"],
        StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Checks run in a fixed order and the first match wins, so a header that passes two tests gets
    /// the earlier kind. The name is used only to split compound files into Msi or OfficeLegacy and
    /// to label text as Script or Html; everything else goes by the bytes.
    /// </summary>
    public static FileKind Detect(ReadOnlySpan<byte> head, string fileName)
    {
        if (head.Length == 0)
        {
            return FileKind.Empty;
        }

        var extension = Path.GetExtension(fileName);

        // An MZ file of 64 bytes or more that fails the PE test falls through to the later checks
        // and may end up as Text or Unknown.
        if (StartsWith(head, "MZ"u8) && IsPe(head))
        {
            return FileKind.Executable;
        }

        // Under 64 bytes there is no room for the PE offset, so a bare MZ start is treated as
        // executable rather than dismissed.
        if (StartsWith(head, "MZ"u8) && head.Length < 64)
        {
            return FileKind.Executable;
        }

        // LNK header CLSID.
        if (StartsWith(head, [0x4C, 0x00, 0x00, 0x00, 0x01, 0x14, 0x02, 0x00]))
        {
            return FileKind.Shortcut;
        }

        if (StartsWith(head, "PK\x03\x04"u8) || StartsWith(head, "PK\x05\x06"u8))
        {
            // Only the supplied head is searched, so a package whose "[Content_Types].xml" entry
            // lies beyond it is reported as Zip.
            return ContainsAscii(head, "[Content_Types].xml") ? FileKind.OfficeOpenXml : FileKind.Zip;
        }

        if (StartsWith(head, [0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1]))
        {
            // Both kinds share this signature; only the extension separates them.
            return extension.Equals(".msi", StringComparison.OrdinalIgnoreCase) ||
                   extension.Equals(".msp", StringComparison.OrdinalIgnoreCase)
                ? FileKind.Msi
                : FileKind.OfficeLegacy;
        }

        // The marker may sit anywhere in the first 1024 bytes, not only at offset zero.
        if (IndexOf(head[..Math.Min(head.Length, 1024)], "%PDF-"u8) >= 0)
        {
            return FileKind.Pdf;
        }

        if (StartsWith(head, "{\\rt"u8))
        {
            return FileKind.Rtf;
        }

        if (StartsWith(head, "Rar!\x1A\x07"u8))
        {
            return FileKind.Rar;
        }

        if (StartsWith(head, [0x37, 0x7A, 0xBC, 0xAF, 0x27, 0x1C]))
        {
            return FileKind.SevenZip;
        }

        if (StartsWith(head, [0x1F, 0x8B]))
        {
            return FileKind.Gzip;
        }

        if (StartsWith(head, "MSCF"u8))
        {
            return FileKind.Cab;
        }

        // Needs a head longer than 32774 bytes; callers passing less never reach this test.
        if (head.Length > 32774 && head.Slice(32769, 5).SequenceEqual("CD001"u8))
        {
            return FileKind.DiskImage;
        }

        if (StartsWith(head, "conectix"u8) || StartsWith(head, "vhdxfile"u8))
        {
            return FileKind.DiskImage;
        }

        // The BMP test also requires the four bytes at offset 6 to be zero, so text that merely
        // starts with "BM" is not taken for an image.
        if (StartsWith(head, [0x89, 0x50, 0x4E, 0x47]) ||
            StartsWith(head, [0xFF, 0xD8, 0xFF]) ||
            StartsWith(head, "GIF8"u8) ||
            (StartsWith(head, "BM"u8) && head.Length > 14 && BitConverter.ToUInt32(head.Slice(6, 4)) == 0) ||
            IsRiff(head, "WEBP"u8))
        {
            return FileKind.Image;
        }

        if (StartsWith(head, "ID3"u8) || StartsWith(head, "fLaC"u8) || StartsWith(head, "OggS"u8) || IsRiff(head, "WAVE"u8))
        {
            return FileKind.Audio;
        }

        if ((head.Length > 12 && head.Slice(4, 4).SequenceEqual("ftyp"u8)) ||
            IsRiff(head, "AVI "u8) ||
            StartsWith(head, [0x1A, 0x45, 0xDF, 0xA3]))
        {
            return FileKind.Video;
        }

        // Tested before the text check, since a mail file is also text and would otherwise be
        // labelled Text.
        if (LooksLikeHeaderLine(head) && MailInspector.LooksLikeMail(head))
        {
            return FileKind.Mail;
        }

        if (LooksLikeText(head))
        {
            // A text file counts as Script by its name alone; the content is not examined.
            if (ScriptExtensions.Contains(extension))
            {
                return FileKind.Script;
            }

            // HTML markers are only looked for in the first 1024 bytes; an .svg name also counts
            // as HTML.
            var window = head[..Math.Min(head.Length, 1024)];
            return extension.Equals(".htm", StringComparison.OrdinalIgnoreCase) ||
                   extension.Equals(".html", StringComparison.OrdinalIgnoreCase) ||
                   extension.Equals(".svg", StringComparison.OrdinalIgnoreCase) ||
                   ContainsAsciiIgnoreCase(window, "<html") ||
                   ContainsAsciiIgnoreCase(window, "<!doctype html")
                ? FileKind.Html
                : FileKind.Text;
        }

        return FileKind.Unknown;
    }

    /// <summary>
    /// A file whose first line reads like a mail header, with the matching colon landing
    /// somewhere near the top of the file. A text note that merely contains "Subject:" is
    /// far enough in that it would not qualify, which is what keeps this check and
    /// <see cref="MailInspector.LooksLikeMail"/> from fighting over plain logs and notes.
    /// </summary>
    private static bool LooksLikeHeaderLine(ReadOnlySpan<byte> head)
    {
        if (head.Length < 8 || !(head[0] is >= (byte)'a' and <= (byte)'z' or >= (byte)'A' and <= (byte)'Z'))
        {
            return false;
        }

        var window = head[..Math.Min(head.Length, 200)];
        var colon = window.IndexOf((byte)':');
        var newline = window.IndexOf((byte)'\n');
        var space = window.IndexOf((byte)' ');
        // The colon must fall within the first 200 bytes and come before both the first newline
        // and the first space: "Subject: hi" passes, "Re Subject: hi" does not.
        return colon > 0 && (newline < 0 || colon < newline) && (space < 0 || colon < space);
    }

    /// <summary>
    /// Unknown is in the risk set, so content matching no signature is not assumed harmless. Empty
    /// appears in neither set.
    /// </summary>
    public static bool IsRiskKind(FileKind kind) => kind is
        FileKind.Unknown or FileKind.Executable or FileKind.Script or FileKind.Shortcut or
        FileKind.OfficeOpenXml or FileKind.OfficeLegacy or FileKind.Msi or FileKind.Pdf or FileKind.Rtf or
        FileKind.Html or FileKind.Zip or FileKind.Rar or FileKind.SevenZip or FileKind.Gzip or FileKind.Cab or
        FileKind.DiskImage or FileKind.Mail or FileKind.OutlookMsg;

    public static bool IsLowRiskKind(FileKind kind) => kind is
        FileKind.Text or FileKind.Image or FileKind.Audio or FileKind.Video;

    private static bool IsPe(ReadOnlySpan<byte> head)
    {
        if (head.Length < 64)
        {
            return false;
        }

        // Example: an offset of 0x80 needs a head of at least 132 bytes.
        var peOffset = BitConverter.ToInt32(head.Slice(60, 4));
        return peOffset > 0 && peOffset <= head.Length - 4 && head.Slice(peOffset, 4).SequenceEqual("PE\0\0"u8);
    }

    private static bool IsRiff(ReadOnlySpan<byte> head, ReadOnlySpan<byte> form) =>
        head.Length >= 12 && head.Slice(0, 4).SequenceEqual("RIFF"u8) && head.Slice(8, 4).SequenceEqual(form);

    private static bool LooksLikeText(ReadOnlySpan<byte> head)
    {
        var sample = head[..Math.Min(head.Length, 2048)];
        // A UTF-16 byte order mark is accepted before the zero-byte test, because UTF-16 text is
        // full of zero bytes.
        if (sample.Length >= 2 && ((sample[0] == 0xFF && sample[1] == 0xFE) || (sample[0] == 0xFE && sample[1] == 0xFF)))
        {
            return true;
        }

        var control = 0;
        foreach (var b in sample)
        {
            // A single zero byte anywhere in the first 2048 bytes rules out text.
            if (b == 0)
            {
                return false;
            }

            // Bytes 9 to 13 (tab, line feed, vertical tab, form feed, carriage return) are not
            // counted.
            if (b is (< 9 or > 13) and < 32)
            {
                control += 1;
            }
        }

        // Control bytes must stay under 5% of the sample: a full 2048-byte sample allows at most
        // 102.
        return control * 20 < sample.Length;
    }

    public static bool StartsWith(ReadOnlySpan<byte> data, ReadOnlySpan<byte> prefix) =>
        data.Length >= prefix.Length && data[..prefix.Length].SequenceEqual(prefix);

    public static int IndexOf(ReadOnlySpan<byte> data, ReadOnlySpan<byte> needle) => data.IndexOf(needle);

    private static bool ContainsAscii(ReadOnlySpan<byte> data, string text) =>
        data.IndexOf(System.Text.Encoding.ASCII.GetBytes(text)) >= 0;

    /// <summary>
    /// Latin-1 maps every byte to one character, so the search never fails on invalid sequences.
    /// </summary>
    private static bool ContainsAsciiIgnoreCase(ReadOnlySpan<byte> data, string text) =>
        System.Text.Encoding.Latin1.GetString(data).Contains(text, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Direction-control characters that change how the rest of a name is displayed, so the visible
    /// extension can differ from the real one.
    /// </summary>
    private const string BidiMarks = "\u202E\u202D\u2066\u2067\u2068\u200F";

    public static bool HasBidiOverride(string name) => name.AsSpan().IndexOfAny(BidiMarks.AsSpan()) >= 0;

    /// <summary>
    /// The document extension placed before the real, executable one, as in
    /// "invoice.pdf.exe"; otherwise null. Spaces, dots, no-break spaces and underscores
    /// between the two are ignored.
    /// </summary>
    public static string? DisguisedExtension(string fileName)
    {
        var extension = Path.GetExtension(fileName);
        // A name without extension gives an empty string, which is not in the set.
        if (!ExecutableExtensions.Contains(extension))
        {
            return null;
        }

        // Example: "invoice.pdf  .exe" leaves "invoice.pdf" after trimming, so ".pdf" is returned.
        var stem = fileName[..^extension.Length]
            .TrimEnd([' ', '.', '\u00A0', '_']);
        var decoy = Path.GetExtension(stem);
        // A bare dot never counts as a decoy extension.
        if (decoy.Length > 1 && DocumentLikeExtensions.Contains(decoy))
        {
            return decoy;
        }

        return null;
    }

    /// <summary>
    /// Many trailing spaces (or a no-break space) put before the extension to push it out
    /// of view in narrow columns; in a standard Explorer list a real extension needs only
    /// a few pixels.
    /// </summary>
    public static bool HasPaddedExtension(string fileName)
    {
        var extension = Path.GetExtension(fileName);
        if (extension.Length == 0)
        {
            return false;
        }

        var stem = fileName[..^extension.Length];
        var trailing = 0;
        // Only the run directly before the extension counts, and underscores count too:
        // "scan_____.pdf" is flagged, "a b c d e.pdf" has none.
        for (var i = stem.Length - 1; i >= 0 && stem[i] is ' ' or '\u00A0' or '_'; i--)
        {
            trailing += 1;
        }

        // Five is the threshold; four trailing characters pass.
        return trailing >= 5;
    }
}
