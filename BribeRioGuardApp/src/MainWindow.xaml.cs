using System.Windows;
using BribeRio.Guard.App.ViewModels;

namespace BribeRio.Guard.App;

public partial class MainWindow : Window
{
    public MainWindow() => InitializeComponent();

    /// <summary>Dropped files and folders are scanned, or wait for the running scan.</summary>
    private void OnDrop(object sender, DragEventArgs e)
    {
        if (e.Data.GetData(DataFormats.FileDrop) is string[] paths)
            ((MainViewModel)DataContext).ScanPaths(paths);
    }
}
