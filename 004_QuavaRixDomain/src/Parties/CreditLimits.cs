using QuavaRix.Core;

namespace QuavaRix.Domain.Parties;

/// <summary>
/// The credit-limit checks, one per seam.
/// </summary>
/// <remarks>
/// Three flavours of check, and conflating them is how it would get wrong:
/// a retail SALE, a WHOLESALE sale, and a recovery LOAN have different seams, different data, and different reasons not to
/// block.
/// </remarks>
public static class CreditLimits
{
    /// <summary>
    /// The retail-sale seam.
    /// </summary>
    /// <param name="customer">The saved customer on the sale — never the walk-in pseudo-customer, which has no account to limit.</param>
    /// <param name="billBalance">Balance BEFORE the patch being checked.</param>
    public static string? RetailSale(Customer customer, decimal billBalance)
    {
        // A limit of zero or less means no limit. A bill that adds nothing to the account, zero or
        // less, never warns.
        if (customer.CreditLimit <= 0 || billBalance <= 0)
        {
            return null;
        }

        // The existing balance plus this bill. For example, a balance of 40,000 plus a bill of
        // 15,000 against a limit of 50,000 is over by 5,000.
        decimal exposure = customer.Balance + billBalance;
        if (exposure <= customer.CreditLimit)
        {
            return null;
        }

        return $"{customer.Name} ka credit limit (Rs. {DartText.ToStringAsFixed(customer.CreditLimit, 0)}) would be exceeded by Rs. {DartText.ToStringAsFixed(exposure - customer.CreditLimit, 0)}. " +
               "Take a payment or reduce the order.";
    }

    /// <summary>
    /// The wholesale-sale seam.
    /// Built on the operator's own ask: "Jab wholesale sale mein udhar milta hai tou same one alert hona chahiye" — a wholesale customer taking
    /// goods on credit gets the same alert a retail one does, because the financial exposure is the same.
    /// </summary>
    /// <param name="owing">Portion of the sale that actually goes on the account: ticket total minus what was collected.</param>
    /// <remarks>
    /// Supplier/dual parties are exempt: for a supplier the balance can be credit-held or a payable, and a high value there
    /// isn't "more owed" — it's an advance, which is the whole point.
    /// </remarks>
    public static string? WholesaleSale(WholesaleParty party, decimal owing)
    {
        // Anything under one paisa owing is treated as fully paid.
        if (owing <= 0.009m || party.IsSupplier || party.CreditLimit <= 0)
        {
            return null;
        }

        if (party.Balance + owing <= party.CreditLimit)
        {
            return null;
        }

        // For example, a balance of 90,000 plus 20,000 owing against a limit of 100,000 gives an
        // over amount of 10,000.
        decimal over = party.Balance + owing - party.CreditLimit;
        return $"{party.Name} ka credit limit ({LegacyFormatters.Currency(party.CreditLimit)}) exceed ho raha hai — " +
               $"over by {LegacyFormatters.Currency(over)}. Take a payment or reduce karein.";
    }

    /// <summary>
    /// The recovery-loan seam.
    /// </summary>
    /// <param name="liveBalance">Balance as READ from the database at the moment of saving — not the one that was on screen when the dialog opened.</param>
    /// <remarks>
    /// A loan can take a customer OVER. The operator wants to KNOW, not to be stopped —
    /// a customer who is over the line may still need more grain that day. The save is not blocked.
    /// </remarks>
    public static string? Loan(string customerName, decimal liveBalance, decimal creditLimit, decimal amount)
    {
        decimal exposure = liveBalance + amount;
        // The result is only a warning string or null; nothing here throws.
        return creditLimit <= 0 || exposure <= creditLimit
            ? null
            : $"This would put {customerName} over their credit limit by {DartText.ToStringAsFixed(exposure - creditLimit, 0)}.";
    }
}
