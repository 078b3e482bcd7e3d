using QuavaRix.Core;

namespace QuavaRix.Domain.Parties;

/// <summary>The Parties page's filtering, indexes, and totals — pure functions.</summary>
public static class PartyLists
{
    /// <summary>The village chip value that shows every village.</summary>
    public const string AllVillages = "All";

    /// <summary>Name, father's name, phone and village, case-insensitive, with the village chip and the
    /// pending toggle on top.</summary>
    public static IReadOnlyList<Customer> FilterCustomers(
        IEnumerable<Customer> customers, string search, string village, bool pendingOnly)
    {
        // Phone is matched on the lowered query without lowering the phone itself, which is
        // harmless for digits.
        string q = search.ToLowerInvariant();
        return customers.Where(c =>
            (q.Length == 0 ||
             c.Name.ToLowerInvariant().Contains(q, StringComparison.Ordinal) ||
             (c.Phone?.Contains(q, StringComparison.Ordinal) ?? false) ||
             (c.Village?.ToLowerInvariant().Contains(q, StringComparison.Ordinal) ?? false) ||
             (c.FatherName?.ToLowerInvariant().Contains(q, StringComparison.Ordinal) ?? false))
            && (village == AllVillages || c.Village == village)
            && (!pendingOnly || c.Balance > 0m)).ToList();
    }

    /// <summary>The village chips from the rows themselves, blank ones left out, with the chip row's own
    /// reserved filter value ("All") put first.</summary>
    public static IReadOnlyList<string> VillageOptions(IEnumerable<Customer> customers)
    {
        // Null and blank villages both become empty and are then dropped; distinct is ordinal, so
        // villages differing only in case appear as separate chips.
        return [AllVillages, .. customers.Select(c => c.Village ?? string.Empty)
            .Distinct(StringComparer.Ordinal).Where(v => v.Length > 0)];
    }

    /// <summary>Outstanding across what's shown.</summary>
    public static decimal TotalBalance(IEnumerable<Customer> shown) => shown.Sum(c => c.Balance);

    /// <summary>Company, contact-person and phone matching, case-insensitive.</summary>
    public static IReadOnlyList<Supplier> FilterSuppliers(IEnumerable<Supplier> suppliers, string search)
    {
        string q = search.ToLowerInvariant();
        return suppliers.Where(s => q.Length == 0
            || s.CompanyName.ToLowerInvariant().Contains(q, StringComparison.Ordinal)
            || (s.ContactPerson?.ToLowerInvariant().Contains(q, StringComparison.Ordinal) ?? false)
            || (s.Phone?.Contains(q, StringComparison.Ordinal) ?? false)).ToList();
    }

    /// <summary>Shop name, case-insensitive.</summary>
    public static IReadOnlyList<Shop> FilterShops(IEnumerable<Shop> shops, string filter)
    {
        // Unlike the other filters, this one trims the query, so a search of spaces shows every
        // shop.
        string q = Core.DartText.Trim(filter).ToLowerInvariant();
        return q.Length == 0
            ? shops.ToList()
            : shops.Where(s => s.ShopName.ToLowerInvariant().Contains(q, StringComparison.Ordinal)).ToList();
    }
}
