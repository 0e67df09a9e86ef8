namespace BribeRio.Guard.Core.Providers;

/// <summary>
/// The provider's answer for one content: RawResult is the raw AMSI_RESULT, Code a failure code.
/// </summary>
public sealed record ProviderResult(ProviderVerdict Verdict, int RawResult, string? Code = null);

/// <summary>Which providers were there for a report; Code says why none was.</summary>
public sealed record ProviderInfo(bool Available, IReadOnlyList<string> Providers, string? Code);
