/*
 * Partial UserControl class whose constructor builds the inspector view from its XAML markup via
 * InitializeComponent.
 */
using System.Windows.Controls;

namespace QuavaRix.Desktop.Views.Reports;

public partial class InspectorView : UserControl
{
    public InspectorView() => InitializeComponent();
}
