using System.Buffers.Binary;
using System.Text;

namespace BribeRio.Guard.Core.Content;

/// <summary>
/// Lists the files of an ISO 9660 image held in memory, with the Joliet names when the image has
/// them, as Windows shows those. Damage throws <see cref="InvalidDataException"/> whose message is
/// an ISO_* code.
/// </summary>
public static class IsoReader
{
    private const int SectorSize = 2048;
    private const int FirstDescriptor = 16 * SectorSize;
    // The descriptor set and the UDF recognition sequence after it are looked for this far.
    private const int MaxDescriptors = 64;
    private const int RootRecord = 156;

    /// <summary>
    /// One file: its path with '/' between folders, where its data lies in the image, and whether
    /// it or a folder above it carries the hidden (existence) flag.
    /// </summary>
    public sealed record Entry(string Path, long Offset, long Length, bool Hidden);

    /// <summary>The descriptor in sector 16 carries the signature "CD001".</summary>
    public static bool IsIso9660(byte[] content) =>
        content.Length >= FirstDescriptor + 6 && content.AsSpan(FirstDescriptor + 1, 5).SequenceEqual("CD001"u8);

    /// <summary>
    /// Walks the directory tree. An image whose files live only in UDF gives "ISO_UDF"; more than
    /// maxEntries files give "ISO_ENTRIES". File extents are not checked against the image, the
    /// caller does that.
    /// </summary>
    public static IReadOnlyList<Entry> ReadEntries(byte[] content, int maxEntries)
    {
        int primary = -1, joliet = -1;
        var udf = false;
        var terminated = false;
        for (var at = FirstDescriptor;
             at + SectorSize <= content.Length && at < FirstDescriptor + MaxDescriptors * SectorSize;
             at += SectorSize)
        {
            var id = content.AsSpan(at + 1, 5);
            if (!terminated && id.SequenceEqual("CD001"u8))
            {
                // Type 1 is the primary descriptor, 2 a supplementary one (Joliet when its escape
                // sequence is %/@, %/C or %/E), 255 the terminator.
                if (content[at] == 1 && primary < 0)
                    primary = at;
                else if (content[at] == 2 && joliet < 0 && content[at + 88] == '%' && content[at + 89] == '/' &&
                         content[at + 90] is (byte)'@' or (byte)'C' or (byte)'E')
                    joliet = at;
                else if (content[at] == 255)
                    terminated = true;
            }
            else if (id.SequenceEqual("NSR02"u8) || id.SequenceEqual("NSR03"u8))
                udf = true;
            else if (id.SequenceEqual("TEA01"u8))
                break;
            // Every sector of the set before the terminator is a descriptor; after it only the
            // UDF recognition sequence (BEA01, NSR0x, TEA01) follows.
            else if (!terminated)
                throw new InvalidDataException("ISO_SIGNATURE");
            else if (!id.SequenceEqual("BEA01"u8))
                break;
        }

        var descriptor = joliet >= 0 ? joliet : primary;
        if (descriptor < 0)
            throw new InvalidDataException(udf ? "ISO_UDF" : "ISO_NO_DESCRIPTOR");
        var block = BinaryPrimitives.ReadUInt16LittleEndian(content.AsSpan(descriptor + 128));
        if (block is not (512 or 1024 or 2048))
            throw new InvalidDataException("ISO_SIGNATURE");

        var root = descriptor + RootRecord;
        var entries = new List<Entry>();
        var visited = new HashSet<long>();
        var pending = new Stack<(long Start, long Length, string Prefix, bool Hidden)>();
        pending.Push(((long)U32(content, root + 2) * block, U32(content, root + 10), "", false));
        while (pending.TryPop(out var dir))
        {
            // A folder outside the image, or one met twice (a loop), is damage.
            if (dir.Start + dir.Length > content.Length || !visited.Add(dir.Start))
                throw new InvalidDataException("ISO_DIRECTORY");
            var end = dir.Start + dir.Length;
            var pos = dir.Start;
            while (pos < end)
            {
                var length = content[pos];
                if (length == 0)
                {
                    // Records do not cross sectors; a zero length byte pads to the next one.
                    pos = dir.Start + ((pos - dir.Start) / SectorSize + 1) * SectorSize;
                    continue;
                }
                if (length < 34 || pos + length > end || 33 + content[pos + 32] > length)
                    throw new InvalidDataException("ISO_RECORD");
                var nameLength = content[pos + 32];
                var record = (int)pos;
                pos += length;
                var raw = content.AsSpan(record + 33, nameLength);
                // The records "." and ".." of every folder.
                if (nameLength == 1 && raw[0] <= 1)
                    continue;

                var flags = content[record + 25];
                var hidden = dir.Hidden || (flags & 1) != 0;
                var path = dir.Prefix + Name(raw, descriptor == joliet);
                var start = (long)U32(content, record + 2) * block;
                if ((flags & 2) != 0)
                {
                    pending.Push((start, U32(content, record + 10), path + "/", hidden));
                    continue;
                }
                if (entries.Count >= maxEntries)
                    throw new InvalidDataException("ISO_ENTRIES");
                entries.Add(new Entry(path, start, U32(content, record + 10), hidden));
            }
        }

        // Bridge images often leave the ISO 9660 tree empty and keep the files in UDF.
        if (entries.Count == 0 && udf)
            throw new InvalidDataException("ISO_UDF");
        return entries;
    }

    /// <summary>
    /// Joliet names are UCS-2 big-endian, ISO 9660 names ASCII; the version ";1" and a bare
    /// trailing dot ("README.") are not part of the name.
    /// </summary>
    private static string Name(ReadOnlySpan<byte> raw, bool joliet)
    {
        if (joliet && raw.Length % 2 != 0)
            throw new InvalidDataException("ISO_NAME");
        var name = joliet ? Encoding.BigEndianUnicode.GetString(raw) : Encoding.Latin1.GetString(raw);
        var version = name.LastIndexOf(';');
        if (version >= 0 && name.AsSpan(version + 1).IndexOfAnyExceptInRange('0', '9') < 0)
            name = name[..version];
        name = name.TrimEnd('.');
        if (name.Length == 0 || name.IndexOfAny(['/', '\\', '\0']) >= 0)
            throw new InvalidDataException("ISO_NAME");
        return name;
    }

    private static uint U32(byte[] content, long offset) =>
        BinaryPrimitives.ReadUInt32LittleEndian(content.AsSpan((int)offset));
}
