/*
 * Code-behind for the bookings view: its constructor only builds the XAML.
 */
using System.Windows.Controls;

namespace QuavaRix.Desktop.Views.Bookings;

public partial class BookingsView : UserControl
{
    public BookingsView()
    {
        InitializeComponent();
    }
}
