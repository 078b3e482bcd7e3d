using QuavaRix.Core;
using QuavaRix.Domain.Parties;

// The cheque register is how the shop deals with cheques it has "cleared" but not
// yet paid into the bank: hand them to a supplier against what they are owed, or
// turn one back because it bounced.
//
// Given to a supplier, a cheque is both a sale and a purchase — the customer's
// receivable and the supplier's payable are extinguished together, and nothing
// passes through the drawer. Clearing it therefore settles both khatas at once,
// which is what makes handing a cheque over worth doing at all.
namespace QuavaRix.Domain.Cheques;

public static class ChequeRegisterRules
{
    public const string DefaultFilter = "in_hand";

    public const string Title = "Cheque Register";

    public const string Subtitle = "Cheques taken, and what became of each one";

    public const string NoSuppliers = "No suppliers on file yet. Add the supplier first, then give them the cheque.";

    public const string ClearedCash = "Cleared — cash in the drawer";

    public const string ClearedDeposited = "Cleared — deposited";

    public const string BothKhatasSettled = "Both khatas settled";

    public const string MarkedBounced = "Marked bounced";

    public const string NotYetDueCode = "cheque_not_yet_due";

    public static string GivenTo(string companyName) => $"Given to {companyName}";

    public static string DepositSubtitle(int activeAccounts) =>
        activeAccounts != 0
            ? "It shows on that account’s statement"
            : "No accounts set up yet";

    // One chip per status the register can be filtered by, in the order the screen
    // lists them. Null status is every cheque.
    public static IReadOnlyList<ChequeChip> Chips(IReadOnlyDictionary<string, ChequeTotals> summary)
    {
        ArgumentNullException.ThrowIfNull(summary);

        ChequeChip Chip(string? status, string label)
        {
            // Null status is the "All" chip, which is not looked up in the summary.
            var totals = status is null ? null : summary.GetValueOrDefault(status);
            // A status with no row in the summary, or a count of zero, shows the bare label;
            // otherwise the count follows after two spaces, e.g. "In hand  3". The "All" chip
            // never carries a count.
            return new ChequeChip(status, totals is null || totals.Count == 0 ? label : $"{label}  {totals.Count}");
        }

        return
        [
            Chip(DefaultFilter, "In hand"),
            Chip("endorsed", "With supplier"),
            Chip("cleared", "Cleared"),
            Chip("bounced", "Bounced"),
            Chip(null, "All")
        ];
    }

    // What cheques still represent as money owed to or by us: in hand, and out with a
    // supplier. Cleared and bounced cheques are finished and are not owed anywhere.
    public static decimal Outstanding(IReadOnlyDictionary<string, ChequeTotals> summary)
    {
        ArgumentNullException.ThrowIfNull(summary);
        // A status missing from the summary counts as zero, so an empty summary gives 0 and no
        // caption. E.g. in hand 5,000 plus endorsed 2,000 gives 7,000.
        return (summary.GetValueOrDefault(DefaultFilter)?.Amount ?? 0m)
             + (summary.GetValueOrDefault("endorsed")?.Amount ?? 0m);
    }

    public static string? OutstandingCaption(IReadOnlyDictionary<string, ChequeTotals> summary, string symbol = "Rs.")
    {
        var outstanding = Outstanding(summary);
        // Null, not "Rs. 0", when nothing is outstanding, so the caption can be hidden.
        return outstanding > 0 ? $"Outstanding: {LegacyFormatters.Currency(outstanding, symbol)}" : null;
    }

    // The in-memory filter the Cheques screen does over the full list.
    public static IReadOnlyList<Cheque> Filter(IEnumerable<Cheque> all, string? status) =>
        all.Where(c => status is null || c.Status == status).ToList();

    public static string EmptyText(string? filter) =>
        filter == DefaultFilter ? "No cheques in hand" : "Nothing here";

    public static string PartyLine(Cheque cheque) => cheque.PartyName ?? "Unknown";

    public static string Pill(Cheque cheque) => ChequeStatus.Label(cheque.Status).ToUpperInvariant();

    // The three facts a register card needs in one line, so the card does not have to
    // know which fields to combine: when it is due, what it is for, then what became
    // of it. Only set parts are joined; pure.
    public static string CardSubtitle(Cheque cheque, DateTime now)
    {
        ArgumentNullException.ThrowIfNull(cheque);

        var parts = new List<string>();

        if (cheque.ChequeDateValue is { } due)
            parts.Add($"dated {Date(due)}");

        if (!string.IsNullOrEmpty(cheque.SourceType))
            parts.Add("against " + cheque.SourceType);

        // A cleared cheque adds its settlement only when the settled date parses; the parsed date
        // itself is not shown.
        if (cheque.IsCleared && LegacyDates.TryParse(cheque.SettledDate) is { } settled)
            parts.Add(cheque.SettledAs switch
            {
                "cash" => "cashed",
                "account" => "deposited",
                "endorsed" => "settled via supplier",
                _ => "cleared"
            });

        if (cheque.IsEndorsed)
            parts.Add("with a supplier");

        // With no dated, source or status part, the line falls back to the received date, and to
        // now when that does not parse, so it is never empty.
        return parts.Count > 0
            ? string.Join(" · ", parts)
            : "received " + Date(LegacyDates.TryParse(cheque.ReceivedDate) ?? now);
    }

    // The reason a bounce was recorded, shown on a bounced cheque so it can be read at a
    // glance; another status has no bounce and shows nothing. Pure.
    public static string? BounceLine(Cheque cheque) =>
        cheque.IsBounced && !string.IsNullOrEmpty(cheque.BounceReason)
            ? cheque.BounceReason
            : null;

    /// <summary>
    /// Clear and bounce are offered on any outstanding cheque, in hand or endorsed, but endorsing
    /// only on one still in hand.
    /// </summary>
    public static bool OffersClearAndBounce(Cheque cheque) => cheque.IsOutstanding;

    public static bool OffersEndorse(Cheque cheque) => cheque.IsInHand;

    /// <summary>
    /// Only an endorsed cheque settles both khatas on clearing, so only it gets the two-sided
    /// confirmation.
    /// </summary>
    public static bool ClearSettlesBothKhatas(Cheque cheque) => cheque.IsEndorsed;

    public static string EndorsedClearQuestion(Cheque cheque)
    {
        ArgumentNullException.ThrowIfNull(cheque);

        return "This cheque was given to a supplier. Marking it cleared settles both sides at once:\n\n"
             + $"• {cheque.PartyName ?? "The customer"} has paid you {LegacyFormatters.Currency(cheque.Amount, "Rs.")}\n"
             + "• You have paid the supplier the same\n\n"
             + "No money passes through your drawer or accounts.";
    }

    // The supplier picker's display line. The payable is shown inline so the cashier can
    // see at the same moment which supplier a cheque is being given to settle -- the
    // purpose the field exists for. Pure.
    public static string SupplierOption(Supplier supplier)
    {
        ArgumentNullException.ThrowIfNull(supplier);

        return supplier.Payable > 0
            ? $"{supplier.CompanyName} — you owe {LegacyFormatters.Currency(supplier.Payable, "Rs.")}"
            : supplier.CompanyName;
    }

    // The confirmation for clearing a cheque before it is due. Built from what is known
    // about it rather than carried around with it -- a question written at the moment of
    // clicking goes stale the moment the date arrives. Null when the cheque would bank
    // today, which is the normal case and asks nothing.
    public static string? EarlyClearQuestion(Cheque cheque, DateOnly today)
    {
        ArgumentNullException.ThrowIfNull(cheque);

        // No question when the cheque banks today or has no cheque date, since an undated cheque
        // has no day to wait for.
        if (cheque.IsBankableOn(today) || cheque.ChequeDateValue is not { } due)
            return null;

        var date = DateOnly.FromDateTime(due);
        // Whole days between the two dates, e.g. dated the 12th with today the 10th gives 2, read
        // as "2 days".
        var days = date.DayNumber - today.DayNumber;

        return $"This cheque is dated {due.ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture)}, "
             + $"{days} day{(days == 1 ? string.Empty : "s")} from today. "
             + "A bank does not pay it before that date. Mark it cleared now anyway?";
    }

    // A cheque the capture form should flag as "Post-dated": dated more than one day
    // after now. Pure.
    public static bool IsPostDated(DateOnly? chequeDate, DateTime now) =>
        chequeDate is { } date && date.ToDateTime(TimeOnly.MinValue) > now.AddDays(1);

    // The refusal to let cheque keeping be switched off while any are still open. A setting
    // can be read and forgotten; the list below cannot, and every one of them is money owed
    // somewhere. Null when turning it off is safe.
    public static string? TurnOffRefusal(ChequeTotals outstanding)
    {
        ArgumentNullException.ThrowIfNull(outstanding);

        // A count of zero or below refuses nothing; the amount is not consulted.
        if (outstanding.Count <= 0)
            return null;

        return $"{outstanding.Count} cheque(s) worth {LegacyFormatters.Currency(outstanding.Amount, "Rs.")} are still outstanding — "
             + "either in hand or out with a supplier.\n\n"
             + "Money is owed on every one of them. Switching this off would hide the only "
             + "screen that lists them.\n\n"
             + "Mark each one cleared or bounced, then turn it off.";
    }

    // The reminder that cheques are still outstanding, shown only while the facility is
    // on. Null when there is nothing worth saying. Pure.
    public static string? LockLine(bool on, ChequeTotals outstanding)
    {
        ArgumentNullException.ThrowIfNull(outstanding);

        // Nothing is shown while the facility is off, even with cheques outstanding.
        return on && outstanding.Count > 0
            ? $"{outstanding.Count} outstanding · {LegacyFormatters.Currency(outstanding.Amount, "Rs.")}"
            : null;
    }

    /// <summary>
    /// Invariant culture keeps the slashes and digits the same whatever the machine's culture.
    /// </summary>
    private static string Date(DateTime d) => d.ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture);
}
