namespace QuavaRix.Desktop.Views.Cheques;

/// <summary>The cheques page: cheques taken and given, their dates and states.</summary>
public partial class ChequesView : System.Windows.Controls.UserControl
{
    public ChequesView() => InitializeComponent();
}
