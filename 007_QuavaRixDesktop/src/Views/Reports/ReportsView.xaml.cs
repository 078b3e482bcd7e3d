using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using QuavaRix.Desktop.ViewModels.Reports;

namespace QuavaRix.Desktop.Views.Reports;

public partial class ReportsView : UserControl
{
    public ReportsView()
    {
        InitializeComponent();

        // Ctrl+Tab / Ctrl+Shift+Tab walk the tabs, wrapping at either end.
        // Preview, not bubbling: a focused DataGrid consumes Tab itself
        // before it bubbles any higher.
        PreviewKeyDown += (_, e) =>
        {
            // Any chord holding Ctrl counts, so Ctrl+Shift+Tab matches here too and Shift only
            // picks the direction.
            if (e.Key == Key.Tab && (Keyboard.Modifiers & ModifierKeys.Control) != 0
                && DataContext is ReportsViewModel vm)
            {
                int step = (Keyboard.Modifiers & ModifierKeys.Shift) != 0 ? -1 : 1;
                // Adding Count keeps the sum non-negative before the modulo: with 4 tabs, stepping
                // back from 0 gives (0 - 1 + 4) % 4 = 3. An empty Tabs list would divide by zero.
                vm.Tab = (vm.Tab + step + vm.Tabs.Count) % vm.Tabs.Count;
                e.Handled = true;
            }
        };
    }
}
