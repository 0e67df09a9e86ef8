namespace BribeRio.Guard.App.ViewModels;

/// <summary>
/// Which stage of a scan the Scan page is showing.
/// </summary>
public enum ScanPhaseUi
{
    /// <summary>No scan launched yet.</summary>
    Setup,
    /// <summary>A scan is running.</summary>
    Running,
    /// <summary>The scan is done.</summary>
    Done,
}
