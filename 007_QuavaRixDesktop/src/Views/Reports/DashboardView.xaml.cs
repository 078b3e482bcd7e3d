/*
 * Partial UserControl class whose constructor builds the dashboard view from its XAML markup via
 * InitializeComponent.
 */
using System.Windows.Controls;

namespace QuavaRix.Desktop.Views.Reports;

public partial class DashboardView : UserControl
{
    public DashboardView() => InitializeComponent();
}
