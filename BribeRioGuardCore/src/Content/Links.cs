using System.Net;
using System.Text.RegularExpressions;

namespace BribeRio.Guard.Core.Content;

/// <summary>
/// Web addresses found in documents and mails: pulled out of HTML and text, judged by what they
/// point at and compared with each other. Only the text is read, nothing is looked up.
/// </summary>
public static partial class Links
{
    private static readonly IReadOnlySet<string> ArchiveExtensions = new HashSet<string>(
        [
            ".zip", ".rar", ".7z", ".iso", ".img", ".vhd", ".vhdx", ".cab", ".gz", ".tgz", ".tar",
            ".bz2", ".xz", ".arj", ".ace", ".lzh",
        ],
        StringComparer.OrdinalIgnoreCase);

    // Second-level labels under which a country domain hands out names (example.co.uk).
    private static readonly IReadOnlySet<string> SecondLevels = new HashSet<string>(
        ["co", "com", "net", "org", "gov", "ac", "edu", "or", "ne", "go", "gv"],
        StringComparer.OrdinalIgnoreCase);

    /// <summary>Absolute http(s) targets of href attributes, entities decoded, distinct, at most max.</summary>
    public static IEnumerable<string> FromHtml(string html, int max) =>
        HrefRegex().Matches(html)
            .Select(m => WebUtility.HtmlDecode(m.Groups["u"].Value).Trim())
            .Where(u => Parse(u) is not null)
            .Distinct(StringComparer.Ordinal)
            .Take(max);

    /// <summary>
    /// http(s) and www. addresses in plain text, without the punctuation that closes a sentence
    /// after them; www. gets http:// in front. Distinct, at most max.
    /// </summary>
    public static IEnumerable<string> FromText(string text, int max) =>
        UrlRegex().Matches(text)
            .Select(m => m.Value.TrimEnd('.', ',', ';', ':', '!', '?', ')', ']', '}'))
            .Select(u => u.StartsWith("www.", StringComparison.OrdinalIgnoreCase) ? "http://" + u : u)
            .Where(u => Parse(u) is not null)
            .Distinct(StringComparer.Ordinal)
            .Take(max);

    /// <summary>The path ends in a program extension (<see cref="FileSniffer.ExecutableExtensions"/>).</summary>
    public static bool PointsToProgram(string url) => Extension(url) is { } e && FileSniffer.ExecutableExtensions.Contains(e);

    /// <summary>The path ends in an archive or disk image extension.</summary>
    public static bool PointsToArchive(string url) => Extension(url) is { } e && ArchiveExtensions.Contains(e);

    /// <summary>The host is an IPv4 or IPv6 address instead of a name.</summary>
    public static bool HasIpHost(string url) =>
        Parse(url)?.HostNameType is UriHostNameType.IPv4 or UriHostNameType.IPv6;

    /// <summary>
    /// Scheme, host and path for a report: user info, query and fragment are left out (they can
    /// carry the recipient's address or a token; a dropped query shows as "?…"), and the text is
    /// cut to 120 characters. Text that is no web address is only cut.
    /// </summary>
    public static string ForEvidence(string url)
    {
        var uri = Parse(url);
        var text = uri is null
            ? url.Trim()
            : uri.GetComponents(UriComponents.SchemeAndServer | UriComponents.Path, UriFormat.SafeUnescaped)
              + (uri.Query.Length > 1 ? "?…" : "");
        return text.Length <= 120 ? text : text[..119] + "…";
    }

    /// <summary>
    /// The canonical form (lower-case scheme and host, no default port, no fragment), or null
    /// when the text is no absolute http(s) address.
    /// </summary>
    public static string? Normalize(string url) =>
        Parse(url)?.GetComponents(UriComponents.HttpRequestUrl, UriFormat.UriEscaped);

    /// <summary>The lower-case host, or null when the text is no absolute http(s) address.</summary>
    public static string? Host(string url) => Parse(url)?.Host;

    /// <summary>
    /// Both hosts belong to the same registrable domain: the last two labels, or three under a
    /// country domain's generic second level (shop.example.co.uk and example.co.uk). IP
    /// addresses must be equal.
    /// </summary>
    public static bool SameSite(string? hostA, string hostB) =>
        hostA is not null && string.Equals(Site(hostA), Site(hostB), StringComparison.OrdinalIgnoreCase);

    private static string Site(string host)
    {
        host = host.TrimEnd('.');
        var labels = host.Split('.');
        if (labels.Length <= 2 || IPAddress.TryParse(host, out _))
            return host;
        var keep = labels[^1].Length == 2 && SecondLevels.Contains(labels[^2]) ? 3 : 2;
        return string.Join('.', labels[^keep..]);
    }

    private static Uri? Parse(string url) =>
        Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri) &&
        (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
            ? uri
            : null;

    private static string? Extension(string url) =>
        Parse(url) is { } uri ? Path.GetExtension(Uri.UnescapeDataString(uri.AbsolutePath)) : null;

    [GeneratedRegex(@"\bhref\s*=\s*(?:""(?<u>[^""]*)""|'(?<u>[^']*)'|(?<u>[^\s""'>]+))", RegexOptions.IgnoreCase, 2000)]
    private static partial Regex HrefRegex();

    [GeneratedRegex(@"\b(?:https?://|www\.)[^\s<>""'`]+", RegexOptions.IgnoreCase, 2000)]
    private static partial Regex UrlRegex();
}
