/*
 * Edits a suggested parking label and completes with it when Hold runs, either from the command or
 * from a plain Enter.
 */
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace QuavaRix.Desktop.ViewModels.Sales;

/// <summary>
/// Asks for the label a bill is parked under, starting from a suggested one.
/// </summary>
public sealed partial class HoldBillDialog : PosDialog<string>
{
    [ObservableProperty]
    private string _label;

    /// <summary>
    /// This sets the backing field directly, so construction raises no change notification.
    /// </summary>
    public HoldBillDialog(string label) => _label = label;

    public override string Title => "Hold this bill";
    public override string Icon => "pause";
    public override double Width => 460;

    public string Message =>
        "The bill is kept aside. No invoice number is issued and no stock is reserved, " +
        "so nothing is affected until you resume it.";

    [RelayCommand]
    public void Hold() => Complete(Label);

    public override bool HandleKey(Key key, ModifierKeys modifiers, bool inText)
    {
        if (key == Key.Enter && modifiers == ModifierKeys.None)
        {
            Hold();
            return true;
        }
        return false;
    }
}
