/*
 * Code-behind for the settlements screen that only loads its markup.
 */
using System.Windows.Controls;

namespace QuavaRix.Desktop.Views.Settlements;

public partial class SettlementsView : UserControl
{
    public SettlementsView()
    {
        InitializeComponent();
    }
}
