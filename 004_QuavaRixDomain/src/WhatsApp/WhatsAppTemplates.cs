using System.Text.Json;
using System.Text.Json.Serialization;
using QuavaRix.Core;
using QuavaRix.Data;

namespace QuavaRix.Domain.WhatsApp;

/// <summary>
/// The event kinds a private-WhatsApp message is queued for.
/// </summary>
public static class WhatsAppEvents
{
    public const string Sale = "sale";
    public const string Wholesale = "wholesale";
    public const string Receipt = "receipt";
    public const string ShopReceipt = "shop_receipt";
    public const string SaleReturn = "sale_return";
    public const string WholesaleReturn = "wholesale_return";
    public const string Booking = "booking";
    public const string Reminder = "reminder";

    /// <summary>A message sent by hand ("text without a bill").</summary>
    public const string Manual = "manual";

    /// <summary>
    /// The order here is the order the rules are listed in. Manual is left out because it has no
    /// rule.
    /// </summary>
    public static readonly IReadOnlyList<string> All =
        [Sale, Receipt, Reminder, SaleReturn, Wholesale, ShopReceipt, WholesaleReturn, Booking];

    /// <summary>The screens' label for an event kind.</summary>
    public static string Label(string kind) => kind switch
    {
        Sale => "Sale bill",
        Wholesale => "Wholesale bill",
        Receipt => "Payment received",
        ShopReceipt => "Wholesale payment received",
        SaleReturn => "Sale return",
        WholesaleReturn => "Wholesale return",
        Booking => "Booking",
        Reminder => "Udhaar reminder",
        Manual => "Sent by hand",
        _ => kind,
    };
}

/// <summary>What goes with the message — the event's file.</summary>
public static class WhatsAppContent
{
    public const string Text = "text";

    /// <summary>Text + the bill picture.</summary>
    public const string Image = "image";

    /// <summary>Text + the bill PDF.</summary>
    public const string Pdf = "pdf";

    public static readonly IReadOnlyList<string> All = [Text, Image, Pdf];

    /// <summary>The screens' choice label.</summary>
    public static string Label(string content) => content switch
    {
        Image => "Text + picture",
        Pdf => "Text + PDF",
        _ => "Text only",
    };

    /// <summary>Whether an event sends a file at all — the reminder and a message written by hand
    /// don't.</summary>
    public static bool HasDocument(string kind) => kind is not (WhatsAppEvents.Reminder or WhatsAppEvents.Manual);
}

/// <summary>The bill types a rule tells apart — the screens' pick list, and how a rule's
/// <i>skip types</i> are read.</summary>
public static class WhatsAppBillTypes
{
    public static readonly IReadOnlyList<string> All = ["Cash", "Credit", "Partial"];

    /// <summary>The screens' label for a sale type.</summary>
    public static string Label(string type) => type switch
    {
        "Cash" => "Cash (paid in full)",
        "Credit" => "Credit (udhaar)",
        "Partial" => "Partial (part paid)",
        _ => type,
    };

    /// <summary>
    /// The canonical spelling (a "Wholesale" bill counts as "Credit"), or <c>null</c> for anything
    /// else — such a bill always sends, whatever a saved rule says.
    /// </summary>
    public static string? Of(string? saleType)
    {
        // The match ignores case and surrounding spaces, so " cash " gives "Cash".
        var known = All.FirstOrDefault(t => string.Equals(t, saleType?.Trim(), StringComparison.OrdinalIgnoreCase));
        // A Wholesale bill is treated as Credit, so skipping Credit also skips Wholesale bills.
        return known
               ?? (string.Equals(saleType?.Trim(), "Wholesale", StringComparison.OrdinalIgnoreCase) ? "Credit" : null);
    }

    /// <summary>Whether an event is a sale event, whose bills carry a sale type.</summary>
    public static bool Applies(string kind) => kind is WhatsAppEvents.Sale or WhatsAppEvents.Wholesale;
}

/// <summary>
/// One private-WhatsApp rule — whether the event's queued, what goes with it, what's hidden on its
/// bill, and which bills it skips.
/// </summary>
public sealed record WhatsAppRule
{
    /// <summary>Whether the event is sent at all.</summary>
    [JsonPropertyName("on")]
    public bool On { get; init; }

    /// <summary>The file that goes with the message — one of <see cref="WhatsAppContent"/>.</summary>
    [JsonPropertyName("content")]
    public string Content { get; init; } = WhatsAppContent.Text;

    /// <summary>The custom text — blank when none is set.</summary>
    [JsonPropertyName("template")]
    public string Template { get; init; } = "";

    /// <summary>The bill blocks this rule hides.</summary>
    [JsonPropertyName("hide")]
    public List<string> Hide { get; init; } = [];

    /// <summary>The sale types this rule skips (<see cref="WhatsAppBillTypes"/>) — meaningful on the
    /// sale events only.</summary>
    [JsonPropertyName("skip_types")]
    public List<string> SkipTypes { get; init; } = [];

    /// <summary>Whether a bill of this type queues under this rule; an unknown type always does.</summary>
    public bool SendsFor(string? saleType)
    {
        // An unknown or null sale type always sends, so a rule can never block a bill whose type
        // it can't read.
        var type = WhatsAppBillTypes.Of(saleType);
        // SkipTypes ignores case as well, so a rule saved as "credit" still matches.
        return type == null || !SkipTypes.Contains(type, StringComparer.OrdinalIgnoreCase);
    }
}
