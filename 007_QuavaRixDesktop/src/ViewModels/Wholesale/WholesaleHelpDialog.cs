/*
 * Shows the wholesale till's keyboard shortcuts as a read-only list. Enter or F1 without modifiers
 * closes it with true.
 */
using QuavaRix.Desktop.ViewModels.Sales;

namespace QuavaRix.Desktop.ViewModels.Wholesale;

public sealed class WholesaleHelpDialog : PosDialog<bool>
{
    public override string Title => "Keys at the wholesale till";
    public override string Subtitle => "Every action can be reached from the keyboard";
    public override string Icon => "keyboard";

    public override double Width => 640;

    public override bool HandleKey(System.Windows.Input.Key key, System.Windows.Input.ModifierKeys modifiers, bool inText)
    {
        // F1 is also the key the list gives for opening this list, so pressing it again closes the
        // list. inText is not checked, so these keys close the list in any case.
        if ((key == System.Windows.Input.Key.Enter || key == System.Windows.Input.Key.F1)
            && modifiers == System.Windows.Input.ModifierKeys.None)
        {
            Complete(true);
            return true;
        }
        return false;
    }

    /// <summary>
    /// The entries are plain text: a key label, what it does and an optional note. Nothing in this
    /// list binds or checks a key, so it has to be kept in step with the real handlers by hand.
    /// </summary>
    public IReadOnlyList<PosShortcut> Shortcuts { get; } =
    [
        new PosShortcut("F1", "This list of keys"),
        new PosShortcut("F2", "Scan or search a product", "Legacy key"),
        new PosShortcut("F3", "Bill to: choose the shop or supplier"),
        new PosShortcut("F4", "Bill discount", "Legacy key · needs the discount permission"),
        new PosShortcut("F5", "Quantity of the selected line", "Enter goes back to the search"),
        new PosShortcut("F6", "Price of the selected line", "Needs the discount permission"),
        new PosShortcut("F7", "Discount of the selected line", "% switches Rs / %"),
        new PosShortcut("F10", "Paid amount", "Enter completes the bill"),
        new PosShortcut("F12", "Complete Bill"),
        new PosShortcut("Ctrl+1 / 2 / 3", "Credit / Partial / Cash"),
        new PosShortcut("Ctrl+P", "Payment method", "← → or 1–6 pick a method"),
        new PosShortcut("Ctrl+D", "Bill date (old bill)", "Esc: back to today"),
        new PosShortcut("Ctrl+R", "Received by"),
        new PosShortcut("Ctrl+N", "New shop"),
        new PosShortcut("Ctrl+Delete", "Remove the selected line", "Undo for 8 seconds"),
        new PosShortcut("↑ / ↓", "Move through the results or the bill lines"),
        new PosShortcut("+ / −", "One more / one less of the selected line", "One kilo on a loose line"),
        new PosShortcut("Esc", "Close the list → clear the search → clear the bill", "Legacy key · clearing the bill can be undone"),
    ];
}
