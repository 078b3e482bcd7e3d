/*
 * Code-behind for the import screen; it only loads its XAML.
 */
using System.Windows.Controls;

namespace QuavaRix.Desktop.Views.Import;

public partial class ImportView : UserControl
{
    public ImportView() => InitializeComponent();
}
