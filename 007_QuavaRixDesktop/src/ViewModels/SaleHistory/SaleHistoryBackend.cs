using System;
using System.Collections.Generic;
using QuavaRix.Data;
using QuavaRix.Domain.Access;
using QuavaRix.Domain.Parties;
using QuavaRix.Domain.Returns;
using QuavaRix.Domain.Sales;
using QuavaRix.Domain.Settings;
using QuavaRix.Domain.Wholesale;
using QuavaRix.Desktop.Services;
using QuavaRix.Desktop.ViewModels.Sales;

namespace QuavaRix.Desktop.ViewModels.SaleHistory;

/// <summary>
/// Talks to the Sale History ledger - a list of bills over a date range, and one bill
/// closely.
/// </summary>
public sealed class SaleHistoryBackend(Func<QuavaRix.Data.AgroDatabase?> database)
{
    /// <summary>The screen's own words - there is no icon help here to expand on them.</summary>
    public const string NotOpenMessage =
        "The shop's data is not open yet, so the bills cannot be shown. Close QuavaRix and open it again.";

    /// <summary>Over an already-open database - for tests.</summary>
    public static SaleHistoryBackend Over(AgroDatabase database) => new(() => database);

    private Func<QuavaRix.Data.AgroDatabase?> _database = database;

    /// <summary>
    /// Every call except IsOpen goes through this, so once the database is closed they throw with
    /// the message the screen shows.
    /// </summary>
    private QuavaRix.Data.AgroDatabase Db => _database() ?? throw new InvalidOperationException(NotOpenMessage);

    // ---- state -----------------------------------------------------------------

    public bool IsOpen => _database() is not null;

    /// <summary>The shop's clock - the day filters default to today here, not to the machine's idea of it.</summary>
    public DateTime Now => Db.Clock.LocalNow;

    public ShopSettings Settings() => new SettingsRepository(Db).Load();

    // ---- list ------------------------------------------------------------------

    /// <summary>The bills themselves, for one range, newest first.</summary>
    public IReadOnlyList<Sale> History(DateTime from, DateTime to, string? saleType, string? query, SaleScope scope) =>
        new SaleRepository(Db).GetAll(from, to, saleType, string.IsNullOrWhiteSpace(query) ? null : query, scope);

    // ---- detail ------------------------------------------------------------------

    private SaleBook Book => new(Db, new WholesaleService(Db).CancelFromSaleHistory);

    /// <summary>A bill with its lines.</summary>
    public Sale? Bill(Sale row) => Book.GetById(row);

    /// <summary>
    /// Who settled this bill, and as what.
    /// </summary>
    public ReceiptBalances ReceiptBalances(Sale bill) => Book.ReceiptBalancesFor(bill);

    /// <summary>What has come back off this bill, for the closed-bill view.</summary>
    public BillReturns Returns(Sale bill) => BillReturns.For(Db, bill);

    /// <summary>
    /// Whether the Del control appears for this user at all. Sharing the panel rule with the
    /// till keeps the history's button and the till's single-bill panel from drifting apart.
    /// </summary>
    public static bool ShowsDelete(bool deleteSaleEnabled, SignedInUser? user, Sale row)
    {
        // Nobody signed in means no Del control, before any rule about the bill is looked at.
        if (user is null) return false;
        var (account, permissions) = DomainUser.From(user);
        return QuavaRix.Domain.Sales.SaleService.ShowsDelete(deleteSaleEnabled, account, permissions, row);
    }

    /// <summary>Deletes a bill on behalf of this user.</summary>
    public bool Delete(SignedInUser user, Sale row)
    {
        var (account, permissions) = DomainUser.From(user);
        // Permissions are worked out again here rather than taken from ShowsDelete, so a delete
        // goes through the book's own check.
        return Book.Delete(account, permissions, row);
    }
}
