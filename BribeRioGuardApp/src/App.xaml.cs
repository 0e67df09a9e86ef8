using System.Windows;
using BribeRio.Guard.App.ViewModels;
using BribeRio.Guard.Core.Platform;
using BribeRio.Guard.Core.Providers;
using BribeRio.Guard.Core.Storage;

namespace BribeRio.Guard.App;

/// <summary>
/// Start: <c>BribeRioGuard.exe [paths …]</c> scans the paths (in the running instance, if there is
/// one); <c>BribeRioGuard.exe --screenshot &lt;out.png&gt; &lt;view&gt; &lt;dark|light&gt; &lt;de|en&gt; &lt;width&gt; &lt;height&gt;</c>
/// writes a screenshot with sample data and exits.
/// </summary>
public partial class App : Application
{
    private MainViewModel? _main;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        if (e.Args is ["--screenshot", var outPath, var view, var theme, var lang, var width, var height])
        {
            // Screenshots ends the program itself, with its own exit code.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            Screenshots.Run(outPath, view, theme == "dark", lang, int.Parse(width), int.Parse(height));
            return;
        }
        var paths = e.Args.Where(p => File.Exists(p) || Directory.Exists(p)).ToList();
        // Even without paths a running instance answers, so a second start only ends.
        var instance = new SingleInstance();
        if (instance.TrySend(paths))
        {
            Shutdown();
            return;
        }
        _main = new MainViewModel(GuardData.Default(), new AmsiScanner("BribeRio Guard"), withStartup: true);
        DispatcherUnhandledException += (_, ev) =>
        {
            ev.Handled = true;
            _main.ShowToast(Loc.F("err.unexpected", ev.Exception.GetType().Name));
        };
        MainWindow = new MainWindow { DataContext = _main };
        MainWindow.Show();
        _main.Listen(instance);
        _main.ScanPaths(paths);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _main?.StopListening();
        _main?.Provider.Dispose();
        base.OnExit(e);
    }
}
