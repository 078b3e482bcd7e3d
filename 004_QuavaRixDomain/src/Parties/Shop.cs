/*
 * Holds one shop account as an immutable record built from a database row by FromRow, plus derived
 * flags for pending balance and credit risk.
 */
using QuavaRix.Data;

namespace QuavaRix.Domain.Parties;

public sealed record Shop(
    long Id,
    string ShopName,
    string ProprietorName,
    string Phone,
    string Phone2,
    string Address,
    string City,
    string Area,
    string Ntn,
    string LicenseNo,
    decimal OpeningBalance,
    decimal Balance,
    decimal CreditLimit,
    long? LinkedSupplierId,
    long? ConvertedFromCustomerId,
    string Notes,
    bool IsActive,
    string CreatedAt,
    string UpdatedAt)
{
    public string BillingName => ShopName;
    /// <summary>
    /// Balances of 0.005 or less count as settled, so rounding residue is not reported as pending.
    /// </summary>
    public bool HasPendingBalance => Balance > 0.005m;
    /// <summary>
    /// Example: with a limit of 10000, a balance of 9000 or more is high risk; a zero or negative
    /// limit never flags.
    /// </summary>
    public bool IsHighRisk => CreditLimit > 0 && Balance >= CreditLimit * 0.9m;

    /// <summary>
    /// Columns are read by name, so the argument order must match the record's positional
    /// parameters.
    /// </summary>
    public static Shop FromRow(DbRow r) => new(
        r.Long("id"),
        r.TextOrEmpty("shop_name"),
        r.Text("proprietor_name"),
        r.Text("phone"),
        r.Text("phone2"),
        r.Text("address"),
        r.Text("city"),
        r.Text("area"),
        r.Text("ntn"),
        r.Text("license_no"),
        r.Dec("opening_balance"),
        r.Dec("balance"),
        r.Dec("credit_limit"),
        r.NullableLong("linked_supplier_id"),
        r.NullableLong("converted_from_customer_id"),
        r.Text("notes"),
        r.Bool("is_active", true),
        r.TextOrEmpty("created_at"),
        r.Text("updated_at"));
}
