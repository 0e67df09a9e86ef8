/*
 * Shared enums for scans, findings, file kinds, signatures and the outcome of each item.
 */
namespace BribeRio.Guard.Core.Model;

public enum ScanMode { Quick, Custom, Files, Removable, Full }
public enum ScanState { Running, Completed, Cancelled, Failed }
public enum FindingKind { Malware, Suspicious, Pua, Hint }
/// <summary>
/// Members run from low to high, so their numeric values keep that order.
/// </summary>
public enum Severity { Info, Low, Medium, High }
public enum Confidence { Low, Medium, High }
public enum Coverage { Full, Partial, None }

public enum FileKind
{
    /// <summary>
    /// Unknown is the zero value and so the default; it is also kept when a file head cannot be
    /// read.
    /// </summary>
    Unknown,
    Text,
    Executable,
    Script,
    Shortcut,
    OfficeOpenXml,
    OfficeLegacy,
    Msi,
    Pdf,
    Rtf,
    Html,
    Zip,
    Rar,
    SevenZip,
    Gzip,
    Cab,
    DiskImage,
    Image,
    Audio,
    Video,
    Empty,
    Mail,
    OutlookMsg,
}

/// <summary>
/// NotChecked is the zero value, so a default SignatureState means no check ran.
/// </summary>
public enum SignatureState { NotChecked, Valid, NotSigned, BadDigest, Untrusted, Error }

/// <summary>
/// Co się stało z danym elementem.
/// </summary>
public enum ItemOutcome
{
    NoFinding,
    Hint,
    Suspicious,
    Detected,
    Unchecked,
    Skipped,
}

public enum UncheckedReason
{
    AccessDenied,
    Vanished,
    Locked,
    Damaged,
    Encrypted,
    Unsupported,
    TooLarge,
    LimitReached,
    ParserFailed,
    ProviderUnavailable,
    ProviderFailed,
    Cancelled,
    ReparsePoint,
    FolderUnreadable,
    CloudOnly,
    Changed,
}
