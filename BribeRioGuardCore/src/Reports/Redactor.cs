using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

using BribeRio.Guard.Core.Model;

namespace BribeRio.Guard.Core.Reports;

/// <summary>What an export blacks out: user folders and name, parameters in addresses, the computer name.</summary>
public sealed record RedactionOptions(bool Paths, bool Urls, bool Computer);

/// <summary>
/// Blacks out what a report tells about this computer and its user before it is passed on. Profile
/// folders and the user name become %USERNAME%, the computer name %COMPUTERNAME%, and the query
/// and fragment of an address "?…".
/// </summary>
public sealed class Redactor(RedactionOptions options)
{
    // The folder name after X:\Users\ (or X:/Users/ in a file address) is a user name, whoever's profile it is.
    private static readonly Regex ProfileFolder = new(@"(?<=\b[A-Za-z]:[\\/]Users[\\/])[^\\/:*?""<>|\r\n]+", RegexOptions.IgnoreCase);

    // Anything with a scheme, so defanged forms such as hxxps:// are caught too.
    private static readonly Regex UrlParameters = new(@"(?<=\b[A-Za-z][A-Za-z0-9+.-]*://[^\s?#""'<>]*)[?#][^\s""'<>]*");

    // Enums stay numbers in the copy, so a name that equals a member name cannot break it.
    private static readonly JsonSerializerOptions CopyOptions = Numeric();

    public string Apply(string text)
    {
        if (options.Urls) text = UrlParameters.Replace(text, "?…");
        if (options.Paths)
        {
            text = ProfileFolder.Replace(text, "%USERNAME%");
            text = Word(text, Environment.UserName, "%USERNAME%");
        }
        if (options.Computer) text = Word(text, Environment.MachineName, "%COMPUTERNAME%");
        return text;
    }

    /// <summary>A redacted copy: every text of the report passes <see cref="Apply(string)"/>; the original stays as it is.</summary>
    public ScanReport Apply(ScanReport report)
    {
        var node = JsonSerializer.SerializeToNode(report, CopyOptions)!;
        Redact(node);
        return node.Deserialize<ScanReport>(CopyOptions)!;
    }

    private void Redact(JsonNode? node)
    {
        switch (node)
        {
            case JsonObject o:
                foreach (var (key, value) in o.ToList())
                {
                    if (value is JsonValue v && v.TryGetValue<string>(out var s)) o[key] = Apply(s);
                    else Redact(value);
                }
                break;
            case JsonArray a:
                for (int i = 0; i < a.Count; i++)
                {
                    if (a[i] is JsonValue v && v.TryGetValue<string>(out var s)) a[i] = Apply(s);
                    else Redact(a[i]);
                }
                break;
        }
    }

    private static string Word(string text, string name, string placeholder) => name.Length == 0
        ? text
        : Regex.Replace(text, @"(?<!\w)" + Regex.Escape(name) + @"(?!\w)", placeholder, RegexOptions.IgnoreCase);

    private static JsonSerializerOptions Numeric()
    {
        var o = new JsonSerializerOptions(GuardJson.Options);
        o.Converters.Clear();
        return o;
    }
}
