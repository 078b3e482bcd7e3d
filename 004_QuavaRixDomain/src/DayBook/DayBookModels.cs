using QuavaRix.Data;
namespace QuavaRix.Domain.DayBook;
/// <summary>
/// One row of the daily day-book: the cash that came in, the cash that went out
/// (including the bank deposit), and what the drawer
/// should hold at the end of the day. The drawer is supposed to BALANCE — the
/// day is closed only once what you count matches what it should hold.
/// </summary>
public sealed record DayBookDay(
    DateOnly Date,
    decimal OpeningCash,
    decimal CashSales,           // cash taken over the counter today
    decimal CashRecovery,        // cash repaid by credit customers today
    decimal BankedSales,         // card/wallet takings today (banked, not in the drawer)
    decimal BankedRecovery,      // digital recoveries today (banked, not in the drawer)
    decimal CreditSales,         // given on credit today (recoverable later)
    decimal CashExpenses,        // expenses paid in cash today
    decimal CashPurchases,       // goods taken into stock by paying cash today
    decimal CashSupplierPayments,// paid to a supplier against credit, in cash, today
    decimal BankDeposit,         // cash taken from the drawer to the bank today
    decimal AdvanceSales = 0m,          // advance orders taken today
    decimal BankedPurchases = 0m,       // supplier paid from the bank account today (outside the drawer)
    decimal BankedSupplierPayments = 0m, // supplier-account payment from the bank account today
    decimal CashLoans = 0m,             // money paid straight out of the drawer for a loan today
    decimal BankedLoans = 0m,           // loan paid from the bank account today
    decimal? CountedCash = null,
    string? Notes = null,
    DateTime? ClosedAt = null,
    decimal CashShopPayments = 0m,   // cash money movements between drawer and shop today
    decimal BankedShopPayments = 0m) // the same between the bank account and the shop today
{
    // A day counts as closed by its close time alone, even if CountedCash is still null.
    public bool IsClosed => ClosedAt is not null;

    // Banked, credit and advance takings never reach the drawer, so only these two cash sources
    // count towards ExpectedCash.
    public decimal CashIn => CashSales + CashRecovery;
    // BankDeposit is the one item counted on both sides: it leaves the drawer here and shows again
    // in BankedIn, so it must stay out of CashIn.
    public decimal CashOut => CashExpenses + CashPurchases
        + CashSupplierPayments + BankDeposit + CashLoans + CashShopPayments;

    /// <summary>What the drawer should hold if every cash transaction was recorded.</summary>
    public decimal ExpectedCash => OpeningCash + CashIn - CashOut;

    /// <summary>Counted minus expected. Near zero means the book balances; null until counted.</summary>
    public decimal? Variance => CountedCash - ExpectedCash;

    // Variance must be under one whole unit either way, so a counted drawer 0.99 short still
    // balances while 1.00 short does not; a null Variance (not yet counted) never balances.
    public bool Balances => Variance is decimal v && Math.Abs(v) < 1.0m;

    /// <summary>Bank-side movement, for reference only — it isn't part of the drawer balance.</summary>
    public decimal BankedIn => BankedSales + BankedRecovery + BankDeposit;
    // These are reference totals only; nothing here feeds ExpectedCash or Variance.
    public decimal BankedOut => BankedPurchases + BankedSupplierPayments + BankedLoans + BankedShopPayments;
    // The 0.009 threshold treats totals below one hundredth as no movement, so rounding dust does
    // not flag a day.
    public bool HasBankedMovement => BankedIn > 0.009m || BankedOut > 0.009m;

    /// <summary>Cash + bank + credit + advance for the day (advance orders are sales in full).</summary>
    public decimal TotalSales => CashSales + BankedSales + CreditSales + AdvanceSales;

    /// <summary>Whether the day has any advance-order takings.</summary>
    public bool HasAdvanceSales => AdvanceSales > 0.009m;
}

/// <summary>One persisted daily_books row.</summary>
public sealed record DayBookRow(
    long Id,
    string BookDate,
    decimal OpeningCash,
    decimal? CountedCash,
    decimal BankDeposit,
    string? Notes,
    string OpenedAt,
    long? OpenedBy,
    string? ClosedAt,
    long? ClosedBy)
{
    public bool IsClosed => ClosedAt is not null;

    /// <summary>
    /// A missing id reads as 0 and missing date or open time as an empty string, while the nullable
    /// columns stay null.
    /// </summary>
    internal static DayBookRow FromRow(DbRow r) => new(
        Id: r.Long("id", 0L), BookDate: r.TextOrEmpty("book_date"),
        OpeningCash: r.Dec("opening_cash"), CountedCash: r.NullableDec("counted_cash"),
        BankDeposit: r.Dec("bank_deposit"), Notes: r.Text("notes"),
        OpenedAt: r.TextOrEmpty("opened_at"), OpenedBy: r.NullableLong("opened_by"),
        ClosedAt: r.Text("closed_at"), ClosedBy: r.NullableLong("closed_by"));
}
