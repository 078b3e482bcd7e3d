using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using QuavaRix.Desktop.Controls;
using QuavaRix.Desktop.ViewModels.SaleHistory;

namespace QuavaRix.Desktop.Views.SaleHistory;

public partial class SaleHistoryView : UserControl
{
    public SaleHistoryView()
    {
        InitializeComponent();

        // Click anywhere on a summary row expands or collapses it. Clicks on
        // the row's buttons or inside its itemised block belong to those.
        BillsGrid.PreviewMouseLeftButtonUp += OnGridClick;
        // Several rows can be expanded at a time, so each row binds its
        // details visibility to its own flag.
        BillsGrid.LoadingRow += (_, e) => e.Row.SetBinding(DataGridRow.DetailsVisibilityProperty,
            new System.Windows.Data.Binding(nameof(SaleHistoryRow.IsExpanded))
            { Converter = new System.Windows.Controls.BooleanToVisibilityConverter() });
        PreviewKeyDown += OnPreviewKeyDown;
        // Default focus is the search box. Posted at Input priority so the
        // hosting window's own activation cannot take focus back afterwards.
        Loaded += (_, _) => Dispatcher.BeginInvoke(() => SearchBox.Focus(), System.Windows.Threading.DispatcherPriority.Input);
    }

    /// <summary>
    /// Null while no SaleHistoryViewModel is attached, so every handler below returns early until
    /// one is.
    /// </summary>
    private SaleHistoryViewModel? Vm => DataContext as SaleHistoryViewModel;

    private void OnGridClick(object sender, MouseButtonEventArgs e)
    {
        if (Vm == null || e.OriginalSource is not DependencyObject source) return;
        // ContainerFromElement maps the clicked element up to its DataGridRow; clicks on headers
        // or empty grid space find no row and do nothing.
        if (ItemsControl.ContainerFromElement(BillsGrid, source) is not DataGridRow row
            || row.Item is not SaleHistoryRow item) return;
        if (IsInside(source, row)) return;   // a control inside the row owns its click

        // Uses the mouse-up preview, so the toggle fires once per completed click.
        Vm.Toggle(item);
    }

    /// <summary>True when the click lands on something interactive inside the
    /// row — its own button, the itemised block's buttons and fields — so the
    /// row toggle must not also fire.</summary>
    private static bool IsInside(DependencyObject source, DependencyObject row)
    {
        // Walks up from the click target and stops at the row, so only elements inside this row
        // can veto the toggle.
        for (var node = source; node != null && node != row; node = QuavaRix.Desktop.Controls.UiTree.Parent(node))
            if (node is ButtonBase or DataGridDetailsPresenter) return true;
        return false;
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // While a dialog is open, the keys belong to it.
        if (Vm == null || Vm.Dialog != null) return;
        // WPF reports an Alt chord as Key.System, so normalise it back to the
        // real key before comparing.
        Key key = e.Key == Key.System ? e.SystemKey : e.Key;

        // F2 / Ctrl+F: jump to the bill search from anywhere in the grid, so
        // an operator can move between bills without reaching for the mouse.
        if ((key == Key.F2 && Keyboard.Modifiers == ModifierKeys.None) || (key == Key.F && Keyboard.Modifiers == ModifierKeys.Control))
        {
            SearchBox.Focus();
            // Selecting the existing query lets the operator overwrite it by typing straight away.
            SearchBox.SelectAll();
            e.Handled = true;
            return;
        }

        // When the search box has focus, Down arrow hops into the grid so
        // the operator can work the rows with the keyboard.
        if (Keyboard.FocusedElement == SearchBox)
        {
            // The row count check keeps Down in the box when the grid is empty, as there is no row
            // 0 to focus.
            if (key == Key.Down && Keyboard.Modifiers == ModifierKeys.None && BillsGrid.Items.Count > 0)
            {
                Controls.Table.FocusRow(BillsGrid, 0);
                e.Handled = true;
            }
            else if (key == Key.Enter && Keyboard.Modifiers == ModifierKeys.None)
            {
                // Enter searches — a result list is what the query asked for,
                // and a lookup view has no default action worth defending.
                Vm.SearchNow();
                e.Handled = true;
            }
            else if (key == Key.Escape && Keyboard.Modifiers == ModifierKeys.None && SearchBox.Text.Length > 0)
            {
                Vm.ClearSearch();
                e.Handled = true;
            }
            // Any other key while the search box has focus goes to the box itself, never to the
            // grid handling below.
            return;
        }

        // Column-order focus walk (see Controls.Table). Up past the first row
        // returns focus to the search box.
        if (!BillsGrid.IsKeyboardFocusWithin) return;

        SaleHistoryRow? row = BillsGrid.SelectedItem as SaleHistoryRow;
        // Modified keys such as Shift+Up pass through so the grid keeps its own range selection.
        if (row == null || Keyboard.Modifiers != ModifierKeys.None) return;

        switch (key)
        {
            // Enter expands/collapses the bill; Delete removes it where the
            // row offers deletion.
            case Key.Enter:
                Vm.Toggle(row);
                e.Handled = true;
                break;

            case Key.Delete:
                // Delete is marked handled only when the row allows deletion; otherwise the grid
                // gets the key.
                if (row.ShowsDelete) { Vm.Delete(row); e.Handled = true; }
                break;

            case Key.Up:
                // Also true at index -1 with nothing selected, though the null row check above
                // returns before that case reaches here.
                if (BillsGrid.SelectedIndex <= 0)
                {
                    SearchBox.Focus();
                    e.Handled = true;
                }
                break;
        }
    }
}
