using System.Buffers.Binary;
using System.Text;
using BribeRio.Guard.Core.Model;

namespace BribeRio.Guard.Core.Content;

/// <summary>
/// Reads a .lnk file specifically to recover the launch command line — target
/// executable, arguments, working directory, icon location. No COM shell, no
/// Windows-only API: the Shell Link format is a documented binary layout we
/// parse directly, which keeps the file inspector portable and unit-testable.
/// A read past the buffer throws InvalidDataException.
/// </summary>
public static class ShortcutInspector
{
    /// <summary>Script hosts and living-off-the-land proxies. A shortcut aimed at one of
    /// these is a launcher, never a document — the command line is the payload.</summary>
    public static readonly IReadOnlySet<string> ScriptHosts = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "powershell.exe", "pwsh.exe", "cmd.exe", "mshta.exe", "wscript.exe",
        "cscript.exe", "rundll32.exe", "regsvr32.exe", "certutil.exe", "bitsadmin.exe",
        "msiexec.exe", "forfiles.exe", "conhost.exe", "schtasks.exe", "curl.exe",
        "msbuild.exe", "installutil.exe", "regasm.exe", "regsvcs.exe", "wmic.exe",
        "hh.exe", "finger.exe", "odbcconf.exe",
    };

    private static readonly string[] StrongMarkers =
    [
        "-enc", "-encodedcommand", "-e ", "frombase64string", "iex", "invoke-expression",
        "downloadstring", "downloadfile", "invoke-webrequest", "iwr ", "start-bitstransfer",
        "http://", "https://", "-w hidden", "-windowstyle hidden", "bypass",
        "javascript:", "vbscript:", "\\\\",
    ];

    public sealed record Shortcut(string? Target, string? Arguments, string? WorkingDir, string? IconLocation, string? Name);

    // The EnvironmentVariableDataBlock (0xA0000001) can hold the target path;
    // its Unicode field is preferred over the ANSI one, and it only supplies a
    // target when LinkInfo gave none. The relative path is the last fallback.
    public static Shortcut Parse(ReadOnlySpan<byte> d)
    {
        // The first four bytes must equal the 76-byte (0x4C) header size.
        if (d.Length < 0x4c || BinaryPrimitives.ReadUInt32LittleEndian(d) != 0x4c) throw new InvalidDataException("LNK_HEADER");
        var flags = BinaryPrimitives.ReadUInt32LittleEndian(d[20..]);
        var unicode = (flags & 0x80) != 0;
        var pos = 0x4c;
        // Flag 0x1 means an ID list follows. It is skipped by its two-byte length and not decoded.
        if ((flags & 0x1) != 0) { Need(d, pos, 2); pos += 2 + BinaryPrimitives.ReadUInt16LittleEndian(d[pos..]); }
        string? target = null;
        if ((flags & 0x2) != 0)
        {
            Need(d, pos, 4);
            // A size with the top bit set casts to a negative int, and Need rejects it.
            var linkInfoSize = (int)BinaryPrimitives.ReadUInt32LittleEndian(d[pos..]);
            Need(d, pos, linkInfoSize);
            var linkInfo = d.Slice(pos, linkInfoSize);
            if (linkInfoSize >= 28)
            {
                var linkInfoHeaderSize = (int)BinaryPrimitives.ReadUInt32LittleEndian(linkInfo[4..]);
                if ((BinaryPrimitives.ReadUInt32LittleEndian(linkInfo[8..]) & 0x1) != 0)
                {
                    // The Unicode offset at 28 is only read when the value at offset 4 is at least
                    // 36, because only then does the block carry that field.
                    if (linkInfoHeaderSize >= 36 && linkInfoSize >= 36)
                    {
                        var unicodeOff = (int)BinaryPrimitives.ReadUInt32LittleEndian(linkInfo[28..]);
                        if (unicodeOff > 0 && unicodeOff < linkInfoSize) target = ReadZUnicode(linkInfo[unicodeOff..]);
                    }
                    if (string.IsNullOrEmpty(target))
                    {
                        var localOff = (int)BinaryPrimitives.ReadUInt32LittleEndian(linkInfo[16..]);
                        if (localOff > 0 && localOff < linkInfoSize) target = ReadZAnsi(linkInfo[localOff..]);
                    }
                    var suffixOff = (int)BinaryPrimitives.ReadUInt32LittleEndian(linkInfo[24..]);
                    // The suffix is only appended when a base path was found, so a suffix alone
                    // never becomes the target.
                    if (suffixOff > 0 && suffixOff < linkInfoSize && target is not null) target += ReadZAnsi(linkInfo[suffixOff..]);
                }
            }
            pos += linkInfoSize;
        }
        string? name = null, relative = null, working = null, arguments = null, icon = null;
        // These strings follow each other in this fixed order. Reading them in any other order
        // misaligns every later one.
        if ((flags & 0x4) != 0) name = ReadCounted(d, ref pos, unicode);
        if ((flags & 0x8) != 0) relative = ReadCounted(d, ref pos, unicode);
        if ((flags & 0x10) != 0) working = ReadCounted(d, ref pos, unicode);
        if ((flags & 0x20) != 0) arguments = ReadCounted(d, ref pos, unicode);
        if ((flags & 0x40) != 0) icon = ReadCounted(d, ref pos, unicode);
        // Each block needs eight bytes for its size and signature.
        while (pos + 8 <= d.Length)
        {
            var blockSize = (int)BinaryPrimitives.ReadUInt32LittleEndian(d[pos..]);
            // A size below 4, as in a terminating zero block, would never advance pos, so it ends
            // the loop.
            if (blockSize < 4 || pos + blockSize > d.Length) break;
            // 0x314 is 788 bytes: 8 of header, 260 of ANSI path and 520 of Unicode path. That
            // covers both slices below.
            if (BinaryPrimitives.ReadUInt32LittleEndian(d[(pos + 4)..]) == 0xA0000001 && blockSize >= 0x314)
            {
                var env = ReadZUnicode(d.Slice(pos + 8 + 260, 520));
                if (string.IsNullOrEmpty(env)) env = ReadZAnsi(d.Slice(pos + 8, 260));
                if (!string.IsNullOrEmpty(env) && string.IsNullOrEmpty(target)) target = env;
            }
            pos += blockSize;
        }
        if (string.IsNullOrEmpty(target)) target = relative;
        return new Shortcut(target, arguments, working, icon, name);
    }

    /// <summary>Heuristic evidence from a parsed shortcut — never opens or
    /// executes the targeted path.</summary>
    public static List<Evidence> Inspect(Shortcut s)
    {
        var evidence = new List<Evidence>();
        // Quotes and folders are stripped so the bare file name can be compared with ScriptHosts.
        var targetName = Path.GetFileName((s.Target ?? "").Trim('"'));
        var args = s.Arguments ?? "";

        if (targetName.Length > 0)
            evidence.Add(new Evidence("lnk", "LNK_TARGET", targetName));

        // A script host with blank arguments only gets LNK_TARGET.
        if (ScriptHosts.Contains(targetName) && args.Trim().Length > 0)
        {
            evidence.Add(new Evidence("lnk", "LNK_SCRIPT_HOST", targetName));
            var lower = args.ToLowerInvariant();
            // At most four markers are reported, in array order. One "-encodedcommand" also hits
            // "-enc".
            var hits = StrongMarkers.Where(lower.Contains).Take(4).ToList();
            if (hits.Count > 0) evidence.Add(new Evidence("lnk", "LNK_STRONG_ARGS", string.Join(" ", hits).Trim()));
        }

        // Long argument lines are a classic carrier for base64 payloads / long
        // uninterrupted URLs that a documentation shortcut would never need.
        if (args.Length > 260)
            evidence.Add(new Evidence("lnk", "LNK_LONG_ARGS", args.Length.ToString()));

        // A shortcut aimed at a script engine wearing a *document* icon is the
        // masquerade itself: the icon may only name what the file was meant to
        // be, never what opening it actually executes.
        var iconExt = Path.GetExtension((s.IconLocation ?? "").Split(',')[0].Trim('"'));
        if (ScriptHosts.Contains(targetName) && iconExt.Length > 0 && FileSniffer.DocumentLikeExtensions.Contains(iconExt))
            evidence.Add(new Evidence("lnk", "LNK_DOC_ICON", iconExt));

        return evidence;
    }

    static void Need(ReadOnlySpan<byte> d, int pos, int n)
    {
        if (n < 0 || pos + n > d.Length) throw new InvalidDataException("LNK_TRUNCATED");
    }

    private static string ReadCounted(ReadOnlySpan<byte> d, ref int pos, bool unicode)
    {
        Need(d, pos, 2);
        var count = BinaryPrimitives.ReadUInt16LittleEndian(d[pos..]);
        pos += 2;
        // The count is in characters, so in Unicode 10 characters means 20 bytes.
        var bytes = unicode ? count * 2 : count;
        Need(d, pos, bytes);
        // Latin1 maps every byte to one character, so ANSI text never fails to decode.
        var s = unicode ? Encoding.Unicode.GetString(d.Slice(pos, bytes)) : Encoding.Latin1.GetString(d.Slice(pos, bytes));
        pos += bytes;
        return s;
    }

    private static string ReadZAnsi(ReadOnlySpan<byte> d)
    {
        var end = d.IndexOf((byte)0);
        return Encoding.Latin1.GetString(end < 0 ? d : d[..end]);
    }

    private static string ReadZUnicode(ReadOnlySpan<byte> d)
    {
        // Only a 00 00 pair at an even offset ends the string.
        for (var i = 0; i + 1 < d.Length; i += 2)
            if (d[i] == 0 && d[i + 1] == 0) return Encoding.Unicode.GetString(d[..i]);
        // With no terminator, an odd trailing byte is dropped: 7 bytes decode as 6.
        return Encoding.Unicode.GetString(d[..(d.Length & ~1)]);
    }
}
