using QuavaRix.Core;
using static QuavaRix.Core.Dec;

namespace QuavaRix.Domain.Reports;

/// <summary>
/// The profit and loss window, worked out as words and numbers.
/// </summary>
/// <remarks>
/// <para>
/// Margins go through <see cref="ReportText.Fixed"/>, and money through
/// <see cref="ReportText.Currency"/>.
/// </para>
/// <para>
/// The trading block and the expense lines are kept as separate lists. Expense
/// categories are shown in the order the report returns them, with their names
/// as entered.
/// </para>
/// </remarks>
public sealed record PlStatementView(
    bool IsEmpty,
    string PeriodLabel,
    IReadOnlyList<PlLine> Trading,
    string ExpensesTitle,
    string? NoExpensesText,
    IReadOnlyList<PlLine> ExpenseLines,
    bool IsLoss,
    string ResultLabel,
    string ResultMargin,
    string ResultAmount,
    string? CoverageWarning,
    string Disclaimer)
{
    /// <summary>Heads the statement when the period has no sales and no expenses.</summary>
    public const string EmptyTitle = "Nothing recorded in this period";

    /// <summary>Says what to do about an empty period.</summary>
    public const string EmptyHint = "Change the dates above to a period with sales in it.";

    /// <summary>
    /// Printed under every statement.
    /// </summary>
    public const string DisclaimerText = "This is a working statement for the shop, not an audited account. " +
                                         "It covers what was billed and spent in QuavaRix over the period above.";

    /// <summary>Builds every line of the statement from one run of the report.</summary>
    public static PlStatementView For(PlResult p, CostCoverage? coverage, DateTime from, DateTime to)
    {
        double sales = Dec.ToReal(p.Sales);
        double returns = Dec.ToReal(p.SalesReturns);
        double expenses = p.DoubleExpenses();
        // A period counts as empty only when there are no sales and no expenses. Returns alone, or
        // a nonzero expense total, keep the statement showing.
        bool nothing = p.SaleCount == 0 && expenses == 0;

        var trading = new List<PlLine>
        {
            PlLine.Row("Sales", sales, bold: false, detail: false, note: null),
        };
        // The returns and net sales rows appear only when there are returns. Without them, the
        // sales row stands as the net figure.
        if (returns > 0)
        {
            // Deductions are stored as negative amounts. Cost of goods, each expense and the
            // expense total are all negated in the same way, so they print as subtractions.
            trading.Add(PlLine.Row("Less: returns", -returns, bold: false, detail: true, note: null));
            trading.Add(PlLine.Rule);
            trading.Add(PlLine.Row("Net sales", p.DoubleNetSales(), bold: true, detail: false, note: null));
        }
        trading.Add(PlLine.Gap);
        trading.Add(PlLine.Row("Cost of goods sold", -p.DoubleNetCost(), bold: false, detail: false, note: null));
        trading.Add(PlLine.Rule);
        trading.Add(PlLine.Row("Gross profit", p.DoubleGross(), bold: true, detail: false,
            note: ReportText.Fixed(p.GrossMarginReal, 1) + "% of sales"));

        var expenseLines = new List<PlLine>();
        foreach (var expense in p.Expenses)
        {
            expenseLines.Add(PlLine.Row(expense.Category, -Dec.ToReal(expense.Amount), bold: false, detail: true, note: null));
        }
        // The rule and the total are added only when there is at least one category. An empty
        // period shows NoExpensesText instead.
        if (p.Expenses.Count > 0)
        {
            expenseLines.Add(PlLine.Rule);
            expenseLines.Add(PlLine.Row("Total expenses", -expenses, bold: true, detail: false, note: null));
        }

        double profit = p.DoubleNetProfit();
        // A profit of exactly zero counts as a profit, so it is labelled NET PROFIT.
        bool loss = profit < 0;
        return new PlStatementView(
            IsEmpty: nothing,
            PeriodLabel: ReportPeriods.ProfitLossLabel(from, to),
            Trading: trading,
            ExpensesTitle: "SHOP EXPENSES",
            NoExpensesText: p.Expenses.Count == 0 ? "No expenses recorded in this period." : null,
            ExpenseLines: expenseLines,
            IsLoss: loss,
            ResultLabel: loss ? "NET LOSS" : "NET PROFIT",
            ResultMargin: ReportText.Fixed(p.NetMarginReal, 1) + "% of sales",
            ResultAmount: ReportText.Currency(profit, "Rs."),
            CoverageWarning: coverage is { Missing: > 0 } ? CoverageText(coverage) : null,
            Disclaimer: DisclaimerText);
    }

    /// <summary>
    /// The caveat printed under a partly-priced statement. Said as counts of
    /// lines sold, because that is all the report measures.
    /// </summary>
    public static string CoverageText(CostCoverage c) =>
        $"{c.Missing} of {c.Total} sold lines have no purchase rate recorded, so their full sale value is counted as profit. " +
        "The real profit is lower than the figure above. Enter purchase rates on those products to correct it.";
}
