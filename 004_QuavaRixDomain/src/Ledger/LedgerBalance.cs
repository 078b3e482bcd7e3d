namespace QuavaRix.Domain.Ledger;

/// <summary>
/// Running-balance chain for a khata view — the single computation behind the balance
/// column and every party statement total. Pure, no DB.
/// </summary>
public static class LedgerBalance
{
    /// <summary>
    /// Orders the entries by transaction date, then by id, and pairs each one with the running
    /// sum of <c>Amount</c> up to and including it.
    /// </summary>
    public static IReadOnlyList<ChainedEntry> Chain(
        IEnumerable<LedgerEntry> entries, DateTime? unparseableDateAs = null)
    {
        // An unparseable date sorts last unless the caller picks another position.
        DateTime fallback = unparseableDateAs ?? DateTime.MaxValue;
        // The accumulator is captured by the Select lambda and advances as ToList enumerates the
        // sorted sequence, so each row's balance depends on that single in-order pass; a lazy or
        // re-enumerated query would keep adding onto the old total.
        decimal running = 0m;
        // Id breaks ties between rows that share a date, so rows on one day always chain in the
        // same order. For example, amounts 100 then -30 on one date give balances 100 and 70.
        return entries
            .OrderBy(e => e.TransactionDateValue ?? fallback)
            .ThenBy(e => e.Id)
            .Select(e => new ChainedEntry(e, running += e.Amount))
            .ToList();
    }

    /// <summary>Newest-first (its display order); <c>Balance</c> is still the running value AT the row.</summary>
    public static IReadOnlyList<ChainedEntry> ChainDescending(
        IEnumerable<LedgerEntry> entries, DateTime? unparseableDateAs = null)
        => Chain(entries, unparseableDateAs).Reverse().ToList();

    /// <summary>The closing balance: the sum of every entry's <c>Amount</c>.</summary>
    public static decimal Closing(IEnumerable<LedgerEntry> entries)
        => entries.Sum(e => e.Amount);
}
