using QuavaRix.Data;

namespace QuavaRix.Domain.Parties;

/// <summary>
/// A customer — from parties WHERE party_type='customer'. The legacy balance model: balance &gt; 0
/// means the customer owes the shop. balance is maintained by the server-side trigger that replays
/// ledger_entries, so the POS never computes it client-side.
/// </summary>
public sealed record Customer(
    long Id,
    string Name,
    string FatherName,
    string Phone,
    string Phone2,
    string Cnic,
    string Address,
    string Village,
    string City,
    decimal OpeningBalance,
    decimal Balance,        // running balance in rupees; > 0 = owed to shop
    decimal CreditLimit,    // 0 = unlimited / unset
    long? LinkedSupplierId, // a customer that is also a supplier can have a single two-way balance
    string Notes,
    bool IsActive,
    string CreatedAt,
    string UpdatedAt)
{
    /// <summary>
    /// Zero counts as settled, not pending; an advance (negative balance) is never pending.
    /// </summary>
    public bool HasPendingBalance => Balance > 0m;

    /// <summary>At or over 80% of the credit limit — the "high risk" flag the Customers screen renders as a
    /// red Limit-bar percentage plus a red left rule. No limit set = no risk.</summary>
    public bool IsHighRisk => CreditLimit > 0m && Balance >= CreditLimit * 0.8m;

    /// <summary>Customer that is also a supplier — one party, one balance, two-way. Mirrors Go isTwoWayBalance.</summary>
    public bool IsTwoWay => LinkedSupplierId is > 0;

    /// <summary>pending / advance / settled — the colour-coded label next to a balance in the customers grid,
    /// drawers and quick-pick. Mirror of the reference's balanceCaption (Colors.Red / Colors.Blue / muted for
    /// the three states) — rupee amounts stay calm, the label carries the whole signal.</summary>
    public string BalanceCaption => Balance > 0m ? "pending" : Balance < 0m ? "advance" : "settled";

    /// <summary>
    /// Not filled by FromRow; callers set it with an init after loading the row.
    /// </summary>
    public string? Photo { get; init; }   // base64 data URL (customer photo)

    /// <summary>
    /// Also left null by FromRow; attach it separately, for example from SecurityCheque.FromRow on
    /// the same row.
    /// </summary>
    public SecurityCheque? Cheque { get; init; } // security cheque on file at sale (Go addRegularSale + decorateCustomer)

    /// <summary>Street + village + city joined ", " — Go PartyFullAddress. Empty when all three are empty. This
    /// is the exact line stamped on the invoice's To: block.</summary>
    public string FullAddress
    {
        get
        {
            string[] parts = new[] { Address, Village, City }
                .Where(p => !string.IsNullOrWhiteSpace(p))
                .Select(p => p.Trim())
                .ToArray();
            // Blank parts are dropped and the rest trimmed, so " Main St", "", "Okara " gives
            // "Main St, Okara" with no doubled or trailing separator.
            return string.Join(", ", parts);
        }
    }

    /// <summary>
    /// is_active defaults to true when the column is null, so a row without the flag is treated as
    /// an active customer.
    /// </summary>
    public static Customer FromRow(DbRow r) => new(
        Id: r.Long("id"),
        Name: r.TextOrEmpty("name"),
        FatherName: r.Text("father_name"),
        Phone: r.Text("phone"),
        Phone2: r.Text("phone2"),
        Cnic: r.Text("cnic"),
        Address: r.Text("address"),
        Village: r.Text("village"),
        City: r.Text("city"),
        OpeningBalance: r.Dec("opening_balance"),
        Balance: r.Dec("balance"),
        CreditLimit: r.Dec("credit_limit"),
        LinkedSupplierId: r.NullableLong("linked_supplier_id"),
        Notes: r.Text("notes"),
        IsActive: r.Bool("is_active", true),
        CreatedAt: r.TextOrEmpty("created_at"),
        UpdatedAt: r.Text("updated_at"));
}

/// <summary>
/// Security cheque on file with a customer sale. Persisted in party_security_cheques. Status held|returned,
/// defaults to held when unset. Carried here so the cashedit sale reload and the drawer read one shape —
/// Go reads party.SecurityCheque (cashedit) and the Credit Customers ledger detail.
/// </summary>
public sealed record SecurityCheque(
    string? Number,
    string? Bank,
    decimal? Amount,
    string? Date,
    string Status,
    string? Photo,
    string? Note)
{
    public const string Held = "held";
    public const string Returned = "returned";

    /// <summary>
    /// Ordinal string compare; FromRow only ever stores Held or Returned, so a record built there
    /// is held exactly when not returned.
    /// </summary>
    public bool IsHeld => Status == Held;

    public static SecurityCheque? FromRow(DbRow r)
    {
        var status = r.Has("cheque_status") ? r.Text("cheque_status") : null;
        // A cheque is attached only when cheque_status is present and non-empty; a row without
        // that column, or with it blank, gives null even if other cheque columns hold values.
        return string.IsNullOrEmpty(status) ? null : new SecurityCheque(
            Number: r.Text("cheque_number"),
            Bank: r.Text("cheque_bank"),
            Amount: r.NullableDec("cheque_amount"),
            Date: r.Text("cheque_date"),
            Status: status == Returned ? Returned : Held,
            Photo: r.Text("cheque_photo"),
            Note: r.Text("cheque_note"));
    }
}
