/*
 * Finding describes what one rule reported, and how severe and certain it is, with its supporting
 * evidence.
 */
namespace BribeRio.Guard.Core.Model;
public sealed class Finding
{
    /// <summary>
    /// Id alone is settable after construction.
    /// </summary>
    public string Id { get; set; } = "";
    public required string RuleId { get; init; }
    public required int RuleVersion { get; init; }
    public required FindingKind Kind { get; init; }
    public required Severity Severity { get; init; }
    public required Confidence Confidence { get; init; }
    public required IReadOnlyList<Evidence> Evidence { get; init; }
}
