using QuavaRix.Domain.Catalog;
using QuavaRix.Domain.OpenReturns;
using QuavaRix.Domain.Parties;

namespace QuavaRix.Desktop.ViewModels.Returns;

/// <summary>The one thing this screen needs to know about where a parcel is
/// from: who lodged it, and how to put them on a sheet a few months from now.
/// A farmer and a shop both carry all of it, so the clerk sees them by name and
/// place instead of by which kind of party it happens to be in the books.</summary>
/// <param name="Id">The local id the note points at.</param>
public sealed record OpenReturnParty(long Id, string Name, string Place, string Phone, decimal Balance)
{
    /// <summary>
    /// A customer's village stands as the place, so farmers and shops read alike on the sheet.
    /// </summary>
    public static OpenReturnParty From(Customer customer)
    {
        ArgumentNullException.ThrowIfNull(customer);
        return new OpenReturnParty(customer.Id, customer.Name, customer.Village, customer.Phone, customer.Balance);
    }

    public static OpenReturnParty From(Shop shop)
    {
        ArgumentNullException.ThrowIfNull(shop);
        // A shop with no area on file is placed by its city instead.
        var place = string.IsNullOrWhiteSpace(shop.Area) ? shop.City : shop.Area;
        return new OpenReturnParty(shop.Id, shop.ShopName, place, shop.Phone, shop.Balance);
    }
}

/// <summary>
/// How the open-return screen reaches a customer, a shop, a catalog and the
/// register.
/// </summary>
/// <remarks>
/// <para>The customer and shop searches are given the screen's own question
/// rather than a page of results to filter afterwards.</para>
/// </remarks>
public sealed record OpenReturnCalls(
    Func<string, IReadOnlyList<OpenReturnParty>> Parties,
    Func<string, IReadOnlyList<Product>> Products,
    Func<long?, long, ReturnProduct?> Product,
    Func<long?, long, DefaultRate?> RateFor,
    Func<OpenReturnDraft, OpenReturn> Record,
    OpenReturnBook Book)
{
    /// <param name="customers">A page of matches for a search. Every customer
    /// comes onto the retail book.</param>
    public OpenReturnCalls(
        Func<string, IReadOnlyList<Customer>> customers,
        Func<string, IReadOnlyList<Product>> products,
        Func<long?, long, ReturnProduct?> product,
        Func<long?, long, DefaultRate?> rateFor,
        Func<OpenReturnDraft, OpenReturn> record) : this(
            query => customers(query).Select(OpenReturnParty.From).ToList(),
            products,
            product,
            rateFor,
            record,
            OpenReturnBook.Retail)
    {
    }
}
