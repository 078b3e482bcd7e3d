/*
 * Code-behind for the supplier ledger screen, wired the same way as the customer ledger view but
 * bound to SupplierLedgerViewModel. Loading focuses the search box and hooks the host window's
 * Activated event so each activation reaches the view model; Unloaded unhooks it from the same
 * stored window. Previewed keys are ignored while a dialog is open. Otherwise, Escape leaves the
 * detail view, and Down and Up move between the search box and the first list row.
 */
namespace QuavaRix.Desktop.Views.Ledger;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using QuavaRix.Desktop.Views.Parties.Controls;
using Key = System.Windows.Input.Key;

public partial class SupplierLedgerView
{
    /// <summary>
    /// Stored on load so the unsubscribe in Unloaded targets the window that was subscribed.
    /// </summary>
    private Window? _window;

    public SupplierLedgerView()
    {
        InitializeComponent();
        Loaded += (_, _) => Dispatcher.BeginInvoke(
            new Func<bool>(() => SearchBox.Focus()), DispatcherPriority.Input);
        Loaded += (_, _) =>
        {
            _window = Window.GetWindow(this);
            if (_window != null)
                _window.Activated += OnActivated;
        };
        Unloaded += (_, _) =>
        {
            if (_window != null)
                _window.Activated -= OnActivated;
        };
        PreviewKeyDown += OnKey;
    }

    private ViewModels.Ledger.SupplierLedgerViewModel? Vm
        => DataContext as ViewModels.Ledger.SupplierLedgerViewModel;

    private void OnActivated(object? sender, EventArgs e) => Vm?.OnWindowActivated();

    /// <summary>Same traversal contract as the customer ledger screen.</summary>
    private void OnKey(object sender, KeyEventArgs e)
    {
        var vm = Vm;
        // Returns early when the view model is missing or a dialog is open, so the dialog keeps
        // the keys.
        if (vm == null || vm.HasDialog)
            return;
        if (e.Key == Key.Escape && vm.IsDetail)
        {
            vm.Back();
            // Deferred so focus lands after the Back transition's higher-priority dispatcher work
            // has run.
            Dispatcher.BeginInvoke(
                new Func<bool>(() => SearchBox.Focus()), DispatcherPriority.Input);
            e.Handled = true;
            return;
        }
        if (e.Key == Key.Down && ReferenceEquals(e.OriginalSource, SearchBox))
        {
            // Handled stays false when no row button could be focused, letting Down behave
            // normally.
            e.Handled = KhataLists.FocusFirst(List);
            return;
        }
        if (e.Key == Key.Up && KhataLists.IsFirst(List, e.OriginalSource))
        {
            SearchBox.Focus();
            e.Handled = true;
        }
    }
}
