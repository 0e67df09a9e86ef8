namespace BribeRio.Guard.App.ViewModels;

/// <summary>
/// A page that is told when it is shown.
/// </summary>
public interface IPage
{
    /// <summary>
    /// Runs when the page becomes the one on display.
    /// </summary>
    void OnShown();
}
