using System.Text.Json.Serialization;

namespace BribeRio.Guard.Core.Model;

/// <summary>Scan result for one file or archive entry; the worst-of state including contained entries is
/// <see cref="Effective"/>.</summary>
public sealed class ScanItemResult
{
    public required string Path { get; init; }
    /// <summary>Archive-inner path (docx!word/vbaProject.bin); null for real files on disk.</summary>
    public string? InnerPath { get; init; }
    public long Size { get; set; }
    public string? Sha256 { get; set; }
    /// <summary>Modification time (UTC) of the file this entry was hashed from.</summary>
    public DateTimeOffset? LastWriteUtc { get; set; }
    public FileKind Kind { get; set; }
    public ItemOutcome Outcome { get; set; }
    public SignatureInfo? Signature { get; set; }
    public ZoneInfo? Zone { get; set; }
    public Coverage Coverage { get; set; } = Coverage.None;

    /// <summary>The content provider actually ran its check.</summary>
    public bool ProviderChecked { get; set; }

    /// <summary>
    /// These lists are get-only, so Populate is needed for System.Text.Json to fill them on
    /// deserialization instead of skipping them.
    /// </summary>
    [JsonObjectCreationHandling(JsonObjectCreationHandling.Populate)]
    public List<UncheckedPart> Unchecked { get; } = new();
    [JsonObjectCreationHandling(JsonObjectCreationHandling.Populate)]
    public List<Finding> Findings { get; } = new();

    /// <summary>Worst outcome among own findings and contained file entries (rolled up on archive rows).</summary>
    public ItemOutcome? ContainedOutcome { get; set; }

    /// <summary>This file was opened with a supplied password.</summary>
    public bool OpenedWithMailPassword { get; set; }

    /// <summary>
    /// Computed on each read and kept out of JSON, so it always follows Outcome and
    /// ContainedOutcome.
    /// </summary>
    [JsonIgnore]
    public ItemOutcome Effective
    {
        get
        {
            // Ties keep Outcome. For example, Outcome Hint (3) with ContainedOutcome Detected (5)
            // gives Detected. Unlisted values rank 0.
            if (ContainedOutcome is { } c && Rank(c) > Rank(Outcome)) return c;
            return Outcome;
        }
    }

    /// <summary>Severity order for the worst-of rollup in <see cref="Effective"/>.</summary>
    public static int Rank(ItemOutcome o) => o switch
    {
        ItemOutcome.Detected => 5,
        ItemOutcome.Suspicious => 4,
        ItemOutcome.Hint => 3,
        ItemOutcome.Unchecked => 2,
        ItemOutcome.NoFinding => 1,
        _ => 0,
    };

    /// <summary>
    /// "a.zip › b.docx" shows as "b.docx"; an InnerPath without " › " is shown whole.
    /// </summary>
    [JsonIgnore]
    public string DisplayName => InnerPath is { } ip ? ip.Split(" › ")[^1]
                                                      : System.IO.Path.GetFileName(Path);
}
