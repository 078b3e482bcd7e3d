/*
 * Opens the selected transfer through the view model's open command on a double click or Enter in
 * the grid. Both paths share one guard that does nothing without a view model or a selected row.
 */
using System.Windows.Controls;
using System.Windows.Input;
using QuavaRix.Desktop.ViewModels.Transfers;

namespace QuavaRix.Desktop.Views.Transfers;

public partial class TransfersView : UserControl
{
    public TransfersView()
    {
        InitializeComponent();

        // List-to-detail: a double click — or Enter on the highlighted row —
        // opens the transfer.
        Grid.MouseDoubleClick += (_, _) => Open();
        Grid.PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter)
            {
                Open();
                // Marking Enter handled stops the grid's own Enter handling from also running.
                e.Handled = true;
            }
        };
    }

    private void Open()
    {
        if (DataContext is TransfersViewModel vm && vm.Selected is { } t)
            vm.OpenCommand.Execute(t);
    }
}
