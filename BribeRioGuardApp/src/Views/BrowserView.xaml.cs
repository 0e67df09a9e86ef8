/*
 * Code-behind whose constructor only builds the control from its XAML markup.
 */
using System.Windows.Controls;

namespace BribeRio.Guard.App.Views;

public partial class BrowserView : UserControl
{
    public BrowserView() => InitializeComponent();
}
