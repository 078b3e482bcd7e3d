namespace QuavaRix.Desktop.Views.Expenses;

/// <summary>The expenses page: the period's expenses with their categories.</summary>
public partial class ExpensesView : System.Windows.Controls.UserControl
{
    public ExpensesView() => InitializeComponent();
}
