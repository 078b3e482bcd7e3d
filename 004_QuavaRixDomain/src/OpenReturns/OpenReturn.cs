using QuavaRix.Core;
using QuavaRix.Data;
using QuavaRix.Domain.Access;

namespace QuavaRix.Domain.OpenReturns;

/// <summary>
/// An OPEN return - a product that is put back, not tied to an invoice row.
///
/// One type serves two tills - a retail return and a wholesale one - but they live in
/// different tables with different words, so the value also carries the <see cref="Book"/>
/// it belongs to.
/// </summary>
public sealed record OpenReturn(
    string Uuid,
    string Number,
    string Date,
    long? CustomerId,
    string? CustomerName,
    decimal Total,
    decimal CostReturned,
    string Mode,
    bool Restock,
    string? Reason,
    IReadOnlyList<OpenReturnLine> Lines,
    decimal? BalanceAfter,
    long? ExpenseId,
    long? CreatedBy)
{
    /// <summary>
    /// Defaults to the retail book; the row reader is told which book it reads and sets it.
    /// </summary>
    public OpenReturnBook Book { get; init; } = OpenReturnBook.Retail;

    /// <summary>
    /// Null when the stored text does not parse, so callers must not assume a date.
    /// </summary>
    public DateTime? DateValue => LegacyDates.TryParse(Date);

    public bool IsWalkIn => CustomerId is null;
    public bool IsCash => Mode == "Cash";

    /// <summary>
    /// A row read without a book is taken as retail, which reads the customer columns.
    /// </summary>
    internal static OpenReturn FromRow(DbRow r) => FromRow(r, OpenReturnBook.Retail);

    internal static OpenReturn FromRow(DbRow r, OpenReturnBook book)
    {
        // A null restock value counts as restocked; only a stored zero means the goods were not
        // put back.
        var restock = r.NullableLong("restock");
        return new OpenReturn(
            r.TextOrEmpty("uuid"),
            r.TextOrEmpty("return_number"),
            r.TextOrEmpty("return_date"),
            r.NullableLong(book.PartyIdColumn),
            r.Text(book.PartyNameColumn),
            r.Dec("total"),
            r.Dec("cost_returned"),
            r.TextOrEmpty("refund_mode"),
            restock is null || restock != 0,
            r.TextOrEmpty("reason"),
            OpenReturnLines.FromJson(r.Text("lines")),
            r.NullableDec("balance_after"),
            r.NullableLong("expense_id"),
            r.NullableLong("created_by")) { Book = book };
    }
}
