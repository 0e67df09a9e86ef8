/*
 * Turns the core library's enum values, coded strings and findings into German or English report
 * text, with German chosen whenever the bool argument is true. Each method is a self-contained
 * lookup that shares no state with the others, so they can be called in any order. Coded strings
 * have the form "CODE:value". UncheckedDetail and Limit split that form at the first colon and
 * work the value into the sentence, and Limit sends byte counts through Bytes to get a size
 * formatted for the chosen culture. Inputs with no matching arm fall back to the raw code, the
 * enum name or the rule id instead of throwing.
 */
using System.Globalization;
using BribeRio.Guard.Core.Model;

namespace BribeRio.Guard.Core.Texts;

/// <summary>
/// Übersetzungen für alles, was die Kernbibliothek von sich aus in den Bericht schreibt:
/// Begründungen, Gründe, Grenzen, Fundorte, Zonen, Signaturen.
/// </summary>
public static class CoreTexts
{
    /// <summary>
    /// The discard arm catches every ItemOutcome not named here, so the clean result and any member
    /// added later without its own arm both read as "No finding".
    /// </summary>
    public static string Outcome(ItemOutcome o, bool de) => o switch
    {
        ItemOutcome.Detected => de ? "Fund" : "Detection",
        ItemOutcome.Suspicious => de ? "Verdacht" : "Suspicious",
        ItemOutcome.Hint => de ? "Hinweis" : "Notice",
        ItemOutcome.Unchecked => de ? "Ungeprüft" : "Not checked",
        ItemOutcome.Skipped => de ? "Ausgelassen" : "Skipped",
        _ => de ? "Ohne Befund" : "No finding",
    };

    /// <summary>
    /// Any FindingKind other than Malware, Suspicious and Pua reads as a plain notice.
    /// </summary>
    public static string Kind(FindingKind k, bool de) => k switch
    {
        FindingKind.Malware => de ? "Bestätigter Fund des Virenschutzes" : "Confirmed by the antivirus",
        FindingKind.Suspicious => de ? "Verdacht" : "Suspicion",
        FindingKind.Pua => de ? "Möglicherweise unerwünschtes Programm" : "Potentially unwanted program",
        _ => de ? "Hinweis" : "Notice",
    };

    /// <summary>
    /// Inside this class the simple name Severity refers to this method, which hides the enum type.
    /// The arms therefore qualify the enum with Model. to reach it. Any value other than High,
    /// Medium and Low reads as "info".
    /// </summary>
    public static string Severity(Severity s, bool de) => s switch
    {
        Model.Severity.High => de ? "hoch" : "high",
        Model.Severity.Medium => de ? "mittel" : "medium",
        Model.Severity.Low => de ? "niedrig" : "low",
        _ => de ? "Info" : "info",
    };

    /// <summary>
    /// As with Severity, the method name hides the enum, so the arms use Model.Confidence. Every
    /// value other than High and Medium, including Low, reads as "low".
    /// </summary>
    public static string Confidence(Confidence c, bool de) => c switch
    {
        Model.Confidence.High => de ? "hoch" : "high",
        Model.Confidence.Medium => de ? "mittel" : "medium",
        _ => de ? "gering" : "low",
    };

    /// <summary>
    /// Unlike the other enum lookups, this one falls back to r.ToString() for an unknown reason. A
    /// new UncheckedReason without an arm therefore shows its identifier unchanged in both
    /// languages.
    /// </summary>
    public static string Reason(UncheckedReason r, bool de) => r switch
    {
        UncheckedReason.AccessDenied => de ? "Zugriff verweigert" : "Access denied",
        UncheckedReason.Vanished => de ? "Datei verschwunden" : "File vanished",
        UncheckedReason.Locked => de ? "Von einem anderen Programm gesperrt" : "Locked by another program",
        UncheckedReason.Damaged => de ? "Beschädigt oder nicht lesbar" : "Damaged or unreadable",
        UncheckedReason.Encrypted => de ? "Verschlüsselt (Kennwort)" : "Encrypted (password)",
        UncheckedReason.Unsupported => de ? "Format wird von Guard nicht entpackt" : "Format not unpacked by Guard",
        UncheckedReason.TooLarge => de ? "Zu groß für die Inhaltsprüfung" : "Too large for the content check",
        UncheckedReason.LimitReached => de ? "Grenze erreicht (Tiefe, Anzahl, Zeit oder Archivbombe)" : "Limit reached (depth, count, time or archive bomb)",
        UncheckedReason.ParserFailed => de ? "Formatprüfung fehlgeschlagen" : "Format check failed",
        UncheckedReason.ProviderUnavailable => de ? "Kein Virenschutz über AMSI erreichbar" : "No antivirus reachable through AMSI",
        UncheckedReason.ProviderFailed => de ? "Abfrage beim Virenschutz fehlgeschlagen" : "Antivirus query failed",
        UncheckedReason.Cancelled => de ? "Prüfung abgebrochen" : "Scan cancelled",
        UncheckedReason.ReparsePoint => de ? "Verknüpfung auf einen anderen Ort (nicht verfolgt)" : "Link to another location (not followed)",
        UncheckedReason.FolderUnreadable => de ? "Ordner nicht lesbar" : "Folder unreadable",
        UncheckedReason.CloudOnly => de ? "Nur in der Cloud (nicht heruntergeladen)" : "Cloud only (not downloaded)",
        UncheckedReason.Changed => de ? "Während der Prüfung geändert" : "Changed during the scan",
        _ => r.ToString(),
    };

    /// <summary>
    /// Die Begründung einer ungeprüften Datei ist eine Kennung mit Beiwert
    /// (ZIP_PASSWORD, ARCHIVE_DEPTH:5). Der Bericht übersetzt sie je Kennung.
    /// Unbekannte Kennungen bleiben wie sie sind.
    /// </summary>
    public static string UncheckedDetail(string detail, bool de)
    {
        // Only the first colon counts. "ARCHIVE_DEPTH:5" splits into code "ARCHIVE_DEPTH" and
        // value "5", and any later colons stay inside the value. When there is no colon, the whole
        // string is the code and the value is empty.
        var i = detail.IndexOf(':');
        var code = i < 0 ? detail : detail[..i];
        var value = i < 0 ? "" : detail[(i + 1)..];

        // Only a few arms add the value, and they add it raw without byte formatting; for example,
        // "MAIL_ATTACHMENT:5000" gives "attachment too large: 5000". All other arms drop the
        // value, so "ARCHIVE_DEPTH:5" becomes just "nested too deeply". The StartsWith guards come
        // after every exact arm, so exact codes such as ARCHIVE_DEPTH take priority over the
        // ARCHIVE_ prefix. A code like "ARCHIVE_TAR" becomes "archive format TAR". The null arm is
        // cast to string? so the whole switch has a nullable type.
        var text = code switch
        {
            "ZIP_PASSWORD" => de ? "Kennwort fehlt" : "password missing",
            "ZIP_PASSWORD_WRONG" => de ? "Kennwort aus der Mail passt nicht" : "password from the email does not fit",
            "ZIP_AES_AUTH" or "ZIP_CRC" => de ? "Entschlüsselter Inhalt fehlerhaft" : "decrypted content faulty",
            "ZIP_ENCRYPTION_UNSUPPORTED" => de ? "Verschlüsselungsart nicht unterstützt" : "encryption method not supported",
            "ZIP_ZIP64" or "ZIP_INDEX" or "ZIP_SPANNED" or "ZIP_DAMAGED" or "ZIP_PARSER" =>
                de ? "Archiv für die Entschlüsselung nicht lesbar" : "archive not readable for decryption",
            "MAX_CONTENT" => de ? "größer als die Grenze der Inhaltsprüfung" : "larger than the content check limit",
            "ARCHIVE_RATIO" => de ? "mögliche Archivbombe" : "possible archive bomb",
            "ARCHIVE_DEPTH" => de ? "zu tief verschachtelt" : "nested too deeply",
            "ARCHIVE_ENTRIES" => de ? "zu viele enthaltene Dateien" : "too many contained files",
            "ARCHIVE_PARTS" => de ? "einzelne enthaltene Dateien ungeprüft" : "some contained files unchecked",
            "TIME_LIMIT" => de ? "Zeitgrenze für enthaltene Dateien erreicht" : "time limit for contained files reached",
            "AV_BLOCKED" => de ? "vom Virenschutz gesperrt" : "blocked by the antivirus",
            "MAIL_TNEF" => de ? "Outlook-Hülle winmail.dat (nur als Ganzes geprüft)" : "Outlook wrapper winmail.dat (checked only as a whole)",
            "MSG_SMIME" or "MAIL_SMIME" or "MAIL_ENCRYPTED" => de ? "verschlüsselte Mail" : "encrypted email",
            "MAIL_SMIME_SIGNED" => de ? "signierter Inhalt in S/MIME-Hülle" : "signed content in an S/MIME wrapper",
            "MAIL_PARTS" => de ? "zu viele Teile in der Mail" : "too many parts in the email",
            "MAIL_DEPTH" => de ? "zu tief verschachtelte Mail" : "email nested too deeply",
            "MAIL_BOUNDARY" => de ? "Mail-Aufbau fehlerhaft" : "email structure faulty",
            "MAIL_ENCODING" => (de ? "unbekannte Kodierung " : "unknown encoding ") + value,
            "MAIL_ATTACHMENT" => (de ? "Anhang zu groß: " : "attachment too large: ") + value,
            "MSG_RTF_BODY" => de ? "RTF-Text der Outlook-Nachricht nicht lesbar" : "RTF text of the Outlook message not readable",
            "MSG_RTF_OBJECT" => de ? "Objekt im RTF-Text" : "object in the RTF text",
            "MSG_ATTACH_OLE" => de ? "eingebettetes OLE-Objekt" : "embedded OLE object",
            "MSG_ATTACH_REFERENCE" => de ? "Anhang nur als Verweis" : "attachment only as a reference",
            "MSG_ATTACH_METHOD" => (de ? "unbekannte Anhangsart " : "unknown attachment method ") + value,
            "MSG_RPMSG" => de ? "geschützte Nachricht (Rechteverwaltung)" : "protected message (rights management)",
            "MSG_ATTACH_SIZE" => (de ? "Anhang zu groß: " : "attachment too large: ") + value,
            "MSG_MIME_PARTS" or "MSG_ATTACH_COUNT" => de ? "zu viele Anhänge oder Teile" : "too many attachments or parts",
            "MSG_DEPTH" or "MSG_MIME_DEPTH" => de ? "zu tief verschachtelte Nachricht" : "message nested too deeply",
            "MSG_BODY" => de ? "Text der Nachricht nicht lesbar" : "message text not readable",
            "MSG_PROPERTY" or "MSG_PROPERTIES" or "MSG_MIME_BOUNDARY" =>
                de ? "Outlook-Nachricht teilweise beschädigt" : "Outlook message partly damaged",
            "MSG_ATTACH_DATA" => (de ? "Anhang beschädigt: " : "attachment damaged: ") + value,
            "PDF_ENCRYPTED" => de ? "verschlüsseltes PDF" : "encrypted PDF",
            "ISO_UDF" => de ? "UDF-Abbild (nur als Ganzes geprüft)" : "UDF image (checked only as a whole)",
            "ISO_EXTENT" or "ISO_RECORD" or "ISO_DIRECTORY" or "ISO_SIGNATURE" or "ISO_NO_DESCRIPTOR" or "ISO_NAME" =>
                de ? "Abbild beschädigt" : "image damaged",
            "ISO_ENTRIES" => de ? "zu viele Dateien im Abbild" : "too many files in the image",
            "PDF_EMBEDDED_FILTER" => (de ? "eingebettete Datei in unbekanntem Format: " : "embedded file in unknown format: ") + value,
            "PDF_EMBEDDED" => (de ? "eingebettete Datei zu groß: " : "embedded file too large: ") + value,
            "PDF_EMBEDDED_COUNT" => de ? "zu viele eingebettete Dateien" : "too many embedded files",
            "PDF_OBJECTS" or "PDF_INFLATE_LIMIT" => de ? "PDF zu umfangreich" : "PDF too extensive",
            "PDF_STREAM_DAMAGED" or "PDF_OBJSTM" => de ? "PDF teilweise beschädigt" : "PDF partly damaged",
            _ when code.StartsWith("ARCHIVE_", StringComparison.Ordinal) =>
                (de ? "Archivformat " : "archive format ") + code["ARCHIVE_".Length..],
            _ when code.StartsWith("ZIP_METHOD_", StringComparison.Ordinal) =>
                de ? "Packverfahren nicht unterstützt" : "compression method not supported",
            _ => (string?)null,
        };

        // A null text means no arm matched. The original detail is then returned whole, value
        // included, so "FOO:3" stays "FOO:3".
        return text ?? detail;
    }

    /// <summary>
    /// Format names such as PDF or ZIP use the same text in both languages. Any FileKind not listed
    /// reads as "Unknown".
    /// </summary>
    public static string FileKindName(FileKind k, bool de) => k switch
    {
        FileKind.Executable => de ? "Programm" : "Program",
        FileKind.Script => de ? "Skript" : "Script",
        FileKind.Shortcut => de ? "Verknüpfung" : "Shortcut",
        FileKind.OfficeOpenXml => de ? "Office-Dokument" : "Office document",
        FileKind.OfficeLegacy => de ? "Office-Dokument (alt)" : "Office document (legacy)",
        FileKind.Msi => de ? "Installationspaket" : "Installer package",
        FileKind.Pdf => "PDF",
        FileKind.Rtf => "RTF",
        FileKind.Html => "HTML",
        FileKind.Zip => "ZIP",
        FileKind.Rar => "RAR",
        FileKind.SevenZip => "7-Zip",
        FileKind.Gzip => "GZIP",
        FileKind.Cab => "CAB",
        FileKind.DiskImage => de ? "Abbilddatei" : "Disk image",
        FileKind.Image => de ? "Bild" : "Picture",
        FileKind.Audio => de ? "Audio" : "Audio",
        FileKind.Video => de ? "Video" : "Video",
        FileKind.Text => de ? "Text" : "Text",
        FileKind.Empty => de ? "Leer" : "Empty",
        FileKind.Mail => de ? "E-Mail" : "Email",
        FileKind.OutlookMsg => de ? "Outlook-Nachricht" : "Outlook message",
        _ => de ? "Unbekannt" : "Unknown",
    };

    /// <summary>
    /// The switch tests s?.State, so a null SignatureInfo and the NotChecked state share the first
    /// arm. Because null is already handled there, the later arms can dereference s. Valid adds the
    /// signer after a middle dot, plus a catalog note when ViaCatalog is true. Untrusted adds only
    /// the signer. Every remaining state counts as a failed check, with Code in parentheses when it
    /// is present. Example: Valid with signer "X" and ViaCatalog true gives "valid · X (catalog)"
    /// in English.
    /// </summary>
    public static string Signature(SignatureInfo? s, bool de) => s?.State switch
    {
        SignatureState.NotChecked or null => de ? "nicht geprüft" : "not checked",
        SignatureState.Valid => (de ? "gültig" : "valid") + (s.Signer is not null ? " · " + s.Signer : "") + (s.ViaCatalog ? (de ? " (Katalog)" : " (catalog)") : ""),
        SignatureState.NotSigned => de ? "nicht signiert" : "not signed",
        SignatureState.BadDigest => de ? "Inhalt passt nicht zur Signatur" : "content does not match the signature",
        SignatureState.Untrusted => (de ? "nicht vertrauenswürdig" : "not trusted") + (s.Signer is not null ? " · " + s.Signer : ""),
        _ => (de ? "Prüfung fehlgeschlagen" : "check failed") + (s.Code is not null ? " (" + s.Code + ")" : ""),
    };

    /// <summary>
    /// A missing ZoneInfo means the file carries no origin mark. Ids 0 to 4 get names, and any
    /// other id, for example 7, prints as "Zone 7" in both languages.
    /// </summary>
    public static string Zone(ZoneInfo? z, bool de) => z is null
        ? (de ? "kein Herkunftsvermerk" : "no origin mark")
        : z.ZoneId switch
        {
            0 => de ? "Dieser Rechner" : "This computer",
            1 => de ? "Lokales Netzwerk" : "Local network",
            2 => de ? "Vertrauenswürdige Seiten" : "Trusted sites",
            3 => de ? "Internet" : "Internet",
            4 => de ? "Eingeschränkte Seiten" : "Restricted sites",
            _ => "Zone " + z.ZoneId,
        };

    /// <summary>
    /// Builds one sentence of the report's limits section from a code such as "MAX_CONTENT:1048576"
    /// or "REPARSE_NOT_FOLLOWED:3". An unknown name returns the whole code unchanged.
    /// </summary>
    public static string Limit(string code, bool de)
    {
        // Split and IndexOf both use the first colon, so the name and value always match up. For
        // "MAX_CONTENT:1048576" the name is MAX_CONTENT and the value is "1048576".
        var name = code.Split(':')[0];
        var value = code.Contains(':') ? code[(code.IndexOf(':') + 1)..] : "";
        // Only MAX_CONTENT sends its value through Bytes: "1048576" becomes "1 MB", because
        // 1048576 is divided by 1024 twice to reach 1. ARCHIVE_DEPTH and REPARSE_NOT_FOLLOWED
        // insert their value as given. The other known names ignore the value.
        return name switch
        {
            "SCOPE_RISK_FORMATS" => de
                ? "Prüfumfang „Risikoformate“: Bilder, Musik, Videos und reiner Text wurden nicht inhaltlich geprüft (nur ihre Namen)."
                : "Scope “risk formats”: pictures, music, videos and plain text were not checked by content (only their names).",
            "MAX_CONTENT" => de
                ? "Dateien über " + Bytes(value, de) + " wurden nicht inhaltlich geprüft (nur Prüfsumme, Herkunft und Signatur)."
                : "Files over " + Bytes(value, de) + " were not checked by content (only checksum, origin and signature).",
            "ARCHIVE_DEPTH" => de
                ? "Archive, Mails, PDF und ISO-Abbilder wurden bis zu " + value + " Ebenen tief geöffnet; RAR, 7z, CAB, GZIP und Festplattenabbilder prüft nur der Virenschutz als Ganzes."
                : "Archives, emails, PDFs and ISO images were opened up to " + value + " levels deep; RAR, 7z, CAB, GZIP and hard-disk images are checked only as a whole by the antivirus.",
            "REPARSE_NOT_FOLLOWED" => de
                ? value + " Verknüpfungen auf andere Ordner wurden nicht verfolgt."
                : value + " links to other folders were not followed.",
            "PROVIDER_UNAVAILABLE" => de
                ? "Kein Virenschutz war über AMSI erreichbar: Nichts wurde auf bekannte Schadsoftware geprüft. Guard ersetzt keinen Virenschutz."
                : "No antivirus was reachable through AMSI: nothing was checked for known malware. Guard does not replace an antivirus.",
            "REPORT_TRUNCATED" => de
                ? "Die Liste im Bericht ist gekürzt; die Zähler sind vollständig."
                : "The list in the report is shortened; the counts are complete.",
            _ => code,
        };
    }

    /// <summary>Größenangabe mit Einheit je nach Sprache; keine Zahl bleibt wie sie ist.</summary>
    public static string Bytes(string value, bool de)
    {
        // Anything that long.TryParse rejects, including the empty string or a size already
        // carrying a unit, is returned as it was given. Valid numbers go to the long overload
        // below.
        return long.TryParse(value, out var bytes) ? Bytes(bytes, de) : value;
    }

    public static string Bytes(long bytes, bool de)
    {
        // The culture decides the separators, so 1536 bytes becomes "1,5 KB" in German and "1.5
        // KB" in English.
        var culture = CultureInfo.GetCultureInfo(de ? "de-DE" : "en-US");
        string[] units = ["B", "KB", "MB", "GB", "TB"];
        double value = bytes;
        var i = 0;
        // Divides by 1024 while the value is at least 1024, stopping at TB. Larger sizes therefore
        // stay in TB, for example "2,048 TB". A negative or small count never enters the loop and
        // keeps i at 0.
        while (value >= 1024 && i < units.Length - 1) { value /= 1024; i++; }
        // Below 1024 bytes the exact count is printed with group separators, so 999 becomes "999
        // B". Above that, values of 100 or more are rounded to whole numbers, and smaller values
        // keep at most one decimal. For example, 150000 bytes gives 146.48, printed as "146 KB",
        // while 2048 gives exactly 2, printed as "2 KB" without a trailing ".0".
        return i == 0
            ? bytes.ToString("N0", culture) + " B"
            : value.ToString(value >= 100 ? "N0" : "0.#", culture) + " " + units[i];
    }

    /// <summary>
    /// Belege als Fachwort; nur was die Kernbibliothek selbst schreibt. Unbekannte Kennungen
    /// erscheinen mit ihrem Beiwert.
    /// </summary>
    public static string Evidence(Evidence e, bool de)
    {
        // Most arms append Detail as it stands after a fixed label. SIG_BAD_DIGEST and
        // HTML_PASSWORD_FORM show "?" when Detail is empty, and SIG_UNTRUSTED trims it. Arms that
        // quote text use „…“ in German and “…” in English. An unknown code prints as "CODE:
        // detail", or just "CODE" when Detail is empty, so new evidence stays readable without a
        // translation.
        return e.Code switch
        {
            "AMSI_DETECTED" => (de ? "AMSI-Ergebnis „erkannt“ (Code " : "AMSI result “detected” (code ") + e.Detail + ")",
            "AMSI_BLOCKED" => (de ? "AMSI-Ergebnis „von der Verwaltung blockiert“ (Code " : "AMSI result “blocked by administrator” (code ") + e.Detail + ")",
            "NAME_BIDI" => de ? "Steuerzeichen für die Leserichtung im Namen" : "Reading-direction control character in the name",
            "NAME_DOUBLE_EXT" => (de ? "Scheinbare und echte Endung: " : "Apparent and real extension: ") + e.Detail,
            "NAME_PADDED" => (de ? "Leerzeichen vor der Endung " : "Spaces before the extension ") + e.Detail,
            "TYPE_MISMATCH" => (de ? "Inhalt und Endung: " : "Content and extension: ") + e.Detail,
            "SIG_BAD_DIGEST" => (de ? "Signatur von " : "Signature by ") + (e.Detail.Length > 0 ? e.Detail : "?") + (de ? ", Prüfsumme weicht ab" : ", digest differs"),
            "SIG_UNTRUSTED" => (de ? "Nicht vertrauenswürdige Signatur " : "Untrusted signature ") + e.Detail.Trim(),
            "SIG_NONE" => de ? "Keine digitale Signatur" : "No digital signature",
            "ZONE" => (de ? "Herkunftsvermerk Zone " : "Origin mark zone ") + e.Detail,
            "VBA_PROJECT" => (de ? "VBA-Projekt" : "VBA project") + (e.Detail.Length > 0 ? (de ? ", Module: " : ", modules: ") + e.Detail : ""),
            "VBA_AUTOEXEC" => (de ? "Startet von selbst: " : "Starts by itself: ") + e.Detail,
            "VBA_RISKY" => (de ? "Aufrufe: " : "Calls: ") + e.Detail,
            "XLM_MACROSHEET" => (de ? "Makroblatt " : "Macro sheet ") + e.Detail,
            "OLE_PACKAGE" => (de ? "Eingebettetes Paket" : "Embedded package") + (e.Detail.Length > 0 ? ": " + e.Detail : ""),
            "OLE_EQUATION" => de ? "Objekt des Formel-Editors 3.0" : "Equation Editor 3.0 object",
            "OLE_EMBEDDED" => (de ? "Eingebettete Objekte: " : "Embedded objects: ") + e.Detail,
            "REMOTE_TEMPLATE" => (de ? "Vorlage aus dem Netz: " : "Template from the network: ") + e.Detail,
            "REMOTE_OLE" => (de ? "Objekt aus dem Netz: " : "Object from the network: ") + e.Detail,
            "DDE_FIELD" => de ? "DDE-Feld im Text" : "DDE field in the text",
            "RTF_OBJUPDATE" => de ? "Objekt aktualisiert sich beim Öffnen (\\objupdate)" : "Object updates itself on opening (\\objupdate)",
            "ACTIVEX" => (de ? "ActiveX-Steuerelemente: " : "ActiveX controls: ") + e.Detail,
            "PDF_JAVASCRIPT" => (de ? "JavaScript-Stellen: " : "JavaScript places: ") + e.Detail,
            "PDF_OPENACTION" => (de ? "Aktion beim Öffnen: " : "Open action: ") + e.Detail,
            "PDF_AUTOACTION" => (de ? "Aktionen bei Ereignissen: " : "Event actions: ") + e.Detail,
            "PDF_LAUNCH" => (de ? "Programmstart-Aktionen: " : "Launch actions: ") + e.Detail,
            "PDF_LAUNCH_TARGET" => (de ? "Ziel: " : "Target: ") + e.Detail,
            "PDF_EMBEDDED_FILE" => (de ? "Eingebettete Dateien: " : "Embedded files: ") + e.Detail,
            "LNK_TARGET" => (de ? "Ziel: " : "Target: ") + e.Detail,
            "LNK_SCRIPT_HOST" => (de ? "Startet Skript-Programm " : "Starts script program ") + e.Detail,
            "LNK_STRONG_ARGS" => (de ? "Argumente mit: " : "Arguments with: ") + e.Detail,
            "LNK_LONG_ARGS" => (de ? "Länge der Argumente: " : "Length of arguments: ") + e.Detail,
            "LNK_DOC_ICON" => (de ? "Symbol eines Dokuments: " : "Document icon: ") + e.Detail,
            "ZIP_ENCRYPTED" => (de ? "Verschlüsselte Einträge: " : "Encrypted entries: ") + e.Detail,
            "ZIP_CONTAINS_EXECUTABLE" => (de ? "Enthält zum Beispiel: " : "Contains for example: ") + e.Detail,
            "EXT_POLICY" => (de ? "Per Richtlinie installiert, Kennung " : "Installed by policy, ID ") + e.Detail,
            "EXT_UNPACKED" => (de ? "Im Entwicklermodus aus einem Ordner geladen, Kennung " : "Loaded from a folder in developer mode, ID ") + e.Detail,
            "EXT_BY_PROGRAM" => (de ? "Von einem Programm hinzugefügt, Kennung " : "Added by a program, ID ") + e.Detail,
            "EXT_PERMISSIONS" => (de ? "Rechte: " : "Permissions: ") + e.Detail,
            "UNUSUAL_SEARCH" => (de ? "Suchanbieter: " : "Search provider: ") + e.Detail,
            "UNUSUAL_HOMEPAGE" => (de ? "Startseite: " : "Start page: ") + e.Detail,
            "UNUSUAL_STARTUP" => (de ? "Beim Start geöffnet: " : "Opened at startup: ") + e.Detail,
            "NOTIFY_SITES" => (de ? "Seiten mit Erlaubnis: " : "Sites with permission: ") + e.Detail,
            "POLICIES" => (de ? "Gesetzte Richtlinien: " : "Policies set: ") + e.Detail,
            "DANGER_TYPE" => (de ? "Einstufung des Browsers (Gefahrenstufe " : "Browser rating (danger type ") + e.Detail + (de ? "), Datei behalten" : "), file kept"),
            "WINLOGON" => (de ? "Eintrag: " : "Entry: ") + e.Detail,
            "IFEO" => (de ? "Umleitung: " : "Redirect: ") + e.Detail,
            "APPINIT" => (de ? "Geladene Bibliothek: " : "Loaded library: ") + e.Detail,
            "WMI_CONSUMER" => (de ? "Ereignisverbraucher: " : "Event consumer: ") + e.Detail,
            "FILE_MISSING" => (de ? "Fehlende Datei: " : "Missing file: ") + e.Detail,
            "DROP_FOLDER" => (de ? "Startet aus: " : "Starts from: ") + e.Detail,
            "SCRIPT_HOST" => (de ? "Skript-Programm: " : "Script program: ") + e.Detail,
            "STRONG_ARGS" => (de ? "Befehle mit: " : "Commands with: ") + e.Detail,
            "REMOTE_TOOL" => (de ? "Fernwartung: " : "Remote access: ") + e.Detail,
            "AV_BLOCKED_READ" => (de ? "Windows meldet beim Lesen „Datei enthält einen Virus“ (" : "Windows reports “file contains a virus” when reading (") + e.Detail + ")",
            "RMM_PRODUCT" => (de ? "Fernwartungsprogramm: " : "Remote access program: ") + e.Detail,
            "NAME_PRETEXT" => (de ? "Name gibt vor: „" : "Name pretends: “") + e.Detail + (de ? "“" : "”"),
            "NAME_BRAND_UNSIGNED" => (de ? "Name nennt " : "Name mentions ") + e.Detail + (de ? ", Datei ist nicht von diesem Hersteller signiert" : ", file is not signed by this vendor"),
            "MAIL_ATTACHMENT" => (de ? "Anhang einer E-Mail: " : "Email attachment: ") + e.Detail,
            "MAIL_ATTACHMENT_PROGRAM" => (de ? "Angehängtes Programm: " : "Attached program: ") + e.Detail,
            "MAIL_ARCHIVE_PASSWORD" => (de ? "Verschlüsseltes Archiv, Kennwort steht im Mailtext: " : "Encrypted archive, password is in the email text: ") + e.Detail,
            "MAIL_LINK_PROGRAM" => (de ? "Link auf ein Programm: " : "Link to a program: ") + e.Detail,
            "MAIL_LINK_ARCHIVE" => (de ? "Link auf ein Archiv: " : "Link to an archive: ") + e.Detail,
            "MAIL_LINK_IP" => (de ? "Link auf eine IP-Adresse: " : "Link to an IP address: ") + e.Detail,
            "PDF_EMBEDDED_PROGRAM" => (de ? "Eingebettetes Programm: " : "Embedded program: ") + e.Detail,
            "PDF_EINVOICE" => (de ? "Eingebettete E-Rechnung: " : "Embedded e-invoice: ") + e.Detail,
            "PDF_URI" => (de ? "Links im Dokument: " : "Links in the document: ") + e.Detail,
            "PDF_URI_PROGRAM" => (de ? "Link auf ein Programm: " : "Link to a program: ") + e.Detail,
            "PDF_URI_ARCHIVE" => (de ? "Link auf ein Archiv: " : "Link to an archive: ") + e.Detail,
            "PDF_URI_IP" => (de ? "Link auf eine IP-Adresse: " : "Link to an IP address: ") + e.Detail,
            "PDF_URI_AUTO" => (de ? "Öffnet von selbst: " : "Opens by itself: ") + e.Detail,
            "PDF_LURE" => (de ? "Text im Dokument: „" : "Text in the document: “") + e.Detail + (de ? "“" : "”"),
            "HTML_BUILDS_FILE" => (de ? "Baut im Browser eine Datei zum Speichern: " : "Builds a file for saving in the browser: ") + e.Detail,
            "HTML_EMBEDDED_PAYLOAD" => (de ? "Eingebettete Daten herausgelöst: " : "Embedded data extracted: ") + e.Detail,
            "HTML_EMBEDDED_DATA" => (de ? "Eingebettete Daten (Bytes): " : "Embedded data (bytes): ") + e.Detail,
            "HTML_PAYLOAD_PROGRAM" => (de ? "Darin ein Programm: " : "Containing a program: ") + e.Detail,
            "HTML_PASSWORD_FORM" => (de ? "Kennwortfeld, sendet an: " : "Password field, sends to: ") + (e.Detail.Length > 0 ? e.Detail : "?"),
            "HTML_REDIRECT" => (de ? "Leitet weiter nach: " : "Redirects to: ") + e.Detail,
            "ISO_HIDDEN_PROGRAM" => (de ? "Versteckt im Abbild: " : "Hidden in the image: ") + e.Detail,
            "ZIP_DECRYPTED" => (de ? "Mit dem Kennwort aus der Mail geöffnete Einträge: " : "Entries opened with the password from the email: ") + e.Detail,
            "ZONE_URL" => (de ? "Geladen von: " : "Downloaded from: ") + e.Detail,
            "DOC_LINK_EXACT" => (de ? "Dieselbe Adresse steht als Link in: " : "The same address is linked in: ") + e.Detail,
            "DOC_LINK_SITE" => (de ? "Dieselbe Website steht als Link in: " : "The same website is linked in: ") + e.Detail,
            "THREAT_NAME" => (de ? "Name laut Virenschutz: " : "Name according to the antivirus: ") + e.Detail,
            "KNOWN_FAMILY" => (de ? "Wissenskatalog (MITRE ATT&CK): " : "Knowledge catalog (MITRE ATT&CK): ") + e.Detail,
            _ => e.Code + (e.Detail.Length > 0 ? ": " + e.Detail : ""),
        };
    }

    /// <summary>
    /// Titel der Regel in der gewählten Sprache; unbekannte Regeln zeigen ihre Kennung.
    /// </summary>
    public static string RuleTitle(Finding f, bool de)
    {
        // Looks up the finding's RuleId in the rule catalog and asks the rule's title for the
        // chosen language through For(de). When the lookup fails, the raw rule id is shown
        // instead.
        return Rules.RuleCatalog.TryGet(f.RuleId, out var rule) ? rule.Title.For(de) : f.RuleId;
    }
}
