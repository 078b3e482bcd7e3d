/*
 * Partial UserControl class whose constructor builds the roles view from its XAML markup via
 * InitializeComponent.
 */
using System.Windows;
using System.Windows.Controls;

namespace QuavaRix.Desktop.Views.RoleManagement;

public partial class RolesView : UserControl
{
    public RolesView() => InitializeComponent();
}
