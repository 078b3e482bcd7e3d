/*
 * Represents one stored row of the cheques table as a record whose status predicates compare
 * Status against the ChequeStatus constants. FromRow builds it column by column from a DbRow.
 * ChequeDate is kept as text and parsed through LegacyDates only when ChequeDateValue or
 * IsBankableOn reads it. NewCheque carries an incoming cheque with typed dates and no id, status
 * or audit fields.
 */
using QuavaRix.Core;
using QuavaRix.Data;

namespace QuavaRix.Domain.Cheques;

/// <summary>A post-dated cheque that changed hands.</summary>
public sealed record Cheque(
    long Id,
    string ChequeNumber,
    string? BankName,
    string? ChequeDate,
    decimal Amount,
    string PartyType,            // customer|supplier|employee
    long PartyId,
    string? PartyName,
    string? SourceType,          // sale|purchase|salary|manual
    long? SourceId,
    string Status,
    string? ReceivedDate,
    string? SettledAs,           // received|paid
    string? SettledDate,
    long? AccountId,
    long? EndorsedToSupplierId,
    string? EndorsedDate,
    string? BounceReason,
    string? Notes,
    long? CreatedBy,
    string CreatedAt,
    string? UpdatedAt)
{
    public const string Table = "cheques";

    public bool IsInHand => Status == ChequeStatus.InHand;
    public bool IsEndorsed => Status == ChequeStatus.Endorsed;
    public bool IsCleared => Status == ChequeStatus.Cleared;
    public bool IsBounced => Status == ChequeStatus.Bounced;
    /// <summary>
    /// A cheque is outstanding while in hand or endorsed. Cleared and bounced cheques are not
    /// outstanding, and any status outside the four constants makes every predicate here false.
    /// </summary>
    public bool IsOutstanding => IsInHand || IsEndorsed;

    /// <summary>Parsed cheque date.</summary>
    public DateTime? ChequeDateValue => LegacyDates.TryParse(ChequeDate);

    /// <summary>True when the cheque date has arrived (so it can be deposited today).</summary>
    public bool IsBankableOn(DateOnly today) =>
        ChequeDateValue is { } d ? DateOnly.FromDateTime(d) <= today : true;

    /// <summary>
    /// Columns are read by name, and null text falls back to defaults. A missing cheque_number or
    /// created_at becomes an empty string, party_type becomes "customer" and status becomes
    /// in_hand. The nullable id columns stay null.
    /// </summary>
    public static Cheque FromRow(DbRow r) => new(
        r.Long("id"),
        r.Text("cheque_number") ?? string.Empty,
        r.Text("bank_name"),
        r.Text("cheque_date"),
        r.Dec("amount"),
        r.Text("party_type") ?? "customer",
        r.Long("party_id"),
        r.Text("party_name"),
        r.Text("source_type"),
        r.NullableLong("source_id"),
        r.Text("status") ?? ChequeStatus.InHand,
        r.Text("received_date"),
        r.Text("settled_as"),
        r.Text("settled_date"),
        r.NullableLong("account_id"),
        r.NullableLong("endorsed_to_supplier_id"),
        r.Text("endorsed_date"),
        r.Text("bounce_reason"),
        r.Text("notes"),
        r.NullableLong("created_by"),
        r.Text("created_at") ?? string.Empty,
        r.Text("updated_at"));
}

/// <summary>A cheque coming in.</summary>
public sealed record NewCheque(
    string ChequeNumber,
    string? BankName,
    DateTime? ChequeDate,
    decimal Amount,
    string PartyType,
    long PartyId,
    string? PartyName,
    string? SourceType,
    long? SourceId,
    DateTime ReceivedDate,
    string? Notes);
