/*
 * Holds a stored customer–supplier settlement read from a database row, with helpers for its
 * status and date, and a typed record for a settlement still to be posted.
 */
namespace QuavaRix.Domain.Settlements;

/// <summary>
/// A stored settlement between a customer and a supplier, as read from the settlements table.
/// </summary>
public sealed record PartySettlement(
	long Id,
	string SettlementNumber,
	long CustomerId,
	long SupplierId,
	string? CustomerName,
	string? SupplierName,
	decimal Amount,
	string SettlementDate,
	string? TransactionRef,
	string? PaymentMode,
	string? Notes,
	string Status,
	long? CreatedBy,
	string? CreatedAt)
{
	/// <summary>
	/// Also used by the settlement event payload to snapshot the stored row.
	/// </summary>
	public const string Table = "party_settlements";

	/// <summary>
	/// This is an exact, case-sensitive match, so a row with a null status (read as "Completed") is
	/// never cancelled.
	/// </summary>
	public bool IsCancelled => Status == "Cancelled";

	/// <summary>
	/// Returns the given fallback whenever the stored text does not parse, including an empty date.
	/// </summary>
	public DateTime SettlementDateOr(DateTime now) =>
		QuavaRix.Core.LegacyDates.TryParse(SettlementDate) ?? now;

	/// <summary>
	/// A null number or date becomes an empty string and a null status becomes "Completed"; the
	/// other text columns stay null.
	/// </summary>
	public static PartySettlement FromRow(QuavaRix.Data.DbRow r) => new(
		Id: r.Long("id"),
		SettlementNumber: r.Text("settlement_number") ?? string.Empty,
		CustomerId: r.Long("customer_id"),
		SupplierId: r.Long("supplier_id"),
		CustomerName: r.Text("customer_name"),
		SupplierName: r.Text("supplier_name"),
		Amount: r.Dec("amount"),
		SettlementDate: r.Text("settlement_date") ?? string.Empty,
		TransactionRef: r.Text("transaction_ref"),
		PaymentMode: r.Text("payment_mode"),
		Notes: r.Text("notes"),
		Status: r.Text("status") ?? "Completed",
		CreatedBy: r.NullableLong("created_by"),
		CreatedAt: r.Text("created_at"));
}

/// <summary>
/// A customer supplier settlement to be posted, typed.
/// </summary>
public sealed record NewPartySettlement(
	long CustomerId,
	long SupplierId,
	decimal Amount,
	DateTime SettlementDate,
	string? TransactionRef = null,
	string? PaymentMode = null,
	string? Notes = null);
