/*
 * Lists Chromium (Chrome, Edge) and Firefox profiles on the local machine. It turns their
 * extensions, key settings, registry policies and recent downloads into records that carry rule
 * findings. FindProfiles supplies the BrowserProfile values that ReadExtensions, ReadSettings and
 * ReadDownloads each take, while ReadPolicies works machine-wide without a profile. Browser files
 * are opened with sharing flags so they can be read while the browser runs, and SQLite databases
 * are queried only through temporary copies that are deleted afterwards. Findings are built by Add
 * from a rule id in RuleCatalog plus a key string that names the profile and the item, and most
 * IO, access and parse failures are swallowed where they occur.
 */
using System.Data.Common;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using Microsoft.Win32;
using BribeRio.Guard.Core.Rules;
using BribeRio.Guard.Core.Trust;

namespace BribeRio.Guard.Core.Browser;

public static partial class Browsers
{
    // Permissions that let an extension see or alter what the user does in the browser.
    // A lone "storage" or "tabs" is no signal and is deliberately NOT in this list.
    private static readonly HashSet<string> SensitiveApis = new(StringComparer.OrdinalIgnoreCase)
    {
        "webRequest", "webRequestBlocking", "declarativeNetRequest", "cookies", "debugger",
        "proxy", "nativeMessaging", "management", "history", "clipboardRead", "desktopCapture",
        "tabCapture", "privacy", "downloads", "scripting",
    };

    /// <summary>
    /// Profiles come back in a fixed order: Chrome, then Edge, then Firefox. Both folder arguments
    /// can point at another folder tree; null falls back to the current user's Local and Roaming
    /// AppData.
    /// </summary>
    public static List<BrowserProfile> FindProfiles(string? localAppData = null, string? appData = null)
    {
        var local = localAppData ?? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var roaming = appData ?? Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        var list = new List<BrowserProfile>();

        AddChromium(list, BrowserKind.Chrome, Path.Combine(local, "Google", "Chrome", "User Data"));
        AddChromium(list, BrowserKind.Edge, Path.Combine(local, "Microsoft", "Edge", "User Data"));
        AddFirefox(list, Path.Combine(roaming, "Mozilla", "Firefox"));
        return list;
    }

    /// <summary>
    /// Collects Chromium profiles from one "User Data" folder. A folder qualifies only if it is
    /// named "Default" or starts with "Profile " and holds a Preferences file. Its label is the
    /// name found in Local State, or else the folder name.
    /// </summary>
    private static void AddChromium(List<BrowserProfile> list, BrowserKind kind, string userData)
    {
        if (!Directory.Exists(userData)) return;
        // Names the user gave their profiles live in "Local State"; the folders are "Default", "Profile 1"...
        var displayNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // A missing or unreadable Local State only loses the display names; the profiles are still
        // listed under their folder names.
        try
        {
            using var state = JsonDocument.Parse(ReadShared(Path.Combine(userData, "Local State")));
            if (state.RootElement.TryGetProperty("profile", out var prof) && prof.TryGetProperty("info_cache", out var cache))
                foreach (var p in cache.EnumerateObject())
                {
                    // Entries whose name is absent or not a string are skipped, so those profiles
                    // keep their folder name as label.
                    if (p.Value.TryGetProperty("name", out var n) && n.GetString() is { } name)
                        displayNames[p.Name] = name;
                }
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { }

        foreach (var dir in Directory.EnumerateDirectories(userData))
        {
            var id = Path.GetFileName(dir);
            // A folder without Preferences is not a profile.
            if (!File.Exists(Path.Combine(dir, "Preferences"))) continue;
            // Folders such as "System Profile" or "Guest Profile" are rejected here even when they
            // hold Preferences, because they neither equal "Default" nor start with "Profile ".
            if (id != "Default" && !id.StartsWith("Profile ", StringComparison.Ordinal)) continue;
            list.Add(new BrowserProfile(kind, id, displayNames.TryGetValue(id, out var d) ? d : id, dir));
        }
    }

    /// <summary>
    /// Reads profiles.ini as INI sections: Name, Path and IsRelative are gathered per section, and
    /// Flush turns each finished section into a profile. Sections without a Path key add nothing.
    /// </summary>
    private static void AddFirefox(List<BrowserProfile> list, string root)
    {
        var ini = Path.Combine(root, "profiles.ini");
        if (!File.Exists(ini)) return;
        // Values may contain "=" themselves, so each line is split at the first one.
        string? name = null, path = null;
        var relative = true;
        // Called at each section header and once after the last line. It emits the pending section
        // only if it had a Path that exists on disk, then resets the state so values never carry
        // into the next section.
        void Flush()
        {
            if (path != null)
            {
                // Relative paths use forward slashes, e.g. "Profiles/ab12.default" becomes
                // root\Profiles\ab12.default. The folder name becomes the profile id, and Name
                // becomes its label when present.
                var full = relative ? Path.Combine(root, path.Replace('/', '\\')) : path;
                if (Directory.Exists(full)) list.Add(new BrowserProfile(BrowserKind.Firefox, Path.GetFileName(full), name ?? Path.GetFileName(full), full));
            }
            name = null; path = null; relative = true;
        }
        foreach (var raw in File.ReadAllLines(ini))
        {
            // Lines are trimmed first, so indented headers and keys still match.
            var line = raw.Trim();
            if (line.StartsWith('[')) { Flush(); continue; }
            var eq = line.IndexOf('=');
            // A result of eq <= 0 drops both lines without '=' and lines whose key would be empty.
            if (eq <= 0) continue;
            var key = line[..eq];
            var value = line[(eq + 1)..];
            if (key == "Name") name = value;
            else if (key == "Path") path = value;
            else if (key == "IsRelative") relative = value == "1";
        }
        Flush();
    }

    /// <summary>
    /// Reads a profile's extensions with the reader for its browser, then runs Assess on each one
    /// against the ids that registry policy force-installs. Findings are therefore filled before
    /// the list is returned.
    /// </summary>
    public static List<BrowserExtension> ReadExtensions(BrowserProfile profile)
    {
        var list = profile.Browser == BrowserKind.Firefox ? ReadFirefoxExtensions(profile) : ReadChromiumExtensions(profile);
        var forced = PolicyForcedIds(profile.Browser);
        foreach (var e in list) Assess(e, forced);
        return list;
    }

    /// <summary>
    /// Merges extension entries from both JSON stores, keyed by extension id; an id present in both
    /// keeps the "Secure Preferences" entry because that file is read second. The JsonElements held
    /// in settings belong to their parsed documents, so every document, including each
    /// manifest.json read later, stays in docs and is disposed only in the finally block after all
    /// records are built.
    /// </summary>
    private static List<BrowserExtension> ReadChromiumExtensions(BrowserProfile profile)
    {
        // Two stores: "Secure Preferences" carries the HMAC, "Preferences" a second view. Which files
        // hold what varies by version and platform, so merge across both before reading the settings.
        var settings = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        var docs = new List<JsonDocument>();
        try
        {
            foreach (var file in new[] { "Preferences", "Secure Preferences" })
            {
                // Each file is guarded on its own, so a missing Preferences still lets Secure
                // Preferences contribute, and the other way round.
                try
                {
                    var doc = JsonDocument.Parse(ReadShared(Path.Combine(profile.Folder, file)));
                    docs.Add(doc);
                    if (doc.RootElement.TryGetProperty("extensions", out var ext) && ext.TryGetProperty("settings", out var set) && set.ValueKind == JsonValueKind.Object)
                        foreach (var item in set.EnumerateObject()) settings[item.Name] = item.Value;
                }
                catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { }
            }

            var list = new List<BrowserExtension>();
            foreach (var (id, s) in settings)
            {
                // location: 1 = from the store, 4 = unpacked/dev, 5 and 10 = components (built-in).
                var loc = s.TryGetProperty("location", out var l) && l.TryGetInt32(out var li) ? li : 0;
                // Entries with no location (0) and component locations are dropped; every other
                // location, unknown values included, yields a record.
                if (loc is 0 or 5 or 10) continue;

                var path = s.TryGetProperty("path", out var pe) ? pe.GetString() : null;
                // A relative path is resolved under the profile's Extensions folder, and a rooted
                // one, as for unpacked extensions, is used as it is. The same folder is later
                // searched for _locales.
                var manifestPath = string.IsNullOrEmpty(path) ? null : Path.IsPathRooted(path) ? path : Path.Combine(profile.Folder, "Extensions", path);
                JsonElement? manifest = s.TryGetProperty("manifest", out var me) ? me : null;
                JsonDocument? suppDoc = null;
                // The manifest embedded in the settings entry wins; manifest.json on disk is read
                // only when that is missing, and an entry with neither is skipped.
                if (manifest == null && manifestPath != null && File.Exists(Path.Combine(manifestPath, "manifest.json")))
                {
                    try
                    {
                        suppDoc = JsonDocument.Parse(ReadShared(Path.Combine(manifestPath, "manifest.json")));
                        docs.Add(suppDoc);
                        manifest = suppDoc.RootElement;
                    }
                    catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { }
                }
                if (manifest == null) continue;

                var name = Str(manifest.Value, "name") ?? id;
                // A name like "__MSG_appName__" is a message token. It is resolved from the
                // extension's _locales files and falls back to the id when that fails.
                if (name.StartsWith("__MSG_", StringComparison.Ordinal))
                    name = Localize(manifestPath, Str(manifest.Value, "default_locale"), name) ?? id;

                // from_webstore must be JSON true; only then does location 1 count as a store
                // install below. Separately, a numeric "state" of 0 marks the extension disabled
                // whatever disable_reasons says.
                var fromWebstore = s.TryGetProperty("from_webstore", out var fw) && fw.ValueKind == JsonValueKind.True;
                // disable_reasons is normally just [] or absent, which means nothing: treat an empty
                // array as "not disabled" and a non-empty one (or a numeric reason) as disabled.
                var disabled = s.TryGetProperty("disable_reasons", out var dr) && (dr.ValueKind == JsonValueKind.Number && dr.GetInt32() != 0
                                                                                   || dr.ValueKind == JsonValueKind.Array && dr.GetArrayLength() > 0)
                               || s.TryGetProperty("state", out var st) && st.ValueKind == JsonValueKind.Number && st.GetInt32() == 0;

                // Location decides the source. Location 1 counts as Store only with from_webstore;
                // without it, and for any unmapped location, the source is Other.
                var source = loc switch
                {
                    7 or 9 => ExtensionSource.Policy,
                    4 or 8 => ExtensionSource.Unpacked,
                    2 or 3 or 6 => ExtensionSource.ByProgram,
                    1 when fromWebstore => ExtensionSource.Store,
                    _ => ExtensionSource.Other,
                };

                // Permissions live in the settings (granted set); fall back to the manifest.
                // Bare API names are those without "://"; hosts are URL patterns.
                var apis = new List<string>();
                var hosts = new List<string>();
                // granted_permissions is preferred, and active_permissions is used only when
                // granted is absent. Explicit and scriptable hosts both count as hosts.
                if (s.TryGetProperty("granted_permissions", out var gp) || s.TryGetProperty("active_permissions", out gp))
                {
                    apis.AddRange(Strings(gp, "api"));
                    hosts.AddRange(Strings(gp, "explicit_host"));
                    hosts.AddRange(Strings(gp, "scriptable_host"));
                }
                // The manifest fallback applies to APIs and hosts separately, so a granted set
                // with hosts but no APIs takes only its APIs from the manifest. In the manifest's
                // "permissions" array, entries containing "://" and "<all_urls>" are hosts, and
                // the rest are APIs.
                if (apis.Count == 0)
                    apis.AddRange(Strings(manifest.Value, "permissions").Where(x => !x.Contains("://") && x != "<all_urls>"));
                if (hosts.Count == 0)
                {
                    hosts.AddRange(Strings(manifest.Value, "host_permissions"));
                    hosts.AddRange(Strings(manifest.Value, "permissions").Where(x => x.Contains("://") || x == "<all_urls>"));
                }

                // install_time is a decimal string of WebKit microseconds; an unparsable or
                // non-positive value leaves Installed null.
                DateTimeOffset? installed = s.TryGetProperty("install_time", out var t) && long.TryParse(t.GetString(), out var tm) ? FromWebKit(tm) : null;
                // Distinct collapses duplicates from the merged permission sources and keeps
                // first-occurrence order.
                list.Add(new BrowserExtension
                {
                    Profile = profile, Id = id, Name = name, Version = Str(manifest.Value, "version"),
                    Enabled = !disabled, Source = source,
                    Permissions = apis.Distinct().ToList(), Hosts = hosts.Distinct().ToList(),
                    Installed = installed,
                });
            }
            return list.OrderBy(e => e.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        }
        finally { foreach (var d in docs) d.Dispose(); }
    }

    // Firefox lists its add-ons in extensions.json; only those of type "extension" are read.
    // Built-in and system add-ons (app-builtin, app-system-defaults, app-system-addons) are
    // skipped like the Chromium components.
    private static List<BrowserExtension> ReadFirefoxExtensions(BrowserProfile profile)
    {
        // An IO, JSON or access failure anywhere in the file ends the scan with the extensions
        // collected so far. A file without an "addons" array yields an empty list.
        var list = new List<BrowserExtension>();
        try
        {
            using var doc = JsonDocument.Parse(ReadShared(Path.Combine(profile.Folder, "extensions.json")));
            if (!doc.RootElement.TryGetProperty("addons", out var addons) || addons.ValueKind != JsonValueKind.Array) return list;
            foreach (var a in addons.EnumerateArray())
            {
                var id = Str(a, "id");
                var location = Str(a, "location") ?? "";
                // An add-on needs a string id and the type "extension"; themes and other types are
                // skipped along with the built-in locations.
                if (id == null || Str(a, "type") != "extension"
                    || location is "app-builtin" or "app-system-defaults" or "app-system-addons") continue;

                // Where it came from: a policy, a temporary (folder) load, or a file another program
                // put into the profile or a system/registry location; "amo" is addons.mozilla.org.
                var origin = a.TryGetProperty("installTelemetryInfo", out var ti) ? Str(ti, "source") : null;
                // Checks run in order and the first match wins: an enterprise-policy source, then
                // a temporary load, then the foreign-install and location tests, then an "amo"
                // source. A foreign add-on whose source is "amo" therefore still counts as
                // ByProgram.
                var source = origin == "enterprise-policy" ? ExtensionSource.Policy
                    : location == "app-temporary" ? ExtensionSource.Unpacked
                    : a.TryGetProperty("foreignInstall", out var fi) && fi.ValueKind == JsonValueKind.True
                      || location.StartsWith("winreg-", StringComparison.Ordinal) || location.StartsWith("app-system-", StringComparison.Ordinal)
                      || location == "app-global" ? ExtensionSource.ByProgram
                    : origin == "amo" ? ExtensionSource.Store
                    : ExtensionSource.Other;

                // When userPermissions is missing, perms stays a default JsonElement of kind
                // Undefined, and Strings returns empty lists for both permissions and hosts.
                var perms = a.TryGetProperty("userPermissions", out var up) ? up : default;
                // The name comes from defaultLocale.name, else the id. Enabled needs active to be
                // JSON true, so a missing flag means disabled.
                list.Add(new BrowserExtension
                {
                    Profile = profile, Id = id,
                    Name = (a.TryGetProperty("defaultLocale", out var dl) ? Str(dl, "name") : null) ?? id,
                    Version = Str(a, "version"),
                    Enabled = a.TryGetProperty("active", out var ac) && ac.ValueKind == JsonValueKind.True,
                    Source = source,
                    Permissions = Strings(perms, "permissions").Distinct().ToList(),
                    Hosts = Strings(perms, "origins").Distinct().ToList(),
                    // installDate is in milliseconds since the Unix epoch.
                    Installed = a.TryGetProperty("installDate", out var d) && d.ValueKind == JsonValueKind.Number && d.TryGetInt64(out var ms) && ms > 0 ? DateTimeOffset.FromUnixTimeMilliseconds(ms) : null,
                });
            }
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { }
        return list.OrderBy(e => e.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>
    /// Adds at most one presence finding, chosen in this order: policy (by source or by a listed
    /// force-install id), unpacked, by program. Store and Other installs get none. BR-003 is
    /// decided independently and can be added alongside. The key joins browser, profile id and
    /// extension id, e.g. "Chrome|Default|&lt;id&gt;".
    /// </summary>
    private static void Assess(BrowserExtension e, IReadOnlySet<string> forced)
    {
        var key = $"{e.Profile.Browser}|{e.Profile.Id}|{e.Id}";

        // How it is present is a property of its own: installed by policy, unpacked,
        // or put there by another program.
        if (e.Source == ExtensionSource.Policy || forced.Contains(e.Id))
            Add(e.Findings, key, "BR-001", new Model.Evidence("browser", "EXT_POLICY", e.Id));
        else if (e.Source == ExtensionSource.Unpacked)
            Add(e.Findings, key, "BR-002", new Model.Evidence("browser", "EXT_UNPACKED", e.Id));
        else if (e.Source == ExtensionSource.ByProgram)
            Add(e.Findings, key, "BR-004", new Model.Evidence("browser", "EXT_BY_PROGRAM", e.Id));

        // All websites + a capability that exists to read or alter the user's activity.
        var allHosts = e.Hosts.Any(h => h == "<all_urls>" || h == "*://*/*" || h == "http://*/*" || h == "https://*/*" || h == "*://*/");
        // SensitiveApis ignores case, so "WebRequest" also matches. For example, hosts
        // ["<all_urls>"] with permissions ["storage","cookies","tabs"] give wide = ["cookies"] and
        // one BR-003 finding.
        var wide = e.Permissions.Where(SensitiveApis.Contains).ToList();
        // The evidence always starts with "<all_urls>", whichever pattern matched, and lists at
        // most six of the matched APIs.
        if (allHosts && wide.Count > 0)
            Add(e.Findings, key, "BR-003",
                new Model.Evidence("browser", "EXT_PERMISSIONS", "<all_urls>, " + string.Join(", ", wide.Take(6))));
    }

    /// <summary>
    /// Copies id, version, kind, severity and confidence from the catalog entry for ruleId. The
    /// finding id comes from the caller's key plus the rule id via Classifier.FindingId.
    /// </summary>
    private static void Add(List<Model.Finding> findings, string key, string ruleId, params Model.Evidence[] ev)
    {
        var rule = RuleCatalog.Get(ruleId);
        findings.Add(new Model.Finding { RuleId = rule.Id, RuleVersion = rule.Version, Kind = rule.Kind, Severity = rule.Severity, Confidence = rule.Confidence, Evidence = ev, Id = Classifier.FindingId(key, rule.Id) });
    }

    // Hosts of well-known search engines and start pages; anything else counts as unusual.
    private static readonly string[] KnownSearch = new[]
    {
        "google.", "bing.com", "duckduckgo.com", "ecosia.org", "startpage.com", "search.yahoo.",
        "yahoo.com", "qwant.com", "search.brave.com", "yandex.", "ask.com", "baidu.com",
        "naver.com", "seznam.cz", "metager.", "mojeek.com", "you.com", "perplexity.ai",
        "msn.com", "microsoft.com",
    };

    /// <summary>
    /// Firefox profiles yield start page, proxy and notification entries. Chromium profiles yield
    /// search engine, start page, startup pages and notifications, all from the one Preferences
    /// file. Each setting is listed whenever it is present, but gets a finding only when it looks
    /// unusual (BR-006), or for notifications whenever any site is allowed (BR-007). Scope is the
    /// profile's display name, and key prefixes each finding key.
    /// </summary>
    public static List<BrowserSetting> ReadSettings(BrowserProfile profile)
    {
        var list = new List<BrowserSetting>();
        var scope = profile.Display;
        var key = $"{profile.Browser}|{profile.Id}";

        if (profile.Browser == BrowserKind.Firefox)
        {
            // Firefox keeps user changes in prefs.js.
            var prefs = Path.Combine(profile.Folder, "prefs.js");
            if (File.Exists(prefs))
            {
                var text = ReadShared(prefs);
                // FirefoxPref returns null for a preference not present in prefs.js, so an unset
                // value adds no setting.
                if (FirefoxPref(text, "browser.startup.homepage") is { } hp)
                    AddSetting(list, key, scope, "homepage", new Text2("Startseite", "Start page"), hp, IsUnusual(hp));
                // Proxy settings are listed but passed as not unusual, so they never carry a
                // finding.
                if (FirefoxPref(text, "network.proxy.type") is { } pt && (pt == "1" || pt == "2"))
                {
                    // type 1 = manual, 2 = a PAC URL; everything else is direct or the OS setting.
                    var detail = pt == "2"
                        ? FirefoxPref(text, "network.proxy.autoconfig_url") ?? "PAC"
                        : (FirefoxPref(text, "network.proxy.http") ?? "?") + ":" + FirefoxPref(text, "network.proxy.http_port");
                    AddSetting(list, key, scope, "proxy", new Text2("Proxy im Browser", "Proxy in the browser"), detail, unusual: false);
                }
            }
            // Firefox keeps Site permissions in permissions.sqlite, not in prefs.js.
            var notify = FirefoxNotificationSites(profile);
            // The permissions database is checked even when prefs.js is missing. The Firefox
            // branch returns right after, so no Chromium parsing runs for it.
            if (notify.Count > 0) AddNotifications(list, key, scope, notify);
            return list;
        }

        // InvalidOperationException is also caught because JsonElement accessors throw it when a
        // member has an unexpected kind, e.g. TryGetProperty on a value that is not an object. Any
        // such failure ends the scan with the settings gathered so far.
        try
        {
            using var doc = JsonDocument.Parse(ReadShared(Path.Combine(profile.Folder, "Preferences")));
            var root = doc.RootElement;

            if (root.TryGetProperty("default_search_provider_data", out var sp) && sp.TryGetProperty("template_url_data", out var tud))
            {
                var url = Str(tud, "url");
                // The value joins the short name and the host, e.g. "Example ·
                // search.example.com". The unusual test runs on the full template URL.
                if (url != null) AddSetting(list, key, scope, "search", new Text2("Suchmaschine", "Search engine"), Str(tud, "short_name") + " · " + HostOf(url), IsUnusual(url));
            }
            if (Str(root, "homepage") is { } home)
            {
                // A custom new-tab page is not Guard-relevant.
                if (!(root.TryGetProperty("homepage_is_newtabpage", out var nt) && nt.ValueKind == JsonValueKind.True))
                    AddSetting(list, key, scope, "homepage", new Text2("Startseite", "Start page"), home, IsUnusual(home));
            }
            // restore_on_startup=4 means "open these pages"; their presence without an obvious reason is the classic trap.
            if (root.TryGetProperty("session", out var ses) && ses.TryGetProperty("restore_on_startup", out var ros) && ros.TryGetInt32(out var ri) && ri == 4)
            {
                // At most five startup URLs are shown, but the setting is unusual if any one of
                // them is.
                var urls = Strings(ses, "startup_urls");
                if (urls.Count > 0) AddSetting(list, key, scope, "startup", new Text2("Beim Start geöffnete Seiten", "Pages opened at startup"), string.Join(", ", urls.Take(5)), urls.Any(IsUnusual));
            }
            if (root.TryGetProperty("profile", out var pr) && pr.TryGetProperty("content_settings", out var cs)
                && cs.TryGetProperty("exceptions", out var ex) && ex.TryGetProperty("notifications", out var no)
                && no.ValueKind == JsonValueKind.Object)
            {
                // "origin,origin" keys, setting 1 = allowed.
                var allowed = no.EnumerateObject()
                    .Where(p => p.Value.TryGetProperty("setting", out var exs) && exs.TryGetInt32(out var stg) && stg == 1)
                    .Select(p => p.Name.Split(',')[0]).Distinct().ToList();
                if (allowed.Count > 0) AddNotifications(list, key, scope, allowed);
            }
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException or InvalidOperationException) { }
        return list;
    }

    /// <summary>
    /// Shows at most twelve sites, with a trailing ellipsis when there are more, while the evidence
    /// records the full count. For example, 15 sites list the first 12 plus " …", with evidence
    /// "15".
    /// </summary>
    private static void AddNotifications(List<BrowserSetting> list, string key, string scope, List<string> sites)
    {
        var s = new BrowserSetting { Key = "notifications", Scope = scope, Title = new Text2("Benachrichtigungen erlaubt", "Notifications allowed"),
            Value = string.Join(", ", sites.Take(12)) + (sites.Count > 12 ? " …" : "") };
        Add(s.Findings, key + "|notifications", "BR-007", new Model.Evidence("browser", "NOTIFY_SITES", sites.Count.ToString()));
        list.Add(s);
    }

    /// <summary>
    /// The BR-006 evidence code is "UNUSUAL_" plus the upper-cased setting key, such as
    /// UNUSUAL_SEARCH or UNUSUAL_STARTUP, and its detail is HostOf the shown value.
    /// </summary>
    private static void AddSetting(List<BrowserSetting> list, string key, string scope, string settingKey, Text2 title, string value, bool unusual)
    {
        var s = new BrowserSetting { Key = settingKey, Scope = scope, Title = title, Value = value };
        if (unusual) Add(s.Findings, key + "|" + settingKey, "BR-006", new Model.Evidence("browser", "UNUSUAL_" + settingKey.ToUpperInvariant(), HostOf(value)));
        list.Add(s);
    }

    // A URL or a bare host; what matters to a report is the host.
    private static string HostOf(string url)
    {
        // "{searchTerms}" is replaced so a search template parses as a URI, and only the text
        // before the first '|' is parsed. Text that is still not an absolute URI is returned
        // itself, cut to 60 characters.
        if (!Uri.TryCreate(url.Replace("{searchTerms}", "x").Split('|')[0], UriKind.Absolute, out var u)) return url.Length > 60 ? url[..60] : url;
        return u.Host;
    }

    // Anything outside the well-known search engines and the browser's own pages counts as unusual.
    internal static bool IsUnusual(string url)
    {
        var host = HostOf(url).ToLowerInvariant();
        if (host.Length == 0 || host == "newtab" || host == "about" || url.StartsWith("about:", StringComparison.OrdinalIgnoreCase) || url.StartsWith("chrome://", StringComparison.OrdinalIgnoreCase) || url.StartsWith("edge://", StringComparison.OrdinalIgnoreCase))
            return false;
        // A fragment ending in a dot ("google.") starts a label; any other is the domain itself or its parent.
        return !KnownSearch.Any(k => k.EndsWith('.')
            ? host.StartsWith(k, StringComparison.Ordinal) || host.Contains("." + k, StringComparison.Ordinal)
            : host == k || host.EndsWith("." + k, StringComparison.Ordinal));
    }

    // -- Managed browsers (machine-wide and per-user policies) ------

    public static List<BrowserSetting> ReadPolicies()
    {
        // Lists one setting for each browser and hive whose policy key holds any value or subkey,
        // scoped like "Edge · HKLM". BR-008 is added only when the user's domain name equals the
        // machine name, which the code takes to mean the machine is not joined to a domain. On
        // other machines the setting is still listed, without a finding.
        var list = new List<BrowserSetting>();
        var domainJoined = !Environment.UserDomainName.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase);
        (string Name, string Branch)[] products =
        {
            ("Chrome", @"SOFTWARE\Policies\Google\Chrome"),
            ("Edge", @"SOFTWARE\Policies\Microsoft\Edge"),
            ("Firefox", @"SOFTWARE\Policies\Mozilla\Firefox"),
        };
        foreach (var (Name, Branch) in products)
        {
            foreach (var hive in new[] { Registry.LocalMachine, Registry.CurrentUser })
            {
                try
                {
                    using var k = hive.OpenSubKey(Branch);
                    if (k == null) continue;
                    // Value names and subkey names are merged; the unnamed default value has an
                    // empty name and is dropped. The display keeps 15 names and the evidence keeps
                    // 6.
                    var names = k.GetValueNames().Concat(k.GetSubKeyNames()).Distinct().Where(n => n.Length > 0).ToList();
                    if (names.Count == 0) continue;
                    var scope = $"{Name} · {(hive == Registry.LocalMachine ? "HKLM" : "HKCU")}";
                    var s = new BrowserSetting { Key = "policy", Scope = scope,
                        Title = new Text2("Browser-Richtlinien", "Browser policies"),
                        Value = string.Join(", ", names.Take(15)) + (names.Count > 15 ? " …" : "") };
                    if (!domainJoined)
                        Add(s.Findings, "policy|" + Name + "|" + hive.Name, "BR-008", new Model.Evidence("registry", "POLICIES", string.Join(", ", names.Take(6))));
                    list.Add(s);
                }
                catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException) { }
            }
        }
        return list;
    }

    // Extensions the policy installs unconditionally (ExtensionInstallForcelist). Each value
    // holds `<id>;<update-url>`; only the id is kept.
    private static IReadOnlySet<string> PolicyForcedIds(BrowserKind browser)
    {
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        string? key = browser switch
        {
            BrowserKind.Chrome => @"SOFTWARE\Policies\Google\Chrome\ExtensionInstallForcelist",
            BrowserKind.Edge => @"SOFTWARE\Policies\Microsoft\Edge\ExtensionInstallForcelist",
            _ => null,
        };
        if (key == null)
            return set;
        foreach (var hive in new[] { Registry.LocalMachine, Registry.CurrentUser })
        {
            try
            {
                using var k = hive.OpenSubKey(key);
                if (k == null) continue;
                foreach (var name in k.GetValueNames())
                    if (k.GetValue(name) is string entry)
                        set.Add(entry.Split(';')[0].Trim());
            }
            catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException) { }
        }
        return set;
    }

    // -- Downloads ------------------------------------------------------

    public static List<DownloadRecord> ReadDownloads(BrowserProfile profile, DateTimeOffset since, string tempRoot)
    {
        // Copies the browser's history database (places.sqlite for Firefox, History for Chromium),
        // plus any -wal and -journal file, into a fresh folder under tempRoot. It queries the copy
        // and deletes the folder in finally. Records read before a failure are kept, and each is
        // then passed to Assess, which checks the file on disk.
        var list = new List<DownloadRecord>();
        var dbPath = profile.Browser == BrowserKind.Firefox
            ? Path.Combine(profile.Folder, "places.sqlite")
            : Path.Combine(profile.Folder, "History");
        if (!File.Exists(dbPath)) return list;

        // The folder name carries 8 hex characters of a new GUID; CopyShared opens its target with
        // CreateNew, so the target files must not exist yet.
        var dir = Path.Combine(tempRoot, "dl-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(dir);
        try
        {
            var copy = Path.Combine(dir, Path.GetFileName(dbPath));
            CopyShared(dbPath, copy);
            // WAL/journal need to travel along for a consistent snapshot.
            foreach (var side in new[] { "-wal", "-journal" })
                if (File.Exists(dbPath + side)) CopyShared(dbPath + side, copy + side);

            // Pooling is off, so disposing the connection at the end of the try block closes the
            // copied file before finally deletes the folder. The connection only ever opens the
            // copy.
            using var con = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = copy, Mode = SqliteOpenMode.ReadWrite, Pooling = false }.ToString());
            con.Open();
            if (profile.Browser == BrowserKind.Firefox) ReadFirefoxDownloads(con, profile, since, list);
            else ReadChromiumDownloads(con, profile, since, list);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SqliteException) { }
        finally
        {
            // Cleanup errors are ignored so they never replace the records already read.
            try { Directory.Delete(dir, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }

        foreach (var d in list) Assess(d);
        return list;
    }

    /// <summary>
    /// Returns at most 2000 downloads started at or after since, newest first. The URL is the chain
    /// entry with the highest chain_index, the last address in the download's URL chain. Rows with
    /// an empty or null target path are skipped, and Completed means state 1.
    /// </summary>
    private static void ReadChromiumDownloads(SqliteConnection con, BrowserProfile profile, DateTimeOffset since, List<DownloadRecord> list)
    {
        // WebKit-time lower bound, compared without converting the column.
        long window = since.UtcDateTime.ToFileTimeUtc() / 10;
        // FileTime counts 100 ns ticks from the same epoch from which WebKit counts microseconds,
        // so dividing by 10 converts: a FileTime of 10,000,000 ticks (one second) becomes
        // 1,000,000.
        using var cmd = con.CreateCommand();
        cmd.CommandText =
            @"SELECT d.target_path, d.start_time, d.total_bytes, d.state, d.danger_type, d.referrer,
       (SELECT c.url FROM downloads_url_chains c WHERE c.id = d.id ORDER BY c.chain_index DESC LIMIT 1)
FROM downloads d WHERE d.start_time >= $since ORDER BY d.start_time DESC LIMIT 2000";
        cmd.Parameters.AddWithValue("$since", window);
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            var target = r.IsDBNull(0) ? "" : r.GetString(0);
            if (target.Length == 0) continue;
            list.Add(new DownloadRecord
            {
                Profile = profile, TargetPath = target,
                Started = r.IsDBNull(1) ? null : FromWebKit(r.GetInt64(1)),
                Size = r.IsDBNull(2) ? null : r.GetInt64(2),
                Completed = !r.IsDBNull(3) && r.GetInt32(3) == 1,
                DangerType = r.IsDBNull(4) ? null : r.GetInt32(4),
                Referrer = r.IsDBNull(5) ? null : r.GetString(5),
                Url = r.IsDBNull(6) ? null : r.GetString(6),
            });
        }
    }

    /// <summary>
    /// Firefox records a download as a moz_annos row that names its destination file, while the
    /// joined place URL is the download address. At most 2000 rows are read, newest first.
    /// </summary>
    private static void ReadFirefoxDownloads(SqliteConnection con, BrowserProfile profile, DateTimeOffset since, List<DownloadRecord> list)
    {
        using var cmd = con.CreateCommand();
        cmd.CommandText =
            @"SELECT p.url, a.content, a.dateAdded FROM moz_annos a
JOIN moz_anno_attributes n ON n.id = a.anno_attribute_id
JOIN moz_places p ON p.id = a.place_id
WHERE n.name = 'downloads/destinationFileURI' AND a.dateAdded >= $since ORDER BY a.dateAdded DESC LIMIT 2000";
        // dateAdded counts microseconds since the Unix epoch, so the bound is milliseconds times
        // 1000, and read values are divided by 1000 back to milliseconds.
        cmd.Parameters.AddWithValue("$since", since.ToUnixTimeMilliseconds() * 1000); // microseconds
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            var raw = r.IsDBNull(1) ? "" : r.GetString(1);
            // A file: URI becomes a local path, and a value that is not an absolute file URI is
            // kept as written.
            var target = Uri.TryCreate(raw, UriKind.Absolute, out var u) && u.IsFile ? u.LocalPath : raw;
            if (target.Length == 0) continue;
            list.Add(new DownloadRecord
            {
                Profile = profile, TargetPath = target,
                Url = r.IsDBNull(0) ? null : r.GetString(0),
                Started = r.IsDBNull(2) ? null : DateTimeOffset.FromUnixTimeMilliseconds(r.GetInt64(2) / 1000),
                Completed = true, // annotation exists once the destination is chosen
            });
        }
    }

    // Browser danger types that count once the download has completed.
    private static readonly HashSet<int> WarnedDanger = new() { 1, 2, 3, 4, 5, 7, 8, 16 };

    /// <summary>
    /// Refreshes Exists and, for a present file, its actual size (replacing the database value) and
    /// its zone from MarkOfTheWeb.Read. Danger types 6 and 16 raise BR-005 whether or not the
    /// download completed, and the other listed types only once Completed is set. For example, type
    /// 1 on an incomplete download gives no finding, but type 6 does. The key joins browser, target
    /// path and start time in Unix seconds, which is empty when unknown.
    /// </summary>
    private static void Assess(DownloadRecord d)
    {
        try
        {
            var fi = new FileInfo(d.TargetPath);
            d.Exists = fi.Exists;
            if (fi.Exists) { d.Size = fi.Length; d.Zone = MarkOfTheWeb.Read(fi.FullName); }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException) { }

        if (d.DangerType is 6 or 16 || (d.DangerType is { } dt && WarnedDanger.Contains(dt) && d.Completed))
        {
            Add(d.Findings, $"{d.Profile.Browser}|{d.TargetPath}|{d.Started?.ToUnixTimeSeconds()}", "BR-005",
                new Model.Evidence("browser-history", "DANGER_TYPE", d.DangerType.ToString()!));
        }
    }

    // -- helpers --------------------------------------------------------

    internal static string ReadShared(string path)
    {
        // Sharing ReadWrite and Delete lets the file be opened while the browser holds it open for
        // writing. Files over 64 MiB (67,108,864 bytes) throw an IOException with the message
        // TOO_LARGE, the same exception type as other read failures.
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        if (fs.Length > 64 * 1024 * 1024) throw new IOException("TOO_LARGE");
        using var sr = new StreamReader(fs);
        return sr.ReadToEnd();
    }

    private static void CopyShared(string source, string target)
    {
        using var src = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        // The limit is 1 GiB (1,073,741,824 bytes). CreateNew throws if the target already exists.
        if (src.Length > 1L << 30) throw new IOException("TOO_LARGE");
        using var dst = new FileStream(target, FileMode.CreateNew, FileAccess.Write);
        src.CopyTo(dst);
    }

    private static DateTimeOffset? FromWebKit(long microseconds)
    {
        // WebKit microseconds times 10 give FileTime ticks from the same epoch; e.g. 1,000,000
        // becomes 10,000,000 ticks, one second after it. Zero, negative and out-of-range values
        // give null.
        if (microseconds <= 0) return null;
        try { return new DateTimeOffset(DateTime.FromFileTimeUtc(microseconds * 10)); }
        catch (ArgumentOutOfRangeException) { return null; }
    }

    // Only members Guard reports on are read.
    private static string? Str(JsonElement e, string name) => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
    /// <summary>
    /// Yields an empty list for a non-object element, a missing member or a non-array value, and
    /// skips items that are not strings, so callers need no null checks.
    /// </summary>
    private static List<string> Strings(JsonElement e, string name) => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Array ? v.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString()!).ToList() : new List<string>();

    // __MSG_key__ → the string the extension author shipped. First the locale the manifest
    // names, then English, then German.
    private static string? Localize(string? folder, string? locale, string token)
    {
        // "__MSG_appName__" becomes "appName__" after the six-character prefix, then "appName"
        // after trimming. Locales are tried as the manifest's locale (or "en"), then "en", then
        // "de", with duplicates removed. Keys match ignoring case, the first message found wins,
        // and the result is null when nothing is found.
        if (folder == null) return null;
        var key = token[6..].TrimEnd('_');
        foreach (var lang in new[] { locale ?? "en", "en", "de" }.Distinct())
        {
            var file = Path.Combine(folder, "_locales", lang, "messages.json");
            if (!File.Exists(file)) continue;
            try
            {
                using var doc = JsonDocument.Parse(ReadShared(file));
                foreach (var e in doc.RootElement.EnumerateObject())
                    if (e.Name.Equals(key, StringComparison.OrdinalIgnoreCase) && Str(e.Value, "message") is { } msg) return msg;
            }
            catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { }
        }
        return null;
    }

    // Firefox stores prefs as user_pref("name", value); quoted values may contain commas and ")".
    private static string? FirefoxPref(string prefs, string name)
    {
        // The value is either a quoted string with backslash escapes, captured in group 1 and
        // unescaped, or a bare token up to ')' or whitespace, captured in group 2.
        // user_pref("network.proxy.type", 1); yields "1", and only the first matching line counts.
        var m = Regex.Match(prefs, $"user_pref\\(\"{Regex.Escape(name)}\",\\s*(?:\"((?:[^\"\\\\]|\\\\.)*)\"|([^)\\s]+))\\);");
        return m.Success ? m.Groups[1].Success ? Regex.Unescape(m.Groups[1].Value) : m.Groups[2].Value : null;
    }

    // Firefox keeps notification grants in permissions.sqlite. Only the origin of each
    // allowed desktop-notification row is read, from a temporary copy of the database.
    private static List<string> FirefoxNotificationSites(BrowserProfile profile)
    {
        // Uses the system temp path rather than a caller-supplied root, and copies only the -wal
        // side file. Rows read before a failure are returned, and folder cleanup ignores IO
        // errors.
        var list = new List<string>();
        var src = Path.Combine(profile.Folder, "permissions.sqlite");
        if (!File.Exists(src)) return list;
        var dir = Path.Combine(Path.GetTempPath(), "perm-" + Guid.NewGuid().ToString("N")[..8]);
        try
        {
            Directory.CreateDirectory(dir);
            var copy = Path.Combine(dir, "permissions.sqlite");
            CopyShared(src, copy);
            if (File.Exists(src + "-wal")) CopyShared(src + "-wal", copy + "-wal");
            // Pooling is off for the same reason as in ReadDownloads: the file must be closed
            // before finally deletes the folder.
            using var con = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = copy, Pooling = false }.ToString());
            con.Open();
            using var cmd = con.CreateCommand();
            cmd.CommandText = "SELECT origin FROM moz_perms WHERE type = 'desktop-notification' AND permission = 1";
            using var rd = cmd.ExecuteReader();
            while (rd.Read()) if (!rd.IsDBNull(0)) list.Add(rd.GetString(0));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SqliteException) { }
        finally
        {
            try { if (Directory.Exists(dir)) Directory.Delete(dir, true); } catch (IOException) { }
        }
        return list;
    }
}
