/*
 * Shows the confirmation after a recovery payment has been saved, turning the RecoverySlip into
 * display text: amounts before and after the payment, any write-off, the payment method and who
 * received it. The Done command, which is also the primary command, closes the dialog with true.
 * Key presses go to the receipt print shortcuts only when no text field has focus and no modifier
 * is held.
 */
using System;
using QuavaRix.Desktop.Support;
using QuavaRix.Desktop.ViewModels.Printing;
using QuavaRix.Domain.Recovery;
using CommunityToolkit.Mvvm.Input;

namespace QuavaRix.Desktop.ViewModels.Parties;

public sealed partial class RecoverySlipDialog : KhataDialog<bool>
{
    private readonly string? accountLabel;
    public RecoverySlipDialog(RecoverySlip slip, ReceiptPrint print, string? accountLabel = null)
    {
        this.accountLabel = accountLabel;
        Slip = slip;
        Print = print;
    }

    public RecoverySlip Slip { get; }
    public ReceiptPrint Print { get; }

    public override string Title => "Payment saved";
    public override string Subtitle => Slip.PartyName;
    public override string Icon => "circle-check";
    public override string Tone => "success";
    public override double Width => 440;
    public string PartyDetail => Slip.PartyDetail;
    public bool HasPartyDetail => Slip.PartyDetail.Length > 0;
    public string PreviousDueText => Fmt.Money(Slip.PreviousDue);
    public string PaidNowText => Fmt.Money(Slip.PaidNow);
    public bool HasWriteOff => Slip.WrittenOff > 0.005m;
    public string WrittenOffText => Fmt.Money(Slip.WrittenOff);
    public decimal NetDue => Slip.PreviousDue - Slip.PaidNow - Slip.WrittenOff;
    /// <summary>
    /// Values between -0.005 and 0.005 count as zero. For example, a previous due of 1000 with 1200
    /// paid and nothing written off gives a NetDue of -200, which shows as "Advance held" with the
    /// amount 200.
    /// </summary>
    public string NetDueLabel => NetDue < -0.005m ? "Advance held" : "Net due";
    public string NetDueText => Fmt.Money(Math.Abs(NetDue));

    /// <summary>How the party paid, and into which account when that is known.</summary>
    public string? MethodText => Slip.Reference is { } method
        ? accountLabel is null ? method : method + " → " + accountLabel
        : null;

    public string ReceivedByText => Slip.ReceivedBy;
    public string? Note => Slip.Note;

    public override System.Windows.Input.ICommand Primary => DoneCommand;

    [RelayCommand]
    private void Done() => Complete(true);

    /// <summary>
    /// Returns false while typing in a text field or with any modifier held, so those keys are
    /// never taken as print shortcuts.
    /// </summary>
    public override bool HandleKey(System.Windows.Input.Key key, System.Windows.Input.ModifierKeys modifiers, bool inText)
        => !inText && modifiers == System.Windows.Input.ModifierKeys.None && PrintKeys.Handle(Print, key);
}
