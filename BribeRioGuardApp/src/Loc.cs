/*
 * Holds every user-visible text as a German/English pair in one static dictionary and serves it
 * through a single shared instance that tracks the current language. Lookups go through the
 * indexer, which picks the German or English half by IsGerman and returns the key itself when no
 * entry exists. The static helpers T, F and N wrap that indexer for plain, formatted and counted
 * texts, and F and N format with the culture that matches the language. The starting language
 * comes from the process UI culture, and SetLanguage is the only way to change it afterwards. It
 * raises PropertyChanged for the indexer and the language flags so bindings re-read their texts,
 * then LanguageChanged for code that assembles texts itself.
 */
using System.ComponentModel;
using System.Globalization;

using BribeRio.Guard.Core.Rules;

namespace BribeRio.Guard.App;

/// <summary>Text catalogue, German and English.</summary>
public sealed class Loc : INotifyPropertyChanged
{
    /// <summary>Shared instance; bindings like {Binding [x.y]} follow language changes.</summary>
    public static Loc Instance { get; } = new();

    /// <summary>
    /// Holds "de" or "en" after construction, but SetLanguage can store any string. Only the exact
    /// value "de" counts as German in IsGerman, so every other value, including "DE" or "fr",
    /// selects the English half of each pair and en-US formatting.
    /// </summary>
    public string Language { get; private set; }

    /// <summary>
    /// Exact, case-sensitive comparison with "de". This one flag drives both the half chosen by the
    /// indexer and the culture returned by Culture, so the texts and their number formatting always
    /// switch together and cannot disagree.
    /// </summary>
    public bool IsGerman => Language == "de";
    /// <summary>
    /// Evaluated on every read. CultureInfo.GetCultureInfo returns a cached read-only culture, so
    /// repeated reads are cheap and callers cannot alter it. Formatting therefore follows fixed
    /// German (Germany) or English (United States) conventions rather than the user's own regional
    /// settings: a German-speaking user in Austria still gets de-DE. This property has no change
    /// notification of its own; its value follows IsGerman.
    /// </summary>
    public CultureInfo Culture => CultureInfo.GetCultureInfo(IsGerman ? "de-DE" : "en-US");

    /// <summary>
    /// Looks the key up once. On a hit it returns the German or English half depending on IsGerman;
    /// on a miss it returns the key unchanged instead of throwing. Nothing is formatted here, so a
    /// text with placeholders comes back with its {0} still in it. Example: this["common.yes"] is
    /// "Ja" or "Yes", while this["x.y"] is "x.y".
    /// </summary>
    public string this[string key] =>
        Texts.TryGetValue(key, out (string De, string En) text) ? IsGerman ? text.De : text.En : key;

    /// <summary>
    /// Raised only by SetLanguage, synchronously on the thread that called it, so every handler has
    /// run before SetLanguage returns. Bindings of the form {Binding [key]} on Instance listen
    /// here.
    /// </summary>
    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// Serves code that builds strings itself with T, F or N instead of binding to them. It carries
    /// no arguments, so handlers read the new state from Language or De and rebuild their text.
    /// </summary>
    public event Action? LanguageChanged;

    /// <summary>
    /// Private, so Instance is the only object and every binding and handler listens to the same
    /// one. Static initializers run in declaration order, so Instance is created before Texts is
    /// assigned. This constructor must therefore not touch Texts or any helper that reads it; it
    /// would find the field still null and throw a NullReferenceException.
    /// </summary>
    private Loc()
    {
        // Only the language part of the UI culture counts, not the region: de-DE, de-AT and de-CH
        // all give "de". Every other UI language gives "en", including the invariant culture,
        // whose two-letter name is "iv".
        Language = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "de" ? "de" : "en";
    }

    /// <summary>
    /// Switches all texts at runtime. The argument is stored exactly as given, without validation.
    /// The codes the rest of the class distinguishes are "de" and anything else.
    /// </summary>
    public void SetLanguage(string language)
    {
        // Passing the current value is a no-op, so choosing the same language again fires no
        // events and triggers no rebinding. The comparison is ordinal and case-sensitive, so "en"
        // and "EN" count as different values here.
        if (language == Language)
        {
            return;
        }
        // Assigned before any event fires, so handlers and re-reading bindings already see the new
        // value through IsGerman, Culture and the indexer. If a handler throws, the later
        // notifications in this method are skipped, but the language has already changed.
        Language = language;
        // "Item[]" is the conventional property name that tells binding engines an indexer value
        // changed. It makes every [key] binding on this instance re-read its text. Without it,
        // texts bound by key would keep the old language until their views were rebuilt.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
        // Lets bindings that show or select the language code, such as a language picker, follow
        // the change.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Language)));
        // IsGerman is computed from Language and has no setter, so nothing would announce its
        // change if this line did not. Bindings to the flag would otherwise stay stale after a
        // switch.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsGerman)));
        // Raised last, after all property notifications, so code reacting to it can rely on bound
        // texts having already been told to refresh.
        LanguageChanged?.Invoke();
    }

    /// <summary>
    /// Shorthand for code outside bindings: T("nav.scan") gives "Prüfen" in German and "Scan" in
    /// English. An unknown key such as "nav.typo" comes back unchanged, which shows a missing entry
    /// on screen instead of throwing.
    /// </summary>
    public static string T(string key) => Instance[key];

    /// <summary>
    /// Takes the current-language text and fills its placeholders using Culture, so numbers and
    /// dates follow the language: F("scan.p.seconds", 2.5) gives "2,5 Sek." in German and "2.5 s"
    /// in English. Both halves of a key receive the same args, so they must use the same
    /// placeholder numbers. A placeholder beyond the supplied args makes string.Format throw
    /// FormatException. A literal brace in a text would have to be doubled. An unknown key has no
    /// placeholders, so its args are ignored.
    /// </summary>
    public static string F(string key, params object[] args) =>
        string.Format(Instance.Culture, Instance[key], args);

    /// <summary>Picks the text that matches the user's language.</summary>
    public static string Of(Text2 text) => text.For(Instance.IsGerman);

    /// <summary>Count with an automatic singular; falls back to the plural text when no singular is defined.</summary>
    public static string N(string key, long count)
    {
        // Singular variants sit under the plural key plus ".one", for example "res.detected.one"
        // next to "res.detected".
        string singular = key + ".one";
        // Chooses the singular only for a count of exactly 1, and only when a ".one" entry exists;
        // 0, negative counts and every other number use the plain key. Trace: N("res.detected", 1)
        // finds "res.detected.one" and gives "1 Fund" or "1 detection". N("res.suspicious", 0)
        // gives "0 Verdachtsfälle". N("ov.counts.suspicious", 1) finds no ".one" entry and stays
        // "Verdacht". The existence check reads Texts directly, so it does not depend on the
        // language.
        string chosen = Texts.ContainsKey(singular) && count == 1 ? singular : key;
        // The count is the only argument and fills {0}. It is preformatted with "N0", meaning a
        // whole number with group separators: 12345 becomes "12.345" in German and "12,345" in
        // English. A text needing any placeholder beyond {0} must go through F instead. Singular
        // texts spell out "1" themselves and so need no placeholder.
        return string.Format(Instance.Culture, Instance[chosen], count.ToString("N0", Instance.Culture));
    }

    /// <summary>
    /// Static read of IsGerman for code that branches on the language. It is evaluated on every
    /// access, so it reflects a SetLanguage call immediately.
    /// </summary>
    public static bool De => Instance.IsGerman;

    /// <summary>
    /// Exposes the dictionary's key view to this assembly only. Other code here can enumerate every
    /// catalogue key without being able to add, change or remove entries through this property.
    /// </summary>
    internal static IReadOnlyCollection<string> Keys => Texts.Keys;

    /// <summary>
    /// Each key maps to a (De, En) pair. The default string comparer is ordinal and case-sensitive,
    /// so "state.good" would not find "state.Good". Entries use index assignment, so a key written
    /// twice does not throw; the later pair silently replaces the earlier one. Keys follow the
    /// pattern area prefix, dot, name, with ".one" reserved for singulars used by N. Suffixes such
    /// as Isolated, RegistryRun or Quick must be matched exactly by any code that composes them. A
    /// text starting with a space, like "q.confirmProgramFiles", reads correctly only when appended
    /// after another sentence.
    /// </summary>
    private static readonly Dictionary<string, (string De, string En)> Texts = new()
    {
        ["app.name"] = ("BribeRio Guard", "BribeRio Guard"),
        ["app.beta"] = ("Beta", "Beta"),
        ["app.tagline"] = ("Kostenloser Sicherheitscheck für Windows", "Free security check for Windows"),
        ["nav.about"] = ("Über", "About"),
        ["common.close"] = ("Schließen", "Close"),
        ["common.cancel"] = ("Abbrechen", "Cancel"),
        ["common.yes"] = ("Ja", "Yes"),
        ["common.no"] = ("Nein", "No"),
        ["common.refresh"] = ("Aktualisieren", "Refresh"),
        ["common.copy"] = ("Kopieren", "Copy"),
        ["common.copied"] = ("Kopiert.", "Copied."),
        ["common.showInExplorer"] = ("Im Explorer zeigen", "Show in Explorer"),
        ["common.loading"] = ("Wird gelesen …", "Reading …"),
        ["common.none"] = ("Keine", "None"),
        ["common.unknown"] = ("unbekannt", "unknown"),
        ["common.on"] = ("An", "On"),
        ["common.off"] = ("Aus", "Off"),
        ["win.minimize"] = ("Minimieren", "Minimise"),
        ["win.maximize"] = ("Maximieren", "Maximise"),
        ["set.themeLight"] = ("Hell", "Light"),
        ["set.themeDark"] = ("Dunkel", "Dark"),

        // Shell and navigation
        ["nav.home"] = ("Start", "Home"),
        ["nav.tools"] = ("Werkzeuge", "Tools"),

        // Banners
        ["home.run.title"] = ("Prüfung läuft", "Scan running"),
        ["home.run.text"] = ("Omni sieht sich die Dateien an …", "Omni is looking at the files …"),
        ["home.run.open"] = ("Zur Prüfung", "Go to the scan"),
        ["home.alert.title"] = ("{0} Funde – bitte ansehen", "{0} detections – please review"),
        ["home.alert.title.one"] = ("1 Fund – bitte ansehen", "1 detection – please review"),
        ["home.alert.text"] = ("Ihr Virenschutz meldet {0} Dateien als schädlich. Öffnen Sie sie nicht – ich zeige Ihnen, wo sie liegen.", "Your antivirus reports {0} files as malicious. Do not open them – I will show you where they are."),
        ["home.alert.text.one"] = ("Ihr Virenschutz meldet 1 Datei als schädlich. Öffnen Sie sie nicht – ich zeige Ihnen, wo sie liegt.", "Your antivirus reports 1 file as malicious. Do not open it – I will show you where it is."),
        ["home.warn.title"] = ("{0} Verdachtsfälle – bitte ansehen", "{0} suspicious files – please review"),
        ["home.warn.title.one"] = ("1 Verdachtsfall – bitte ansehen", "1 suspicious file – please review"),
        ["home.warn.text"] = ("{0} Dateien zeigen Merkmale, die typisch für Angriffe sind. Ein Beweis für Schadsoftware ist das nicht.", "{0} files show traits typical of attacks. That is no proof of malware."),
        ["home.warn.text.one"] = ("1 Datei zeigt Merkmale, die typisch für Angriffe sind. Ein Beweis für Schadsoftware ist das nicht.", "1 file shows traits typical of attacks. That is no proof of malware."),
        ["home.problem.title"] = ("Ihr Schutz braucht Aufmerksamkeit", "Your protection needs attention"),
        ["home.problem.show"] = ("Ansehen", "Review"),
        ["home.none.title"] = ("Noch nicht geprüft", "Not scanned yet"),
        ["home.none.text"] = ("Starten Sie die Schnellprüfung. Ich sehe mir Downloads, Desktop, Zwischendateien und Autostarts an – nur lesend, ohne etwas zu verändern.", "Start the quick scan. I will look at downloads, desktop, temporary files and autostarts – read only, changing nothing."),
        ["home.noav.title"] = ("Ohne Virenschutz geprüft", "Scanned without an antivirus"),
        ["home.noav.text"] = ("Kein Virenschutz war über AMSI erreichbar. Dateien wurden nur auf Merkmale geprüft, nicht auf bekannte Schadsoftware.", "No antivirus was reachable through AMSI. Files were checked only for traits, not for known malware."),
        ["home.ok.title"] = ("Keine Bedrohung gefunden", "No threat found"),
        ["home.ok.text.one"] = ("In der einen vollständig geprüften Datei der letzten Prüfung ({1}) meldet Ihr Virenschutz nichts.", "Your antivirus reports nothing in the one fully checked file of the last scan ({1})."),
        ["home.ok.text"] = ("In den {0} vollständig geprüften Dateien der letzten Prüfung ({1}) meldet Ihr Virenschutz nichts.", "Your antivirus reports nothing in the {0} fully checked files of the last scan ({1})."),
        ["home.ok.hints"] = ("{0} Hinweise zum Ansehen.", "{0} notices to look at."),
        ["home.ok.hints.one"] = ("1 Hinweis zum Ansehen.", "1 notice to look at."),

        // Start screen
        ["home.quick"] = ("Schnellprüfung", "Quick scan"),
        ["home.newQuick"] = ("Neue Schnellprüfung", "New quick scan"),
        ["home.choose"] = ("Ordner prüfen …", "Scan folder …"),
        ["home.showFindings"] = ("Funde ansehen", "Review detections"),
        ["home.tile.av"] = ("Virenschutz", "Antivirus"),
        ["home.tile.scan"] = ("Letzte Prüfung", "Last scan"),
        ["home.tile.quarantine"] = ("Quarantäne", "Quarantine"),
        ["home.tile.windows"] = ("Windows", "Windows"),
        ["home.tile.never"] = ("Noch nie", "Never"),
        ["home.tile.neverSub"] = ("Jetzt nachholen", "Run one now"),
        ["home.tile.qValue"] = ("{0} Dateien", "{0} files"),
        ["home.tile.qValue.one"] = ("1 Datei", "1 file"),
        ["home.tile.qSub"] = ("verschlüsselt abgelegt", "stored encrypted"),
        ["home.tips"] = ("Omni meint", "Omni says"),
        ["home.tip.old"] = ("Die letzte Prüfung ist {0} Tage her. Eine Schnellprüfung dauert meist nur Minuten.", "The last scan was {0} days ago. A quick scan usually takes only minutes."),
        ["home.tip.none"] = ("Alles, was Windows über Virenschutz, Firewall und Updates meldet, ist in Ordnung.", "Everything Windows reports about antivirus, firewall and updates is fine."),
        ["home.drop"] = ("Dateien, Ordner oder gespeicherte E-Mails einfach auf das Fenster ziehen – ich prüfe sie samt Anhängen.", "Simply drag files, folders or saved emails onto the window – I check them including attachments."),

        // Scan page
        ["scan.queued"] = ("Wird nach der laufenden Prüfung geprüft.", "Will be checked after the current scan."),
        ["scan.p.quick"] = ("Schnellprüfung", "Quick scan"),
        ["scan.p.quickHint"] = ("Downloads, Desktop, Outlook-Anhänge, Zwischendateien und Autostarts", "Downloads, desktop, Outlook attachments, temporary files and autostarts"),
        ["scan.p.custom"] = ("Ordner oder Dateien", "Folders or files"),
        ["scan.p.customHint"] = ("Eigene Auswahl – auch per Ziehen auf das Fenster", "Your own choice – also by dragging onto the window"),
        ["scan.p.removable"] = ("Wechseldatenträger", "Removable drives"),
        ["scan.p.removableHint"] = ("Alle eingesteckten USB-Sticks und Speicherkarten", "All plugged-in USB sticks and memory cards"),
        ["scan.p.full"] = ("Ganzer Rechner", "Entire computer"),
        ["scan.p.fullHint"] = ("Alle Laufwerke im Rechner – kann länger als eine Stunde dauern", "All drives in the computer – can take more than an hour"),
        ["scan.p.never"] = ("Noch nie geprüft", "Never scanned"),
        ["scan.p.last"] = ("Zuletzt {0} · {1} · {2}", "Last {0} · {1} · {2}"),
        ["scan.p.minutes"] = ("{0} Min. {1} Sek.", "{0} min {1} s"),
        ["scan.p.seconds"] = ("{0} Sek.", "{0} s"),
        ["scan.p.minutesOnly"] = ("{0} Min.", "{0} min"),
        ["scan.p.noRemovable"] = ("Kein Wechseldatenträger eingesteckt", "No removable drive plugged in"),
        ["scan.p.folder"] = ("Ordner …", "Folder …"),
        ["scan.p.files"] = ("Dateien …", "Files …"),
        ["scan.now"] = ("Jetzt prüfen", "Scan now"),
        ["scan.allFiles"] = ("Auch Bilder, Musik, Videos und Text prüfen (langsamer)", "Also check pictures, music, videos and text (slower)"),
        ["scan.readingAutostarts"] = ("Autostarts werden gelesen …", "Reading autostarts …"),

        ["res.detected"] = ("{0} Funde", "{0} detections"),
        ["res.detected.one"] = ("1 Fund", "1 detection"),
        ["res.suspicious"] = ("{0} Verdachtsfälle", "{0} suspicious"),
        ["res.suspicious.one"] = ("1 Verdachtsfall", "1 suspicious"),
        ["res.clean"] = ("ohne Fund", "no detection"),
        ["res.cancelled"] = ("abgebrochen", "cancelled"),

        // Tools hub
        ["common.back"] = ("Werkzeuge", "Tools"),
        ["common.details"] = ("Einzelheiten", "Details"),
        ["tools.title"] = ("Werkzeuge", "Tools"),
        ["tools.notRun"] = ("Noch nicht geprüft", "Not checked yet"),
        ["tools.subtitle"] = ("Mehr sehen als die Prüfung zeigt: was mit Windows startet, was im Browser steckt, wie Windows geschützt ist.", "See more than the scan shows: what starts with Windows, what sits in the browser, how Windows is protected."),
        ["tools.autostarts"] = ("Autostarts", "Autostarts"),
        ["tools.autostartsHint"] = ("Programme, Dienste und Aufgaben, die mit Windows starten", "Programs, services and tasks starting with Windows"),
        ["tools.browser"] = ("Browser-Erweiterungen", "Browser extensions"),
        ["tools.browserHint"] = ("Erweiterungen von Chrome, Edge und Firefox mit Herkunft und Rechten", "Extensions of Chrome, Edge and Firefox with source and permissions"),
        ["tools.browserSettings"] = ("Browser-Einstellungen", "Browser settings"),
        ["tools.browserSettingsHint"] = ("Startseite, Suchmaschine, Benachrichtigungen, Richtlinien", "Start page, search engine, notifications, policies"),
        ["tools.downloads"] = ("Downloads", "Downloads"),
        ["tools.downloadsHint"] = ("Was aus dem Internet kam – mit Herkunft und Warnungen des Browsers", "What came from the internet – with origin and browser warnings"),
        ["tools.state"] = ("Sicherheitszustand", "Security state"),
        ["tools.stateHint"] = ("Virenschutz, Firewall, Windows-Fassung, Updates", "Antivirus, firewall, Windows version, updates"),
        ["tools.software"] = ("Installierte Programme", "Installed programs"),
        ["tools.softwareHint"] = ("Alle Programme laut Windows, mit Version und Herausgeber", "All programs according to Windows, with version and publisher"),

        // Navigation
        ["nav.overview"] = ("Übersicht", "Overview"),
        ["nav.scan"] = ("Prüfen", "Scan"),
        ["nav.quarantine"] = ("Quarantäne", "Quarantine"),
        ["nav.browser"] = ("Browser und Downloads", "Browsers and downloads"),
        ["nav.system"] = ("Autostarts und System", "Autostarts and system"),
        ["nav.reports"] = ("Berichte", "Reports"),
        ["nav.settings"] = ("Einstellungen", "Settings"),
        ["nav.footer"] = ("Kostenlos von BribeRio", "Free from BribeRio"),
        ["nav.mode"] = ("Prüft auf Anfrage", "Scans on request"),

        // Overview
        ["ov.title"] = ("Übersicht", "Overview"),
        ["ov.subtitle"] = ("Guard prüft auf Anfrage und ergänzt Ihren Virenschutz. Er ersetzt ihn nicht und läuft nicht im Hintergrund.", "Guard scans on request and complements your antivirus. It does not replace it and does not run in the background."),
        ["ov.quick"] = ("Schnellprüfung", "Quick scan"),
        ["ov.file"] = ("Datei prüfen …", "Scan file …"),
        ["ov.folder"] = ("Ordner prüfen …", "Scan folder …"),
        ["ov.openReport"] = ("Letzten Bericht öffnen", "Open last report"),
        ["ov.noScan"] = ("Noch keine Prüfung", "No scan yet"),
        ["ov.noScanHint"] = ("Die Schnellprüfung sieht sich Downloads, Desktop, Zwischendateien, Autostart-Ordner und die Programme der Autostarts an.", "The quick scan looks at downloads, desktop, temporary files, startup folders and the programs of the autostarts."),
        ["ov.lastScan"] = ("Letzte Prüfung", "Last scan"),
        ["ov.openFindings"] = ("Offene Funde", "Open detections"),
        ["ov.openFindingsNone"] = ("Keine offenen Funde aus der letzten Prüfung", "No open detections from the last scan"),
        ["ov.openFindingsSome"] = ("{0} offen aus der letzten Prüfung", "{0} open from the last scan"),
        ["ov.state"] = ("Sicherheitszustand", "Security state"),
        ["ov.stateHint"] = ("Was Windows meldet. Nur gelesen, nichts verändert.", "What Windows reports. Only read, nothing changed."),
        ["ov.gaps"] = ("Was gerade nicht geprüft werden kann", "What cannot be checked right now"),
        ["ov.gap.admin"] = ("Ohne Administratorrechte sind einige Dienste, Aufgaben und WMI-Einträge nicht lesbar.", "Without administrator rights some services, tasks and WMI entries cannot be read."),
        ["ov.gap.amsi"] = ("Kein Virenschutz bietet AMSI an: Dateien werden nur auf Merkmale geprüft, nicht auf bekannte Schadsoftware.", "No antivirus offers AMSI: files are checked only for traits, not for known malware."),
        ["ov.gap.never"] = ("Guard überwacht nicht dauerhaft, prüft keine Speicherinhalte, keine Firmware und keine Konten in der Cloud.", "Guard does not monitor continuously and checks no memory, no firmware and no cloud accounts."),
        ["ov.restartAdmin"] = ("Als Administrator neu starten", "Restart as administrator"),
        ["ov.counts.detected"] = ("Funde", "Detections"),
        ["ov.counts.detected.one"] = ("Fund", "Detection"),
        ["ov.counts.suspicious"] = ("Verdacht", "Suspicious"),
        ["ov.counts.hints"] = ("Hinweise", "Notices"),
        ["ov.counts.hints.one"] = ("Hinweis", "Notice"),
        ["ov.counts.unchecked"] = ("Ungeprüft", "Not checked"),
        ["ov.counts.clean"] = ("Ohne Befund", "No finding"),

        // Scanning
        ["scan.title"] = ("Prüfen", "Scan"),
        ["scan.subtitle"] = ("Guard liest Dateien nur. Er führt nichts aus, verändert nichts und überträgt nichts.", "Guard only reads files. It runs nothing, changes nothing and transmits nothing."),
        ["scan.what"] = ("Was soll geprüft werden?", "What should be scanned?"),
        ["scan.quick"] = ("Schnellprüfung", "Quick scan"),
        ["scan.quickHint"] = ("Downloads, Desktop, Zwischendateien, Autostart-Ordner und Programme der Autostarts.", "Downloads, desktop, temporary files, startup folders and programs of the autostarts."),
        ["scan.custom"] = ("Ordner, Dateien oder Laufwerke", "Folders, files or drives"),
        ["scan.customHint"] = ("Eigene Auswahl, auch USB-Sticks. Dateien und Ordner lassen sich auch auf das Fenster ziehen.", "Your own choice, including USB sticks. Files and folders can also be dragged onto the window."),
        ["scan.addFolder"] = ("Ordner hinzufügen …", "Add folder …"),
        ["scan.addFiles"] = ("Dateien hinzufügen …", "Add files …"),
        ["scan.drives"] = ("Laufwerke", "Drives"),
        ["scan.chosen"] = ("Ausgewählt", "Selected"),
        ["scan.nothingChosen"] = ("Noch nichts ausgewählt.", "Nothing selected yet."),
        ["scan.remove"] = ("Entfernen", "Remove"),
        ["scan.scope"] = ("Prüfumfang", "Scope"),
        ["scan.scopeRisk"] = ("Risikoformate (empfohlen)", "Risk formats (recommended)"),
        ["scan.scopeRiskHint"] = ("Programme, Skripte, Office, PDF, Archive, Verknüpfungen und Unbekanntes. Bilder, Musik, Videos und Text: nur der Name.", "Programs, scripts, Office, PDF, archives, shortcuts and unknown files. Pictures, music, videos and text: only the name."),
        ["scan.scopeAll"] = ("Alle Dateien", "All files"),
        ["scan.scopeAllHint"] = ("Auch Medien und Text gehen an den Virenschutz. Dauert länger.", "Media and text go to the antivirus too. Takes longer."),
        ["scan.gentle"] = ("Rechner schonen (niedrige Priorität)", "Go easy on the computer (low priority)"),
        ["scan.provider"] = ("Inhalte prüft: {0} (über AMSI)", "Content is checked by: {0} (through AMSI)"),
        ["scan.noProvider"] = ("Kein Virenschutz über AMSI erreichbar – Guard prüft nur Merkmale, nichts gilt als „ohne Befund“.", "No antivirus reachable through AMSI – Guard checks only traits, nothing counts as “no finding”."),
        ["scan.start"] = ("Prüfung starten", "Start scan"),
        ["scan.counting"] = ("Umfang wird ermittelt … {0} Dateien", "Determining scope … {0} files"),
        ["scan.progress"] = ("Datei {0} von {1} · {2} von {3}", "File {0} of {1} · {2} of {3}"),
        ["scan.pause"] = ("Anhalten", "Pause"),
        ["scan.resume"] = ("Fortsetzen", "Resume"),
        ["scan.cancel"] = ("Abbrechen", "Cancel"),
        ["scan.paused"] = ("Angehalten", "Paused"),
        ["scan.running"] = ("Prüfung läuft", "Scan running"),
        ["scan.done"] = ("Prüfung abgeschlossen", "Scan finished"),
        ["scan.cancelled"] = ("Prüfung abgebrochen", "Scan cancelled"),
        ["scan.new"] = ("Neue Prüfung", "New scan"),
        ["scan.filter.all"] = ("Alle mit Befund", "All with results"),
        ["scan.filter.detected"] = ("Funde", "Detections"),
        ["scan.filter.suspicious"] = ("Verdacht", "Suspicious"),
        ["scan.filter.hints"] = ("Hinweise", "Notices"),
        ["scan.filter.unchecked"] = ("Ungeprüft", "Not checked"),
        ["scan.col.name"] = ("Name", "Name"),
        ["scan.col.result"] = ("Ergebnis", "Result"),
        ["scan.col.reason"] = ("Grund", "Reason"),
        ["scan.col.where"] = ("Ort", "Location"),
        ["scan.col.size"] = ("Größe", "Size"),
        ["scan.empty"] = ("In dieser Auswahl gibt es nichts zu zeigen.", "There is nothing to show in this selection."),
        ["scan.selectHint"] = ("Links ein Objekt wählen, um Belege und Empfehlung zu sehen.", "Choose an object on the left to see evidence and advice."),
        ["scan.toQuarantine"] = ("In die Quarantäne", "Move to quarantine"),
        ["scan.archiveToQuarantine"] = ("Ganze Datei in die Quarantäne", "Move the whole file to quarantine"),
        ["scan.report"] = ("Bericht öffnen", "Open report"),
        ["scan.export"] = ("Exportieren …", "Export …"),
        ["scan.limits"] = ("Was nicht geprüft wurde", "What was not checked"),
        ["scan.notReached"] = ("{0} Dateien wurden wegen des Abbruchs nicht mehr geprüft.", "{0} files were not scanned because of the cancellation."),

        // Finding detail fields
        ["fd.kind"] = ("Art", "Kind"),
        ["fd.sha"] = ("SHA-256", "SHA-256"),
        ["fd.origin"] = ("Herkunft", "Origin"),
        ["fd.signature"] = ("Signatur", "Signature"),
        ["fd.provider"] = ("Virenschutz", "Antivirus"),
        ["fd.providerChecked"] = ("Inhalt geprüft", "content checked"),
        ["fd.providerNot"] = ("Inhalt nicht geprüft", "content not checked"),
        ["fd.inner"] = ("Innerer Pfad", "Inner path"),
        ["fd.decrypted"] = ("Verschlüsselt", "Encrypted"),
        ["fd.decryptedValue"] = ("mit dem Kennwort aus der Mail geöffnet", "opened with the password from the email"),
        ["fd.unchecked"] = ("Nicht geprüft", "Not checked"),
        ["fd.observed"] = ("Beobachtet", "Observed"),
        ["fd.notProven"] = ("Nicht belegt", "Not established"),
        ["fd.advice"] = ("Empfehlung", "Advice"),
        ["fd.rule"] = ("Regel {0}, Fassung {1} · Schweregrad {2} · Sicherheit {3}", "Rule {0}, version {1} · severity {2} · confidence {3}"),
        ["fd.containsFindings"] = ("Im Inhalt dieser Datei liegt ein Befund – siehe die Einträge mit „›“.", "A result lies inside this file – see the entries with “›”."),

        // Quarantine
        ["q.title"] = ("Quarantäne", "Quarantine"),
        ["q.subtitle"] = ("Verschlüsselt abgelegt und nicht ausführbar. Zurücklegen prüft die Datei vorher erneut und überschreibt nie eine vorhandene.", "Stored encrypted and not executable. Restoring checks the file again first and never overwrites an existing one."),
        ["q.empty"] = ("Die Quarantäne ist leer.", "The quarantine is empty."),
        ["q.col.name"] = ("Name", "Name"),
        ["q.col.from"] = ("Ursprünglicher Ort", "Original location"),
        ["q.col.reason"] = ("Grund", "Reason"),
        ["q.col.date"] = ("Seit", "Since"),
        ["q.col.state"] = ("Zustand", "State"),
        ["q.state.Isolated"] = ("Isoliert", "Isolated"),
        ["q.state.Restored"] = ("Zurückgelegt", "Restored"),
        ["q.state.Deleted"] = ("Endgültig gelöscht", "Deleted for good"),
        ["q.restore"] = ("Zurücklegen …", "Restore …"),
        ["q.delete"] = ("Endgültig löschen …", "Delete for good …"),
        ["q.forget"] = ("Aus dem Verlauf entfernen", "Remove from history"),
        ["q.confirmMove"] = ("„{0}“ in die Quarantäne verschieben? Die Datei wird am Ursprungsort entfernt und verschlüsselt abgelegt. Sie lässt sich zurücklegen.", "Move “{0}” to quarantine? The file is removed from its location and stored encrypted. It can be restored."),
        ["q.confirmMoveArchive"] = ("Der Befund liegt in einem Archiv. Das ganze Archiv „{0}“ in die Quarantäne verschieben?", "The result lies inside an archive. Move the whole archive “{0}” to quarantine?"),
        ["q.confirmProgramFiles"] = (" Die Datei liegt im Programmordner – ein installiertes Programm kann danach nicht mehr starten.", " The file lies in the program folder – an installed program may no longer start afterwards."),
        ["q.confirmRestore"] = ("„{0}“ zurücklegen? Guard lässt die Datei vorher vom Virenschutz prüfen.", "Restore “{0}”? Guard has the antivirus check the file first."),
        ["q.confirmRestoreForce"] = ("Ihr Virenschutz meldet „{0}“ weiterhin als schädlich. Trotzdem zurücklegen?", "Your antivirus still reports “{0}” as malicious. Restore anyway?"),
        ["q.confirmDelete"] = ("„{0}“ endgültig löschen? Das lässt sich nicht rückgängig machen. Der Eintrag im Verlauf bleibt.", "Delete “{0}” for good? This cannot be undone. The history entry remains."),
        ["q.moved"] = ("In die Quarantäne verschoben: {0}", "Moved to quarantine: {0}"),
        ["q.restored"] = ("Zurückgelegt nach {0}", "Restored to {0}"),
        ["q.deleted"] = ("Endgültig gelöscht.", "Deleted for good."),
        ["q.failed"] = ("Nicht ausgeführt: {0}", "Not done: {0}"),
        // Admission reasons
        ["q.code.SYSTEM_FOLDER"] = ("Dateien im Windows-Ordner verschiebt Guard nicht.", "Guard does not move files in the Windows folder."),
        ["q.code.DRIVER"] = ("Treiber verschiebt Guard nicht.", "Guard does not move drivers."),
        ["q.code.VANISHED"] = ("Die Datei ist nicht mehr da.", "The file is no longer there."),
        ["q.code.REPARSE_POINT"] = ("Verknüpfungen auf andere Orte verschiebt Guard nicht.", "Guard does not move links to other locations."),
        ["q.code.TOO_LARGE"] = ("Die Datei ist größer als 512 MB.", "The file is larger than 512 MB."),
        ["q.code.CHANGED_SINCE_SCAN"] = ("Die Datei hat sich seit der Prüfung geändert. Bitte erneut prüfen.", "The file changed since the scan. Please scan again."),
        ["q.code.LOCKED"] = ("Ein anderes Programm nutzt die Datei gerade.", "Another program is using the file."),
        ["q.code.ACCESS_DENIED"] = ("Kein Zugriff. Eventuell als Administrator neu starten.", "No access. Perhaps restart as administrator."),
        ["q.code.DELETE_FAILED"] = ("Die Datei ließ sich am Ursprungsort nicht entfernen; die Ablage wurde zurückgenommen.", "The file could not be removed at its location; the copy was withdrawn."),
        ["q.code.VERIFY_FAILED"] = ("Die Ablage ließ sich nicht bestätigen; nichts wurde verändert.", "The copy could not be verified; nothing was changed."),
        ["q.code.DAMAGED"] = ("Die Ablage ist beschädigt und wird nicht zurückgelegt.", "The stored copy is damaged and is not restored."),
        ["q.code.NOT_ISOLATED"] = ("Das Objekt liegt nicht mehr in der Quarantäne.", "The object is no longer in quarantine."),
        ["q.code.STILL_ISOLATED"] = ("Zuerst zurücklegen oder endgültig löschen.", "Restore or delete it for good first."),
        ["q.code.IO_ERROR"] = ("Lese- oder Schreibfehler.", "Read or write error."),
        ["q.code.NOT_FOUND"] = ("Der Eintrag ist nicht mehr da.", "The entry is no longer there."),
        ["q.code.NOT_SUPPORTED"] = ("Dieser Eintrag lässt sich hier nicht umschalten.", "This entry cannot be switched here."),

        // Browser-downloads and extensions
        ["br.title"] = ("Browser und Downloads", "Browsers and downloads"),
        ["br.subtitle"] = ("Erweiterungen, Einstellungen und Downloads von Chrome, Edge und Firefox – nur lokal gelesen, nur für die gewählten Profile.", "Extensions, settings and downloads of Chrome, Edge and Firefox – read only locally, only for the chosen profiles."),
        ["br.profiles"] = ("Profile", "Profiles"),
        ["br.noProfiles"] = ("Kein Profil von Chrome, Edge oder Firefox gefunden.", "No profile of Chrome, Edge or Firefox found."),
        ["br.history"] = ("Download-Verlauf der letzten", "Download history of the last"),
        ["br.days"] = ("{0} Tage", "{0} days"),
        ["br.daysUnit"] = ("Tage", "days"),
        ["br.privacy"] = ("Guard liest keine Kennwörter, keine Cookies und keinen sonstigen Verlauf. Die Datenbanken werden als Kopie gelesen; der Browser darf offen bleiben.", "Guard reads no passwords, no cookies and no other history. The databases are read as a copy; the browser may stay open."),
        ["br.check"] = ("Browser prüfen", "Check browsers"),
        ["br.tab.extensions"] = ("Erweiterungen", "Extensions"),
        ["br.tab.settings"] = ("Einstellungen", "Settings"),
        ["br.tab.downloads"] = ("Downloads", "Downloads"),
        ["br.col.name"] = ("Name", "Name"),
        ["br.col.profile"] = ("Profil", "Profile"),
        ["br.col.source"] = ("Herkunft", "Source"),
        ["br.col.rights"] = ("Rechte", "Permissions"),
        ["br.col.state"] = ("Zustand", "State"),
        ["br.col.value"] = ("Wert", "Value"),
        ["br.col.date"] = ("Datum", "Date"),
        ["br.col.from"] = ("Von", "From"),
        ["br.col.file"] = ("Datei", "File"),
        ["br.src.Store"] = ("Store", "Store"),
        ["br.src.Policy"] = ("Richtlinie", "Policy"),
        ["br.src.Unpacked"] = ("Aus Ordner geladen", "Loaded from folder"),
        ["br.src.ByProgram"] = ("Von Programm installiert", "Installed by a program"),
        ["br.src.Other"] = ("Andere Quelle", "Other source"),
        ["br.enabled"] = ("Aktiv", "Active"),
        ["br.disabled"] = ("Deaktiviert", "Disabled"),
        ["br.exists"] = ("Vorhanden", "Present"),
        ["br.missing"] = ("Nicht mehr da", "Gone"),
        ["br.folder"] = ("Download-Ordner", "Download folder"),
        ["br.scanDownloads"] = ("Vorhandene Downloads prüfen", "Scan existing downloads"),
        ["br.notRun"] = ("Noch nicht geprüft. Profile wählen und „Browser prüfen“.", "Not checked yet. Choose profiles and “Check browsers”."),
        ["br.nothing"] = ("Nichts gefunden.", "Nothing found."),

        // Autostarts and system
        ["sys.title"] = ("Autostarts und System", "Autostarts and system"),
        ["sys.subtitle"] = ("Was mit Windows startet, wie Windows geschützt ist und welche Programme installiert sind.", "What starts with Windows, how Windows is protected and which programs are installed."),
        ["sys.tab.autostarts"] = ("Autostarts", "Autostarts"),
        ["sys.tab.state"] = ("Sicherheitszustand", "Security state"),
        ["sys.tab.software"] = ("Software", "Software"),
        ["sys.hideMicrosoft"] = ("Von Microsoft signierte ausblenden", "Hide entries signed by Microsoft"),
        ["sys.onlyFindings"] = ("Nur mit Befund", "Only with results"),
        ["sys.baseline"] = ("Als Referenz merken", "Remember as reference"),
        ["sys.baselineFrom"] = ("Referenz vom {0}: {1} neu, {2} geändert, {3} entfernt", "Reference of {0}: {1} new, {2} changed, {3} removed"),
        ["sys.baselineNone"] = ("Noch keine Referenz. Merken Sie den heutigen Stand, um später Neues zu sehen.", "No reference yet. Remember today's state to see new entries later."),
        ["sys.baselineSaved"] = ("Der aktuelle Stand ist als Referenz gemerkt.", "The current state is remembered as reference."),
        ["sys.col.name"] = ("Name", "Name"),
        ["sys.col.source"] = ("Art", "Type"),
        ["sys.col.command"] = ("Befehl", "Command"),
        ["sys.col.publisher"] = ("Herausgeber", "Publisher"),
        ["sys.col.state"] = ("Zustand", "State"),
        ["sys.new"] = ("Neu", "New"),
        ["sys.changed"] = ("Geändert", "Changed"),
        ["sys.disable"] = ("Deaktivieren", "Disable"),
        ["sys.enable"] = ("Aktivieren", "Enable"),
        ["sys.toggleHint"] = ("Wie im Task-Manager: umkehrbar, nichts wird gelöscht.", "As in Task Manager: reversible, nothing is deleted."),
        ["sys.scanFile"] = ("Datei prüfen", "Scan file"),
        ["sys.gaps"] = ("Nicht lesbar ohne Administratorrechte: {0}", "Not readable without administrator rights: {0}"),
        ["sys.src.RegistryRun"] = ("Registrierung (Run)", "Registry (Run)"),
        ["sys.src.RegistryRunOnce"] = ("Registrierung (RunOnce)", "Registry (RunOnce)"),
        ["sys.src.PolicyRun"] = ("Richtlinie (Run)", "Policy (Run)"),
        ["sys.src.StartupFolder"] = ("Autostart-Ordner", "Startup folder"),
        ["sys.src.Service"] = ("Dienst", "Service"),
        ["sys.src.ScheduledTask"] = ("Geplante Aufgabe", "Scheduled task"),
        ["sys.src.Winlogon"] = ("Anmeldung (Winlogon)", "Sign-in (Winlogon)"),
        ["sys.src.Ifeo"] = ("Umleitung (IFEO)", "Redirect (IFEO)"),
        ["sys.src.AppInit"] = ("AppInit", "AppInit"),
        ["sys.src.WmiConsumer"] = ("WMI-Ereignis", "WMI event"),
        ["sys.allUsers"] = ("Alle Benutzer", "All users"),
        ["sys.thisUser"] = ("Dieses Konto", "This account"),
        ["sys.unsigned"] = ("nicht signiert", "not signed"),
        ["sys.software.search"] = ("Suchen …", "Search …"),
        ["sys.software.hint"] = ("Stufe 1 listet nur. Ein Abgleich mit bekannten Schwachstellen folgt in einer späteren Fassung.", "Stage 1 only lists. A check against known vulnerabilities follows in a later version."),
        ["sys.col.version"] = ("Version", "Version"),
        ["sys.col.installed"] = ("Installiert", "Installed"),
        ["sys.source"] = ("Quelle: {0}", "Source: {0}"),

        // Reports
        ["rep.title"] = ("Berichte", "Reports"),
        ["rep.subtitle"] = ("Jede Prüfung legt einen Bericht auf diesem Rechner ab. Zum Weitergeben vorher schwärzen.", "Every scan stores a report on this computer. Redact it before passing it on."),
        ["rep.empty"] = ("Noch keine Berichte.", "No reports yet."),
        ["rep.col.date"] = ("Datum", "Date"),
        ["rep.col.mode"] = ("Art", "Type"),
        ["rep.col.result"] = ("Ergebnis", "Result"),
        ["rep.col.files"] = ("Dateien", "Files"),
        ["rep.mode.Quick"] = ("Schnellprüfung", "Quick scan"),
        ["rep.mode.Custom"] = ("Auswahl", "Selection"),
        ["rep.mode.Files"] = ("Dateien", "Files"),
        ["rep.mode.Removable"] = ("Wechseldatenträger", "Removable drives"),
        ["rep.mode.Full"] = ("Ganzer Rechner", "Entire computer"),
        ["rep.open"] = ("Als Seite öffnen", "Open as page"),
        ["rep.saveAs"] = ("Speichern als", "Save as"),
        ["rep.exportHtml"] = ("HTML speichern …", "Save HTML …"),
        ["rep.exportJson"] = ("JSON speichern …", "Save JSON …"),
        ["rep.exportCsv"] = ("CSV speichern …", "Save CSV …"),
        ["rep.delete"] = ("Bericht löschen", "Delete report"),
        ["rep.confirmDelete"] = ("Diesen Bericht löschen? Funde in der Quarantäne bleiben davon unberührt.", "Delete this report? Items in quarantine are not affected."),
        ["rep.redact"] = ("Vor dem Speichern schwärzen", "Redact before saving"),
        ["rep.redactPaths"] = ("Benutzerordner und -name", "User folder and name"),
        ["rep.redactUrls"] = ("Parameter in Adressen", "Parameters in addresses"),
        ["rep.redactComputer"] = ("Rechnername", "Computer name"),
        ["rep.preview"] = ("Vorschau", "Preview"),
        ["rep.saved"] = ("Gespeichert: {0}", "Saved: {0}"),

        // Settings
        ["set.title"] = ("Einstellungen und Hilfe", "Settings and help"),
        ["set.language"] = ("Sprache", "Language"),
        ["set.theme"] = ("Erscheinungsbild", "Appearance"),
        ["set.scope"] = ("Prüfumfang", "Scope"),
        ["set.limit"] = ("Inhaltsprüfung bis", "Content check up to"),
        ["set.depth"] = ("Archive öffnen bis Ebene", "Open archives down to level"),
        ["set.gentle"] = ("Rechner schonen (niedrige Priorität)", "Go easy on the computer (low priority)"),
        ["set.data"] = ("Datenordner", "Data folder"),
        ["set.openData"] = ("Ordner öffnen", "Open folder"),
        ["set.what"] = ("Was Guard prüft – und was nicht", "What Guard checks – and what not"),
        ["set.updates"] = ("Updates", "Updates"),
        ["set.updatesText"] = ("Diese Fassung sucht nicht selbst nach Updates. Künftige Fassungen kommen signiert über den BribeRio-Installer.", "This version does not look for updates itself. Future versions arrive signed through the BribeRio installer."),
        ["set.version"] = ("Fassung {0} · Regeln {1}", "Version {0} · rules {1}"),
        ["set.report"] = ("Fehlalarm oder Sicherheitslücke melden: reports.example", "Report a false positive or a vulnerability: reports.example"),

        // About
        ["about.tagline"] = ("Kostenloser Sicherheitscheck für Windows. Ohne Konto, vollständig auf Ihrem Rechner.", "Free security check for Windows. No account, entirely on your computer."),
        ["about.offline"] = ("Guard überträgt keine Daten. Den Inhalt von Dateien prüft Ihr Virenschutz über AMSI; dessen eigene Einstellungen (etwa Cloud-Schutz) gelten dabei.", "Guard transmits no data. Your antivirus checks file content through AMSI; its own settings (such as cloud protection) apply."),
        ["about.mascot"] = ("Omni ist das Maskottchen von Guard und erklärt Ergebnisse in einfachen Worten. Er ist kein KI-Dienst und schickt nichts weg.", "Omni is Guard's mascot and explains results in plain words. He is no AI service and sends nothing anywhere."),
        ["about.license"] = ("Kostenlos für private und gewerbliche Nutzung.", "Free for private and commercial use."),
        ["about.copyright"] = ("© 2026 BribeRio", "© 2026 BribeRio"),
        ["about.madeBy"] = ("Entwickelt von BribeRio", "Developed by BribeRio"),
        ["about.briberio"] = ("Software für Rechnungen, Warenwirtschaft und individuelle Geschäftsabläufe.", "Software for invoicing, inventory management and custom business workflows."),
        ["about.learnMore"] = ("BribeRio kennenlernen", "Discover BribeRio"),
        ["about.notices"] = ("Hinweise zu Drittanbietern", "Third-party notices"),

        // States
        ["state.Good"] = ("In Ordnung", "OK"),
        ["state.Attention"] = ("Achtung", "Attention"),
        ["state.Problem"] = ("Problem", "Problem"),
        ["state.Unknown"] = ("Unbekannt", "Unknown"),
        ["state.Info"] = ("Info", "Info"),

        // Errors
        ["err.unexpected"] = ("Ein unerwarteter Fehler ist aufgetreten ({0}). Guard läuft weiter.", "An unexpected error occurred ({0}). Guard keeps running."),
    };
}
