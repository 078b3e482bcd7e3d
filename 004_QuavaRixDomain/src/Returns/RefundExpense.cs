namespace QuavaRix.Domain.Returns;

using QuavaRix.Core;
using QuavaRix.Data;
using QuavaRix.Domain.Stock;

/// <summary>
/// The cash handed back at the counter is an outflow, so it leaves an expense behind — otherwise the
/// day's expense total and shift reports silently understate actual cash out.
/// </summary>
internal static class RefundExpense
{
    /// <summary>Records the refund as an expense and links it to the return for the trail.</summary>
    public static long Insert(DbSession session, ReturnBook book, long returnId, SaleReturnDraft ret, string invoiceNumber, decimal amount, long userId, string now)
    {
        const string sql = "INSERT INTO expenses (category, description, amount, payment_mode, expense_date, notes, reference_id, reference_type, created_by, created_at) " +
                           "VALUES (@category, @description, @amount, 'Cash', @now, @notes, @returnId, @referenceType, @userId, @now)";
        // The amount is written as a real number, and the created and expense dates both take the
        // same timestamp.
        var id = session.Insert(sql, new
        {
            category = "Sale Return Refund",
            description = "Refund to " + (ret.CustomerName ?? "customer") + " — invoice " + invoiceNumber,
            amount = Dec.ToReal(amount),
            now,
            notes = "Return " + ret.ReturnNumber + (string.IsNullOrEmpty(ret.Reason) ? string.Empty : " — " + ret.Reason),
            returnId,
            referenceType = book.ReferenceType,
            userId,
        });

        RowIdentity.For(session, "expenses", id);
        return id;
    }

    /// <summary>
    /// Removes and snapshots every refund expense linked to the return. When none is linked, falls
    /// back to matching the return's tag in the notes.
    /// </summary>
    public static IReadOnlyList<Dictionary<string, object>> Delete(DbSession session, ReturnBook book, long returnId, string returnNumber)
    {
        var ids = session.Query(
            "SELECT id FROM expenses WHERE reference_type = @referenceType AND reference_id = @returnId ORDER BY id",
            new { referenceType = book.ReferenceType, returnId });
        // Linked expenses take priority; the notes fallback runs only when no row carries this
        // return's reference.
        if (ids.Count > 0)
        {
            var snaps = Snapshots(session, ids);
            session.Execute(
                "DELETE FROM expenses WHERE reference_type = @referenceType AND reference_id = @returnId",
                new { referenceType = book.ReferenceType, returnId });
            return snaps;
        }

        // Expenses recorded before the link existed — notes are the only memory. Matched on the full
        // "Return SR-…" tag so one return's refund can never sweep another return's expense.
        var exact = "Return " + returnNumber;
        // Notes are either exactly "Return <number>" or that text followed by " — <reason>",
        // matching how Insert builds them, so a prefix such as SR-1 never matches SR-10.
        var pattern = exact + " — %";
        var legacyIds = session.Query(
            "SELECT id FROM expenses WHERE category = 'Sale Return Refund' AND (notes = @exact OR " + session.Dialect.Like("notes", "@pattern") + ") ORDER BY id",
            new { exact, pattern });
        // The snapshots are taken before the delete, so the caller gets the rows as they were.
        var legacySnaps = Snapshots(session, legacyIds);
        session.Execute("DELETE FROM expenses WHERE category = 'Sale Return Refund' AND (notes = @exact OR " + session.Dialect.Like("notes", "@pattern") + ")", new { exact, pattern });
        return legacySnaps;
    }

    /// <summary>
    /// Rows whose snapshot comes back null are dropped, so the list can be shorter than the ids
    /// found.
    /// </summary>
    private static List<Dictionary<string, object>> Snapshots(DbSession session, IReadOnlyList<DbRow> ids) =>
        ids.Select(r => RowPayload.Snapshot(session, "expenses", r.Long("id"))).OfType<Dictionary<string, object>>().ToList();
}
