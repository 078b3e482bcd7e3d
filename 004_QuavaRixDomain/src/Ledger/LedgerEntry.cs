using QuavaRix.Core;
using QuavaRix.Data;

namespace QuavaRix.Domain.Ledger;

/// <summary>
/// One khata row. Absent nullable columns stay null.
/// </summary>
/// <param name="EntityType"><c>customer</c>, <c>supplier</c>, or <c>shop</c> — see <see cref="LedgerEntity"/>.</param>
/// <param name="TransactionType">The kind of ledger movement.</param>
/// <param name="ReferenceId">The id of the record the row points at, if any.</param>
/// <param name="ReferenceType">The kind of record the row points at, if any.</param>
/// <param name="Amount">Signed delta on the account balance — never sign-flip it.</param>
/// <param name="BalanceAfter">snake_case in the row — hence the explicit <see cref="FromRow"/>.</param>
/// <param name="TransactionDate">The row's own date as stored text.</param>
/// <param name="PaymentMode">The payment mode, or <c>null</c> when the column is absent.</param>
public sealed record LedgerEntry(
    long Id,
    string EntityType,
    long EntityId,
    string TransactionType,
    long? ReferenceId,
    string? ReferenceType,
    decimal Amount,
    decimal BalanceAfter,
    string Description,
    string TransactionDate,
    long? CreatedBy,
    string CreatedAt,
    string? PaymentMode)
{
    /// <summary>
    /// <c>TransactionDate</c> parsed, or null when it cannot be parsed.
    /// </summary>
    public DateTime? TransactionDateValue => LegacyDates.TryParse(TransactionDate);

    /// <summary>
    /// Maps a query row; <c>payment_mode</c> is read only when the row has that column.
    /// </summary>
    public static LedgerEntry FromRow(DbRow r) => new(
        Id: r.Long("id"),
        EntityType: r.TextOrEmpty("entity_type"),
        EntityId: r.Long("entity_id"),
        TransactionType: r.TextOrEmpty("transaction_type"),
        ReferenceId: r.NullableLong("reference_id"),
        ReferenceType: r.Text("reference_type"),
        Amount: r.Dec("amount"),
        BalanceAfter: r.Dec("balance_after"),
        Description: r.Text("description"),
        TransactionDate: r.TextOrEmpty("transaction_date"),
        CreatedBy: r.NullableLong("created_by"),
        CreatedAt: r.TextOrEmpty("created_at"),
        PaymentMode: r.Has("payment_mode") ? r.Text("payment_mode") : null);
}
