using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using QuavaRix.Desktop.ViewModels.Returns;

namespace QuavaRix.Desktop.Views.Returns.Controls;

/// <summary>A modal dialog layer hosted INSIDE its own page.
///
/// Keys are routed from the hosting page's preview, so the dialog handles
/// them no matter which element of the page has keyboard focus.</summary>
public partial class PageDialogLayer : UserControl
{
    private DialogPageViewModel? _vm;
    private UIElement? _page;

    public PageDialogLayer()
    {
        InitializeComponent();

        DataContextChanged += (_, e) => Attach(e.NewValue as DialogPageViewModel);
        // Keeps the card 48 px shorter than the layer but never under 240 px: a 600 px layer gives
        // 552, a 200 px layer still gives 240.
        Layer.SizeChanged += (_, e) => Card.MaxHeight = Math.Max(240, e.NewSize.Height - 48);

        Loaded += (_, _) =>
        {
            // Attaches here too, as the DataContext may already be set before DataContextChanged
            // is wired.
            Attach(DataContext as DialogPageViewModel);
            // Preview, not bubbling: the dialog closes on its keys even while
            // focus sits on a TreeViewItem / ListBoxItem, which marks its own
            // keys handled.
            _page = PageOf(this);
            // Subscribed on each Loaded and removed on Unloaded, so reloading the page never
            // leaves two handlers.
            _page.PreviewKeyDown += OnPreviewKeyDown;
        };
        Unloaded += (_, _) =>
        {
            Attach(null);
            if (_page != null)
            {
                _page.PreviewKeyDown -= OnPreviewKeyDown;
                _page = null;
            }
        };
    }

    /// <summary>The nearest UserControl above the layer — the page hosting it —
    /// or the layer itself when there is none.</summary>
    private static UIElement PageOf(DependencyObject layer)
    {
        for (var node = VisualTreeHelper.GetParent(layer); node != null; node = VisualTreeHelper.GetParent(node))
            if (node is UserControl user) return user;
        // With no hosting UserControl, only keys routed through the layer itself reach the dialog.
        return (UIElement)layer;
    }

    public bool IsOpen => _vm?.Dialog != null;

    private void Attach(DialogPageViewModel? vm)
    {
        // Reattaching the same view model is skipped so PropertyChanged is never subscribed twice.
        if (ReferenceEquals(vm, _vm)) return;
        if (_vm != null)
            _vm.PropertyChanged -= OnVmChanged;
        _vm = vm;
        if (_vm != null)
            _vm.PropertyChanged += OnVmChanged;
    }

    private void OnVmChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // An empty or null property name means every property changed, so it may also mean a new
        // dialog.
        if ((e.PropertyName is "" or null or "Dialog") && _vm?.Dialog != null)
            Dispatcher.BeginInvoke(() =>
            {
                // Rechecked when the post runs, as the dialog may have closed meanwhile; focus
                // already inside the layer is left where it is.
                if (_vm?.Dialog != null && !Layer.IsKeyboardFocusWithin)
                    Card.Focus();
            }, System.Windows.Threading.DispatcherPriority.Loaded);
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (_vm?.Dialog == null) return;
        Key key = e.Key == Key.System ? e.SystemKey : e.Key;
        var focused = Keyboard.FocusedElement as DependencyObject;

        // Enter and Space on a focused button are left to the button so it clicks instead of the
        // dialog acting.
        if (key is Key.Enter or Key.Space && focused is ButtonBase) return;

        // The view model is told whether a text field has focus, so typed keys can be left to it.
        if (_vm.HandleDialogKey(key, Keyboard.Modifiers, focused is TextBoxBase))
            e.Handled = true;
    }
}
