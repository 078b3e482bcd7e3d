using QuavaRix.Core;
using QuavaRix.Data;
using QuavaRix.Domain.Access;
using QuavaRix.Domain.Catalog;

namespace QuavaRix.Domain.Sales;

/// <summary>What a cart is parked with: its label, customer, sale type, lines, order discount, tax,
/// amount paid, payment mode and notes. Parking records a `cart_json` snapshot of these so the cart can
/// be rebuilt when the bill is resumed — <see cref="ParkedCart"/>.</summary>
public sealed record ParkRequest(
    string Label, long? CustomerId, string CustomerName, string SaleType,
    IReadOnlyList<ParkedLine> Lines, decimal Discount, decimal Tax, decimal PaidAmount, string PaymentMode, string Notes);

/// <summary>Lists, counts, saves and deletes parked bills. <c>Park</c> records the cart's lines,
/// customer, discount, tax, amount paid, payment mode and notes so the bill can be resumed later.</summary>
public sealed class ParkedSaleStore
{
    private readonly AgroDatabase db;
    public ParkedSaleStore(AgroDatabase database) { db = database; }

    /// <summary>Every parked bill, newest first then by id.</summary>
    public IReadOnlyList<ParkedSale> GetAll() =>
        db.Read(s => s.Query(@"SELECT * FROM parked_sales ORDER BY created_at DESC NULLS LAST, id")
            .Select(ParkedSale.FromRow).ToList());

    /// <summary>How many bills are parked.</summary>
    public long Count() =>
        db.Read(s => (long)(s.Scalar(@"SELECT COUNT(*) AS n FROM parked_sales") ?? 0L));

    /// <summary>One bill by id, off the same database handle the others share.</summary>
    public ParkedSale? GetById(long id) => db.Read(s => GetById(s, id));

    /// <summary>One bill by id, off a session the caller already holds, so a write can read its own
    /// snapshot back with the transaction open.</summary>
    public static ParkedSale? GetById(DbSession session, long id)
    {
        var row = session.QuerySingleOrDefault(@"SELECT * FROM parked_sales WHERE id = @id", new { id });
        return row is null ? null : ParkedSale.FromRow(row);
    }

    /// <summary>How many parked bills were opened earlier than the given number of days before now.</summary>
    public long CountOlderThan(int days)
    {
        return db.Read(s =>
        {
            // The cutoff is built from the local clock in the same text form as created_at, so the
            // string comparison in SQL orders correctly.
            var cutoff = LegacyDates.ToIso(db.Clock.LocalNow.AddDays(-days));
            return (long)(s.Scalar(@"SELECT COUNT(*) AS n FROM parked_sales WHERE created_at < @cutoff", new { cutoff }) ?? 0L);
        });
    }

    /// <summary>The bill total for a parked cart: each line's quantity — times its bag kg when the line
    /// is a loose bag — at its net unit price, summed, less the order discount and floored at zero, plus
    /// tax as a percentage. Missing quantities, prices and discounts count as zero.</summary>
    public static decimal TotalOf(IEnumerable<ParkedLine> lines, decimal discount, decimal tax)
    {
        decimal subtotal = 0m;
        foreach (var line in lines)
        {
            var quantity = line.Quantity ?? 0m;
            // A loose bag bills by weight, so quantity is scaled by its kg: 2 bags of 25 kg at a
            // net 40 per kg come to 2 * 25 * 40 = 2000. A bag kg of zero, negative or missing
            // bills per pack.
            var units = line.LooseKgPerBag is > 0m ? quantity * line.LooseKgPerBag.Value : quantity;
            subtotal += units * ((line.SalePrice ?? 0m) - (line.Discount ?? 0m));
        }
        // The discount comes off the summed lines before tax, and the floor stops a discount
        // larger than the lines from yielding a negative bill. Example: lines of 1000, discount
        // 100, tax 5 give (1000 - 100) * 1.05 = 945.
        return Math.Max(0m, subtotal - discount) * (1m + tax / 100m);
    }

    /// <summary>Park a cart under a label, only for a user allowed to sell (<c>AppAction.Sell</c>) — the
    /// park is a sale held back, so whoever can sell can park. Returns the new row's id.</summary>
    public long Park(UserAccount? user, Permissions permissions, ParkRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        // The permission check runs before the write opens, so a denied user never starts a
        // transaction.
        Require(user, permissions);
        return db.Write(s =>
        {
            var now = LegacyDates.ToIso(db.Clock.LocalNow);
            // A blank label is stored as null rather than as whitespace.
            var label = DartText.IsBlank(request.Label) ? (string?)null : DartText.Trim(request.Label);
            var json = ParkedCart.ToJson(request.Lines, request.Discount, request.Tax, request.PaidAmount,
                request.PaymentMode, request.Notes, now);
            var id = s.Insert(@"INSERT INTO parked_sales (label, customer_id, customer_name, sale_type, item_count, total, cart_json, created_by, created_at)
VALUES (@label, @CustomerId, @CustomerName, @SaleType, @itemCount, @total, @json, @createdBy, @now)",
                new
                {
                    label,
                    request.CustomerId,
                    request.CustomerName,
                    request.SaleType,
                    itemCount = (long)request.Lines.Count,
                    total = TotalOf(request.Lines, request.Discount, request.Tax).ToReal(),
                    json,
                    createdBy = (long?)user!.Id,
                    now,
                });
            // The snapshot is read back inside the same transaction, so the outbox event carries
            // the row as stored, including its uuid, which the insert itself does not return.
            var snap = Snapshot(s, id)!;
            // Appending in the same write means the peer event and the insert commit or roll back
            // together.
            Outbox.Append(s, "parked_sale.saved", "parked_sale", (string)snap["uuid"]!, new { row = snap });
            return id;
        });
    }

    /// <summary>Delete a parked bill, only for a user allowed to sell (<c>AppAction.Sell</c>); false if
    /// it was already gone. The <c>reason</c> tells the peers what became of the bill; the default is
    /// discarded.</summary>
    public bool Delete(UserAccount? user, Permissions permissions, long id, string reason = "discarded")
    {
        Require(user, permissions);
        return db.Write(s => Remove(s, id, reason));
    }

    /// <summary>Delete every parked bill, only for a user allowed to sell (<c>AppAction.Sell</c>). Returns
    /// how many were deleted.</summary>
    public int DeleteAll(UserAccount? user, Permissions permissions)
    {
        Require(user, permissions);
        return db.Write(s =>
            s.Query(@"SELECT id FROM parked_sales ORDER BY id").Select(r => r.Long("id"))
                .ToList()
                .Count(id => Remove(s, id, "cleared")));
    }

    /// <summary>Remove one parked bill — its snapshot is sent along so the peers learn what was removed,
    /// together with the reason.</summary>
    private static bool Remove(DbSession s, long id, string reason)
    {
        // A missing row returns false before anything is deleted or logged, so a bill already gone
        // yields no removal event.
        var snap = Snapshot(s, id);
        if (snap is null) return false;
        s.Execute(@"DELETE FROM parked_sales WHERE id = @id", new { id });
        Outbox.Append(s, "parked_sale.removed", "parked_sale", (string)snap["uuid"]!, new { row = snap, reason });
        return true;
    }

    private static Dictionary<string, object?>? Snapshot(DbSession s, long id) =>
        Stock.RowPayload.Snapshot(s, "parked_sales", id);

    private static void Require(UserAccount? user, Permissions permissions)
    {
        // A null permissions object throws rather than being treated as a denial.
        ArgumentNullException.ThrowIfNull(permissions);
        if (!permissions.Can(user, AppAction.Sell))
            throw new DomainException("permission_denied", Permissions.DenialReason(AppAction.Sell));
    }
}
