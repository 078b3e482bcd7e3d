using System.Windows.Controls;
using QuavaRix.Desktop.ViewModels;

namespace QuavaRix.Desktop.Views;

public partial class GoingBackView : UserControl
{
    /// <summary>
    /// The password handler finds the view model through the data context set here.
    /// </summary>
    public GoingBackView(GoingBackViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }

    /// <summary>
    /// Mirrors the typed password box into the VM — the same pattern as
    /// <c>CloudSignInView.OnPasswordChanged</c>.
    /// </summary>
    private void OnPasswordChanged(object sender, System.Windows.RoutedEventArgs e)
    {
        // The pattern check makes the handler do nothing until a matching data context is set.
        if (DataContext is GoingBackViewModel vm) vm.Password = PasswordBox.Password;
    }
}
