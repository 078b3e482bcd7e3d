/*
 * Tests of a day's money, each run on a fresh temporary shop. Expenses are recorded and grouped by
 * category. A settlement where the customer pays the supplier directly lowers both balances by the
 * same amount. The day book's expected cash and closing variance are traced with numbers. The same
 * movements are then checked in the daily register and in the transactions list, where a
 * customer's opening balance counts as a khata move rather than money.
 */
using QuavaRix.Data;
using QuavaRix.Domain.Access;
using QuavaRix.Domain.DailyRegister;
using QuavaRix.Domain.DayBook;
using QuavaRix.Domain.Expenses;
using QuavaRix.Domain.Parties;
using QuavaRix.Domain.Recovery;
using QuavaRix.Domain.Settings;
using QuavaRix.Domain.Settlements;
using QuavaRix.Tests.Data;

namespace QuavaRix.Tests.Domain;

/// <summary>A day's money: expenses, a party settlement, the day book, the daily register and the
/// transactions list, as their pages and KhataBackend call the Domain.</summary>
public sealed class MoneyDayTests
{
    private static readonly UserAccount Admin = SellingTests.Admin;

    [Fact]
    public void Expenses_are_recorded_and_listed_by_head()
    {
        using var shop = TestShop.Create();
        AgroDatabase db = shop.Open();
        var expenses = new ExpenseService(db);
        // Fuel appears twice (500 and 300) so that grouping by category can be checked.
        foreach (var (head, amount) in new[] { (ExpenseCategories.Fuel, 500m), (ExpenseCategories.Salary, 10000m), (ExpenseCategories.Fuel, 300m) })
        {
            expenses.Record(Admin, Permissions.BuiltIn, new ExpenseInput(head, head + " paid", amount, "Cash", db.Clock.LocalNow), ExpenseEntryPoint.PageAdd);
        }

        var repo = new ExpenseRepository(db);
        ExpenseSummary summary = ExpenseSummary.Of(repo.ScreenList());
        // 500 + 10000 + 300 = 10800.
        Assert.Equal(10800m, summary.Total);
        // The two Fuel rows merge into 800, and the categories are compared as an ordered
        // sequence: Fuel, then Salary.
        Assert.Equal([(ExpenseCategories.Fuel, 800m), (ExpenseCategories.Salary, 10000m)],
            summary.Categories.Select(c => (c.Category, c.Total)));
        Assert.Equal(2, repo.GetAll(category: ExpenseCategories.Fuel).Count);
    }

    [Fact]
    public void A_customer_paying_a_supplier_directly_brings_both_khatas_down()
    {
        using var shop = TestShop.Create();
        AgroDatabase db = shop.Open();
        var actor = new PartyActor(Admin, Permissions.BuiltIn);
        long customerId = new CustomerRepository(db).Insert(actor, new CustomerForm("Ali Raza", OpeningBalance: 5000m), CustomerEntryPoint.PartiesScreen);
        long supplierId = new SupplierRepository(db).Insert(actor, new SupplierForm("Fauji Fertilizer", OpeningBalance: 8000m));
        // Settlements are switched on through their setting key first; the next line checks that
        // the screen then reports itself enabled.
        new SettingsRepository(db).SetAll(new Dictionary<string, string> { [PartySettlementRepository.EnabledKey] = "true" }, Admin.Id);

        Assert.True(new PartySettlementService(db).ScreenEnabled());
        new PartySettlementService(db).Record(Admin, Permissions.BuiltIn,
            new SettlementInput(customerId, supplierId, 3000m, db.Clock.LocalNow, "TRX-1", "Bank Transfer"));

        // One 3000 settlement takes the customer from 5000 to 2000 and the supplier from 8000 to
        // 5000.
        Assert.Equal(2000m, new CustomerRepository(db).GetById(customerId)!.Balance);
        Assert.Equal(5000m, new SupplierRepository(db).GetById(supplierId)!.Balance);
        Assert.Equal(3000m, new PartySettlementRepository(db).TotalSettled());
        Assert.Single(new PartySettlementRepository(db).GetAll());
    }

    [Fact]
    public void The_day_is_opened_counted_and_closed_and_its_money_shows_in_the_register_and_transactions()
    {
        using var shop = TestShop.Create();
        AgroDatabase db = shop.Open();
        DateOnly today = db.Clock.Today;
        long customerId = new CustomerRepository(db).Insert(new PartyActor(Admin, Permissions.BuiltIn),
            new CustomerForm("Ali Raza", OpeningBalance: 5000m), CustomerEntryPoint.PartiesScreen);
        var book = new DayBookService(db);

        // Trace for the expected cash: 2000 opening cash + 1000 collected in cash − 300 paid in
        // cash for fuel = 2700.
        book.AddOpeningCash(Admin, Permissions.BuiltIn, today, 2000m);
        new RecoveryService(db).Collect(Admin, Permissions.BuiltIn,
            new CollectInput(customerId, 1000m, "", "Cash", null, false, 5000m, null), RecoveryEntryPoint.Khata);
        new ExpenseService(db).Record(Admin, Permissions.BuiltIn,
            new ExpenseInput(ExpenseCategories.Fuel, "Diesel", 300m, "Cash", db.Clock.LocalNow), ExpenseEntryPoint.PageAdd);

        DayBookDay before = book.Picture(Admin, Permissions.BuiltIn, today).Book;
        Assert.Equal(2700m, before.ExpectedCash);
        // The till is counted at 2650, so the variance is 2650 − 2700 = −50: a shortfall shows as
        // a negative number.
        DayBookDay closed = book.CloseDay(Admin, Permissions.BuiltIn, today, 2650m, "Short by fifty");
        Assert.True(closed.IsClosed);
        Assert.Equal(-50m, closed.Variance);

        RegisterDay register = new DailyRegisterService(db).Load(Admin, Permissions.BuiltIn, today, today);
        // Math.Abs strips the sign the entries may carry. Only the 1000 collection counts as
        // received; the opening cash is not in this list.
        Assert.Equal([1000m], register.Received.Select(e => Math.Abs(e.Amount)));
        Assert.Equal([300m], register.PaidOut.Select(e => Math.Abs(e.Amount)));
        // The transactions list covers the same day, from today to today.
        IReadOnlyList<MoneyTransaction> moves = new MoneyTransactionsService(db).Load(Admin, Permissions.BuiltIn, today, today);
        // The customer's opening balance is a khata move, not money.
        Assert.Equal([(MoneyDirection.In, 1000m), (MoneyDirection.Out, 300m), (MoneyDirection.Khata, 5000m)],
            moves.Select(m => (m.Direction, Math.Abs(m.Entry.Amount))).OrderBy(m => m.Direction));
    }
}
