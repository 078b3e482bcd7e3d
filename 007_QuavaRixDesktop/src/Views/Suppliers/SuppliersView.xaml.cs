using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using QuavaRix.Desktop.Controls;
using QuavaRix.Desktop.ViewModels.Suppliers;

namespace QuavaRix.Desktop.Views.Suppliers;

/// <summary>
/// The supplier ledger's keyboard flow: Ctrl+N adds a supplier; Ctrl+F
/// focuses the search; dialog keys go to the open form.
/// Down moves from search into the supplier list.
/// </summary>
public partial class SuppliersView : UserControl
{
    /// <summary>
    /// Digits and dots only, in any count: "12.5" passes, "1,000" and "-3" do not, and "1.2.3" also
    /// passes.
    /// </summary>
    private static readonly Regex AmountChars = new("^[0-9.]*$", RegexOptions.CultureInvariant);

    public SuppliersView()
    {
        InitializeComponent();
        PreviewKeyDown += OnPreviewKeyDown;
        // Added on the whole view so that every amount box inside it is filtered without a handler
        // per field.
        AddHandler(PreviewTextInputEvent, new TextCompositionEventHandler(OnAmountTyping));
    }

    private SuppliersViewModel? Vm => DataContext as SuppliersViewModel;

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        var vm = Vm;
        if (vm is null)
            return;

        // With Alt held the real key arrives in SystemKey, so shortcuts read the same either way.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        var mods = Keyboard.Modifiers;
        var focus = Keyboard.FocusedElement as DependencyObject;

        // While a form is open, no list shortcuts run; keys go only to the form.
        if (vm.Dialog is not null)
        {
            // Inside a button, Enter/Space belong to that button — pressing a
            // row action with the keyboard must still open its dialog,
            // so form key handling can't steal the press.
            if ((key == Key.Enter || key == Key.Space) && focus is ButtonBase)
                return;

            // The view model is told whether a text box has focus, so it can leave typing keys to
            // the field.
            if (vm.HandleDialogKey(key, mods, focus is TextBoxBase))
                e.Handled = true;
            return;
        }

        switch (key)
        {
            // First row from the search box.
            case Key.Down when mods == ModifierKeys.None && ReferenceEquals(focus, SearchBox):
                // Handled only when a row actually got focus; with no rows the key goes on as
                // normal.
                e.Handled = Table.FocusRow(SupplierGrid, 0);
                break;

            case Key.N when mods == ModifierKeys.Control:
                vm.AddCommand.Execute(null);
                e.Handled = true;
                break;

            case Key.F when mods == ModifierKeys.Control:
                SearchBox.Focus();
                SearchBox.SelectAll();
                e.Handled = true;
                break;
        }
    }

    /// <summary>Amount fields take numbers only.</summary>
    private static void OnAmountTyping(object sender, TextCompositionEventArgs e)
    {
        // Only boxes tagged "amount" are filtered; other text boxes take any characters.
        if (e.OriginalSource is TextBox { Tag: "amount" } && !AmountChars.IsMatch(e.Text))
            e.Handled = true;
    }
}
