using QuavaRix.Domain.Banking;
using QuavaRix.Domain.Bookings;
using QuavaRix.Domain.Ledger;
using QuavaRix.Domain.Stock;

namespace QuavaRix.Domain.Sales;

/// <summary>A sale that has been completed and posted to the ledger.</summary>
public sealed record PostedSale(
    long SaleId,
    string SaleUuid,
    InvoiceNumber Invoice,
    string Now,
    IReadOnlyList<PostedLine> Lines,
    IReadOnlyList<WrittenLedgerRow> Ledger,
    BankPosting Posting,
    long? CustomerId);

// A line whose stock was returned to a batch. Carries the identity of the
// sale item removed together with the restoration it caused, and the
// stock movement it produced.

/// <summary>A sale line whose stock has been returned to the warehouse.</summary>
public sealed record RestoredLine(
    long ItemId,
    long ProductId,
    IReadOnlyList<BatchAllocation> Allocations,
    Restoration Restored,
    RecordedMovement Movement);

// A sale that has been deleted outright. Carries what the deletion removed
// and what it touched.

/// <summary>A sale that has been voided and removed.</summary>
public sealed record DeletedSale(
    long SaleId,
    string InvoiceNumber,
    IReadOnlyList<RestoredLine> Lines,
    WrittenLedgerRow Ledger,
    long? CustomerId,
    /// <summary>The lifting reinstated, or <c>null</c> when the sale promised none.</summary>
    LiftingReversed? Lifting = null,
    /// <summary>Every bank entry removed with the sale.</summary>
    IReadOnlyList<BankEntrySnapshot>? BankRemoved = null,
    /// <summary>The promise withdrawn with the sale, if one was recorded.</summary>
    long? PromiseWithdrawn = null);

/// <summary>Aggregate sales figures for a single day.</summary>
public sealed record DailySaleStats(
    long TotalInvoices,
    decimal TotalSales,
    decimal CashSales,
    decimal CreditSales,
    decimal TotalPaid,
    decimal TotalPending,
    decimal TotalReturned);
