using QuavaRix.Domain.Access;
using QuavaRix.Domain.Returns;

namespace QuavaRix.Domain.OpenReturns;

/// <summary>
/// The two tills an open return answers to. An unknown book name is read as retail.
///
/// <para> Everything these two differ in is in this one value: the table, which column
/// is the party, what a row is spent as, the prefix a number gets, the word on the screen,
/// and which right gates it. </para>
/// </summary>
public sealed class OpenReturnBook
{
    /// <summary>
    /// The eighteen strings and flags must pair up per book; swapping two of the same type compiles
    /// but queries the wrong table or column.
    /// </summary>
    private OpenReturnBook(string name, string table, string partyIdColumn, string partyNameColumn,
        string partyTable, string partyTableName, string partyEntity, string ledgerType,
        string movementType, string referenceType, string numberPrefix, string partyWord,
        ReturnEntryPoint entryPoint, string billsTable, string billItemsTable, string billItemParent,
        string billPartyColumn, bool walkIns)
    {
        Name = name;
        Table = table;
        PartyIdColumn = partyIdColumn;
        PartyNameColumn = partyNameColumn;
        PartyTable = partyTable;
        PartyTableName = partyTableName;
        PartyEntity = partyEntity;
        LedgerType = ledgerType;
        MovementType = movementType;
        ReferenceType = referenceType;
        NumberPrefix = numberPrefix;
        PartyWord = partyWord;
        EntryPoint = entryPoint;
        BillsTable = billsTable;
        BillItemsTable = billItemsTable;
        BillItemParent = billItemParent;
        BillPartyColumn = billPartyColumn;
        AllowsWalkIn = walkIns;
    }

    public string Name { get; }

    /// <summary>
    /// Interpolated into SQL by its users, so it must stay one of the fixed names below.
    /// </summary>
    public string Table { get; }

    /// <summary>Which id the row carries: the customer, or the shop.</summary>
    public string PartyIdColumn { get; }

    /// <summary>Which name the row carries: the customer's, or the shop's.</summary>
    public string PartyNameColumn { get; }

    /// <summary>The table the party id points at, and the column of the party's name there.</summary>
    public string PartyTable { get; }

    /// <summary>
    /// The name column in PartyTable: "name" for customers, "shop_name" for shops.
    /// </summary>
    public string PartyTableName { get; }

    /// <summary>What that table's entity is called: "customer" or "shop".</summary>
    public string PartyEntity { get; }

    /// <summary>What the ledger calls the returning party's rows.</summary>
    public string LedgerType { get; }

    /// <summary>
    /// What a stock movement is spent as: "Sale Return" on the retail till, "Wholesale
    /// Return" on the other.
    /// </summary>
    public string MovementType { get; }

    /// <summary>
    /// Tags the movement with the return it came from: "open_return" or "wholesale_open_return".
    /// </summary>
    public string ReferenceType { get; }

    /// <summary>SRN or WRN, the prefix of each till's return numbers.</summary>
    public string NumberPrefix { get; }

    /// <summary>
    /// Customer or Shop, for the field and the messages - the word for the till.
    /// </summary>
    public string PartyWord { get; }

    /// <summary>
    /// The place each till makes a return from: a retail one from the sale history, a
    /// wholesale one from the wholesale bills.
    /// </summary>
    public ReturnEntryPoint EntryPoint { get; }

    /// <summary>
    /// The right its entry point needs.
    /// </summary>
    public AppAction Route => ReturnService.RouteFor(EntryPoint);

    /// <summary>The table a return made from there reads its lines off.</summary>
    public string BillsTable { get; }

    /// <summary>
    /// The item table of those bills, joined to them through BillItemParent.
    /// </summary>
    public string BillItemsTable { get; }

    /// <summary>The bill item's own reference to its bill.</summary>
    public string BillItemParent { get; }

    /// <summary>The column of the bill that holds the party.</summary>
    public string BillPartyColumn { get; }

    /// <summary>
    /// Only retail allows a return with no party; a wholesale one needs a shop.
    /// </summary>
    public bool AllowsWalkIn { get; }

    /// <summary>
    /// Reference comparison is enough, as only the two static instances exist.
    /// </summary>
    public bool IsWholesale => this == Wholesale;

    /// <summary>Back from a stored <see cref="Name"/> - an unknown one is the retail one.</summary>
    public static OpenReturnBook Named(string name)
        => string.Equals(name, Wholesale.Name, StringComparison.OrdinalIgnoreCase) ? Wholesale : Retail;

    /// <summary>
    /// The retail ledger and movement words match, both "Sale Return"; the number prefix SRN tells
    /// these returns apart from wholesale WRN ones.
    /// </summary>
    public static readonly OpenReturnBook Retail = new(
        name: "retail", table: "v2_open_returns",
        partyIdColumn: "customer_id", partyNameColumn: "customer_name",
        partyTable: "customers", partyTableName: "name", partyEntity: "customer",
        ledgerType: "Sale Return", movementType: "Sale Return", referenceType: "open_return",
        numberPrefix: "SRN", partyWord: "Customer", entryPoint: ReturnEntryPoint.SaleHistory,
        billsTable: "sales", billItemsTable: "sale_items", billItemParent: "sale_id",
        billPartyColumn: "customer_id", walkIns: true);

    /// <summary>
    /// Declared after Retail, but Named reads Wholesale only at call time, so the field order does
    /// not matter.
    /// </summary>
    public static readonly OpenReturnBook Wholesale = new(
        name: "wholesale", table: "v2_wholesale_open_returns",
        partyIdColumn: "shop_id", partyNameColumn: "shop_name",
        partyTable: "shops", partyTableName: "shop_name", partyEntity: "shop",
        ledgerType: "Wholesale Return", movementType: "Wholesale Return",
        referenceType: "wholesale_open_return", numberPrefix: "WRN", partyWord: "Shop",
        entryPoint: ReturnEntryPoint.WholesaleBills,
        billsTable: "wholesale_sales", billItemsTable: "wholesale_sale_items",
        billItemParent: "wholesale_sale_id", billPartyColumn: "shop_id", walkIns: false);

    /// <summary>
    /// Gives the stored name, which Named reads back to the same instance.
    /// </summary>
    public override string ToString() => Name;
}
