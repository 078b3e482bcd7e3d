/*
 * Adds keyboard and mouse handling to the wholesale bills list: F2 or Ctrl+F focuses search,
 * Escape in a non-empty search clears it, Down moves from search to the first row, and in the grid
 * Enter or a double-click reprints the selected bill while Delete cancels it when the row allows.
 * Nothing is handled while the view model has a dialog open.
 */
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using QuavaRix.Desktop.Controls;
using QuavaRix.Desktop.ViewModels.Wholesale;

namespace QuavaRix.Desktop.Views.Wholesale;

public partial class WholesaleBillsView : UserControl
{
    public WholesaleBillsView()
    {
        InitializeComponent();
        PreviewKeyDown += OnPreviewKeyDown;
        BillsGrid.MouseDoubleClick += (_, _) =>
        {
            if (Vm is { } vm && BillsGrid.SelectedItem is WholesaleBillRow bill)
            {
                vm.Reprint(bill);
            }
        };
        Loaded += (_, _) => Dispatcher.BeginInvoke(() => SearchBox.Focus(), DispatcherPriority.Input);
    }

    /// <summary>
    /// Read from DataContext on each use, so a replaced DataContext is picked up without any
    /// subscription.
    /// </summary>
    private WholesaleBillsViewModel? Vm => DataContext as WholesaleBillsViewModel;

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (Vm is null || Vm.Dialog is not null)
        {
            return;
        }

        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        var modifiers = Keyboard.Modifiers;

        if (key == Key.F2 && modifiers == ModifierKeys.None
            || key == Key.F && modifiers == ModifierKeys.Control)
        {
            SearchBox.Focus();
            SearchBox.SelectAll();
            e.Handled = true;
            return;
        }

        // While search has focus, keys other than these two fall through to the text box.
        if (Keyboard.FocusedElement == SearchBox)
        {
            if (key == Key.Escape && modifiers == ModifierKeys.None && SearchBox.Text.Length > 0)
            {
                Vm.ClearSearch();
                e.Handled = true;
            }
            else if (key == Key.Down && modifiers == ModifierKeys.None && BillsGrid.Items.Count > 0)
            {
                // Table.FocusRow is asked for row 0, and only when the grid has rows.
                Table.FocusRow(BillsGrid, 0);
                e.Handled = true;
            }

            return;
        }

        // Grid shortcuts need focus inside the grid, a selected bill row and no modifiers.
        if (!BillsGrid.IsKeyboardFocusWithin
            || BillsGrid.SelectedItem is not WholesaleBillRow bill
            || modifiers != ModifierKeys.None)
        {
            return;
        }

        switch (key)
        {
            case Key.Enter:
                Vm.Reprint(bill);
                e.Handled = true;
                break;
            // Delete is handled only for bills whose ShowsCancel is true; otherwise it passes on.
            case Key.Delete when bill.ShowsCancel:
                Vm.Cancel(bill);
                e.Handled = true;
                break;
            // Up on the first row means the cashier is escaping the grid,
            // and Search is where they came from.
            case Key.Up:
                // Only on the first row; elsewhere Up is left to the grid to move the selection.
                if (BillsGrid.SelectedIndex <= 0)
                {
                    SearchBox.Focus();
                    e.Handled = true;
                }

                break;
        }
    }
}
