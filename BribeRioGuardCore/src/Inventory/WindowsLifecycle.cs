using BribeRio.Guard.Core.Rules;

namespace BribeRio.Guard.Core.Inventory;

/// <summary>
/// Windows-Supportende anhand von Build und Edition.
///
/// Server-Editionen werden nicht bewertet. LTSC/LTSB-Editionen haben eigene Termine,
/// Windows 11 unterscheidet Enterprise/Education und Home/Pro, Windows 10 ohne ESU
/// endet am 14.10.2025. Die Bezeichnung liegt deutsch und englisch vor.
/// </summary>
public static class WindowsLifecycle
{
    public readonly record struct Entry(DateTime End, Text2 Note);

    /// <summary>Zeitstand der Tabelle.</summary>
    public const string TableDate = "09.12.2026";

    /// <summary>
    /// Returns null for server products, LTSC builds without an entry, and builds outside both
    /// tables. editionId and productName must not be null.
    /// </summary>
    public static Entry? Find(int build, string editionId, string productName)
    {
        var edition = editionId.Trim();
        // ServerRdsh is the Enterprise multi-session client, which is tracked below.
        if ((edition.StartsWith("Server", StringComparison.OrdinalIgnoreCase) && !edition.Equals("ServerRdsh", StringComparison.OrdinalIgnoreCase)) ||
            productName.Contains("Server", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // The IoT LTSC edition is kept apart because the same build 19044 has a different end date
        // for it.
        var ltscWin10 = edition.Equals("EnterpriseS", StringComparison.OrdinalIgnoreCase) ||
                        edition.Equals("EnterpriseSN", StringComparison.OrdinalIgnoreCase);
        var ltscIot = edition.Equals("IoTEnterpriseS", StringComparison.OrdinalIgnoreCase);
        // Any edition starting with Enterprise, Education or IoTEnterprise gets the longer
        // Enterprise/Education date from the Windows 11 table.
        var tracked = edition.StartsWith("Enterprise", StringComparison.OrdinalIgnoreCase) ||
                      edition.StartsWith("Education", StringComparison.OrdinalIgnoreCase) ||
                      edition.StartsWith("IoTEnterprise", StringComparison.OrdinalIgnoreCase) ||
                      edition.Equals("ServerRdsh", StringComparison.OrdinalIgnoreCase);

        // LTSC is checked first, so an LTSC 26100 never falls through to the 24H2 entry.
        if (ltscWin10 || ltscIot)
        {
            // Arms are tried in order, so "19044 when ltscIot" must stay above plain 19044. IoT
            // LTSC on 26100 or any unlisted build gives null.
            return build switch
            {
                26100 when ltscWin10 => new Entry(new DateTime(2029, 10, 9), new Text2("Windows 11 Enterprise LTSC 2024", "Windows 11 Enterprise LTSC 2024")),
                19044 when ltscIot => new Entry(new DateTime(2032, 1, 13), new Text2("Windows 10 IoT Enterprise LTSC 2021", "Windows 10 IoT Enterprise LTSC 2021")),
                19044 => new Entry(new DateTime(2027, 1, 12), new Text2("Windows 10 Enterprise LTSC 2021", "Windows 10 Enterprise LTSC 2021")),
                17763 => new Entry(new DateTime(2029, 1, 9), new Text2("Windows 10 LTSC 2019, erweiterter Support", "Windows 10 LTSC 2019, extended support")),
                14393 => new Entry(new DateTime(2026, 10, 13), new Text2("Windows 10 LTSB 2016", "Windows 10 LTSB 2016")),
                _ => null
            };
        }

        // Only exact builds match. For example, 22631 with a tracked edition gives the EnterpriseEnd of
        // the 23H2 row. Windows 11 builds not in the table give null.
        if (Windows11.TryGetValue(build, out var branch))
        {
            var label = $"Windows 11 {branch.Version}, {(tracked ? "Enterprise/Education" : "Home/Pro")}";
            return new Entry(tracked ? branch.EnterpriseEnd : branch.MainstreamEnd, new Text2(label, label));
        }

        // Builds 10240 to 21999 share one end date, whatever the edition.
        if (build is >= 10240 and < 22000)
        {
            return new Entry(new DateTime(2025, 10, 14), new Text2("Windows 10, ohne erweiterte Sicherheitsupdates (ESU)", "Windows 10, without Extended Security Updates (ESU)"));
        }

        return null;
    }

    // Build -> (Anzeigebezeichnung, Supportende Home/Pro, Supportende Enterprise/Education)
    private static readonly Dictionary<int, (string Version, DateTime MainstreamEnd, DateTime EnterpriseEnd)> Windows11 = new()
    {
        [22000] = ("21H2", new DateTime(2023, 10, 10), new DateTime(2024, 10, 8)),
        [22621] = ("22H2", new DateTime(2024, 10, 8), new DateTime(2025, 10, 14)),
        [22631] = ("23H2", new DateTime(2025, 11, 11), new DateTime(2026, 11, 10)),
        [26100] = ("24H2", new DateTime(2026, 10, 13), new DateTime(2027, 10, 12)),
        [26200] = ("25H2", new DateTime(2027, 10, 12), new DateTime(2028, 10, 10)),
        [28000] = ("26H1", new DateTime(2028, 3, 14), new DateTime(2029, 3, 13)),
        [26300] = ("26H2", new DateTime(2028, 10, 10), new DateTime(2029, 10, 9))
    };
}
