using System.Windows.Controls;
using System.Windows.Input;
using QuavaRix.Desktop.ViewModels.Reports;

namespace QuavaRix.Desktop.Views.Reports;

/// <summary>The item search box's keyboard grammar for the results table.
///
/// Up/Down MOVE A HIGHLIGHT through the results. Enter PICKS the highlight.
/// Escape clears the picked ITEM before it clears the typed text.</summary>
public partial class ItemInspectionView : UserControl
{
    public ItemInspectionView()
    {
        InitializeComponent();
        PreviewKeyDown += OnKey;
    }

    private void OnKey(object sender, KeyEventArgs e)
    {
        if (DataContext is not ItemInspectionViewModel vm) return;
        // Uses e.Key directly, so Alt chords arrive as Key.System and match no case.
        switch (e.Key)
        {
            case Key.Down:
                // With no result list showing, arrows fall through to their normal behaviour in
                // the box.
                if (!vm.ShowsResults) break;
                vm.Move(+1);
                e.Handled = true;
                break;

            case Key.Up:
                if (!vm.ShowsResults) break;
                vm.Move(-1);
                e.Handled = true;
                break;

            case Key.Enter:
                if (!vm.ShowsResults) break;
                vm.PickHighlighted();
                e.Handled = true;
                break;

            case Key.Escape:
                if (vm.HasSelection)
                {
                    vm.ClearSelection();
                    // The clear re-renders the empty placeholder; hand the
                    // box back so the operator can retype in place.
                    Dispatcher.BeginInvoke(() => SearchBox.Focus(), System.Windows.Threading.DispatcherPriority.Input);
                    e.Handled = true;
                }
                else if (vm.Query.Length > 0)
                {
                    vm.Query = string.Empty;
                    e.Handled = true;
                }
                break;
        }
    }
}
