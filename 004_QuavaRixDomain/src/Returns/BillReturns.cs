/*
 * Gathers everything returned against one bill. It reads the bill's return rows from the table its
 * return book names, along with the last matching ledger balance for each, and labels how each
 * return was settled. It pairs them with the quantity returned per sale item, and BillLineReturn
 * turns that into net quantity and amount for each line.
 */
using QuavaRix.Core;
using QuavaRix.Data;
using QuavaRix.Domain.Parchoon;
using QuavaRix.Domain.Sales;

namespace QuavaRix.Domain.Returns;

public sealed record BillReturnEntry(
    long Id, string ReturnNumber, string ReturnDate, decimal Total,
    string RefundMode, string Settled)
{
    public DateTime? ReturnDateValue => LegacyDates.TryParse(ReturnDate);
}

public sealed record BillLineReturn(SaleItem Item, decimal ReturnedQuantity)
{
    /// <summary>
    /// Clamped at zero, so returning more than was sold shows nothing left instead of a negative
    /// quantity.
    /// </summary>
    public decimal NetQuantity => Math.Max(Item.Quantity - ReturnedQuantity, 0m);

    public decimal SoldDisplay => Item.DisplayQuantity;

    public decimal ReturnedDisplay =>
        Math.Round(LooseLine.DisplayQuantity(ReturnedQuantity, Item.LooseKgPerBag), 3, MidpointRounding.AwayFromZero);

    public decimal NetDisplay =>
        Math.Round(LooseLine.DisplayQuantity(NetQuantity, Item.LooseKgPerBag), 3, MidpointRounding.AwayFromZero);

    public bool HasReturn => ReturnedQuantity > 0;

    /// <summary>
    /// Pro-rates the line total by what is kept: Total 300 over Quantity 3 with 1 returned gives
    /// 300 × 2 / 3 = 200.00. The Quantity &gt; 0 guard avoids dividing by zero, and a line with no
    /// return keeps its Total unrounded.
    /// </summary>
    public decimal NetAmount => HasReturn && Item.Quantity > 0
        ? Math.Round(Item.Total * NetQuantity / Item.Quantity, 2, MidpointRounding.AwayFromZero)
        : Item.Total;
}

/// <summary>Everything that has come back against one bill. A bill with no return
/// — nearly all of them — is <see cref="None"/>.</summary>
public sealed class BillReturns
{
    /// <summary>
    /// One shared empty instance, which For returns when a bill has no return rows.
    /// </summary>
    public static readonly BillReturns None = new([], new Dictionary<long, decimal>());

    public BillReturns(IReadOnlyList<BillReturnEntry> returns, IReadOnlyDictionary<long, decimal> returnedBySaleItem)
    {
        Returns = returns ?? throw new ArgumentNullException(nameof(returns));
        ReturnedBySaleItem = returnedBySaleItem ?? throw new ArgumentNullException(nameof(returnedBySaleItem));
    }

    public IReadOnlyList<BillReturnEntry> Returns { get; }

    public IReadOnlyDictionary<long, decimal> ReturnedBySaleItem { get; }

    public bool Any => Returns.Count > 0;

    /// <summary>
    /// NetTotal subtracts this sum of the return totals from the bill's total.
    /// </summary>
    public decimal Returned => Returns.Sum(r => r.Total);

    public decimal NetTotal(Sale sale)
    {
        ArgumentNullException.ThrowIfNull(sale);
        return sale.Total - Returned;
    }

    public BillLineReturn Line(SaleItem item)
    {
        ArgumentNullException.ThrowIfNull(item);
        return new BillLineReturn(
            item,
            ReturnedBySaleItem.TryGetValue(item.Id, out var returned) ? returned : 0m);
    }

    public IReadOnlyList<BillLineReturn> Lines(Sale sale)
    {
        ArgumentNullException.ThrowIfNull(sale);
        return sale.Items.Select(Line).ToList();
    }

    /// <summary>What came back and how it was settled. One query over the bill's own
    /// returns; the last ledger balance after each tells whether a refund not paid in
    /// cash cleared the khata or left an advance.</summary>
    public static BillReturns For(AgroDatabase database, Sale bill)
    {
        ArgumentNullException.ThrowIfNull(database);
        ArgumentNullException.ThrowIfNull(bill);

        // The wholesale flag picks the return book, which fixes the table and the ledger reference
        // kinds that the session overload queries.
        return database.Read(s => For(s, ReturnBook.For(bill.IsWholesale), bill.Id));
    }

    public static BillReturns For(DbSession session, ReturnBook book, long billId)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(book);

        // Only the table name is spliced into the SQL, and the rest are parameters. The subquery
        // takes the highest-id matching ledger row, so the latest balance wins. Rows come back by
        // date, then id.
        var rows = session.Query(
            $"""
            SELECT r.id, r.return_number, r.return_date, r.total, r.refund_mode,
                   (SELECT l.balance_after FROM ledgers l
                     WHERE l.reference_type = @referenceType AND l.reference_id = r.id
                       AND l.transaction_type = @movementType AND l.entity_type = @entityType
                     ORDER BY l.id DESC LIMIT 1) AS balance_after
            FROM {book.ReturnsTable} r
            WHERE r.sale_id = @billId
            ORDER BY r.return_date, r.id
            """,
            new
            {
                billId,
                referenceType = book.ReferenceType,
                movementType = book.MovementType,
                entityType = book.PartyEntityType,
            });

        if (rows.Count is 0) return None;

        var entries = rows.Select(r =>
        {
            var mode = RefundModes.FromDb(r.Text("refund_mode"));
            // Cash refunds stay Cash. For any other mode, a balance below -0.001 (for example -50)
            // means Advance, while 0 or a missing balance compares false and gives Khata.
            var settled = mode == RefundModes.Cash
                ? RefundModes.Cash
                : r.NullableDec("balance_after") < -0.001m
                    ? RefundModes.Advance
                    : RefundModes.Khata;

            return new BillReturnEntry(
                r.Long("id"),
                r.TextOrEmpty("return_number"),
                r.TextOrEmpty("return_date"),
                r.Dec("total"),
                mode,
                settled);
        }).ToList();

        // Per-item returned quantities are read in the same session as the return rows.
        return new BillReturns(entries, SaleReturnRepository.GetReturnedQtyBySaleItem(session, book, billId));
    }
}
