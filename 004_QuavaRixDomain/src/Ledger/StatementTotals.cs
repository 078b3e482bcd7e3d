namespace QuavaRix.Domain.Ledger;

/// <summary>A customer's sale figures: sold, paid, taken from advance and the balance.</summary>
public sealed record CustomerSaleTotals(
    decimal Sales,
    decimal Paid,
    decimal FromAdvance,
    decimal Balance);

/// <summary>The other direction of business with a party: what was bought and paid, and the bill count.</summary>
public sealed record TwoWayTotals(
    long SupplierId,
    decimal Purchased,
    decimal PaidToThem,
    long PurchaseBills);

/// <summary>A supplier's purchase figures: business, paid, payable and the consignment count.</summary>
public sealed record PurchaseTotals(
    decimal Business,
    decimal Paid,
    decimal Payable,
    long Consignments);
