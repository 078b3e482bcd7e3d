using QuavaRix.Core;
using QuavaRix.Domain.Catalog;
using QuavaRix.Domain.Parties;
using QuavaRix.Domain.Sales;

namespace QuavaRix.Domain.Bookings;

/// <summary>
/// What a warning before taking a booking says.
/// 
/// The wording here is pinned in the tests rather than being free to drift.
/// </summary>
public sealed record BookingWarning(string Title, string Body, string Action);

/// <summary>
/// A line as the booking dialog needs it, joined to its product, so the
/// count and the rate sit beside it. The id-only BookingFormLine stays
/// what the booking is CREATED from; this is what the fields are checked
/// from.
/// </summary>
public sealed record BookingDialogLine(Product Product, string QuantityText, string RateText)
{
    /// <summary>
    /// A count or rate that will not parse reads as 0, so an unfinished line adds nothing to the
    /// total rather than throwing.
    /// </summary>
    public decimal Quantity => BookingFormRules.ParseNumber(QuantityText);
    public decimal Rate => BookingFormRules.ParseNumber(RateText);
    /// <summary>
    /// Both sides go through ParseNumber, so a line with either field blank or unreadable totals 0.
    /// </summary>
    public decimal Total => Quantity * Rate;
}

/// <summary>
/// The small brain of the booking form.
/// 
/// Stateless by design. The dialog keeps the lines in its own fields and
/// re-checks the rules on every change; tests pin the behaviour through this
/// type alone.
/// </summary>
public static class BookingFormRules
{
    public const string ChooseCustomer = "Choose a customer for this booking.";
    public const string AddItem = "Add at least one item.";

    /// <summary>How the advance is narrated on the khata, beside its id.</summary>
    public const string AdvanceDescription = "Advance for booking";

    /// <summary>
    /// These titles and the confirm label are pinned in the tests; change them there as well.
    /// </summary>
    public const string AdvanceDoesNotCover = "The advance does not cover this booking";
    public const string MoreThanStock = "More booked than is in stock";
    public const string ConfirmAction = "Take the booking";
    public const string EmptyLinesHint = "Add the goods this booking covers. The rate you enter is locked for the whole season.";

    /// <summary>
    /// A count or a rate as the user typed it:
    /// whatever will not read as a finite number is simply not entered yet,
    /// so it counts as nothing — not as an error.
    /// </summary>
    public static decimal ParseNumber(string? text) => Sales.TillNumbers.TryParseDouble(DartText.Trim(text)) is { } d && double.IsFinite(d) ? Dec.FromReal(d) : 0m;

    /// <summary>
    /// A line opens at the product's selling price, so nothing is typed
    /// from a blank page.
    /// </summary>
    public static string DefaultRateText(Product product)
    {
        ArgumentNullException.ThrowIfNull(product);
        // Rounded to whole rupees: a sale price of 112.60 opens the rate field as "113".
        return DartText.ToStringAsFixed(product.SalePrice, 0);
    }

    /// Each product goes in once, not a row apiece.
    public static bool CanAdd(IEnumerable<BookingDialogLine> lines, long productId) => lines.All(l => l.Product.Id != productId);

    /// <summary>
    /// What the goods add up to at the rates set.
    /// </summary>
    public static decimal Total(IEnumerable<BookingDialogLine> lines) => lines.Sum(l => l.Total);

    /// What the advance leaves uncovered; negative when the advance is above the cost.
    public static decimal Shortfall(decimal total, decimal advance) => total - advance;

    /// <summary>
    /// An advance of no money is no sale: anything below a paisa counts as none.
    /// </summary>
    public static bool TakesMoney(decimal advance) => advance > 0.009m;

    /// <summary>
    /// What stands in the way of taking this booking, or null when nothing
    /// does.
    /// 
    /// Only rules a booking cannot exist without, in a fixed order so the
    /// same word comes up first.
    /// </summary>
    public static string? Refusal(long? customerId, IReadOnlyCollection<BookingDialogLine> lines)
    {
        ArgumentNullException.ThrowIfNull(lines);
        if (customerId == null) return ChooseCustomer;
        // A total of 0 counts as no item, so lines whose counts or rates are all blank or zero are
        // still refused.
        if (lines.Count == 0 || Total(lines) <= 0m) return AddItem;
        return null;
    }

    /// <summary>
    /// Things to confirm before the booking is taken — never a reason to
    /// refuse one.
    /// </summary>
    public static IReadOnlyList<BookingWarning> Warnings(
        IReadOnlyCollection<BookingDialogLine> lines, decimal advance, string symbol = "Rs.")
    {
        ArgumentNullException.ThrowIfNull(lines);
        var confirmations = new List<BookingWarning>();
        var total = Total(lines);
        var shortfall = Shortfall(total, advance);
        // The 0.009 margin keeps a shortfall below a paisa, such as 0.004 left over from rounding,
        // from raising a warning.
        if (shortfall > 0.009m)
        {
            confirmations.Add(new BookingWarning(
                AdvanceDoesNotCover,
                $"These goods come to {LegacyFormatters.Currency(total, symbol)} at the rates entered, and {LegacyFormatters.Currency(advance, symbol)} has been paid." +
                $"\n\nThe remaining {LegacyFormatters.Currency(shortfall, symbol)} will go on the khata as the goods are collected, lifting by lifting.",
                ConfirmAction));
        }
        // One warning, listing each over-booked line, so it is clear which
        // line to change.
        var overStocked = lines.Where(l => l.Quantity > l.Product.Quantity).ToList();
        // Each line is compared with its own product's stock, so two products that are both over
        // come out as two lines of one warning.
        if (overStocked.Count > 0)
        {
            confirmations.Add(new BookingWarning(
                MoreThanStock,
                string.Join("\n", overStocked.Select(l =>
                    $"{l.Product.Name}: {LegacyFormatters.Qty(l.Quantity)} booked, {LegacyFormatters.Qty(l.Product.Quantity)} in the godown")) +
                "\n\nThe booking can still be taken — the goods only have to be there when the farmer collects them.",
                ConfirmAction));
        }

        // An empty list means nothing to confirm; warnings never block the booking, since Refusal
        // alone decides that.
        return confirmations;
    }

    /// <summary>
    /// The booking dialog's money line. It tells what will happen to the
    /// part the advance does not cover, before the booking is taken.
    /// </summary>
    public static string? MoneyHint(decimal total, decimal advance, string symbol = "Rs.")
    {
        var shortfall = Shortfall(total, advance);
        if (shortfall > 0.009m) return $"{LegacyFormatters.Currency(shortfall, symbol)} will go on the khata as the goods are collected";
        // When the advance exceeds the cost the shortfall is negative and the hint still reads as
        // covered; only a zero total gives null.
        return total > 0m ? "Fully covered by the advance" : null;
    }

    /// <summary>
    /// A customer in the chooser: the name, and any advance he already has
    /// in credit.
    /// </summary>
    public static string CustomerCaption(Customer customer, string symbol = "Rs.")
    {
        ArgumentNullException.ThrowIfNull(customer);
        // A negative balance is credit held for the customer, so -500 shows as "Rs. 500 advance";
        // a balance of -0.009 or above shows the bare name.
        if (customer.Balance >= -0.009m) return customer.Name;
        return $"{customer.Name}  ·  {LegacyFormatters.Currency(Math.Abs(customer.Balance), symbol)} advance";
    }

    /// <summary>
    /// A product in the picker: the name and what is in stock.
    /// </summary>
    public static string ProductCaption(Product product)
    {
        ArgumentNullException.ThrowIfNull(product);
        return $"{product.Name}  ·  {LegacyFormatters.Qty(product.Quantity)} in stock";
    }

    /// Null when the booking has no note, so the column holds the none rather
    /// than an empty string.
    public static string? Notes(string? text)
    {
        var t = DartText.Trim(text);
        // Surrounding spaces are trimmed first, so a note of only spaces is stored as null.
        return t.Length == 0 ? null : t;
    }
}
