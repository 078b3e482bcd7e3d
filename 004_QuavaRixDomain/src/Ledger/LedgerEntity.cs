using QuavaRix.Data;

namespace QuavaRix.Domain.Ledger;

/// <summary>
/// The khata's entity types and their party tables, so consumers never hand-type the strings.
/// </summary>
public static class LedgerEntity
{
    /// <summary>
    /// These exact strings are the values that TableFor matches, so changing one here means rows
    /// holding the old text will throw in TableFor.
    /// </summary>
    public const string Customer = "customer";
    public const string Supplier = "supplier";
    public const string Shop = "shop";

    /// <summary>
    /// The party table a row belongs to. An UNKNOWN value throws rather than defaulting to
    /// customers, so an unjoinable row is never matched against some other party's table.
    /// </summary>
    public static string TableFor(string entityType) => entityType switch
    {
        Customer => "customers",
        Supplier => "suppliers",
        Shop => "shops",
        _ => throw new ArgumentException("unknown ledger entity type: " + entityType, nameof(entityType)),
    };
}
