using QuavaRix.Core;

namespace QuavaRix.Domain.Parties.Delete;

/// <summary>
/// The party kinds a name/balance refusal reads, and the table each of them lives in.
/// </summary>
public static class PartyKinds
{
    public const string Customer = "customer";

    public const string Shop = "shop";

    public const string Supplier = "supplier";

    /// <summary>
    /// The party table a kind lives in.
    /// </summary>
    public static string TableOf(string kind) => kind switch
    {
        Customer => "customers",
        Shop => "shops",
        Supplier => "suppliers",
        _ => throw new ArgumentException($"unknown party kind: {kind}", nameof(kind)),
    };

    /// <summary>The column a refusal names the party by — shops name theirs differently.</summary>
    public static string NameColumnOf(string kind) => kind switch
    {
        Customer => "name",
        Shop => "shop_name",
        _ => "company_name",
    };

    /// <summary>The kind as a sentence names it; anything unknown reads as a customer.</summary>
    public static string Label(string kind) => kind switch
    {
        Shop => Shop,
        Supplier => Supplier,
        _ => Customer,
    };
}
