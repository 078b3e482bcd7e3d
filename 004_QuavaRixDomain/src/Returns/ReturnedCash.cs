namespace QuavaRix.Domain.Returns;

using QuavaRix.Data;

/// <summary>
/// SQL fragments for the cash a bill actually kept once goods were returned against it: cash
/// sale-return refunds and cash balance adjustments are combined with the bill's recorded paid amount.
/// </summary>
public static class ReturnedCash
{
    /// <summary>The SQL for a bill's cash returns: the sum of cash sale-return refunds, less cash balance adjustments when that table exists. Zero on a bill that has neither.</summary>
    public static string Of(DbSession session, ReturnBook book, string bill)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(book);

        // The bill alias is spliced into the SQL text, so it must be a table alias from the
        // calling query and never user input.
        var refunds = $"COALESCE((SELECT SUM(rc.total) FROM {book.ReturnsTable} rc WHERE rc.sale_id = {bill}.id AND rc.refund_mode = '{RefundModes.Cash}'), 0)";
        // Databases without the adjustments table get refunds only, so the returned SQL stays
        // valid there.
        if (!session.TableExists("v2_bill_adjustments"))
        {
            return refunds;
        }

        // The book name keeps retail and wholesale bills with the same id apart. Adjustments are
        // negated, so each cash adjustment reduces the total.
        var adjustments = $"COALESCE((SELECT -SUM(ad.amount) FROM v2_bill_adjustments ad WHERE ad.book = '{book.Name}' AND ad.bill_id = {bill}.id AND ad.mode = '{RefundModes.Cash}'), 0)";
        return refunds + " + " + adjustments;
    }

    /// <summary>
    /// The bill's recorded paid amount combined with the cash-return figure from <see cref="Of"/>.
    /// </summary>
    public static string PaidOnItsDay(DbSession session, ReturnBook book, string bill) =>
        $"({bill}.paid_amount + {Of(session, book, bill)})";
}
