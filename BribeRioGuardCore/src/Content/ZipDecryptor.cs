/*
 * Parses a ZIP image held in memory, lists its central-directory entries and decrypts one entry
 * protected by traditional ZipCrypto or WinZip AES. Both public methods first call LocateDirectory
 * to find the end-of-central-directory record, switching to its Zip64 form when fields are
 * saturated. They then call ReadRecords to walk the central directory into Record values.
 * TryDecrypt passes the chosen record to Open, which reads the local header, picks the scheme and
 * tries each password candidate built by Candidates; both schemes hand their plaintext to Unpack
 * and check it against the declared size and, where applicable, the CRC. Failures come back as
 * short code strings rather than exceptions, and candidate password bytes and derived keys are
 * wiped after use.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

namespace BribeRio.Guard.Core.Content;

/// <summary>Reads and decrypts individual entries in a caller-owned ZIP image.</summary>
public static partial class ZipDecryptor
{
    /// <summary>
    /// Codes reported through TryDecrypt's failureCode; ReadEntries discards them and returns an
    /// empty list instead.
    /// </summary>
    private const string Damaged = "ZIP_DAMAGED";
    private const string Zip64Damaged = "ZIP_ZIP64";
    private const string Spanned = "ZIP_SPANNED";
    private const string IndexOutOfRange = "ZIP_INDEX";
    private const string PasswordWrong = "ZIP_PASSWORD_WRONG";
    /// <summary>
    /// Followed by the decimal method number, so an entry using method 14 reports "ZIP_METHOD_14".
    /// </summary>
    private const string MethodPrefix = "ZIP_METHOD_";
    private const string EncryptionUnsupported = "ZIP_ENCRYPTION_UNSUPPORTED";
    private const string AesAuth = "ZIP_AES_AUTH";
    private const string CrcMismatch = "ZIP_CRC";
    private const string MaxContent = "MAX_CONTENT";
    private const string ParserFailed = "ZIP_PARSER";
    /// <summary>
    /// Only the first ten strings of the caller's list are used; each yields up to three encodings,
    /// so at most thirty candidate byte arrays are tried.
    /// </summary>
    private const int MaxPasswords = 10;
    private static ReadOnlySpan<byte> EocdSignature => [0x50, 0x4B, 0x05, 0x06];
    /// <summary>
    /// Fixed sizes of each record before its variable-length name, extra or comment.
    /// </summary>
    private const int EocdSize = 22;
    private const int Zip64LocatorSize = 20;
    private const int Zip64EocdSize = 56;
    private const int CentralSize = 46;
    private const int LocalSize = 30;
    private const uint SigLocal = 0x04034B50;
    private const uint SigCentral = 0x02014B50;
    private const uint SigZip64Eocd = 0x06064B50;
    private const uint SigZip64Locator = 0x07064B50;
    /// <summary>
    /// General-purpose flag bits, taken from the central record rather than the local header.
    /// </summary>
    private const int FlagEncrypted = 0x0001;
    private const int FlagDataDescriptor = 0x0008;
    private const int FlagStrongEncryption = 0x0040;
    private const int FlagUtf8 = 0x0800;
    private const int FlagMaskedHeader = 0x2000;
    private const int MethodStored = 0;
    private const int MethodDeflate = 8;
    private const int MethodAes = 99;
    /// <summary>
    /// Extra-field tags looked up by FindExtra.
    /// </summary>
    private const ushort ExtraZip64 = 0x0001;
    private const ushort ExtraAes = 0x9901;
    /// <summary>
    /// ZipCrypto data starts with a 12-byte encrypted header; AES data has a 2-byte password
    /// verifier after the salt and a 10-byte truncated HMAC at the end.
    /// </summary>
    private const int ZipCryptoHeader = 12;
    private const int AesVerifier = 2;
    private const int AesMac = 10;
    private const int AesIterations = 1000;
    /// <summary>
    /// Starting capacity of the inflate buffer, 64 KiB, used when the declared size is larger.
    /// </summary>
    private const int InitialOutput = 1 << 16;

    /// <summary>
    /// Shared by Crc32 and the ZipCryptoKeys update step.
    /// </summary>
    private static readonly uint[] CrcTable = BuildCrcTable();
    /// <summary>
    /// Names without the UTF-8 flag are decoded as code page 437, falling back to Latin-1 when the
    /// provider returns no such encoding.
    /// </summary>
    private static readonly Encoding Cp437 = CodePagesEncodingProvider.Instance.GetEncoding(437) ?? Encoding.Latin1;
    /// <summary>
    /// Turns unmappable characters into '?', which lets Oem detect a lossy round trip; null when
    /// the provider has no code page 437.
    /// </summary>
    private static readonly Encoding? Cp437Replacing = CodePagesEncodingProvider.Instance.GetEncoding(
        437,
        new EncoderReplacementFallback("?"),
        new DecoderReplacementFallback("?"));

    /// <summary>Minimal catalogue view. Raw entry names may contain arbitrary bytes and control characters.</summary>
    public sealed record Entry(
        int Index,
        string Name,
        bool Encrypted,
        int CompressionMethod,
        long CompressedSize,
        long UncompressedSize);

    /// <summary>Decrypted bytes and scheme. Corrupt, unsupported, wrong, or oversized input returns null.</summary>
    public sealed record Result(byte[] Data, Method Method);

    /// <summary>
    /// The strength byte 1, 2 or 3 in the AES extra field selects among the three AES members.
    /// </summary>
    public enum Method
    {
        ZipCrypto,
        WinZipAes128,
        WinZipAes192,
        WinZipAes256
    }

    /// <summary>Reads the central directory; malformed input yields an empty list.</summary>
    public static IReadOnlyList<Entry> ReadEntries(ReadOnlySpan<byte> zip)
    {
        try
        {
            if (LocateDirectory(zip, out var start, out var expected) is not null)
                return Array.Empty<Entry>();

            var records = new List<Record>();
            // int.MaxValue as the limit makes ReadRecords read every record and compare the total
            // with the directory's declared count.
            if (ReadRecords(zip, start, expected, int.MaxValue, records) is not null)
                return Array.Empty<Entry>();

            // Each Entry's Index is its position in the central directory, which is the index
            // TryDecrypt takes.
            var entries = new Entry[records.Count];
            for (var index = 0; index < records.Count; index++)
            {
                var record = records[index];
                entries[index] = new Entry(
                    index,
                    DecodeName(zip.Slice(record.NameOffset, record.NameLength), record.Flags),
                    (record.Flags & FlagEncrypted) != 0,
                    record.Method,
                    record.CompressedSize,
                    record.UncompressedSize);
            }

            return entries;
        }
        catch (OperationCanceledException)
        {
            // Cancellation propagates; any other exception, such as a slice past the end of a
            // truncated image, becomes an empty list.
            throw;
        }
        catch (Exception)
        {
            return Array.Empty<Entry>();
        }
    }

    /// <summary>Decrypts one caller-indexed entry, trying each password candidate.</summary>
    public static Result? TryDecrypt(
        ReadOnlySpan<byte> zip,
        int index,
        IReadOnlyList<string>? passwords,
        long maxOutputBytes,
        out string? failureCode)
    {
        failureCode = null;
        List<byte[]>? candidates = null;
        try
        {
            string? failure = LocateDirectory(zip, out var start, out var expected);
            // The declared record count bounds the index before any record is parsed.
            if (failure is null && (index < 0 || index >= expected))
                failure = IndexOutOfRange;

            var records = new List<Record>();
            if (failure is null)
                failure = ReadRecords(zip, start, expected, index + 1, records);
            if (failure is null && records.Count <= index)
                failure = Damaged;
            if (failure is not null)
            {
                failureCode = failure;
                return null;
            }

            // Candidates are built only after the directory checks pass; the finally block wipes
            // them on every exit, including exceptions from Open.
            candidates = Candidates(passwords);
            var result = Open(zip, records[index], candidates, maxOutputBytes, out failure);
            // Open sets failure whenever it returns null; Damaged is only a fallback.
            failureCode = result is null ? failure ?? Damaged : null;
            return result;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception error)
        {
            // InvalidDataException, for example from the inflater, maps to Damaged; any other
            // exception maps to ParserFailed.
            failureCode = error is InvalidDataException ? Damaged : ParserFailed;
            return null;
        }
        finally
        {
            if (candidates is not null)
                foreach (var candidate in candidates)
                    CryptographicOperations.ZeroMemory(candidate);
        }
    }

    private static string? LocateDirectory(ReadOnlySpan<byte> zip, out long start, out long count)
    {
        start = 0;
        count = 0;
        if (zip.Length < EocdSize) return Damaged;

        // The record is the last 22 bytes plus a comment of at most 65535 bytes, so no signature
        // can start before this point.
        var minimum = Math.Max(0, zip.Length - EocdSize - ushort.MaxValue);
        var searchEnd = zip.Length - EocdSize;
        var eocd = -1;
        // For a 100-byte image: minimum 0, searchEnd 78, searchLength 82, so the window covers
        // bytes 0..81 and a match can start at most at 78, leaving room for the whole 22-byte
        // record.
        var searchLength = searchEnd + EocdSignature.Length;
        while (searchLength - minimum >= EocdSignature.Length)
        {
            var relative = zip.Slice(minimum, searchLength - minimum).LastIndexOf(EocdSignature);
            if (relative < 0) break;
            var candidate = minimum + relative;
            // Offset 20 holds the comment length; a match is accepted only if record plus comment
            // fits in the image, otherwise the search continues backwards.
            if (candidate + (long)EocdSize + U16(zip, candidate + 20) <= zip.Length)
            {
                eocd = candidate;
                break;
            }
            // The next window ends three bytes past this match, so it cannot contain the same
            // four-byte signature and LastIndexOf finds an earlier one.
            searchLength = candidate + EocdSignature.Length - 1;
        }

        if (eocd < 0) return Damaged;

        var disk = U16(zip, eocd + 4);
        var diskWithDirectory = U16(zip, eocd + 6);
        var entriesOnDisk = U16(zip, eocd + 8);
        var entries = U16(zip, eocd + 10);
        var offset = U32(zip, eocd + 16);
        // Disk numbers and entry counts must agree; a multi-disk archive reports Spanned.
        if (disk != diskWithDirectory || entriesOnDisk != entries) return Spanned;

        count = entries;
        start = offset;
        // A saturated field means the real values live in the Zip64 record; without a locator
        // directly before the EOCD, the 16- and 32-bit values are kept.
        if (disk == ushort.MaxValue || offset == uint.MaxValue || entries == ushort.MaxValue)
        {
            if (eocd >= Zip64LocatorSize &&
                U32(zip, eocd - Zip64LocatorSize) == SigZip64Locator)
            {
                // Locator offset 8 holds the absolute offset of the Zip64 EOCD; requiring 56 bytes
                // after it also keeps the int cast below in range.
                var zip64EocdOffset = U64(zip, eocd - Zip64LocatorSize + 8);
                if (zip64EocdOffset > (ulong)Math.Max(0, zip.Length - Zip64EocdSize) ||
                    zip.Length < Zip64EocdSize)
                    return Zip64Damaged;

                var zip64Eocd = (int)zip64EocdOffset;
                if (U32(zip, zip64Eocd) != SigZip64Eocd)
                    return Zip64Damaged;

                // In the Zip64 EOCD, records on this disk sit at 24, total records at 32 and the
                // directory offset at 48.
                var recordsOnDisk = U64(zip, zip64Eocd + 24);
                var records = U64(zip, zip64Eocd + 32);
                var directoryOffset = U64(zip, zip64Eocd + 48);
                if (records != recordsOnDisk)
                    return Spanned;
                if (records > long.MaxValue || directoryOffset > long.MaxValue)
                    return Zip64Damaged;

                count = (long)records;
                start = (long)directoryOffset;
            }
        }

        // Only an upper bound on start is checked; ReadRecords stops at once if no central
        // signature is found there.
        return start <= zip.Length ? null : Damaged;
    }

    private static string? ReadRecords(
        ReadOnlySpan<byte> zip,
        long start,
        long expected,
        int limit,
        List<Record> records)
    {
        // The walk ends at the first position without a central-header signature or with fewer
        // than 46 bytes left; the count check at the end decides whether that was the real end.
        for (var position = start; position <= zip.Length - CentralSize && U32(zip, (int)position) == SigCentral;)
        {
            // More records than declared counts as damage.
            if (records.Count >= expected)
                return Damaged;

            var offset = (int)position;
            var nameLength = U16(zip, offset + 28);
            var extraLength = U16(zip, offset + 30);
            var commentLength = U16(zip, offset + 32);
            // For example 46 header bytes + 9-byte name + 20-byte extra + no comment puts the next
            // record 75 bytes on.
            var next = position + CentralSize + nameLength + extraLength + commentLength;
            if (next > zip.Length) return Damaged;

            var flags = U16(zip, offset + 8);
            var compressed = (long)U32(zip, offset + 20);
            var uncompressed = (long)U32(zip, offset + 24);
            var local = (long)U32(zip, offset + 42);
            var extraOffset = offset + CentralSize + nameLength;
            // The Zip64 extra holds 8-byte values only for the saturated fields, in the order
            // uncompressed, compressed, local offset, so one cursor is shared and these three
            // checks must stay in this order.
            if (compressed == uint.MaxValue || uncompressed == uint.MaxValue || local == uint.MaxValue)
            {
                var extra = FindExtra(zip.Slice(extraOffset, extraLength), ExtraZip64);
                var cursor = 0;
                if (uncompressed == uint.MaxValue && !Zip64Field(extra, ref cursor, ref uncompressed))
                    return Zip64Damaged;
                if (compressed == uint.MaxValue && !Zip64Field(extra, ref cursor, ref compressed))
                    return Zip64Damaged;
                if (local == uint.MaxValue && !Zip64Field(extra, ref cursor, ref local))
                    return Zip64Damaged;
            }

            // Method is at 10, modification time at 12 and CRC at 16; name and extra are kept as
            // absolute offsets into the image, not copied.
            records.Add(new Record(
                flags,
                U16(zip, offset + 10),
                U16(zip, offset + 12),
                U32(zip, offset + 16),
                compressed,
                uncompressed,
                local,
                offset + CentralSize,
                nameLength,
                extraOffset,
                extraLength));
            // Returning at the limit skips the final count comparison.
            if (records.Count >= limit) return null;
            position = next;
        }

        return records.Count == expected ? null : Damaged;
    }

    private static bool Zip64Field(ReadOnlySpan<byte> field, ref int cursor, ref long value)
    {
        // A field too short for the next value leaves it unchanged, still 0xFFFFFFFF, and reports
        // success; only a value above long.MaxValue fails.
        if (cursor + 8 > field.Length) return true;
        var raw = U64(field, cursor);
        cursor += 8;
        if (raw > long.MaxValue) return false;
        value = (long)raw;
        return true;
    }

    private static ReadOnlySpan<byte> FindExtra(ReadOnlySpan<byte> extra, ushort tag)
    {
        var offset = 0;
        while (offset + 4 <= extra.Length)
        {
            var id = U16(extra, offset);
            var length = U16(extra, offset + 2);
            if (offset + 4 + length > extra.Length) break;
            if (id == tag) return extra.Slice(offset + 4, length);
            offset += 4 + length;
        }

        return default;
    }

    /// <summary>
    /// Flag bit 0x0800 marks a UTF-8 name.
    /// </summary>
    private static string DecodeName(ReadOnlySpan<byte> name, int flags)
        => (flags & FlagUtf8) == 0
            ? Cp437.GetString(name)
            : Encoding.UTF8.GetString(name);

    /// <summary>
    /// Opens one entry at its local header: WinZip AES through <see cref="OpenAes"/>, otherwise
    /// traditional ZipCrypto. Strong encryption and masked local headers are refused.
    /// </summary>
    private static Result? Open(
        ReadOnlySpan<byte> zip,
        Record record,
        List<byte[]> candidates,
        long maxOutputBytes,
        out string? failure)
    {
        if ((record.Flags & (FlagStrongEncryption | FlagMaskedHeader)) != 0)
            return Fail(EncryptionUnsupported, out failure);
        // The data follows the local header's own name and extra. The sizes come from the central
        // record, since with a data descriptor the local ones are zero.
        if (record.LocalOffset > zip.Length - LocalSize || U32(zip, (int)record.LocalOffset) != SigLocal)
            return Fail(Damaged, out failure);
        var local = (int)record.LocalOffset;
        // Offsets 26 and 28 of the local header hold its own name and extra lengths, which can
        // differ from the central ones.
        var start = (long)local + LocalSize + U16(zip, local + 26) + U16(zip, local + 28);
        if (start + record.CompressedSize > zip.Length)
            return Fail(Damaged, out failure);
        var data = zip.Slice((int)start, (int)record.CompressedSize);

        if (record.Method == MethodAes)
        {
            // The AES field holds version, vendor, strength and the real method: 7 bytes.
            var aes = FindExtra(zip.Slice(record.ExtraOffset, record.ExtraLength), ExtraAes);
            return aes.Length < 7
                ? Fail(Damaged, out failure)
                : OpenAes(data, record, aes, candidates, maxOutputBytes, out failure);
        }
        // Without AES only stored and deflate are accepted.
        if (record.Method is not MethodStored and not MethodDeflate)
            return Fail(MethodPrefix + record.Method, out failure);
        // The output limit is checked before any decryption; the size must also fit in a single
        // array.
        if (record.UncompressedSize > maxOutputBytes || record.UncompressedSize > Array.MaxLength)
            return Fail(MaxContent, out failure);
        if (data.Length < ZipCryptoHeader)
            return Fail(Damaged, out failure);

        // The last byte of the 12-byte header repeats the high byte of the CRC, or with a data
        // descriptor that of the modification time, which is known before the CRC.
        var check = (record.Flags & FlagDataDescriptor) != 0 ? (byte)(record.ModTime >> 8) : (byte)(record.Crc >> 24);
        Span<byte> header = stackalloc byte[ZipCryptoHeader];
        var plain = new byte[data.Length - ZipCryptoHeader];
        string? lastFailure = null;
        foreach (var candidate in candidates)
        {
            // Fresh keys per candidate; the header must be decrypted before the body because the
            // key state carries on from it.
            var keys = new ZipCryptoKeys(candidate);
            keys.Decrypt(data[..ZipCryptoHeader], header);
            if (header[^1] != check)
                continue;
            // About one wrong password in 256 passes the check byte; the CRC decides, and a
            // failure here only moves on to the next candidate.
            keys.Decrypt(data[ZipCryptoHeader..], plain);
            var output = Unpack(plain, record.Method, record.UncompressedSize);
            if (output is not null && Crc32(output) == record.Crc)
            {
                failure = null;
                return new Result(output, Method.ZipCrypto);
            }
            // A failed inflate or a CRC mismatch after a passing check byte is remembered, but
            // later candidates are still tried.
            lastFailure = CrcMismatch;
        }

        // PasswordWrong means no candidate passed the check byte, which includes an empty
        // candidate list.
        return Fail(lastFailure ?? PasswordWrong, out failure);
    }

    /// <summary>
    /// Stored or deflated data of exactly uncompressedSize bytes. Another method, more or less
    /// output than declared or a broken stream gives null. The output grows from InitialOutput,
    /// so a forged size allocates nothing up front.
    /// </summary>
    private static byte[]? Unpack(ReadOnlySpan<byte> compressed, int method, long uncompressedSize)
    {
        // Stored data is copied unchanged and must match the declared size exactly.
        if (method == MethodStored)
            return compressed.Length == uncompressedSize ? compressed.ToArray() : null;
        if (method != MethodDeflate)
            return null;
        try
        {
            // The span is copied to an array because a MemoryStream cannot wrap a span.
            using var inflater = new DeflateStream(new MemoryStream(compressed.ToArray()), CompressionMode.Decompress);
            using var output = new MemoryStream((int)Math.Min(uncompressedSize, InitialOutput));
            Span<byte> chunk = stackalloc byte[4096];
            int read;
            while ((read = inflater.Read(chunk)) > 0)
            {
                // With a declared size of 10 and a first chunk of 4096 bytes, this returns null at
                // once, so over-long streams stop after one chunk.
                if (output.Length + read > uncompressedSize)
                    return null;
                output.Write(chunk[..read]);
            }
            // Output shorter than declared is also rejected.
            return output.Length == uncompressedSize ? output.ToArray() : null;
        }
        catch (InvalidDataException)
        {
            return null;
        }
    }

    private static Result? OpenAes(
        ReadOnlySpan<byte> data,
        Record record,
        ReadOnlySpan<byte> aes,
        List<byte[]> candidates,
        long max,
        out string? code)
    {
        // AES extra layout: version at 0 (1 or 2), vendor bytes 'A','E' at 2 and 3, strength at 4,
        // real compression method at 5.
        var version = U16(aes, 0);
        var strength = aes[4];
        var method = U16(aes, 5);
        if ((version is not (1 or 2)) || aes[2] != (byte)'A' || aes[3] != (byte)'E' ||
            strength is < 1 or > 3)
            return Fail(EncryptionUnsupported, out code);
        if (method is not MethodStored and not MethodDeflate)
            return Fail(MethodPrefix + method, out code);

        // Strength 1, 2 or 3 gives a key of 16, 24 or 32 bytes, a salt of 8, 12 or 16 and PBKDF2
        // output of 34, 50 or 66: encryption key, HMAC key, then the 2-byte verifier; 66 is the
        // stack buffer size below.
        var keyLength = 8 + 8 * strength;
        var saltLength = keyLength / 2;
        var derivedLength = 2 * keyLength + 2;
        var encryptionHeader = saltLength + AesVerifier;
        // With strength 3 and a compressed size of 100: 100 − 16 − 2 − 10 = 72 ciphertext bytes;
        // stored data must decrypt to exactly the declared size.
        var authLength = record.CompressedSize - encryptionHeader - AesMac;
        if (authLength < 0 || (method == MethodStored && authLength != record.UncompressedSize))
            return Fail(Damaged, out code);
        if (record.UncompressedSize > max || record.UncompressedSize > Array.MaxLength)
            return Fail(MaxContent, out code);

        // Data layout: salt, verifier, ciphertext, then the 10-byte MAC at the very end.
        var salt = data[..saltLength];
        var expected = data.Slice(saltLength, AesVerifier);
        var encrypted = data.Slice(encryptionHeader, (int)authLength);
        var authentication = data[^AesMac..];
        Span<byte> stack = stackalloc byte[66];
        var derived = stack[..derivedLength];
        Span<byte> mac = stackalloc byte[HMACSHA1.HashSizeInBytes];
        string? lastFailure = null;
        try
        {
            foreach (var candidate in candidates)
            {
                Rfc2898DeriveBytes.Pbkdf2(candidate, salt, derived, AesIterations, HashAlgorithmName.SHA1);
                // The 2-byte verifier rejects most wrong passwords before any MAC is computed.
                if (!derived.Slice(2 * keyLength, AesVerifier).SequenceEqual(expected))
                    continue;
                // HMAC-SHA1 over the ciphertext with the second key; only its first 10 bytes are
                // compared, in fixed time.
                HMACSHA1.HashData(derived.Slice(keyLength, keyLength), encrypted, mac);
                if (!CryptographicOperations.FixedTimeEquals(mac[..AesMac], authentication))
                {
                    lastFailure = AesAuth;
                    continue;
                }

                // Once the MAC matches, later failures return immediately instead of trying other
                // candidates.
                var compressed = AesCtr(derived[..keyLength], encrypted);
                var output = Unpack(compressed, method, record.UncompressedSize);
                if (output is null) return Fail(Damaged, out code);
                // Only version 1 entries are CRC-checked; version 2 entries are accepted on the
                // MAC alone.
                if (version == 1 && Crc32(output) != record.Crc) return Fail(CrcMismatch, out code);
                code = null;
                var scheme = strength switch
                {
                    1 => Method.WinZipAes128,
                    2 => Method.WinZipAes192,
                    _ => Method.WinZipAes256
                };
                return new Result(output, scheme);
            }
        }
        finally
        {
            // Holds both derived keys and the verifier; wiped on every exit, including exceptions.
            CryptographicOperations.ZeroMemory(stack);
        }

        return Fail(lastFailure ?? PasswordWrong, out code);
    }

    /// <summary>
    /// WinZip counter mode: each 16-byte block carries a 64-bit little-endian counter starting at
    /// 1, is encrypted with AES in ECB mode and XORed with the data, 4096 bytes at a time.
    /// </summary>
    private static byte[] AesCtr(ReadOnlySpan<byte> key, ReadOnlySpan<byte> source)
    {
        var output = new byte[source.Length];
        var keyCopy = key.ToArray();
        try
        {
            using var aes = Aes.Create();
            aes.Key = keyCopy;
            const int chunkBytes = 4096;
            var counters = new byte[chunkBytes];
            var keystream = new byte[chunkBytes];
            var counter = 1UL;
            for (var processed = 0; processed < source.Length; processed += chunkBytes)
            {
                var chunk = Math.Min(chunkBytes, source.Length - processed);
                // A partial chunk rounds up: 100 bytes need 7 blocks, 112 keystream bytes, of
                // which 100 are used.
                var blocks = (chunk + 15) / 16;
                for (var block = 0; block < blocks; block++)
                    BinaryPrimitives.WriteUInt64LittleEndian(counters.AsSpan(block * 16), counter++);
                aes.EncryptEcb(counters.AsSpan(0, blocks * 16), keystream, PaddingMode.None);
                for (var index = 0; index < chunk; index++)
                    output[processed + index] = (byte)(source[processed + index] ^ keystream[index]);
            }

            CryptographicOperations.ZeroMemory(keystream);
        }
        finally
        {
            // Aes.Key needs an array, so the key is copied and the copy wiped here.
            CryptographicOperations.ZeroMemory(keyCopy);
        }

        return output;
    }

    /// <summary>
    /// Sets the failure code and returns null in one expression for the callers' return statements.
    /// </summary>
    private static Result? Fail(string failure, out string? code)
    {
        code = failure;
        return null;
    }

    /// <summary>UTF-8, latin-1, and OEM-code-page candidates, deduplicated and capped at ten passwords.</summary>
    private static List<byte[]> Candidates(IReadOnlyList<string>? passwords)
    {
        var output = new List<byte[]>();
        if (passwords is null)
            return output;

        // Null strings are skipped without counting against the ten.
        var count = Math.Min(passwords.Count, MaxPasswords);
        for (var index = 0; index < count; index++)
        {
            var password = passwords[index];
            if (password is null)
                continue;

            // An ASCII password yields identical bytes in all three encodings, so AddDistinct
            // keeps just one array.
            AddDistinct(output, Encoding.UTF8.GetBytes(password));
            AddDistinct(output, Latin1(password));
            AddDistinct(output, Oem(password));
        }

        return output;
    }

    private static void AddDistinct(List<byte[]> list, byte[]? bytes)
    {
        // Null means the encoding could not represent the password.
        if (bytes is null)
            return;
        foreach (var existing in list)
            if (existing.AsSpan().SequenceEqual(bytes))
            {
                // The rejected duplicate is not in the list, so it is wiped here rather than in
                // TryDecrypt's finally block.
                CryptographicOperations.ZeroMemory(bytes);
                return;
            }
        list.Add(bytes);
    }

    /// <summary>
    /// Any character above U+00FF makes Latin-1 impossible; the partly filled buffer is wiped and
    /// null returned.
    /// </summary>
    private static byte[]? Latin1(string password)
    {
        var output = new byte[password.Length];
        for (var index = 0; index < password.Length; index++)
        {
            if (password[index] > 0xFF)
            {
                CryptographicOperations.ZeroMemory(output);
                return null;
            }
            output[index] = (byte)password[index];
        }

        return output;
    }

    private static byte[]? Oem(string password)
    {
        if (Cp437Replacing is null)
            return null;
        var output = Cp437Replacing.GetBytes(password);
        // An unmappable character becomes '?', so the decoded string differs and the lossy bytes
        // are dropped; a literal '?' in the password round-trips unchanged.
        if (Cp437Replacing.GetString(output) == password)
            return output;
        CryptographicOperations.ZeroMemory(output);
        return null;
    }

    private static uint[] BuildCrcTable()
    {
        // Reflected CRC-32 polynomial; each entry is the CRC of one byte value processed over 8
        // bits.
        const uint Polynomial = 0xEDB88320;
        var output = new uint[256];
        for (uint entry = 0; entry < 256; entry++)
        {
            var checksum = entry;
            for (var bit = 0; bit < 8; bit++)
                checksum = (checksum & 1) != 0 ? Polynomial ^ (checksum >> 1) : checksum >> 1;
            output[entry] = checksum;
        }

        return output;
    }

    private static uint Crc32(ReadOnlySpan<byte> data)
    {
        const uint Initial = 0xFFFFFFFF;
        var checksum = Initial;
        foreach (var value in data)
            checksum = CrcTable[(byte)(checksum ^ value)] ^ (checksum >> 8);
        return ~checksum;
    }

    /// <summary>
    /// Little-endian readers; an offset past the end throws, which the public methods catch.
    /// </summary>
    private static int U16(ReadOnlySpan<byte> s, int offset) => BinaryPrimitives.ReadUInt16LittleEndian(s[offset..]);

    private static uint U32(ReadOnlySpan<byte> s, int offset) => BinaryPrimitives.ReadUInt32LittleEndian(s[offset..]);

    private static ulong U64(ReadOnlySpan<byte> s, int offset) => BinaryPrimitives.ReadUInt64LittleEndian(s[offset..]);

    /// <summary>
    /// Parsed central record; NameOffset and ExtraOffset are absolute positions in the image passed
    /// to ReadRecords.
    /// </summary>
    private readonly record struct Record(
        int Flags,
        int Method,
        int ModTime,
        uint Crc,
        long CompressedSize,
        long UncompressedSize,
        long LocalOffset,
        int NameOffset,
        int NameLength,
        int ExtraOffset,
        int ExtraLength);

    /// <summary>
    /// Traditional ZipCrypto stream cipher: three 32-bit keys start from fixed constants, are
    /// updated once per password byte, then once per decrypted byte.
    /// </summary>
    private struct ZipCryptoKeys
    {
        private uint _k0;
        private uint _k1;
        private uint _k2;

        public ZipCryptoKeys(ReadOnlySpan<byte> password)
        {
            _k0 = 0x12345678;
            _k1 = 0x23456789;
            _k2 = 0x34567890;
            foreach (var value in password)
                Update(value);
        }

        private void Update(byte b)
        {
            _k0 = CrcTable[(byte)(_k0 ^ b)] ^ (_k0 >> 8);
            // Unsigned arithmetic wraps modulo 2^32.
            _k1 = (_k1 + (_k0 & 0xFF)) * 134775813 + 1;
            _k2 = CrcTable[(byte)(_k2 ^ (_k1 >> 24))] ^ (_k2 >> 8);
        }

        public void Decrypt(ReadOnlySpan<byte> source, Span<byte> destination)
        {
            for (var index = 0; index < source.Length; index++)
            {
                // Each keystream byte depends only on the low 16 bits of _k2.
                var temp = (_k2 | 2) & 0xFFFF;
                var value = (byte)(source[index] ^ (byte)((temp * (temp ^ 1)) >> 8));
                // The update uses the plaintext byte, so every output byte depends on all bytes
                // decrypted before it.
                Update(value);
                destination[index] = value;
            }
        }
    }
}
