using QuavaRix.Data;

namespace QuavaRix.Domain.Parties;

/// <summary>
/// A vendor from whom the shop purchases stock. The shop buys FROM suppliers
/// and owes them money; the shop may later SELL TO those same people and so
/// they ALSO have a customer record. A supplier owns its own <c>Balance</c>;
/// <see cref="LinkedCustomerId"/> lets the UI show the combined position.
/// <para>
/// <see cref="AdvanceHeld"/> and <see cref="Payable"/> expose the signed
/// <c>Balance</c> as its two directions: +ve means "we owe them" and -ve
/// means the supplier has been paid in advance.
/// </para>
/// </summary>
public sealed record Supplier(
    long Id,
    string CompanyName,
    string ContactPerson,
    string? Phone,
    string? Phone2,
    string? Email,
    string? Address,
    string? City,
    string? BankName,
    string? BankAccount,
    string? Ntn,
    long? LinkedCustomerId,
    long? LinkedShopId,
    decimal OpeningBalance,
    decimal Balance,
    string? Notes,
    bool IsActive,
    string CreatedAt,
    string? UpdatedAt)
{
    /// <summary>
    /// Advance the supplier is holding for us (the negative leg of
    /// <see cref="Balance"/>). 0 when the supplier is in the normal
    /// "we owe them" position.
    /// </summary>
    public decimal AdvanceHeld => Balance < 0 ? -Balance : 0m;

    /// <summary>
    /// Amount the shop still owes this supplier (the positive leg of
    /// <see cref="Balance"/>). 0 when the supplier is holding an advance
    /// instead.
    /// </summary>
    public decimal Payable => Balance > 0 ? Balance : 0m;

    /// <summary>
    /// True when the supplier is holding an advance the shop could draw down
    /// against the next purchase.
    /// </summary>
    public bool HasAdvance => AdvanceHeld > 0.01m;

    /// <summary>
    /// Builds a supplier from a database row. The linked_shop_id column is read only when the row
    /// has it, so rows without that column load with a null shop link instead of failing. Missing
    /// id falls back to 0 and a missing is_active to true, so an incomplete row loads as an active
    /// supplier. Company name and created date default to empty text rather than null. Contact
    /// person is passed as read from Text even though the record declares it non-nullable.
    /// </summary>
    public static Supplier FromRow(DbRow r) => new(
        r.Long("id", 0L),
        r.TextOrEmpty("company_name"),
        r.Text("contact_person"),
        r.Text("phone"), r.Text("phone2"), r.Text("email"),
        r.Text("address"), r.Text("city"),
        r.Text("bank_name"), r.Text("bank_account"),
        r.Text("ntn"),
        r.NullableLong("linked_customer_id"),
        r.Has("linked_shop_id") ? r.NullableLong("linked_shop_id") : null,
        r.Dec("opening_balance"), r.Dec("balance"),
        r.Text("notes"),
        r.Bool("is_active", true),
        r.TextOrEmpty("created_at"), r.Text("updated_at"));
}
