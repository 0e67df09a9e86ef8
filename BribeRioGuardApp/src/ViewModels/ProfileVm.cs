using CommunityToolkit.Mvvm.ComponentModel;
using BribeRio.Guard.Core.Browser;

namespace BribeRio.Guard.App.ViewModels;

/// <summary>Ein Browserprofil zum Ankreuzen. Geprüft werden nur angekreuzte Profile.</summary>
public sealed partial class ProfileVm : ObservableObject
{
    public ProfileVm(BrowserProfile profile) => Profile = profile;

    public BrowserProfile Profile { get; }

    /// <summary>"Chrome · Büro".</summary>
    public string Display => Profile.Display;

    /// <summary>A found profile starts checked, so the first check covers every profile.</summary>
    [ObservableProperty] private bool _isChecked = true;
}
