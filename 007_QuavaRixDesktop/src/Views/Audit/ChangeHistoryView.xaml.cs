namespace QuavaRix.Desktop.Views.Audit;

/// <summary>The change history: who changed what after the sale.</summary>
public partial class ChangeHistoryView : System.Windows.Controls.UserControl
{
    public ChangeHistoryView() => InitializeComponent();
}
