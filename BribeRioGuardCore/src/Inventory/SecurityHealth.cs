namespace BribeRio.Guard.Core.Inventory;

/// <summary>Eine Zeile des Schutzstatus: Firewall, Defender, AMSI, AV/EDR, Secure Desktop.</summary>
public sealed record StateItem(
    string Key,
    StateLevel Level,
    Rules.Text2 Title,
    Rules.Text2 Value,
    Rules.Text2? Detail,
    string Source);

public sealed record AntivirusProduct(
    string Name,
    bool? Enabled,
    bool? UpToDate,
    bool IsDefender,
    string State);

/// <summary>
/// Momentaufnahme des Eigenschutz- und Schutzstatus (Status-Tab „Sicherheit“).
/// AV-Anzeige, nicht Anspruch: fehlender/älterer AV erhöht den Stufenpegel nie.
/// </summary>
public sealed class SecuritySnapshot
{
    /// <summary>
    /// Defaults to construction time unless an initializer sets it.
    /// </summary>
    public DateTimeOffset TakenUtc { get; init; } = DateTimeOffset.UtcNow;
    public bool Elevated { get; init; }
    public string OsName { get; set; } = "";
    public List<StateItem> Items { get; } = new();
    public List<AntivirusProduct> Antivirus { get; } = new();
    public IReadOnlyList<string> AmsiProviders { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Worst level wins: any Problem beats any Attention, and an empty Items list yields Good.
    /// </summary>
    public StateLevel Overall =>
        Items.Any(i => i.Level == StateLevel.Problem) ? StateLevel.Problem :
        Items.Any(i => i.Level == StateLevel.Attention) ? StateLevel.Attention : StateLevel.Good;
}
