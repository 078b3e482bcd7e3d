/*
 * Binds the XAML page to the given view model and copies the password box's text into it on each
 * change, because PasswordBox.Password cannot be data-bound.
 */
using System.Windows;
using System.Windows.Controls;
using QuavaRix.Desktop.ViewModels;

namespace QuavaRix.Desktop.Views;

public partial class MoveToCloudView : UserControl
{
    public MoveToCloudView(MoveToCloudViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }

    private void OnPasswordChanged(object sender, RoutedEventArgs e)
    {
        if (DataContext is MoveToCloudViewModel vm)
        {
            vm.Password = PasswordBox.Password;
        }
    }
}
