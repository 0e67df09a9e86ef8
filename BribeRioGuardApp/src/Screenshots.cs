/*
 * Renders screenshots of the main window filled with invented sample data, or of a real scan of a
 * generated folder, and saves them as PNG files. Run is the entry point. It creates a temporary
 * folder, writes sample files into it and scans them through FileScanner with SampleScanner. It
 * then either hands that folder to LiveScan for a scan with the AMSI provider, or fills a
 * MainViewModel with sample quarantine, security, system, browser and report data. Prepare chooses
 * the page before the window is shown, Settle lets layout and bindings finish, and SavePng
 * captures the window content. Errors go to a file next to the output, the temporary folder is
 * deleted and the application shuts down with an exit code.
 */
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using BribeRio.Guard.Core.Browser;
using BribeRio.Guard.Core.Inventory;
using BribeRio.Guard.Core.Model;
using BribeRio.Guard.Core.Providers;
using BribeRio.Guard.Core.Quarantine;
using BribeRio.Guard.Core.Reports;
using BribeRio.Guard.Core.Rules;
using BribeRio.Guard.Core.Scanning;
using BribeRio.Guard.Core.Storage;
using BribeRio.Guard.Core.Trust;
using BribeRio.Guard.App.ViewModels;
using System.Threading.Tasks;

namespace BribeRio.Guard.App;

/// <summary>
/// Erzeugt Screenshots der Oberfläche mit frei erfundenen Musterdaten. Der Prüf-Dienst wird durch
/// einen Stand-in ersetzt, der nur die Kennung <see cref="Marker"/> als Fund meldet.
/// </summary>
internal static class Screenshots
{
    /// <summary>
    /// SampleScanner reports a detection for any content that holds the ASCII bytes of this text,
    /// so only the generated script files that embed it come out as detected.
    /// </summary>
    private const string Marker = "OOGUARD-MUSTER-FUND-2026";
    /// <summary>
    /// Path shown in place of the temporary folder: the report JSON and the quarantine metadata are
    /// rewritten so this path, not the temporary one, appears in the pictures.
    /// </summary>
    private const string ShownRoot = @"C:\Users\Muster\Downloads";

    /// <summary>Geschütztes Muster-ZIP für den Anhang der Muster-Mail.</summary>
    private const string SampleZipBase64 = "UEsDBBQACQBjAHZfiV0AAAAAAAAAAAAAAAATACsAUmVjaG51bmctMjAyNi0xMi5qc3V4CwABBAAAAAAEAAAAAAGZBwABAEFFAwgAVVQNAAegNBlroDQZa6A0GWtoqkEyNbfteH+hb/miTqr1MEeNG+6Spta0DPnbldAqgwOaqSKmJvKHookAsKMR1cDUQbxCzvJu6V6hjVdOmJodw1BLBwjtFJbUQQAAACMAAABQSwECFAMUAAkAYwB2X4ld7RSW1EEAAAAjAAAAEwAjAAAAAAAAAAAAtoEAAAAAUmVjaG51bmctMjAyNi0xMi5qc3V4CwABBAAAAAAEAAAAAAGZBwABAEFFAwgAVVQFAAGgNBlrUEsFBgAAAAABAAEAZAAAAK0AAAAAAA==";

    /// <summary>
    /// Nothing awaits this async void method, so results leave only as files and as the exit code
    /// given to Shutdown: 0 on success, 1 after a caught exception, 2 from the dispatcher handler,
    /// and for "live-scan" whatever LiveScan returns (0 or 3).
    /// </summary>
    public static async void Run(string outPath, string view, bool dark, string lang, int width, int height)
    {
        // Eight hex characters of a new GUID give each run its own folder; everything the run
        // writes, except the output files, lies below it, so one TryDelete removes it all.
        string temp = Path.Combine(Path.GetTempPath(), "BribeRio Guard Muster " + Guid.NewGuid().ToString("N")[..8]);
        int exit = 0;
        // Exceptions thrown by other dispatcher work, for example bindings or view-model callbacks
        // while Settle waits, never reach the catch below; this handler writes them to the same
        // error file, cleans up and ends with exit code 2.
        Application.Current.DispatcherUnhandledException += (_, e) =>
        {
            File.WriteAllText(outPath + ".error.txt", e.Exception.ToString());
            e.Handled = true;
            TryDelete(temp);
            Application.Current.Shutdown(2);
        };
        try
        {
            string downloads = Path.Combine(temp, "Downloads");
            Directory.CreateDirectory(downloads);
            var provider = new SampleScanner();
            // The sample folder is written and scanned before the view branch, so the live-scan
            // view scans these same files again with the real provider.
            ScanReport current = SampleScan(downloads, provider);
            if (view == "live-scan")
            {
                // The return below skips the shared cleanup at the end of the method, so this
                // branch deletes the folder and shuts down itself.
                exit = await LiveScan(downloads, Path.Combine(temp, "Live-Daten"), outPath, dark, lang, width, height);
                TryDelete(temp);
                Application.Current.Shutdown(exit);
                return;
            }
            var data = new GuardData(Path.Combine(temp, "Daten")) { ReadOnly = true };
            // The quarantine folder of this data is filled before the view model is created from
            // it.
            SampleQuarantine(data, temp);

            var main = new MainViewModel(data, provider, withStartup: true);
            // Only "de" and "en" switch the language; any other value keeps the current one. This
            // must happen before the sample data is built, because SampleBrowser and Prepare pick
            // their texts through Loc at that moment.
            if (lang is "de" or "en")
                Loc.Instance.SetLanguage(lang);
            main.SetTheme(dark, persist: false);
            // Only the two home views get the all-good updates item; every other view shows the
            // updates item in the attention state.
            main.Security = SampleSecurity(view is "home-ok" or "home-new");
            main.LastReport = current;
            SampleSystem(main);
            SampleBrowser(main);
            // ToList runs the iterator once. Enumerating SampleReports again would build new
            // report objects with new timestamps, so SetSample and UpdateProfiles would no longer
            // work on the same reports.
            var reports = SampleReports(current).ToList();
            main.Reports.SetSample(reports);
            main.Scan.UpdateProfiles(reports.Select(e => e.Report));
            main.UpdateBadges();
            main.Overview.Refresh();

            // ShowActivated and ShowInTaskbar are false so the off-screen window neither takes
            // focus nor shows in the taskbar.
            var window = new MainWindow
            {
                DataContext = main,
                // Links vom sichtbaren Bereich, damit das Fenster nicht auf dem Bildschirm erscheint.
                WindowStartupLocation = WindowStartupLocation.Manual,
                Left = SystemParameters.VirtualScreenLeft - width - 400,
                Top = SystemParameters.VirtualScreenTop,
                Width = width, Height = height,
                ShowActivated = false, ShowInTaskbar = false
            };

            // The page is chosen before Show so the first layout already uses it; the selections
            // in the switch below are made only after the window is shown and has settled.
            Prepare(main, view, current);
            window.Show();
            await Settle();
            switch (view)
            {
                case "scan-detail":
                    // Each selection falls back to the first item when nothing matches, and stays
                    // null when the list is empty.
                    main.Scan.SelectedItem = main.Scan.Items.FirstOrDefault(i => i.Item.Effective == ItemOutcome.Detected)
                                             ?? main.Scan.Items.FirstOrDefault();
                    break;
                case "scan-mail":
                    main.Scan.SelectedItem = main.Scan.Items.FirstOrDefault(i => i.Item.OpenedWithMailPassword)
                                             ?? main.Scan.Items.FirstOrDefault();
                    break;
                case "scan-mail-message":
                    // InnerPath null picks the mail file itself rather than an entry found inside
                    // it.
                    main.Scan.SelectedItem = main.Scan.Items.FirstOrDefault(i => i.Item.Kind == FileKind.Mail && i.Item.InnerPath is null)
                                             ?? main.Scan.Items.FirstOrDefault();
                    break;
                case "quarantine":
                    main.QuarantinePage.Selected = main.QuarantinePage.Items.FirstOrDefault();
                    break;
                case "autostarts":
                    main.System.Selected = main.System.Autostarts.FirstOrDefault();
                    break;
                case "extensions":
                    main.Browser.Selected = main.Browser.Extensions.FirstOrDefault();
                    break;
                case "reports":
                    main.Reports.Selected = main.Reports.Items.FirstOrDefault();
                    break;
            }
            // A second settle gives the detail area of the new selection time to lay out before
            // the capture.
            await Settle();
            // The content element is captured, not the window with its frame.
            SavePng((FrameworkElement)window.Content, outPath, width, height);
            window.Close();
        }
        catch (Exception ex)
        {
            // Failures in setup, in LiveScan or in the capture end here with exit code 1; the
            // output file name plus ".error.txt" holds the details.
            File.WriteAllText(outPath + ".error.txt", ex.ToString());
            exit = 1;
        }
        // TryDelete swallows IO and access errors, so a locked file leaves the folder behind but
        // the application still shuts down.
        TryDelete(temp);
        Application.Current.Shutdown(exit);
    }

    /// <summary>
    /// Startet die Prüfung echt über die Oberfläche mit dem Virenschutz über AMSI und hält das fertige
    /// Fenster fest.
    /// </summary>
    private static async Task<int> LiveScan(string folder, string dataDir, string outPath, bool dark, string lang, int width, int height)
    {
        // This GuardData is not read-only and lives inside the temporary folder, so the reports
        // the scan stores land there and are counted by LoadReports below.
        var main = new MainViewModel(new GuardData(dataDir), new AmsiScanner("BribeRio Guard"), withStartup: true);
        if (lang is "de" or "en")
            Loc.Instance.SetLanguage(lang);
        main.SetTheme(dark, persist: false);

        var window = new MainWindow
        {
            DataContext = main,
            WindowStartupLocation = WindowStartupLocation.Manual,
            Left = SystemParameters.VirtualScreenLeft - width - 400,
            Top = SystemParameters.VirtualScreenTop,
            Width = width, Height = height,
            ShowActivated = false, ShowInTaskbar = false
        };
        window.Show();
        await Settle();

        // Custom mode with the sample folder as its only root, so only the files written by
        // SampleScan are checked.
        main.StartScan(ScanMode.Custom, roots: [folder]);
        // Read right after StartScan so the text file records whether the scan was already running
        // at that point.
        bool sawRunning = main.Scan.IsRunning;
        // Polls every 100 ms. After three minutes the picture is taken anyway, and the return
        // value marks the run as unfinished.
        var deadline = DateTime.UtcNow.AddMinutes(3);
        while (!main.Scan.IsDone && DateTime.UtcNow < deadline)
            await Task.Delay(100);
        await Settle();

        SavePng((FrameworkElement)window.Content, outPath, width, height);
        // The diagnostic text below lists the state, the provider names, the report counts and
        // every result row, so the picture can be checked against the data.
        var report = main.Scan.Report;
        // Die erhobenen Daten neben dem Bild ablegen, damit ihre Richtigkeit nachvollzogen werden kann.
        var diag = new System.Text.StringBuilder()
            .AppendLine($"Lief an: {sawRunning}; fertig: {main.Scan.IsDone}; Ergebnis: {main.Scan.ResultState} / {main.Scan.ResultTitle}")
            .AppendLine($"Virenschutz: {(main.Provider.Available ? string.Join(", ", main.Provider.ProviderNames) : "keiner")}")
            .AppendLine(report is null ? "Kein Bericht." : $"Zustand {report.State}; Dateien {report.Counts.Total}; Funde {report.Counts.Detected}; Verdacht {report.Counts.Suspicious}; Hinweise {report.Counts.Hints}; ungeprüft {report.Counts.Unchecked}; ohne Befund {report.Counts.NoFinding}")
            .AppendLine($"Gespeicherte Berichte: {main.Data.LoadReports(5).Count}");
        foreach (var i in main.Scan.Items)
            diag.AppendLine($"  {i.OutcomeText}: {i.Name} – {i.Reason}");
        // The diagnostics go to the output path plus ".txt", beside the PNG.
        File.WriteAllText(outPath + ".txt", diag.ToString());

        window.Close();
        // Returns 0 only when the scan finished and produced a report; otherwise 3.
        return main.Scan.IsDone && report is not null ? 0 : 3;
    }

    /// <summary>
    /// Maps a view name to a page or tool. Unknown names show the overview, and "about" only sets
    /// ShowAbout without changing the page.
    /// </summary>
    private static void Prepare(MainViewModel main, string view, ScanReport report)
    {
        switch (view)
        {
            case "home-ok":
                // home-ok replaces the last report with CleanReport so the overview shows a
                // finished run with no findings; home-new clears it so the overview looks as if no
                // scan has run yet.
                main.LastReport = CleanReport(report.Provider);
                main.Navigate("overview");
                break;
            case "home-new":
                main.LastReport = null;
                main.Navigate("overview");
                break;
            case "scan":
                main.Navigate("scan");
                break;
            case "scan-running":
                main.Navigate("scan");
                // The running state is set by hand and matches the text. 3,412,000,000 of
                // 5,506,000,000 bytes is about 0.62, and the live counts 1 + 2 + 3 + 4 + 1133 add
                // up to the 1,143 of 1,842 files named in the progress text.
                main.Scan.Phase = ScanPhaseUi.Running;
                main.Scan.Counting = false;
                main.Scan.Progress = 0.62;
                main.Scan.ProgressText = Loc.F("scan.progress", Fmt.Number(1143), Fmt.Number(1842),
                    Fmt.Size(3_412_000_000), Fmt.Size(5_506_000_000));
                main.Scan.CurrentPath = @"C:\Users\Muster\Desktop\Projekte\Angebote 2026\Angebot_Dezember.docx";
                main.Scan.Live = new ScanCounts { Detected = 1, Suspicious = 2, Hints = 3, Unchecked = 4, NoFinding = 1133 };
                break;
            case "confirm":
                main.Navigate("scan");
                main.Scan.ShowStoredReport(report);
                // The confirmation text names the script file that SampleScan writes, over the
                // stored report.
                main.ConfirmText = Loc.F("q.confirmMove", "Lieferschein-Scan.js");
                break;
            case "scan-done":
            case "scan-mail":
            case "scan-detail":
            case "scan-mail-message":
                // These four views share the same stored report; Run picks the selected row for
                // each after the window settles.
                main.Navigate("scan");
                main.Scan.ShowStoredReport(report);
                break;
            case "quarantine":
                main.Navigate("quarantine");
                break;
            case "tools":
                main.Navigate("tools");
                break;
            case "autostarts":
                main.OpenTool("autostarts");
                break;
            case "state":
                main.OpenTool("state");
                break;
            case "software":
                main.OpenTool("software");
                break;
            case "extensions":
                main.OpenTool("extensions");
                break;
            case "browsersettings":
                main.OpenTool("browsersettings");
                break;
            case "downloads":
                main.OpenTool("downloads");
                break;
            case "reports":
                main.Navigate("reports");
                break;
            case "settings":
                main.Navigate("settings");
                break;
            case "about":
                main.ShowAbout = true;
                break;
            default:
                main.Navigate("overview");
                break;
        }
    }

    /// <summary>Ein vollständiger Bericht mit einem geprüften, sauberen Durchlauf.</summary>
    private static ScanReport CleanReport(ProviderInfo provider) => new()
    {
        Mode = ScanMode.Quick,
        State = ScanState.Completed,
        StartedUtc = DateTimeOffset.UtcNow.AddHours(-2),
        FinishedUtc = DateTimeOffset.UtcNow.AddHours(-2).AddMinutes(3),
        Provider = provider,
        Roots = [ShownRoot],
        Counts = new ScanCounts
        {
            Total = 1842,
            NoFinding = 1196,
            Hints = 2,
            Skipped = 644
        }
    };

    /// <summary>
    /// Legt einen typischen Downloads-Ordner mit Musterdateien an und prüft ihn mit dem Stand-in.
    /// </summary>
    private static ScanReport SampleScan(string downloads, IContentScanner provider)
    {
        // Each internet file gets this zone record, with its file name appended to HostUrl; files
        // written with web set to false get no zone record.
        var zone = new ZoneInfo(3, "https://download.beispiel.invalid/dateien/", "https://mail.beispiel.invalid/");
        // Dateien, die die Regeln treffen: ein Skript, eine ausführbare Datei mit Doppelendung,
        // ein Archiv mit einer Verknüpfung, die ein Skript startet, und ein PDF-Formular mit JavaScript, alle aus dem Internet.
        Write("Lieferschein-Scan.js", System.Text.Encoding.ASCII.GetBytes("var a='" + Marker + "';"));
        // PeStub gives the double-extension file executable-looking content.
        Write("Rechnung_4711.pdf.exe", PeStub());
        // The archive holds a single shortcut built by Lnk whose target is the shell executable,
        // with the argument text passed unchanged.
        Write("Angebot_Dezember.zip", Zip(new() { ["Angebot_Dezember.pdf.lnk"] = Lnk(@"C:\Windows\System32\WindowsPowerShell\v1.0\powershell.exe", "-w hidden -enc SQBFAFgAIAAoAE4AZQB3AC0ATwBiAGoAZQBjAHQAKQA=") }));
        Write("Formular_Reisekosten.pdf", "%PDF-1.6\n1 0 obj<</Type/Catalog/AcroForm 2 0 R>>endobj\n2 0 obj<</S/JavaScript/JS(AFNumber_Format(2,0,0,0,\"\",true);)>>endobj\n%%EOF"u8.ToArray());
        // EncryptedZip builds only the archive structure, with an entry marked as encrypted.
        Write("Altes_Archiv.zip", EncryptedZip("Belege_2019.xlsx"), web: false);
        Write("Handbuch_Drucker.pdf", "%PDF-1.7\n1 0 obj<</Type/Catalog>>endobj\n%%EOF"u8.ToArray());
        Write("Preisliste.csv", "Artikel;Preis\nA;1\n"u8.ToArray(), web: false);
        // The bytes begin with the JPEG start-of-image marker, so the file is recognised by
        // content as well as by name.
        Write("Foto_Lager.jpg", new byte[] { 0xFF, 0xD8, 0xFF, 0xE0, 0, 0x10, 0x4A, 0x46 }, web: false);
        // The mail carries the password in its text and the protected archive as an attachment, so
        // opening it with the mail password can be shown.
        Write("Rechnung_Dezember.eml", System.Text.Encoding.ASCII.GetBytes(SampleMail()), web: false);

        // The report goes through JSON so the temporary folder can be swapped for ShownRoot as
        // plain text. Backslashes are doubled on both sides because JSON escapes each one: a
        // folder such as C:\Temp appears as C:\\Temp in the serialized text.
        ScanReport report = ReportWriter.ReadJson(ReportWriter.Json(
            new FileScanner(provider).Run(new ScanOptions { Mode = ScanMode.Quick, Roots = [downloads], Gentle = false }))
            .Replace(downloads.Replace(@"\", @"\\"), ShownRoot.Replace(@"\", @"\\")));
        // Damit der Durchlauf wie eine Prüfung des ganzen Rechners wirkt, bekommt er größere Zahlen.
        report.Counts.Total += 1834;
        report.Counts.NoFinding += 1188;
        report.Counts.Skipped += 646;
        return report;

        // Overwrites any file of the same name. When web is true it also attaches the zone record
        // for that file.
        void Write(string name, byte[] data, bool web = true)
        {
            string path = Path.Combine(downloads, name);
            File.WriteAllBytes(path, data);
            if (web)
                MarkOfTheWeb.Write(path, zone with { HostUrl = zone.HostUrl + name });
        }
    }

    /// <summary>Eine harmlose Rechnungsmail als .eml-Datei mit geschütztem ZIP-Anhang und dem Passwort im Text.</summary>
    private static string SampleMail() =>
        "From: Beispiel Versand GmbH <rechnung@beispiel.invalid>\r\n" +
        "To: max.muster@beispiel.invalid\r\n" +
        "Subject: Rechnung Dezember\r\n" +
        "Date: Wed, 09 Dec 2026 09:12:00 +0100\r\n" +
        "Message-ID: <muster-1@beispiel.invalid>\r\n" +
        "MIME-Version: 1.0\r\n" +
        "Content-Type: multipart/mixed; boundary=\"MUSTER\"\r\n\r\n" +
        "--MUSTER\r\n" +
        "Content-Type: text/plain; charset=utf-8\r\n\r\n" +
        "Guten Tag,\r\nanbei die Rechnung fuer Dezember. Das Archiv ist geschuetzt, das Passwort lautet: Rech2026\r\n\r\n" +
        "--MUSTER\r\n" +
        "Content-Type: application/zip\r\n" +
        "Content-Disposition: attachment; filename=\"Rechnung_Dezember.zip\"\r\n" +
        "Content-Transfer-Encoding: base64\r\n\r\n" +
        SampleZipBase64 + "\r\n" +
        "--MUSTER--\r\n";

    /// <summary>Legt zwei Muster-Gegenstände in die Quarantäne und ersetzt darin den Quellpfad durch den Musterpfad.</summary>
    private static void SampleQuarantine(GuardData data, string temp)
    {
        // The two items are written to their own folder first, and Isolate takes them from there.
        string src = Path.Combine(temp, "Q-Quelle");
        Directory.CreateDirectory(src);
        var store = new QuarantineStore(data.QuarantineDir);
        // Two items with fixed rules: the double-extension .scr under GN-002 as suspicious with
        // name evidence, and the script under GA-001 as detected with AMSI evidence.
        foreach (var (name, rule) in new[] { ("Zahlungserinnerung.pdf.scr", "GN-002"), ("Paket-Info.js", "GA-001") })
        {
            // Only the .js item embeds Marker; the other gets the same PE-like bytes as the
            // downloads sample.
            byte[] bytes = name.EndsWith(".js") ? System.Text.Encoding.ASCII.GetBytes("var b='" + Marker + "';") : PeStub();
            string path = Path.Combine(src, name);
            File.WriteAllBytes(path, bytes);
            // The hash is the hex SHA-256 of exactly the bytes just written, so it matches the
            // stored file.
            QuarantineResult r = store.Isolate(path, Convert.ToHexString(SHA256.HashData(bytes)), rule == "GA-001" ? ItemOutcome.Detected : ItemOutcome.Suspicious,
                [new Finding
                {
                    // Rule id, version, kind, severity and confidence are copied from the catalog
                    // so the entries display like real ones; the finding id is "muster" plus the
                    // rule id.
                    Id = "muster" + rule, RuleId = RuleCatalog.Get(rule).Id, RuleVersion = RuleCatalog.Get(rule).Version,
                    Kind = RuleCatalog.Get(rule).Kind, Severity = RuleCatalog.Get(rule).Severity, Confidence = RuleCatalog.Get(rule).Confidence,
                    Evidence = rule == "GA-001"
                        ? [new Evidence("amsi", "AMSI_DETECTED", "32768")]
                        : [new Evidence("name", "NAME_DOUBLE_EXT", ".pdf → .scr")]
                }]);
            // When Isolate returns no item, the metadata is left untouched.
            if (r.Item is { })
            {
                // The metadata lies in a folder named after the item id under the store root. Its
                // source path is replaced the same way as in SampleScan, with JSON-doubled
                // backslashes.
                string meta = Path.Combine(store.Root, r.Item.Id, "item.json");
                File.WriteAllText(meta, File.ReadAllText(meta).Replace(src.Replace(@"\", @"\\"), ShownRoot.Replace(@"\", @"\\")));
            }
        }
    }

    /// <summary>
    /// Builds a fixed security snapshot. Each Text2 carries the German and the English text, and
    /// allGood decides only the state of the updates item.
    /// </summary>
    private static SecuritySnapshot SampleSecurity(bool allGood)
    {
        var s = new SecuritySnapshot
        {
            AmsiProviders = ["Microsoft Defender Antivirus"],
            Elevated = false,
            OsName = "Windows 11 Pro 25H2 (Build 26200.7462)"
        };
        Add("av", StateLevel.Good, new Text2("Virenschutz", "Antivirus"), new Text2("Microsoft Defender Antivirus", "Microsoft Defender Antivirus"),
            new Text2("Eingeschaltet und laut Windows aktuell.", "Turned on and up to date according to Windows."));
        Add("defender", StateLevel.Good, new Text2("Microsoft Defender", "Microsoft Defender"), new Text2("Echtzeitschutz an", "Real-time protection on"),
            new Text2("Erkennungsdaten 1.443.512.0 vom 09.12.2026 07:12, Manipulationsschutz an.", "Detection data 1.443.512.0 of 12/9/2026 7:12 AM, tamper protection on."));
        Add("amsi", StateLevel.Good, new Text2("Inhaltsprüfung für Guard", "Content check for Guard"), new Text2("Microsoft Defender Antivirus", "Microsoft Defender Antivirus"),
            new Text2("Guard übergibt geprüfte Inhalte über AMSI an diesen Virenschutz.", "Guard hands checked content to this antivirus through AMSI."));
        Add("firewall", StateLevel.Good, new Text2("Firewall", "Firewall"), new Text2("Windows-Firewall an", "Windows Firewall on"),
            new Text2("In allen Netzwerkprofilen eingeschaltet.", "Turned on in all network profiles."));
        Add("os", StateLevel.Good, new Text2("Windows", "Windows"), new Text2(s.OsName, s.OsName),
            new Text2("Sicherheitsupdates bis 12.10.2027 (Windows 11 25H2, Home/Pro).", "Security updates until 10/12/2027 (Windows 11 25H2, Home/Pro)."));
        // The good variant names a recent update. The other marks the item as needing attention
        // and tells the user what to do.
        if (allGood)
            Add("updates", StateLevel.Good, new Text2("Windows-Updates", "Windows updates"), new Text2("Zuletzt 05.12.2026", "Last 12/5/2026"),
                new Text2("Vor 4 Tagen.", "4 days ago."));
        else
            Add("updates", StateLevel.Attention, new Text2("Windows-Updates", "Windows updates"), new Text2("Zuletzt 21.10.2026", "Last 10/21/2026"),
                new Text2("Seit 49 Tagen kein Update installiert. Windows Update öffnen und Updates installieren.", "No update installed for 49 days. Open Windows Update and install updates."));
        Add("uac", StateLevel.Good, new Text2("Benutzerkontensteuerung", "User Account Control"), new Text2("An", "On"));
        Add("secureboot", StateLevel.Good, new Text2("Sicherer Start", "Secure Boot"), new Text2("An", "On"));
        Add("smartscreen", StateLevel.Good, new Text2("SmartScreen für Apps und Dateien", "SmartScreen for apps and files"), new Text2("An", "On"));
        Add("rdp", StateLevel.Info, new Text2("Remotedesktop", "Remote Desktop"), new Text2("Eingeschaltet", "Turned on"),
            new Text2("Andere Rechner können sich anmelden. Nur eingeschaltet lassen, wenn Sie es nutzen, und starke Kennwörter verwenden.", "Other computers can sign in. Keep it on only if you use it, with strong passwords."));
        return s;

        // Every item gets the source "Muster"; items added without a detail pass null.
        void Add(string key, StateLevel level, Text2 title, Text2 value, Text2? detail = null) =>
            s.Items.Add(new StateItem(key, level, title, value, detail, "Muster"));
    }
    /// <summary>
    /// Builds a finding from the catalog entry of ruleId, copying its id, version, kind, severity
    /// and confidence. Id comes from Classifier.FindingId applied to the key and the rule id.
    /// </summary>
    private static Finding F(string ruleId, string key, params Evidence[] ev)
    {
        DetectionRule r = RuleCatalog.Get(ruleId);
        return new Finding
        {
            RuleId = r.Id, RuleVersion = r.Version, Kind = r.Kind, Severity = r.Severity, Confidence = r.Confidence,
            Evidence = ev, Id = Classifier.FindingId(key, ruleId)
        };
    }

    /// <summary>
    /// Fills the tools pages with seven autostart entries, three of which carry findings, and seven
    /// installed programs. The last program has no version, publisher or date.
    /// </summary>
    private static void SampleSystem(MainViewModel main)
    {
        var list = new List<AutostartEntry>
        {
            Entry("Updater", AutostartSource.RegistryRun, @"HKCU\Software\Microsoft\Windows\CurrentVersion\Run",
                @"powershell.exe -w hidden -enc SQBFAFgAIAAoAE4AZQB3AC0ATwBiAGoAZQBjAHQAKQA=",
                @"C:\Windows\System32\WindowsPowerShell\v1.0\powershell.exe", new SignatureInfo(SignatureState.Valid, "Microsoft Windows", true), machine: false, toggle: true, enabled: true,
                F("AU-003", "u", new Evidence("autostart", "SCRIPT_HOST", "powershell.exe"),
                    new Evidence("autostart", "STRONG_ARGS", "-enc -w hidden"))),
            Entry("Druckerhilfe", AutostartSource.RegistryRun, @"HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Run",
                @"""C:\Users\Muster\AppData\Local\Temp\prnhelp.exe"" /tray", @"C:\Users\Muster\AppData\Local\Temp\prnhelp.exe",
                new SignatureInfo(SignatureState.NotSigned, null, false), machine: true, toggle: true, enabled: true,
                F("AU-002", "d", new Evidence("autostart", "DROP_FOLDER", @"C:\Users\Muster\AppData\Local\Temp\prnhelp.exe")),
                F("AU-004", "d2", new Evidence("authenticode", "SIG_NONE", "prnhelp.exe"))),
            Entry("Fernwartung Helpdesk", AutostartSource.Service, @"HKLM\SYSTEM\CurrentControlSet\Services\HelpdeskSvc",
                @"""C:\Program Files\Fernwartung\helpdesk.exe"" --service", @"C:\Program Files\Fernwartung\helpdesk.exe",
                new SignatureInfo(SignatureState.Valid, "Beispiel Fernwartung GmbH"), machine: true, toggle: false, enabled: true,
                F("AU-008", "f", new Evidence("autostart", "REMOTE_TOOL", "Fernwartung Helpdesk"))),
            Entry("BribeRio", AutostartSource.RegistryRun, @"HKCU\Software\Microsoft\Windows\CurrentVersion\Run",
                @"""C:\Program Files\BribeRio\BribeRio.exe"" --minimized", @"C:\Program Files\BribeRio\BribeRio.exe",
                new SignatureInfo(SignatureState.Valid, "BribeRio"), machine: false, toggle: true, enabled: true),
            Entry("Sicherung nachts", AutostartSource.ScheduledTask, @"\Sicherung nachts",
                @"""C:\Program Files\Sicherung\backup.exe"" --nachts", @"C:\Program Files\Sicherung\backup.exe",
                new SignatureInfo(SignatureState.Valid, "Beispiel Software GmbH"), machine: true, toggle: true, enabled: true),
            Entry("Notizen.lnk", AutostartSource.StartupFolder, @"C:\Users\Muster\AppData\Roaming\Microsoft\Windows\Start Menu\Programs\Startup",
                @"C:\Program Files\Notizen\notes.exe", @"C:\Program Files\Notizen\notes.exe",
                new SignatureInfo(SignatureState.Valid, "Beispiel Software GmbH"), machine: false, toggle: true, enabled: false),
            Entry("MicrosoftEdgeUpdateTaskMachineCore", AutostartSource.ScheduledTask, @"\MicrosoftEdgeUpdateTaskMachineCore",
                @"""C:\Program Files (x86)\Microsoft\EdgeUpdate\MicrosoftEdgeUpdate.exe"" /c", @"C:\Program Files (x86)\Microsoft\EdgeUpdate\MicrosoftEdgeUpdate.exe",
                new SignatureInfo(SignatureState.Valid, "Microsoft Corporation"), machine: true, toggle: true, enabled: true),
        };
        var programs = new List<InstalledProgram>
        {
            new("Microsoft Edge", "143.0.3650.75", "Microsoft Corporation", new DateTime(2026, 12, 4), true),
            new("Mozilla Firefox (x64 de)", "146.0", "Mozilla", new DateTime(2026, 11, 28), true),
            new("BribeRio", "1.4.8.1", "BribeRio", new DateTime(2026, 12, 8), true),
            new("Notizen", "3.2", "Beispiel Software GmbH", new DateTime(2025, 4, 2), true),
            new("Sicherung", "12.0.4", "Beispiel Software GmbH", new DateTime(2024, 9, 17), true),
            new("Fernwartung Helpdesk", "15.61", "Beispiel Fernwartung GmbH", new DateTime(2023, 2, 11), true, true),
            new("PDF-Werkzeug", null, null, null, false)
        };
        // "WMI" is passed as the only source name next to the two lists.
        main.System.SetData(list, ["WMI"], programs);
    }

    /// <summary>
    /// Builds one autostart entry. Id joins the enum name and the entry name, for example
    /// "RegistryRun|Updater". Only services get RunAs "LocalSystem", and FileExists only says
    /// whether a file path was given; the disk is not checked.
    /// </summary>
    internal static AutostartEntry Entry(string name, AutostartSource source, string location, string command, string? file,
        SignatureInfo sig, bool machine = false, bool toggle = true, bool enabled = true, params Finding[] findings)
    {
        var entry = new AutostartEntry
        {
            Id = source + "|" + name, Source = source, Location = location, Name = name, Command = command, FilePath = file,
            Machine = machine, Enabled = enabled, CanToggle = toggle, ToggleKey = "muster",
            RunAs = source == AutostartSource.Service ? "LocalSystem" : null,
            FileExists = file is { },
            Signature = sig
        };
        // Findings are appended after the initializer, so an entry without findings keeps the list
        // it was created with.
        entry.Findings.AddRange(findings);
        return entry;
    }



    /// <summary>
    /// A scanner that always reports itself available under one fixed provider name and decides
    /// only by searching each content for the Marker bytes; it holds no resources, so Dispose does
    /// nothing.
    /// </summary>
    private sealed class SampleScanner : IContentScanner
    {
        public bool Available => true;
        public IReadOnlyList<string> ProviderNames => ["Microsoft Defender Antivirus"];
        /// <summary>
        /// The marker is encoded anew on every call, and the search covers the whole span; any
        /// content without it is not detected.
        /// </summary>
        public ProviderResult Scan(ReadOnlySpan<byte> content, string contentName)
            => content.IndexOf(System.Text.Encoding.ASCII.GetBytes(Marker)) >= 0
                ? new ProviderResult(ProviderVerdict.Detected, 32768)
                : new ProviderResult(ProviderVerdict.NotDetected, 1);
        public void Dispose() { }
    }

    /// <summary>
    /// Fills the browser tool pages with three profiles and sample rows for extensions, settings
    /// and downloads. Texts chosen through Loc.De and Loc.T are fixed when this runs, so the
    /// language has to be set beforehand.
    /// </summary>
    private static void SampleBrowser(MainViewModel main)
    {
        // The Firefox profile starts unchecked; the two others are checked.
        var profiles = new (string Browser, string Profile)[] { ("Chrome", "Büro"), ("Edge", "Standard"), ("Firefox", "default-release") }
            .Select(p => new ProfileVm(new BrowserProfile(Enum.Parse<BrowserKind>(p.Browser), p.Profile, p.Profile, "")) { IsChecked = p.Browser != "Firefox" }).ToList();
        List<BrowserRowVm> rows =
        [
            new BrowserRowVm
            {
                Name = "Such-Assistent", Profile = "Chrome · Büro", Col3 = Loc.T("br.src.Policy"),
                Col4 = (Loc.De ? "Alle Webseiten" : "All websites") + " · webRequest, tabs", Col5 = Loc.T("br.enabled"),
                FindingList = [F("BR-001", "e1",
                    new Evidence("browser", "EXT_POLICY", "kdhfaepgmmjnkcclkfbmhaacnbfopnbn"))],
                Detail = "kdhfaepgmmjnkcclkfbmhaacnbfopnbn · 2.4.1"
            },
            new BrowserRowVm
            {
                Name = "PDF-Konverter Plus", Profile = "Edge · Standard", Col3 = Loc.T("br.src.ByProgram"),
                Col4 = "downloads, storage", Col5 = Loc.T("br.enabled"),
                FindingList = [F("BR-004", "e2", new Evidence("browser", "EXT_BY_PROGRAM", "pdfkonverter"))],
                Detail = "mnbcdfghjkloiuztrewqasdfghjklmnb · 1.0.7"
            },
            new BrowserRowVm
            {
                Name = "Werbeblocker", Profile = "Chrome · Büro", Col3 = Loc.T("br.src.Store"),
                Col4 = (Loc.De ? "Alle Webseiten" : "All websites") + " · declarativeNetRequest, storage",
                Col5 = Loc.T("br.enabled"),
                FindingList = [F("BR-003", "e3",
                    new Evidence("browser", "EXT_PERMISSIONS", "<all_urls>, declarativeNetRequest"))],
                Detail = "cjpalhdlnbpafiamejdnhcphjbkeiagm · 1.61.2"
            },
            new BrowserRowVm { Name = "Kennwort-Manager", Profile = "Chrome · Büro", Col3 = Loc.T("br.src.Store"), Col4 = "storage, contextMenus", Col5 = Loc.T("br.enabled"), Detail = "abcdabcdabcdabcdabcdabcdabcdabcd · 4.2" },
            new BrowserRowVm { Name = "Übersetzer", Profile = "Edge · Standard", Col3 = Loc.T("br.src.Store"), Col4 = "activeTab", Col5 = Loc.T("br.disabled"), Detail = "efghefghefghefghefghefghefghefgh · 3.0" }
        ];
        // Three settings rows carry findings, and the start page row shows a plain value without
        // one.
        List<BrowserRowVm> settings =
        [
            new BrowserRowVm { Name = Loc.De ? "Suchmaschine" : "Search engine", Profile = "Chrome · Büro", Col3 = "Such-Assistent · search.umleitung.invalid", FindingList = [F("BR-006", "s1", new Evidence("browser", "UNUSUAL_SEARCH", "search.umleitung.invalid"))], Detail = "https://search.umleitung.invalid/?q={searchTerms}" },
            new BrowserRowVm { Name = Loc.De ? "Benachrichtigungen erlaubt" : "Notifications allowed", Profile = "Chrome · Büro", Col3 = "https://news.beispiel.invalid, https://gewinnspiel.beispiel.invalid", FindingList = [F("BR-007", "s2", new Evidence("browser", "NOTIFY_SITES", "2"))], Detail = "https://news.beispiel.invalid, https://gewinnspiel.beispiel.invalid" },
            new BrowserRowVm { Name = Loc.De ? "Startseite" : "Start page", Profile = "Edge · Standard", Col3 = "https://www.bing.com/", Detail = "https://www.bing.com/" },
            new BrowserRowVm { Name = Loc.De ? "Browser-Richtlinien" : "Browser policies", Profile = "Chrome · HKLM", Col3 = "ExtensionInstallForcelist, DefaultSearchProviderSearchURL", FindingList = [F("BR-008", "s3", new Evidence("registry", "POLICIES", "ExtensionInstallForcelist"))], Detail = "ExtensionInstallForcelist, DefaultSearchProviderSearchURL" }
        ];
        // The first download carries a finding; the last row is marked as missing from disk.
        List<BrowserRowVm> downloads =
        [
            new BrowserRowVm
            {
                Name = "Rechnung_4711.pdf.exe", Profile = "Chrome · Büro", Col3 = "07.12.2026", Col4 = "download.beispiel.invalid",
                Col5 = Loc.T("br.exists"), FindingList = [F("BR-005", "d1", new Evidence("browser-history", "DANGER_TYPE", "6"))],
                Detail = @"C:\Users\Muster\Downloads\Rechnung_4711.pdf.exe"
            },
            new BrowserRowVm { Name = "Handbuch_Drucker.pdf", Profile = "Edge · Standard", Col3 = "02.12.2026", Col4 = "support.beispiel.invalid", Col5 = Loc.T("br.exists"), Detail = @"C:\Users\Muster\Downloads\Handbuch_Drucker.pdf" },
            new BrowserRowVm { Name = "Angebot_Dezember.zip", Profile = "Chrome · Büro", Col3 = "01.12.2026", Col4 = "mail.beispiel.invalid", Col5 = Loc.T("br.exists"), Detail = @"C:\Users\Muster\Downloads\Angebot_Dezember.zip" },
            new BrowserRowVm { Name = "setup_alt.exe", Profile = "Chrome · Büro", Col3 = "14.10.2026", Col4 = "dl.beispiel.invalid", Col5 = Loc.T("br.missing"), Detail = @"C:\Users\Muster\Downloads\setup_alt.exe" }
        ];
        // All four lists are handed over in one call.
        main.Browser.SetSample(profiles, rows, settings, downloads);
    }

    /// <summary>
    /// Der aktuelle Muster-Bericht und zwei frei erfundene frühere Durchläufe.
    /// </summary>
    private static IEnumerable<ReportEntry> SampleReports(ScanReport current)
    {
        // The current sample report comes first; the two older runs reuse its provider.
        yield return new ReportEntry("muster1.json", current);
        ProviderInfo? prov = current.Provider;
        // The counts add up: 371 + 1 + 2 + 38 = 412.
        yield return new ReportEntry("muster2.json", new ScanReport
        {
            Mode = ScanMode.Full, State = ScanState.Completed,
            StartedUtc = DateTimeOffset.UtcNow.AddDays(-2).AddHours(-3),
            FinishedUtc = DateTimeOffset.UtcNow.AddDays(-2).AddHours(-3).AddMinutes(4),
            Provider = prov, Roots = ["E:\\"],
            Counts = new ScanCounts { Total = 412, NoFinding = 371, Hints = 1, Unchecked = 2, Skipped = 38 }
        });
        // A cancelled quick run: 802 + 5 + 204 = 1011 files, with 820 more recorded as not
        // reached.
        yield return new ReportEntry("muster3.json", new ScanReport
        {
            Mode = ScanMode.Quick, State = ScanState.Cancelled,
            StartedUtc = DateTimeOffset.UtcNow.AddDays(-9), FinishedUtc = DateTimeOffset.UtcNow.AddDays(-9).AddMinutes(2),
            Provider = prov, NotReached = 820,
            Counts = new ScanCounts { Total = 1011, NoFinding = 802, Unchecked = 5, Skipped = 204 }
        });
    }


    /// <summary>
    /// Builds 1024 zero bytes shaped like a PE file: "MZ" at the start, the 32-bit value 128 at
    /// offset 60, and the "PE\0\0" signature at offset 128, where that value points.
    /// </summary>
    private static byte[] PeStub()
    {
        var b = new byte[1024];
        b[0] = (byte)'M';
        b[1] = (byte)'Z';
        BitConverter.GetBytes(128).CopyTo(b, 60);
        System.Text.Encoding.ASCII.GetBytes("PE\0\0").CopyTo(b.AsSpan(128));
        return b;
    }

    private static byte[] Zip(Dictionary<string, byte[]> entries)
    {
        // leaveOpen keeps the stream usable after the archive is disposed; disposing the archive
        // writes its directory, so ToArray runs only after the inner using block.
        using var ms = new MemoryStream();
        using (var z = new ZipArchive(ms, ZipArchiveMode.Create, leaveOpen: true))
            foreach (var (name, bytes) in entries)
                using (Stream entry = z.CreateEntry(name).Open())
                    entry.Write(bytes);
        return ms.ToArray();
    }

    /// <summary>
    /// Writes a one-entry ZIP by hand: a local header with general-purpose flag 1 (encrypted),
    /// stored method and 64 zero payload bytes, then a central directory record and the end record.
    /// For a 16-byte name such as "Belege_2019.xlsx", the local part is 30 + 16 + 64 = 110 bytes,
    /// so the directory starts at 110 and spans 46 + 16 = 62 bytes.
    /// </summary>
    private static byte[] EncryptedZip(string name)
    {
        var payload = new byte[64];
        byte[] nameBytes = System.Text.Encoding.ASCII.GetBytes(name);
        using var ms = new MemoryStream();
        using var w = new BinaryWriter(ms);
        w.Write(0x04034b50u);
        w.Write((ushort)20); w.Write((ushort)1); w.Write((ushort)0); w.Write((ushort)0); w.Write((ushort)33);
        w.Write(0u); w.Write((uint)payload.Length); w.Write((uint)payload.Length);
        w.Write((ushort)nameBytes.Length); w.Write((ushort)0); w.Write(nameBytes); w.Write(payload);
        // start is the central directory offset, which the end record stores.
        int start = (int)ms.Position;
        w.Write(0x02014b50u);
        w.Write((ushort)20); w.Write((ushort)20); w.Write((ushort)1); w.Write((ushort)0); w.Write((ushort)0); w.Write((ushort)33);
        w.Write(0u); w.Write((uint)payload.Length); w.Write((uint)payload.Length);
        w.Write((ushort)nameBytes.Length); w.Write((ushort)0); w.Write((ushort)0);
        // Disk number, internal and external attributes are zero, and the local header offset is 0
        // because the entry starts the stream.
        w.Write((ushort)0); w.Write((ushort)0); w.Write(0u); w.Write(0u);
        w.Write(nameBytes);
        // end minus start is the central directory size written into the end record.
        int end = (int)ms.Position;
        w.Write(0x06054b50u); w.Write((ushort)0); w.Write((ushort)0);
        w.Write((ushort)1); w.Write((ushort)1); w.Write((uint)(end - start)); w.Write((uint)start); w.Write((ushort)0);
        w.Flush();
        return ms.ToArray();
    }

    /// <summary>
    /// Writes a shell link with a 76-byte header (the first field), a LinkInfo block holding a
    /// volume record and the target path, and then the argument string.
    /// </summary>
    private static byte[] Lnk(string target, string arguments)
    {
        using var ms = new MemoryStream();
        using var w = new BinaryWriter(ms);
        w.Write(0x0000004Cu);
        w.Write(new Guid("00021401-0000-0000-C000-000000000046").ToByteArray());
        w.Write(0xA2u);
        w.Write(0x20u);
        w.Write(new byte[24]);
        // The remaining header fields, added to the 24 bytes of zeros above, bring the header to
        // the 76 bytes it announces.
        w.Write(0u); w.Write(0); w.Write(1u); w.Write((ushort)0); w.Write((ushort)0); w.Write(0u); w.Write(0u);
        // The 17-byte volume record: its size, a drive type value, a zero serial, and a label
        // offset of 16 that points at the final zero byte, giving an empty label.
        var id = new byte[17];
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(id, 17);
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(id.AsSpan(4), 3);
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(id.AsSpan(12), 16);
        byte[] atomic = System.Text.Encoding.Latin1.GetBytes(target + "\0");
        // For the shell target used in SampleScan (57 characters plus the terminator), header is
        // 28 + 17 = 45, bodyStart is 45 + 58 = 103, and the block size is 104 because one more
        // zero byte follows.
        int header = 28 + id.Length, bodyStart = header + atomic.Length;
        // LinkInfo size, header size 28, flags, volume offset 28, local path offset, no network
        // part, and the suffix offset pointing at the trailing zero byte.
        w.Write((uint)(bodyStart + 1)); w.Write(28u); w.Write(1u); w.Write(28u); w.Write((uint)header);
        w.Write(0u); w.Write((uint)bodyStart);
        w.Write(id); w.Write(atomic); w.Write((byte)0);
        // The argument length is written in UTF-16 characters, followed by the UTF-16 text itself.
        w.Write((ushort)arguments.Length);
        w.Write(System.Text.Encoding.Unicode.GetBytes(arguments));
        // A final zero terminates the file after the argument string.
        w.Write(0u);
        w.Flush();
        return ms.ToArray();
    }

    /// <summary>
    /// Six rounds of waiting until the dispatcher is idle, followed by 120 ms each, so at least 720
    /// ms pass; this gives bindings, layout and deferred rendering time to finish before a capture
    /// or selection.
    /// </summary>
    private static async Task Settle()
    {
        for (int i = 0; i < 6; i++)
        {
            await System.Windows.Threading.Dispatcher.CurrentDispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            await Task.Delay(120);
        }
    }

    private static void SavePng(FrameworkElement element, string path, int width, int height)
    {
        // UpdateLayout makes ActualWidth and ActualHeight current before they size the drawn
        // rectangle.
        element.UpdateLayout();
        // At 96 DPI the bitmap has exactly width × height pixels; any part of it the element does
        // not cover stays transparent.
        var bmp = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        var dv = new DrawingVisual();
        using (DrawingContext dc = dv.RenderOpen())
        {
            // Painting through a VisualBrush into a separate visual draws the element at the
            // origin, even though the window itself sits off screen.
            dc.DrawRectangle(new VisualBrush(element), null, new Rect(0, 0, element.ActualWidth, element.ActualHeight));
        }
        bmp.Render(dv);
        var enc = new PngBitmapEncoder();
        enc.Frames.Add(BitmapFrame.Create(bmp));
        // The target folder is created when missing; File.Create then overwrites an existing file.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        using var fs = File.Create(path);
        enc.Save(fs);
    }

    private static void TryDelete(string dir)
    {
        // A missing folder is skipped. Only IO and access errors are swallowed, so any other
        // exception still reaches the caller.
        try { if (Directory.Exists(dir)) Directory.Delete(dir, recursive: true); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
