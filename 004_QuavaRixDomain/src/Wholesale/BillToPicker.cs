using QuavaRix.Domain.Parties;
using QuavaRix.Core;

namespace QuavaRix.Domain.Wholesale;

/// <summary>
/// Pure presentation contract for the Bill-to picker sheet: two tabs over the
/// same shops / suppliers sets, one trimmed-lowercase <c>contains</c> search,
/// the empty wording, and the badge label / tone per balance. The balances
/// themselves are untouched; nothing here writes.
/// </summary>
public static class BillToPicker
{
    public const string Title = "Bill to";

    public static readonly IReadOnlyList<string> Tabs = ["Shops", "Suppliers"];

    /// <summary>Search-box prompt for the active tab.</summary>
    public static string SearchHint(bool onSuppliers) =>
        onSuppliers
            ? "Search company, contact, phone or city…"
            : "Search shop, proprietor, phone or area…";

    /// <summary>Shops injected, filtered (trimmed lowercase <c>contains</c> over
    /// name / proprietor / phone / area), then mapped to shop parties.</summary>
    public static IReadOnlyList<WholesaleParty> Shops(IEnumerable<Shop> shops, string? search)
    {
        ArgumentNullException.ThrowIfNull(shops);
        // An empty or blank search leaves q empty, and every row then matches.
        var q = DartText.Trim(search).ToLowerInvariant();
        return shops
            .Where(s => q.Length == 0
                        || s.ShopName.ToLowerInvariant().Contains(q, StringComparison.Ordinal)
                        || (s.ProprietorName ?? "").ToLowerInvariant().Contains(q, StringComparison.Ordinal)
                        || (s.Phone ?? "").Contains(q, StringComparison.Ordinal)
                        || (s.Area ?? "").ToLowerInvariant().Contains(q, StringComparison.Ordinal))
            .Select(WholesaleParty.FromShop)
            .ToList();
    }

    /// <summary>Suppliers injected, filtered (company / contact / phone / city),
    /// then mapped.</summary>
    public static IReadOnlyList<WholesaleParty> Suppliers(IEnumerable<Supplier> suppliers, string? search)
    {
        ArgumentNullException.ThrowIfNull(suppliers);
        var q = DartText.Trim(search).ToLowerInvariant();
        return suppliers
            .Where(s => q.Length == 0
                        || s.CompanyName.ToLowerInvariant().Contains(q, StringComparison.Ordinal)
                        || (s.ContactPerson ?? "").ToLowerInvariant().Contains(q, StringComparison.Ordinal)
                        || (s.Phone ?? "").Contains(q, StringComparison.Ordinal)
                        || (s.City ?? "").ToLowerInvariant().Contains(q, StringComparison.Ordinal))
            .Select(WholesaleParty.FromSupplier)
            .ToList();
    }

    /// <summary>Empty-state copy: with no search the active tab names what is
    /// missing; with a search it is always the same line.</summary>
    public static string EmptyText(bool onSuppliers, string? search)
    {
        // Any non-blank search gets the one generic line, even on an empty tab, so the
        // tab-specific wording appears only when nothing is typed.
        if (!DartText.IsBlank(search))
            return "Nothing matches that search.";
        return onSuppliers ? "No suppliers yet." : "No shops yet. Add one from the wholesale screen.";
    }

    /// <summary>Row subtitle: address then phone, joined with "  ·  ", blanks
    /// dropped (empty when both are absent).</summary>
    public static string RowSubtitle(WholesaleParty party)
    {
        ArgumentNullException.ThrowIfNull(party);
        // If address is blank and phone is "0300", the result is just "0300" with no separator; if
        // both are blank, the result is an empty string.
        return string.Join("  ·  ",
            new[] { party.Address, party.Phone }
                .Where(p => !DartText.IsBlank(p))
                .Select(p => DartText.Trim(p!)));
    }

    /// <summary>Badge label: the canonical balance words.</summary>
    public static string RowLabel(WholesaleParty party)
    {
        ArgumentNullException.ThrowIfNull(party);
        return WholesaleTill.BalanceLabel(party.Balance, "Khata clear");
    }

    /// <summary>Row tone for the badge.</summary>
    public enum RowTone
    {
        Clear,
        Owes,
        Warning,
        Advance
    }

    /// <summary>|balance| &lt; 0.005 ⇒ Clear; &lt; 0 ⇒ Advance; high risk ⇒
    /// Warning; else Owes.</summary>
    public static RowTone LabelTone(WholesaleParty party)
    {
        ArgumentNullException.ThrowIfNull(party);
        // Balances within half a paisa of zero count as clear, so 0.004 and -0.004 both show Clear
        // rather than Owes or Advance.
        if (Math.Abs(party.Balance) < 0.005m)
            return RowTone.Clear;
        // A negative balance shows as Advance before the high-risk check, so a high-risk party in
        // credit never shows Warning.
        if (party.Balance < 0)
            return RowTone.Advance;
        return party.IsHighRisk ? RowTone.Warning : RowTone.Owes;
    }
}
