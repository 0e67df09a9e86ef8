namespace BribeRio.Guard.Core.Model;

/// <summary>
/// Why a part of a file was not examined (<see cref="UncheckedReason"/>); Detail holds optional free text.
/// </summary>
public sealed record UncheckedPart(UncheckedReason Reason, string Detail = "");
