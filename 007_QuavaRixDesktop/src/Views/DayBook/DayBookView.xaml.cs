namespace QuavaRix.Desktop.Views.DayBook;

/// <summary>The day book: the day's cash, counted and closed.</summary>
public partial class DayBookView : System.Windows.Controls.UserControl
{
    public DayBookView() => InitializeComponent();
}
