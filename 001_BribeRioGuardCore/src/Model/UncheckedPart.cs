namespace BribeRio.Guard.Core.Model;

/// <summary>
/// Why a part of a file was not examined; Detail holds optional free text.
/// </summary>
public enum UncheckedReason
{
    Encrypted,          // OOXML Encryption or OLE CryptoAPI
    UnsupportedFormat,
    Corrupt,
    ParseError,
    NestingCap,
    SizeCap,
    QuotaCap,           // per-file decompressed byte budget exhausted
    Timeout,
}

public sealed record UncheckedPart(UncheckedReason Reason, string Detail = "");
