/*
 * Holds a fixed catalog of detection rules, each pairing an id, finding kind, severity, confidence
 * and data-source tag with German and English texts for title, reason, limits of proof and advice.
 * The rules live in the ordered list All, and a dictionary built from that list backs the id
 * lookups Get and TryGet. Two shared texts are declared before the list so that many rules can
 * reuse them. Everything is set up once by static field initializers, which C# runs in the order
 * the fields appear in the class, so the order of the field declarations is significant.
 */
using BribeRio.Guard.Core.Model;

namespace BribeRio.Guard.Core.Rules;

/// <summary>
/// Reference catalog of the built-in detection rules, with a lookup by id.
/// </summary>
public static class RuleCatalog
{
    /// <summary>Catalog version.</summary>
    public const int Version = 2;

    /// <summary>Looks a rule up by id; throws if the catalog does not define it.</summary>
    public static DetectionRule Get(string id) => ById[id];

    /// <summary>
    /// Non-throwing form of Get for ids that come from outside the catalog. On a miss it returns
    /// false and leaves rule as null, despite the non-nullable declaration; the null-forgiving
    /// operator only silences the compiler. Matching is ordinal and case-sensitive, so "GA-001" is
    /// found but "ga-001" returns false. Unlike Get, a missing id costs no exception here. Like
    /// Get, a null id still throws ArgumentNullException from the dictionary.
    /// </summary>
    public static bool TryGet(string id, out DetectionRule rule) => ById.TryGetValue(id, out rule!);

    // Standard explanation for every hint about pattern, name and metadata.
    private static readonly Text2 NoMalwareProof = new(
        "Dieses Merkmal allein beweist keine Schadsoftware. Ihr Virenschutz hat den Inhalt gesondert geprüft (siehe „Virenschutz“).",
        "This trait alone does not prove malware. Your antivirus checked the content separately (see “Antivirus”).");

    // Standard warning for content from unknown sources.
    private static readonly Text2 AdviceUnknownSender = new(
        "Öffnen Sie die Datei nur, wenn Sie Absender und Zweck kennen. Im Zweifel beim Absender auf einem anderen Weg nachfragen.",
        "Open the file only if you know the sender and the purpose. If in doubt, ask the sender through another channel.");

    /// <summary>
    /// Rules appear in the order they are written, not sorted by id, so GA-003 comes after the GZ
    /// entries and GP-004 after the GM entries. Callers that need one rule should use Get or TryGet
    /// rather than position. The initializer uses NoMalwareProof and AdviceUnknownSender, which is
    /// only valid because those fields are declared above this one. If they were moved below, they
    /// would still be null while this list is built, and those rules would get null texts. Several
    /// rules hold the very same shared Text2 instance rather than separate copies.
    /// </summary>
    public static readonly IReadOnlyList<DetectionRule> All =
    [
        // GA - antivirus warnings during reading
        new DetectionRule
        {
            // In each Text2 the German text comes first and the English text second, as in every
            // entry of this list. Only GA-001 and GA-003 use FindingKind.Malware, and only AU-008
            // and BR-007 use Severity.Info. Every other rule is a Hint or Suspicious. DataSource
            // is a plain string that this class never reads or parses; values such as "type+motw"
            // or "ooxml|ole" are stored exactly as written. Each Id must be unique across the
            // whole list, because the lookup dictionary below is keyed on it.
            Id = "GA-001", Kind = FindingKind.Malware, Severity = Severity.High, Confidence = Confidence.High, DataSource = "amsi",
            Title = new("Virenschutz meldet Schadsoftware", "Antivirus reports malware"),
            Why = new(
                "Der in Windows registrierte Virenschutz hat den Inhalt über die Schnittstelle AMSI geprüft und als schädlich gemeldet.",
                "The antivirus registered in Windows checked the content through the AMSI interface and reported it as malicious."),
            NotProven = new(
                "Ob die Datei je gestartet wurde, ist damit nicht belegt. AMSI nennt keinen Namen; Guard fragt ihn bei Microsoft Defender nach und zeigt ihn dann unter „Beobachtet“, sonst steht er im Schutzverlauf Ihres Virenschutzes.",
                "Whether the file was ever run is not established. AMSI gives no name; Guard asks Microsoft Defender for it and then shows it under “Observed”, otherwise it is in your antivirus protection history."),
            Advice = new(
                "Datei nicht öffnen. In die Quarantäne verschieben und den Schutzverlauf Ihres Virenschutzes ansehen. Wurde sie gestartet, Kennwörter von einem anderen, sauberen Gerät aus ändern.",
                "Do not open the file. Move it to quarantine and look at your antivirus protection history. If it was run, change passwords from another, clean device.") },
        new DetectionRule
        {
            Id = "GA-002", Kind = FindingKind.Hint, Severity = Severity.Medium, Confidence = Confidence.High, DataSource = "amsi",
            Title = new("Durch Richtlinie blockiert", "Blocked by policy"),
            Why = new(
                "Der Virenschutz meldet, dass eine Richtlinie Ihrer Verwaltung diesen Inhalt blockiert.",
                "The antivirus reports that a policy of your administration blocks this content."),
            NotProven = new("Das ist kein Urteil über Schadsoftware.", "This is not a verdict about malware."),
            Advice = new("Bei Fragen an die zuständige IT-Verwaltung wenden.", "Ask your IT administration if you have questions.") },

        // GN - names
        new DetectionRule
        {
            Id = "GN-001", Kind = FindingKind.Suspicious, Severity = Severity.High, Confidence = Confidence.Medium, DataSource = "name",
            Title = new("Getarnter Dateiname", "Disguised file name"),
            Why = new(
                "Der Name enthält ein unsichtbares Steuerzeichen, das die Leserichtung umkehrt. So erscheint etwa „rechnungexe.pdf“, obwohl die Datei auf .exe endet.",
                "The name contains an invisible control character that reverses the reading direction, so that e.g. “invoiceexe.pdf” is shown although the file ends in .exe."),
            NotProven = NoMalwareProof, Advice = AdviceUnknownSender },
        new DetectionRule
        {
            Id = "GN-002", Kind = FindingKind.Suspicious, Severity = Severity.Medium, Confidence = Confidence.Medium, DataSource = "name",
            Title = new("Doppelte Endung", "Double extension"),
            Why = new(
                "Der Name sieht nach einem Dokument aus, endet aber mit einer Endung, die ein Programm oder Skript startet.",
                "The name looks like a document but ends with an extension that starts a program or script."),
            NotProven = NoMalwareProof, Advice = AdviceUnknownSender },
        new DetectionRule
        {
            Id = "GN-003", Kind = FindingKind.Hint, Severity = Severity.Low, Confidence = Confidence.Medium, DataSource = "name",
            Title = new("Endung hinter Leerzeichen versteckt", "Extension hidden behind spaces"),
            Why = new(
                "Vor der Endung stehen viele Leerzeichen; im Explorer ist die echte Endung dadurch oft nicht zu sehen.",
                "Many spaces stand before the extension, so Explorer often does not show the real extension."),
            NotProven = NoMalwareProof, Advice = AdviceUnknownSender },
        new DetectionRule
        {
            Id = "GT-001", Kind = FindingKind.Suspicious, Severity = Severity.Medium, Confidence = Confidence.Medium, DataSource = "type",
            Title = new("Programm mit Dokument-Endung", "Program with a document extension"),
            Why = new(
                "Der Inhalt ist ein Windows-Programm, die Endung gibt aber ein Dokument oder Bild vor.",
                "The content is a Windows program, but the extension claims a document or picture."),
            NotProven = NoMalwareProof, Advice = new("Nicht umbenennen und nicht starten. Herkunft klären.", "Do not rename or run it. Find out where it came from.") },

        // GS - signatures
        new DetectionRule
        {
            Id = "GS-001", Kind = FindingKind.Suspicious, Severity = Severity.High, Confidence = Confidence.High, DataSource = "authenticode",
            Title = new("Signatur passt nicht zum Inhalt", "Signature does not match the content"),
            Why = new(
                "Die Datei trägt eine digitale Signatur, ihr Inhalt wurde aber nach dem Signieren verändert.",
                "The file carries a digital signature, but its content was changed after signing."),
            NotProven = new(
                "Auch Beschädigungen beim Herunterladen oder Kopieren führen dazu. Schadsoftware ist damit nicht belegt.",
                "Damage while downloading or copying causes this too. Malware is not established."),
            Advice = new("Die Datei nicht starten, sondern beim Hersteller neu herunterladen.", "Do not run the file; download it again from the vendor.") },
        new DetectionRule
        {
            Id = "GS-002", Kind = FindingKind.Hint, Severity = Severity.Medium, Confidence = Confidence.Medium, DataSource = "authenticode",
            Title = new("Signatur nicht vertrauenswürdig", "Signature not trusted"),
            Why = new(
                "Die Datei ist signiert, Windows vertraut der Signatur aber nicht (unbekannte Stelle, gesperrtes oder ungültiges Zertifikat).",
                "The file is signed, but Windows does not trust the signature (unknown authority, revoked or invalid certificate)."),
            NotProven = NoMalwareProof, Advice = new("Nur starten, wenn Sie Hersteller und Herkunft kennen.", "Run it only if you know the vendor and the source.") },
        new DetectionRule
        {
            Id = "GS-003", Kind = FindingKind.Hint, Severity = Severity.Medium, Confidence = Confidence.Low, DataSource = "authenticode+motw",
            Title = new("Unsigniertes Programm aus dem Internet", "Unsigned program from the internet"),
            Why = new(
                "Das Programm wurde aus dem Internet geladen und trägt keine gültige digitale Signatur.",
                "The program was downloaded from the internet and carries no valid digital signature."),
            NotProven = new(
                "Viele kleine, harmlose Programme sind nicht signiert. Schadsoftware ist damit nicht belegt.",
                "Many small, harmless programs are unsigned. Malware is not established."),
            Advice = new(
                "Nur starten, wenn Sie die Quelle kennen; Programme möglichst von der Seite des Herstellers laden.",
                "Run it only if you know the source; get programs from the vendor's own site where possible.") },

        // GW - loading context
        new DetectionRule
        {
            Id = "GW-001", Kind = FindingKind.Hint, Severity = Severity.Medium, Confidence = Confidence.Low, DataSource = "type+motw",
            Title = new("Skript aus dem Internet", "Script from the internet"),
            Why = new(
                "Ein Skript (etwa .js, .vbs, .ps1, .bat, .hta) wurde aus dem Internet geladen. Ein Doppelklick führt es direkt aus.",
                "A script (e.g. .js, .vbs, .ps1, .bat, .hta) was downloaded from the internet. A double click runs it directly."),
            NotProven = NoMalwareProof, Advice = new("Skripte aus Mails oder von fremden Seiten nicht starten.", "Do not run scripts from emails or unknown sites.") },
        new DetectionRule
        {
            Id = "GW-002", Kind = FindingKind.Hint, Severity = Severity.Low, Confidence = Confidence.Low, DataSource = "type+motw",
            Title = new("Abbilddatei aus dem Internet", "Disk image from the internet"),
            Why = new(
                "Eine Abbilddatei (ISO, IMG, VHD) aus dem Internet. Dateien darin verlieren beim Öffnen oft den Herkunftsvermerk und damit Schutzabfragen von Windows.",
                "A disk image (ISO, IMG, VHD) from the internet. Files inside often lose the origin mark when opened, and with it Windows protection prompts."),
            NotProven = NoMalwareProof, Advice = AdviceUnknownSender },

        // GO - Office documents
        new DetectionRule
        {
            Id = "GO-001", Kind = FindingKind.Hint, Severity = Severity.Low, Confidence = Confidence.High, DataSource = "ooxml|ole",
            Title = new("Dokument mit Makros", "Document with macros"),
            Why = new(
                "Das Dokument enthält VBA-Makros. Makros können beim Öffnen Programme starten, wenn sie zugelassen werden.",
                "The document contains VBA macros. Macros can start programs on opening if they are allowed."),
            NotProven = new(
                "Viele Firmenvorlagen nutzen Makros harmlos. Ob die Makros je liefen, ist nicht belegt.",
                "Many company templates use macros harmlessly. Whether the macros ever ran is not established."),
            Advice = new(
                "Makros nur bei bekannten Absendern zulassen. Rechnungen und Lieferscheine brauchen keine Makros.",
                "Allow macros only from known senders. Invoices and delivery notes need no macros.") },
        new DetectionRule
        {
            Id = "GO-002", Kind = FindingKind.Suspicious, Severity = Severity.High, Confidence = Confidence.Medium, DataSource = "vba",
            Title = new("Makro startet sich selbst und ruft Programme auf", "Macro starts itself and calls programs"),
            Why = new(
                "Ein Makro läuft beim Öffnen von selbst und enthält Aufrufe, mit denen Programme gestartet, Dateien geladen oder geschrieben werden.",
                "A macro runs by itself on opening and contains calls that start programs, download or write files."),
            NotProven = new(
                "Auch Firmenwerkzeuge machen das. Ob das Makro je lief, ist nicht belegt.",
                "Company tools do this too. Whether the macro ever ran is not established."),
            Advice = new(
                "Makros nicht zulassen. Bei unbekannten Absendern Datei löschen oder in die Quarantäne verschieben.",
                "Do not allow macros. For unknown senders, delete the file or move it to quarantine.") },
        new DetectionRule
        {
            Id = "GO-003", Kind = FindingKind.Hint, Severity = Severity.Medium, Confidence = Confidence.Medium, DataSource = "vba",
            Title = new("Makro startet beim Öffnen", "Macro starts on opening"),
            Why = new(
                "Ein Makro ist so benannt, dass Office es beim Öffnen oder Schließen von selbst ausführt.",
                "A macro is named so that Office runs it by itself on opening or closing."),
            NotProven = new("Ob das Makro schädlich ist oder je lief, ist nicht belegt.", "Whether the macro is harmful or ever ran is not established."),
            Advice = new("Makros nur bei bekannten Absendern zulassen.", "Allow macros only from known senders.") },
        new DetectionRule
        {
            Id = "GO-004", Kind = FindingKind.Suspicious, Severity = Severity.Medium, Confidence = Confidence.Medium, DataSource = "ooxml",
            Title = new("Excel-4.0-Makroblatt", "Excel 4.0 macro sheet"),
            Why = new(
                "Die Arbeitsmappe enthält ein Makroblatt im alten Excel-4.0-Format. Es wird heute fast nur noch von Angreifern genutzt.",
                "The workbook contains a macro sheet in the old Excel 4.0 format. Today it is used almost only by attackers."),
            NotProven = NoMalwareProof, Advice = new("Makros nicht zulassen.", "Do not allow macros.") },
        new DetectionRule
        {
            Id = "GO-005", Kind = FindingKind.Hint, Severity = Severity.Medium, Confidence = Confidence.Medium, DataSource = "ole",
            Title = new("Eingebettete Datei im Dokument", "File embedded in the document"),
            Why = new(
                "Das Dokument enthält ein eingebettetes Paket mit einer Datei, die per Doppelklick im Dokument gestartet werden kann.",
                "The document contains an embedded package with a file that can be started with a double click in the document."),
            NotProven = NoMalwareProof, Advice = new("Eingebettete Symbole in Dokumenten nicht doppelklicken.", "Do not double-click embedded icons in documents.") },
        new DetectionRule
        {
            Id = "GO-006", Kind = FindingKind.Suspicious, Severity = Severity.High, Confidence = Confidence.Medium, DataSource = "ole|rtf",
            Title = new("Formel-Editor-Objekt", "Equation Editor object"),
            Why = new(
                "Das Dokument enthält ein Objekt des alten Formel-Editors 3.0. Über seine Schwachstellen wurden lange Schadprogramme verbreitet; Microsoft hat ihn 2018 entfernt.",
                "The document contains an object of the old Equation Editor 3.0. Its vulnerabilities were long used to spread malware; Microsoft removed it in 2018."),
            NotProven = NoMalwareProof,
            Advice = new("Nicht öffnen, wenn Sie den Absender nicht kennen. Office aktuell halten.", "Do not open it unless you know the sender. Keep Office up to date.") },
        new DetectionRule
        {
            Id = "GO-007", Kind = FindingKind.Suspicious, Severity = Severity.Medium, Confidence = Confidence.Medium, DataSource = "ooxml",
            Title = new("Lädt beim Öffnen Inhalte aus dem Netz", "Loads content from the network on opening"),
            Why = new(
                "Das Dokument verweist auf eine Vorlage oder ein Objekt im Internet bzw. Netzwerk, das Office beim Öffnen nachladen will.",
                "The document points to a template or object on the internet or network that Office tries to load on opening."),
            NotProven = new("Guard lädt nichts nach und kennt den nachgeladenen Inhalt nicht.", "Guard loads nothing and does not know the loaded content."),
            Advice = AdviceUnknownSender },
        new DetectionRule
        {
            Id = "GO-008", Kind = FindingKind.Suspicious, Severity = Severity.Medium, Confidence = Confidence.Medium, DataSource = "ooxml|rtf",
            Title = new("Feld startet Befehle (DDE)", "Field runs commands (DDE)"),
            Why = new(
                "Das Dokument enthält ein DDE-Feld oder ein Objekt, das sich beim Öffnen selbst aktualisiert. Darüber lassen sich Befehle starten.",
                "The document contains a DDE field or an object that updates itself on opening. Commands can be started through it."),
            NotProven = NoMalwareProof,
            Advice = new("Rückfragen von Office zum Aktualisieren von Verknüpfungen mit „Nein“ beantworten.", "Answer Office prompts to update links with “No”.") },
        new DetectionRule
        {
            Id = "GO-009", Kind = FindingKind.Hint, Severity = Severity.Low, Confidence = Confidence.Medium, DataSource = "ooxml",
            Title = new("ActiveX-Steuerelemente", "ActiveX controls"),
            Why = new(
                "Das Dokument enthält ActiveX-Steuerelemente, die Code ausführen können.",
                "The document contains ActiveX controls that can run code."),
            NotProven = NoMalwareProof, Advice = new("Inhalte nur bei bekannten Absendern aktivieren.", "Enable content only from known senders.") },

        // GO-010 embedded executable content
        new DetectionRule
        {
            Id = "GO-010", Kind = FindingKind.Suspicious, Severity = Severity.High, Confidence = Confidence.Medium, DataSource = "ole",
            Title = new("Programm im Dokument eingebettet", "Program embedded in the document"),
            Why = new(
                "Das Dokument enthält ein eingebettetes Paket mit einem Programm, Skript oder einer Verknüpfung. Ein Doppelklick auf das Symbol im Dokument startet es.",
                "The document contains an embedded package with a program, script or shortcut. A double click on the icon in the document starts it."),
            NotProven = NoMalwareProof,
            Advice = new("Eingebettete Symbole nicht doppelklicken. Bei unbekannten Absendern Datei in die Quarantäne verschieben.", "Do not double-click embedded icons. For unknown senders, move the file to quarantine.") },

        // GP - PDF
        new DetectionRule
        {
            Id = "GP-001", Kind = FindingKind.Suspicious, Severity = Severity.High, Confidence = Confidence.Medium, DataSource = "pdf",
            Title = new("PDF will ein Programm starten", "PDF wants to start a program"),
            Why = new(
                "Die PDF enthält eine Aktion „Launch“, mit der ein Programm oder eine Datei gestartet werden soll.",
                "The PDF contains a “Launch” action meant to start a program or file."),
            NotProven = NoMalwareProof, Advice = new("Rückfragen des PDF-Programms zum Starten nicht bestätigen.", "Do not confirm prompts of the PDF viewer to start anything.") },
        new DetectionRule
        {
            Id = "GP-002", Kind = FindingKind.Suspicious, Severity = Severity.Medium, Confidence = Confidence.Low, DataSource = "pdf",
            Title = new("PDF führt beim Öffnen JavaScript aus", "PDF runs JavaScript on opening"),
            Why = new(
                "Die PDF enthält JavaScript und eine Aktion, die beim Öffnen oder bei Ereignissen von selbst läuft.",
                "The PDF contains JavaScript and an action that runs by itself on opening or on events."),
            NotProven = new(
                "Auch Formulare nutzen JavaScript harmlos. Schadsoftware ist damit nicht belegt.",
                "Forms use JavaScript harmlessly too. Malware is not established."),
            Advice = new("Unbekannte PDFs im Browser öffnen (dort läuft nur eingeschränktes JavaScript).", "Open unknown PDFs in the browser (only limited JavaScript runs there).") },
        new DetectionRule
        {
            Id = "GP-003", Kind = FindingKind.Hint, Severity = Severity.Low, Confidence = Confidence.Low, DataSource = "pdf",
            Title = new("PDF mit JavaScript", "PDF with JavaScript"),
            Why = new("Die PDF enthält JavaScript.", "The PDF contains JavaScript."),
            NotProven = new("Formulare nutzen JavaScript oft harmlos (Rechnen, Prüfen von Eingaben).", "Forms often use JavaScript harmlessly (calculations, input checks)."),
            Advice = new("Bei unbekannten Absendern im Browser öffnen.", "For unknown senders, open it in the browser.") },

        // GL - shortcuts
        new DetectionRule
        {
            Id = "GL-001", Kind = FindingKind.Suspicious, Severity = Severity.High, Confidence = Confidence.High, DataSource = "lnk",
            Title = new("Verknüpfung startet verdeckte Befehle", "Shortcut runs hidden commands"),
            Why = new(
                "Die Verknüpfung startet ein Skript-Programm (etwa PowerShell oder mshta) mit Befehlen, die typisch für Angriffe sind: verschlüsselt, versteckt oder mit Download.",
                "The shortcut starts a script program (e.g. PowerShell or mshta) with commands typical of attacks: encoded, hidden or downloading."),
            NotProven = new("Ob die Verknüpfung je geöffnet wurde, ist nicht belegt.", "Whether the shortcut was ever opened is not established."),
            Advice = new("Nicht öffnen. In die Quarantäne verschieben. Kam sie per Mail oder in einem ZIP, ist es fast immer ein Angriff.", "Do not open it. Move it to quarantine. If it came by email or in a ZIP, it is almost always an attack.") },
        new DetectionRule
        {
            Id = "GL-002", Kind = FindingKind.Hint, Severity = Severity.Medium, Confidence = Confidence.Medium, DataSource = "lnk",
            Title = new("Verknüpfung startet ein Skript-Programm", "Shortcut starts a script program"),
            Why = new(
                "Die Verknüpfung startet ein Programm, das Befehle ausführt (etwa cmd, PowerShell, rundll32), mit Argumenten.",
                "The shortcut starts a program that runs commands (e.g. cmd, PowerShell, rundll32), with arguments."),
            NotProven = new("Werkzeuge der IT legen solche Verknüpfungen auch an.", "IT tools create such shortcuts too."),
            Advice = AdviceUnknownSender },
        new DetectionRule
        {
            Id = "GL-003", Kind = FindingKind.Suspicious, Severity = Severity.Medium, Confidence = Confidence.Medium, DataSource = "lnk",
            Title = new("Getarnte Verknüpfung", "Disguised shortcut"),
            Why = new(
                "Die Verknüpfung trägt das Symbol eines Dokuments oder versteckt ihre Befehle in sehr langen Argumenten.",
                "The shortcut carries the icon of a document or hides its commands in very long arguments."),
            NotProven = NoMalwareProof, Advice = AdviceUnknownSender },

        // GZ - containers
        new DetectionRule
        {
            Id = "GZ-001", Kind = FindingKind.Hint, Severity = Severity.Medium, Confidence = Confidence.Low, DataSource = "zip+motw",
            Title = new("Verschlüsseltes Archiv aus dem Internet", "Encrypted archive from the internet"),
            Why = new(
                "Das Archiv stammt aus dem Internet und enthält verschlüsselte Dateien. Kennwort-ZIPs in Mails sind ein bekannter Weg, Prüfungen zu umgehen.",
                "The archive comes from the internet and contains encrypted files. Password ZIPs in emails are a known way to bypass checks."),
            NotProven = new("Der verschlüsselte Inhalt konnte nicht geprüft werden.", "The encrypted content could not be checked."),
            Advice = AdviceUnknownSender },
        new DetectionRule
        {
            Id = "GZ-002", Kind = FindingKind.Hint, Severity = Severity.Medium, Confidence = Confidence.Low, DataSource = "zip+motw",
            Title = new("Archiv aus dem Internet mit Programm", "Archive from the internet containing a program"),
            Why = new(
                "Das Archiv stammt aus dem Internet und enthält ein Programm, ein Skript oder eine Verknüpfung.",
                "The archive comes from the internet and contains a program, a script or a shortcut."),
            NotProven = NoMalwareProof, Advice = AdviceUnknownSender },

        // GA-003 antivirus lock

        new DetectionRule
        {
            Id = "GA-003", Kind = FindingKind.Malware, Severity = Severity.High, Confidence = Confidence.High, DataSource = "av",
            Title = new("Virenschutz sperrt die Datei", "Antivirus blocks the file"),
            Why = new(
                "Beim Lesen hat Windows gemeldet, dass die Datei Schadsoftware enthält: Ihr Virenschutz hat den Zugriff gesperrt.",
                "When reading, Windows reported that the file contains malware: your antivirus blocked access."),
            NotProven = new(
                "Ob die Datei je gestartet wurde, ist damit nicht belegt. Den Namen der Schadsoftware zeigt Ihr Virenschutz in seinem Schutzverlauf.",
                "Whether the file was ever run is not established. Your antivirus shows the name of the malware in its protection history."),
            Advice = new(
                "Datei nicht öffnen. Im Schutzverlauf Ihres Virenschutzes nachsehen, was er damit getan hat (meist liegt sie dort schon in Quarantäne).",
                "Do not open the file. Look in your antivirus protection history at what it did with it (usually it is already quarantined there).") },

        // GM - mail context
        new DetectionRule
        {
            Id = "GM-001", Kind = FindingKind.Suspicious, Severity = Severity.High, Confidence = Confidence.Medium, DataSource = "mail",
            Title = new("E-Mail mit Programm als Anhang", "Email with a program attached"),
            Why = new(
                "Die Mail hat ein Programm, ein Skript oder eine Verknüpfung direkt angehängt. Echte Rechnungen und Lieferscheine kommen als PDF oder E-Rechnung, nicht als Programm.",
                "The email has a program, a script or a shortcut attached directly. Real invoices and delivery notes come as PDF or e-invoice, not as a program."),
            NotProven = NoMalwareProof,
            Advice = new("Anhang nicht öffnen. Beim Absender über einen bekannten Weg (Telefon, frühere Mail) nachfragen.", "Do not open the attachment. Ask the sender through a known channel (phone, earlier email).") },
        new DetectionRule
        {
            // The attachment is an encrypted ZIP and the mail text gives the password. The
            // password only exists to hide the content from virus scanners.
            Id = "GM-002", Kind = FindingKind.Suspicious, Severity = Severity.Medium, Confidence = Confidence.Medium, DataSource = "mail+zip",
            Title = new("Kennwort-Archiv mit Kennwort im Mailtext", "Password archive with the password in the email"),
            Why = new(
                "Die Mail bringt ein verschlüsseltes Archiv und nennt das Kennwort gleich im Text. Das schützt nichts – es hält nur Virenscanner davon ab, in das Archiv zu sehen. Guard hat das Kennwort aus dem Text probiert und den Inhalt geprüft, soweit es passte.",
                "The email brings an encrypted archive and gives the password right in the text. That protects nothing – it only keeps virus scanners from looking into the archive. Guard tried the password from the text and checked the content where it fit."),
            NotProven = new(
                "Manche Absender verschicken so auch harmlose Dateien. Schadsoftware ist damit nicht belegt; das Ergebnis der Dateien im Archiv steht darunter.",
                "Some senders also send harmless files this way. Malware is not established; the result for the files in the archive is listed below."),
            Advice = AdviceUnknownSender },
        new DetectionRule
        {
            Id = "GM-003", Kind = FindingKind.Suspicious, Severity = Severity.Medium, Confidence = Confidence.Medium, DataSource = "mail",
            Title = new("Link in der Mail führt direkt zu einem Programm", "Link in the email leads straight to a program"),
            Why = new(
                "Ein Link im Mailtext lädt direkt ein Programm oder Skript herunter (etwa „…/Rechnung.exe“).",
                "A link in the email text downloads a program or script directly (e.g. “…/invoice.exe”)."),
            NotProven = new("Guard ruft den Link nicht auf. Ob die Datei dahinter schädlich ist, ist nicht belegt.", "Guard does not open the link. Whether the file behind it is harmful is not established."),
            Advice = new("Link nicht anklicken. Rechnungen nie über ein heruntergeladenes Programm öffnen.", "Do not click the link. Never open invoices through a downloaded program.") },
        new DetectionRule
        {
            Id = "GM-004", Kind = FindingKind.Hint, Severity = Severity.Low, Confidence = Confidence.Low, DataSource = "mail",
            Title = new("Link auf ein Archiv oder eine IP-Adresse", "Link to an archive or an IP address"),
            Why = new(
                "Ein Link im Mailtext lädt ein Archiv herunter oder führt auf eine nackte IP-Adresse statt auf einen Namen.",
                "A link in the email text downloads an archive or leads to a bare IP address instead of a name."),
            NotProven = new("Guard ruft den Link nicht auf. Für sich genommen ist das kein Beleg für Schadsoftware.", "Guard does not open the link. On its own this is no proof of malware."),
            Advice = AdviceUnknownSender },

        // GP more - PDF
        new DetectionRule
        {
            Id = "GP-004", Kind = FindingKind.Suspicious, Severity = Severity.High, Confidence = Confidence.Medium, DataSource = "pdf",
            Title = new("PDF enthält ein Programm", "PDF contains a program"),
            Why = new(
                "In der PDF-Datei steckt ein eingebettetes Programm, Skript oder eine Verknüpfung. Eine eingebettete Rechnungs-XML (ZUGFeRD, XRechnung) ist dagegen normal und kein Befund.",
                "The PDF file has an embedded program, script or shortcut. An embedded invoice XML (ZUGFeRD, XRechnung), on the other hand, is normal and no finding."),
            NotProven = NoMalwareProof, Advice = new("Eingebettete Dateien nicht öffnen. Beim Absender nachfragen.", "Do not open embedded files. Ask the sender.") },
        new DetectionRule
        {
            Id = "GP-005", Kind = FindingKind.Suspicious, Severity = Severity.Medium, Confidence = Confidence.Medium, DataSource = "pdf",
            Title = new("PDF verlinkt direkt auf ein Programm", "PDF links straight to a program"),
            Why = new(
                "Ein Link im Dokument lädt direkt ein Programm oder Skript herunter. So bringen gefälschte Rechnungen Schadsoftware auf den Rechner.",
                "A link in the document downloads a program or script directly. This is how fake invoices bring malware onto the computer."),
            NotProven = new("Guard ruft den Link nicht auf. Ob die Datei dahinter schädlich ist, ist nicht belegt.", "Guard does not open the link. Whether the file behind it is harmful is not established."),
            Advice = new("Link nicht anklicken. Ein Dokument braucht kein zusätzliches Programm.", "Do not click the link. A document needs no extra program.") },
        new DetectionRule
        {
            Id = "GP-006", Kind = FindingKind.Suspicious, Severity = Severity.Medium, Confidence = Confidence.Medium, DataSource = "pdf",
            Title = new("PDF lockt auf eine Webseite", "PDF lures to a website"),
            Why = new(
                "Das Dokument behauptet, es könne nicht angezeigt werden, sei geschützt oder brauche einen neuen PDF-Viewer – und bietet dafür einen Link an. Genau so beginnen Angriffe, die eine „Viewer-Installation“ als Fernwartung tarnen.",
                "The document claims it cannot be displayed, is protected or needs a new PDF viewer – and offers a link for it. This is exactly how attacks begin that disguise a “viewer installation” as remote access."),
            NotProven = new("Guard ruft den Link nicht auf. Ob dahinter Schadsoftware liegt, ist nicht belegt.", "Guard does not open the link. Whether malware lies behind it is not established."),
            Advice = new("Nichts installieren, was ein Dokument verlangt. PDF-Viewer nur von der Seite des Herstellers.", "Do not install anything a document asks for. Get PDF viewers only from the vendor's site.") },
        new DetectionRule
        {
            Id = "GP-007", Kind = FindingKind.Hint, Severity = Severity.Medium, Confidence = Confidence.Medium, DataSource = "pdf",
            Title = new("PDF öffnet von selbst eine Webadresse", "PDF opens a web address by itself"),
            Why = new(
                "Beim Öffnen oder Anzeigen einer Seite ruft das Dokument von selbst eine Webadresse auf.",
                "When opened or when a page is shown, the document calls a web address by itself."),
            NotProven = new("Manche Formulare tun das harmlos. Schadsoftware ist damit nicht belegt.", "Some forms do this harmlessly. Malware is not established."),
            Advice = AdviceUnknownSender },
        new DetectionRule
        {
            Id = "GP-008", Kind = FindingKind.Hint, Severity = Severity.Low, Confidence = Confidence.Low, DataSource = "pdf",
            Title = new("PDF verlinkt auf ein Archiv oder eine IP-Adresse", "PDF links to an archive or an IP address"),
            Why = new(
                "Ein Link im Dokument lädt ein Archiv herunter oder führt auf eine nackte IP-Adresse.",
                "A link in the document downloads an archive or leads to a bare IP address."),
            NotProven = new("Guard ruft den Link nicht auf. Für sich genommen kein Beleg für Schadsoftware.", "Guard does not open the link. On its own no proof of malware."),
            Advice = AdviceUnknownSender },

        // GH - HTML
        new DetectionRule
        {
            Id = "GH-001", Kind = FindingKind.Suspicious, Severity = Severity.High, Confidence = Confidence.Medium, DataSource = "html",
            Title = new("HTML-Datei baut eine Datei zusammen", "HTML file assembles a file"),
            Why = new(
                "Die Seite enthält verschlüsselte Daten und Code, der daraus im Browser eine Datei baut und zum Speichern anbietet („HTML-Schmuggel“). So kommen Programme an Mail-Filtern vorbei. Guard hat die eingebetteten Daten herausgelöst und geprüft.",
                "The page contains encoded data and code that builds a file from it in the browser and offers it for saving (“HTML smuggling”). This is how programs get past mail filters. Guard extracted and checked the embedded data."),
            NotProven = NoMalwareProof,
            Advice = new("Datei nicht im Browser öffnen und nichts speichern, was sie anbietet.", "Do not open the file in a browser and do not save anything it offers.") },
        new DetectionRule
        {
            Id = "GH-002", Kind = FindingKind.Hint, Severity = Severity.Medium, Confidence = Confidence.Medium, DataSource = "html",
            Title = new("Datei fragt ein Kennwort ab", "File asks for a password"),
            Why = new(
                "Die HTML-Datei enthält ein Anmeldefeld und sendet die Eingabe an eine Webadresse. Als Mailanhang ist das ein typischer Weg, Zugangsdaten abzugreifen.",
                "The HTML file contains a login field and sends the input to a web address. As an email attachment this is a typical way to steal credentials."),
            NotProven = new("Gespeicherte Webseiten enthalten so etwas auch harmlos. Ein Angriff ist damit nicht belegt.", "Saved web pages contain this harmlessly too. An attack is not established."),
            Advice = new("Dort nie Kennwörter eingeben. Anmelden nur über die bekannte Adresse des Dienstes.", "Never enter passwords there. Sign in only through the service's known address.") },
        new DetectionRule
        {
            Id = "GH-003", Kind = FindingKind.Hint, Severity = Severity.Low, Confidence = Confidence.Low, DataSource = "html",
            Title = new("Datei leitet sofort weiter", "File redirects immediately"),
            Why = new("Beim Öffnen springt die HTML-Datei sofort auf eine Webadresse.", "When opened, the HTML file jumps straight to a web address."),
            NotProven = new("Für sich genommen kein Beleg für einen Angriff.", "On its own no proof of an attack."),
            Advice = AdviceUnknownSender },

        // GS more - signed programs
        new DetectionRule
        {
            Id = "GS-004", Kind = FindingKind.Hint, Severity = Severity.Low, Confidence = Confidence.High, DataSource = "pe+authenticode",
            Title = new("Fernwartungsprogramm", "Remote access program"),
            Why = new(
                "Das Programm erlaubt Fremden, diesen Rechner fernzusteuern. Viele Firmen nutzen das genehmigt; Angreifer installieren es aber gern als Hintertür.",
                "The program lets others control this computer remotely. Many companies use it with approval; attackers, however, like to install it as a back door."),
            NotProven = new("Fernwartung ist für sich nichts Schädliches.", "Remote access in itself is nothing harmful."),
            Advice = new("Wenn Sie es nicht selbst eingerichtet haben oder Ihre IT es nicht kennt: nicht starten und nachfragen.", "If you did not set it up yourself or your IT does not know it: do not run it and ask.") },
        new DetectionRule
        {
            Id = "GS-005", Kind = FindingKind.Suspicious, Severity = Severity.High, Confidence = Confidence.Medium, DataSource = "pe+authenticode+name",
            Title = new("Fernwartung getarnt als Dokument", "Remote access disguised as a document"),
            Why = new(
                "Ein Fernwartungsprogramm heißt wie eine Rechnung, ein Dokument, ein PDF-Viewer oder eine Besprechung. So werden echte, gültig signierte Fernwartungsprogramme als Hintertür untergeschoben – die Signatur sagt nur, wer es gebaut hat, nicht, wer es Ihnen geschickt hat.",
                "A remote access program is named like an invoice, a document, a PDF viewer or a meeting. This is how genuine, validly signed remote tools are slipped in as a back door – the signature only says who built it, not who sent it to you."),
            NotProven = new("Ob jemand damit schon zugegriffen hat, ist nicht belegt.", "Whether anyone has already used it to get access is not established."),
            Advice = new("Nicht starten. Läuft es schon: Netzwerk trennen, Ihre IT oder einen Fachbetrieb rufen.", "Do not run it. If it is already running: disconnect the network, call your IT or a specialist.") },
        new DetectionRule
        {
            Id = "GS-006", Kind = FindingKind.Suspicious, Severity = Severity.Medium, Confidence = Confidence.Medium, DataSource = "name+authenticode+motw",
            Title = new("Name einer bekannten Marke ohne deren Signatur", "Well-known brand name without its signature"),
            Why = new(
                "Das Programm aus dem Internet trägt den Namen einer bekannten Marke (etwa Adobe oder Teams), ist aber nicht von ihr signiert. Echte Installationsprogramme dieser Hersteller sind immer signiert.",
                "The program from the internet carries a well-known brand name (such as Adobe or Teams) but is not signed by it. Genuine installers of these vendors are always signed."),
            NotProven = NoMalwareProof, Advice = new("Nicht starten. Das Programm nur von der Seite des Herstellers laden.", "Do not run it. Get the program only from the vendor's site.") },

        // GI - disk image
        new DetectionRule
        {
            Id = "GI-001", Kind = FindingKind.Suspicious, Severity = Severity.Medium, Confidence = Confidence.Medium, DataSource = "iso",
            Title = new("Abbild versteckt ein Programm", "Disk image hides a program"),
            Why = new(
                "Im ISO-Abbild liegt ein als versteckt markiertes Programm, Skript oder eine Bibliothek. Nach dem Einhängen sieht man im Explorer nur die Verknüpfung daneben – so tarnen sich Loader in „Rechnung.iso“.",
                "The ISO image holds a program, script or library marked as hidden. After mounting, Explorer only shows the shortcut next to it – this is how loaders disguise themselves in “invoice.iso”."),
            NotProven = NoMalwareProof, Advice = new("Abbild nicht einhängen und nichts darin öffnen. Beim Absender nachfragen.", "Do not mount the image and do not open anything in it. Ask the sender.") },

        // GW more - download from a checked link
        new DetectionRule
        {
            Id = "GW-003", Kind = FindingKind.Suspicious, Severity = Severity.High, Confidence = Confidence.Medium, DataSource = "motw+link",
            Title = new("Download aus einem Link in einem Dokument", "Download from a link in a document"),
            Why = new(
                "Laut Herkunftsvermerk kam diese Datei von einer Adresse, auf die ein geprüftes Dokument oder eine Mail verlinkt. Gefälschte Rechnungen führen genau so zu Programmen – oft gültig signiert. Eine Signatur beendet die übrigen Prüfungen nicht.",
                "According to its origin mark, this file came from an address that a checked document or email links to. Fake invoices lead to programs exactly like this – often validly signed. A signature does not end the other checks."),
            NotProven = new(
                "Dass die Datei gestartet wurde, ist damit nicht belegt. Auch seriöse Dokumente verlinken Downloads.",
                "That the file was run is not established. Legitimate documents link downloads too."),
            Advice = new("Nur starten, wenn Sie das Dokument und seinen Absender sicher kennen.", "Run it only if you know the document and its sender for sure.") },

        // autostart
        new DetectionRule
        {
            Id = "AU-001", Kind = FindingKind.Hint, Severity = Severity.Low, Confidence = Confidence.High, DataSource = "autostart",
            Title = new("Autostart ohne Datei", "Autostart without file"),
            Why = new("Der Eintrag verweist auf eine Datei, die es nicht mehr gibt (oft ein Rest eines entfernten Programms).", "The entry points to a file that no longer exists (often left over from a removed program)."),
            NotProven = new("Ein verwaister Eintrag richtet keinen Schaden an.", "An orphaned entry does no harm."), Advice = new("Kann deaktiviert werden.", "Can be disabled.") },
        new DetectionRule
        {
            Id = "AU-002", Kind = FindingKind.Hint, Severity = Severity.Medium, Confidence = Confidence.Medium, DataSource = "autostart",
            Title = new("Startet aus einem Ablageordner", "Starts from a drop folder"),
            Why = new(
                "Das Programm startet aus einem Ordner für Downloads, Zwischendateien oder öffentliche Ablagen. Installierte Programme liegen dort normalerweise nicht.",
                "The program starts from a folder for downloads, temporary files or public storage. Installed programs do not normally live there."),
            NotProven = new("Manche Hilfsprogramme starten von dort harmlos. Schadsoftware ist damit nicht belegt.", "Some helper tools start from there harmlessly. Malware is not established."),
            Advice = new("Prüfen Sie, ob Sie das Programm kennen; sonst deaktivieren und die Datei prüfen.", "Check whether you know the program; otherwise disable it and check the file.") },
        new DetectionRule
        {
            Id = "AU-003", Kind = FindingKind.Suspicious, Severity = Severity.High, Confidence = Confidence.Medium, DataSource = "autostart",
            Title = new("Autostart führt verdeckte Befehle aus", "Autostart runs hidden commands"),
            Why = new(
                "Beim Start wird ein Skript-Programm mit Befehlen aufgerufen, die typisch für Angriffe sind (verschlüsselt, versteckt, mit Download).",
                "At startup a script program is called with commands typical of attacks (encoded, hidden, downloading)."),
            NotProven = new("Auch Verwaltungswerkzeuge nutzen solche Befehle. Ob sie Schaden angerichtet haben, ist nicht belegt.", "Admin tools use such commands too. Whether they caused harm is not established."),
            Advice = new("Wenn Sie den Eintrag nicht kennen: deaktivieren und eine vollständige Prüfung mit Ihrem Virenschutz starten.", "If you do not know the entry: disable it and run a full scan with your antivirus.") },
        new DetectionRule
        {
            Id = "AU-004", Kind = FindingKind.Hint, Severity = Severity.Low, Confidence = Confidence.Low, DataSource = "autostart+authenticode",
            Title = new("Autostart ohne gültige Signatur", "Autostart without a valid signature"),
            Why = new("Die gestartete Datei trägt keine gültige digitale Signatur.", "The started file carries no valid digital signature."),
            NotProven = new("Viele kleine Programme sind nicht signiert. Schadsoftware ist damit nicht belegt.", "Many small programs are unsigned. Malware is not established."),
            Advice = new("Nur behalten, wenn Sie das Programm kennen.", "Keep it only if you know the program.") },

        // deep autostart and system detections
        new DetectionRule
        {
            Id = "AU-005", Kind = FindingKind.Suspicious, Severity = Severity.High, Confidence = Confidence.Medium, DataSource = "autostart",
            Title = new("Anmeldung von Windows verändert", "Windows sign-in changed"),
            Why = new(
                "Die Einträge „Shell“ oder „Userinit“ unter Winlogon starten zusätzlich ein anderes Programm als Windows vorsieht.",
                "The “Shell” or “Userinit” entries under Winlogon additionally start a program other than Windows intends."),
            NotProven = new("Einzelne Kiosk- und Firmenlösungen ändern das bewusst.", "Some kiosk and company solutions change this on purpose."),
            Advice = new("Wenn Sie keine solche Lösung nutzen: IT-Fachleute hinzuziehen.", "If you do not use such a solution: involve IT professionals.") },
        new DetectionRule
        {
            Id = "AU-006", Kind = FindingKind.Suspicious, Severity = Severity.Medium, Confidence = Confidence.Medium, DataSource = "autostart",
            Title = new("Programm wird umgeleitet (IFEO-Debugger)", "Program is redirected (IFEO debugger)"),
            Why = new(
                "Für ein Programm ist ein „Debugger“ eingetragen: Startet jemand das Programm, startet Windows stattdessen das eingetragene.",
                "A “debugger” is set for a program: when someone starts the program, Windows starts the registered one instead."),
            NotProven = new("Werkzeuge wie Process Explorer ersetzen so den Task-Manager harmlos.", "Tools such as Process Explorer replace Task Manager this way harmlessly."),
            Advice = new("Nur behalten, wenn Sie das eingetragene Werkzeug bewusst nutzen.", "Keep it only if you use the registered tool on purpose.") },
        new DetectionRule
        {
            Id = "AU-007", Kind = FindingKind.Suspicious, Severity = Severity.Medium, Confidence = Confidence.Medium, DataSource = "autostart",
            Title = new("Bibliothek wird in Programme geladen (AppInit)", "Library is loaded into programs (AppInit)"),
            Why = new(
                "Über AppInit_DLLs lädt Windows eine Bibliothek in viele Programme. Das ist veraltet und wird von Schadsoftware genutzt.",
                "Through AppInit_DLLs Windows loads a library into many programs. This is outdated and used by malware."),
            NotProven = NoMalwareProof, Advice = new("IT-Fachleute hinzuziehen, wenn Sie den Eintrag nicht kennen.", "Involve IT professionals if you do not know the entry.") },
        new DetectionRule
        {
            Id = "AU-008", Kind = FindingKind.Hint, Severity = Severity.Info, Confidence = Confidence.High, DataSource = "autostart",
            Title = new("Fernwartung startet automatisch", "Remote access starts automatically"),
            Why = new("Ein Fernwartungsprogramm startet mit Windows. Damit kann jemand von außen den Rechner bedienen.", "A remote access program starts with Windows. Someone outside can operate the computer with it."),
            NotProven = new("Fernwartung ist für Support üblich und kein Hinweis auf einen Angriff.", "Remote access is usual for support and no sign of an attack."),
            Advice = new("Behalten, wenn Sie oder Ihr IT-Dienstleister es eingerichtet haben; sonst deaktivieren und Kennwörter ändern.", "Keep it if you or your IT provider set it up; otherwise disable it and change passwords.") },
        new DetectionRule
        {
            Id = "AU-009", Kind = FindingKind.Suspicious, Severity = Severity.Medium, Confidence = Confidence.Medium, DataSource = "autostart",
            Title = new("WMI startet Befehle bei Ereignissen", "WMI runs commands on events"),
            Why = new("Ein WMI-Ereignisverbraucher führt bei bestimmten Ereignissen Befehle oder Skripte aus. Das ist ein bekannter, schwer sichtbarer Weg, sich festzusetzen.", "A WMI event consumer runs commands or scripts on certain events. This is a known, hard-to-see way of persisting."),
            NotProven = new("Verwaltungssoftware nutzt WMI auch so.", "Management software uses WMI this way too."),
            Advice = new("IT-Fachleute hinzuziehen, wenn Sie den Eintrag nicht kennen.", "Involve IT professionals if you do not know the entry.") },

        // browser configuration (read-only)
        new DetectionRule
        {
            Id = "BR-001", Kind = FindingKind.Hint, Severity = Severity.Medium, Confidence = Confidence.Medium, DataSource = "browser",
            Title = new("Erweiterung per Richtlinie erzwungen", "Extension forced by policy"),
            Why = new(
                "Die Erweiterung wurde über eine Richtlinie installiert und lässt sich im Browser nicht entfernen.",
                "The extension was installed through a policy and cannot be removed in the browser."),
            NotProven = new("In Firmen richtet die IT das so ein. Auf privaten Rechnern nutzen auch Werbeprogramme diesen Weg.", "Companies set it up this way. On private computers adware uses this route too."),
            Advice = new("Wenn keine IT den Rechner verwaltet: Herkunft klären und die Richtlinie entfernen lassen.", "If no IT manages the computer: find out the origin and have the policy removed.") },
        new DetectionRule
        {
            Id = "BR-002", Kind = FindingKind.Hint, Severity = Severity.Medium, Confidence = Confidence.Medium, DataSource = "browser",
            Title = new("Erweiterung aus einem Ordner geladen", "Extension loaded from a folder"),
            Why = new("Die Erweiterung stammt nicht aus dem Store, sondern wurde im Entwicklermodus aus einem Ordner geladen.", "The extension does not come from the store; it was loaded from a folder in developer mode."),
            NotProven = new("Entwickler arbeiten so. Schadsoftware ist damit nicht belegt.", "Developers work this way. Malware is not established."),
            Advice = new("Entfernen, wenn Sie sie nicht selbst geladen haben.", "Remove it if you did not load it yourself.") },
        new DetectionRule
        {
            Id = "BR-003", Kind = FindingKind.Hint, Severity = Severity.Low, Confidence = Confidence.Low, DataSource = "browser",
            Title = new("Erweiterung mit weitreichenden Rechten", "Extension with broad permissions"),
            Why = new("Die Erweiterung darf alle Webseiten lesen und verändern und hat zusätzlich Rechte wie Cookies, Datenverkehr oder Verlauf.", "The extension may read and change all websites and also has permissions such as cookies, traffic or history."),
            NotProven = new("Werbeblocker und Kennwortmanager brauchen solche Rechte. Der Umfang allein beweist keinen Missbrauch.", "Ad blockers and password managers need such permissions. The scope alone proves no misuse."),
            Advice = new("Nur Erweiterungen behalten, die Sie kennen und nutzen.", "Keep only extensions you know and use.") },
        new DetectionRule
        {
            Id = "BR-004", Kind = FindingKind.Hint, Severity = Severity.Low, Confidence = Confidence.Low, DataSource = "browser",
            Title = new("Von einem Programm installierte Erweiterung", "Extension installed by a program"),
            Why = new("Die Erweiterung wurde nicht im Browser, sondern von einem anderen Programm auf dem Rechner hinzugefügt.", "The extension was not added in the browser but by another program on the computer."),
            NotProven = new("Virenschutz- und Kennwortprogramme tun das harmlos.", "Antivirus and password programs do this harmlessly."),
            Advice = new("Prüfen, ob Sie die Erweiterung kennen.", "Check whether you know the extension.") },
        new DetectionRule
        {
            Id = "BR-005", Kind = FindingKind.Hint, Severity = Severity.Medium, Confidence = Confidence.Medium, DataSource = "browser-history",
            Title = new("Download trotz Warnung des Browsers", "Download despite browser warning"),
            Why = new("Der Browser hatte diesen Download als gefährlich oder ungewöhnlich eingestuft; er wurde trotzdem behalten.", "The browser had rated this download as dangerous or unusual; it was kept anyway."),
            NotProven = new("Die Einstufung stammt vom Browser zum damaligen Zeitpunkt. Ob die Datei je geöffnet wurde, ist nicht belegt.", "The rating came from the browser at that time. Whether the file was ever opened is not established."),
            Advice = new("Liegt die Datei noch vor, mit Guard prüfen; sonst Herkunft überlegen.", "If the file still exists, check it with Guard; otherwise consider its origin.") },
        new DetectionRule
        {
            Id = "BR-006", Kind = FindingKind.Hint, Severity = Severity.Low, Confidence = Confidence.Low, DataSource = "browser",
            Title = new("Ungewöhnliche Suchmaschine oder Startseite", "Unusual search engine or start page"),
            Why = new("Suchmaschine oder Startseite sind nicht die eines bekannten Anbieters. Browser-Entführer ändern genau das.", "Search engine or start page are not those of a well-known provider. Browser hijackers change exactly that."),
            NotProven = new("Sie können das auch selbst so eingestellt haben.", "You may have set it this way yourself."),
            Advice = new("In den Einstellungen des Browsers prüfen und bei Bedarf zurücksetzen.", "Check in the browser settings and reset if needed.") },
        new DetectionRule
        {
            Id = "BR-007", Kind = FindingKind.Hint, Severity = Severity.Info, Confidence = Confidence.High, DataSource = "browser",
            Title = new("Seiten dürfen Benachrichtigungen senden", "Sites may send notifications"),
            Why = new("Diese Seiten dürfen Ihnen Benachrichtigungen schicken. Betrüger nutzen das für falsche Virenwarnungen.", "These sites may send you notifications. Scammers use this for fake virus warnings."),
            NotProven = new("Viele Benachrichtigungen sind erwünscht (Mail, Kalender).", "Many notifications are wanted (mail, calendar)."),
            Advice = new("Unbekannten Seiten das Recht in den Browser-Einstellungen entziehen.", "Revoke the right for unknown sites in the browser settings.") },
        new DetectionRule
        {
            Id = "BR-008", Kind = FindingKind.Hint, Severity = Severity.Medium, Confidence = Confidence.Low, DataSource = "registry",
            Title = new("Browser-Richtlinien auf einem nicht verwalteten Rechner", "Browser policies on an unmanaged computer"),
            Why = new("Für den Browser sind Richtlinien gesetzt, der Rechner gehört aber zu keiner Domäne. Werbeprogramme setzen Richtlinien, damit man Änderungen nicht zurücknehmen kann.", "Policies are set for the browser, but the computer belongs to no domain. Adware sets policies so changes cannot be undone."),
            NotProven = new("Auch Sicherheits- und Jugendschutzprogramme setzen Richtlinien.", "Security and parental-control programs set policies too."),
            Advice = new("Prüfen, welches Programm die Richtlinien gesetzt hat.", "Check which program set the policies.") },
    ];

    /// <summary>
    /// Must stay declared after All: initializers run top to bottom, and if this field came first,
    /// All would still be null and ToDictionary would throw ArgumentNullException. ToDictionary
    /// also throws ArgumentException on a duplicate Id. Because this happens inside static
    /// initialization, any such error surfaces as a TypeInitializationException on the first access
    /// to any member of RuleCatalog. The ordinal comparer makes lookups exact byte-for-byte string
    /// matches, with no culture or case folding.
    /// </summary>
    private static readonly Dictionary<string, DetectionRule> ById =
        All.ToDictionary(r => r.Id, StringComparer.Ordinal);
}
