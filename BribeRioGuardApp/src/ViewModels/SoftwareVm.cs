namespace BribeRio.Guard.App.ViewModels;

/// <summary>Ein Eintrag der installierten Software.</summary>
public sealed record SoftwareVm(string Name, string Version, string Publisher, string Installed);
