using System.Diagnostics.CodeAnalysis;
using System.Printing;
using QuavaRix.Printing.EscPos;
using QuavaRix.Printing.Layout;
using QuavaRix.Printing.Receipts;
using QuavaRix.Printing.Render;
using QuavaRix.Printing.Settings;
using PrintQueue = System.Printing.PrintQueue;
using PrintServer = System.Printing.PrintServer;

namespace QuavaRix.Printing.Printers;

/// <summary>
/// The one door through which receipts, lists, gate passes and reports reach
/// the paper (BR-36, BR-70, BR-71, BR-75). A document leaves by exactly one of
/// two routes (BR-36):
/// <list type="bullet">
///   <item><b>direct</b> — straight to the named printer, no dialog, no
///     confirmation — for a thermal ("receipt") printer when Auto-Print is ON;</item>
///   <item><b>dialog</b> — the operating system's own print dialog — for a normal
///     document ("download") or when the receipt printer is offline/not set.</item>
/// </list>
/// <para>
/// <see cref="TryDirect"/> decides printer-and-no-dialog together;
/// <see cref="PrintThermal"/> falls back to the dialog when it cannot.
/// </para>
/// </summary>
public sealed class DocumentPrinter
{
    private readonly IPrinterCatalog _catalog;
    private readonly IQueuePrinter _queuePrinter;
    private readonly IRawPrinterPort _rawPort;
    private readonly IPrintDialog _dialog;
    private readonly Func<DevicePrintSettings> _deviceSettings;

    public DocumentPrinter(IPrinterCatalog catalog, IQueuePrinter queuePrinter,
        IRawPrinterPort rawPort, IPrintDialog dialog, Func<DevicePrintSettings> deviceSettings)
    {
        _catalog = catalog;
        _queuePrinter = queuePrinter;
        _rawPort = rawPort;
        _dialog = dialog;
        _deviceSettings = deviceSettings;
    }

    /// <summary>A printer bound to this machine's own catalog, queue and dialog.</summary>
    [SuppressMessage("Reliability", "CA2000",
        Justification = "The catalog is the process-wide singleton; the new store owns nothing beyond its folder.")]
    public static DocumentPrinter CreateDefault()
    {
        var store = new DevicePrintSettingsStore();
        return new DocumentPrinter(new WindowsPrinterCatalog(), new XpsQueuePrinter(), new WindowsRawSpooler(),
            new WpfPrintDialog(), store.Load);
    }

    /// <summary>
    /// Why the most recent direct print could not happen — a stored printer that
    /// has since been renamed or removed, or a printing fault — so the caller can
    /// say so instead of silently showing the print dialog BR-36 promises to skip.
    /// Null on any other outcome.
    /// </summary>
    public string? LastAutoPrintProblem { get; private set; }

    public static string NotFound(string name, IEnumerable<string> listed) =>
        $"Printer \"{name}\" was not found. Windows currently lists: {string.Join(", ", listed)}. Pick it again in Settings → Printing.";

    public static string CouldNotPrint(string name, Exception e) => $"Could not print to \"{name}\": {e?.Message}";

    /// <summary>
    /// The receipt-printer route for a receipt: quietly onto the named printer
    /// when that is possible (BR-36), otherwise the system print dialog.
    /// </summary>
    public PrintOutcome PrintThermal(ReceiptDocument receipt, PrinterSettings settings)
    {
        ArgumentNullException.ThrowIfNull(receipt);
        // Null from the direct route means Auto-Print is off, no printer is named, the name
        // matched nothing, or printing threw; each of these ends in the dialog.
        return TryDirect(receipt, settings) ?? PrintWithDialog(receipt);
    }

    /// <summary>
    /// The same decision as <see cref="PrintThermal"/>, but reaching the thermal
    /// printer (a synchronous, blocking call into the printer) runs on a
    /// dedicated STA thread — a printing handshake must never wedge the UI
    /// thread (RT-10, no-blocking rule).
    /// </summary>
    public async Task<PrintOutcome> PrintThermalAsync(ReceiptDocument receipt, PrinterSettings settings)
    {
        ArgumentNullException.ThrowIfNull(receipt);

        // Resolve the result language here so every page below this line reads
        // one explicit document: the spooler, the WPF fallback and the dialog's
        // own preview must agree on which language they print.
        receipt = SlipLanguage.Apply(receipt);
        // The thermal call blocks, so it runs off the UI thread; ConfigureAwait(true) brings the
        // continuation back to the caller's context, where the dialog fallback below must open.
        var direct = await Sta.RunAsync(() => TryDirect(receipt, settings)).ConfigureAwait(true);
        return direct ?? PrintWithDialog(receipt);
    }

    /// <summary>
    /// The direct route alone: onto the named printer with no dialog and no
    /// confirmation, or <c>null</c> when none was ready (BR-36) — a failed
    /// printer name is also remembered in <see cref="LastAutoPrintProblem"/>.
    /// Callers that must not block the UI run this on an STA thread
    /// (<see cref="Sta"/>, RT-10).
    /// </summary>
    public PrintOutcome? TryDirect(ReceiptDocument receipt, PrinterSettings settings)
    {
        ArgumentNullException.ThrowIfNull(receipt);
        ArgumentNullException.ThrowIfNull(settings);
        receipt = SlipLanguage.Apply(receipt);

        // Cleared before any early return so an earlier failure never shows up as the reason for
        // this attempt.
        LastAutoPrintProblem = null;
        // Surrounding spaces in the saved name would otherwise keep an exact match from ever
        // succeeding; a blank name counts as "not set".
        var printer = settings.ThermalPrinterName.Trim();
        if (!settings.AutoPrintReceipt || printer.Length == 0) return null;

        try
        {
            // The name is checked against what Windows lists right now, so a renamed or removed
            // printer is reported by name instead of failing deep inside the spooler.
            var available = _catalog.List().Select(p => p.Name).ToList();
            var exact = PrinterMatcher.Match(available, printer);
            if (exact is null)
            {
                LastAutoPrintProblem = NotFound(printer, available);
                return null; // printer not there → the dialog takes over
            }

            // Device Setup (BR-36, BR-75) decides how — never whether: plain
            // text, or the laid-out page, to whichever printer was verified.
            var device = _deviceSettings();
            // Plain ESC/POS text only goes out left to right; a right-to-left receipt always takes
            // the laid-out page route, whatever the device mode.
            if (device.Mode == ThermalPrintMode.EscPos && !receipt.RightToLeft)
            {
                // The text document; a right-to-left document goes out as the
                // laid-out page instead.
                _rawPort.Send(exact, receipt.JobName,
                    EscPosEncoder.Encode(receipt, new EscPosOptions(device.EscPosColumns, device.EscPosCut)));
            }
            else
            {
                _queuePrinter.Print(ThermalLayout.Layout(receipt), exact, receipt.JobName);
            }
            // Cleared again after success, so the only message left behind is from an attempt that
            // failed.
            LastAutoPrintProblem = null;
            return new PrintOutcome(PrintRoute.Direct, Printed: true, AutoPrintProblem: null);
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            // A spooler/driver fault must not strand the staff without any print.
            LastAutoPrintProblem = CouldNotPrint(printer, e);
            // The exception is turned into a message and null, so the caller drops to the dialog.
            // OutOfMemoryException is left to propagate.
            return null;
        }
    }

    /// <summary>The ordinary route, for a normal document ("download").</summary>
    public PrintOutcome PrintWithDialog(PrintDocument document, string jobName)
    {
        ArgumentNullException.ThrowIfNull(document);
        return new PrintOutcome(PrintRoute.Dialog, _dialog.ShowAndPrint(document, jobName), AutoPrintProblem: null);
    }

    /// <summary>The ordinary route, laid out as one ~80 mm page for the dialog's preview.</summary>
    public PrintOutcome PrintWithDialog(ReceiptDocument receipt)
    {
        ArgumentNullException.ThrowIfNull(receipt);
        receipt = SlipLanguage.Apply(receipt);
        var printed = _dialog.ShowAndPrint(ThermalLayout.Layout(receipt), receipt.JobName);
        // The reason the direct route failed (if any) travels with the dialog outcome, so the
        // caller can explain why a dialog appeared.
        return new PrintOutcome(PrintRoute.Dialog, printed, LastAutoPrintProblem);
    }
}

/// <summary>
/// Whether a just-saved bill should be printed quietly. Kept pure so the ordering
/// rule can be tested without a printer or a database.
/// </summary>
public static class AutoPrint
{
    /// <summary>
    /// Never twice (idempotency: re-saving an already printed bill must not print
    /// it again), and only once the balances the slip needs have arrived — a
    /// guess at a customer's balance is worse than a moment's wait. A sale that
    /// carries no balances (a pay-now or credit bill) prints straight away.
    /// </summary>
    public static AutoPrintDecision Decide(PrinterSettings settings, QuavaRix.Domain.Sales.Sale sale,
        bool isReprint, bool alreadyPrinted, bool balancesLoaded)
    {
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(sale);

        // Skip wins over everything else: a reprint, a bill already printed, or Direct Print
        // switched off never prints quietly, balances or not.
        if (alreadyPrinted || isReprint || !settings.DirectPrint) return AutoPrintDecision.Skip;
        // Wait is returned only for a sale that wants balances whose balances have not arrived
        // yet; the caller is expected to decide again once they load.
        if (!SaleReceipt.WantsBalances(sale) || balancesLoaded) return AutoPrintDecision.Print;
        return AutoPrintDecision.Wait;
    }
}
