using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using QuavaRix.Desktop.Controls;
using QuavaRix.Desktop.ViewModels.Stock;

namespace QuavaRix.Desktop.Views.Stock;

/// <summary>
/// The counting screen's keyboard flow: search has focus on opening; Down
/// moves into the table; Up on the first row goes back to search; all other
/// keys are handled by the view model.
/// </summary>
public partial class InventoryView : UserControl
{
    public InventoryView()
    {
        InitializeComponent();
        PreviewKeyDown += OnPreviewKeyDown;
        // Also re-subscribed on load and dropped on unload, so a view taken out and back keeps one
        // subscription.
        DataContextChanged += (_, e) => Attach(e.NewValue as InventoryViewModel);
        Loaded += OnLoaded;
        Unloaded += (_, _) => Attach(null);
    }

    private InventoryViewModel? _vm;

    private void Attach(InventoryViewModel? vm)
    {
        // Unsubscribing the old view model first keeps it from holding this view alive or raising
        // twice.
        if (_vm is not null)
            _vm.FocusRequested -= OnFocusRequested;
        _vm = vm;
        if (_vm is not null)
            _vm.FocusRequested += OnFocusRequested;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        Attach(DataContext as InventoryViewModel);
        // Focus the search box on opening, deferred until the
        // view has finished loading.
        Dispatcher.InvokeAsync(() => SearchBox.Focus(), System.Windows.Threading.DispatcherPriority.Input);
    }

    private void OnFocusRequested(object? sender, InventoryFocus target)
    {
        // Deferred: a count edit that just committed is still ending in
        // the table, and focusing before that would be overridden.
        Dispatcher.InvokeAsync(() =>
        {
            // With an empty table the request falls back to the search box.
            if (target == InventoryFocus.Table && Grid.Items.Count > 0)
                Table.FocusRow(Grid, Math.Max(0, Grid.SelectedIndex));
            else
                SearchBox.Focus();
        }, System.Windows.Threading.DispatcherPriority.Input);
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // With a dialog open the view model's dialog handling gets the keys, not this screen.
        if (_vm is null || _vm.Dialog is not null)
            return;

        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        var mods = Keyboard.Modifiers;
        var inSearch = SearchBox.IsKeyboardFocusWithin;
        var inTable = Grid.IsKeyboardFocusWithin;

        // Search → first table row on Down.
        if (key == Key.Down && mods == ModifierKeys.None && inSearch && Grid.Items.Count > 0)
        {
            e.Handled = Table.FocusRow(Grid, 0);
            return;
        }

        // First row → back to search on Up.
        if (key == Key.Up && mods == ModifierKeys.None && inTable && Grid.SelectedIndex <= 0)
        {
            e.Handled = SearchBox.Focus();
            return;
        }

        if (_vm.HandleKey(key, mods, inSearch, inTable))
        {
            e.Handled = true;
            // Deferred: refocusing while the row is still in edit mode is
            // undone when that cell ends.
            if (inTable && (key == Key.Left || key == Key.Right))
                Dispatcher.InvokeAsync(() => Table.FocusRow(Grid, Math.Max(0, Grid.SelectedIndex)),
                    System.Windows.Threading.DispatcherPriority.Input);
        }
    }
}
