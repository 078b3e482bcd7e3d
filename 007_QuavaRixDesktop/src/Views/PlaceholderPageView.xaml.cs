namespace QuavaRix.Desktop.Views;

/// <summary>The page a developer build shows for a menu entry whose screen is not ported yet.</summary>
public partial class PlaceholderPageView : System.Windows.Controls.UserControl
{
    public PlaceholderPageView() => InitializeComponent();
}
