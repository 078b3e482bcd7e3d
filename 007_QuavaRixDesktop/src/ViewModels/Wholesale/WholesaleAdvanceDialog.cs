/*
 * Shows the title, body, extra line and note of a ConfirmAdvance decision in an info-toned dialog.
 * It completes only with true, through Keep.
 */
using QuavaRix.Desktop.ViewModels.Sales;
using QuavaRix.Domain.Wholesale;

using CommunityToolkit.Mvvm.Input;

namespace QuavaRix.Desktop.ViewModels.Wholesale;

public sealed partial class WholesaleAdvanceDialog : PosDialog<bool>
{
    public WholesaleAdvanceDialog(WholesaleDecision.ConfirmAdvance decision)
    {
        Decision = decision;
    }

    public WholesaleDecision.ConfirmAdvance Decision { get; }

    public override string Title => Decision.Title;
    public override string Icon => "hand-coins";
    public override string Tone => "info";
    public override double Width => 440;

    public string Body => Decision.Body;
    public string? Extra => Decision.Extra;
    public string Note => Decision.Note;

    /// <summary>
    /// No method here completes with false, so true is the only result this dialog sets itself.
    /// </summary>
    [RelayCommand]
    public void Keep() => Complete(true);

    public override bool HandleKey(System.Windows.Input.Key key, System.Windows.Input.ModifierKeys modifiers, bool inText)
    {
        // Any other key, or Enter with a modifier, returns false and is left unhandled here.
        if (key == System.Windows.Input.Key.Enter && modifiers == System.Windows.Input.ModifierKeys.None)
        {
            Keep();
            return true;
        }

        return false;
    }
}
