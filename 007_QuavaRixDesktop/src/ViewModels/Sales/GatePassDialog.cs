/*
 * Shows what a booking sale releases: the sale, the booking, and the optional lifting with its
 * payment split. The split and the advance left are worked out once in the constructor. Enter, the
 * NewSale command and Esc all resolve Answer with true, so the caller always moves on to a new
 * sale. Any other unmodified key goes to PrintKeys with this dialog's ReceiptPrint.
 */
using System;
using System.Collections.Generic;
using System.Windows.Input;
using QuavaRix.Desktop.Support;
using QuavaRix.Desktop.ViewModels.Printing;
using QuavaRix.Domain.Bookings;
using QuavaRix.Domain.Sales;
using CommunityToolkit.Mvvm.Input;
namespace QuavaRix.Desktop.ViewModels.Sales;

/// <summary>
/// The answer to "may the customer take the goods".
///
/// It restates what is being released — the booking, the lifting, the split —
/// so that the counter and the warehouse are working from the same figures.
/// It can be printed more than once.
/// </summary>
public sealed partial class GatePassDialog : PosDialog<bool>
{
    public GatePassDialog(
        Sale sale,
        BookingLifting? lifting,
        Booking booking,
        IReadOnlyList<string> followUps,
        IReadOnlyList<string> pending,
        ReceiptPrint print,
        string symbol = "Rs.")
    {
        Sale = sale ?? throw new ArgumentNullException(nameof(sale));
        Lifting = lifting;
        Booking = booking ?? throw new ArgumentNullException(nameof(booking));
        Print = print ?? throw new ArgumentNullException(nameof(print));
        FollowUps = followUps;
        Pending = pending;
        // With no lifting there is no split to show, so the text is empty.
        Split = lifting is null ? string.Empty : BookingRules.LiftingSplit(lifting, symbol);
        // Taken once when the dialog opens, so later changes to the booking are not reflected
        // here.
        AdvanceLeft = BookingRules.Active(booking, symbol).Advance;
    }

    public Sale Sale { get; }
    public BookingLifting? Lifting { get; }
    public Booking Booking { get; }
    public ReceiptPrint Print { get; }
    public IReadOnlyList<string> FollowUps { get; }
    public IReadOnlyList<string> Pending { get; }

    public override string Title => "Gate Pass";
    /// <summary>
    /// When there is no lifting, the subtitle falls back to collection number 1.
    /// </summary>
    public override string Subtitle => $"{Booking.BookingNumber}  ·  Collection #{Lifting?.LiftingNumber ?? 1}  ·  Invoice {Sale.InvoiceNumber}";
    public override string Icon => "package-check";
    public override string Tone => "success";
    public override double Width => 560;
    /// <summary>
    /// Uses the booking's customer name when it is non-empty, otherwise the sale's, otherwise an
    /// empty string.
    /// </summary>
    public string CustomerText => Booking.CustomerName is { Length: > 0 } c ? c : Sale.CustomerName ?? string.Empty;
    public string Split { get; }
    public string AdvanceLeft { get; }
    public string Status => Booking.Status;
    public string StatusTone => Booking.IsCompleted ? "success" : "brand";
    public bool HasFollowUps => FollowUps.Count > 0;
    public bool HasPending => Pending.Count > 0;
    public string Hint => "Enter or Esc: new sale  ·  P: print the gate pass again";

    [RelayCommand]
    public void NewSale() => Complete(true);

    /// <summary>
    /// Overrides the base Cancel, which would resolve with false, so closing also leads to a new
    /// sale.
    /// </summary>
    public override void Cancel() => Complete(true);

    public override bool HandleKey(Key key, ModifierKeys modifiers, bool inText)
    {
        if (modifiers != ModifierKeys.None)
        {
            return false;
        }
        if (key == Key.Enter)
        {
            NewSale();
            return true;
        }

        // Whatever PrintKeys reports is returned, so keys it does not take pass on to other
        // handlers.
        return PrintKeys.Handle(Print, key);
    }
}
