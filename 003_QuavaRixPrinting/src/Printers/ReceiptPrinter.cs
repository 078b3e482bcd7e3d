using QuavaRix.Printing.Layout;
using QuavaRix.Printing.Receipts;
using QuavaRix.Printing.Settings;

namespace QuavaRix.Printing.Printers;

/// <summary>
/// Prints every receipt the system produces — a sale, a supplier payment, a gate
/// pass. Each document reaches the paper through
/// <see cref="DocumentPrinter"/>, so an Auto-Print printer prints quietly and
/// nothing else pops a dialog (BR-36, BR-75).
/// </summary>
public sealed class ReceiptPrinter
{
    public ReceiptPrinter(DocumentPrinter printer) =>
        Printer = printer ?? throw new ArgumentNullException(nameof(printer));

    public DocumentPrinter Printer { get; }

    /// <summary>The bill a bill-taker prints at the counter (BR-48).</summary>
    public PrintOutcome SaleReceipt(QuavaRix.Domain.Sales.Sale sale, QuavaRix.Domain.Sales.ReceiptBalances balances, ShopProfile shop,
        PrinterSettings settings, DateTime now) =>
        Printer.PrintThermal(Receipts.SaleReceipt.Build(sale, balances, shop, now), settings);

    /// <summary>The customer's "payment received" slip.</summary>
    public PrintOutcome PaymentReceipt(PaymentSlip slip, ShopProfile shop, PrinterSettings settings, DateTime paidOn) =>
        Printer.PrintThermal(Receipts.PaymentReceipt.Build(slip, shop, paidOn), settings);

    /// <summary>The booking gate pass.</summary>
    public PrintOutcome GatePass(Data.GatePassData pass, ShopProfile shop, PrinterSettings settings)
    {
        ArgumentNullException.ThrowIfNull(pass);
        return Printer.PrintThermal(
            BookingSlips.GatePass(pass.Booking, pass.LiftingNumber, pass.Date, pass.Lines, pass.ReceivedBy, shop), settings);
    }

    /// <summary>A slip laid out as a page, for its preview.</summary>
    public static PrintDocument Preview(ReceiptDocument receipt) =>
        ThermalLayout.Layout(SlipLanguage.Apply(receipt));

    /// <summary>
    /// The on-screen thermal-printer preview of a slip (BR-71, BR-75): its first
    /// page rendered to a PNG, so it can be checked without printing a sheet of
    /// paper.
    /// </summary>
    public static byte[] PreviewPng(ReceiptDocument receipt, double dpi = 144) =>
        Render.WpfRenderer.Png(Preview(receipt).Pages[0], dpi);
}
