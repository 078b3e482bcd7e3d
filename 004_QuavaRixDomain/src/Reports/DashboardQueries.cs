using QuavaRix.Core;
using QuavaRix.Data;
using QuavaRix.Domain.Access;
using QuavaRix.Domain.Catalog;
using QuavaRix.Domain.Purchases;
using QuavaRix.Domain.Recovery;
using QuavaRix.Domain.Sales;
using QuavaRix.Domain.Settings;

namespace QuavaRix.Domain.Reports;

/// <summary>The dashboard's figures, gathered once.</summary>
public sealed record DashboardData(
    DailySaleStats DailyStats,
    IReadOnlyList<MonthTotal> MonthlySales,
    IReadOnlyList<TopSellingProduct> TopSelling,
    decimal StockValue,
    decimal TotalPayable,
    decimal TotalReceivable,
    IReadOnlyList<Product> LowStock,
    IReadOnlyList<Product> Expiring);

/// <summary>How many unlifted bookings are open, and the oldest.</summary>
public sealed record UnliftedBookings(int Bookings, decimal Quantity, int OldestDays);

/// <summary>The queries behind the home screen.</summary>
public sealed class DashboardQueries(AgroDatabase database)
{
    /// <summary>Everything the dashboard counts, using the shop's saved thresholds.</summary>
    public DashboardData Load()
    {
        // The no-argument overload reads the thresholds from the saved settings on every call, so
        // a change to them shows on the next load without a restart.
        var settings = new SettingsRepository(database).Load();
        return Load(settings.LowStockThreshold, settings.ExpiryAlertDays);
    }

    /// <summary>Load the dashboard figures against explicit thresholds.</summary>
    public DashboardData Load(int lowStockThreshold, int expiryAlertDays)
    {
        // One clock reading feeds both the day's stats and the year's months, so near midnight or
        // at New Year the two always agree on which day and year they cover.
        var now = database.Clock.LocalNow;
        var products = new ProductRepository(database);
        return new DashboardData(
            new SaleRepository(database).GetDailyStats(DateOnly.FromDateTime(now)),
            SalesQueries.MonthlySales(database, now.Year),
            products.GetTopSelling(8),
            products.GetTotalStockValue(),
            new PurchaseRepository(database).GetTotalSupplierPayable(),
            Receivables.Pending(database).Total,
            products.GetLowStock(lowStockThreshold),
            products.GetExpiring(expiryAlertDays));
    }

    /// <summary>The unlifted-booking figures, or <see langword="null"/> when bookings are turned off or none are open.</summary>
    public UnliftedBookings? Bookings()
    {
        var settings = new SettingsRepository(database).Load();
        if (!settings.BookingsEnabled)
        {
            // With bookings off, the table is never queried, so the tile stays hidden even if open
            // rows remain from before.
            return null;
        }
        var figures = database.Read(PendingBookings);
        // A count of zero also yields null, so the caller shows nothing rather than an empty tile.
        return figures.Bookings == 0 ? null : figures;
    }

    /// <summary>The unlifted bookings as of the database clock's current time.</summary>
    public static UnliftedBookings PendingBookings(DbSession session)
    {
        // The filter skips lines already fully lifted, so a booking counts only while some of its
        // quantity is still owed; the sum is coalesced to zero when no row matches.
        var row = session.QuerySingleOrDefault(
            """
            SELECT COUNT(DISTINCT b.id) AS n,
                   COALESCE(SUM(bi.quantity - bi.lifted_quantity), 0) AS qty,
                   MIN(b.booking_date) AS oldest
            FROM bookings b
            JOIN booking_items bi ON bi.booking_id = b.id
            WHERE b.status = 'Open' AND bi.quantity > bi.lifted_quantity
            """);
        var oldest = LegacyDates.TryParse(row.Text("oldest"));
        var now = session.Database.Clock.LocalNow;
        // Whole days between the oldest booking date and now; a booking made at 09:00 three days
        // ago reads 3 after 09:00 today and 2 before. An unparseable or absent date gives 0.
        var days = oldest.HasValue ? (now - oldest.Value).Days : 0;
        return new UnliftedBookings(row.Int("n"), row.Dec("qty"), days);
    }

    /// <summary>How many promises fall due.</summary>
    public PromiseCounts TodayPromises()
    {
        // Overdue promises are settled first, so the counts read next reflect their new state.
        new RecoveryService(database).SettleOverdue();
        return database.Read(RecoveryPromiseRepository.TodayCounts);
    }
}

/// <summary>Sales figures for the dashboard charts.</summary>
public static class SalesQueries
{
    /// <summary>The monthly totals for <paramref name="year"/>.</summary>
    public static IReadOnlyList<MonthTotal> MonthlySales(AgroDatabase database, int year)
        => new SaleRepository(database).GetMonthlySales(year).Select(m => new MonthTotal(m.Month, m.Total)).ToList();
}
