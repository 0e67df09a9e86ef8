using BribeRio.Guard.Core.Texts;

namespace BribeRio.Guard.App;

/// <summary>Zahlen, Größen und Zeitpunkte in der eingestellten Sprache.</summary>
public static class Fmt
{
    /// <summary>Grouped digits: 12345 gives "12.345" in German and "12,345" in English.</summary>
    public static string Number(long n) => n.ToString("N0", Loc.Instance.Culture);

    public static string Size(long bytes) => CoreTexts.Bytes(bytes, Loc.De);

    /// <summary>Local date and time, always absolute ("Zuletzt {0}", "Referenz vom {0}").</summary>
    public static string When(DateTimeOffset t) => t.ToLocalTime().ToString("g", Loc.Instance.Culture);

    /// <summary>Local short date; no date gives "".</summary>
    public static string Date(DateTimeOffset? t) => t?.ToLocalTime().ToString("d", Loc.Instance.Culture) ?? "";
}
