using System.Windows.Controls;
using QuavaRix.Desktop.ViewModels;

namespace QuavaRix.Desktop.Views;

public partial class RoleView : UserControl
{
    /// <summary>
    /// The view model arrives from the caller, and each role's button binds to its PickCommand.
    /// </summary>
    public RoleView(RoleViewModel vm) { InitializeComponent(); DataContext = vm; }
}
