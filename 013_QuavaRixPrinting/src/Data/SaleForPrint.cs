using QuavaRix.Domain.Returns;
using QuavaRix.Domain.Sales;

namespace QuavaRix.Printing.Data;

/// <summary>
/// A bill gathered for printing: the sale itself, what its customer has outstanding
/// (<see cref="ReceiptBalances"/>, where the receipt wants it) and what came back against it
/// (<see cref="BillReturns"/>).
/// </summary>
public sealed record SaleForPrint(
    Sale Sale,
    ReceiptBalances? Balances)
{
    /// <summary>
    /// Defaulted to <see cref="BillReturns.None"/> rather than a required member, so a caller
    /// that only has a sale needn't be forced through a returns lookup, just as
    /// <see cref="Balances"/> is optional.
    /// </summary>
    public BillReturns Returns { get; init; } = BillReturns.None;
}
