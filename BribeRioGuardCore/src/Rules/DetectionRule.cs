using BribeRio.Guard.Core.Model;

namespace BribeRio.Guard.Core.Rules;

/// <summary>
/// German/English text pair.
/// </summary>
public readonly record struct Text2(string German, string English)
{
	/// <summary>
	/// False selects English.
	/// </summary>
	public string For(bool german) => german ? German : English;
}

/// <summary>
/// A rule is not a verdict but a reason for suspicion with a fixed explanation.
/// </summary>
public sealed class DetectionRule
{
	public required string Id { get; init; }
	public required FindingKind Kind { get; init; }
	public required Severity Severity { get; init; }
	public required Confidence Confidence { get; init; }
	/// <summary>
	/// Copied into each finding as RuleVersion.
	/// </summary>
	public int Version { get; init; } = 1;
	public required string DataSource { get; init; }

	public required Text2 Title { get; init; }
	public required Text2 Why { get; init; }
	public required Text2 NotProven { get; init; }
	public required Text2 Advice { get; init; }
}
