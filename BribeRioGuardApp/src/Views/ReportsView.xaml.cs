/*
 * Code-behind that only loads this control's XAML content; no other logic.
 */
using System.Windows.Controls;

namespace BribeRio.Guard.App.Views;

public partial class ReportsView : UserControl
{
    public ReportsView() => InitializeComponent();
}
