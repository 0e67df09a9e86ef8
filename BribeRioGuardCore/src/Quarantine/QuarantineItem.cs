using BribeRio.Guard.Core.Model;

namespace BribeRio.Guard.Core.Quarantine;

/// <summary>
/// A quarantine manifest entry.
/// </summary>
public sealed class QuarantineItem
{
    public required string Id { get; init; }

    /// <summary>Full path under which the file was found before isolation.</summary>
    public required string OriginalPath { get; init; }

    /// <summary>Hash of the file at scan time.</summary>
    public required string Sha256 { get; init; }

    public long Size { get; init; }

    public DateTimeOffset? OriginalCreationUtc { get; init; }

    public DateTimeOffset? OriginalLastWriteUtc { get; init; }

    public DateTimeOffset IsolatedUtc { get; init; }

    public ZoneInfo? Zone { get; init; }

    /// <summary>
    /// Defaults to an empty list, so it is never null when left out at construction.
    /// </summary>
    public List<Finding> Findings { get; init; } = [];

    /// <summary>
    /// <see cref="ItemOutcome"/> at isolation time, for display only. Not evidence of a
    /// detection - see <see cref="Findings"/>.
    /// </summary>
    public ItemOutcome Outcome { get; init; }

    public string Key { get; init; } = "";

    /// <summary>
    /// Mutable and independent of <see cref="Outcome"/>.
    /// </summary>
    public QuarantineState State { get; set; }

    /// <summary>
    /// Only State and these three restore and delete fields can change after creation; everything
    /// else is fixed when the file is isolated.
    /// </summary>
    public DateTimeOffset? RestoredUtc { get; set; }

    public string? RestoredTo { get; set; }

    public DateTimeOffset? DeletedUtc { get; set; }
}
