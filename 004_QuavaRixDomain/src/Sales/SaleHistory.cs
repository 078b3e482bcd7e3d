using QuavaRix.Domain.Wholesale;
using System;
using System.Collections.Generic;
using System.Linq;

namespace QuavaRix.Domain.Sales;

using QuavaRix.Data;
using QuavaRix.Domain.Access;

/// <summary>Totals over a page of filtered sales.</summary>
public sealed record HistorySummary(int Count, decimal Total, decimal Paid, decimal Balance);

/// <summary>
/// The POS sale history's date/type filtering, kept out of the widget. The retail and wholesale
/// books are SEPARATE collections — the caller lists one or the other; this only
/// narrows what it lists.
/// </summary>
public static class SaleHistoryFilters
{
    public const string Today = "Today";
    public const string Yesterday = "Yesterday";
    public const string Week = "Week";
    public const string Month = "Month";
    public const string All = "All";

    public static readonly IReadOnlyList<string> QuickChips =
        [Today, Yesterday, Week, Month, All];

    /// <summary>
    /// The quick chip's span, from the period's start through the last second of its end day.
    /// The week opens on Monday.
    /// </summary>
    public static (DateTime Start, DateTime End) Range(string chip, DateTime now)
    {
        // Every end bound is 23:59:59 of its day, so a sale stamped in the final second's fraction
        // falls outside the range.
        DateTime end = EndOf(now);
        return chip switch
        {
            Today => (now.Date, end),
            Yesterday => (now.Date.AddDays(-1), EndOf(now.AddDays(-1))),
            Week => (now.AddDays(-(DartWeekday(now) - 1)).Date, end),
            Month => (new DateTime(now.Year, now.Month, 1), end),
            All => (new DateTime(2020, 1, 1), end),
            _ => throw new ArgumentOutOfRangeException(nameof(chip), chip, "Unknown quick filter.")
        };
    }

    /// <summary>A single calendar day, both bounds inclusive (to its last minute).</summary>
    public static (DateTime Start, DateTime End) Day(DateOnly day) =>
        (day.ToDateTime(TimeOnly.MinValue), EndOf(day.ToDateTime(TimeOnly.MinValue)));

    /// <summary>
    /// Both days are inclusive; a start later than the end gives an empty span, not an error.
    /// </summary>
    public static (DateTime Start, DateTime End) Custom(DateOnly start, DateOnly end) =>
        (start.ToDateTime(TimeOnly.MinValue), EndOf(end.ToDateTime(TimeOnly.MinValue)));

    /// <summary>The book lane that actually applies — the retail lane while wholesale is off.</summary>
    public static SaleScope EffectiveScope(SaleScope chosen, bool wholesaleEnabled) =>
        wholesaleEnabled ? chosen : SaleScope.Retail;

    /// <summary>The type tabs offered, Wholesale only while the feature is on. Value null is All.</summary>
    public static IReadOnlyList<(string Label, string? Value)> TypeChips(bool wholesaleEnabled)
    {
        List<(string, string?)> tabs =
        [
            (All, null), ("Cash", "Cash"), ("Credit", "Credit"), ("Partial", "Partial")
        ];
        if (wholesaleEnabled)
        {
            tabs.Add(("Wholesale", "Wholesale"));
        }

        return tabs;
    }

    /// <summary>
    /// An empty page gives a count of zero and zero totals.
    /// </summary>
    public static HistorySummary Summarise(IReadOnlyCollection<Sale> sales)
    {
        ArgumentNullException.ThrowIfNull(sales);
        return new HistorySummary(sales.Count, sales.Sum(s => s.Total), sales.Sum(s => s.PaidAmount),
            sales.Sum(s => s.Balance));
    }

    private static DateTime EndOf(DateTime day) => new(day.Year, day.Month, day.Day, 23, 59, 59);

    /// <summary>
    /// DayOfWeek counts Sunday as 0; shifting by 6 mod 7 makes Monday 1 and Sunday 7, e.g. Sunday
    /// (0) gives 7 and Monday (1) gives 1.
    /// </summary>
    private static int DartWeekday(DateTime d) => ((int)d.DayOfWeek + 6) % 7 + 1; // Mon=1…Sun=7
}

/// <summary>
/// The sale history's DELETE, routed by the lane's own book — a retail bill through the retail
/// sale service, a wholesale bill voided through its book.
/// </summary>
public sealed class SaleBook(
    AgroDatabase database,
    Func<UserAccount, Permissions, long, bool>? cancelWholesale = null)
{
    /// <summary>The re-load a retail pick is built from.</summary>
    public Sale? GetById(Sale row)
    {
        ArgumentNullException.ThrowIfNull(row);
        // The lane flag on the picked row decides which repository reloads it, since the two books
        // keep separate ids.
        return database.Read(
            s => row.IsWholesale
                ? SaleRepository.GetWholesaleById(s, row.Id)
                : SaleRepository.GetById(s, row.Id));
    }

    /// <summary>The receipt's balances for a bill.</summary>
    public ReceiptBalances? ReceiptBalancesFor(Sale sale)
    {
        ArgumentNullException.ThrowIfNull(sale);
        return sale.IsWholesale
            ? database.Read(s => WholesaleSaleRepository.ReceiptBalancesFor(s, sale))
            : sale.CustomerId is { } party
                ? database.Read(s => SaleRepository.GetReceiptBalances(s, party, sale.Id))
                : null;
    }

    public bool Delete(UserAccount user, Permissions permissions, Sale row)
    {
        ArgumentNullException.ThrowIfNull(row);
        if (row.IsWholesale)
        {
            // Without a wholesale cancel delegate a wholesale delete throws rather than falling
            // through to the retail service.
            return cancelWholesale != null
                ? cancelWholesale(user, permissions, row.Id)
                : throw new NotSupportedException(
                    "Cancelling a wholesale bill is the Wholesale port's (WholesaleSaleRepository.deleteSale).");
        }

        return new SaleService(database).Delete(user, permissions, row.Id);
    }
}
