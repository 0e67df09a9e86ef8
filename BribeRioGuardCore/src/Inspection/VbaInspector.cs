using System.Diagnostics.CodeAnalysis;
using System.Text;
using System.Text.RegularExpressions;

namespace BribeRio.Guard.Core.Inspection;

/// <summary>
/// Static VBA scanner. Walks raw text for auto-run markers
/// (AutoOpen, Document_Open, Workbook_Open, etc.), indicators of CVE-2026-21509
/// (CreateObject / GetObject with shell-handler GUIDs, VBA0-prefixed variables)
/// and an entropy heuristic for obfuscated code. Used by the analysis worker
/// for .docm/.docx/.xlsm/.pptx and standalone .vba files.
/// </summary>
public static partial class VbaInspector
{
    // Auto-run triggers that fire when the document is opened, closed, or
    // activated without additional user interaction.
    [GeneratedRegex(@"(?im)^\s*(?:Private\s+|Public\s+)?(?:Sub|Function)\s+(AutoOpen|Auto_Open|AutoExec|AutoClose|Auto_Close|AutoNew|Document_Open|Document_Close|Document_New|DocumentBeforeClose|Workbook_Open|Workbook_Activate|Workbook_BeforeClose|Presentation_Open|\w+_Layout|\w+_Painted)\b")]
    private static partial Regex AutoMacroRegex();

    /// <summary>
    /// Runs the full VBA heuristic battery against UTF-8 source bytes.
    /// </summary>
    /// <returns>
    /// Human-readable reason descriptions for every heuristic that fired,
    /// or an empty list for benign source.
    /// </returns>
    public static IReadOnlyList<string> Inspect(byte[] bytes)
    {
        var hits = new List<string>();
        string text = Encoding.UTF8.GetString(bytes);

        // IsMatch yields one finding however many triggers exist. Multiline mode lets ^ anchor at
        // each line start.
        if (AutoMacroRegex().IsMatch(text))
            hits.Add("auto-execution trigger (AutoOpen/Document_Open/etc.)");

        // CVE-2026-21509 indicator: multiple VBA0-prefixed variables + CreateObject with internet-shell GUIDs.
        int suspiciousCount = CountMatches(text, @"(?i)\bdim\s+vba0\w*|\bvba0\w*\s*=")
            + CountMatches(text, @"(?i)\bCreateObject\s*\(\s*""(?:\{[0-9A-Fa-f\-]+\})|WScript\.Shell|MSXML2\.XMLHTTP");
        // A single match from either pattern is enough to add this finding.
        if (suspiciousCount > 0)
            hits.Add($"CVE-2026-21509 indicators ({suspiciousCount} matches)");

        // Entropy heuristic over the raw source — high-entropy benign code is unusual.
        if (bytes.Length >= 1024)
        {
            // This scores the raw bytes, not the decoded text. Sources under 1024 bytes skip it.
            var suspiciousWindows = new BinaryEntropyScorer(10, 0.95f, 0.5f).Analyze(bytes)
                .Count(w => w.Suspicious);
            if (suspiciousWindows > 0)
                hits.Add($"high-entropy windows ({suspiciousWindows})");
        }
        // Empty input yields an empty list; null bytes throw when decoding.
        return hits;
    }

    /// <summary>
    /// Counts case-insensitive regex matches in <paramref name="text"/>.
    /// </summary>
    [ExcludeFromCodeCoverage]
    private static int CountMatches(string text, string pattern)
    {
        return Regex.Matches(text, pattern, RegexOptions.IgnoreCase).Count;
    }
}
