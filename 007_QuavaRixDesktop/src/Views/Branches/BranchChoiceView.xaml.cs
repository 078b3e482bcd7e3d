namespace QuavaRix.Desktop.Views.Branches;

/// <summary>The branch choice: which of the shop's branches the back office shows.</summary>
public partial class BranchChoiceView : System.Windows.Controls.UserControl
{
    public BranchChoiceView() => InitializeComponent();
}
