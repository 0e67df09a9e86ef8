/*
 * Builds a source-generated regex for text that urges installing or updating a PDF viewer, says
 * content cannot be displayed, or calls a document protected, in English or German.
 */
using System.Text.RegularExpressions;

namespace BribeRio.Guard.Core.Engine.Rules;

public sealed partial class AcrobatReaderUpgradeRule
{
    /// <summary>
    /// Without IgnoreCase, matching is case-sensitive; lazy gaps keep keywords within 80 or 60
    /// characters, and matching times out after 5000 ms.
    /// </summary>
    [GeneratedRegex(
        @"(?:pdf|adobe|acrobat)[ \-]?(?:viewer|reader)\b.{0,80}?(?:install|update|aktualisier|herunterlad|download|neueste|latest|erforderlich|required)"
      + @"|(?:install|update|aktualisier|herunterlad|download)\w*.{0,60}?(?:pdf|adobe|acrobat)[ \-]?(?:viewer|reader)\b"
      + @"|(?:kann|konnte|können|koennen)\s+nicht\s+(?:korrekt\s+|richtig\s+)?angezeigt"
      + @"|nicht\s+korrekt\s+angezeigt"
      + @"|(?:cannot|can't|could\s+not|couldn't|unable\s+to)\s+(?:be\s+)?display"
      + @"|(?:geschütztes|gesichertes|verschlüsseltes)\s+dokument"
      + @"|(?:protected|secured|encrypted)\s+(?:document|pdf|file)\b"
      + @"|dokument\s+ist\s+(?:geschützt|gesichert)",
        RegexOptions.CultureInvariant, 5000)]
    private static partial Regex PdfViewerNoticeRegex();
}
