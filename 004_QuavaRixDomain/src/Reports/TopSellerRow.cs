using QuavaRix.Core;
using QuavaRix.Domain.Catalog;

namespace QuavaRix.Domain.Reports;

/// <summary>One ranked item of the top-sellers list, ready for the grid.</summary>
public sealed record TopSellerRow(
    int    Rank,
    int    ColorIndex,
    long   ProductId,
    string Name,
    string Units,
    decimal Quantity,
    decimal Amount,
    string AmountText,
    double Progress)
{
    /// <summary>What the dashboard shows when nothing has been sold.</summary>
    public const string DashboardEmpty = "No sales data yet";

    /// <summary>What the reports screen shows when nothing has been sold.</summary>
    public const string ReportsEmpty = "No sales data available";

    /// <summary>
    /// Ranks the dashboard (bar colours cycle by rank).
    /// </summary>
    public static IReadOnlyList<TopSellerRow> ForDashboard(IReadOnlyList<TopSellingProduct> rows)
        => Build(rows, dashboard: true);

    /// <summary>Ranks the reports screen (colours cycle by position).</summary>
    public static IReadOnlyList<TopSellerRow> ForReports(IReadOnlyList<TopSellingProduct> rows)
        => Build(rows, dashboard: false);

    private static List<TopSellerRow> Build(
        IReadOnlyList<TopSellingProduct> rows,
        bool                             dashboard)
    {
        var result = new List<TopSellerRow>();
        // Empty input yields an empty list, so callers can show the empty-state text.
        if (rows.Count == 0) return result;

        // The first row is taken as the largest, so the input must already be sorted by amount
        // descending.
        var maxAmount = Dec.ToReal(rows[0].TotalAmount);
        for (var i = 0; i < rows.Count; i++)
        {
            var row    = rows[i];
            var amount = Dec.ToReal(row.TotalAmount);
            var rank   = i + 1;
            result.Add(new TopSellerRow(
                rank,
                ColorIndex: dashboard ? rank % 6 : i % 6,
                row.ProductId,
                row.ProductName,
                QuantityText(row),
                row.TotalQty,
                row.TotalAmount,
                ReportText.Currency(amount),
                maxAmount > 0 ? amount / maxAmount : 0));
        }

        return result;
    }

    /// <summary>
    /// How much of a row was sold, in its own language: a full unit is that
    /// unit, loose stock is kilograms, and a broken bag keeps both apart.
    /// </summary>
    public static string QuantityText(TopSellingProduct row)
    {
        ArgumentNullException.ThrowIfNull(row);
        // Full units and loose kilograms go into one tally so they print apart, as "2 Bags + 3.5
        // Kg".
        return new UnitTally()
            .Add(Dec.ToReal(row.FullQty), row.UnitType)
            .AddKg(Dec.ToReal(row.LooseKg))
            .Text;
    }
}
