/*
 * Loads the XAML-defined migration page and binds it to the view model it is given.
 */
using System.Windows;
using System.Windows.Controls;
using QuavaRix.Desktop.Services;
using QuavaRix.Desktop.ViewModels;

namespace QuavaRix.Desktop.Views;

public partial class MigrationView : UserControl
{
    public MigrationView(MigrationViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
    }
}
