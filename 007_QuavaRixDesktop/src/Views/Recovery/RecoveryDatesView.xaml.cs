/*
 * Code-behind that only loads the recovery dates markup.
 */
using System.Windows.Controls;

namespace QuavaRix.Desktop.Views.Recovery;

public partial class RecoveryDatesView : UserControl
{
    public RecoveryDatesView() => InitializeComponent();
}
