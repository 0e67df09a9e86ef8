/*
 * Code-behind whose only work is loading this control's layout from its XAML.
 */
using System.Windows.Controls;

namespace BribeRio.Guard.App.Views;

public partial class AboutView : UserControl
{
    public AboutView() => InitializeComponent();
}
