/*
 * Settings page view model that shares the main view model's settings object and data store. It
 * copies the content size limit and archive depth from the settings at construction, then writes
 * each later change back and saves at once. It also provides the capability list in the current
 * language, the embedded third-party notices, the data folder path and a version line. A
 * screenshot mode hides the real data folder and stops the data command.
 */
using System.Windows;
using BribeRio.Guard.Core.Rules;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace BribeRio.Guard.App.ViewModels;

/// <summary>Settings: runtime presets, declared capabilities, third-party notices, data folder.</summary>
public sealed partial class SettingsViewModel : ObservableObject, IPage
{
    private readonly MainViewModel _main;

    /// <summary>
    /// Size limits in MB offered for selection. The constructor copies the stored value as it is,
    /// so that value need not be one of these three.
    /// </summary>
    public int[] SizeOptions { get; } = [16, 64, 256];
    public int[] DepthOptions { get; } = [1, 2, 3, 4, 5];

    public SettingsViewModel(MainViewModel main)
    {
        _main = main;
        // Assigning the backing fields, not the generated properties, skips OnMaxMbChanged and
        // OnDepthChanged, so loading the page does not save the settings it just read.
        _maxMb = main.Settings.MaxContentMb;
        _depth = main.Settings.ArchiveDepth;
        // Capabilities builds a new list on every read, based on Loc.De. Raising its change here
        // makes bindings read it again after a language switch.
        Loc.Instance.LanguageChanged += () => OnPropertyChanged(nameof(Capabilities));
    }

    public MainViewModel Main => _main;
    /// <summary>
    /// In screenshot mode a generic path built from an environment variable is shown, so the real
    /// data folder does not appear on screen.
    /// </summary>
    public string DataFolder => _main.ScreenshotMode ? @"%LOCALAPPDATA%\BribeRio Guard" : _main.Data.Root;
    public string VersionLine => Loc.F("set.version", _main.Version, RuleCatalog.Version);
    /// <summary>
    /// Raised each time the page is shown, so the line is read again with the current app version
    /// and rule catalog version.
    /// </summary>
    public void OnShown() => OnPropertyChanged(nameof(VersionLine));

    /// <summary>What the engine actually does – and does not do.</summary>
    public IReadOnlyList<Capability> Capabilities => Loc.De
        ? [
            new(true, "Dateien, Ordner und Laufwerke auf Anfrage: Art am Inhalt, Prüfsumme, Herkunft, Signatur"),
            new(true, "Bekannte Schadsoftware über Ihren Virenschutz (AMSI), nicht mit einer eigenen Engine"),
            new(true, "Makros, eingebettete Objekte und Vorlagen in Office, aktive Inhalte in PDF, Verknüpfungen mit Befehlen"),
            new(true, "E-Mails (.eml, Outlook-.msg): jeder Anhang wie eine Datei, Kennwort-ZIPs mit dem Kennwort aus der Mail, Links im Text"),
            new(true, "PDF: eingebettete Dateien werden herausgelöst und geprüft (E-Rechnung erkannt, kein Befund), Links und Köder"),
            new(true, "HTML-Anhänge: im Browser zusammengebaute Dateien (HTML-Schmuggel) werden herausgelöst und geprüft"),
            new(true, "Downloads, die aus einem Link in einem geprüften Dokument stammen – auch gültig signierte"),
            new(true, "Wissenskatalog MITRE ATT&CK (886 Familien): erklärt den Namen, den Defender nennt – erkennt nichts"),
            new(true, "ZIP-Archive und ISO-Abbilder bis zur eingestellten Tiefe; RAR, 7z, CAB, VHD nur als Ganzes über den Virenschutz"),
            new(true, "Autostarts, Dienste, Aufgaben, Sicherheitszustand von Windows, installierte Programme (Liste)"),
            new(true, "Erweiterungen, Einstellungen und Downloads von Chrome, Edge und Firefox (nur gewählte Profile)"),
            new(true, "Quarantäne mit Zurücklegen, Berichte mit Schwärzung"),
            new(false, "Kein Echtzeitschutz und keine Überwachung im Hintergrund (geplant für Stufe 2)"),
            new(false, "Kein Abgleich mit Online-Datenbanken, keine Prüfung von Speicher, Firmware oder Cloud-Konten"),
            new(false, "Kein Abgleich installierter Programme mit bekannten Schwachstellen (geplant)"),
            new(false, "Ersetzt keinen Virenschutz"),
        ]
        :
        [
            new(true, "Files, folders and drives on request: kind by content, checksum, origin, signature"),
            new(true, "Known malware through your antivirus (AMSI), not with an engine of its own"),
            new(true, "Macros, embedded objects and templates in Office, active content in PDF, shortcuts with commands"),
            new(true, "Emails (.eml, Outlook .msg): every attachment like a file, password ZIPs with the password from the email, links in the text"),
            new(true, "PDF: embedded files are extracted and checked (e-invoice recognized, no finding), links and lures"),
            new(true, "HTML attachments: files assembled in the browser (HTML smuggling) are extracted and checked"),
            new(true, "Downloads that come from a link in a checked document – validly signed ones too"),
            new(true, "MITRE ATT&CK knowledge catalog (886 families): explains the name Defender gives – detects nothing"),
            new(true, "ZIP archives and ISO images down to the set depth; RAR, 7z, CAB, VHD only as a whole through the antivirus"),
            new(true, "Autostarts, services, tasks, Windows security state, installed programs (list)"),
            new(true, "Extensions, settings and downloads of Chrome, Edge and Firefox (chosen profiles only)"),
            new(true, "Quarantine with restore, reports with redaction"),
            new(false, "No real-time protection and no background monitoring (planned for stage 2)"),
            new(false, "No online database lookups, no checks of memory, firmware or cloud accounts"),
            new(false, "No check of installed programs against known vulnerabilities (planned)"),
            new(false, "Does not replace an antivirus"),
        ];

    /// <summary>
    /// The embedded resource is opened and read in full on every get. If the resource is not found,
    /// a localized message is returned instead of the text.
    /// </summary>
    public string NoticesText
    {
        get
        {
            using var stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("THIRD-PARTY-NOTICES.txt");
            if (stream is null)
                return Loc.De ? "Die Hinweise fehlen in dieser Fassung." : "The notices are missing from this version.";
            using var reader = new System.IO.StreamReader(stream);
            return reader.ReadToEnd();
        }
    }

    [RelayCommand]
    private void OpenData()
    {
        // In screenshot mode the command does nothing. Otherwise the folder is created first
        // (nothing happens if it already exists), so Explorer can open it even before anything has
        // been written there.
        if (!_main.ScreenshotMode)
        {
            System.IO.Directory.CreateDirectory(_main.Data.Root);
            _main.ShowInExplorer(_main.Data.Root);
        }
    }

    /// <summary>
    /// Opening and closing the notices only set the ShowNotices flag.
    /// </summary>
    [RelayCommand] private void OpenNotices() => ShowNotices = true;
    [RelayCommand] private void CloseNotices() => ShowNotices = false;
    [RelayCommand] private void OpenWebsite() => _main.OpenUrl("https://guard.briberio.com/");

    [ObservableProperty] private int _maxMb;
    [ObservableProperty] private int _depth;
    [ObservableProperty] private bool _showNotices;

    /// <summary>
    /// Each change writes the value into the shared settings and saves the whole settings object
    /// right away. For example, picking 256 sets MaxContentMb to 256 and saves it.
    /// </summary>
    partial void OnMaxMbChanged(int value) { _main.Settings.MaxContentMb = value; _main.Data.SaveSettings(_main.Settings); }
    partial void OnDepthChanged(int value) { _main.Settings.ArchiveDepth = value; _main.Data.SaveSettings(_main.Settings); }
}
