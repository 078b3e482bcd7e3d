/*
 * Code-behind for the khata home view, which handles search-box focus and entry into the grid from
 * the keyboard.
 */
namespace QuavaRix.Desktop.Views.Parties;

using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using QuavaRix.Desktop.Controls;

/// <summary>Customer/supplier khata home. Ctrl+F focuses the search box and
/// Down from the search box moves into the grid.</summary>
public partial class CustomersView
{
    public CustomersView()
    {
        InitializeComponent();

        // Deferred to Input priority so the focus call runs after pending higher-priority layout
        // work.
        Loaded += (_, _) => Dispatcher.BeginInvoke(
            new Func<bool>(() => SearchBox.Focus()),
            DispatcherPriority.Input);

        PreviewKeyDown += (_, e) =>
        {
            // Requires Control alone; Ctrl+Shift+F does not match.
            if (e.Key == Key.F && Keyboard.Modifiers == ModifierKeys.Control)
            {
                SearchBox.Focus();
                // Selecting the existing text lets new typing replace the previous query.
                SearchBox.SelectAll();
                e.Handled = true;
            }
            else if (e.Key == Key.Down
                && Keyboard.Modifiers == ModifierKeys.None
                && ReferenceEquals(e.OriginalSource, SearchBox)
                && Table.FocusRow(Grid, 0))
            {
                e.Handled = true;
            }
        };
    }
}
