namespace QuavaRix.Desktop.ViewModels.Payments;

/// <summary>Who the money on the payments screen is with: a customer, a supplier, another
/// shop, or (money out only) an expense.</summary>
public enum PaymentParty
{
    Customer,
    Supplier,
    Shop,
    Expense,
}
