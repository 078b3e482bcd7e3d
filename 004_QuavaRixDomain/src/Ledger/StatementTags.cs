/*
 * Maps a stored transaction type and amount to a badge label and tone for customer, supplier and
 * shop ledger rows. Customer and Supplier lower-case the type and test substrings in a fixed
 * order, returning on the first match, so earlier checks take priority. Shop ignores the text and
 * picks the tone from the amount's sign alone.
 */
namespace QuavaRix.Domain.Ledger;

/// <summary>Parity: <c>_Tag.tone</c> — tone is a semantic, palette-free intent.</summary>
public sealed record StatementTag(string Label, TagTone Tone);

/// <summary>
/// Parity port of <c>_txTag</c>(Customer, Supplier, Shop) — the colored badge shown on
/// each ledger row, classifying the stored human transaction type into a plain-language
/// label plus an intent tone.
/// </summary>
public static class StatementTags
{
    public static StatementTag Customer(string transactionType, decimal amount)
    {
        // Lower-casing first lets the ordinal Contains checks match any casing; the unmatched
        // fallback still shows the caller's original text.
        string t = transactionType.ToLowerInvariant();
        // This check runs before the "sale" check, so a type such as "Sale Return" is tagged
        // Return, not Sale.
        if (t.Contains("return", StringComparison.Ordinal))
        {
            return new StatementTag("Return", TagTone.Warning);
        }
        if (t.Contains("opening", StringComparison.Ordinal))
        {
            return new StatementTag("Opening", TagTone.Neutral);
        }
        if (t.Contains("loan", StringComparison.Ordinal))
        {
            return new StatementTag("Cash Loan", TagTone.Danger);
        }
        if (t.Contains("payment", StringComparison.Ordinal) || t.Contains("recovery", StringComparison.Ordinal))
        {
            return new StatementTag("Payment", TagTone.Success);
        }
        if (t.Contains("sale", StringComparison.Ordinal))
        {
            // A positive amount is labelled credit; zero or a negative amount gets the cash label.
            return amount > 0m
                ? new StatementTag("Sale (Credit)", TagTone.Danger)
                : new StatementTag("Sale (Cash)", TagTone.Success);
        }
        return new StatementTag(transactionType, amount > 0m ? TagTone.Danger : TagTone.Success);
    }

    public static StatementTag Supplier(string transactionType, decimal amount)
    {
        string t = transactionType.ToLowerInvariant();
        // Notes are checked first, so no later check can claim them. For example, "Credit Note
        // Cancelled" gives "Credit Note (Cancelled)" with Neutral tone, and any note without
        // "credit" is labelled Debit.
        if (t.Contains("note", StringComparison.Ordinal))
        {
            bool cancelled = t.Contains("cancelled", StringComparison.Ordinal);
            bool credit = t.Contains("credit", StringComparison.Ordinal);
            string label = $"{(credit ? "Credit" : "Debit")} Note{(cancelled ? " (Cancelled)" : string.Empty)}";
            return new StatementTag(label, cancelled ? TagTone.Neutral : credit ? TagTone.Success : TagTone.Warning);
        }
        if (t.Contains("return", StringComparison.Ordinal))
        {
            return new StatementTag("Return", TagTone.Info);
        }
        if (t.Contains("opening", StringComparison.Ordinal))
        {
            return new StatementTag("Opening", TagTone.Neutral);
        }
        if (t.Contains("payment", StringComparison.Ordinal))
        {
            return new StatementTag("Payment", TagTone.Success);
        }
        if (t.Contains("purchase", StringComparison.Ordinal))
        {
            return amount > 0m
                ? new StatementTag("Purchase (Credit)", TagTone.Warning)
                : new StatementTag("Purchase (Paid)", TagTone.Success);
        }
        return new StatementTag(transactionType, amount > 0m ? TagTone.Warning : TagTone.Success);
    }

    /// <summary>
    /// A zero amount is Neutral, a positive amount is Warning and a negative amount is Success; the
    /// label is the raw type.
    /// </summary>
    public static StatementTag Shop(string transactionType, decimal amount) =>
        new(transactionType, amount == 0m ? TagTone.Neutral : amount > 0m ? TagTone.Warning : TagTone.Success);
}
