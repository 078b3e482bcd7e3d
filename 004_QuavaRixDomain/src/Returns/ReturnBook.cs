namespace QuavaRix.Domain.Returns;

/// <summary>
/// The two return books. Retail and wholesale are two complete parallel books — its own return
/// tables, own stock orbit, own commission ledger — so a return has to know which book it is in
/// before it touches anything. The shapes are identical; the names are all that differs.
/// </summary>
public sealed class ReturnBook
{
    /// <summary>
    /// Argument order must match the constructor: name, returns, return items, bills, bill items,
    /// party table, party entity, movement type, reference type, number prefix, party word.
    /// </summary>
    public static readonly ReturnBook Retail = new(
        "retail",
        "sale_returns",
        "sale_return_items",
        "sales",
        "sale_items",
        "customers",
        "customer",
        "Sale Return",
        "sale_return",
        "SR",
        "Customer");

    public static readonly ReturnBook Wholesale = new(
        "wholesale",
        "wholesale_returns",
        "wholesale_return_items",
        "wholesale_sales",
        "wholesale_sale_items",
        "shops",
        "shop",
        "Wholesale Return",
        "wholesale_return",
        "WR",
        "Shop");

    private ReturnBook(
        string name,
        string returnsTable,
        string returnItemsTable,
        string billsTable,
        string billItemsTable,
        string partyTable,
        string partyEntityType,
        string movementType,
        string referenceType,
        string numberPrefix,
        string partyWord)
    {
        Name = name;
        ReturnsTable = returnsTable;
        ReturnItemsTable = returnItemsTable;
        BillsTable = billsTable;
        BillItemsTable = billItemsTable;
        PartyTable = partyTable;
        PartyEntityType = partyEntityType;
        MovementType = movementType;
        ReferenceType = referenceType;
        NumberPrefix = numberPrefix;
        PartyWord = partyWord;
    }

    public string Name { get; }

    public string ReturnsTable { get; }

    public string ReturnItemsTable { get; }

    public string BillsTable { get; }

    public string BillItemsTable { get; }

    public string PartyTable { get; }

    public string PartyEntityType { get; }

    public string MovementType { get; }

    public string ReferenceType { get; }

    public string NumberPrefix { get; }

    public string PartyWord { get; }

    /// <summary>
    /// This is a reference comparison, which holds because the constructor is private and only the
    /// two static instances exist.
    /// </summary>
    public bool IsWholesale => ReferenceEquals(this, Wholesale);

    /// <summary>
    /// Bills pick their book by this flag, so anything that is not wholesale falls into the retail
    /// book.
    /// </summary>
    public static ReturnBook For(bool isWholesale) => isWholesale ? Wholesale : Retail;

    public override string ToString() => Name;
}
