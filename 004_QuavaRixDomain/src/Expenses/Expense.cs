using System.Data;
using QuavaRix.Core;
using QuavaRix.Data;

namespace QuavaRix.Domain.Expenses;

/// <summary>One row of the expense register.</summary>
public sealed record Expense(
    long Id,
    string Category,
    string Description,
    decimal Amount,
    string PaymentMode,
    string ExpenseDate,
    string? Notes,
    long? CreatedBy,
    string CreatedAt,
    long? ReferenceId = null,
    string? ReferenceType = null)
{
    /// <summary>
    /// Missing text columns fall back to empty strings and the payment mode to "Cash", so a sparse
    /// row still loads.
    /// </summary>
    public static Expense FromRow(DbRow r) => new(
        r.Long("id"),
        r.Text("category") ?? string.Empty,
        r.Text("description") ?? string.Empty,
        r.Dec("amount"),
        r.Text("payment_mode") ?? "Cash",
        r.Text("expense_date") ?? string.Empty,
        r.Text("notes"),
        r.NullableLong("created_by"),
        r.Text("created_at") ?? string.Empty,
        r.NullableLong("reference_id"),
        r.Text("reference_type"));

    /// <summary>Customer-due write-offs carry this reference type.</summary>
    public bool IsWriteOff => ReferenceType == "customer_write_off";

    /// <summary>expenseDateValue: the date the expense happened.</summary>
    public DateTime? ExpenseDateValue => LegacyDates.TryParse(ExpenseDate);

    /// <summary>The expense date, or now when the expense date is missing or unparsable.</summary>
    public DateTime ModelDate(IClock clock) => ExpenseDateValue ?? clock.LocalNow;
}

/// <summary>The frozen category list.</summary>
public static class ExpenseCategories
{
    public const string Salary = "Salary";
    public const string Fuel = "Fuel";
    public const string Transport = "Transport";
    public const string Electricity = "Electricity";
    public const string Rent = "Rent";
    public const string Miscellaneous = "Miscellaneous";
    public const string Other = "Other";

    /// <summary>
    /// Listed in the manual order between Rent and Miscellaneous.
    /// </summary>
    public const string SaleReturnRefund = "Sale Return Refund";

    /// <summary>Non-cash expense categories.</summary>
    public const string OpeningBalance = "Opening Balance";
    public const string WriteOff = "Write-off";

    /// <summary>The category list, in order.</summary>
    public static readonly IReadOnlyList<string> Manual =
        new[] { Salary, Fuel, Transport, Electricity, Rent, SaleReturnRefund, Miscellaneous, Other };

    /// <summary>Expense rows that are not cash out.</summary>
    public static readonly IReadOnlyList<string> NonCash = new[] { WriteOff, OpeningBalance };

    /// <summary>
    /// The category used when none is chosen.
    /// </summary>
    public const string Default = Miscellaneous;
}

/// <summary>One per-category line of the month-end report.</summary>
public sealed record CategoryTotal(string Category, decimal Total);

/// <summary>
/// The grand total and the first four categories. The grand total covers every expense
/// while the lines cap at four, in the order the categories were first seen, each with
/// its full total.
/// </summary>
public sealed record ExpenseSummary(decimal Total, IReadOnlyList<CategoryTotal> Categories)
{
    /// <summary>
    /// An empty list yields a zero total and no lines.
    /// </summary>
    public static ExpenseSummary Of(IReadOnlyList<Expense> rows)
    {
        var order = new List<string>();
        var totals = new Dictionary<string, decimal>(StringComparer.Ordinal);
        foreach (var row in rows)
        {
            // Categories are compared ordinally and case-sensitively, so "Fuel" and "fuel" count
            // as two lines; the order list records first appearance, not the amount.
            if (!totals.ContainsKey(row.Category))
            {
                order.Add(row.Category);
                totals[row.Category] = 0m;
            }
            totals[row.Category] += row.Amount;
        }

        // The grand total sums every row, even rows whose categories fall past the fourth line.
        // With rows Fuel 10, Rent 5, Fuel 2, A 1, B 1, C 3 the total is 22 and the lines are Fuel
        // 12, Rent 5, A 1, B 1.
        return new ExpenseSummary(
            rows.Sum(static e => e.Amount),
            order.Take(4).Select(c => new CategoryTotal(c, totals[c])).ToList());
    }
}

/// <summary>The expense events a device's outbox carries.</summary>
public static class ExpenseEvents
{
    /// <summary>
    /// Aggregate name is also the key used to find an expense's bank postings.
    /// </summary>
    public const string Aggregate = "expense";

    /// <summary>Outbox event types.</summary>
    public const string Recorded = "expense.recorded";
    public const string Updated = "expense.updated";
    public const string Deleted = "expense.deleted";

    /// <summary>How an expense was recorded.</summary>
    public const string KindManual = "manual";

    public const string KindOpeningBalance = "opening_balance";

    /// <summary>
    /// Runs inside the write's transaction, so a missing row means the just-written expense
    /// disappeared mid-transaction and the event is refused instead of appended without a body.
    /// </summary>
    internal static Dictionary<string, object?> Snapshot(DbSession session, long id) =>
        Ledger.RowSnapshots.Of(session, "expenses", id) ?? throw new InvalidOperationException(
            $"expense {id} vanished inside its own transaction");

    internal static List<Banking.BankEntrySnapshot> Postings(DbSession session, long expenseId) =>
        Banking.AccountPosting.EntriesFor(session, Aggregate, expenseId)
            .Select(t => Banking.BankEntrySnapshot.Of(session, t)).ToList();

    internal static void AppendRecorded(
        DbSession session, ExpenseWritten written, string kind, string via)
    {
        // The snapshot is read after the write, so it reflects stored values such as defaults
        // rather than the caller's input.
        var expense = Snapshot(session, written.ExpenseId);
        Data.Outbox.Append(session, Recorded, Aggregate, written.ExpenseUuid,
            new
            {
                kind,
                via,
                expense,
                bankTransaction = written.Posting?.Entry,
                accountBalance = written.Posting?.AccountBalance,
            });
    }

    /// <summary>
    /// The event carries the pre-change snapshot, the bank entries taken out and the new posting.
    /// It also carries every posting now linked, so a reader can rebuild the bank side from this
    /// one event.
    /// </summary>
    internal static void AppendUpdated(
        DbSession session, string uuid, Dictionary<string, object?> before, long id,
        IReadOnlyList<Banking.BankEntrySnapshot> removed, Banking.BankPosting? posting) =>
        Data.Outbox.Append(session, Updated, Aggregate, uuid,
            new
            {
                before,
                expense = Snapshot(session, id),
                bankTransactionsRemoved = removed,
                bankTransaction = posting?.Entry,
                accountBalance = posting?.AccountBalance,
                postings = Postings(session, id),
            });

    /// <summary>
    /// No after-snapshot is taken because the row is gone, so the before snapshot and removed
    /// entries are all a reader gets.
    /// </summary>
    internal static void AppendDeleted(
        DbSession session, string uuid, Dictionary<string, object?> before,
        IReadOnlyList<Banking.BankEntrySnapshot> removed) =>
        Data.Outbox.Append(session, Deleted, Aggregate, uuid,
            new
            {
                before,
                bankTransactionsRemoved = removed,
            });
}

/// <summary>What writing an expense produced beyond the row itself.</summary>
public sealed record ExpenseWritten(long ExpenseId, string ExpenseUuid, Banking.BankPosting? Posting);
