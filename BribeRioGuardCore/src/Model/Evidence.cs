namespace BribeRio.Guard.Core.Model;

/// <summary>One piece of evidence for a finding: its source, a code and an optional detail.</summary>
public sealed record Evidence(string Source, string Code, string Detail = "");
