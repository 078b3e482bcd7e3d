/*
 * Builds the control from its XAML and makes the given view model its binding source.
 */
using System.Windows.Controls;
using QuavaRix.Desktop.ViewModels;

namespace QuavaRix.Desktop.Views;

public partial class CannotReachView : UserControl
{
    public CannotReachView(CannotReachViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
    }
}
