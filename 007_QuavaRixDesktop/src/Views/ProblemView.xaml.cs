using System.Windows;
using QuavaRix.Desktop.Support;

namespace QuavaRix.Desktop.Views;

/// <summary>Shown in the window when the app cannot start: one sentence a cashier can act on,
/// one button that copies the detail, one that closes. Everything is live at this moment, so
/// both affordances are reachable by keyboard.</summary>
public partial class ProblemView
{
    /// <summary>
    /// Kept only for the copy button; the heading and body take the title and message straight from
    /// the constructor.
    /// </summary>
    private readonly string _details;

    public ProblemView(string title, string message, string details)
    {
        InitializeComponent();
        Heading.Text = title;
        Body.Text = message;
        _details = details;
    }

    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        // "Copied." appears only when the copy succeeded, and it stays visible after that.
        if (ClipboardText.TryCopy(_details)) Copied.Visibility = Visibility.Visible;
    }

    private void Close_Click(object sender, RoutedEventArgs e) => System.Windows.Application.Current.Shutdown();
}
