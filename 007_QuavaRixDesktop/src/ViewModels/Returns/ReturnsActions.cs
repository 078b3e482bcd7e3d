/*
 * Connects a transaction screen's return dialogs to ReturnsBackend for the signed-in user. Each
 * method first loads data from the backend, or builds a list dialog with a loader callback. Listed
 * exception types become error toasts and the method returns false. The dialog is then shown on
 * the page; its save or cancel callbacks call back into the backend. Afterwards the method shows a
 * success toast and, when printing services are given, starts a receipt. The two list methods also
 * subscribe to cancel events, ask for confirmation, call the backend and reload the list.
 */
using QuavaRix.Core;
using QuavaRix.Desktop.Services;
using QuavaRix.Desktop.ViewModels.Printing;
using QuavaRix.Domain.Adjustments;
using QuavaRix.Desktop.ViewModels.Sales;
using QuavaRix.Domain.OpenReturns;
using QuavaRix.Desktop.Support;
using QuavaRix.Domain.Returns;

namespace QuavaRix.Desktop.ViewModels.Returns;

/// <summary>
/// The return actions of a transaction screen: returning against a bill, adjusting a
/// bill's price, viewing a bill's returns, and recording, listing, cancelling and
/// reprinting returns made without a bill.
/// </summary>
public sealed class ReturnsActions
{
    private readonly AppServices _app;
    private readonly ReturnsBackend _backend;

    public const string RecordedSaleHistory = "Return processed — stock and refund adjusted";
    public const string RecordedWholesaleBills = "Return recorded — stock and khata adjusted.";

    public ReturnsActions(AppServices app, ReturnsBackend backend, ReturnEntryPoint entry)
    {
        _app = app;
        _backend = backend;
        Entry = entry;
    }

    public ReturnEntryPoint Entry { get; }

    /// <summary>
    /// This is read again at every use, so a callback that runs later checks the signed-in user at
    /// that moment. When nobody is signed in, it throws InvalidOperationException.
    /// </summary>
    private SignedInUser User => _app.Shell.User ?? throw new InvalidOperationException("Sign in first.");
    /// <summary>
    /// The Wholesale entry point uses the wholesale book; every other entry point uses the retail
    /// book.
    /// </summary>
    public OpenReturnBook OpenReturnBook => Entry == ReturnEntryPoint.Wholesale
        ? OpenReturnBook.Wholesale : OpenReturnBook.Retail;

    /// <summary>Opens the return for a bill, records it on save and tells the operator.</summary>
    public async Task<bool> ReturnAsync(DialogPageViewModel page, bool wholesale, long billId)
    {
        ReturnDialog dialog;
        // Only these three exception types turn into an error toast; any other exception
        // propagates to the caller.
        try { dialog = _backend.Open(User, Entry, wholesale, billId); }
        catch (Exception ex) when (ex is DomainException or InvalidOperationException or Microsoft.Data.Sqlite.SqliteException)
        { _app.Toasts.Error(ex.Message, "Return"); return false; }
        // A null dialog ends the flow quietly, with no toast.
        if (dialog is null) return false;
        // The dialog records through this callback on save; a null result means it was closed
        // without saving.
        SaleReturn? saved = await page.ShowAsync<SaleReturn?>(new SaleReturnDialog(dialog, d => _backend.Record(User, Entry, d)));
        if (saved is null) return false;
        _app.Toasts.Success(Entry == ReturnEntryPoint.Wholesale
            ? RecordedWholesaleBills
            : RecordedSaleHistory, saved.ReturnNumber);
        return true;
    }

    /// <summary>Adjusts a bill's price, or cancels an earlier adjustment, and prints the
    /// note when a printer is given.</summary>
    public async Task<bool> AdjustAsync(DialogPageViewModel page, long billId, bool wholesale = false,
        PrintServices? printing = null)
    {
        AdjustableBill adjustable;
        try { adjustable = _backend.OpenAdjustment(User, billId, wholesale); }
        catch (Exception ex) when (ex is DomainException or InvalidOperationException)
        { _app.Toasts.Error(ex.Message, "Adjust Bill"); return false; }
        if (adjustable is null) return false;
        var adjustment = await page.ShowAsync<BillAdjustment?>(new BillAdjustmentDialog(adjustable,
            d => _backend.RecordAdjustment(User, d), (uuid, reason) => _backend.CancelAdjustment(User, uuid, reason)));
        if (adjustment is null) return false;
        // Cancelling a note yields a reversing adjustment (IsReverse), so the toast wording
        // differs from a fresh adjustment.
        _app.Toasts.Success(adjustment.IsReverse
            ? $"Note cancelled — {adjustment.Title} {AdjustLineRow.Signed(adjustment.Amount)} reverses it"
            : $"{adjustment.Title} saved — {AdjustLineRow.Signed(adjustment.Amount)}", adjustment.Number);
        if (printing is not null)
            ReceiptPrint.ForAdjustment(printing, _app.Toasts, adjustment).OpenAsync();
        return true;
    }

    /// <summary>Records a return without a bill in this screen's book and prints its
    /// receipt when a printer is given.</summary>
    public async Task<bool> OpenReturnAsync(DialogPageViewModel page, PrintServices? printing = null)
    {
        OpenReturnCalls calls;
        try { calls = _backend.OpenReturnCalls(User, OpenReturnBook); }
        catch (Exception ex) when (ex is DomainException or InvalidOperationException)
        { _app.Toasts.Error(ex.Message, "Return without bill"); return false; }
        var saved = await page.ShowAsync<QuavaRix.Domain.OpenReturns.OpenReturn?>(new OpenReturnDialog(calls));
        if (saved is null) return false;
        _app.Toasts.Success(
            $"Return saved — {QuavaRix.Desktop.Support.Fmt.Money(saved.Total)} {(saved.IsCash ? "handed back in cash" : "taken off the khata")}" +
            (saved.Restock ? "" : " (damaged, not restocked)"), saved.Number);
        if (printing is not null)
            ReceiptPrint.ForOpenReturn(printing, _app.Toasts, saved).OpenAsync();
        return true;
    }

    /// <summary>Lists the returns without a bill in this screen's book, with cancel and reprint.</summary>
    public async Task<bool> OpenReturnsListAsync(DialogPageViewModel page, PrintServices? printing = null)
    {
        // The book is captured once, so the loader, the permission check and every cancel all use
        // the same book.
        var book = OpenReturnBook;
        var list = new OpenReturnsListDialog(() => _backend.OpenReturns(User, book),
            ReturnsBackend.MayCancelOpenReturn(_app.Shell.User, book), book.IsWholesale);
        list.CancelRequested += async (_, item) =>
        {
            // If the operator declines, the handler returns before anything is marked busy.
            if (!await _app.Dialogs.ConfirmAsync("Cancel this return?",
                $"Return: {item.Number} (no bill)\nValue: {LegacyFormatters.Currency(item.Return.Total)}\n\n" +
                "The stock it put back comes out again, and the khata credit or the cash refund is reversed.",
                "Cancel Return", danger: true, cancelLabel: "Keep")) return;
            item.IsBusy = true; list.IsBusy = true;
            try
            {
                // A false result sets no Changed flag and shows no toast, but the list still
                // reloads below.
                if (_backend.CancelOpenReturn(User, item.Return.Uuid, book))
                {
                    list.Changed = true;
                    _app.Toasts.Success("Return cancelled — stock and refund reversed", item.Number);
                }
            }
            catch (Exception ex) when (ex is DomainException or InvalidOperationException or Microsoft.Data.Sqlite.SqliteException)
            { _app.Toasts.Error(ex.Message, "Cancel return"); }
            finally { item.IsBusy = false; list.IsBusy = false; }
            // The list reloads after finally whether the cancel succeeded, failed or threw, so its
            // rows show the stored state.
            list.Reload();
        };
        list.ReprintRequested += (_, item) =>
        {
            // Without printing services, a reprint request does nothing.
            if (printing is not null) ReceiptPrint.ForOpenReturn(printing, _app.Toasts, item.Return).OpenAsync();
        };
        return await page.ShowAsync<bool>(list);
    }

    /// <summary>Lists the returns recorded against a bill, each of which can be cancelled.</summary>
    public async Task<bool> ViewReturnsAsync(DialogPageViewModel page, bool wholesale, long billId, string invoiceNumber)
    {
        // The loader runs once in the dialog's constructor and again on every Reload.
        var dialog = new ReturnsListDialog(invoiceNumber, () => _backend.List(User, Entry, wholesale, billId));
        dialog.CancelRequested += async (_, item) =>
        {
            var (title, sub) = ReturnService.CancelConfirmLines(item.Row);
            if (!await _app.Dialogs.ConfirmAsync("Cancel this return?",
                $"{title}\n{sub}\n\nThe stock comes back out, and the refund or credit to the customer is reversed.",
                "Cancel Return", danger: true, cancelLabel: "Keep")) return;
            // While the dialog's IsBusy is true, its CancelReturn command ignores further
            // requests.
            item.IsBusy = true; dialog.IsBusy = true;
            // Setting Changed makes Close, Esc or the X complete the dialog with true.
            try { if (_backend.Cancel(User, Entry, wholesale, item.Row.Id)) dialog.Changed = true; }
            catch (Exception ex) when (ex is DomainException or InvalidOperationException or Microsoft.Data.Sqlite.SqliteException)
            { _app.Toasts.Error(ex.Message, "Cancel return"); }
            finally { item.IsBusy = false; dialog.IsBusy = false; }
            dialog.Reload();
        };
        return await page.ShowAsync<bool>(dialog);
    }
}
