using System.Windows.Controls;
using QuavaRix.Desktop.ViewModels;

namespace QuavaRix.Desktop.Views;

public partial class CloudSignInView : UserControl
{
    /// <summary>
    /// The view model is set as data context, which the password handler relies on to find it.
    /// </summary>
    public CloudSignInView(CloudSignInViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }

    /// <summary>
    /// Mirrors the typed password into the VM. <see cref="System.Windows.Controls.PasswordBox.Password"/>
    /// is not a dependency property, so it can't be bound; the XAML wires this handler instead.
    /// </summary>
    private void OnPasswordChanged(object sender, System.Windows.RoutedEventArgs e)
    {
        // The pattern check skips the copy when the data context is unset or of another type.
        if (DataContext is CloudSignInViewModel vm) vm.Password = PasswordBox.Password;
    }
}
