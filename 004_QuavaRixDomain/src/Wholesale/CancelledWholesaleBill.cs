/*
 * Immutable record of what a wholesale bill cancellation produced: restored lines, a ledger key,
 * an optional ledger row and optional removed bank entries.
 */
using QuavaRix.Domain.Banking;
using QuavaRix.Domain.Ledger;
using QuavaRix.Domain.Parties;
using QuavaRix.Domain.Sales;

namespace QuavaRix.Domain.Wholesale;

public sealed record CancelledWholesaleBill(
    long BillId,
    string InvoiceNumber,
    string PartyType,
    long PartyId,
    IReadOnlyList<RestoredLine> Lines,
    WrittenLedgerRow? Ledger,
    LedgerKey LedgerKey,
    IReadOnlyList<BankEntrySnapshot>? BankRemoved = null);
