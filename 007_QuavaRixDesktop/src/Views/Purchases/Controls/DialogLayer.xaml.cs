/*
 * Purchases dialog host that moves focus into the dialog card when DialogPageViewModel opens a
 * dialog and restores the earlier focus when it closes. Attach keeps a single PropertyChanged
 * subscription across data-context changes, load and unload. Focus is restored on close only when
 * it is inside the layer or nowhere, so focus the user moved elsewhere is left alone. The card
 * height follows the layer size.
 */
namespace QuavaRix.Desktop.Views.Purchases.Controls;

public partial class DialogLayer
{
    private ViewModels.Purchases.DialogPageViewModel? _vm;

    /// <summary>
    /// Element focused before the dialog opened; captured only when focus was outside the layer.
    /// </summary>
    private System.Windows.IInputElement? _before;

    public DialogLayer()
    {
        InitializeComponent();
        // The card keeps 48 pixels of room with a 240-pixel minimum: a 500-high layer gives 452.
        Layer.SizeChanged += (_, e) =>
            Card.MaxHeight = Math.Max(240, e.NewSize.Height - 48);
        DataContextChanged += (_, e) => Attach(e.NewValue as ViewModels.Purchases.DialogPageViewModel);
        Unloaded += (_, _) => Attach(null);
        Loaded += (_, _) => Attach(DataContext as ViewModels.Purchases.DialogPageViewModel);
    }

    private void Attach(ViewModels.Purchases.DialogPageViewModel? vm)
    {
        if (_vm != null)
            _vm.PropertyChanged -= OnVmChanged;
        _vm = vm;
        if (_vm != null)
            _vm.PropertyChanged += OnVmChanged;
    }

    private void OnVmChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // A null or empty property name means all properties changed, so those events are treated
        // like a Dialog change.
        if (e.PropertyName is not (null or "" or nameof(ViewModels.Purchases.DialogPageViewModel.Dialog))
            || _vm == null)
            return;
        if (_vm.Dialog != null)
        {
            if (!Layer.IsKeyboardFocusWithin)
                _before = System.Windows.Input.Keyboard.FocusedElement;
            Dispatcher.BeginInvoke(
                new Action(() =>
                {
                    // Rechecks that the dialog is still open, because it may have closed before
                    // the deferred call runs.
                    if (_vm?.Dialog != null && !Layer.IsKeyboardFocusWithin)
                        Card.Focus();
                }),
                System.Windows.Threading.DispatcherPriority.Loaded);
        }
        else if (Layer.IsKeyboardFocusWithin
                 || System.Windows.Input.Keyboard.FocusedElement == null)
        {
            var back = _before;
            // Cleared at close even when no restore happens, so a stale element is not reused next
            // time.
            _before = null;
            Dispatcher.BeginInvoke(
                new Action(() =>
                {
                    if (back is System.Windows.UIElement el && el.IsVisible)
                        el.Focus();
                }),
                System.Windows.Threading.DispatcherPriority.Input);
        }
    }
}
