/*
 * Defines the key of each block a WhatsApp card can draw, and pairs each key with the label its
 * switch shows, in two ordered lists: one for bills and one for receipts. For picks the list by
 * card kind. "sale" and "wholesale" get the bill list, "receipt" and "shop_receipt" get the
 * receipt list, and any other kind gets an empty list. WhatsAppCardOptions stores the keys the
 * user switched off and matches them ordinally.
 */
namespace QuavaRix.Domain.WhatsApp;

/// <summary>
/// Which blocks a WhatsApp card can carry, with the label each one's switch shows.
/// </summary>
public static class WhatsAppCardFields
{
    /// <summary>
    /// Shop header blocks, shared by both lists.
    /// </summary>
    public const string ShopName = "shop_name";
    public const string Logo = "logo";
    public const string Tagline = "tagline";
    public const string Address = "address";
    public const string Phone = "phone";
    public const string DealerLicence = "dealer_licence";

    /// <summary>
    /// Bill identity and payment blocks. The receipt list keeps only Date, Time and PaidBy from
    /// this group.
    /// </summary>
    public const string Number = "number";
    public const string Date = "date";
    public const string Time = "time";
    public const string SaleType = "sale_type";
    public const string PaidBy = "paid_by";

    public const string CustomerName = "customer_name";
    public const string CustomerPhone = "customer_phone";
    public const string CustomerAddress = "customer_address";

    public const string Batch = "batch";
    public const string Rate = "rate";
    /// <summary>
    /// The stored key is "totals_row", not "totals", so a saved hidden set must hold that text.
    /// </summary>
    public const string Totals = "totals_row";
    public const string Subtotal = "subtotal";
    public const string Paid = "paid";

    /// <summary>
    /// Balance blocks. Only TotalBalance appears on a receipt.
    /// </summary>
    public const string BillBalance = "bill_balance";
    public const string PreviousBalance = "previous_balance";
    public const string TotalBalance = "total_balance";

    public const string Footer = "footer";

    /// <summary>
    /// The fields a card kind lists; none for an unknown kind.
    /// </summary>
    public static IReadOnlyList<(string Key, string Label)> For(string kind) => kind switch
    {
        "sale" or "wholesale" => Bill,
        "receipt" or "shop_receipt" => Receipt,
        _ => [],
    };

    /// <summary>
    /// Lists all 23 keys once each, in the order the switches appear.
    /// </summary>
    public static readonly IReadOnlyList<(string, string)> Bill =
    [
        (ShopName, "Shop name"), (Logo, "Logo"), (Tagline, "\"Agriculture point of sale\""),
        (Address, "Shop address"), (Phone, "Shop phone"), (DealerLicence, "Dealer licence no."),
        (Number, "Bill number"), (Date, "Date"), (Time, "Time"),
        (SaleType, "Cash / credit sale"), (PaidBy, "Paid by (method)"),
        (CustomerName, "Customer name"), (CustomerPhone, "Customer phone"), (CustomerAddress, "Customer address"),
        (Batch, "Batch numbers"), (Rate, "Rate column"), (Totals, "Totals row"),
        (Subtotal, "Subtotal"), (Paid, "Amount paid"),
        (BillBalance, "This bill's balance"), (PreviousBalance, "Previous balance"), (TotalBalance, "Total balance (udhaar)"),
        (Footer, "Footer note"),
    ];

    /// <summary>
    /// Thirteen entries. On a receipt, TotalBalance is relabelled "Balance left / advance".
    /// </summary>
    public static readonly IReadOnlyList<(string, string)> Receipt =
    [
        (ShopName, "Shop name"), (Logo, "Logo"), (Tagline, "\"Agriculture point of sale\""),
        (Address, "Shop address"), (Phone, "Shop phone"), (DealerLicence, "Dealer licence no."),
        (Date, "Date"), (Time, "Time"), (PaidBy, "Paid by (method)"),
        (CustomerName, "Customer name"), (CustomerPhone, "Customer phone"), (TotalBalance, "Balance left / advance"),
        (Footer, "Footer note"),
    ];
}
