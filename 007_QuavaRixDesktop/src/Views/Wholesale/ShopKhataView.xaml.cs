/*
 * Adds keyboard shortcuts to the shop khata screen: F2 or Ctrl+F jumps to the search box with its
 * text selected, Down from the search box moves into the shop list, and Escape in a non-empty
 * search box clears the query through the view model. While the view model has a dialog open, none
 * of them act.
 */
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using QuavaRix.Desktop.Controls;
using QuavaRix.Desktop.ViewModels.Wholesale;

namespace QuavaRix.Desktop.Views.Wholesale;

public partial class ShopKhataView : UserControl
{
    public ShopKhataView()
    {
        InitializeComponent();
        PreviewKeyDown += OnPreviewKeyDown;
        // Deferred through the dispatcher at Input priority, so the focus call runs after the
        // Loaded handler has returned.
        Loaded += (_, _) => Dispatcher.BeginInvoke(() => SearchBox.Focus(), DispatcherPriority.Input);
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // A drawer or confirm panel owns the screen while it is open; its
        // inputs belong to it, and the accelerators here stay silent.
        if (DataContext is not ShopKhataViewModel vm || vm.Dialog is not null)
        {
            return;
        }

        // Alt-modified keys and F10 arrive as Key.System with the real key in SystemKey, so it is
        // unwrapped before matching.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        var modifiers = Keyboard.Modifiers;

        if (key == Key.F2 && modifiers == ModifierKeys.None
            || key == Key.F && modifiers == ModifierKeys.Control)
        {
            SearchBox.Focus();
            SearchBox.SelectAll();
            e.Handled = true;
            return;
        }

        if (key == Key.Down && modifiers == ModifierKeys.None && Keyboard.FocusedElement == SearchBox)
        {
            var buttons = Controls.ArrowKeys.Buttons(ShopList);
            // Lands on the shop button Ui.GetSelected reports as selected, else the first; with no
            // buttons nothing gets focus, yet the key is still marked handled.
            var target = buttons.FirstOrDefault(Ui.GetSelected) ?? buttons.FirstOrDefault();
            target?.Focus();
            e.Handled = true;
            return;
        }

        if (key == Key.Escape && modifiers == ModifierKeys.None && Keyboard.FocusedElement == SearchBox
            && SearchBox.Text.Length > 0)
        {
            // Cleared through the view model's ShopQuery rather than the text box; with an empty
            // box Escape is left unhandled.
            vm.ShopQuery = string.Empty;
            e.Handled = true;
        }
    }
}
