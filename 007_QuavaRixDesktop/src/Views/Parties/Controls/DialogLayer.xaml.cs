/*
 * Hosts the khata page's dialog card: it tracks the KhataPage in its DataContext, moves focus into
 * the card when a dialog opens and restores the earlier focus when it closes. Attach keeps exactly
 * one PropertyChanged subscription, switching it on data-context change, load and unload.
 * Previewed keys go to the page's HandleDialogKey while a dialog is shown, except Enter and Space
 * on a focused button. The card's maximum height follows the layer's size.
 */
namespace QuavaRix.Desktop.Views.Parties.Controls;

using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using QuavaRix.Desktop.ViewModels.Parties;
using Key = System.Windows.Input.Key;

public partial class DialogLayer
{
    /// <summary>
    /// Page currently subscribed to; null when unloaded or the DataContext is not a KhataPage.
    /// </summary>
    private KhataPage? _page;
    /// <summary>
    /// Element that had focus before the dialog opened, used to restore focus on close.
    /// </summary>
    private IInputElement? _returnTo;

    public DialogLayer()
    {
        InitializeComponent();
        DataContextChanged += (_, e) => Attach(e.NewValue as KhataPage);
        Loaded += (_, _) => Attach(DataContext as KhataPage);
        Unloaded += (_, _) => Attach(null);
        PreviewKeyDown += OnPreviewKeyDown;
        // Keeps a 48-pixel margin with a 240-pixel floor: a 600-high layer gives 552, a 200-high
        // layer still gives 240.
        Layer.SizeChanged += (_, e) =>
            Card.MaxHeight = Math.Max(240, e.NewSize.Height - 48);
    }

    private void Attach(KhataPage? page)
    {
        // Unsubscribes the previous page first so repeated Loaded and DataContextChanged calls
        // never stack handlers.
        if (_page != null)
            _page.PropertyChanged -= OnPageChanged;
        _page = page;
        if (_page != null)
            _page.PropertyChanged += OnPageChanged;
    }

    private void OnPageChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(KhataPage.Dialog))
            return;
        if (_page?.Dialog != null)
        {
            // Recorded only when focus is outside the layer, so switching between dialogs keeps
            // the original return target.
            if (!IsKeyboardFocusWithin)
                _returnTo = Keyboard.FocusedElement;
            Dispatcher.BeginInvoke(
                new Action(() =>
                {
                    // Rechecked at run time because focus may already have moved inside the card
                    // by then.
                    if (!Card.IsKeyboardFocusWithin)
                        Card.Focus();
                }),
                DispatcherPriority.Input);
        }
        else if (_returnTo is UIElement back && back.IsVisible)
        {
            // Copied to a local and the field cleared before the deferred call, so the callback
            // uses this target even if another dialog opens meanwhile.
            var target = back;
            _returnTo = null;
            Dispatcher.BeginInvoke(new Func<bool>(() => target.Focus()),
                DispatcherPriority.Input);
        }
    }

    /// <summary>Khata dialog keys go to the page; Enter and Space on a focused
    /// button are left to the button.</summary>
    private void OnPreviewKeyDown(object? sender, KeyEventArgs e)
    {
        if (_page?.Dialog == null)
            return;
        // With Alt held, WPF reports Key.System and puts the real key in SystemKey.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        var focused = Keyboard.FocusedElement as DependencyObject;
        if ((key == Key.Enter || key == Key.Space) && focused is ButtonBase)
            return;
        // Tells the page whether focus is in a text box and whether that box takes Enter as a
        // newline.
        var multiline = focused is TextBox { AcceptsReturn: true };
        if (_page.HandleDialogKey(key, Keyboard.Modifiers,
                focused is TextBoxBase, multiline))
            e.Handled = true;
    }
}
