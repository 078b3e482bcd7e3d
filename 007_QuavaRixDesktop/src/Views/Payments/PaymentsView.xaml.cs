/*
 * Code-behind for the payments screen that passes keyboard shortcuts to PaymentsViewModel. On
 * load, the party search box gets focus. Unmodified keys typed in that box go to HandleSearchKey,
 * and when this leaves a selection, focus moves on to the amount box. Alt with a digit picks a
 * payment method by position. No key is taken while a dialog is open.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using QuavaRix.Desktop.ViewModels.Payments;
using Key = System.Windows.Input.Key;

namespace QuavaRix.Desktop.Views.Payments;

public partial class PaymentsView
{
    public PaymentsView()
    {
        InitializeComponent();
        Loaded += (_, _) => Dispatcher.BeginInvoke(
            new Func<bool>(() => PartySearch.Focus()), DispatcherPriority.Input);
        PreviewKeyDown += OnKey;
    }

    private void OnKey(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (DataContext is not PaymentsViewModel vm || vm.HasDialog)
            return;
        // With Alt held, WPF reports Key.System and puts the real key in SystemKey, which the
        // Alt+digit check depends on.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;

        if (ReferenceEquals(e.OriginalSource, PartySearch)
            && Keyboard.Modifiers == ModifierKeys.None
            && vm.HandleSearchKey(key))
        {
            e.Handled = true;
            // Focus moves to the amount box only after the view model has accepted a party
            // selection.
            if (vm.HasSelection)
                Dispatcher.BeginInvoke(
                    new Func<bool>(() => AmountBox.Focus()),
                    DispatcherPriority.Input);
            return;
        }

        // Digits D1 to D6 are consecutive enum values, so key - Key.D1 is the zero-based index:
        // Alt+3 picks Methods[2], and only when at least three methods exist.
        if (Keyboard.Modifiers == ModifierKeys.Alt
            && key >= Key.D1 && key <= Key.D6
            && vm.SupportsMethod
            && key - Key.D1 < vm.Methods.Count)
        {
            vm.PickMethod(vm.Methods[key - Key.D1].Method);
            e.Handled = true;
        }
    }
}
