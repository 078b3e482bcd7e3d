/*
 * Builds the control from its XAML and makes the given view model its binding source.
 */
using System.Windows.Controls;
using QuavaRix.Desktop.ViewModels;

namespace QuavaRix.Desktop.Views;

public partial class CloudRestoreView : UserControl
{
    public CloudRestoreView(CloudRestoreViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
    }
}
