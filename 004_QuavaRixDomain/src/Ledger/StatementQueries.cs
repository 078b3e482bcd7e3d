using QuavaRix.Core;
using QuavaRix.Data;

namespace QuavaRix.Domain.Ledger;

public sealed record SupplierSaleTotals(decimal Sold, decimal ReceivedFromThem, decimal StillDue, long SaleBills);
public sealed record ShopSaleTotals(decimal Business, decimal Paid, decimal Outstanding, long Bills);

/// <summary>
/// Parity port of Dart's per-row aggregations in the statement screens.
/// Each "GROUP BY supplier_id / shop_id" query replaces N per-row queries.
/// </summary>
public static class StatementQueries
{
    /// <summary>
    /// Parity: <c>getTotalSalesForCustomer</c>, <c>getTotalPaidForCustomer</c>,
    /// <c>getTotalAdvanceForCustomer</c>, <c>getCustomerBalance</c> — four aggregates over
    /// completed sales; paid counts every payment mode except <c>Advance</c>.
    /// </summary>
    public static CustomerSaleTotals CustomerSaleTotals(DbSession session, long customerId)
    {
        // Paid and from-advance split paid_amount on payment_mode, and a NULL mode counts as paid,
        // since "!=" alone would drop NULL rows from both sums.
        DbRow row = session.QuerySingleOrDefault(
            "SELECT\r\n  COALESCE(SUM(total),       0) AS sales,\r\n  COALESCE(SUM(CASE WHEN payment_mode IS NULL\r\n                      OR payment_mode != 'Advance'\r\n                    THEN paid_amount ELSE 0 END), 0) AS paid,\r\n  COALESCE(SUM(CASE WHEN payment_mode = 'Advance'\r\n                    THEN paid_amount ELSE 0 END), 0) AS from_advance,\r\n  COALESCE(SUM(balance),     0) AS balance\r\nFROM sales\r\nWHERE customer_id = @customerId AND status = 'Completed'",
            new { customerId });
        // COALESCE makes every column zero when the customer has no completed sales, so this
        // always yields a record rather than null.
        return new CustomerSaleTotals(
            row.Dec("sales"),
            row.Dec("paid"),
            row.Dec("from_advance"),
            row.Dec("balance"));
    }

    /// <summary>
    /// Parity: <c>_twoWayTotalsFor(linkedSupplierId)</c> — the purchase side of a
    /// two-way link. <c>null</c> when the customer has no linked supplier.
    /// </summary>
    public static TwoWayTotals? CustomerTwoWayTotals(DbSession session, long customerId)
    {
        DbRow? row = session.QuerySingleOrDefault(
            "SELECT linked_supplier_id FROM customers WHERE id = @customerId",
            new { customerId });
        // A customer row that is missing and one whose linked_supplier_id is NULL both give null,
        // so callers cannot tell the two apart.
        return row?.NullableLong("linked_supplier_id") is { } supplierId
            ? LinkedPurchases(session, supplierId)
            : null;
    }

    /// <summary>Parity: <c>_twoWayTotalsFor(linkedSupplierId)</c> — the purchase side of a shop link.</summary>
    public static TwoWayTotals? ShopPurchaseTotals(DbSession session, long shopId)
    {
        DbRow? row = session.QuerySingleOrDefault(
            "SELECT linked_supplier_id FROM shops WHERE id = @shopId",
            new { shopId });
        return row?.NullableLong("linked_supplier_id") is { } supplierId
            ? LinkedPurchases(session, supplierId)
            : null;
    }

    private static TwoWayTotals? LinkedPurchases(DbSession session, long supplierId)
    {
        // Unlike SupplierPurchaseTotals, this filter is "status != 'Deleted'", so rows with a NULL
        // status are excluded here and the two totals can differ for the same supplier.
        DbRow row = session.QuerySingleOrDefault(
            "SELECT COALESCE(SUM(total), 0) AS business,\r\n       COALESCE(SUM(paid_amount), 0) AS paid,\r\n       COUNT(*) AS bills\r\nFROM purchases WHERE supplier_id = @supplierId AND status != 'Deleted'",
            new { supplierId });
        // The supplier id is carried in the result so the screen knows which linked account the
        // totals came from.
        return new TwoWayTotals(supplierId, row.Dec("business"), row.Dec("paid"), row.Long("bills"));
    }

    /// <summary>
    /// Parity: <c>_itemLabelsFor</c> — one pass building each sale's item-chip labels
    /// ("Product qty unit"); total-loose lines show kg instead of the bag qty + unit.
    /// </summary>
    public static IReadOnlyDictionary<long, IReadOnlyList<string>> ItemsForSales(
        DbSession session, IEnumerable<long> saleIds)
    {
        // Duplicates are removed before the IN list is built; an empty list returns early, so an
        // empty IN clause is never sent.
        List<long> distinct = saleIds.Distinct().ToList();
        var result = new Dictionary<long, IReadOnlyList<string>>();
        if (distinct.Count == 0)
        {
            return result;
        }
        var grouped = new Dictionary<long, List<string>>();
        foreach (DbRow row in session.Query(
                     "SELECT sale_id, product_name, quantity, unit_type, loose_kg_per_bag FROM sale_items WHERE sale_id IN @ids ORDER BY id",
                     new { ids = distinct }))
        {
            // Items with a NULL sale_id are skipped, as are items with a blank product name, so a
            // sale may be absent from the result.
            if (row.NullableLong("sale_id") is not { } id)
            {
                continue;
            }
            string name = DartText.Trim(row.Text("product_name"));
            if (name.Length == 0)
            {
                continue;
            }
            decimal qty = row.Dec("quantity");
            decimal? looseKg = row.NullableDec("loose_kg_per_bag");
            // Only a positive loose_kg_per_bag turns a line into a loose line; zero, negative or
            // NULL keep the bag quantity and unit. For example, 3 bags at 25 kg show "75 Kg".
            bool total = looseKg is > 0m;
            decimal shown = total ? qty * looseKg!.Value : qty;
            string unit = total ? "Kg" : DartText.Trim(row.Text("unit_type"));
            List<string> chips = grouped.GetValueOrDefault(id) ?? [];
            // When the unit is blank, the space before it is dropped as well, so the label ends at
            // the quantity.
            chips.Add($"{name} {LegacyFormatters.Qty(shown)}{(unit.Length == 0 ? string.Empty : $" {unit}")}");
            grouped[id] = chips;
        }
        // Lists are copied into the read-only result type; each list keeps ORDER BY id order, so
        // chips appear in entry order.
        foreach (KeyValuePair<long, List<string>> entry in grouped)
        {
            result[entry.Key] = entry.Value;
        }
        return result;
    }

    /// <summary>
    /// Parity: <c>SupplierDao.getPurchaseTotals</c> — grand totals over a supplier's
    /// non-deleted consignments (the Dart <c>purchases</c> table is the purchase-document
    /// table; <c>balance</c> is its "Payable" column).
    /// </summary>
    public static PurchaseTotals SupplierPurchaseTotals(DbSession session, long supplierId)
    {
        // A NULL status counts as not deleted here, so all aggregates over purchases in this file
        // use the same filter except LinkedPurchases.
        DbRow row = session.QuerySingleOrDefault(
            "SELECT\r\n  COALESCE(SUM(total),       0) AS business,\r\n  COALESCE(SUM(paid_amount), 0) AS paid,\r\n  COALESCE(SUM(balance),     0) AS payable,\r\n  COUNT(*)                      AS consignments\r\nFROM purchases\r\nWHERE supplier_id = @supplierId AND (status IS NULL OR status <> 'Deleted')",
            new { supplierId });
        return new PurchaseTotals(row.Dec("business"), row.Dec("paid"), row.Dec("payable"), row.Long("consignments"));
    }

    /// <summary>
    /// Parity: <c>SupplierDao.getPurchaseTotalsMap</c> — grand totals for every supplier
    /// with at least one non-deleted consignment.
    /// </summary>
    public static IReadOnlyDictionary<long, PurchaseTotals> AllPurchaseTotals(DbSession session) =>
        session.Query(
            "SELECT\r\n  supplier_id                   AS sid,\r\n  COALESCE(SUM(total),       0) AS business,\r\n  COALESCE(SUM(paid_amount), 0) AS paid,\r\n  COALESCE(SUM(balance),     0) AS payable,\r\n  COUNT(*)                      AS consignments\r\nFROM purchases\r\nWHERE status IS NULL OR status <> 'Deleted'\r\nGROUP BY supplier_id")
            .ToDictionary(
                r => r.Long("sid"),
                r => new PurchaseTotals(r.Dec("business"), r.Dec("paid"), r.Dec("payable"), r.Long("consignments")));

    /// <summary>
    /// Parity: <c>_SupplierStatementScreenState._reload</c>'s wholesale-bill aggregate —
    /// the supplier's own wholesale bills. Returns null when the <c>wholesale_sales</c>
    /// table is absent or when no bill matches.
    /// </summary>
    public static SupplierSaleTotals? SupplierSaleTotals(DbSession session, long supplierId)
    {
        // Databases without the wholesale_sales table give null instead of a query error.
        if (!session.TableExists("wholesale_sales"))
        {
            return null;
        }
        // shop_id holds the supplier id here; party_type 'supplier' marks which party kind the id
        // refers to.
        DbRow row = session.QuerySingleOrDefault(
            "SELECT COALESCE(SUM(total), 0)       AS business,\r\n       COALESCE(SUM(paid_amount), 0) AS received,\r\n       COALESCE(SUM(balance), 0)     AS outstanding,\r\n       COUNT(*)                      AS bills\r\nFROM wholesale_sales\r\nWHERE shop_id = @supplierId AND party_type = 'supplier' AND status != 'Deleted'",
            new { supplierId });
        long bills = row.Long("bills");
        // A zero bill count is turned into null, so callers show nothing instead of a row of
        // zeros; ShopSaleTotals keeps the zero record.
        return bills == 0
            ? null
            : new SupplierSaleTotals(row.Dec("business"), row.Dec("received"), row.Dec("outstanding"), bills);
    }

    // ── Shop settlement page queries ────────────────────────────────────────

    /// <summary>
    /// Parity: <c>_ShopStatementScreenState._SaleTotals.computed</c> — one aggregate
    /// over the shop's non-deleted wholesale bills (paid = received; nothing is
    /// returned-adjusted and there is no from-advance / cash-on-hand split).
    /// </summary>
    public static ShopSaleTotals ShopSaleTotals(DbSession session, long shopId)
    {
        // The same table and columns as the supplier query, filtered to party_type 'shop'.
        DbRow row = session.QuerySingleOrDefault(
            "SELECT COALESCE(SUM(total), 0)       AS business,\r\n       COALESCE(SUM(paid_amount), 0) AS paid,\r\n       COALESCE(SUM(balance), 0)     AS outstanding,\r\n       COUNT(*)                      AS bills\r\nFROM wholesale_sales\r\nWHERE shop_id = @shopId AND party_type = 'shop' AND status != 'Deleted'",
            new { shopId });
        return new ShopSaleTotals(row.Dec("business"), row.Dec("paid"), row.Dec("outstanding"), row.Long("bills"));
    }

    /// <summary>
    /// Parity: <c>_ShopStatementScreenState._itemLabelsFor</c> — one pass joining
    /// <c>purchase_items</c> to <c>products</c> over every consignment, each line rendered
    /// "name  stock @ rate". The host may inject its own stock formatter via
    /// <paramref name="stockLabel"/>.
    /// </summary>
    public static IReadOnlyDictionary<long, IReadOnlyList<string>> ItemsForPurchases(
        DbSession session, IEnumerable<long> purchaseIds, StockLabel? stockLabel = null)
    {
        // When the host passes no formatter, StockText.Stock is used.
        StockLabel label = stockLabel ?? ((q, unit, pack, bag)
            => QuavaRix.Domain.Stock.StockText.Stock(q, unit, pack, bag));
        List<long> distinct = purchaseIds.Distinct().ToList();
        var result = new Dictionary<long, IReadOnlyList<string>>();
        if (distinct.Count == 0)
        {
            return result;
        }
        var grouped = new Dictionary<long, List<string>>();
        foreach (DbRow row in session.Query(
                     "SELECT pi.purchase_id   AS purchase_id,\r\n       pi.quantity      AS quantity,\r\n       pi.unit_type     AS unit_type,\r\n       pi.pack_size     AS pack_size,\r\n       pi.purchase_price AS rate,\r\n       p.name           AS product_name,\r\n       p.bag_weight_kg  AS bag_weight_kg\r\nFROM purchase_items pi\r\nLEFT JOIN products p ON p.id = pi.product_id\r\nWHERE pi.purchase_id IN @ids\r\nORDER BY pi.id",
                     new { ids = distinct }))
        {
            if (row.NullableLong("purchase_id") is not { } pid)
            {
                continue;
            }
            // LEFT JOIN keeps items whose product row is gone; their NULL name falls back to
            // "Item" below.
            string name = DartText.Trim(row.Text("product_name"));
            decimal rate = row.Dec("rate");
            string stock = label(
                row.Dec("quantity"),
                DartText.Trim(row.Text("unit_type")),
                row.Text("pack_size"),
                row.NullableDec("bag_weight_kg"));
            List<string> lines = grouped.GetValueOrDefault(pid) ?? [];
            // Two spaces separate the parts, and the "@ rate" part is shown only when the rate is
            // positive.
            lines.Add(
                (name.Length == 0 ? "Item" : name) +
                "  " + stock +
                (rate > 0m ? "  @ " + LegacyFormatters.Currency(rate, "Rs.") : string.Empty));
            grouped[pid] = lines;
        }
        foreach (KeyValuePair<long, List<string>> entry in grouped)
        {
            result[entry.Key] = entry.Value;
        }
        return result;
    }
}
