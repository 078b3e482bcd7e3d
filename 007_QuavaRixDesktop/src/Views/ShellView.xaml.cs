using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using QuavaRix.Desktop.Controls;
using QuavaRix.Desktop.Services;
using QuavaRix.Desktop.Support;
using QuavaRix.Desktop.ViewModels;
using TextBox = System.Windows.Controls.TextBox;

namespace QuavaRix.Desktop.Views;

public partial class ShellView : UserControl
{
    /// <summary>
    /// At widths under 1200 the view model is told the shell is narrow, and every resize checks
    /// again.
    /// </summary>
    public const double NarrowWidth = 1200.0;

    private readonly ShellViewModel _vm;
    private IInputElement? _beforeDialog;

    public ShellView(ShellViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        DataContext = vm;
        SizeChanged += (_, e) => vm.Narrow = e.NewSize.Width < NarrowWidth;
        PreviewKeyDown += OnPreviewKeyDown;
        vm.Dialogs.PropertyChanged += OnDialogsChanged;
        // Unhooks on unload so the dialog service does not keep calling into a view that has left
        // the tree.
        Unloaded += (_, _) => vm.Dialogs.PropertyChanged -= OnDialogsChanged;
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // The shell handles only what is left: a page that reserves a key keeps it.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        // Alt combinations arrive as Key.System with the real key in SystemKey, so Alt+Left
        // matches only after this mapping.
        var modifiers = Keyboard.Modifiers;

        // A dialog is modal, so it owns the keyboard while it is open.
        if (_vm.Dialogs.Current != null) return;
        // Checked before the shell's own keys, so a page that reserves F5 or Ctrl+M gets it first.
        if (_vm.Nav.Current?.ReservesKey(key, modifiers) == true) return;

        switch (key)
        {
            case Key.M when modifiers == ModifierKeys.Control:
                FocusMenu();
                e.Handled = true;
                break;
            case Key.Left when modifiers == ModifierKeys.Alt:
                _vm.BackCommand.Execute(null);
                e.Handled = true;
                break;
            // Only a bare F5 reloads; F5 with any modifier falls through to the page.
            case Key.F5 when modifiers == ModifierKeys.None:
                _vm.ReloadCommand.Execute(null);
                e.Handled = true;
                break;
        }
    }

    private void FocusMenu()
    {
        // Focuses the selected nav entry, or the first one if none is selected; with no buttons
        // nothing happens.
        var buttons = ArrowKeys.Buttons(Nav);
        var target = buttons.FirstOrDefault(Ui.GetSelected) ?? buttons.FirstOrDefault();
        target?.Focus();
    }

    private void OnDialogsChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only a change of the current dialog moves focus; other dialog property changes are
        // ignored.
        if (e.PropertyName != nameof(_vm.Dialogs.Current)) return;

        var request = _vm.Dialogs.Current;
        if (request != null)
        {
            // Saves the focused element before the dialog takes focus, so closing can hand focus
            // back to it.
            _beforeDialog = Keyboard.FocusedElement;
            // A PasswordBox cannot be bound, so it is cleared here to stop one dialog's PIN
            // carrying into the next.
            DialogPin.Password = string.Empty;
            // Deferred to Input priority so the layer and the bound visibilities are in place
            // before Focus runs; focusing a collapsed control does nothing.
            Dispatcher.BeginInvoke((Action)(() =>
            {
                // For a dangerous action focus starts on Cancel, so Enter without a deliberate
                // move does not confirm it.
                if (request.HasInput) DialogInput.Focus();
                else if (request.HasPeople) DialogPin.Focus();
                else if (request.Danger) DialogCancel.Focus();
                else DialogConfirm.Focus();
            }), DispatcherPriority.Input);
        }
        else
        {
            // Focus goes back to where it was; if nothing had focus, it stays where it is.
            _beforeDialog?.Focus();
            _beforeDialog = null;
        }
    }

    private void DialogPin_PasswordChanged(object sender, RoutedEventArgs e)
    {
        // Pushes each keystroke into the open request; with no dialog open the text is dropped.
        if (_vm.Dialogs.Current is { } request) request.Pin = DialogPin.Password;
    }

    private void Toast_Pause(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: Toast toast })
            _vm.Toasts.PauseCommand.Execute(toast);
    }

    private void Toast_Resume(object sender, RoutedEventArgs e)
    {
        // Only when nothing else holds the toast: the pointer moving onto its button fires MouseLeave on the
        // card, and resuming then would undo the pause the focus holds.
        if (sender is FrameworkElement { DataContext: Toast toast } card
            && !card.IsMouseOver && !card.IsKeyboardFocusWithin)
            _vm.Toasts.ResumeCommand.Execute(toast);
    }

    /// <summary>Opens the buying page in the default browser; when no browser opens, says where to buy instead.</summary>
    private void BuyLicence_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // UseShellExecute hands the address to the shell so the default browser opens it;
            // without it Process.Start would try to run the URL as a program.
            Process.Start(new ProcessStartInfo(Company.PurchaseUrl) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            // No browser installed, or the shell will not open one: say where to go instead.
            _vm.Toasts.Info($"Buy online at {Company.PurchaseUrl} · WhatsApp +1-555-0100", "Buy a licence");
        }
    }

    /// <summary>Opens the renewal page the cloud alert links to, or the plans page; when no browser opens,
    /// says where to renew instead.</summary>
    private void RenewCloud_Click(object sender, RoutedEventArgs e)
    {
        // Uses the link from the cloud alert when there is one, and otherwise the plans page.
        var url = _vm.Cloud?.RenewUrl ?? CloudBanner.PlansUrl;
        if (!Browser.TryOpen(url)) _vm.Toasts.Info($"Renew online at {url} · WhatsApp +1-555-0100", "Renew QuavaRix Cloud");
    }
}
