namespace QuavaRix.Desktop.Views.DailyRegister;

/// <summary>The daily register: the day's money in and out, tab by tab.</summary>
public partial class DailyRegisterView : System.Windows.Controls.UserControl
{
    public DailyRegisterView() => InitializeComponent();
}
