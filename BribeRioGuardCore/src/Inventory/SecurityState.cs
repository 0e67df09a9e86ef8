/*
 * Collects a snapshot of this Windows machine's protection state and grades each finding as a
 * bilingual German/English item. Collect creates the snapshot, fills in the AMSI providers and the
 * elevation flag, then runs the Add helpers in a fixed order; each helper appends StateItems under
 * a short key such as "av" or "os" to snap.Items. The helpers read WMI (Security Center, Defender,
 * installed hotfixes), registry values and network adapters. Expected read failures are swallowed
 * and lead to an Unknown item or to no item at all. A final step in Collect rewrites the "os" item
 * from the "updates" item, so AddOs and AddLastUpdate must run before it.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Management;
using System.Net.NetworkInformation;
using System.Security.Principal;
using Microsoft.Win32;
using BribeRio.Guard.Core.Providers;
using BribeRio.Guard.Core.Rules;

namespace BribeRio.Guard.Core.Inventory;

/// <summary>
/// Holds no state between calls; each Collect builds a new snapshot from live system reads.
/// </summary>
public static class SecurityState
{
    /// <summary>
    /// Returns true only when the current token is in the local Administrators role; under UAC an
    /// administrator running without elevation normally gets false here.
    /// </summary>
    public static bool IsElevated()
    {
        try
        {
            using var id = WindowsIdentity.GetCurrent();
            var principal = new WindowsPrincipal(id);
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException)
        {
            // Access or security errors while reading the identity count as not elevated, so
            // Collect never fails on this check.
            return false;
        }
    }

    /// <summary>
    /// Every age and deadline check in the helpers uses this single now value, so passing nowUtc
    /// fixes all of them to one moment.
    /// </summary>
    public static SecuritySnapshot Collect(DateTime? nowUtc = null)
    {
        DateTime now = nowUtc ?? DateTime.UtcNow;
        // AmsiProviders is filled here because AddAmsi reads it and does not query the providers
        // itself.
        var snap = new SecuritySnapshot { AmsiProviders = AmsiScanner.RegisteredProviders(), Elevated = IsElevated() };
        AddAntivirus(snap);
        AddDefender(snap, now);
        AddAmsi(snap);
        AddFirewall(snap);
        AddOs(snap, now);
        AddLastUpdate(snap, now);
        AddUac(snap);
        AddSecureBoot(snap);
        AddSmartScreen(snap);
        AddRemoteDesktop(snap);
        AddProxy(snap);
        AddDns(snap);
        // Windows 10 ohne Unterstützung, aber mit aktuellen Updates: Diese kommen
        // vermutlich über ESU – dann lautet der Befund nicht „keine Updates mehr“,
        // sondern „Laufzeit der ESU prüfen“.
        int idx = snap.Items.FindIndex(i => i.Key == "os");
        // Only a Problem on a Windows 10 name is softened; Unknown, Attention or Good "os" items
        // stay as they are. The name test relies on AddOs having already renamed builds from 22000
        // on to Windows 11.
        if (idx >= 0 && snap.Items[idx].Level == StateLevel.Problem
                     && snap.OsName.StartsWith("Windows 10", StringComparison.OrdinalIgnoreCase))
        {
            // Example: support ended (days < 0 in AddOs gives Problem) but the newest hotfix is 10
            // days old (Good in AddLastUpdate), so the item drops to Attention.
            bool updatesRecent = snap.Items.Any(i => i.Key == "updates" && i.Level == StateLevel.Good);
            if (updatesRecent)
            {
                StateItem it = snap.Items[idx];
                // The record copy keeps the key, title and state text and changes only Level and
                // Detail; writing it back at the same index keeps the item order. If Detail is
                // null, only the appended sentence remains.
                snap.Items[idx] = it with
                {
                    Level = StateLevel.Attention,
                    Detail = new Text2(
                        it.Detail?.German + " Updates kommen aber noch an – vermutlich über erweiterte Sicherheitsupdates (ESU). Bitte deren Laufzeit prüfen.",
                        it.Detail?.English + " Updates still arrive, though – probably through Extended Security Updates (ESU). Please check their term.")
                };
            }
        }
        return snap;
    }

    // ---------- Virenschutz, Defender, Firewall ----------

    private static void AddAntivirus(SecuritySnapshot snap)
    {
        // SecurityCenter2 gibt es nur auf Client-Windows. Auf Server fehlt die WMI-Klasse
        // komplett – dann darf weder ein Alarm entstehen noch ein Haken.
        try
        {
            // On Windows Server this namespace is missing, and the query then throws one of the
            // exceptions filtered below, which leaves the product list empty.
            using var searcher = new ManagementObjectSearcher(@"root\SecurityCenter2",
                "SELECT displayName, productState FROM AntiVirusProduct");
            foreach (ManagementObject mo in searcher.Get())
            {
                string name = mo["displayName"] as string ?? "?";
                // A missing productState becomes 0, which DecodeProductState reports as unknown
                // (null, null) rather than as off.
                uint state = Convert.ToUInt32(mo["productState"] ?? 0u, CultureInfo.InvariantCulture);
                var (enabled, upToDate) = DecodeProductState(state);
                // The state is kept as six hex digits, e.g. 0x061100; traced through
                // DecodeProductState, that value gives enabled and up to date.
                snap.Antivirus.Add(new AntivirusProduct(
                    name, enabled, upToDate,
                    name.Contains("Defender", StringComparison.OrdinalIgnoreCase),
                    "0x" + state.ToString("X6")));
            }
        }
        catch (Exception ex) when (ex is System.Management.ManagementException or UnauthorizedAccessException or System.Runtime.InteropServices.COMException) { }

        // Only products whose state decoded to true count; a product with an unknown state (null)
        // is neither on nor off.
        var on = snap.Antivirus.Where(a => a.Enabled == true).ToList();
        // An empty list covers both a Server system and a failed query; either case gives Unknown
        // instead of an alarm or a pass.
        if (snap.Antivirus.Count == 0)
        {
            snap.Items.Add(new StateItem("av", StateLevel.Unknown,
                new Text2("Virenschutz", "Antivirus"),
                new Text2("Nicht lesbar", "Not readable"),
                new Text2("Das Windows-Sicherheitscenter meldet keinen Virenschutz (auf Windows Server gibt es diese Auskunft nicht).",
                          "The Windows Security Center reports no antivirus (Windows Server does not provide this information)."),
                "SecurityCenter2"));
            return;
        }

        // Products exist but none is known to be on: this includes products whose state was 0. All
        // of them are named in the Problem text.
        if (on.Count == 0)
        {
            snap.Items.Add(new StateItem("av", StateLevel.Problem,
                new Text2("Virenschutz", "Antivirus"),
                new Text2("Ausgeschaltet", "Turned off"),
                new Text2("Kein Virenschutz ist eingeschaltet: " + string.Join(", ", snap.Antivirus.Select(a => a.Name)) + ". Guard ersetzt keinen Virenschutz.",
                          "No antivirus is turned on: " + string.Join(", ", snap.Antivirus.Select(a => a.Name)) + ". Guard does not replace an antivirus."),
                "SecurityCenter2"));
            return;
        }

        // One outdated product is enough for Attention; an unknown up-to-date flag (null) does not
        // count as outdated.
        bool outdated = on.Any(a => a.UpToDate == false);
        string names = string.Join(", ", on.Select(a => a.Name));
        snap.Items.Add(new StateItem("av", outdated ? StateLevel.Attention : StateLevel.Good,
            new Text2("Virenschutz", "Antivirus"),
            new Text2(names, names),
            outdated
                ? new Text2("Eingeschaltet, aber die Erkennungsdaten sind laut Windows nicht aktuell.",
                            "Turned on, but according to Windows its detection data is not up to date.")
                : new Text2("Eingeschaltet und laut Windows aktuell.",
                            "Turned on and up to date according to Windows."),
            "SecurityCenter2"));
    }

    /// <summary>Dekodiert das productState-Feld des Sicherheitscenters (MS-SCA / CSS-Exchange).</summary>
    public static (bool? Enabled, bool? UpToDate) DecodeProductState(uint state)
    {
        // 0 means no state data, so both flags stay null instead of being read as off and
        // outdated.
        if (state == 0) return (null, null);
        // Tests the digit at bits 12–15. Example 0x061100: shifted right by 12 it is 0x61, masked
        // 0x1, so on; 0x060110 gives 0x60, masked 0x0, so off.
        bool on = ((state >> 12) & 0xF) == 0x1;
        // Tests the digit at bits 4–7. Example 0x061100: shifted right by 4 it is 0x6110, masked
        // 0x0, so up to date; 0x060110 gives 0x1, so not up to date.
        bool upToDate = ((state >> 4) & 0xF) == 0x0;
        return (on, upToDate);
    }

    /// <summary>
    /// Adds at most one "defender" item per status instance. It adds none when the namespace is
    /// missing or Defender is neither running nor reporting a mode.
    /// </summary>
    private static void AddDefender(SecuritySnapshot snap, DateTime now)
    {
        // Microsoft Defender meldet alles über den WMI-Namensraum Root\Microsoft\Windows\Defender.
        // Gibt es nur bei eingeschaltetem Defender; auf anderen Rechnern fehlt die Klasse.
        try
        {
            using var searcher = new ManagementObjectSearcher(@"root\Microsoft\Windows\Defender",
                "SELECT * FROM MSFT_MpComputerStatus");
            foreach (ManagementObject mo in searcher.Get())
            {
                string mode = mo["AMRunningMode"] as string ?? "";
                // The "is true" tests turn a missing or non-boolean property into false.
                bool realtime = mo["RealTimeProtectionEnabled"] is true;
                bool antivirus = mo["AntivirusEnabled"] is true;
                // The signature time comes back as a UTC DateTime or null, so it can be compared
                // with the UTC now.
                DateTime? sigUpdated = ParseWmiDate(mo["AntivirusSignatureLastUpdated"]);
                string sigVersion = mo["AntivirusSignatureVersion"] as string ?? "";
                bool tamper = mo["IsTamperProtected"] is true;

                // This return leaves the whole method, so no Defender item is added at all.
                if (!antivirus && mode.Length == 0) return; // Defender ist nicht zuständig (z. B. Server-SKU)

                // Passive mode is tested before the antivirus flag, so a passive Defender is
                // reported as Info and never as switched off.
                if (mode.Contains("Passive", StringComparison.OrdinalIgnoreCase))
                {
                    snap.Items.Add(new StateItem("defender", StateLevel.Info,
                        new Text2("Microsoft Defender", "Microsoft Defender"),
                        new Text2("Passiver Modus", "Passive mode"),
                        new Text2("Ein anderer Virenschutz ist aktiv; Defender prüft nur auf Anfrage.",
                                  "Another antivirus is active; Defender scans only on request."),
                        "MSFT_MpComputerStatus"));
                    return;
                }

                if (!antivirus) return;

                // Without a signature date ageDays is NaN. NaN > 7 is false, so with real-time
                // protection on a missing date still grades Good.
                double ageDays = sigUpdated is null ? double.NaN : (now - sigUpdated.Value).TotalDays;
                // Real-time protection off gives Problem regardless of age. Otherwise, e.g., 9.5
                // days gives Attention and 3 days gives Good.
                StateLevel level = !realtime ? StateLevel.Problem : ageDays > 7 ? StateLevel.Attention : StateLevel.Good;
                // The date is shown in local time in each language's short format;
                // "unbekannt"/"unknown" stands in when it is missing.
                string whenDe = sigUpdated?.ToLocalTime().ToString("g", CultureInfo.GetCultureInfo("de-DE")) ?? "unbekannt";
                string whenEn = sigUpdated?.ToLocalTime().ToString("g", CultureInfo.GetCultureInfo("en-US")) ?? "unknown";

                snap.Items.Add(new StateItem("defender", level,
                    new Text2("Microsoft Defender", "Microsoft Defender"),
                    realtime ? new Text2("Echtzeitschutz an", "Real-time protection on") : new Text2("Echtzeitschutz aus", "Real-time protection off"),
                    new Text2($"Erkennungsdaten {sigVersion} vom {whenDe}{(tamper ? ", Manipulationsschutz an" : ", Manipulationsschutz aus")}.",
                              $"Detection data {sigVersion} of {whenEn}{(tamper ? ", tamper protection on" : ", tamper protection off")}."),
                    "MSFT_MpComputerStatus"));
            }
        }
        catch (Exception ex) when (ex is System.Management.ManagementException or UnauthorizedAccessException or System.Runtime.InteropServices.COMException) { }
    }

    /// <summary>
    /// Turns the provider list collected in Collect into one item: Attention when empty, Good with
    /// the provider names otherwise.
    /// </summary>
    private static void AddAmsi(SecuritySnapshot snap)
    {
        if (snap.AmsiProviders.Count == 0)
        {
            snap.Items.Add(new StateItem("amsi", StateLevel.Attention,
                new Text2("Inhaltsprüfung für Guard", "Content check for Guard"),
                new Text2("Kein AMSI-Anbieter", "No AMSI provider"),
                new Text2("Kein Virenschutz bietet Windows die Schnittstelle AMSI an. Guard kann Dateien dann nicht auf bekannte Schadsoftware prüfen, nur auf Merkmale.",
                          "No antivirus offers Windows the AMSI interface. Guard then cannot check files for known malware, only for traits."),
                "AMSI"));
        }
        else
        {
            snap.Items.Add(new StateItem("amsi", StateLevel.Good,
                new Text2("Inhaltsprüfung für Guard", "Content check for Guard"),
                new Text2(string.Join(", ", snap.AmsiProviders), string.Join(", ", snap.AmsiProviders)),
                new Text2("Guard übergibt geprüfte Inhalte über AMSI an diesen Virenschutz.",
                          "Guard hands checked content to this antivirus through AMSI."),
                "AMSI"));
        }
    }

    /// <summary>
    /// Decides the "firewall" item from two sources, Security Center products first and the
    /// registry per network profile second.
    /// </summary>
    private static void AddFirewall(SecuritySnapshot snap)
    {
        // Das Sicherheitscenter nennt die laufenden Firewalls
        var running = new List<string>();
        try
        {
            using var searcher = new ManagementObjectSearcher(@"root\SecurityCenter2", "SELECT displayName, productState FROM FirewallProduct");
            foreach (ManagementObject mo in searcher.Get())
            {
                // Only products whose state decodes to on are listed; a missing state becomes 0
                // and counts as not running.
                var (enabled, _) = DecodeProductState(Convert.ToUInt32(mo["productState"] ?? 0u, CultureInfo.InvariantCulture));
                if (enabled == true) running.Add(mo["displayName"] as string ?? "?");
            }
        }
        catch (Exception ex) when (ex is System.Management.ManagementException or UnauthorizedAccessException or System.Runtime.InteropServices.COMException) { }

        // Die einzelnen Profile stehen in der Registry
        (string Service, string Policy, string De, string En)[] profiles = new[]
        {
            ("DomainProfile", "DomainProfile", "Domäne", "domain"),
            ("StandardProfile", "PrivateProfile", "Privat", "private"),
            ("PublicProfile", "PublicProfile", "Öffentlich", "public"),
        };
        var off = new List<(string De, string En)>();
        bool any = false;
        // Service and policy keys differ for the private profile (StandardProfile vs
        // PrivateProfile), which is why each entry carries both names.
        foreach (var p in profiles)
        {
            // A policy value wins through ??; the local service setting is read only when no
            // policy value exists. Values that are not int are ignored.
            object? v = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Policies\Microsoft\WindowsFirewall\" + p.Policy, "EnableFirewall", null)
                     ?? Registry.GetValue(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy\" + p.Service, "EnableFirewall", null);
            if (v is int i)
            {
                // any records that at least one profile was readable, so "all off" and "nothing
                // readable" can be told apart.
                any = true;
                if (i == 0) off.Add((p.De, p.En));
            }
        }

        // A running firewall reported by Security Center decides on its own, so the registry
        // profile flags do not change the result in that case.
        if (running.Count > 0)
        {
            string names = string.Join(", ", running);
            snap.Items.Add(new StateItem("firewall", StateLevel.Good,
                new Text2("Firewall", "Firewall"),
                new Text2(names, names),
                new Text2("Eingeschaltet laut Windows-Sicherheitscenter.", "Turned on according to the Windows Security Center."),
                "SecurityCenter2"));
        }
        else if (!any)
        {
            // No Security Center product and no readable profile: Unknown with no detail text.
            snap.Items.Add(new StateItem("firewall", StateLevel.Unknown, new Text2("Firewall", "Firewall"), new Text2("Nicht lesbar", "Not readable"), null, "Registry"));
        }
        else if (off.Count == 0)
        {
            snap.Items.Add(new StateItem("firewall", StateLevel.Good,
                new Text2("Firewall", "Firewall"),
                new Text2("Windows-Firewall an", "Windows Firewall on"),
                new Text2("In allen Netzwerkprofilen eingeschaltet.", "Turned on in all network profiles."),
                "Registry"));
        }
        else
        {
            // The public profile being off gives Problem; only domain or private off gives
            // Attention. Example: only private off gives Attention with "Off in profile: private."
            snap.Items.Add(new StateItem("firewall", off.Any(o => o.En == "public") ? StateLevel.Problem : StateLevel.Attention,
                new Text2("Firewall", "Firewall"),
                new Text2("Teilweise aus", "Partly off"),
                new Text2("Aus im Profil: " + string.Join(", ", off.Select(o => o.De)) + ".",
                          "Off in profile: " + string.Join(", ", off.Select(o => o.En)) + "."),
                "Registry"));
        }
    }

    // ---------- System ----------

    private static void AddOs(SecuritySnapshot snap, DateTime now)
    {
        // Missing values become "" or 0, so the name below may come out shorter but is never null.
        string edition = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "EditionID", "") as string ?? "";
        string display = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "DisplayVersion", "") as string ?? "";
        string build = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "CurrentBuild", "") as string ?? "";
        int ubr = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "UBR", 0) is int u ? u : 0;
        string product = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "ProductName", "") as string ?? "";
        // If CurrentBuild is missing or not numeric, buildNo stays 0, so no Windows 11 rename
        // happens and the lifecycle lookup gets 0.
        int.TryParse(build, out int buildNo);
        // The ProductName value still says Windows 10 on Windows 11 builds, so from build 22000 on
        // the name is corrected here.
        if (buildNo >= 22000) product = product.Replace("Windows 10", "Windows 11");
        // Example: "Windows 10 Pro", "23H2", "22631" and UBR 1234 give "Windows 11 Pro 23H2 (Build
        // 22631.1234)". Trim removes the leading space when the product name is empty.
        snap.OsName = $"{product} {display} (Build {build}.{ubr})".Trim();

        // A null result means the table has no entry for this build and edition; that gives
        // Unknown and a hint to check Windows Update.
        var entry = WindowsLifecycle.Find(buildNo, edition, product);
        if (entry is null)
        {
            snap.Items.Add(new StateItem("os", StateLevel.Unknown,
                new Text2("Windows", "Windows"),
                new Text2(snap.OsName, snap.OsName),
                new Text2("Für diese Fassung kennt Guard kein Ende der Unterstützung. Bitte unter Einstellungen › Windows Update prüfen.",
                          "Guard knows no end of support for this version. Please check Settings › Windows Update."),
                "Registry + Lebenszyklus-Tabelle"));
            return;
        }

        DateTime end = entry.Value.End;
        // Whole days from today's date to the end of support, rounded down. An end one day in the
        // past gives -1.
        int days = (int)Math.Floor((end - now.Date).TotalDays);
        CultureInfo de = CultureInfo.GetCultureInfo("de-DE"), en = CultureInfo.GetCultureInfo("en-US");
        // Below 0 days gives Problem, 0–119 gives Attention, 120 and more gives Good. Example: 100
        // days left gives Attention.
        StateLevel level = days < 0 ? StateLevel.Problem : days < 120 ? StateLevel.Attention : StateLevel.Good;
        snap.Items.Add(new StateItem("os", level,
            new Text2("Windows", "Windows"),
            new Text2(snap.OsName, snap.OsName),
            days >= 0
                ? new Text2($"Sicherheitsupdates bis {end.ToString("d", de)} ({entry.Value.Note.German}).",
                            $"Security updates until {end.ToString("d", en)} ({entry.Value.Note.English}).")
                : new Text2($"Seit {end.ToString("d", de)} gibt es für diese Fassung keine Sicherheitsupdates mehr ({entry.Value.Note.German}). Auf eine aktuelle Fassung aktualisieren.",
                            $"Since {end.ToString("d", en)} this version gets no more security updates ({entry.Value.Note.English}). Update to a current version."),
            "Registry + Lebenszyklus-Tabelle " + WindowsLifecycle.TableDate));
    }

    /// <summary>
    /// Uses the newest install date among the installed hotfixes as the time of the last Windows
    /// update.
    /// </summary>
    private static void AddLastUpdate(SecuritySnapshot snap, DateTime now)
    {
        DateTime? last = null;
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT InstalledOn FROM Win32_QuickFixEngineering");
            foreach (ManagementBaseObject mo in searcher.Get())
            {
                string? raw = mo["InstalledOn"] as string;
                // Text that does not parse is skipped; the latest parsed date wins, read as local
                // time.
                if (raw is not null && DateTime.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out DateTime d) &&
                    (last is null || d > last)) last = d;
            }
        }
        catch (Exception ex) when (ex is System.Management.ManagementException or UnauthorizedAccessException or System.Runtime.InteropServices.COMException) { }

        // No usable date gives Unknown; the ESU step in Collect then finds no Good "updates" item
        // and leaves the "os" item alone.
        if (last is null)
        {
            snap.Items.Add(new StateItem("updates", StateLevel.Unknown, new Text2("Windows-Updates", "Windows updates"),
                new Text2("Nicht lesbar", "Not readable"), null, "Win32_QuickFixEngineering"));
            return;
        }

        // Whole days between the two dates. Over 60 days gives Problem, 41–60 Attention, 40 or
        // fewer Good; for example 45 gives Attention.
        int days = (int)(now.Date - last.Value.Date).TotalDays;
        StateLevel level = days > 60 ? StateLevel.Problem : days > 40 ? StateLevel.Attention : StateLevel.Good;
        snap.Items.Add(new StateItem("updates", level,
            new Text2("Windows-Updates", "Windows updates"),
            new Text2("Zuletzt " + last.Value.ToString("d", CultureInfo.GetCultureInfo("de-DE")),
                      "Last " + last.Value.ToString("d", CultureInfo.GetCultureInfo("en-US"))),
            days > 40
                ? new Text2($"Seit {days} Tagen kein Update installiert. Windows Update öffnen und Updates installieren.",
                            $"No update installed for {days} days. Open Windows Update and install updates.")
                : new Text2($"Vor {days} Tagen.", $"{days} days ago."),
            "Win32_QuickFixEngineering"));
    }

    /// <summary>
    /// EnableLUA 0 gives Problem before the admin prompt is looked at. A prompt value of 0 gives
    /// Attention. EnableLUA present and nonzero gives Good; with EnableLUA missing and no prompt
    /// value of 0, no item is added.
    /// </summary>
    private static void AddUac(SecuritySnapshot snap)
    {
        object? lua   = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System", "EnableLUA", null);
        object? admin = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System", "ConsentPromptBehaviorAdmin", null);
        if (lua is int i && i == 0)
            snap.Items.Add(new StateItem("uac", StateLevel.Problem, new Text2("Benutzerkontensteuerung", "User Account Control"),
                new Text2("Aus", "Off"),
                new Text2("Programme bekommen ohne Rückfrage Administratorrechte. Unter Systemsteuerung › Benutzerkonten wieder einschalten.",
                          "Programs get administrator rights without asking. Turn it back on in Control Panel › User Accounts."), "Registry"));
        else if (admin is int j && j == 0)
            snap.Items.Add(new StateItem("uac", StateLevel.Attention, new Text2("Benutzerkontensteuerung", "User Account Control"),
                new Text2("Ohne Rückfrage", "No prompt"),
                new Text2("Administratoren erhalten erhöhte Rechte ohne Rückfrage.", "Administrators get elevated rights without a prompt."), "Registry"));
        else if (lua is int)
            snap.Items.Add(new StateItem("uac", StateLevel.Good, new Text2("Benutzerkontensteuerung", "User Account Control"),
                new Text2("An", "On"), null, "Registry"));
    }

    /// <summary>
    /// UEFISecureBootEnabled 1 gives Good, any other int Attention; a missing value gives Unknown,
    /// with the detail text pointing to legacy BIOS mode.
    /// </summary>
    private static void AddSecureBoot(SecuritySnapshot snap)
    {
        object? v = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\SecureBoot\State", "UEFISecureBootEnabled", null);
        if (v is int i)
            snap.Items.Add(new StateItem("secureboot", i == 1 ? StateLevel.Good : StateLevel.Attention,
                new Text2("Sicherer Start", "Secure Boot"),
                i == 1 ? new Text2("An", "On") : new Text2("Aus", "Off"),
                i == 1 ? null : new Text2("Sicherer Start schützt vor Schadsoftware, die vor Windows lädt. Einschalten im UEFI-Menü des Rechners.",
                                          "Secure Boot protects against malware that loads before Windows. Turn it on in the computer's UEFI menu."), "Registry"));
        else
            snap.Items.Add(new StateItem("secureboot", StateLevel.Unknown, new Text2("Sicherer Start", "Secure Boot"),
                new Text2("Nicht verfügbar", "Not available"),
                new Text2("Der Rechner startet vermutlich im alten BIOS-Modus.", "The computer probably starts in legacy BIOS mode."), "Registry"));
    }

    private static void AddSmartScreen(SecuritySnapshot snap)
    {
        object? policy = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Policies\Microsoft\Windows\System", "EnableSmartScreen", null);
        object? explorer = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer", "SmartScreenEnabled", null);
        // Either source saying off is enough: a policy value of 0 or an Explorer value "Off" in
        // any letter case.
        bool off = (policy is int i0 && i0 == 0) || (explorer is string s && s.Equals("Off", StringComparison.OrdinalIgnoreCase));
        if (off)
            snap.Items.Add(new StateItem("smartscreen", StateLevel.Attention, new Text2("SmartScreen für Apps und Dateien", "SmartScreen for apps and files"),
                new Text2("Aus", "Off"),
                new Text2("Windows warnt nicht mehr vor unbekannten Programmen aus dem Internet.",
                          "Windows no longer warns about unknown programs from the internet."), "Registry"));
        else
            snap.Items.Add(new StateItem("smartscreen", policy is int || explorer is string ? StateLevel.Good : StateLevel.Info,
                new Text2("SmartScreen für Apps und Dateien", "SmartScreen for apps and files"),
                policy is int || explorer is string ? new Text2("An", "On") : new Text2("Standard", "Default"), null, "Registry"));
    }

    /// <summary>
    /// Adds an item only when fDenyTSConnections is 0; a missing value or any other number adds
    /// nothing.
    /// </summary>
    private static void AddRemoteDesktop(SecuritySnapshot snap)
    {
        object? v = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\Terminal Server", "fDenyTSConnections", null);
        if (v is int i && i == 0)
            snap.Items.Add(new StateItem("rdp", StateLevel.Info, new Text2("Remotedesktop", "Remote Desktop"),
                new Text2("Eingeschaltet", "Turned on"),
                new Text2("Andere Rechner können sich anmelden. Nur eingeschaltet lassen, wenn Sie es nutzen, und starke Kennwörter verwenden.",
                          "Other computers can sign in. Keep it on only if you use it, with strong passwords."), "Registry"));
    }

    /// <summary>
    /// Reads the current user's settings only, not machine-wide ones. It reports when ProxyEnable
    /// is 1 or a setup script is set, and shows the script address in preference to the server.
    /// </summary>
    private static void AddProxy(SecuritySnapshot snap)
    {
        int enabled = Registry.GetValue(@"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Internet Settings", "ProxyEnable", 0) is int p ? p : 0;
        string server = Registry.GetValue(@"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Internet Settings", "ProxyServer", "") as string ?? "";
        string script = Registry.GetValue(@"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Internet Settings", "AutoConfigURL", "") as string ?? "";
        // With ProxyEnable 1 but no ProxyServer and no script, the item is still added, with an
        // empty state text.
        if (enabled != 1 && script.Length == 0) return;
        string shown = script.Length > 0 ? script : server;
        snap.Items.Add(new StateItem("proxy", StateLevel.Attention, new Text2("Proxy für Internetzugriffe", "Proxy for internet access"),
            new Text2(shown, shown),
            new Text2("Verbindungen laufen über diesen Proxy. In Firmen ist das üblich; zu Hause sollten Sie wissen, wer ihn eingerichtet hat.",
                      "Connections go through this proxy. That is usual in companies; at home you should know who set it up."), "Registry"));
    }

    /// <summary>
    /// Lists DNS servers of adapters that are up and not loopback, removes duplicates and keeps at
    /// most the first six addresses.
    /// </summary>
    private static void AddDns(SecuritySnapshot snap)
    {
        try
        {
            var servers = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .SelectMany(n => n.GetIPProperties().DnsAddresses)
                .Select(a => a.ToString()).Distinct().Take(6).ToList();
            // No servers, e.g. no active adapter, gives no item instead of an Unknown one.
            if (servers.Count == 0) return;
            string shown = string.Join(", ", servers);
            snap.Items.Add(new StateItem("dns", StateLevel.Info, new Text2("DNS-Server", "DNS servers"), new Text2(shown, shown),
                new Text2("Über diese Server löst der Rechner Namen auf. Unbekannte Einträge können Datenverkehr umlenken.",
                          "The computer resolves names through these servers. Unknown entries can redirect traffic."), "Netzwerkadapter"));
        }
        catch (NetworkInformationException) { }
    }

    /// <summary>
    /// Accepts either a DateTime or a WMI date string of at least 14 characters and returns it in
    /// UTC. Anything else, or a string that fails to convert, gives null.
    /// </summary>
    private static DateTime? ParseWmiDate(object? value)
    {
        // For a DateTime whose Kind is not set, ToUniversalTime treats it as local time.
        if (value is DateTime dt) return dt.ToUniversalTime();
        if (value is string s && s.Length >= 14)
        {
            // The converter throws ArgumentOutOfRangeException for strings it cannot read; that
            // case falls through to null.
            try { return ManagementDateTimeConverter.ToDateTime(s).ToUniversalTime(); }
            catch (ArgumentOutOfRangeException) { }
        }
        return null;
    }
}
