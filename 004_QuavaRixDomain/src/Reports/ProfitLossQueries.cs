/*
 * Builds the profit and loss figures for a date range from the sales, wholesale, return,
 * adjustment and expense tables. Every method turns its dates into inclusive bounds with
 * ReportPeriods.WholeDays and passes them as @start and @end. Line cost is found in two ways.
 * Lines taken from a single batch are costed inside SQL through the SoldCost fragments joined on
 * alias b. Lines taken from several batches are read back and costed in C# through SoldCost. Build
 * and Coverage add the BranchContext filter to their sales and linked-return queries.
 */
using QuavaRix.Core;
using QuavaRix.Data;
using QuavaRix.Data.Branches;

namespace QuavaRix.Domain.Reports;

/// <summary>
/// Profit and Loss for a period: retail and wholesale sales with their
/// header discounts and tax and bill adjustments, the returns against them,
/// the cost of what was sold and of what came back, and expenses by category.
/// </summary>
public static class ProfitLossQueries
{
    /// <summary>
    /// Net revenue is line totals, minus header discounts, plus header tax and bill adjustments.
    /// For example, retail lines of 1000 and wholesale lines of 500, with discount 50, tax 20 and
    /// adjustments of -10, give 1000 + 500 - 50 + 20 - 10 = 1460.
    /// </summary>
    public static PlResult Build(DbSession session, DateTime from, DateTime to)
    {
        // Every query below compares its date column inclusively against these bounds, using >=
        // start and <= end.
        var (start, end) = ReportPeriods.WholeDays(from, to);
        // Supplies the @start and @end parameter values to every query in this method.
        var window = new { start, end };
        // The branch filter is added as SQL text after the date and status conditions of the sales
        // and linked-return queries. The adjustment, open-return and expense tables below use
        // their own conditions.
        var scope = BranchContext.Of(session);

        // Line totals and the cost of lines drawn from a single batch; lines
        // drawn from several batches are costed separately.
        var sale = session.QuerySingleOrDefault($"""
            SELECT
              COALESCE(SUM(si.total), 0) AS revenue,
              COALESCE(SUM({SoldCost.SingleUnitSql("si", "b")} * si.quantity), 0) AS cost,
              COUNT(DISTINCT s.id) AS n
            FROM sales s
            JOIN sale_items si ON si.sale_id = s.id
            {SoldCost.Join("si", "b")}
            WHERE s.sale_date >= @start AND s.sale_date <= @end AND s.status != 'Deleted'{scope.Filter("s.id")}
            """, window);
        // Only lines matching MixedSql come back here, as tuples of allocation text, purchase
        // price and quantity. SumMixed turns them into one decimal, which is added to cost at the
        // return statement.
        var saleMixed = SoldCost.SumMixed(session, [.. session.Query($"""
            SELECT si.batch_allocations, si.purchase_price, si.quantity
            FROM sales s
            JOIN sale_items si ON si.sale_id = s.id
            WHERE s.sale_date >= @start AND s.sale_date <= @end AND s.status != 'Deleted'{scope.Filter("s.id")} AND {SoldCost.MixedSql("si")}
            """, window).Select(r => (
                Allocations: r.Text("batch_allocations"),
                Price: r.Dec("purchase_price"),
                Qty: r.Dec("quantity")))]);

        // Mirrors the retail query for wholesale tables. Its n is the number of distinct wholesale
        // sales that have at least one line in the period.
        var wholesale = session.QuerySingleOrDefault($"""
            SELECT
              COALESCE(SUM(wi.total), 0) AS revenue,
              COALESCE(SUM({SoldCost.SingleUnitSql("wi", "b")} * wi.quantity), 0) AS cost,
              COUNT(DISTINCT w.id) AS n
            FROM wholesale_sales w
            JOIN wholesale_sale_items wi ON wi.wholesale_sale_id = w.id
            {SoldCost.Join("wi", "b")}
            WHERE w.sale_date >= @start AND w.sale_date <= @end AND w.status != 'Deleted'{scope.Filter("w.id")}
            """, window);
        // Wholesale counterpart of the mixed-batch retail cost. It is added to the same cost
        // total.
        var wholesaleMixed = SoldCost.SumMixed(session, [.. session.Query($"""
            SELECT wi.batch_allocations, wi.purchase_price, wi.quantity
            FROM wholesale_sales w
            JOIN wholesale_sale_items wi ON wi.wholesale_sale_id = w.id
            WHERE w.sale_date >= @start AND w.sale_date <= @end AND w.status != 'Deleted'{scope.Filter("w.id")} AND {SoldCost.MixedSql("wi")}
            """, window).Select(r => (
                Allocations: r.Text("batch_allocations"),
                Price: r.Dec("purchase_price"),
                Qty: r.Dec("quantity")))]);

        // Each header discount and tax once per sale, and only for sales
        // that have lines.
        var saleHeaders = session.QuerySingleOrDefault($"""
            SELECT COALESCE(SUM(COALESCE(s.discount, 0)), 0) AS discount, COALESCE(SUM(COALESCE(s.tax, 0)), 0) AS tax
            FROM sales s
            WHERE s.sale_date >= @start AND s.sale_date <= @end AND s.status != 'Deleted'{scope.Filter("s.id")}
              AND EXISTS (SELECT 1 FROM sale_items si WHERE si.sale_id = s.id)
            """, window);
        // Headers are summed in their own query rather than in the line join. In the join, a sale
        // with three lines and a discount of 30 would count its discount three times, giving 90.
        var wholesaleHeaders = session.QuerySingleOrDefault($"""
            SELECT COALESCE(SUM(COALESCE(w.discount, 0)), 0) AS discount, COALESCE(SUM(COALESCE(w.tax, 0)), 0) AS tax
            FROM wholesale_sales w
            WHERE w.sale_date >= @start AND w.sale_date <= @end AND w.status != 'Deleted'{scope.Filter("w.id")}
              AND EXISTS (SELECT 1 FROM wholesale_sale_items wi WHERE wi.wholesale_sale_id = w.id)
            """, window);

        // Returns, dated by the day the customer brought the stock back, with
        // the cost of the stock that came back.
        var retailReturn = session.QuerySingleOrDefault($"""
            SELECT
              COALESCE(SUM(ri.total), 0) AS refunded,
              COALESCE(SUM({SoldCost.SingleUnitSql("si", "b")} * ri.quantity), 0) AS cost_back,
              COUNT(DISTINCT sr.id) AS n
            FROM sale_returns sr
            JOIN sale_return_items ri ON ri.sale_return_id = sr.id
            LEFT JOIN sale_items si ON si.id = ri.sale_item_id
            {SoldCost.Join("si", "b")}
            WHERE sr.return_date >= @start AND sr.return_date <= @end{scope.Filter("sr.id")}
            """, window);
        // The returned quantity comes from ri.quantity, while allocations and price come from the
        // original sale line. Because this is an inner join, a return item whose sale line is
        // missing adds no mixed cost. In the LEFT JOIN query above, its total still counts as
        // refunded.
        var retailReturnMixed = SoldCost.SumMixed(session, [.. session.Query($"""
            SELECT si.batch_allocations, si.purchase_price, ri.quantity
            FROM sale_returns sr
            JOIN sale_return_items ri ON ri.sale_return_id = sr.id
            JOIN sale_items si ON si.id = ri.sale_item_id
            WHERE sr.return_date >= @start AND sr.return_date <= @end{scope.Filter("sr.id")} AND {SoldCost.MixedSql("si")}
            """, window).Select(r => (
                Allocations: r.Text("batch_allocations"),
                Price: r.Dec("purchase_price"),
                Qty: r.Dec("quantity")))]);
        // wholesale_return_items links through columns named sale_return_id and sale_item_id, the
        // same names the retail return tables use.
        var wholesaleReturn = session.QuerySingleOrDefault($"""
            SELECT
              COALESCE(SUM(ri.total), 0) AS refunded,
              COALESCE(SUM({SoldCost.SingleUnitSql("wi", "b")} * ri.quantity), 0) AS cost_back,
              COUNT(DISTINCT wr.id) AS n
            FROM wholesale_returns wr
            JOIN wholesale_return_items ri ON ri.sale_return_id = wr.id
            LEFT JOIN wholesale_sale_items wi ON wi.id = ri.sale_item_id
            {SoldCost.Join("wi", "b")}
            WHERE wr.return_date >= @start AND wr.return_date <= @end{scope.Filter("wr.id")}
            """, window);
        // Same costing as the retail returns. It uses the returned quantity against the wholesale
        // line's allocations.
        var wholesaleReturnMixed = SoldCost.SumMixed(session, [.. session.Query($"""
            SELECT wi.batch_allocations, wi.purchase_price, ri.quantity
            FROM wholesale_returns wr
            JOIN wholesale_return_items ri ON ri.sale_return_id = wr.id
            JOIN wholesale_sale_items wi ON wi.id = ri.sale_item_id
            WHERE wr.return_date >= @start AND wr.return_date <= @end{scope.Filter("wr.id")} AND {SoldCost.MixedSql("wi")}
            """, window).Select(r => (
                Allocations: r.Text("batch_allocations"),
                Price: r.Dec("purchase_price"),
                Qty: r.Dec("quantity")))]);

        // Bill adjustments, where their table exists.
        var adjustments = session.TableExists("v2_bill_adjustments")
            ? Dec.FromDbOrZero(session.Scalar("""
                SELECT COALESCE(SUM(amount), 0) FROM v2_bill_adjustments
                WHERE adjustment_date >= @start AND adjustment_date <= @end
                """, window))
            : 0m;

        // Open returns: not tied to a sold line.
        var openRetail = session.TableExists("v2_open_returns")
            ? session.QuerySingleOrDefault("""
                SELECT COALESCE(SUM(total), 0) AS refunded, COALESCE(SUM(cost_returned), 0) AS cost_back, COUNT(*) AS n
                FROM v2_open_returns
                WHERE return_date >= @start AND return_date <= @end
                """, window)
            : null;
        // Each open-return query yields null when its table is absent. The sums below then treat
        // that side as zero. The cost of these returns comes from the stored cost_returned column,
        // not from batch costing.
        var openWholesale = session.TableExists("v2_wholesale_open_returns")
            ? session.QuerySingleOrDefault("""
                SELECT COALESCE(SUM(total), 0) AS refunded, COALESCE(SUM(cost_returned), 0) AS cost_back, COUNT(*) AS n
                FROM v2_wholesale_open_returns
                WHERE return_date >= @start AND return_date <= @end
                """, window)
            : null;

        // Open retail refunds of 200 with no wholesale open-return table give 200 + 0 = 200. This
        // is then added to the linked refunds in the result.
        decimal returned = (openRetail?.Dec("refunded") ?? 0) + (openWholesale?.Dec("refunded") ?? 0);
        decimal returnCost = (openRetail?.Dec("cost_back") ?? 0) + (openWholesale?.Dec("cost_back") ?? 0);
        // Open returns are counted one per row with COUNT(*). Linked returns are counted by
        // distinct return id.
        int returns = (openRetail?.Int("n") ?? 0) + (openWholesale?.Int("n") ?? 0);

        // Expenses by category, leaving out the refunds that the returns and
        // adjustments above already count.
        var expenseRows = session.Query($"""
            SELECT category, COALESCE(SUM(amount), 0) AS total
            FROM expenses
            WHERE expense_date >= @start AND expense_date <= @end{scope.Filter("id")}
              AND category != 'Sale Return Refund' AND category != 'Bill Adjustment Refund'
            GROUP BY category
            ORDER BY total DESC NULLS LAST, category DESC NULLS LAST
            """, window);

        // Rows arrive largest total first. A null category is renamed Other, so it can meet an
        // existing Other row. For example, Other at 300 and a null category at 100 merge into one
        // Other of 400. It keeps the place of whichever came first, so the list can fall out of
        // strict descending order.
        var expenses = new List<PlExpense>();
        foreach (var row in expenseRows)
        {
            var key = row.Text("category") ?? "Other";
            // This is a linear search over the categories gathered so far. It is how the only
            // possible duplicate, the renamed null category, is found.
            var index = expenses.FindIndex(e => e.Category == key);
            if (index >= 0) expenses[index] = new PlExpense(key, expenses[index].Amount + row.Dec("total"));
            else expenses.Add(new PlExpense(key, row.Dec("total")));
        }

        // The arguments are, in order: net revenue, refunded amount, cost of sales, cost of stock
        // returned, expenses, sale count and return count. The sale count covers only sales with
        // lines, because of the inner join in the line queries.
        return new PlResult(
            sale.Dec("revenue") + wholesale.Dec("revenue")
                - saleHeaders.Dec("discount") - wholesaleHeaders.Dec("discount")
                + saleHeaders.Dec("tax") + wholesaleHeaders.Dec("tax") + adjustments,
            retailReturn.Dec("refunded") + wholesaleReturn.Dec("refunded") + returned,
            sale.Dec("cost") + wholesale.Dec("cost") + saleMixed + wholesaleMixed,
            retailReturn.Dec("cost_back") + wholesaleReturn.Dec("cost_back")
                + retailReturnMixed + wholesaleReturnMixed + returnCost,
            expenses,
            sale.Int("n") + wholesale.Int("n"),
            retailReturn.Int("n") + wholesaleReturn.Int("n") + returns);
    }

    /// <summary>
    /// Quantity, revenue, cost and profit per retail product for the period,
    /// the most profitable first.
    /// </summary>
    public static IReadOnlyList<PlProductRow> ByProduct(DbSession session, DateTime from, DateTime to, int limit = 25)
    {
        var (start, end) = ReportPeriods.WholeDays(from, to);
        var window = new { start, end };

        // Lines are grouped by product name, so products that share a name appear as one row. The
        // WHERE clause has no batch condition, so quantity and revenue here include mixed-batch
        // lines too. Only their cost is added from the mixed query.
        var sold = session.Query($"""
            SELECT
              si.product_name AS name,
              SUM(si.quantity) AS qty,
              SUM(si.total) AS revenue,
              SUM({SoldCost.SingleUnitSql("si", "b")} * si.quantity) AS cost
            FROM sales s
            JOIN sale_items si ON si.sale_id = s.id
            {SoldCost.Join("si", "b")}
            WHERE s.sale_date >= @start AND s.sale_date <= @end AND s.status != 'Deleted'
            GROUP BY si.product_name
            """, window).Select(r => (
                Name: r.Text("name"),
                Qty: r.Dec("qty"),
                Revenue: r.Dec("revenue"),
                Cost: r.Dec("cost"))).ToList();

        // Fetches the same lines as above, but only those matching MixedSql, each kept with its
        // product name so its cost can be added back to the right row.
        var mixed = session.Query($"""
            SELECT si.product_name AS name, si.batch_allocations, si.purchase_price, si.quantity
            FROM sales s
            JOIN sale_items si ON si.sale_id = s.id
            WHERE s.sale_date >= @start AND s.sale_date <= @end AND s.status != 'Deleted' AND {SoldCost.MixedSql("si")}
            """, window).Select(r => (
                Name: r.Text("name"),
                Allocations: r.Text("batch_allocations"),
                Price: r.Dec("purchase_price"),
                Qty: r.Dec("quantity"))).ToList();
        // Batch costs are loaded once for every allocation text. The result is passed to each
        // SoldCost.Mixed call below.
        var costs = SoldCost.BatchCosts(session, mixed.Select(m => m.Allocations));
        // Keys use ordinal comparison, and a null name becomes the empty string. This matches how
        // the row lookup at cost time maps names, so a nameless product's mixed cost reaches its
        // row.
        var extra = new Dictionary<string, decimal>(StringComparer.Ordinal);
        foreach (var m in mixed)
            extra[m.Name ?? string.Empty] = extra.GetValueOrDefault(m.Name ?? string.Empty) + SoldCost.Mixed(m.Allocations, m.Price, m.Qty, costs);

        // Sorted by profit descending, then by name descending, before limit is applied. With
        // equal profits of 100, Banana comes before Apple. With the default limit, only 25 rows
        // are returned.
        return [.. sold
            .Select(r =>
            {
                // The cost from single-batch lines in SQL is added to the mixed-batch cost
                // gathered for the same name. Profit is revenue minus this combined cost.
                var cost = r.Cost + extra.GetValueOrDefault(r.Name ?? string.Empty);
                return new PlProductRow(r.Name ?? string.Empty, r.Qty, r.Revenue, cost, r.Revenue - cost);
            })
            .OrderByDescending(r => r.Profit)
            .ThenByDescending(r => r.Name, StringComparer.Ordinal)
            .Take(limit)];
    }

    /// <summary>
    /// How much of the result rests on a purchase price the system does not
    /// actually have, so the statement can say so instead of implying the
    /// number is complete.
    /// </summary>
    public static CostCoverage Coverage(DbSession session, DateTime from, DateTime to)
    {
        var (start, end) = ReportPeriods.WholeDays(from, to);
        var window = new { start, end };
        // The filter text is built once and added to both queries, so the total and the mixed list
        // cover the same set of sales.
        var scope = BranchContext.Of(session).Filter("s.id");

        // Retail lines costed from a single batch whose unit cost is missing.
        var row = session.QuerySingleOrDefault($"""
            SELECT
              COUNT(*) AS total,
              SUM(CASE WHEN {SoldCost.SingleSql("si")} AND COALESCE({SoldCost.UnitSql("si", "b")}, 0) <= 0 THEN 1 ELSE 0 END) AS missing
            FROM sales s
            JOIN sale_items si ON si.sale_id = s.id
            {SoldCost.Join("si", "b")}
            WHERE s.sale_date >= @start AND s.sale_date <= @end AND s.status != 'Deleted'{scope}
            """, window);

        // Lines drawn from several batches count as missing when their unit
        // cost comes to nothing.
        var mixed = session.Query($"""
            SELECT si.batch_allocations, si.purchase_price
            FROM sales s
            JOIN sale_items si ON si.sale_id = s.id
            WHERE s.sale_date >= @start AND s.sale_date <= @end AND s.status != 'Deleted'{scope} AND {SoldCost.MixedSql("si")}
            """, window).Select(m => (
                Allocations: m.Text("batch_allocations"),
                Price: m.Dec("purchase_price"))).ToList();
        // Each mixed line is costed at quantity one, which gives its unit cost. A line whose
        // result is zero or less counts as missing. For example, two mixed lines, one with no
        // known batch cost, give mixedMissing = 1.
        var costs = SoldCost.BatchCosts(session, mixed.Select(m => m.Allocations));
        var mixedMissing = mixed.Count(m => SoldCost.Mixed(m.Allocations, m.Price, decimal.One, costs) <= 0);

        // The mixed missing lines are added to the single-batch ones, and both are measured
        // against the same total. If no row comes back, both counts fall back to zero.
        return new CostCoverage((row?.Int("missing") ?? 0) + mixedMissing, row?.Int("total") ?? 0);
    }
}
