using System;
using QuavaRix.Data;

namespace QuavaRix.Domain.DailyRegister;

/// <summary>
/// One row of the daily register: a single movement of money on one day.
/// </summary>
/// <param name="At">Null where the query could not supply the time.</param>
/// <param name="Amount">Signed as recorded.</param>
/// <param name="SourceId">0 where no source row exists.</param>
public sealed record DailyEntry(
    DateTime? At,
    decimal Amount,
    string Kind,
    string Channel,
    long SourceId,
    string? Ref = null,
    string? Party = null,
    string? PartyPhone = null,
    string? PartyPlace = null,
    decimal? PartyBalance = null,
    decimal? BillTotal = null,
    decimal? Paid = null,
    string? Mode = null,
    string? Who = null,
    string? Items = null,
    int? LineCount = null,
    string? AccountName = null,
    string? AccountKind = null,
    string? Note = null)
{
    /// <summary>Cash, null or empty.</summary>
    public bool IsCash => string.IsNullOrEmpty(Mode) || Mode == "Cash";
    /// <summary>
    /// An empty mode counts as cash only; it is never a cheque or an advance.
    /// </summary>
    public bool IsCheque => Mode == "Cheque";
    public bool IsFromAdvance => Mode == "Advance";

    /// <summary>The mode as shown; an empty mode reads as Cash.</summary>
    public string ModeLabel => !string.IsNullOrEmpty(Mode) ? Mode : "Cash";

    /// <summary>
    /// Missing kind and channel become empty strings and a missing source becomes 0, so every entry
    /// has a usable ChequeKey.
    /// </summary>
    internal static DailyEntry FromRow(DbRow r) => new(
        r.Date("at"),
        r.Dec("amount"),
        r.Text("kind") ?? string.Empty,
        r.Text("channel") ?? string.Empty,
        r.NullableLong("source_id") ?? 0L,
        r.Text("ref"),
        r.Text("party"),
        r.Text("party_phone"),
        r.Text("party_place"),
        r.NullableDec("party_balance"),
        r.NullableDec("bill_total"),
        r.NullableDec("paid"),
        r.Text("mode"),
        r.Text("who"),
        r.Text("items"),
        (int?)r.NullableLong("line_count"),
        r.Text("account_name"),
        r.Text("account_kind"),
        r.Text("note"));
}
