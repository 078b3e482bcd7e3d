/*
 * Code-behind for the transactions screen that only loads its markup.
 */
using System.Windows.Controls;

namespace QuavaRix.Desktop.Views.Transactions;

public partial class TransactionsView : UserControl
{
    public TransactionsView()
    {
        InitializeComponent();
    }
}
