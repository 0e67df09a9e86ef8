using System.Text.Json.Serialization;

using BribeRio.Guard.Core.Providers;

namespace BribeRio.Guard.Core.Model;

/// <summary>
/// Result document of one scan, saved as JSON. Id, StartedUtc, TimeZone, Provider and Counts have
/// defaults, because the scanner and the App set none of them.
/// </summary>
public sealed class ScanReport
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public ScanMode Mode { get; init; }
    public List<string> Roots { get; init; } = [];
    public string GuardVersion { get; init; } = "";
    public int RulesVersion { get; init; }
    public ProviderInfo Provider { get; init; } = new(false, [], null);
    public DateTimeOffset StartedUtc { get; init; } = DateTimeOffset.UtcNow;
    public DateTimeOffset? FinishedUtc { get; set; }
    /// <summary>Id of the time zone the scan ran in, so the report shows local times.</summary>
    public string TimeZone { get; init; } = TimeZoneInfo.Local.Id;
    public ScanState State { get; set; }
    public string? FailureCode { get; init; }
    /// <summary>Files counted but not scanned, when the scan was cancelled.</summary>
    public long NotReached { get; set; }
    public ScanCounts Counts { get; init; } = new();

    [JsonObjectCreationHandling(JsonObjectCreationHandling.Populate)]
    public List<ScanItemResult> Items { get; } = [];

    /// <summary>Limit codes such as "MAX_CONTENT:67108864".</summary>
    [JsonObjectCreationHandling(JsonObjectCreationHandling.Populate)]
    public List<string> Limits { get; } = [];
}

/// <summary>Counters a scan keeps per effective outcome.</summary>
public sealed class ScanCounts
{
    public long Total { get; set; }
    public long Detected { get; set; }
    public long Suspicious { get; set; }
    public long Hints { get; set; }
    public long Unchecked { get; set; }
    public long NoFinding { get; set; }
    public long Skipped { get; set; }
    public long Bytes { get; set; }

    public void Add(ScanItemResult r)
    {
        Total++;
        Bump(r.Effective, 1);
    }

    /// <summary>Moves one item from one bucket to another, after correlation changed its outcome.</summary>
    public void Replace(ItemOutcome before, ItemOutcome after)
    {
        Bump(before, -1);
        Bump(after, 1);
    }

    /// <summary>A snapshot for progress reports, which the UI reads on another thread.</summary>
    public ScanCounts Clone() => (ScanCounts)MemberwiseClone();

    private void Bump(ItemOutcome outcome, long by)
    {
        switch (outcome)
        {
            case ItemOutcome.Detected: Detected += by; break;
            case ItemOutcome.Suspicious: Suspicious += by; break;
            case ItemOutcome.Hint: Hints += by; break;
            case ItemOutcome.Unchecked: Unchecked += by; break;
            case ItemOutcome.NoFinding: NoFinding += by; break;
            case ItemOutcome.Skipped: Skipped += by; break;
        }
    }
}
