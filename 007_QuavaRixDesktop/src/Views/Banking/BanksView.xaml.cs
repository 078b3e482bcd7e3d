namespace QuavaRix.Desktop.Views.Banking;

/// <summary>The banks page: the bank and wallet accounts, and one account's statement.</summary>
public partial class BanksView : System.Windows.Controls.UserControl
{
    public BanksView() => InitializeComponent();
}
