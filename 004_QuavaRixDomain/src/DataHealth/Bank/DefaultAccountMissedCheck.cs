using QuavaRix.Data;
using QuavaRix.Domain.Banking;
using QuavaRix.Domain.Payments;

namespace QuavaRix.Domain.DataHealth.Bank;

/// <summary>
/// A missed default-account posting of one kind of record — a record paid by a method the
/// form already had an account for, whose balance change never happened because no one
/// picked the account again. <see cref="Candidates"/> supplies the records; this supplies
/// the settings gate and the per-method default account.
/// </summary>
public abstract class DefaultAccountMissedCheck : BankCheckBase
{
    /// <summary>One record's id, when, amount, method, and something to recognise it by.</summary>
    protected abstract IEnumerable<(string Method, BankCheckRow Row)> Candidates(DbSession session, string banked);

    /// <summary>The SQL expression for the record's payment method (may be qualified).</summary>
    protected abstract string MethodColumn { get; }

    /// <inheritdoc/>
    protected override IReadOnlyList<BankCheckRow> Find(DbSession session)
    {
        // A branch without a bank keeps neither table, and with posting disabled no default
        // account was ever offered, so an empty list is the right answer.
        if (!Has(session, "bank_transactions", "settings") || !AccountPosting.IsEnabled(session))
        {
            // Before banking, no default was ever shown to anyone: nothing was missed.
            return Array.Empty<BankCheckRow>();
        }

        // Cache of default account per normalised method, so each method costs one settings lookup
        // however many records share it.
        var defaults = new Dictionary<string, long?>(StringComparer.Ordinal);

        // A record counts only when its method has a default account; a method with none was never
        // offered one, so nothing was missed.
        long? DefaultFor(string method)
        {
            // Keys are normalised first, so spelling variants of one method share a single cache
            // entry.
            var key = PaymentMethods.Normalise(method);
            if (!defaults.TryGetValue(key, out var account))
            {
                defaults[key] = account = AccountPosting.DefaultAccountFor(session, key);
            }

            return account;
        }

        // Cash and from-advance payments never touch an account, so only the remaining methods are
        // candidates; MethodColumn lets each subclass point this filter at its own qualified
        // column.
        var banked = "NOT " + PaymentMethods.SqlIsCash(MethodColumn) + " AND NOT " + PaymentMethods.SqlIsFromAdvance(MethodColumn);

        return Candidates(session, banked)
            .Where(c => DefaultFor(c.Method) is not null)
            .Select(c => c.Row)
            .ToList();
    }
}
