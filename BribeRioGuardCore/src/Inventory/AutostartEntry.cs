using BribeRio.Guard.Core.Model;
using BribeRio.Guard.Core.Rules;

namespace BribeRio.Guard.Core.Inventory;

/// <summary>One autostart item. Enabled, FileExists and Signature change after reading.</summary>
public sealed class AutostartEntry
{
    /// <summary>source|location|name, the key of the baseline.</summary>
    public required string Id { get; init; }
    public AutostartSource Source { get; init; }
    public string Location { get; init; } = "";
    public string Name { get; init; } = "";
    public string Command { get; init; } = "";
    public bool Machine { get; init; }
    public bool Enabled { get; set; } = true;
    public bool CanToggle { get; init; }
    /// <summary>"HKLM|Run|name" or "TASK|\path", as AutostartToggle reads it.</summary>
    public string? ToggleKey { get; init; }
    public string? FilePath { get; init; }
    public string? RunAs { get; init; }
    public bool FileExists { get; set; }
    public SignatureInfo? Signature { get; set; }
    public List<Finding> Findings { get; } = [];

    /// <summary>The outcome of the findings, as Classifier gives it for a fully read item.</summary>
    public ItemOutcome Outcome => Classifier.Outcome(Findings, Coverage.Full);

    /// <summary>Validly signed by Microsoft, so the list can hide it.</summary>
    public bool IsMicrosoft => Signature is { State: SignatureState.Valid, Signer: { } signer } &&
                               signer.StartsWith("Microsoft", StringComparison.OrdinalIgnoreCase);
}
