using CommunityToolkit.Mvvm.ComponentModel;

namespace BribeRio.Guard.App.ViewModels;

/// <summary>
/// One scan profile entry: mode, icon and localized title and hint.
/// <see cref="Relocalize"/> refreshes the localized texts after a language change.
/// </summary>
public sealed partial class ScanProfileVm : ObservableObject
{
    public required BribeRio.Guard.Core.Model.ScanMode Mode { get; init; }
    public required string Icon { get; init; }
    public required string TitleKey { get; init; }
    public required string HintKey { get; init; }
    /// <summary>
    /// These are looked up on every read but raise no change by themselves, so Relocalize must be
    /// called after a language change.
    /// </summary>
    public string Title => Loc.T(TitleKey);
    public string Hint => Loc.T(HintKey);

    /// <summary>
    /// Mode is init-only, so this never changes and needs no notification.
    /// </summary>
    public bool IsCustom => Mode is BribeRio.Guard.Core.Model.ScanMode.Custom;
    [ObservableProperty] private bool _isSelected;
    [ObservableProperty] private bool _isEnabled = true;

    /// <summary>When the profile was last done and what came of it (empty until it has been scanned once).</summary>
    [ObservableProperty] private string _last = "";
    [ObservableProperty] private string _lastState = "Unknown";

    public void Relocalize() { OnPropertyChanged(nameof(Title)); OnPropertyChanged(nameof(Hint)); }
}
