/*
 * Code-behind for the customer ledger screen that links keyboard navigation and window activation
 * to its view model. On load, the search box gets focus and the view subscribes to its host
 * window's Activated event, passing each activation to the view model. Unloaded removes that
 * subscription. OnKey routes previewed keys between the search box, the list and the detail view,
 * and relies on KhataLists for entering and leaving the list.
 */
namespace QuavaRix.Desktop.Views.Ledger;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using QuavaRix.Desktop.Views.Parties.Controls;
using Key = System.Windows.Input.Key;

public partial class LedgerView
{
    /// <summary>
    /// Holds the window found on load so that Unloaded unsubscribes from the same instance; without
    /// the removal the window would keep referencing this view.
    /// </summary>
    private Window? _window;

    public LedgerView()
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

    private ViewModels.Ledger.LedgerViewModel? Vm
        => DataContext as ViewModels.Ledger.LedgerViewModel;

    private void OnActivated(object? sender, EventArgs e) => Vm?.OnWindowActivated();

    private void OnKey(object sender, KeyEventArgs e)
    {
        var vm = Vm;
        // While the view model reports an open dialog, no navigation key is taken here.
        if (vm == null || vm.HasDialog)
            return;
        if (e.Key == Key.Escape && vm.IsDetail)
        {
            vm.Back();
            // Focus is deferred to Input priority so it runs after pending work queued at higher
            // priorities, such as binding and layout from leaving the detail view.
            Dispatcher.BeginInvoke(
                new Func<bool>(() => SearchBox.Focus()), DispatcherPriority.Input);
            e.Handled = true;
            return;
        }
        if (e.Key == Key.Down && ReferenceEquals(e.OriginalSource, SearchBox))
        {
            // Handled only if a row button actually took focus, so Down on an empty or unrealized
            // list continues as a normal key.
            e.Handled = KhataLists.FocusFirst(List);
            return;
        }
        // Up from the first row's button returns to the search box; Up from any other row is left
        // to default handling.
        if (e.Key == Key.Up && KhataLists.IsFirst(List, e.OriginalSource))
        {
            SearchBox.Focus();
            e.Handled = true;
        }
    }
}
