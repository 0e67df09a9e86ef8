using System.Text.RegularExpressions;

namespace BribeRio.Guard.Core.Content;

/// <summary>
/// Names remote-administration / remote-support products whose names may show
/// up in a submitted file's name or properties. Keep vocab lowercase ASCII,
/// one literal per logical substring.
/// </summary>
public static partial class RemoteAdmin
{
    // Substring search across all given parts, joined with spaces and
    // lowercased; the first product keyword found wins.
    public static string Match(params string[] parts)
    {
        // Empty and null parts are dropped first, so a call with only such parts ends as an empty
        // haystack and returns null. Joining with spaces lets multi-word keywords like "zoho
        // assist" match across two parts.
        var hay = string.Join(" ", parts.Where(p => !string.IsNullOrEmpty(p))).ToLowerInvariant();
        if (hay.Length == 0) return null;
        // Order decides the label. "screenconnect" sits before "connectwise", so a ScreenConnect
        // name gets the more specific label.
        foreach (var (keyword, label) in Products)
            if (hay.Contains(keyword, StringComparison.Ordinal)) return label;
        return null;
    }

    /// <summary>
    /// Keywords must stay lowercase, because they are compared ordinally against lowercased text.
    /// </summary>
    static readonly (string Kw, string Label)[] Products =
    [
        ("screenconnect", "ConnectWise ScreenConnect"), ("connectwise", "ConnectWise"),
        ("anydesk", "AnyDesk"), ("teamviewer", "TeamViewer"), ("atera", "Atera"),
        ("splashtop", "Splashtop"), ("netsupport", "NetSupport"), ("client32", "NetSupport"),
        ("simplehelp", "SimpleHelp"), ("n-able", "N-able"), ("solarwinds msp", "N-able"),
        ("kaseya", "Kaseya"), ("zoho assist", "Zoho Assist"), ("zohoassist", "Zoho Assist"),
        ("manageengine", "ManageEngine"), ("logmein", "LogMeIn"), ("goto resolve", "GoTo Resolve"),
        ("action1", "Action1"), ("level software", "Level"), ("amidaware", "Tactical RMM"),
        ("tacticalrmm", "Tactical RMM"), ("meshcentral", "MeshCentral"),
        ("meshagent", "MeshCentral"), ("rustdesk", "RustDesk"),
        ("remote utilities", "Remote Utilities"), ("usoris", "Remote Utilities"),
        ("rutserv", "Remote Utilities"), ("pulseway", "Pulseway"),
        ("ninjarmm", "NinjaOne"), ("ninjaone", "NinjaOne"), ("bomgar", "BeyondTrust"),
        ("beyondtrust", "BeyondTrust"), ("dameware", "Dameware"), ("radmin", "Radmin"),
        ("famatech", "Radmin"), ("ammyy", "Ammyy Admin"), ("supremo", "Supremo"),
        ("nanosystems", "Supremo"), ("aeroadmin", "AeroAdmin"), ("ultraviewer", "UltraViewer"),
        ("dwservice", "DWService"), ("dwagent", "DWService"), ("isl online", "ISL Online"),
        ("islight", "ISL Online"), ("chrome remote desktop", "Chrome Remote Desktop"),
        ("remoting_host", "Chrome Remote Desktop"),
    ];

    public static bool NameMentionsProduct(string fileName)
    {
        // Unlike Match, this looks at one name and only reports whether any product keyword
        // appears.
        var n = fileName.ToLowerInvariant();
        return Products.Any(p => n.Contains(p.Kw, StringComparison.Ordinal));
    }

    // Returns the first document-style pretext word found in the file name
    // stem ("invoice", "payment", "meeting", ...), or null if there is none.
    public static string DocumentPretext(string fileName)
    {
        var stem = Path.GetFileNameWithoutExtension(fileName);
        // Unanchored, so a word inside a longer one still counts. Only "scan" needs a word
        // boundary before it. The result is the leftmost hit, in the stem's own casing.
        var m = PretextRegex().Match(stem);
        if (!m.Success) return null;
        return m.Value;
    }

    // A brand keyword only counts when it stands as a whole word in the stem.
    public static string ClaimedBrand(string fileName)
    {
        var stem = Path.GetFileNameWithoutExtension(fileName).ToLowerInvariant();
        // Any non-letter, digit or underscore included, counts as a separator: "zoom-call" and
        // "teams_2" match, "zoomed" does not. Keywords go into the pattern unescaped, so they must
        // stay plain letters.
        foreach (var (keyword, label) in Brands)
            if (Regex.IsMatch(stem, "(^|[^a-z])" + keyword + "([^a-z]|$)", RegexOptions.None, TimeSpan.FromSeconds(1))) return label;
        return null;
    }

    // Brands a lure's file name may claim; matched as whole words in ClaimedBrand.
    static readonly (string Kw, string Label)[] Brands =
    [
        ("adobe", "Adobe"), ("acrobat", "Adobe"), ("docusign", "DocuSign"),
        ("teams", "Microsoft Teams"), ("zoom", "Zoom"), ("webex", "Webex"),
    ];

    [GeneratedRegex(@"rechnung|invoice|faktura|factura|beleg|zahlung|payment|mahnung|angebot|auftrag|bestellung|lieferschein|gutschrift|dokument|document|vertrag|contract|\bscan|fax|pdf|viewer|reader|teams|zoom|meeting|besprechung|einladung|webex|docusign|onedrive|sharepoint|kontoauszug|steuer|tax|lohn|gehalt|salary", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase, 1000)]
    private static partial Regex PretextRegex();
}
