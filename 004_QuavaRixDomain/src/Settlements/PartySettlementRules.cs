/*
 * Holds the fixed wording and the pure helpers behind the party settlement screen, and touches no
 * storage. Filter and RowDetail build the list view, CustomerOption and SupplierOption label the
 * two pickers, and Effect takes the same amount off both balances to give the before/after
 * figures. Side turns one balance into words with a 0.01 tolerance, and the SettlementEffect
 * record uses it for its texts. DateRange and CanSave give the input limits that the service and
 * the save button rely on.
 */
using System.Globalization;
using QuavaRix.Core;
using QuavaRix.Domain.Parties;

namespace QuavaRix.Domain.Settlements;

/// <summary>
/// The wording and the before/after figures for the party settlement screen.
/// </summary>
public static class PartySettlementRules
{
    public const string Title = "Party Settlement";
    public const string Subtitle = "Customer pays your supplier directly — both khatas move, the drawer does not";
    public const string SearchHint = "Search customer, supplier or reference…";
    public const string EmptyTitle = "No settlements yet";

    public const string EmptyBody =
        "Use this when you tell a customer to pay one of your suppliers directly. " +
        "His khata and the supplier khata both come down by the same amount.";

    public const string NotCashLine = "Nothing enters your drawer — this will not appear in the day book.";

    /// <summary>Filter: name, reference or number substring, case-insensitive.</summary>
    public static IReadOnlyList<PartySettlement> Filter(IEnumerable<PartySettlement> rows, string query)
    {
        // The query is trimmed and lowercased once. A blank query lets every row through, returned
        // as a new list. A null name or reference becomes an empty string, so it can only match
        // when the query is blank.
        string q = DartText.Trim(query).ToLowerInvariant();
        return rows.Where(s =>
            q.Length == 0
            || new[] {s.CustomerName ?? string.Empty, s.SupplierName ?? string.Empty, s.TransactionRef ?? string.Empty, s.SettlementNumber}
                .Any(f => f.ToLowerInvariant().Contains(q, StringComparison.Ordinal)))
            .ToList();
    }

    /// <summary>Number · date · Ref: x · mode — the row line two.</summary>
    public static string RowDetail(PartySettlement s, DateTime now)
    {
        ArgumentNullException.ThrowIfNull(s);
        // The date is formatted with the invariant culture, so the separators stay the same
        // whatever the device culture is.
        var parts = new List<string> { s.SettlementNumber, s.SettlementDateOr(now).ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) };
        // A blank reference or payment mode is left out entirely, so the joined line never ends up
        // with an empty segment between separators.
        if (!DartText.IsBlank(s.TransactionRef)) parts.Add("Ref: " + DartText.Trim(s.TransactionRef));
        if (!DartText.IsBlank(s.PaymentMode)) parts.Add(DartText.Trim(s.PaymentMode));
        return string.Join("  ·  ", parts);
    }

    /// <summary>The Reverse action only on a recorded settlement and only for a manager.</summary>
    public static bool ShowsReverse(bool canManage, PartySettlement s) => canManage && !s.IsCancelled;

    public static string ReverseQuestion(PartySettlement s)
    {
        ArgumentNullException.ThrowIfNull(s);
        // A missing customer or supplier name falls back to a generic phrase, so the question
        // still reads as a sentence.
        return $"Both khatas move back: {s.CustomerName ?? "the customer"} will owe {LegacyFormatters.Currency(s.Amount, "Rs.")} again, and so will you to {s.SupplierName ?? "the supplier"}.";
    }

    public static string CustomerOption(Customer c)
    {
        ArgumentNullException.ThrowIfNull(c);
        // Only a positive balance gets the "owes" suffix. A zero or negative balance shows the
        // bare name.
        return c.Balance > 0m ? c.Name + " — owes " + LegacyFormatters.Currency(c.Balance, "Rs.") : c.Name;
    }

    public static string SupplierOption(Supplier x)
    {
        ArgumentNullException.ThrowIfNull(x);
        // Payable is checked first, so a supplier with a positive payable is labelled "you owe"
        // even if HasAdvance is also true.
        if (x.Payable > 0m) return x.CompanyName + " — you owe " + LegacyFormatters.Currency(x.Payable, "Rs.");
        return x.HasAdvance ? x.CompanyName + " — advance " + LegacyFormatters.Currency(x.AdvanceHeld, "Rs.") : x.CompanyName;
    }

    public static SettlementEffect Effect(Customer customer, Supplier supplier, decimal amount)
    {
        ArgumentNullException.ThrowIfNull(customer);
        ArgumentNullException.ThrowIfNull(supplier);
        // The amount is neither checked nor clamped here, so over-settlement is possible. For
        // example, a customer balance of 500 with an amount of 800 gives an after value of -300.
        return new SettlementEffect(
            customer.Name, customer.Balance, customer.Balance - amount,
            supplier.CompanyName, supplier.Balance, supplier.Balance - amount);
    }

    /// <summary>One balance readout: owed, credit, or settled within half a paisa.</summary>
    public static string Side(decimal v, string owesLabel, string creditLabel)
        => v > 0.01m
            ? owesLabel + " " + LegacyFormatters.Currency(v, "Rs.")
            : v < -0.01m ? creditLabel + " " + LegacyFormatters.Currency(-v, "Rs.") : "settled";

    /// <summary>The five years the screen reaches back. Five calendar years, not 1,825 days — 2024 is a leap year.</summary>
    public static (DateTime, DateTime) DateRange(DateTime now) => (new DateTime(now.Year - 5, 1, 1), now);

    /// <summary>The save button switch: both parties and a positive amount.</summary>
    public static bool CanSave(long? customerId, long? supplierId, decimal amount)
        => customerId != null && supplierId != null && amount > 0m;

    /// <summary>
    /// A count of zero or below returns null, which means no confirmation is shown. A count of 1
    /// gets the singular sentence.
    /// </summary>
    public static string? TurnOffConfirmation(int recordedCount) => recordedCount <= 0 ? null
        : (recordedCount == 1 ? "You have recorded 1 settlement." : $"You have recorded {recordedCount} settlements.")
          + "\n\nEvery khata stays exactly as it is. Those settlements already moved both balances when you recorded them, and they remain on the ledgers. Only the screen goes away.";
}
