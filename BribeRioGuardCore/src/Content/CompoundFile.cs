/*
 * Parses an in-memory OLE compound file. The constructor does all the work, in this order: it
 * checks the signature and header shifts, collects FAT sector numbers from the header slots and
 * the DIFAT chain, loads the FAT, and reads the directory chain into Entry objects. It then sets
 * slash-separated paths by walking the sibling/child links, and loads the root's mini stream and
 * the mini-FAT. After construction the state is only read. ReadStream picks the FAT chain of whole
 * sectors or the mini-FAT chain of 64-byte slices, based on the entry size and the header cutoff.
 * Malformed structures raise InvalidDataException with a short code.
 */
using System.Buffers.Binary;
using System.Text;

namespace BribeRio.Guard.Core.Content;

/// <summary>
/// MS-CFB -- Reader für OLE-Dokumente, Alt-Formate (.doc/.xls/.ppt)
///
/// Primärquelle ist die MS-CFB-Spec (https://learn.microsoft.com/openspecs/windows_protocols/ms-cfb).
/// Gelesen werden Header, FAT (inkl. DIFAT), Verzeichnis, Mini-FAT und Mini-Stream;
/// fehlerhafte Strukturen führen zu einer InvalidDataException.
/// </summary>
public sealed class CompoundFile
{
    /// <summary>
    /// EndOfChain ends a FAT or DIFAT chain. FreeSect marks unused DIFAT slots and is skipped when
    /// sector numbers are collected.
    /// </summary>
    private const uint EndOfChain = 0xFFFFFFFE;     // FAT
    private const uint FreeSect = 0xFFFFFFFF;
    /// <summary>
    /// Same bit pattern as FreeSect, used for absent Left/Right/Child links and an empty root start
    /// sector.
    /// </summary>
    private const uint NoStream = 0xFFFFFFFF;       // Verzeichnis-Eintrag

    /// <summary>
    /// The whole file stays in memory, and sectors are spans into it. Sector n starts at
    /// (n+1)*_sectorSize because the header fills the first slot.
    /// </summary>
    private readonly byte[] _data;
    private readonly int _sectorSize;
    private readonly int _miniSectorSize;
    private readonly uint _miniCutoff;
    private readonly uint[] _fat;
    private readonly uint[] _miniFat;
    private readonly byte[] _miniStream;

    public IReadOnlyList<Entry> Entries { get; }

    /// <summary>
    /// Needs at least 512 bytes, the header size, and an exact 8-byte signature match.
    /// </summary>
    public static bool IsCompoundFile(ReadOnlySpan<byte> data) =>
        data.Length >= 512 && data[..8].SequenceEqual(new byte[] { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1 });

    /// <summary>Öffnet den Container und liest FAT, Verzeichnis und Mini-FAT.</summary>
    public CompoundFile(byte[] data)
    {
        if (!IsCompoundFile(data))
        {
            throw new InvalidDataException("CFB_SIGNATURE");
        }

        _data = data;
        var head = data.AsSpan();

        var sectorShift = BinaryPrimitives.ReadUInt16LittleEndian(head[30..]);
        var miniShift = BinaryPrimitives.ReadUInt16LittleEndian(head[32..]);
        // Only shifts 9 (512-byte sectors) or 12 (4096-byte sectors) are accepted, with shift 6
        // (64-byte mini sectors).
        if (sectorShift is not (9 or 12) || miniShift is not 6)
        {
            throw new InvalidDataException("CFB_HEADER");
        }

        _sectorSize = 1 << sectorShift;
        _miniSectorSize = 1 << miniShift;

        var fatSecs = BinaryPrimitives.ReadUInt32LittleEndian(head[44..]);
        var firstDir = BinaryPrimitives.ReadUInt32LittleEndian(head[48..]);
        _miniCutoff = BinaryPrimitives.ReadUInt32LittleEndian(head[56..]);
        var firstMiniFat = BinaryPrimitives.ReadUInt32LittleEndian(head[60..]);
        var miniFatSecs = BinaryPrimitives.ReadUInt32LittleEndian(head[64..]);
        var firstDifat = BinaryPrimitives.ReadUInt32LittleEndian(head[68..]);
        var difatSecs = BinaryPrimitives.ReadUInt32LittleEndian(head[72..]);

        // Caps the FAT count before any allocation. For example, a 5120-byte file with 512-byte
        // sectors has SectorCount 9, so at most 10 FAT sectors pass.
        if (fatSecs > SectorCount + 1)
        {
            throw new InvalidDataException("CFB_FAT_COUNT");
        }

        // FAT-Sektoren
        var fatSectors = new List<uint>();
        // The header holds 109 DIFAT slots starting at offset 76. Free slots are skipped, and
        // collection stops once fatSecs numbers are found.
        for (var i = 0; i < 109 && fatSectors.Count < fatSecs; i++)
        {
            var s = BinaryPrimitives.ReadUInt32LittleEndian(head[(76 + i * 4)..]);
            if (s != FreeSect)
            {
                fatSectors.Add(s);
            }
        }

        var difat = firstDifat;
        // Besides the declared count and the terminators, n <= SectorCount ends a DIFAT chain that
        // loops back on itself.
        for (var n = 0; n < difatSecs && difat is not EndOfChain and not FreeSect && n <= SectorCount && fatSectors.Count < fatSecs; n++)
        {
            var sector = Sector(difat);
            // Only stream data may end in a short final sector; a DIFAT or FAT sector must be whole.
            if (sector.Length < _sectorSize)
            {
                throw new InvalidDataException("CFB_SECTOR");
            }

            // The last 4 bytes of a DIFAT sector link to the next one. A 512-byte sector therefore
            // gives 127 entries, with the link at offset 508.
            var count = _sectorSize / 4 - 1;
            for (var i = 0; i < count && fatSectors.Count < fatSecs; i++)
            {
                var s = BinaryPrimitives.ReadUInt32LittleEndian(sector[(i * 4)..]);
                if (s != FreeSect)
                {
                    fatSectors.Add(s);
                }
            }

            difat = BinaryPrimitives.ReadUInt32LittleEndian(sector[(count * 4)..]);
        }

        // Holds one uint per FAT slot: 128 per FAT sector at 512 bytes, 1024 at 4096.
        _fat = new uint[fatSectors.Count * (_sectorSize / 4)];
        for (var f = 0; f < fatSectors.Count; f++)
        {
            var sector = Sector(fatSectors[f]);
            if (sector.Length < _sectorSize)
            {
                throw new InvalidDataException("CFB_SECTOR");
            }

            for (var i = 0; i < _sectorSize / 4; i++)
            {
                _fat[f * (_sectorSize / 4) + i] = BinaryPrimitives.ReadUInt32LittleEndian(sector[(i * 4)..]);
            }
        }

        // Directory
        var dirBytes = ReadChain(firstDir, long.MaxValue);
        // The directory chain is read to its end with no size limit, since ReadChain's guard
        // bounds it. Each entry is 128 bytes, and a trailing partial entry is dropped.
        var list = new List<Entry>();
        for (var p = 0; p + 128 <= dirBytes.Length; p += 128)
        {
            var e = dirBytes.AsSpan(p, 128);
            var nameLen = BinaryPrimitives.ReadUInt16LittleEndian(e[64..]);
            var type = e[66];
            // The stored length is in bytes and includes the 2-byte terminator. A value of 10
            // gives 8 bytes, which is four UTF-16 characters. Lengths outside 2..64 give an empty
            // name.
            var name = nameLen is >= 2 and <= 64 ? Encoding.Unicode.GetString(e[..(nameLen - 2)]) : "";
            // With 512-byte sectors only the low 32 bits of the size are used. With 4096-byte
            // sectors all 64 bits are read.
            var size = _sectorSize == 512 ? BinaryPrimitives.ReadUInt32LittleEndian(e[120..]) : (long)BinaryPrimitives.ReadUInt64LittleEndian(e[120..]);
            list.Add(new Entry
            {
                Name = name,
                Type = type,
                StartSector = BinaryPrimitives.ReadUInt32LittleEndian(e[116..]),
                Size = size,
                Clsid = new Guid(e[80..96]),
                Left = BinaryPrimitives.ReadUInt32LittleEndian(e[68..]),
                Right = BinaryPrimitives.ReadUInt32LittleEndian(e[72..]),
                Child = BinaryPrimitives.ReadUInt32LittleEndian(e[76..])
            });
        }

        // Index 0 must be the root, because AssignPaths starts from entries[0] and its stream is
        // the mini stream.
        if (list.Count == 0 || list[0].Type != EntryType.Root)
        {
            throw new InvalidDataException("CFB_ROOT");
        }

        Entries = list;
        // AssignPaths sets Path on the same Entry objects that Entries exposes.
        AssignPaths(list);

        var root = list[0];
        // The root's start sector and size describe the mini stream, which is read through the
        // normal FAT.
        _miniStream = root.StartSector is EndOfChain or NoStream ? [] : ReadChain(root.StartSector, root.Size);

        // Mini-FAT
        var miniFatBytes = miniFatSecs == 0 || firstMiniFat is EndOfChain or FreeSect ? [] : ReadChain(firstMiniFat, (long)miniFatSecs * _sectorSize);
        // Any trailing 1–3 bytes that don't form a whole entry are ignored.
        _miniFat = new uint[miniFatBytes.Length / 4];
        for (var i = 0; i < _miniFat.Length; i++)
        {
            _miniFat[i] = BinaryPrimitives.ReadUInt32LittleEndian(miniFatBytes.AsSpan(i * 4));
        }
    }

    /// <summary>
    /// Counts the whole sectors after the header, so a truncated final sector is not included.
    /// </summary>
    private long SectorCount => Math.Max(0, (_data.Length - _sectorSize) / _sectorSize);

    private ReadOnlySpan<byte> Sector(uint index)
    {
        // Indices from 0xFFFFFFFA up are chain markers, not sectors, and are rejected. A sector
        // cut off by the end of the file comes back short. DIFAT and FAT readers reject that;
        // stream readers accept it.
        var offset = (long)(index + 1) * _sectorSize;
        if (index >= 0xFFFFFFFA || offset + _sectorSize > _data.Length)
        {
            // der letzte Sektor darf am Dateiende abgeschnitten sein
            if (index < 0xFFFFFFFA && offset < _data.Length)
            {
                return _data.AsSpan((int)offset);
            }

            throw new InvalidDataException("CFB_SECTOR");
        }

        return _data.AsSpan((int)offset, _sectorSize);
    }

    /// <summary>
    /// Follows FAT links from start, appending each sector until EndOfChain or until size bytes are
    /// collected, then trims to size. Example: chain 3→7→end with size 700 reads 1024 bytes and
    /// returns 700. A chain that ends early returns fewer bytes without an error. The guard allows
    /// at most min(FAT length, SectorCount+1)+1 steps, so a cycle throws CFB_CHAIN.
    /// </summary>
    private byte[] ReadChain(uint start, long size)
    {
        using var ms = new MemoryStream();
        var sec = start;
        var guard = Math.Min(_fat.Length, SectorCount + 1) + 1;
        while (sec is not EndOfChain && ms.Length < size)
        {
            if (sec >= _fat.Length || guard-- <= 0)
            {
                throw new InvalidDataException("CFB_CHAIN");
            }

            ms.Write(Sector(sec));
            sec = _fat[sec];
        }

        var all = ms.ToArray();
        return size < all.Length ? all[..(int)size] : all;
    }

    /// <summary>
    /// Each mini-sector index selects a 64-byte slice at sec*64 in _miniStream. For size 100 it
    /// copies 64 bytes, then 36. Unlike ReadChain, a chain that ends before size is reached throws.
    /// </summary>
    private byte[] ReadMiniChain(uint start, long size)
    {
        var result = new byte[size];
        var sec = start;
        long copied = 0;
        var guard = _miniFat.Length + 1L;
        while (copied < size)
        {
            if (sec is EndOfChain || sec >= _miniFat.Length || guard-- <= 0)
            {
                throw new InvalidDataException("CFB_MINICHAIN");
            }

            var offset = (long)sec * _miniSectorSize;
            var take = (int)Math.Min(_miniSectorSize, size - copied);
            if (offset + take > _miniStream.Length)
            {
                throw new InvalidDataException("CFB_MINISTREAM");
            }

            Array.Copy(_miniStream, offset, result, copied, take);
            copied += take;
            sec = _miniFat[sec];
        }

        return result;
    }

    /// <summary>
    /// Rejects entries that aren't streams. Sizes above maxBytes (64 MiB by default) or above twice
    /// the file length are refused: a 1000-byte file can't yield a 3000-byte stream. Sizes below
    /// the header's mini cutoff are read from the mini stream.
    /// </summary>
    public byte[] ReadStream(Entry entry, long maxBytes = 64 * 1024 * 1024)
    {
        if (!entry.IsStream)
        {
            throw new InvalidOperationException("not a stream");
        }

        if (entry.Size > maxBytes || entry.Size > _data.LongLength * 2)
        {
            throw new InvalidDataException("CFB_TOO_LARGE");
        }

        return entry.Size == 0
            ? []
            : entry.Size < _miniCutoff ? ReadMiniChain(entry.StartSector, entry.Size) : ReadChain(entry.StartSector, entry.Size);
    }

    /// <summary>Sucht einen Eintrag über seinen Pfad mit "/" als Trenner, ohne Groß-/Kleinschreibung.</summary>
    public Entry? Find(string path) => Entries.FirstOrDefault(e => e.Path.Equals(path, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Walks from the root's child. Siblings are handled through the stack, and each storage's
    /// children through a nested call. The visited set gives each entry a path at most once, so
    /// shared or cyclic links end the walk. Unreached entries keep an empty Path.
    /// </summary>
    private static void AssignPaths(List<Entry> entries)
    {
        var visited = new HashSet<uint>();
        void Walk(uint index, string parent, int depth)
        {
            var stack = new Stack<uint>();
            stack.Push(index);
            while (stack.Count > 0)        // Geschwister im Rot-Schwarz-Baum iterativ, Kinder rekursiv
            {
                var i = stack.Pop();
                // Depth starts at 0 for top-level entries. Entries at depth 33 or more are skipped
                // and keep an empty path.
                if (i is NoStream || i >= entries.Count || !visited.Add(i) || depth > 32)
                {
                    continue;
                }

                var entry = entries[(int)i];
                // The root's name is left out: a top-level stream gets just its name, and its
                // children get "Name/Child".
                entry.Path = parent.Length == 0 ? entry.Name : parent + "/" + entry.Name;
                stack.Push(entry.Left);
                stack.Push(entry.Right);
                if (entry.IsStorage)
                {
                    Walk(entry.Child, entry.Path, depth + 1);
                }
            }
        }

        // Marking the root visited stops links that point back to index 0.
        visited.Add(0);
        Walk(entries[0].Child, "", 0);
    }

    /// <summary>
    /// Path is the only member changed after construction, and only by AssignPaths.
    /// </summary>
    public sealed class Entry
    {
        // Verweise auf Geschwister und erstes Kind im Verzeichnisbaum
        internal uint Left;
        internal uint Right;
        internal uint Child;

        public required string Name { get; init; }      // MS-CFB 2.6.1 Object-Name (UTF-16)
        public required int Type { get; init; }         // MS-CFB 2.6.1 Object-Type
        public required uint StartSector { get; init; }
        /// <summary>
        /// For 512-byte sector files this holds only the low 32 bits of the stored size.
        /// </summary>
        public required long Size { get; init; }
        public Guid Clsid { get; init; }
        public string Path { get; internal set; } = "";
        public bool IsStream => Type == EntryType.Stream;
        public bool IsStorage => Type is EntryType.Storage or EntryType.Root;
    }

    /// <summary>MS-CFB 2.6.1 Object-Type values, compared with <see cref="Entry.Type"/>.</summary>
    public static class EntryType
    {
        public const int Storage = 1;
        public const int Stream = 2;
        public const int Root = 5;
    }
}
