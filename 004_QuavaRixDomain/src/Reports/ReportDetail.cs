/*
 * Gathers everything the reports screen shows for one date range. It calls the sales, product,
 * expense, recovery, profit-and-loss and receivables queries against one database and packs the
 * results into a single ReportsData record. The public Load and SalesForPdf check a permission
 * through Require before any read. PendingCustomers is public but has no check, and the internal
 * Load(range) performs no permission check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuavaRix.Core;
using QuavaRix.Data;
using QuavaRix.Domain.Access;
using QuavaRix.Domain.Catalog;
using QuavaRix.Domain.Expenses;
using QuavaRix.Domain.Parties;
using QuavaRix.Domain.Recovery;
using QuavaRix.Domain.Sales;

namespace QuavaRix.Domain.Reports;

/// <summary>Everything the reports screen renders for one period.</summary>
public sealed record ReportsData(
    ReportRange Range,
    DailySaleStats PeriodStats,
    IReadOnlyList<TopSellingProduct> TopProducts,
    IReadOnlyList<MonthTotal> Monthly,
    IReadOnlyList<CategoryTotal> ExpensesByCategory,
    IReadOnlyList<PendingCustomerRow> PendingCustomers,
    IReadOnlyList<RecoveredRow> Recovered,
    PlResult ProfitLoss,
    CostCoverage Coverage,
    decimal ShopsPending);

/// <summary>Loads the reports-screen data.</summary>
public sealed class ReportQueries(AgroDatabase database)
{
    /// <summary>The guarded entry point the shell uses.</summary>
    /// <exception cref="DomainException">The user lacks ViewReports.</exception>
    public ReportsData Load(UserAccount user, Permissions permissions, ReportRange range)
    {
        // Require runs before any query, so a denied user gets a DomainException and the database
        // is never read.
        Require(user, permissions, AppAction.ViewReports);
        return Load(range);
    }

    /// <summary>
    /// Unguarded overload, visible only inside the assembly, and it does no permission check of its
    /// own.
    /// </summary>
    internal ReportsData Load(ReportRange range)
    {
        // A null range throws here, before any query runs, rather than deep inside one of the
        // lambdas below.
        ArgumentNullException.ThrowIfNull(range);
        // Each field comes from its own separate read. Top products are capped at 10. Monthly
        // covers the whole calendar year of range.To, not just the range. ShopsPending ignores the
        // range entirely.
        return new ReportsData(
            Range: range,
            PeriodStats: database.Read(session => SaleRepository.GetRangeStats(session, range.From, range.To)),
            TopProducts: new ProductRepository(database).GetTopSelling(10, range.From, range.To),
            Monthly: SalesQueries.MonthlySales(database, range.To.Year),
            ExpensesByCategory: database.Read(session => ExpenseRepository.ProfitCategories(session, range.From, range.To)),
            PendingCustomers: PendingCustomers(),
            Recovered: RecoveryQueries.RecoveredBetween(database, range.From, range.To),
            ProfitLoss: database.Read(session => ProfitLossQueries.Build(session, range.From, range.To)),
            Coverage: database.Read(session => ProfitLossQueries.Coverage(session, range.From, range.To)),
            ShopsPending: Receivables.Pending(database).FromShops);
    }

    /// <summary>Period sales for the PDF export, guarded by ExportData.</summary>
    public IReadOnlyList<Sale> SalesForPdf(UserAccount user, Permissions permissions, ReportRange range)
    {
        Require(user, permissions, AppAction.ExportData);
        // Only retail-scope sales between range.From and range.To are returned, and range is not
        // null-checked here.
        return new SaleRepository(database).GetAll(range.From, range.To, null, null, SaleScope.Retail);
    }

    /// <summary>Who is owing; not permission-guarded.</summary>
    public IReadOnlyList<PendingCustomerRow> PendingCustomers() =>
        new CustomerRepository(database).GetPendingCustomers()
            .Select(customer => new PendingCustomerRow(customer.Id, customer.Name, customer.Village ?? string.Empty, customer.Balance)).ToList();

    /// <summary>Throws a DomainException when the user may not perform the action.</summary>
    internal static void Require(UserAccount user, Permissions permissions, AppAction action)
    {
        ArgumentNullException.ThrowIfNull(permissions);
        // Permissions.Can alone decides, and user is passed to it unchecked.
        if (!permissions.Can(user, action))
        {
            // The code is always "permission_denied", and the message is the action-specific
            // reason from DenialReason.
            throw new DomainException("permission_denied", Permissions.DenialReason(action));
        }
    }
}
