/*
 * Code-behind for the sync issues screen that only loads its markup.
 */
using System.Windows.Controls;

namespace QuavaRix.Desktop.Views.TwoWay;

public partial class SyncIssuesView : UserControl
{
    public SyncIssuesView()
    {
        InitializeComponent();
    }
}
