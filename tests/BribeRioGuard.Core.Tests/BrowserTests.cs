/*
 * Exercises the browser-inspection code against fake profile trees, preference files and SQLite
 * databases built in a temporary folder. Each test writes its fixtures through Write or Db, calls
 * one Browsers or DownloadFolder entry point, and compares keys, values, file names and sorted
 * rule IDs with what those fixtures should produce. xUnit builds a new instance for every test
 * method, so each test gets its own folder. Dispose deletes that folder recursively afterwards.
 */
using BribeRio.Guard.Core.Browser;
using BribeRio.Guard.Core.Model;
using BribeRio.Guard.Core.Trust;
using Microsoft.Data.Sqlite;

namespace BribeRio.Guard.Core.Tests;

public sealed class BrowserTests : IDisposable
{
    /// <summary>
    /// Created when the instance is constructed, so no fixture is shared between test methods.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("brg-browser-").FullName;

    /// <summary>
    /// The recursive delete also removes the SQLite files. Db turns pooling off so that no
    /// connection still holds one of those files open at this point.
    /// </summary>
    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// The relative path is resolved under the test folder, and missing parent folders are created
    /// first. The full path is returned so a test can reuse it, for example as a download target or
    /// a zone-stream file.
    /// </summary>
    private string Write(string relative, string text)
    {
        var path = Path.Combine(_dir, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    // A database made in the test; values go in as parameters $0, $1, ...
    private static void Db(string path, string schema, params (string Sql, object?[] Values)[] rows)
    {
        // With pooling off, disposing the connection really closes the database file. Without
        // that, the file could stay locked when Dispose deletes the folder.
        using var con = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Pooling = false }.ToString());
        con.Open();
        // The schema text may hold several statements separated by semicolons, as the History
        // fixture does. It runs once, before any row is inserted.
        using (var create = con.CreateCommand()) { create.CommandText = schema; create.ExecuteNonQuery(); }
        foreach (var (sql, values) in rows)
        {
            using var cmd = con.CreateCommand();
            cmd.CommandText = sql;
            // Parameters are positional, so value i binds to $i. A null value is passed as DBNull
            // so that the column receives SQL NULL.
            for (var i = 0; i < values.Length; i++) cmd.Parameters.AddWithValue("$" + i, values[i] ?? DBNull.Value);
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Sorting makes rule assertions independent of the order in which findings were added. For
    /// example, a list holding BR-004 and then BR-003 becomes ["BR-003","BR-004"].
    /// </summary>
    private static string[] Rules(List<Finding> findings) => findings.Select(f => f.RuleId).Order().ToArray();

    [Fact]
    public void FindProfiles_reads_chrome_profile_names_and_firefox_absolute_paths()
    {
        // Builds a Chrome user-data tree under the local root. Local State gives Profile 1 a
        // display name, and only folders that contain Preferences are candidates.
        var userData = Path.Combine("local", "Google", "Chrome", "User Data");
        Write(Path.Combine(userData, "Local State"), """{"profile":{"info_cache":{"Profile 1":{"name":"Büro"}}}}""");
        Write(Path.Combine(userData, "Default", "Preferences"), "{}");
        Write(Path.Combine(userData, "Profile 1", "Preferences"), "{}");
        Write(Path.Combine(userData, "System Profile", "Preferences"), "{}");   // not a user profile
        Directory.CreateDirectory(Path.Combine(_dir, userData, "Profile 2"));   // no Preferences
        // The Firefox profile lies outside the roaming root, so only the absolute Path
        // (IsRelative=0) in profiles.ini can reach it. Profile1 points to a folder that does not
        // exist and is expected to be dropped.
        var ff = Directory.CreateDirectory(Path.Combine(_dir, "elsewhere", "abc.default-release")).FullName;
        Write(Path.Combine("roaming", "Mozilla", "Firefox", "profiles.ini"),
            $"[General]\nStartWithLastProfile=1\n\n[Profile0]\nName=default-release\nIsRelative=0\nPath={ff}\n\n" +
            $"[Profile1]\nName=gone\nIsRelative=0\nPath={Path.Combine(_dir, "missing")}\n");

        var profiles = Browsers.FindProfiles(Path.Combine(_dir, "local"), Path.Combine(_dir, "roaming"));

        // Display joins browser and profile name with a middle dot. Profile 1 shows its Local
        // State name, Default keeps its folder name, and System Profile and Profile 2 do not
        // appear.
        Assert.Equal(["Chrome · Büro", "Chrome · Default", "Firefox · default-release"], profiles.Select(p => p.Display).Order());
        var fox = Assert.Single(profiles, p => p.Browser == BrowserKind.Firefox);
        // For Firefox, the Id is the profile folder's name, not the Name entry from profiles.ini.
        Assert.Equal(("abc.default-release", ff), (fox.Id, fox.Folder));
    }

    [Fact]
    public void ReadSettings_flags_unusual_chrome_search_and_startup_pages_and_lists_notification_sites()
    {
        // Search points at an unknown host, and one of the two startup pages is plain http on an
        // unknown host. Each of those settings expects BR-006, while the homepage on a known
        // engine expects none.
        Write("Preferences", """
            {"default_search_provider_data":{"template_url_data":{"short_name":"SuchePlus","url":"https://find.example-search.net/q?s={searchTerms}"}},
             "homepage":"https://www.google.com/","homepage_is_newtabpage":false,
             "session":{"restore_on_startup":4,"startup_urls":["https://www.bing.com/","http://deals.example.biz/"]},
             "profile":{"content_settings":{"exceptions":{"notifications":{
                "https://news.example.org:443,*":{"setting":1},"https://blocked.example.com:443,*":{"setting":2}}}}}}
            """);

        var settings = Browsers.ReadSettings(new BrowserProfile(BrowserKind.Chrome, "Default", "Default", _dir))
            .ToDictionary(s => s.Key);

        // The keys are compared as a sequence, so ReadSettings must produce the settings in this
        // order.
        Assert.Equal(["search", "homepage", "startup", "notifications"], settings.Keys);
        Assert.Equal("SuchePlus · find.example-search.net", settings["search"].Value);
        Assert.Equal(["BR-006"], Rules(settings["search"].Findings));
        Assert.Empty(settings["homepage"].Findings);
        Assert.Equal(["BR-006"], Rules(settings["startup"].Findings));
        // Only the exception with setting 1 is listed; the one with setting 2 is left out. The
        // pattern's ",*" part is cut off, but the port stays in the value.
        Assert.Equal("https://news.example.org:443", settings["notifications"].Value);
        Assert.Equal(["BR-007"], Rules(settings["notifications"].Findings));
    }

    [Fact]
    public void IsUnusual_knows_search_engines_only_by_their_own_domain()
    {
        // A known engine is recognised under a country domain or a subdomain of its own domain. A
        // host that only contains the engine's name, inside a label or under another domain,
        // counts as unusual.
        Assert.False(Browsers.IsUnusual("https://www.google.de/"));
        Assert.False(Browsers.IsUnusual("https://de.search.yahoo.com/search?p={searchTerms}"));
        Assert.True(Browsers.IsUnusual("https://notgoogle.example.net/"));
        Assert.True(Browsers.IsUnusual("https://www.mybing.com/"));
    }

    [Fact]
    public void ReadSettings_reads_firefox_proxy_from_prefs_js_and_notifications_from_permissions_sqlite()
    {
        // prefs.js is a list of user_pref calls. Proxy host and port are separate prefs that are
        // expected to come back joined as host:port. The about:home start page yields no finding.
        Write("prefs.js", """
            user_pref("browser.startup.homepage", "about:home");
            user_pref("network.proxy.http", "proxy.example.net");
            user_pref("network.proxy.http_port", 3128);
            user_pref("network.proxy.type", 1);
            """);
        const string insert = "INSERT INTO moz_perms (origin, type, permission) VALUES ($0, $1, $2)";
        // Only the desktop-notification row with permission 1 should reach the notifications
        // value. The denied row and the geo row are filtered out.
        Db(Path.Combine(_dir, "permissions.sqlite"), "CREATE TABLE moz_perms (id INTEGER PRIMARY KEY, origin TEXT, type TEXT, permission INTEGER)",
            (insert, ["https://push.example.com", "desktop-notification", 1]),
            (insert, ["https://denied.example.com", "desktop-notification", 2]),
            (insert, ["https://maps.example.com", "geo", 1]));

        var settings = Browsers.ReadSettings(new BrowserProfile(BrowserKind.Firefox, "p", "p", _dir)).ToDictionary(s => s.Key);

        // This Firefox fixture has no search or startup entry, so those keys are absent.
        Assert.Equal(["homepage", "proxy", "notifications"], settings.Keys);
        Assert.Empty(settings["homepage"].Findings);
        Assert.Equal("proxy.example.net:3128", settings["proxy"].Value);
        Assert.Equal("https://push.example.com", settings["notifications"].Value);
        Assert.Equal(["BR-007"], Rules(settings["notifications"].Findings));
    }

    [Fact]
    public void ReadDownloads_chrome_history_gives_BR005_for_dangerous_downloads_and_reads_the_file_on_disk()
    {
        // A real file with a zone stream holding zone 3 and a host URL. The reader can therefore
        // report existence, size and zone from disk rather than from the database.
        var setup = Write(Path.Combine("dl", "setup.exe"), "MZ payload");
        MarkOfTheWeb.Write(setup, new ZoneInfo(3, "https://files.example.com/setup.exe", null));
        var now = DateTimeOffset.UtcNow;
        // Chrome times count microseconds since 1601, while FileTime counts 100 ns ticks from the
        // same epoch, so dividing by 10 converts between them. For example, 10,000,000 ticks (one
        // second) become 1,000,000 microseconds.
        static object WebKit(DateTimeOffset t) => t.UtcDateTime.ToFileTimeUtc() / 10;
        const string download = "INSERT INTO downloads (id, target_path, start_time, total_bytes, state, danger_type) VALUES ($0, $1, $2, $3, $4, $5)";
        const string chain = "INSERT INTO downloads_url_chains (id, chain_index, url) VALUES ($0, $1, $2)";
        var history = Path.Combine(_dir, "History");
        Db(history, """
            CREATE TABLE downloads (id INTEGER PRIMARY KEY, target_path TEXT, start_time INTEGER, total_bytes INTEGER, state INTEGER, danger_type INTEGER, referrer TEXT);
            CREATE TABLE downloads_url_chains (id INTEGER, chain_index INTEGER, url TEXT);
            """,
            (download, [1, setup, WebKit(now.AddDays(-1)), 999, 1, 3]),                                  // completed, dangerous file
            (chain, [1, 0, "https://redirect.example.com/x"]),
            (chain, [1, 1, "https://files.example.com/setup.exe"]),
            (download, [2, Path.Combine(_dir, "dl", "safe.zip"), WebKit(now.AddDays(-2)), 10, 1, 0]),   // not dangerous
            (download, [3, Path.Combine(_dir, "dl", "partial.exe"), WebKit(now.AddDays(-3)), 10, 0, 1]), // dangerous, unfinished
            (download, [4, Path.Combine(_dir, "dl", "blocked.exe"), WebKit(now.AddDays(-4)), 10, 0, 6]), // counts unfinished too
            (download, [5, Path.Combine(_dir, "dl", "old.exe"), WebKit(now.AddDays(-200)), 10, 1, 3]));  // before the window

        // ReadDownloads gets its own scratch folder. The final assertion requires that folder to
        // be empty again once the call returns.
        var temp = Directory.CreateDirectory(Path.Combine(_dir, "temp")).FullName;
        var list = Browsers.ReadDownloads(new BrowserProfile(BrowserKind.Chrome, "Default", "Default", _dir), now.AddDays(-90), temp);

        // Rows come back newest first. The 200-day-old row lies outside the 90-day window and is
        // dropped.
        Assert.Equal(["setup.exe", "safe.zip", "partial.exe", "blocked.exe"], list.Select(d => Path.GetFileName(d.TargetPath)));
        var first = list[0];
        // Size 10 is the file on disk ("MZ payload" is 10 ASCII bytes), not the 999 in
        // total_bytes. Url is the last entry of the URL chain, not the redirect at index 0.
        Assert.Equal((true, 10L, 3, "https://files.example.com/setup.exe"), (first.Exists, first.Size, first.Zone?.ZoneId, first.Url));
        // Findings are expected for rows 1 and 4 only. Row 3 also has a nonzero danger_type but
        // gets none, and row 2 (danger_type 0) gets none.
        Assert.Equal([["BR-005"], [], [], ["BR-005"]], list.Select(d => Rules(d.Findings)));
        Assert.False(list[1].Exists);
        Assert.Empty(Directory.EnumerateFileSystemEntries(temp));
    }

    [Fact]
    public void ReadDownloads_reads_firefox_places_annotations_with_file_uris()
    {
        var target = Write(Path.Combine("dl", "report.pdf"), "%PDF-1.4");
        var now = DateTimeOffset.UtcNow;
        // Firefox downloads are moz_annos rows with the downloads/destinationFileURI attribute.
        // The content holds the target as a file URI, and place_id links to the source URL in
        // moz_places. dateAdded counts microseconds since the Unix epoch, hence the milliseconds
        // times 1000.
        Db(Path.Combine(_dir, "places.sqlite"), """
            CREATE TABLE moz_places (id INTEGER PRIMARY KEY, url TEXT);
            CREATE TABLE moz_anno_attributes (id INTEGER PRIMARY KEY, name TEXT);
            CREATE TABLE moz_annos (id INTEGER PRIMARY KEY, place_id INTEGER, anno_attribute_id INTEGER, content TEXT, dateAdded INTEGER);
            """,
            ("INSERT INTO moz_places (id, url) VALUES ($0, $1)", [1, "https://docs.example.com/report.pdf"]),
            ("INSERT INTO moz_places (id, url) VALUES ($0, $1)", [2, "https://docs.example.com/old.pdf"]),
            ("INSERT INTO moz_anno_attributes (id, name) VALUES ($0, $1)", [1, "downloads/destinationFileURI"]),
            ("INSERT INTO moz_annos (place_id, anno_attribute_id, content, dateAdded) VALUES ($0, $1, $2, $3)",
                [1, 1, new Uri(target).AbsoluteUri, now.AddHours(-1).ToUnixTimeMilliseconds() * 1000]),
            ("INSERT INTO moz_annos (place_id, anno_attribute_id, content, dateAdded) VALUES ($0, $1, $2, $3)",
                [2, 1, new Uri(Path.Combine(_dir, "old.pdf")).AbsoluteUri, now.AddDays(-100).ToUnixTimeMilliseconds() * 1000]));

        var temp = Directory.CreateDirectory(Path.Combine(_dir, "temp")).FullName;
        // The old.pdf annotation is 100 days old and falls outside the 90-day window, so a single
        // download remains.
        var d = Assert.Single(Browsers.ReadDownloads(new BrowserProfile(BrowserKind.Firefox, "p", "p", _dir), now.AddDays(-90), temp));

        // The file URI is expected to come back as the same local path that Write returned.
        Assert.Equal((target, "https://docs.example.com/report.pdf", true, true), (d.TargetPath, d.Url, d.Completed, d.Exists));
        Assert.Empty(d.Findings);
    }

    [Fact]
    public void ReadExtensions_reads_firefox_extensions_json_maps_the_source_and_assesses_them()
    {
        // Covers each install source: sideload, store, enterprise policy, a temporary load, a
        // built-in add-on and a theme. Only the first four are expected in the list.
        Write("extensions.json", """
            {"schemaVersion":36,"addons":[
             {"id":"helper@pdf.example","type":"extension","location":"app-profile","foreignInstall":true,"active":true,"version":"2.1",
              "defaultLocale":{"name":"PDF Helper"},"installDate":1700000000000,"installTelemetryInfo":{"source":"sideload"},
              "userPermissions":{"permissions":["webRequest","storage"],"origins":["<all_urls>"]}},
             {"id":"blocker@example.org","type":"extension","location":"app-profile","active":false,"userDisabled":true,
              "defaultLocale":{"name":"Blocker"},"installTelemetryInfo":{"source":"amo"},"userPermissions":{"permissions":["storage"],"origins":[]}},
             {"id":"corp@example.com","type":"extension","location":"app-profile","active":true,"installTelemetryInfo":{"source":"enterprise-policy"}},
             {"id":"dev@example.net","type":"extension","location":"app-temporary","active":true,"defaultLocale":{"name":"Dev Tool"}},
             {"id":"formautofill@mozilla.org","type":"extension","location":"app-builtin","active":true},
             {"id":"dark@mozilla.org","type":"theme","location":"app-profile","active":true}]}
            """);

        var list = Browsers.ReadExtensions(new BrowserProfile(BrowserKind.Firefox, "p", "p", _dir));

        // An add-on without defaultLocale is listed under its id. The built-in add-on and the
        // theme are left out.
        Assert.Equal(["Blocker", "corp@example.com", "Dev Tool", "PDF Helper"], list.Select(e => e.Name));
        // The source comes from installTelemetryInfo.source, and app-temporary maps to Unpacked.
        // The rule lists in the next assertions pair up with these entries in the same order.
        Assert.Equal([ExtensionSource.Store, ExtensionSource.Policy, ExtensionSource.Unpacked, ExtensionSource.ByProgram], list.Select(e => e.Source));
        Assert.Equal([false, true, true, true], list.Select(e => e.Enabled));
        Assert.Equal([[], ["BR-001"], ["BR-002"], ["BR-003", "BR-004"]], list.Select(e => Rules(e.Findings)));
        var sideloaded = list[3];
        // installDate is taken as milliseconds since the Unix epoch.
        Assert.Equal(("2.1", DateTimeOffset.FromUnixTimeMilliseconds(1700000000000)), (sideloaded.Version, sideloaded.Installed));
        // Hosts come from userPermissions.origins, not from the API permissions list.
        Assert.Equal(["<all_urls>"], sideloaded.Hosts);
    }

    [Fact]
    public void DownloadFolder_List_gives_newest_first_with_kind_and_zone()
    {
        var old = Write("notes.txt", "plain text");
        // Backdated two days so it sorts last.
        File.SetLastWriteTimeUtc(old, DateTime.UtcNow.AddDays(-2));
        var exe = Path.Combine(_dir, "tool.exe");
        File.WriteAllBytes(exe, "MZ\0\0"u8.ToArray());
        MarkOfTheWeb.Write(exe, new ZoneInfo(3, "https://get.example.com/tool.exe", null));
        // On this machine the zone stream is a sibling file, which the folder lists as well.
        File.SetLastWriteTimeUtc(exe + ":Zone.Identifier", DateTime.UtcNow.AddDays(-1));

        var files = DownloadFolder.List(_dir);

        // Newest first: tool.exe was just written, its zone file is a day old and notes.txt is two
        // days old.
        Assert.Equal([exe, exe + ":Zone.Identifier", old], files.Select(f => f.Path));
        // Kind is expected from the MZ start of the file, and Zone from what MarkOfTheWeb wrote.
        Assert.Equal((FileKind.Executable, "https://get.example.com/tool.exe"), (files[0].Kind, files[0].Zone?.HostUrl));
        Assert.Null(files[2].Zone);
        // max cuts the list after sorting, so the newest file survives.
        Assert.Equal([exe], DownloadFolder.List(_dir, max: 1).Select(f => f.Path));
        // A folder that does not exist yields an empty list rather than an exception.
        Assert.Empty(DownloadFolder.List(Path.Combine(_dir, "missing")));
    }
}
