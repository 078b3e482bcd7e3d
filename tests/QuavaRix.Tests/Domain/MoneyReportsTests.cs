/*
 * A single test, run on a fresh temporary shop, puts one cash sale and one expense on the books
 * and reads them back through the dashboard, the profit and loss and the daily sales register. The
 * figures trace as 3 bags × 150 = 450 in sales and 3 × 120 = 360 in cost of goods. Take off the 50
 * expense and the net profit is 40.
 */
using QuavaRix.Data;
using QuavaRix.Domain.Access;
using QuavaRix.Domain.Expenses;
using QuavaRix.Domain.Reports;
using QuavaRix.Tests.Data;

namespace QuavaRix.Tests.Domain;

/// <summary>The dashboard, the profit and loss and an inspector's register over one day of sales
/// and expenses, as DashboardViewModel, ReportsViewModel and InspectorViewModel read them.</summary>
public sealed class MoneyReportsTests
{
    private static readonly UserAccount Admin = SellingTests.Admin;

    [Fact]
    public void A_day_of_sales_and_expenses_shows_on_the_dashboard_the_profit_and_loss_and_the_daily_sales_register()
    {
        using var shop = TestShop.Create();
        AgroDatabase db = shop.Open();
        // Urea is created at 150 to sell and 120 to buy, so 3 bags make 450 in sales and 360 in
        // cost.
        MoneyShopTests.TillSale(db, MoneyShopTests.Urea(db), 3m);
        new ExpenseService(db).Record(Admin, Permissions.BuiltIn,
            new ExpenseInput(ExpenseCategories.Electricity, "Bill", 50m, "Cash", db.Clock.LocalNow), ExpenseEntryPoint.PageAdd);

        var queries = new DashboardQueries(db);
        DashboardData dashboard = queries.Load();
        Assert.Equal(450m, dashboard.DailyStats.TotalSales);
        DashboardView view = DashboardView.For(dashboard, db.Clock.LocalNow, false, a => Permissions.BuiltIn.Can(Admin, a),
            queries.Bookings()!, queries.TodayPromises());
        Assert.Equal("Today's Sales", view.Row1[0].Title);
        // The card's value is formatted text, so the check only looks for "450" inside it.
        Assert.Contains("450", view.Row1[0].Value);

        ReportRange today = ReportPeriods.Preset(ReportPeriods.Today, db.Clock.LocalNow)!;
        PlResult pl = new ReportQueries(db).Load(Admin, Permissions.BuiltIn, today).ProfitLoss;
        Assert.Equal(450m, pl.Sales);
        Assert.Equal(360m, pl.CostOfGoods);
        Assert.Equal(50m, pl.TotalExpenses);
        // 450 sales − 360 cost − 50 expenses = 40.
        Assert.Equal(40m, pl.NetProfit);

        // Three nulls in the filter leave the register unfiltered.
        RegisterDocument register = new InspectionReports(db).DailySalesReport(Admin, Permissions.BuiltIn, today, new RegisterFilter(null, null, null));
        Assert.NotEmpty(register.Sections);
        Assert.Contains(register.Summary, b => b.Value.Contains("450"));
    }
}
