using System.Buffers.Binary;
using System.Text;
using System.Text.RegularExpressions;

namespace BribeRio.Guard.Core.Content;

/// <summary>
/// Extracts and decompresses the VBA project stored in legacy OLE containers
/// (Word/Excel/PowerPoint) — [ECMA-376 3.x / MS-OVBA 2.x] per Microsoft Open Specifications.
///
/// Trust model: the decompressed source is used only for READ-ONLY analysis — auto-execute triggers,
/// risky calls, IOCs. No VBA code is ever emitted to output or executed.
/// </summary>
public static partial class VbaProject
{
    public sealed record Module(string Name, string Source);

    public sealed record Result(IReadOnlyList<Module> Modules, bool SourceReadable, string? Error);

    /// <summary>List VBA storage paths, e.g. "_VBA_PROJECT_CUR/VBA" or "Macros/VBA".</summary>
    public static IEnumerable<string> FindVbaStorages(CompoundFile cfb) =>
        cfb.Entries.Where(e => e.IsStorage && e.Name.Equals("VBA", StringComparison.OrdinalIgnoreCase)
                               && cfb.Find(e.Path + "/dir") is { IsStream: true }).Select(e => e.Path);

    /// <summary>Read a VBA storage (e.g. "_VBA_PROJECT_CUR/VBA" or "Macros/VBA").
    /// Reads dir stream, decompresses; per project module stream reads + decompresses the
    /// source at its TextOffset (proper VBA source, not raw P-Code).</summary>
    public static Result Read(CompoundFile cfb, string vbaStorage)
    {
        var dirEntry = cfb.Find(vbaStorage + "/dir");
        if (dirEntry is null) return new Result(Array.Empty<Module>(), false, "VBA_NO_DIR");
        try
        {
            // The dir stream is capped at 8 MiB and each module stream at 32 MiB, so an oversized
            // entry cannot force a huge read.
            var dirData = Decompress(cfb.ReadStream(dirEntry, 8L * 1024 * 1024));
            var modules = new List<Module>();
            foreach (var (name, streamName, offset) in ParseDir(dirData))
            {
                var stream = cfb.Find(vbaStorage + "/" + streamName);
                if (stream is null || !stream.IsStream) continue;
                var data = cfb.ReadStream(stream, 32L * 1024 * 1024);
                // An offset past the end of the stream skips only this module, not the whole
                // project.
                if (offset > data.Length) continue;
                // Source text starts at the module offset. The bytes before it are P-Code and are
                // not decompressed.
                var source = Decompress(data.AsSpan((int)offset));
                // Latin1 maps every byte to exactly one char, so no byte is dropped or replaced
                // whatever the project codepage.
                modules.Add(new Module(name, Encoding.Latin1.GetString(source)));
            }
            return new Result(modules, true, null);
        }
        catch (InvalidDataException ex)
        {
            // Malformed data gives no modules plus the error code, with SourceReadable false.
            // Other exception types still propagate.
            return new Result(Array.Empty<Module>(), false, ex.Message);
        }
    }

    /// <summary>MS-OVBA specification section 2.4.1 RLE decompression.</summary>
    public static byte[] Decompress(ReadOnlySpan<byte> data)
    {
        // Empty input also fails here, because the signature byte must be present.
        if (data.Length == 0 || data[0] != 0x01)
            throw new InvalidDataException("VBA_COMPRESSION_SIGNATURE");

        var output = new List<byte>(data.Length * 3);
        int i = 1;
        while (i + 2 <= data.Length)
        {
            ushort header = BinaryPrimitives.ReadUInt16LittleEndian(data[i..]);
            // The chunk size includes its 2-byte header. For example, header 0xB123 gives size
            // 0x123 + 3 = 294, with the compressed bit set.
            int chunkSize = (header & 0x0FFF) + 3;
            bool compressed = (header & 0x8000) != 0;
            // Clamping lets a truncated final chunk end at the data end instead of overrunning it.
            int chunkEnd = Math.Min(data.Length, i + chunkSize);
            i += 2;
            // Copy offsets count back from inside the current chunk only, so this marks the
            // chunk's first decompressed byte.
            int chunkStart = output.Count;
            if (!compressed)
            {
                int rawLen = Math.Min(4096, data.Length - i);
                for (int k = 0; k < rawLen; k++) output.Add(data[i + k]);
                i += rawLen;
                continue;
            }
            while (i < chunkEnd)
            {
                byte flags = data[i++];
                // Unused flag bits are ignored once the chunk ends.
                for (int bit = 0; bit < 8 && i < chunkEnd; bit++)
                {
                    if ((flags & (1 << bit)) == 0) output.Add(data[i++]);
                    else
                    {
                        if (i + 2 > chunkEnd) throw new InvalidDataException("VBA_COPY_TOKEN");
                        ushort token = BinaryPrimitives.ReadUInt16LittleEndian(data[i..]);
                        i += 2;
                        int chunkBits = 4;
                        while ((1 << chunkBits) < (output.Count - chunkStart)) chunkBits++;
                        chunkBits = Math.Max(chunkBits, 4);
                        int lenMask = 0xFFFF >> chunkBits;
                        int length = (token & lenMask) + 3;
                        // With chunkBits 4, token 0x1003 gives offset 1 + 1 = 2 and length 3 + 3 =
                        // 6.
                        int offset = (token >> (16 - chunkBits)) + 1;
                        int srcPos = output.Count - offset;
                        if (srcPos < chunkStart || srcPos < 0) throw new InvalidDataException("VBA_COPY_OFFSET");
                        // The source may overlap bytes added during this copy, which repeats a
                        // pattern. Offset 1 with length 5 repeats the last byte five times.
                        for (int k = 0; k < length; k++) output.Add(output[srcPos + k]);
                        // This cap bounds how far crafted copy tokens can expand the output.
                        if (output.Count > 64 * 1024 * 1024) throw new InvalidDataException("VBA_TOO_LARGE");
                    }
                }
            }
            // The next chunk always starts at the header-declared end, wherever token decoding
            // stopped.
            i = chunkEnd;
        }
        return output.ToArray();
    }

    /// <summary>
    /// MS-OVBA section 2.3.4.2 dir stream. Pairs MODULENAME (0x19, or
    /// MODULENAMEUNICODE 0x47)
    /// with the most recent MODULESTREAMNAME (0x1A or 0x32),
    /// capture MODULEOFFSET (0x31), push on MODULE terminator (0x2B).
    /// The stream name serves as fallback name only.
    /// </summary>
    internal static List<(string Name, string Stream, uint Offset)> ParseDir(byte[] dir)
    {
        var modules = new List<(string, string, uint)>();
        int i = 0;
        string? pendingStream = null, pendingName = null;
        uint pendingOffset = 0;
        while (i + 6 <= dir.Length)
        {
            ushort id = BinaryPrimitives.ReadUInt16LittleEndian(dir.AsSpan(i));
            uint size = BinaryPrimitives.ReadUInt32LittleEndian(dir.AsSpan(i + 2));
            i += 6;
            if (id == 0x09) size = 6;    // PROJECTVERSION is an unusual fixed-length form
            // The comparison is done as uint, so a huge length throws here instead of overflowing
            // the int cast below.
            if (size > dir.Length - i) throw new InvalidDataException("VBA_DIR_RECORD");
            var data = dir.AsSpan(i, (int)size);
            switch (id)
            {
                case 0x19: pendingName = Encoding.Latin1.GetString(data); break;
                case 0x47: pendingName = Encoding.Unicode.GetString(data); break;
                case 0x1A: pendingStream = Encoding.Latin1.GetString(data); break;
                case 0x32: pendingStream = Encoding.Unicode.GetString(data); break;
                // A record shorter than 4 bytes leaves the offset at 0.
                case 0x31: pendingOffset = size >= 4 ? BinaryPrimitives.ReadUInt32LittleEndian(data) : 0; break;
                case 0x2B:
                    if (pendingStream is not null)
                        modules.Add((pendingName ?? pendingStream, pendingStream, pendingOffset));
                    // The reset keeps one module's fields from leaking into the next.
                    pendingStream = pendingName = null; pendingOffset = 0;
                    break;
            }
            i += (int)size;
        }
        return modules;
    }

    /// <summary>Auto-execute entry points found in VBA source.</summary>
    public static IReadOnlyList<string> AutoExecNames(string source) =>
        AutoExecRegex().Matches(source).Select(m => m.Groups[1].Value).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>Likely-malicious API usage in VBA source.</summary>
    public static IReadOnlyList<string> RiskyCalls(string source) =>
        RiskyRegex().Matches(source).Select(m => m.Value.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).Take(12).ToList();

    // Sub/Function names that run automatically on document events (all office dialects).
    [GeneratedRegex(@"(?im)^\s*(?:Private\s+|Public\s+)?(?:Sub|Function)\s+(AutoOpen|Auto_Open|AutoExec|AutoClose|Auto_Close|AutoNew|Document_Open|Document_Close|Document_New|DocumentBeforeClose|Workbook_Open|Workbook_Activate|Workbook_BeforeClose|Presentation_Open|\w+_Layout|\w+_Painted)\b")]
    private static partial Regex AutoExecRegex();

    [GeneratedRegex(@"(?i)\b(Shell\s*\(|Shell\s+""|WScript\.Shell|Shell\.Application|CreateObject\s*\(|GetObject\s*\(|URLDownloadToFile|MSXML2\.XMLHTTP|WinHttp\.WinHttpRequest|ADODB\.Stream|powershell|cmd(?:\.exe)?\s*/c|mshta|certutil|bitsadmin|regsvr32|rundll32|CallByName|Declare\s+(?:PtrSafe\s+)?Function|VirtualAlloc|RtlMoveMemory|CreateThread|Environ\s*\(|\.Run\s*\(|\.Exec\s*\(|SaveToFile|Kill\s+|FileCopy)")]
    private static partial Regex RiskyRegex();
}
