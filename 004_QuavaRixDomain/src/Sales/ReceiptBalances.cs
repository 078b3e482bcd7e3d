namespace QuavaRix.Domain.Sales;

/// <summary>
/// Balances printed at the bottom of a <see cref="SaleReceipt"/>.
/// <para>
/// <c>Previous</c> is the balance before this receipt and <c>Current</c> the balance after it.
/// <c>ForSupplier</c> marks balances that belong to a supplier rather than a customer.
/// </para>
/// </summary>
public sealed record ReceiptBalances(
    decimal Previous,
    decimal Current,
    bool ForSupplier = false);
