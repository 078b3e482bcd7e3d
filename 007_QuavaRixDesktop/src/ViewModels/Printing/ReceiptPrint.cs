using System.Windows.Media;
using System.Windows.Media.Imaging;
using QuavaRix.Desktop.Services;
using QuavaRix.Desktop.Startup;
using QuavaRix.Domain.Adjustments;
using QuavaRix.Domain.OpenReturns;
using QuavaRix.Domain.Returns;
using QuavaRix.Domain.Sales;
using QuavaRix.Printing;
using QuavaRix.Printing.Data;
using QuavaRix.Printing.Documents;
using QuavaRix.Printing.Files;
using QuavaRix.Printing.Layout;
using QuavaRix.Printing.Printers;
using QuavaRix.Printing.Receipts;
using QuavaRix.Printing.Render;
using QuavaRix.Printing.Settings;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Data.Sqlite;

namespace QuavaRix.Desktop.ViewModels.Printing;

/// <summary>
/// The receipt preview — 80 mm paper on screen, exactly as it should come out of the printer.
/// </summary>
/// <remarks>
/// The preview IS the printed receipt: built by the same <see cref="ReceiptPrinter"/> layout the
/// printer uses, drawn by <see cref="WpfRenderer"/>, and shown as a bitmap so what is measured is
/// what is seen.
///
/// Once the preview is drawn, a bill prints straight away where auto-print says so; every other
/// receipt goes to the printer as soon as it is ready.
/// </remarks>
public sealed partial class ReceiptPrint : ObservableObject
{
    /// <summary>The DPI the preview is drawn at.</summary>
    public const double PreviewDpi = 192;

    /// <summary>The paper's width on screen.</summary>
    public const double PaperWidth = 370;

    /// <summary>
    /// Every receipt is built by _build, the one factory the constructor is handed, so the preview,
    /// the auto-print and Print80 all lay out the same document.
    /// </summary>
    private readonly PrintServices _printing;
    private readonly Toasts _toasts;
    private readonly Func<ShopProfile, DateTime, ReceiptDocument> _build;
    /// <summary>
    /// True for every receipt but a bill: it then prints the moment its preview is ready and never
    /// consults auto-print.
    /// </summary>
    private readonly bool _paymentSlip;
    /// <summary>
    /// Set once auto-print has sent this bill, and handed to AutoPrint.Decide on every later
    /// OpenAsync, so reopening the same window does not print a second copy.
    /// </summary>
    private bool _autoPrinted;

    /// <summary>The receipt this window is for. A payment slip has none.</summary>
    public Sale? Sale { get; }

    /// <summary>
    /// The balances after this bill. Null for a payment slip, and for a bill whose balances were
    /// not loaded.
    /// </summary>
    public ReceiptBalances? Balances { get; }

    /// <summary>The returns taken against this bill.</summary>
    public BillReturns Returns { get; private init; } = BillReturns.None;

    /// <summary>True when this is a reprint of a bill already rung up.</summary>
    public bool IsReprint { get; }

    /// <summary>
    /// True for a bill to print. The rest of this window serves the other receipts — a balance
    /// accepted, a return of goods, a discount, and a gate pass.
    /// </summary>
    public bool IsSale => Sale is not null;

    /// <summary>The paper width, for the template.</summary>
    public double Width => PaperWidth;

    /// <summary>
    /// The header's line about auto-print — what it did, or why it could not reach the printer.
    /// Hidden while null (<see cref="HasBanner"/>).
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasBanner))] private string? _banner;

    /// <summary>
    /// Slip stays null until the background build succeeds; Print80 is disabled until then because
    /// CanPrint tests it.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(Print80Command), nameof(PrintA4Command), nameof(ShareCommand))]
    private ReceiptDocument? _slip;

    /// <summary>What the printer receives, as words — offered for copying to WhatsApp or a chat.</summary>
    [ObservableProperty] private string _previewText = string.Empty;

    /// <summary>The receipt as the paper will be — null until the background render finishes.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsPreparing))] private ImageSource? _preview;

    /// <summary>Set when the receipt could not be laid out at all — the preview then says so.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsPreparing))]
    private string? _previewError;

    /// <summary>True while the background render is still running — the preview is not ready yet.</summary>
    public bool IsPreparing => Preview is null && PreviewError is null;

    /// <summary>
    /// What the last print is doing or did — null when there is nothing to say.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasStatus))] private string? _status;

    /// <summary>True while there is a status to show.</summary>
    public bool HasStatus => Status is not null;

    /// <summary>
    /// While a print or share runs, all three commands are disabled, so a second press cannot queue
    /// a duplicate job.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(Print80Command), nameof(PrintA4Command), nameof(ShareCommand))]
    private bool _isWorking;

    /// <summary>
    /// The plan auto-print made, published once <see cref="OpenAsync"/> has run — null before that,
    /// and for a payment slip.
    /// </summary>
    public AutoPrintDecision? Decision { get; private set; }

    /// <summary>True while there is a banner to show.</summary>
    public bool HasBanner => Banner is not null;

    /// <summary>
    /// Completes once the receipt is laid out and the preview is drawn — and, where the receipt
    /// is to go out at once, once it has gone to the printer.
    /// </summary>
    public Task Opened { get; private set; } = Task.CompletedTask;

    /// <summary>The preview for a bill's receipt — built from the stored bill, pro-rata tax included.</summary>
    public static ReceiptPrint ForSale(
        PrintServices printing, Toasts toasts,
        Sale sale, ReceiptBalances? balances, bool isReprint,
        BillReturns? returns = null)
    {
        ArgumentNullException.ThrowIfNull(sale);
        // The factory only captures the arguments; SaleReceipt.Build runs later, on the background
        // thread in OpenCoreAsync, against the shop and time read there.
        return new(printing, toasts, (shop, now) => SaleReceipt.Build(sale, balances, shop, now, returns), sale, balances, isReprint, false)
        {
            Returns = returns ?? BillReturns.None,
        };
    }

    /// <summary>The preview for an acceptance of a balance.</summary>
    public static ReceiptPrint ForPayment(PrintServices printing, Toasts toasts, PaymentSlip slip)
    {
        ArgumentNullException.ThrowIfNull(slip);
        return new(printing, toasts, (shop, now) => PaymentReceipt.Build(slip, shop, now), null, null, false, true);
    }

    /// <summary>The preview for a discount on a bill.</summary>
    public static ReceiptPrint ForAdjustment(PrintServices printing, Toasts toasts, BillAdjustment note)
    {
        ArgumentNullException.ThrowIfNull(note);
        // A discount slip and a return slip are built without the clock, so the time passed in is
        // discarded.
        return new(printing, toasts, (shop, _) => AdjustmentSlip.Build(note, shop), null, null, false, true);
    }

    /// <summary>The preview for a return of goods.</summary>
    public static ReceiptPrint ForOpenReturn(PrintServices printing, Toasts toasts, OpenReturn ret)
    {
        ArgumentNullException.ThrowIfNull(ret);
        return new(printing, toasts, (shop, _) => OpenReturnSlip.Build(ret, shop), null, null, false, true);
    }

    /// <summary>The preview for a gate pass.</summary>
    public static ReceiptPrint ForGatePass(PrintServices printing, Toasts toasts, GatePassData pass)
    {
        ArgumentNullException.ThrowIfNull(pass);
        return new(printing, toasts, (shop, _) => BookingSlips.GatePass(
            pass.Booking, pass.LiftingNumber, pass.Date, pass.Lines, pass.ReceivedBy, shop),
            null, null, false, true);
    }

    private ReceiptPrint(
        PrintServices printing, Toasts toasts,
        Func<ShopProfile, DateTime, ReceiptDocument> build,
        Sale? sale, ReceiptBalances? balances, bool isReprint, bool paymentSlip)
    {
        _printing = printing ?? throw new ArgumentNullException(nameof(printing));
        _toasts = toasts ?? throw new ArgumentNullException(nameof(toasts));
        _build = build;
        Sale = sale;
        Balances = balances;
        IsReprint = isReprint;
        _paymentSlip = paymentSlip;
    }

    /// <summary>
    /// Lays the receipt out and renders it — at once, because the cashier came here to see it —
    /// then, where this is a new bill on a till set to print without asking, sends it to the
    /// printer: the cashier was looking at the preview and pressed nothing. Builds on a background
    /// thread, drawing its own bitmap there; only the decode touches the dispatcher.
    /// </summary>
    public Task OpenAsync() => Opened = OpenCoreAsync();

    /// <summary>
    /// Order matters: the preview is published before anything prints, because printing sends Slip,
    /// which stays null until it is set here.
    /// </summary>
    private async Task OpenCoreAsync()
    {
        PrinterSettings settings;
        try
        {
            // Data is obtained on the calling thread and only read inside Task.Run.
            var data = _printing.Data();
            (var slip, var page, var png, settings) = await Task.Run(() =>
            {
                // A bill is headed with the outlet's own name; every other receipt with the head
                // office.
                var shop = Sale is null ? data.Shop() : data.ShopFor(Sale.Id);
                var document = _build(shop, data.Now);
                // Only the first page is drawn; the preview shows one 80 mm strip.
                var model = ReceiptPrinter.Preview(document).Pages[0];
                // The printer settings are read in the same pass, so the print below uses settings
                // loaded together with this receipt.
                return (document, model, WpfRenderer.Png(model, PreviewDpi), data.Printer());
            });
            Slip = slip;
            PreviewText = string.Join("\n", page.TextLines());
            // Decode runs after the await, back on the calling thread; the bitmap is frozen, so
            // the image can still be handed between threads.
            Preview = Decode(png);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // A failure while laying out or drawing the preview must not crash the whole window:
            // the preview reports it in its own panel instead.
            AppLog.Error("Building the receipt preview", ex);
            // With PreviewError set, IsPreparing turns false and nothing below runs, so a receipt
            // that failed to lay out never prints automatically.
            PreviewError = ex.Message;
            return;
        }

        // Every receipt other than a bill goes out the moment the counter asks for it: whoever
        // stands there wants the slip in their hand — the preview stays for reading and for a
        // second copy.
        if (_paymentSlip)
        {
            // Errors are reported as toasts here, since nobody else decides whether this slip goes
            // out.
            await PrintSlipAsync(settings, automatic: true, reportErrors: true);
            return;
        }

        // What should come out — a bill that wants its balances is only verified when they are here.
        var verified = !SaleReceipt.WantsBalances(Sale) || Balances is not null;
        Decision = AutoPrint.Decide(settings, Sale, IsReprint, _autoPrinted, verified);
        if (Decision is AutoPrintDecision.Print)
        {
            // The flag is set before the await, so a second OpenAsync started during the print
            // already sees it.
            _autoPrinted = true;
            // Here a failure shows only as the banner, not as a toast.
            await PrintSlipAsync(settings, automatic: true, reportErrors: false);
        }
    }

    private bool CanPrint() => Slip is not null && !IsWorking;

    private bool CanPrintBill() => IsSale && !IsWorking;

    /// <summary>Prints the receipt on the thermal printer.</summary>
    [RelayCommand(CanExecute = nameof(CanPrint))]
    public async Task Print80()
    {
        PrinterSettings settings;
        // Settings are read again on every press, so a printer changed since the window opened is
        // used.
        try { settings = _printing.Data().Printer(); }
        catch (Exception ex) when (ex is InvalidOperationException or SqliteException)
        {
            _toasts.Error(PrintMessages.PrintFailed(ex), "Printing");
            return;
        }

        await PrintSlipAsync(settings, automatic: false, reportErrors: true);
    }

    /// <summary>Prints the bill as a full A4 invoice — the outlet's own name at the head.</summary>
    [RelayCommand(CanExecute = nameof(CanPrintBill))]
    public async Task PrintA4()
    {
        var sale = Sale;
        if (sale is null) return;

        IsWorking = true;
        try
        {
            // The invoice builder runs against the data handed in by PrintA4Async, and the
            // outlet's own shop heads it, as on the preview.
            var outcome = await _printing.PrintA4Async(
                d =>
                {
                    var shop = d.ShopFor(sale.Id);
                    return A4Invoice.Build(
                        sale, Balances, shop, DocumentLogo.Load(shop.LogoPath), d.Now, Returns);
                });
            // A job that did not print clears the status rather than claiming success.
            Status = outcome.Printed ? "Sent to the printer" : null;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            _toasts.Error(PrintMessages.PrintFailed(ex), "Printing");
        }
        finally
        {
            IsWorking = false;
        }
    }

    /// <summary>
    /// Shares the bill as a PDF — for WhatsApp or a customer's inbox.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanPrintBill))]
    public async Task Share()
    {
        var sale = Sale;
        if (sale is null) return;

        IsWorking = true;
        try
        {
            // The same invoice as PrintA4 is built, named by the bill's invoice number.
            await _printing.ShareInvoiceAsync(
                d =>
                {
                    var shop = d.ShopFor(sale.Id);
                    return A4Invoice.Build(
                        sale, Balances, shop, DocumentLogo.Load(shop.LogoPath), d.Now, Returns);
                },
                sale.InvoiceNumber);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            _toasts.Error(SavedDocuments.PdfFailed(ex), "Share Invoice PDF");
        }
        finally
        {
            IsWorking = false;
        }
    }

    /// <summary>
    /// Prints the receipt on the thermal printer. An automatic print that comes to nothing shows
    /// its banner in place rather than a window.
    /// </summary>
    private async Task PrintSlipAsync(PrinterSettings settings, bool automatic, bool reportErrors)
    {
        var slip = Slip;
        // Without a laid-out slip, nothing prints and IsWorking stays untouched.
        if (slip is null) return;

        IsWorking = true;
        Status = "Printing…";
        try
        {
            var outcome = await _printing.Printer.PrintThermalAsync(slip, settings);
            // Only automatic prints touch the banner; a manual Print80 leaves an earlier
            // auto-print banner as it was.
            if (automatic) Banner = outcome.Banner;
            Status = outcome.Printed ? "Sent to the printer" : null;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            Status = null;
            AppLog.Error("Printing the slip", ex);

            if (automatic)
            {
                // The paper is gone and the sale stands: say so where a cashier is looking.
                var problem = _printing.Printer.LastAutoPrintProblem;
                // With no recorded problem, the banner is cleared rather than left showing an
                // older message.
                Banner = problem is null ? null : "Auto-print could not reach the printer. " + problem;
            }

            if (reportErrors)
                _toasts.Error(PrintMessages.PrintFailed(ex), "Printing");
        }
        finally
        {
            IsWorking = false;
        }
    }

    /// <summary>Decodes the PNG into a frozen bitmap, so any thread can show it.</summary>
    private static BitmapImage Decode(byte[] png)
    {
        var bitmap = new BitmapImage();
        bitmap.BeginInit();
        // OnLoad reads the whole stream during EndInit, so the stream is no longer needed after
        // that and Freeze can succeed.
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        bitmap.StreamSource = new MemoryStream(png);
        bitmap.EndInit();
        bitmap.Freeze();
        return bitmap;
    }
}
