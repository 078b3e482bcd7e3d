using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;

namespace QuavaRix.Desktop.ViewModels.Printing;

/// <summary>The keyboard on the post-sale <see cref="ReceiptPrint"/> screen: <c>P</c> prints the receipt again,
/// <c>A</c> the A4 print and <c>S</c> shares the invoice.</summary>
public static class PrintKeys
{
    /// <summary>Maps a key to the printing it asks for: <c>P</c> prints the receipt again, and on a sale <c>A</c>
    /// prints the A4 set and <c>S</c> shares it. True when a command took the key. A key the screen does not own
    /// passes through untouched.</summary>
    public static bool Handle(ReceiptPrint print, Key key)
    {
        ArgumentNullException.ThrowIfNull(print);

        IAsyncRelayCommand? command;
        switch (key)
        {
            case Key.P: command = print.Print80Command; break;
            // A and S act only on a sale; on other receipts they fall through to the default, so
            // the key is not handled and passes through.
            case Key.A when print.IsSale: command = print.PrintA4Command; break;
            case Key.S when print.IsSale: command = print.ShareCommand; break;
            default: command = null; break;
        }
        if (command is null) return false;

        // CanExecute guards the shortcut like the buttons: a screen whose command is busy (A4 already printing) must
        // not take a second job because of a double-pressed key. The key is taken either way: printing is all this
        // screen does with it.
        if (command.CanExecute(null)) command.Execute(null);
        return true;
    }
}
