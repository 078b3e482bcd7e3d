using QuavaRix.Domain.Recovery;
using QuavaRix.Domain.Wholesale;

namespace QuavaRix.Printing.Receipts;

/// <summary>
/// One party's payment in the facts a thermal counterfoil needs: the party and their standing,
/// the money movements and the balance they end on, and who took it.
/// </summary>
public sealed record PaymentSlip(
    string PartyName,
    string PartyDetail,
    decimal PreviousDue,
    decimal PaidNow,
    decimal WrittenOff = 0,
    string? Reference = null,
    string? ReceivedBy = null,
    string? Note = null)
{
    /// <summary>Shapes a recovery for the printer.</summary>
    public static PaymentSlip From(RecoverySlip slip)
    {
        // Every field is carried across unchanged, including the written-off amount.
        ArgumentNullException.ThrowIfNull(slip);
        return new PaymentSlip(
            slip.PartyName, slip.PartyDetail, slip.PreviousDue, slip.PaidNow, slip.WrittenOff,
            slip.Reference, slip.ReceivedBy, slip.Note);
    }

    /// <summary>
    /// Shapes a wholesale shop's receipt slip for the printer. It carries no reference, and no
    /// amount is written off.
    /// </summary>
    public static PaymentSlip From(ShopReceiptSlip slip)
    {
        ArgumentNullException.ThrowIfNull(slip);
        // Written-off is fixed at zero and the reference at null, since a shop receipt slip
        // supplies neither.
        return new PaymentSlip(
            slip.PartyName, slip.PartyDetail, slip.PreviousDue, slip.PaidNow, 0, null,
            slip.ReceivedBy, slip.Note);
    }
}
