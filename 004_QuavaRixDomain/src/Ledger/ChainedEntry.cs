/*
 * Pairs one ledger entry with a decimal balance held beside it.
 */
namespace QuavaRix.Domain.Ledger
{
    public sealed record ChainedEntry(LedgerEntry Entry, decimal Balance);
}
