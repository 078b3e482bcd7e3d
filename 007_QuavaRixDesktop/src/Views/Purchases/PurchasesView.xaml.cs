/*
 * Code-behind for the purchases screen that turns key presses into view-model actions and moves
 * focus. Attach keeps a single PropertyChanged subscription on whichever PurchasesViewModel is
 * current, so a newly opened Form scrolls to the top and focuses the supplier field.
 * OnPreviewKeyDown checks its cases in a fixed order: an open dialog takes every key, then an open
 * form (row search box first, then the form shortcuts), and otherwise the list shortcuts. A
 * separate focus handler closes a row's suggestion list once its search box loses focus.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using QuavaRix.Desktop.Controls;
using QuavaRix.Desktop.Support;
using QuavaRix.Desktop.ViewModels.Purchases;

namespace QuavaRix.Desktop.Views.Purchases;

public partial class PurchasesView : UserControl
{
    /// <summary>
    /// The view model currently subscribed to. It is null after Unloaded or when DataContext is not
    /// a PurchasesViewModel, and every key handler returns early in that case.
    /// </summary>
    PurchasesViewModel _vm;

    public PurchasesView()
    {
        InitializeComponent();
        // Uses the tunnelling Preview event so shortcuts are seen before focused child controls
        // such as text boxes can consume the keys.
        PreviewKeyDown += OnPreviewKeyDown;
        // A row's suggestions close once its search box loses focus to another element.
        AddHandler(Keyboard.LostKeyboardFocusEvent,
                   new KeyboardFocusChangedEventHandler(OnLostFocus), true);
        // DataContextChanged and Loaded may both pass the same view model; Attach unsubscribes
        // first, so one handler remains. Unloaded drops the subscription while the view is
        // off-screen.
        DataContextChanged += (_, e) => Attach(e.NewValue as PurchasesViewModel);
        Loaded += (_, _) => Attach(DataContext as PurchasesViewModel);
        Unloaded += (_, _) => Attach(null);
    }

    void Attach(PurchasesViewModel vm)
    {
        // Unsubscribing before replacing keeps a handler off the old view model and avoids a
        // double subscription on re-attach.
        if (_vm is not null) _vm.PropertyChanged -= OnVmChanged;
        _vm = vm;
        if (_vm is not null) _vm.PropertyChanged += OnVmChanged;
    }

    void OnVmChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only a change to Form matters, and only when a form opens; setting Form to null does
        // nothing here.
        if (e.PropertyName != nameof(PurchasesViewModel.Form)) return;
        if (_vm?.Form is not null)
            Dispatcher.BeginInvoke(() =>
            {
                // This runs at Loaded priority, after the new form's content is laid out; run
                // synchronously, SupplierField could still be invisible and FocusSupplier would
                // skip it.
                FormScroll.ScrollToTop();
                FocusSupplier();
            }, System.Windows.Threading.DispatcherPriority.Loaded);
    }

    void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (_vm is null) return;
        // With Alt held the key arrives as Key.System and the real key is in SystemKey, so Alt
        // combinations compare as their letter.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        var mods = Keyboard.Modifiers;
        var focused = Keyboard.FocusedElement as DependencyObject;

        // While a dialog is open the form and list shortcuts below are never checked, even if
        // HandleDialogKey declines the key.
        if (_vm.Dialog is not null)
        {
            // Let a focused button handle Space or Enter itself.
            if ((key == Key.Space || key == Key.Enter) && focused is System.Windows.Controls.Primitives.ButtonBase) return;
            bool text = focused is System.Windows.Controls.Primitives.TextBoxBase;
            // When HandleDialogKey returns false, e.Handled stays unset and the key continues to
            // the focused element.
            if (_vm.HandleDialogKey(key, mods, text)) e.Handled = true;
            return;
        }

        var f = _vm.Form;
        if (f is not null)
        {
            // A row's search box gets its keys first — before Esc closes the
            // form. Only while the row itself is focused, so the supplier/product
            // keys below are untouched.
            if (focused is TextBox box && box.Tag as string == "rowsearch"
                && box.DataContext is PurchaseLineViewModel li && mods == ModifierKeys.None
                && li.HandleSearchKey(key))
            {
                e.Handled = true;
                return;
            }
            // Keys that match no case fall through unhandled. Esc is left alone while a DatePicker
            // or ComboBox drop-down is open, so that control closes its drop-down instead of the
            // whole form being cancelled.
            switch (key)
            {
                case Key.S when mods == ModifierKeys.Control:
                    _vm.SaveFormCommand.Execute(null); e.Handled = true; break;
                case Key.I when mods == ModifierKeys.Control:
                    f.AddLine(); e.Handled = true;
                    // Focusing is deferred until the new line's row can be generated; FocusLastRow
                    // forces a layout pass for that.
                    Dispatcher.BeginInvoke(FocusLastRow, System.Windows.Threading.DispatcherPriority.Loaded);
                    break;
                case Key.F3 when mods == ModifierKeys.None:
                    f.PickSupplierCommand.Execute(null); e.Handled = true; break;
                case Key.Escape when mods == ModifierKeys.None && !IsDropDownOpen(focused):
                    _vm.CancelFormCommand.Execute(null); e.Handled = true; break;
            }
            // With a form open, the list shortcuts are never reached.
            return;
        }

        // Purchases list
        switch (key)
        {
            case Key.F when mods == ModifierKeys.Control:
                SearchBox.Focus(); SearchBox.SelectAll(); e.Handled = true; break;
            case Key.N when mods == ModifierKeys.Control:
                _vm.NewPurchaseCommand.Execute(null); e.Handled = true; break;
            case Key.Down when mods == ModifierKeys.None && focused == SearchBox:
                // The key is marked handled only when Table.FocusRow reports success; otherwise
                // Down keeps its normal behaviour in the search box.
                e.Handled = Table.FocusRow(PurchaseGrid, 0);
                break;
        }
    }

    /// <summary>Closes a row's suggestion list when its search box loses keyboard
    /// focus to another element.</summary>
    static void OnLostFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        // LostKeyboardFocus bubbles, so OriginalSource is the element losing focus; only row
        // search boxes whose DataContext is a line view model are acted on.
        if (e.OriginalSource is not TextBox { Tag: string tag } || tag != "rowsearch") return;
        if (e.OriginalSource is not TextBox { DataContext: PurchaseLineViewModel li }) return;
        // A null NewFocus means focus went to no element at all; the suggestion list then stays
        // open.
        if (e.NewFocus is null) return;
        li.OptionsOpen = false;
    }

    /// <summary>True when the focused element sits inside an open DatePicker or
    /// ComboBox drop-down.</summary>
    static bool IsDropDownOpen(DependencyObject focused)
    {
        // Walks from the focused element up through its ancestors; a null element returns false
        // straight away.
        for (var d = focused; d is not null; d = UiTree.Parent(d))
        {
            if (d is DatePicker p && p.IsDropDownOpen) return true;
            if (d is ComboBox c && c.IsDropDownOpen) return true;
        }
        return false;
    }

    void FocusSupplier()
    {
        // Skipped when the field is hidden, because Focus on an invisible element cannot take
        // focus.
        if (SupplierField.IsVisible) SupplierField.Focus();
    }

    void FocusLastRow()
    {
        // Forces generation of the newly added row's container; without it ContainerFromIndex can
        // return null for an item added a moment earlier.
        LinesList.UpdateLayout();
        if (LinesList.Items.Count == 0) return;
        if (LinesList.ItemContainerGenerator.ContainerFromIndex(LinesList.Items.Count - 1) is FrameworkElement row)
        {
            // Takes the row's first visible TextBox, so hidden editors are skipped; the row is
            // scrolled into view before focus moves.
            var box = Table.Descendants<TextBox>(row).FirstOrDefault(b => b.IsVisible);
            if (box is not null) { row.BringIntoView(); box.Focus(); }
        }
    }
}
