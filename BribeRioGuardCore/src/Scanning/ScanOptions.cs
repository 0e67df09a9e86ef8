namespace BribeRio.Guard.Core.Scanning;

/// <summary>What one run of the scanner covers and how.</summary>
public sealed class ScanOptions
{
    public Model.ScanMode Mode { get; init; }
    public IReadOnlyList<string> Roots { get; init; } = [];
    public IEnumerable<string> Exclusions { get; init; } = [];
    public ScanScope Scope { get; init; }
    public ScanLimits Limits { get; init; } = new();
    public bool Gentle { get; init; }
    public bool CheckSignatures { get; init; } = true;
}

/// <summary>Budgets of a scan. The settings set the first two; the rest keep these defaults.</summary>
public sealed class ScanLimits
{
    public long MaxContentBytes { get; init; } = 64L * 1024 * 1024;
    public int MaxArchiveDepth { get; init; } = 3;
    public int MaxArchiveEntries { get; init; } = 10_000;
    public long MaxArchiveUnpacked { get; init; } = 1024L * 1024 * 1024;
    public long MaxCompressionRatio { get; init; } = 100;
    public double MaxContainerSeconds { get; init; } = 120;
    public int MaxReportItems { get; init; } = 5_000;
}

public sealed record ScanProgress(ScanPhase Phase, long FilesDone, long FilesTotal, long BytesDone,
    long BytesTotal, string? Current, Model.ScanCounts Counts, bool Paused);

/// <summary>A pause latch shared by the UI thread and the scan thread.</summary>
public sealed class PauseGate
{
    private readonly ManualResetEventSlim _running = new(true);

    public bool IsPaused => !_running.IsSet;

    public void Pause() => _running.Reset();

    public void Resume() => _running.Set();

    /// <summary>Blocks while paused; throws OperationCanceledException when ct is cancelled.</summary>
    public void Wait(CancellationToken ct) => _running.Wait(ct);
}
