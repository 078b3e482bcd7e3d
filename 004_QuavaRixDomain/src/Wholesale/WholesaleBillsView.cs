using QuavaRix.Core;
using QuavaRix.Domain.Sales;

namespace QuavaRix.Domain.Wholesale;

/// <summary>
/// The wholesale bills list: its texts, the search filter and each row's subtitle.
/// </summary>
public static class WholesaleBillsView
{
    public const string SearchHint = "Search by invoice number or shop…";
    public const string NoBills = "No wholesale bills yet.";
    public const string NothingMatches = "Nothing matches.";
    public const string NoItemsToReturn = "This bill has no items to return.";
    public const string CancelExplanation = "The stock goes back into the exact batches it came from, and whatever the shop still owed on this bill is reversed. Both are recorded in the khata and the stock history.";

    /// <summary>Bills whose invoice number or shop name contains the search, case-insensitively.</summary>
    public static IReadOnlyList<Sale> Filter(IEnumerable<Sale> bills, string? search)
    {
        ArgumentNullException.ThrowIfNull(bills);
        // The search is trimmed and lower-cased once; a null or blank search returns every bill,
        // copied into a new list.
        string query = DartText.Trim(search).ToLowerInvariant();
        if (query.Length == 0)
        {
            return bills.ToList();
        }

        return bills
            .Where(b => b.InvoiceNumber.ToLowerInvariant().Contains(query, StringComparison.Ordinal)
                || (b.CustomerName ?? string.Empty).ToLowerInvariant().Contains(query, StringComparison.Ordinal))
            .ToList();
    }

    public static string EmptyText(string? search) => DartText.IsBlank(search) ? NoBills : NothingMatches;

    /// <summary>Sale type, item count, and what is still due when that is worth showing.</summary>
    public static IReadOnlyList<string> SubtitleParts(Sale bill)
    {
        ArgumentNullException.ThrowIfNull(bill);
        List<string> parts = [bill.SaleType, $"{bill.ItemCount} items"];
        // A balance of half a paisa or less is treated as settled, so rounding leftovers such as
        // 0.004 never show as due.
        if (bill.Balance > 0.005m)
        {
            parts.Add(LegacyFormatters.Currency(bill.Balance, "Rs.") + " due");
        }

        return parts;
    }

    public static string CancelTitle(Sale bill)
    {
        ArgumentNullException.ThrowIfNull(bill);
        return bill.InvoiceNumber + " — " + (bill.CustomerName ?? string.Empty);
    }
}
