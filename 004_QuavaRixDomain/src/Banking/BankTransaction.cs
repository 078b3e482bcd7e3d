using QuavaRix.Core;
using QuavaRix.Data;

namespace QuavaRix.Domain.Banking;

/// <summary>One money movement on an account's own statement.</summary>
/// <remarks>
/// <paramref name="Direction"/> is <c>in</c> or <c>out</c>.
/// </remarks>
public sealed record BankTransaction(
    long Id,
    long AccountId,
    string Direction,
    decimal Amount,
    decimal BalanceAfter,
    string TxnDate,
    string? Category,
    string? Reference,
    string? Notes,
    string? SourceType,
    long? SourceId,
    long? CreatedBy,
    string CreatedAt)
{
    /// <summary>
    /// Neither property holds for a direction outside "in" and "out", but SignedAmount still treats
    /// such a row as money out.
    /// </summary>
    public bool IsIn => Direction == "in";
    public bool IsOut => Direction == "out";

    /// <summary>The amount with its sign, for a running column.</summary>
    public decimal SignedAmount => IsIn ? Amount : -Amount;

    /// <summary>True when the entry was written by the app and links back to it.</summary>
    /// <remarks>A day book entry has no id, so its type is the thing that links it back.</remarks>
    public bool HasSource => !string.IsNullOrEmpty(SourceType) &&
                             (SourceId.HasValue || SourceType == "day_book");

    /// <summary>
    /// Null when the stored text cannot be parsed as a date.
    /// </summary>
    public DateTime? TxnDateValue => LegacyDates.TryParse(TxnDate);

    /// <summary>
    /// A missing direction is read as "in" and missing dates as empty text, so a partial row still
    /// loads instead of failing.
    /// </summary>
    internal static BankTransaction FromRow(DbRow r) => new(
        r.Long("id"),
        r.Long("account_id"),
        r.Text("direction") ?? "in",
        r.Dec("amount"),
        r.Dec("balance_after"),
        r.TextOrEmpty("txn_date"),
        r.Text("category"),
        r.Text("reference"),
        r.Text("notes"),
        r.Text("source_type"),
        r.NullableLong("source_id"),
        r.NullableLong("created_by"),
        r.TextOrEmpty("created_at"));
}
