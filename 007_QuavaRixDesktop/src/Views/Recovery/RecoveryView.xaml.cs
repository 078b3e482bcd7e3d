/*
 * Code-behind for the recovery screen that focuses the search box once loaded and maps keys to
 * RecoveryViewModel actions. Nothing happens while the view model reports a dialog. Up and Down
 * move between the search box and the list through KhataLists. Unmodified C and H, and P when the
 * party owes, act on the selected entry.
 */
using QuavaRix.Desktop.Support;
using QuavaRix.Desktop.ViewModels.Recovery;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace QuavaRix.Desktop.Views.Recovery;

public partial class RecoveryView : UserControl
{
    public RecoveryView()
    {
        InitializeComponent();
        // Input priority defers focusing until pending loading work has run. The Func<bool>
        // wrapper is needed because Focus returns a bool.
        Loaded += (_, _) => Dispatcher.BeginInvoke(new System.Func<bool>(SearchBox.Focus),
            DispatcherPriority.Input);
        PreviewKeyDown += OnKey;
    }

    void OnKey(object sender, KeyEventArgs e)
    {
        if (DataContext is not RecoveryViewModel vm || vm.HasDialog) return;
        if (e.Key == Key.Down && e.OriginalSource == SearchBox)
        {
            e.Handled = Views.Parties.Controls.KhataLists.FocusFirst(List);
            return;
        }
        if (e.Key == Key.Up && Views.Parties.Controls.KhataLists.IsFirst(List, e.OriginalSource))
        {
            SearchBox.Focus();
            e.Handled = true;
            return;
        }
        // Keys with any modifier, keys typed in a text box, and keys pressed with no selection
        // pass through, so letters are never taken from typing.
        if (Keyboard.Modifiers != ModifierKeys.None
            || e.OriginalSource is System.Windows.Controls.Primitives.TextBoxBase
            || !vm.HasSelection) return;
        switch (e.Key)
        {
            case Key.C:
                vm.Collect();
                e.Handled = true;
                break;
            // P is acted on only when vm.Owes is true; otherwise it falls through unhandled.
            case Key.P when vm.Owes:
                vm.PaymentDate();
                e.Handled = true;
                break;
            case Key.H:
                vm.History();
                e.Handled = true;
                break;
        }
    }
}
