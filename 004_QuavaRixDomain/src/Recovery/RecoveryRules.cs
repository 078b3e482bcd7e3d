using QuavaRix.Core;

namespace QuavaRix.Domain.Recovery;

/// <summary>
/// What the collect dialog decides about the number the customer typed. These
/// are the dialog's own branching, kept apart from the dialog so tests can
/// reach them.
/// </summary>
public static class RecoveryRules
{
    /// <summary>
    /// Takes the promise the customer asked to replace and names how it closes.
    /// </summary>
    public static PromiseStatus ClosedBy(RecoveryPromise current, DateOnly today)
    {
        ArgumentNullException.ThrowIfNull(current);
        // Any payment at all against the promise marks it kept, even a partial one and even after
        // the due date.
        if (current.PaidAmount > 0)
        {
            return PromiseStatus.Kept;
        }
        // An unpaid promise whose date is still today or later is superseded, not broken; only a
        // date strictly past counts as missed.
        return current.DueDate < today ? PromiseStatus.Broken : PromiseStatus.Superseded;
    }

    public static string PreviousPromiseNote(RecoveryPromise current, DateOnly today, string formattedDate)
    {
        return ClosedBy(current, today) switch
        {
            PromiseStatus.Kept => $"Previously promised {formattedDate}. A payment came in against it, so it will be recorded as kept.",
            PromiseStatus.Broken => $"Previously promised {formattedDate}. That date has passed with nothing paid, so it will be recorded as missed.",
            _ => $"Previously promised {formattedDate}. The new date replaces it; it does not count as missed.",
        };
    }

    public static string DialogTitle(decimal pending) => pending > 0 ? "Collect Payment" : "Take Advance Payment";
    public static string PendingLabel(decimal pending) => pending > 0
        ? "Pending Balance" : (pending < 0 ? "Advance Held" : "Account Clear");

    /// <summary>
    /// A fraction of what is owed, rounded to whole units. Null when nothing is.
    /// </summary>
    public static string? QuickAmount(decimal owed, decimal fraction)
    {
        // Rounded to whole units. For example, 1250 owed with a fraction of 0.5 gives "625".
        return owed <= 0 ? null : DartText.ToStringAsFixed(owed * fraction, 0);
    }

    public static bool OffersWriteOff(decimal pending, decimal typed, bool canManageSettings)
        => pending > 0 && typed > 0 && pending - typed > 0.01m && canManageSettings;

    /// <summary>
    /// A one-paisa tolerance stops a payment that rounds to the due amount from being treated as an
    /// advance.
    /// </summary>
    public static bool MoreThanOwed(decimal pending, decimal amount) => amount > pending + 0.01m;

    public static string MoreThanOwedMessage(decimal pending, decimal amount, string symbol = "Rs.")
    {
        // A balance of a paisa or less counts as owing nothing, so the whole amount is described
        // as advance.
        return pending <= 0.01m
            ? $"This customer owes nothing right now. The whole {LegacyFormatters.Currency(amount, symbol)} will be held as advance credit."
            : $"They owe {LegacyFormatters.Currency(pending, symbol)}. The extra {LegacyFormatters.Currency(amount - pending, symbol)} will be held as advance credit against their next bill.";
    }

    public static readonly IReadOnlyList<string> LedgerFilters = ["All", "Sale", "Recovery"];
    public const string FilterAll = "All";
}
