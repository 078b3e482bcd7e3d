using QuavaRix.Core;
using QuavaRix.Data;

namespace QuavaRix.Domain.Sales;

/// <summary>
/// One entry of the POS Park / Recall list.
/// </summary>
public sealed record ParkedSale(
    long Id, string? Label, long? CustomerId, string? CustomerName, string SaleType,
    long ItemCount, decimal Total, string CartJson, long? CreatedBy, string CreatedAt)
{
    /// <summary>The decoded cart inside <see cref="CartJson"/>.</summary>
    public ParkedCart Cart => ParkedCart.Parse(CartJson);

    /// <summary>Whether the stored cart can be read back on this version.</summary>
    public bool IsReadable
    {
        // A cart that throws while decoding counts as unreadable rather than failing the list, so
        // one bad entry cannot stop the others from showing.
        get
        {
            try
            {
                return Cart.IsReadable;
            }
            catch (DomainException)
            {
                return false;
            }
        }
    }

    /// <summary>How long this bill has been waiting, against <paramref name="now"/>.</summary>
    public TimeSpan Age(DateTime now)
    {
        // An unparseable or empty CreatedAt gives an age of zero, so the bill shows as "just now"
        // instead of failing.
        DateTime? parked = LegacyDates.TryParse(CreatedAt);
        return parked.HasValue ? now - parked.Value : TimeSpan.Zero;
    }

    /// <summary>
    /// Human age label - "just now", "5 min ago", "2 hr ago", "1 day ago".
    /// </summary>
    public string AgeLabel(DateTime now)
    {
        TimeSpan age = Age(now);
        if (age.TotalMinutes < 1) return "just now";
        // Each unit is truncated, not rounded: 59.9 minutes shows "59 min ago" and 90 minutes
        // shows "1 hr ago".
        if (age.TotalMinutes < 60) return $"{(long)age.TotalMinutes} min ago";
        if (age.TotalHours < 24) return $"{(long)age.TotalHours} hr ago";
        // Singular only at exactly one whole day, so 47 hours gives "1 day ago" and 48 hours gives
        // "2 days ago".
        long days = (long)age.TotalDays;
        return $"{days} day{(days == 1 ? string.Empty : "s")} ago";
    }

    /// <summary>What to call this bill in the list: its label, else the customer, else Walk-in.</summary>
    public string DisplayName
    {
        get
        {
            // A label of only whitespace counts as absent and falls through to the customer name.
            string label = DartText.Trim(Label);
            if (label.Length > 0)
            {
                return label;
            }

            string name = DartText.Trim(CustomerName);
            return name.Length > 0 ? name : "Walk-in";
        }
    }

    /// <summary>
    /// A missing sale type reads as "Credit", and a missing cart reads as "{}", which parses to the
    /// empty, unreadable cart.
    /// </summary>
    internal static ParkedSale FromRow(DbRow r) => new(
        Id: r.Long("id"),
        Label: r.Text("label"),
        CustomerId: r.NullableLong("customer_id"),
        CustomerName: r.Text("customer_name"),
        SaleType: r.Text("sale_type") ?? "Credit",
        ItemCount: r.Long("item_count"),
        Total: r.Dec("total"),
        CartJson: r.Text("cart_json") ?? "{}",
        CreatedBy: r.NullableLong("created_by"),
        CreatedAt: r.TextOrEmpty("created_at"));
}
