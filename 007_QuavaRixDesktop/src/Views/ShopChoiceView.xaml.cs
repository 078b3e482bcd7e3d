using System.Windows.Controls;
using QuavaRix.Desktop.ViewModels;

namespace QuavaRix.Desktop.Views;

public partial class ShopChoiceView : UserControl
{
    /// <summary>
    /// The view model arrives from the caller, and each shop's button binds to its ChooseCommand.
    /// </summary>
    public ShopChoiceView(ShopChoiceViewModel vm) { InitializeComponent(); DataContext = vm; }
}
