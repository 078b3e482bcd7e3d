using System.Windows.Controls;
using QuavaRix.Desktop.ViewModels;

namespace QuavaRix.Desktop.Views;

public partial class RoleView : UserControl
{
    /// <summary>
    /// The view model arrives from the caller, and the role buttons bind to its ChooseCommand and Continue to its ContinueCommand.
    /// </summary>
    public RoleView(RoleViewModel vm) { InitializeComponent(); DataContext = vm; }
}
