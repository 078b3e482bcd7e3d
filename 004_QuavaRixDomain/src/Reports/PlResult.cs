/*
 * Holds a profit-and-loss report's totals and derives net sales, net cost, profit and margins from
 * them on each read, with nothing cached. The decimal properties give exact amounts, while the
 * Double methods repeat the same chain in double through Core.Dec.ToReal for the Real margins.
 * Every margin yields zero when net sales are zero.
 */
using System.Collections.Generic;
using System.Linq;

namespace QuavaRix.Domain.Reports;

public sealed record PlExpense(string Category, decimal Amount);

public sealed record PlResult(
    decimal Sales,
    decimal SalesReturns,
    decimal CostOfGoods,
    decimal CostReturned,
    IReadOnlyList<PlExpense> Expenses,
    int SaleCount,
    int ReturnCount)
{
    /// <summary>
    /// Example: Sales 1000, SalesReturns 100, CostOfGoods 600 and CostReturned 50 give NetSales
    /// 900, NetCost 550 and GrossProfit 350.
    /// </summary>
    public decimal NetSales   => Sales - SalesReturns;
    public decimal NetCost    => CostOfGoods - CostReturned;
    public decimal GrossProfit => NetSales - NetCost;
    /// <summary>
    /// Summed on each access, and an empty Expenses list gives 0.
    /// </summary>
    public decimal TotalExpenses => Expenses.Sum(e => e.Amount);
    public decimal NetProfit  => GrossProfit - TotalExpenses;

    /// <summary>
    /// With the numbers above, 350 / 900 * 100 gives about 38.89.
    /// </summary>
    public decimal GrossMarginPercent =>
        NetSales != 0 ? GrossProfit / NetSales * 100m : 0m;

    public decimal NetMarginPercent =>
        NetSales != 0 ? NetProfit / NetSales * 100m : 0m;

    /// <summary>Margen bruto en porcentaje como double.</summary>
    public double GrossMarginReal => Margin(DoubleGross());

    /// <summary>Margen neto en porcentaje como double.</summary>
    public double NetMarginReal => Margin(DoubleGross() - DoubleExpenses());

    // ── Métodos de acceso a Double (SOLO en esta capa, para divisiones) ──────

    internal double DoubleNetSales()    => Core.Dec.ToReal(Sales) - Core.Dec.ToReal(SalesReturns);
    internal double DoubleNetCost()     => Core.Dec.ToReal(CostOfGoods) - Core.Dec.ToReal(CostReturned);
    internal double DoubleGross()       => DoubleNetSales() - DoubleNetCost();
    internal double DoubleExpenses()    => Expenses.Aggregate(0.0, (sum, e) => sum + Core.Dec.ToReal(e.Amount));
    internal double DoubleNetProfit()   => DoubleGross() - DoubleExpenses();

    /// <summary>
    /// Both Real margins use this, and it returns 0.0 only when net sales convert to exactly zero.
    /// </summary>
    private double Margin(double profit)
    {
        var ns = DoubleNetSales();
        return ns == 0.0 ? 0.0 : (profit / ns) * 100.0;
    }
}

/// <summary>
/// Profit is stored as given and is not computed from Revenue and Cost.
/// </summary>
public sealed record PlProductRow(string Name, decimal Qty, decimal Revenue, decimal Cost, decimal Profit);

public sealed record CostCoverage(int Missing, int Total);
