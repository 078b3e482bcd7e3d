/*
 * Immutable record of an amount applied to one bill, with its ledger row and key.
 */
using QuavaRix.Domain.Ledger;
using QuavaRix.Domain.Parties;

namespace QuavaRix.Domain.Wholesale;

public sealed record WholesaleBillPayment(
    long BillId,
    decimal Applied,
    WrittenLedgerRow Ledger,
    LedgerKey LedgerKey);
