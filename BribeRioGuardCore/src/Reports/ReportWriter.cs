/*
 * Converts a ScanReport to JSON, CSV or a single-file HTML page, and parses JSON back. CSV and
 * HTML take every label from CoreTexts or inline literals, with `de` choosing German or English
 * text and the number and date culture. Html writes everything into one StringBuilder in a fixed
 * order: metadata, counts, the Summary verdict, limits, item groups, footer. The local functions
 * Kv, Count and Fact append to that builder and use its culture. Summary is public, so the page
 * shows the same verdict text as the caller that uses it directly.
 */
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json;
using BribeRio.Guard.Core.Model;
using BribeRio.Guard.Core.Rules;
using BribeRio.Guard.Core.Texts;

namespace BribeRio.Guard.Core.Reports;

/// <summary>
/// Report output. The HTML file is a self-contained snapshot: no script, no external
/// resource, every scanned string attribute-encoded.
/// </summary>
public static class ReportWriter
{
    /// <summary>
    /// Uses the same GuardJson.Options as ReadJson, so a written report reads back with identical
    /// naming and converter settings.
    /// </summary>
    public static string Json(ScanReport report) => JsonSerializer.Serialize(report, GuardJson.Options);

    /// <summary>
    /// A JSON text of null yields null, while malformed input throws JsonException instead of
    /// returning null.
    /// </summary>
    public static ScanReport? ReadJson(string json) => JsonSerializer.Deserialize<ScanReport>(json, GuardJson.Options);

    public static string Csv(ScanReport report, bool de)
    {
        var sb = new StringBuilder();
        // German output uses semicolons as separators. Cell quotes any cell that contains either
        // separator, so both variants stay parseable.
        string sep = de ? ";" : ",";
        string[] head = de
            ? ["Ergebnis", "Pfad", "Innerer Pfad", "Art", "Größe", "SHA-256", "Regeln", "Einstufung", "Schweregrad", "Ungeprüft", "Herkunft", "Signatur"]
            : ["Outcome", "Path", "Inner path", "Kind", "Size", "SHA-256", "Rules", "Classification", "Severity", "Not checked", "Origin", "Signature"];
        sb.AppendLine(string.Join(sep, head.Select(Cell)));
        foreach (var i in report.Items)
        {
            // Picks the highest-severity finding to fill the Classification and Severity columns.
            // If several findings tie, the earliest one wins because the ordering is stable. With
            // no findings, `first` is null and both columns stay empty.
            var first = i.Findings.OrderByDescending(f => f.Severity).FirstOrDefault();
            string[] row =
            [
                CoreTexts.Outcome(i.Effective, de),
                i.Path,
                i.InnerPath ?? "",
                CoreTexts.FileKindName(i.Kind, de),
                i.Size.ToString(CultureInfo.InvariantCulture),
                i.Sha256 ?? "",
                string.Join(" ", i.Findings.Select(f => f.RuleId)),
                first == null ? "" : CoreTexts.Kind(first.Kind, de),
                first == null ? "" : CoreTexts.Severity(first.Severity, de),
                string.Join(" / ", i.Unchecked.Select(u => CoreTexts.Reason(u.Reason, de))),
                CoreTexts.Zone(i.Zone, de),
                i.Kind is FileKind.Executable or FileKind.Msi or FileKind.Cab ? CoreTexts.Signature(i.Signature, de) : "",
            ];
            // Header and data cells both go through Cell, so translated labels, paths and rule ids
            // get the same escaping.
            sb.AppendLine(string.Join(sep, row.Select(Cell)));
        }
        return sb.ToString();
    }

    /// <summary>
    /// Neutralises spreadsheet formulas and then applies CSV quoting. For example, `=SUM(A1)`
    /// becomes `'=SUM(A1)`, and `a"b,c` becomes `"a""b,c"`. The apostrophe is added before the
    /// quoting check, so `-1,5` ends up as `"'-1,5"`.
    /// </summary>
    private static string Cell(string s)
    {
        if (s.Length > 0 && "=+-@\t\r".Contains(s[0]))
        {
            s = "'" + s;
        }
        // Quotes the cell only when it contains a separator, a quote or a line break, and doubles
        // any embedded quotes.
        return s.IndexOfAny([';', ',', '"', '\n', '\r']) < 0 ? s : "\"" + s.Replace("\"", "\"\"") + "\"";
    }

    public static string Html(ScanReport report, bool de)
    {
        // This culture formats the counts with N0 and the times with "g". The German page
        // therefore shows 1.234 where the English page shows 1,234.
        var c = CultureInfo.GetCultureInfo(de ? "de-DE" : "en-US");
        // The report's stored time zone id is resolved here. An unknown id falls back to the
        // machine's local zone.
        var tz = FindZone(report.TimeZone);
        var sb = new StringBuilder();
        string title = de ? "Prüfbericht BribeRio Guard" : "BribeRio Guard scan report";
        // The stylesheet is inlined from the Css constant, and the page has no script or external
        // reference, so the file renders on its own.
        sb.Append($"<!doctype html><html lang=\"{(de ? "de" : "en")}\"><head><meta charset=\"utf-8\"><title>{EncodeText(title)}</title><style>{Css}</style></head><body>");
        sb.Append($"<h1>{EncodeText(title)}</h1>");

        sb.Append("<table class=\"meta\">");
        Kv(de ? "Gestartet" : "Started", Time(report.StartedUtc, tz, c));
        Kv(de ? "Beendet" : "Finished", Time(report.FinishedUtc, tz, c));
        Kv(de ? "Zeitzone" : "Time zone", tz.DisplayName);
        // A cancelled scan also states how many files were not reached. A failed scan shows
        // FailureCode, which Kv still HTML-encodes.
        Kv(de ? "Zustand" : "State",
            report.State switch
            {
                ScanState.Completed => de ? "Vollständig durchgelaufen" : "Completed",
                ScanState.Cancelled => (de ? "Abgebrochen – nicht mehr erreicht: " : "Cancelled – not reached: ") + report.NotReached.ToString("N0", c) + (de ? " Dateien" : " files"),
                ScanState.Failed => (de ? "Fehlgeschlagen: " : "Failed: ") + report.FailureCode,
                _ => de ? "Läuft" : "Running",
            });
        // Passed as raw because each root is already encoded individually, and the `<br>`
        // separators must stay markup.
        Kv(de ? "Geprüft" : "Scanned", string.Join("<br>", report.Roots.Select(EncodeText)), true);
        Kv(de ? "Virenschutz (AMSI)" : "Antivirus (AMSI)",
            report.Provider.Available
                ? string.Join(", ", report.Provider.Providers)
                : de ? "nicht erreichbar – kein Inhalt wurde auf bekannte Schadsoftware geprüft" : "not reachable – no content was checked for known malware");
        Kv(de ? "Fassungen" : "Versions", $"Guard {report.GuardVersion} · {(de ? "Regeln" : "rules")} {report.RulesVersion}");
        sb.Append("</table>");

        var counts = report.Counts;
        sb.Append($"<h2>{(de ? "Ergebnis" : "Result")}</h2><table class=\"counts\">");
        Count("alert", CoreTexts.Outcome(ItemOutcome.Detected, de), counts.Detected);
        Count("warn", CoreTexts.Outcome(ItemOutcome.Suspicious, de), counts.Suspicious);
        // The Hint label is pluralised by appending a suffix to the outcome text, not by a
        // separate CoreTexts entry.
        Count("warn", CoreTexts.Outcome(ItemOutcome.Hint, de) + (de ? "e" : "s"), counts.Hints);
        Count("muted", CoreTexts.Outcome(ItemOutcome.Unchecked, de), counts.Unchecked);
        Count("ok", CoreTexts.Outcome(ItemOutcome.NoFinding, de), counts.NoFinding);
        Count("muted", CoreTexts.Outcome(ItemOutcome.Skipped, de), counts.Skipped);
        // The total row has an empty first cell, so it carries no status dot.
        sb.Append($"<tr><td></td><td>{(de ? "Dateien insgesamt" : "Files in total")}</td><td class=\"num\">{counts.Total.ToString("N0", c)}</td></tr></table>");

        sb.Append("<p>").Append(EncodeText(Summary(report, de))).Append("</p>");

        // The section appears only when the report lists limits.
        if (report.Limits.Count > 0)
        {
            sb.Append($"<h2>{(de ? "Was nicht geprüft wurde" : "What was not checked")}</h2><ul>");
            foreach (var l in report.Limits)
            {
                sb.Append("<li>").Append(EncodeText(CoreTexts.Limit(l, de))).Append("</li>");
            }
            sb.Append("</ul>");
        }

        // Only these four outcomes get item listings. NoFinding and Skipped items appear only in
        // the counts table. Items are grouped by Effective, not by the raw outcome.
        foreach (var group in new[] { ItemOutcome.Detected, ItemOutcome.Suspicious, ItemOutcome.Hint, ItemOutcome.Unchecked })
        {
            var items = report.Items.Where(i => i.Effective == group).ToList();
            if (items.Count == 0)
            {
                continue;
            }
            // The heading shows the full group size even when the list below is cut off by the
            // cap.
            sb.Append($"<h2>{EncodeText(GroupTitle(group, de))} ({items.Count.ToString("N0", c)})</h2>");
            // Not-checked rows are capped too, so a scope that fails almost everywhere
            // cannot blow up the file.
            foreach (var it in items.Take(group == ItemOutcome.Unchecked ? 500 : 5000))
            {
                sb.Append("<div class=\"item\">");
                sb.Append($"<div class=\"name\"><span class=\"dot {Dot(it.Effective)}\"></span>{EncodeText(it.DisplayName)}</div>");
                // An archive member is shown as container path › inner path, with both parts
                // encoded separately.
                sb.Append($"<div class=\"path\">{EncodeText(it.Path)}{(it.InnerPath != null ? " › " + EncodeText(it.InnerPath) : "")}</div>");
                sb.Append("<table class=\"facts\">");
                Fact(de ? "Art" : "Kind", CoreTexts.FileKindName(it.Kind, de) + " · " + CoreTexts.Bytes(it.Size, de));
                if (it.Sha256 != null)
                {
                    Fact("SHA-256", it.Sha256, mono: true);
                }
                // The host URL is appended inside the value, so Fact encodes it together with the
                // zone text.
                Fact(de ? "Herkunft" : "Origin", CoreTexts.Zone(it.Zone, de) + (it.Zone?.HostUrl != null ? " · " + it.Zone.HostUrl : ""));
                if (it.Kind is FileKind.Executable or FileKind.Msi or FileKind.Cab)
                {
                    Fact(de ? "Signatur" : "Signature", CoreTexts.Signature(it.Signature, de));
                }
                Fact(de ? "Virenschutz" : "Antivirus", it.ProviderChecked ? (de ? "geprüft" : "checked") : (de ? "nicht geprüft" : "not checked"));
                foreach (var u in it.Unchecked)
                {
                    // One row per unchecked reason. The detail appears in parentheses only when it
                    // is non-empty.
                    Fact(de ? "Ungeprüft" : "Not checked", CoreTexts.Reason(u.Reason, de) + (u.Detail.Length > 0 ? " (" + CoreTexts.UncheckedDetail(u.Detail, de) + ")" : ""));
                }
                sb.Append("</table>");
                // Malware findings come first, then the rest in descending severity.
                foreach (var f in it.Findings.OrderByDescending(f => f.Kind == FindingKind.Malware).ThenByDescending(f => f.Severity))
                {
                    // If the rule id is not in RuleCatalog, the title falls back to the raw rule
                    // id. The Why, Not established and Advice paragraphs are then omitted.
                    DetectionRule? rule = RuleCatalog.TryGet(f.RuleId, out var r) ? r : null;
                    sb.Append("<div class=\"finding\">");
                    sb.Append($"<div class=\"ftitle\">{EncodeText(rule?.Title.For(de) ?? f.RuleId)} <span class=\"rule\">{EncodeText(f.RuleId)} v{f.RuleVersion}</span></div>");
                    sb.Append($"<div class=\"muted\">{EncodeText(CoreTexts.Kind(f.Kind, de))} · {(de ? "Schweregrad" : "severity")} {EncodeText(CoreTexts.Severity(f.Severity, de))} · {(de ? "Sicherheit" : "confidence")} {EncodeText(CoreTexts.Confidence(f.Confidence, de))}</div>");
                    if (rule != null)
                    {
                        sb.Append($"<p>{EncodeText(rule.Why.For(de))}</p>");
                    }
                    sb.Append("<ul class=\"ev\">");
                    foreach (var e in f.Evidence)
                    {
                        sb.Append("<li>").Append(EncodeText(CoreTexts.Evidence(e, de))).Append("</li>");
                    }
                    sb.Append("</ul>");
                    if (rule != null)
                    {
                        sb.Append($"<p><b>{(de ? "Nicht belegt:" : "Not established:")}</b> {EncodeText(rule.NotProven.For(de))}</p>");
                        sb.Append($"<p><b>{(de ? "Empfehlung:" : "Advice:")}</b> {EncodeText(rule.Advice.For(de))}</p>");
                    }
                    sb.Append("</div>");
                }
                sb.Append("</div>");
            }
        }

        sb.Append($"<p class=\"foot\">{EncodeText(de ? "BribeRio Guard ergänzt Ihren Virenschutz und ersetzt ihn nicht. Der Bericht beschreibt nur die geprüften Objekte zum genannten Zeitpunkt." : "BribeRio Guard complements your antivirus and does not replace it. The report describes only the objects checked at the time stated.")}</p>");
        sb.Append("</body></html>");
        return sb.ToString();

        // The key is always encoded. The value is encoded unless `raw` is set, in which case the
        // caller must have encoded it.
        void Kv(string k, string v, bool raw = false) => sb.Append($"<tr><th>{EncodeText(k)}</th><td>{(raw ? v : EncodeText(v))}</td></tr>");

        // The coloured class is used only for non-zero counts. A zero count always gets the muted
        // dot, whatever its category.
        void Count(string cls, string label, long value) => sb.Append($"<tr><td><span class=\"dot {(value > 0 ? cls : "muted")}\"></span></td><td>{EncodeText(label)}</td><td class=\"num\">{value.ToString("N0", c)}</td></tr>");

        // The value is always encoded. `mono` only switches to the monospace, break-anywhere style
        // used for hashes.
        void Fact(string k, string v, bool mono = false) => sb.Append($"<tr><th>{EncodeText(k)}</th><td{(mono ? " class=\"mono\"" : "")}>{EncodeText(v)}</td></tr>");
    }

    /// <summary>
    /// The short in-app verdict.
    /// </summary>
    public static string Summary(ScanReport r, bool de)
    {
        // Builds a lead sentence, then appends the remaining non-zero categories as a comma list.
        // The culture matches Html, so the numbers read the same on the page.
        var c = r.Counts;
        var ci = CultureInfo.GetCultureInfo(de ? "de-DE" : "en-US");
        string N(long v) => v.ToString("N0", ci);
        string files = N(c.NoFinding);

        // Any detection short-circuits, so the verdict then mentions only the detections and omits
        // every other count.
        if (c.Detected > 0)
        {
            return de
                ? $"Ihr Virenschutz meldet {N(c.Detected)} {(c.Detected == 1 ? "Datei" : "Dateien")} als schädlich. Bitte die Funde ansehen."
                : $"Your antivirus reports {N(c.Detected)} {(c.Detected == 1 ? "file" : "files")} as malicious. Please review the detections.";
        }

        // If the antivirus was unreachable, the lead says nothing was checked for known malware,
        // regardless of counts. Otherwise it reports the NoFinding count, with a separate wording
        // for exactly one object.
        var lead = !r.Provider.Available
            ? (de
                ? "Ohne erreichbaren Virenschutz wurde nichts auf bekannte Schadsoftware geprüft."
                : "Without a reachable antivirus nothing was checked for known malware.")
            : (c.NoFinding == 1
                ? (de ? "Keine Bedrohung im einen vollständig geprüften Objekt erkannt." : "No threat detected in the one fully checked object.")
                : (de ? "Keine Bedrohung in den " + files + " vollständig geprüften Objekten erkannt." : "No threat detected in the " + files + " fully checked objects."));

        // Each category is added only when its count is above zero, in this fixed order.
        var parts = new List<string>();
        if (c.Suspicious > 0)
        {
            parts.Add(de ? N(c.Suspicious) + " " + (c.Suspicious == 1 ? "Verdachtsfall" : "Verdachtsfälle") : N(c.Suspicious) + " suspicious");
        }
        if (c.Hints > 0)
        {
            parts.Add(de ? N(c.Hints) + " " + (c.Hints == 1 ? "Hinweis" : "Hinweise") : N(c.Hints) + " " + (c.Hints == 1 ? "notice" : "notices"));
        }
        if (c.Unchecked > 0)
        {
            parts.Add(de ? N(c.Unchecked) + " nicht oder nicht ganz geprüft" : N(c.Unchecked) + " not or not fully checked");
        }
        if (c.Skipped > 0)
        {
            parts.Add(de ? N(c.Skipped) + " laut Prüfumfang ausgelassen" : N(c.Skipped) + " skipped by scope");
        }
        // NotReached is reported only for cancelled scans, not for running or failed ones.
        if (r.State == ScanState.Cancelled)
        {
            parts.Add(de ? N(r.NotReached) + " nicht mehr erreicht (abgebrochen)" : N(r.NotReached) + " not reached (cancelled)");
        }
        // For example, with Suspicious 2, Skipped 1 and the provider available in English, the
        // result is the lead followed by "Also: 2 suspicious, 1 skipped by scope.". With no parts,
        // the lead stands alone.
        return parts.Count == 0 ? lead : lead + " " + (de ? "Außerdem: " : "Also: ") + string.Join(", ", parts) + ".";
    }

    /// <summary>
    /// The default arm supplies the Unchecked title. Html only ever passes the four listed groups.
    /// </summary>
    private static string GroupTitle(ItemOutcome o, bool de) => o switch
    {
        ItemOutcome.Detected => de ? "Funde des Virenschutzes" : "Antivirus detections",
        ItemOutcome.Suspicious => de ? "Verdachtsfälle" : "Suspicious objects",
        ItemOutcome.Hint => de ? "Hinweise" : "Notices",
        _ => de ? "Nicht oder nicht ganz geprüft" : "Not or not fully checked",
    };

    /// <summary>
    /// Must produce the same class names the Css constant defines for `.dot`. Unchecked, Skipped
    /// and any other outcome map to muted.
    /// </summary>
    private static string Dot(ItemOutcome o) => o switch
    {
        ItemOutcome.Detected => "alert",
        ItemOutcome.Suspicious or ItemOutcome.Hint => "warn",
        ItemOutcome.NoFinding => "ok",
        _ => "muted",
    };

    /// <summary>
    /// A missing or corrupt zone definition yields the local zone instead of failing the whole
    /// report.
    /// </summary>
    private static TimeZoneInfo FindZone(string id)
    {
        try { return TimeZoneInfo.FindSystemTimeZoneById(id); }
        catch (Exception e) when (e is TimeZoneNotFoundException or InvalidTimeZoneException) { return TimeZoneInfo.Local; }
    }

    /// <summary>
    /// A missing time renders as a dash. Otherwise the instant is converted into the report's zone
    /// and written in the culture's short date and time pattern.
    /// </summary>
    private static string Time(DateTimeOffset? t, TimeZoneInfo tz, CultureInfo c)
        => t == null ? "–" : TimeZoneInfo.ConvertTime(t.Value, tz).ToString("g", c);

    /// <summary>
    /// Null becomes an empty string before encoding. WebUtility.HtmlEncode escapes the characters
    /// that could close a tag or an attribute.
    /// </summary>
    internal static string EncodeText(string s) => WebUtility.HtmlEncode(s ?? "");

    // Self-contained, theme-neutral CSS: no external font, no script.
    private const string Css = """
        body{font-family:Calibri,"Segoe UI",Arial,sans-serif;font-size:11pt;color:#0F172A;max-width:820px;margin:32px auto;padding:0 24px;line-height:1.4}
        h1{font-size:18pt;font-weight:600;color:#10233F;margin:0 0 16px}
        h2{font-size:13pt;font-weight:600;margin:28px 0 8px;padding-bottom:4px;border-bottom:1px solid #D7DBDF}
        table{border-collapse:collapse}
        .meta th,.facts th{text-align:left;font-weight:normal;color:#64748B;padding:2px 16px 2px 0;vertical-align:top;white-space:nowrap}
        .meta td,.facts td{padding:2px 0;vertical-align:top}
        .counts td{padding:3px 12px 3px 0;border-bottom:1px solid #E5E7EB}
        .num{text-align:right;font-variant-numeric:tabular-nums}
        .dot{display:inline-block;width:8px;height:8px;border-radius:50%;margin-right:8px;vertical-align:middle;background:#94A3B8}
        .dot.ok{background:#15803D}.dot.warn{background:#B45309}.dot.alert{background:#B91C1C}.dot.muted{background:#CBD2DA}
        .item{border-top:1px solid #E5E7EB;padding:10px 0}
        .name{font-weight:600}
        .path{color:#475569;font-size:10pt;word-break:break-all;margin:2px 0 6px}
        .facts{font-size:10pt}
        .mono{font-family:Consolas,"Cascadia Mono",monospace;font-size:9pt;word-break:break-all}
        .finding{margin:8px 0 0 16px;padding-left:10px;border-left:2px solid #D7DBDF}
        .ftitle{font-weight:600}
        .rule{font-weight:normal;color:#94A3B8;font-size:9pt;margin-left:6px}
        .muted{color:#64748B;font-size:10pt}
        .ev{margin:4px 0;padding-left:18px;font-size:10pt}
        p{margin:6px 0}
        .foot{margin-top:32px;color:#64748B;font-size:9.5pt;border-top:1px solid #E5E7EB;padding-top:8px}
        @media print{body{margin:0;max-width:none}.item{break-inside:avoid}}
        """;
}
