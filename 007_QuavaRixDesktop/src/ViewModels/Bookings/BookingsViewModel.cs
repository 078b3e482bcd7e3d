/*
 * Lists the shop's bookings, filtered by a status chip and a typed query, and runs the take and
 * cancel flows. A load checks the settings and the user's permission on the data side and refuses
 * with a message when either fails; otherwise it stores the rows and rebuilds the chips and cards.
 * Picking a chip reloads from the repository, while typing only refilters the cached rows through
 * Present. Taking and cancelling each pass through dialogs and confirmations, call BookingService,
 * then reload the list.
 */
using QuavaRix.Data;
using QuavaRix.Desktop.Support;
using QuavaRix.Domain.Access;
using QuavaRix.Domain.Banking;
using QuavaRix.Domain.Bookings;
using QuavaRix.Domain.Catalog;
using QuavaRix.Domain.Cheques;
using QuavaRix.Domain.Parties;
using QuavaRix.Domain.Payments;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace QuavaRix.Desktop.ViewModels.Bookings;

/// <summary>Every booking in the shop; one opens the particulars dialog for cancel.</summary>
[Page("bookings")]
public sealed partial class BookingsViewModel : ViewModels.BackOffice.BackOfficePage
{
    /// <summary>The line shown when a booking request reaches a switched-off shop.</summary>
    public const string SwitchedOffText = "Bookings are switched off. Turn them on in Settings → Modules → Selling Modules first.";

    // ------------------------------------------------ state
    public override string Title => "Bookings";
    public override string Subtitle => "Paid for now, collected over the season";
    public override string Icon => "calendar-check";

    [ObservableProperty] private string? _banner;

    /// <summary>The filter row above the list.</summary>
    [ObservableProperty] private string _query = string.Empty;
    /// <summary>
    /// Starts as "Open", so the page first shows only that status; a null status asks the
    /// repository for every status.
    /// </summary>
    [ObservableProperty] private string? _status = "Open";
    [ObservableProperty] private IReadOnlyList<ViewModels.BackOffice.ChoiceChip> _chips = [];
    [ObservableProperty] private IReadOnlyList<BookingCard> _cards = [];

    /// <summary>
    /// Rows from the last load for the current status; Present filters them by Query in memory, so
    /// typing never queries the database.
    /// </summary>
    private IReadOnlyList<Booking> _all = [];
    /// <summary>
    /// True when any booking exists under any status, so the empty state can tell "nothing booked
    /// yet" apart from "nothing under this filter".
    /// </summary>
    private bool _anyBookings;
    private string _symbol = "Rs.";

    public BookingsViewModel(Services.AppServices app, ViewModels.BackOffice.BackOfficeData data)
        : base(app, data)
    {
    }

    public bool CanTake => Can("manageBookings");
    public bool IsEmpty => IsLoaded && Cards.Count == 0;

    /// <summary>The empty state for the current filter tells the operator why nothing is there; the
    /// question is whether anything was ever booked at all, a filter with results elsewhere is not that.</summary>
    public string EmptyTitle => BookingRules.Empty(Query.Trim().Length > 0, Status, _anyBookings).Title;
    public string EmptyBody => BookingRules.Empty(Query.Trim().Length > 0, Status, _anyBookings).Detail;

    // ------------------------------------------------ load
    protected override Task OnLoadAsync()
    {
        // Copied before the load so the data-side lambda, and the chip marked as selected
        // afterwards, both use the status that was actually queried.
        var canTake = CanTake;
        var status = Status;
        return LoadDataAsync(() =>
        {
            if (!Data.Settings().BookingsEnabled)
                throw new InvalidOperationException(SwitchedOffText);
            if (!canTake)
                throw new InvalidOperationException(Denial(AppAction.ManageBookings));

            var currency = Data.Settings().CurrencySymbol;
            var repo = new BookingRepository(Data.Db);
            var rows = repo.GetAllWithItems(status);
            // The last item only falls back to repo.GetAll() when the filtered rows are empty; for
            // example, an empty "Open" list with cancelled bookings still yields true.
            return (currency, BookingRules.PendingBanner(repo.Pending()), rows, rows.Count > 0 || repo.GetAll().Count > 0);
        }, read =>
        {
            _symbol = read.currency;
            Banner = read.Item2;
            _all = read.rows;
            _anyBookings = read.Item4;
            // A chip with a null status gets an empty key, which Show turns back into null.
            Chips = BookingRules.StatusChips
                .Select(c => new ViewModels.BackOffice.ChoiceChip(c.Status ?? string.Empty, c.Label) { IsSelected = c.Status == status })
                .ToList();
            Present();
        }, MainSlot);
    }

    private void Present()
    {
        // Local time, the bookkeeping convention, so "today" is the operator's today.
        var now = Data.IsOpen ? Data.Now : DateTime.Now;
        // Each card is built from the cached rows, with the money text formatted using the
        // currency symbol from the last load.
        Cards = BookingRules.Filter(_all, Query)
            .Select(b => new BookingCard(
                Booking: b,
                Number: b.BookingNumber,
                Status: b.Status,
                Tone: b.IsCancelled ? "neutral" : b.IsCompleted ? "success" : "brand",
                Glyph: b.IsCompleted ? "check" : b.IsCancelled ? "x" : "package-open",
                ShortChip: BookingRules.ShortChip(b, _symbol),
                WhoLine: $"{b.CustomerName ?? "Customer"} · {(b.BookingDateValue is { } date ? Fmt.Date(date) : string.Empty)}{BookingRules.AgeSuffix(b, now)}",
                Value: Fmt.Money(b.TotalValue, _symbol),
                Held: BookingRules.HeldLine(b, _symbol)))
            .ToList();
        // IsEmpty and the empty texts are computed from Cards and the filter, so they are raised
        // by hand after Cards is replaced.
        OnPropertyChanged(nameof(IsEmpty));
        OnPropertyChanged(nameof(EmptyTitle));
        OnPropertyChanged(nameof(EmptyBody));
    }

    // ------------------------------------------------ commands
    partial void OnQueryChanged(string value) => Present();

    /// <summary>
    /// Concurrent runs are allowed, so a second chip click can start a reload while an earlier one
    /// is still running.
    /// </summary>
    [RelayCommand(AllowConcurrentExecutions = true)]
    public Task Show(ViewModels.BackOffice.ChoiceChip? chip)
    {
        if (chip is null)
            return Task.CompletedTask;
        // The empty key maps to a null status, meaning every booking; any other key, such as
        // "Open", is used as the status itself.
        Status = chip.Key.Length == 0 ? null : chip.Key;
        return LoadAsync();
    }

    [RelayCommand]
    public async Task New()
    {
        if (!CanTake)
            return;
        var db = Data.Db;
        var (user, perms) = DomainUser;

        // Everything the form needs is read in one session.
        var read = await ReadAsync(() => (
            Customers: new CustomerRepository(db).GetAll(),
            Products: new ProductRepository(db).GetAll(),
            Cheques: db.Read(ChequeService.IsEnabled),
            Accounts: new BankRepository(db).GetAccounts(),
            AutoPost: db.Read(AccountPosting.IsEnabled)));

        var destinations = new ViewModels.BackOffice.AccountChoice(read.Accounts, read.AutoPost, "Cash", null,
            false, method => db.Read(s => AccountPosting.DefaultAccountFor(s, method)));
        var dialog = new NewBookingDialog(
            read.Customers, read.Products, PaymentMethods.Offered(read.Cheques),
            destinations, _symbol,
            async (form, lines) =>
            {
                // Warnings are asked one by one, in order; declining any one returns false before
                // Take runs, so nothing is saved.
                foreach (var warning in BookingFormRules.Warnings(lines, form.Advance, _symbol))
                {
                    if (!await App.Dialogs.ConfirmAsync(warning.Title, warning.Body, warning.Action, cancelLabel: "Go back"))
                        return false;
                }
                new BookingService(Data.Db).Take(user, perms, form);
                return true;
            });

        // Only a true result from the dialog shows the toast and reloads the list.
        if (await AskAsync(dialog))
        {
            App.Toasts.Success("The booking is taken.", "Booking");
            await LoadAsync();
        }
    }

    [RelayCommand]
    public async Task Open(BookingCard? card)
    {
        if (card is null)
            return;
        var repo = new BookingRepository(Data.Db);
        // The booking is read again by id because the card may be stale; null means it was removed
        // after the list loaded.
        var booking = repo.GetById(card.Booking.Id);
        if (booking is null)
        {
            App.Toasts.Warning("This booking no longer exists.", "Heads up");
            return;
        }

        var (user, perms) = DomainUser;
        var detail = new BookingDetailDialog(booking, repo.Liftings(booking.Id),
            BookingRules.CanCancel(booking, CanTake), _symbol);
        // The flow goes on only when the dialog closed with a true result and cancel was requested
        // inside it.
        if (!await AskAsync(detail) || !detail.CancelRequested)
            return;

        // Cancelling is the one risky action here; a single confirmation says what the booking freed up.
        var (title, body, keep, button) = BookingRules.CancelConfirmation(booking, _symbol);
        // Declining here leaves the booking untouched and skips the reload.
        if (!await App.Dialogs.ConfirmAsync(title, body, button, true, keep))
            return;

        try
        {
            new BookingService(Data.Db).Cancel(user, perms, booking.Id);
        }
        catch (Core.DomainException ex)
        {
            // A DomainException from Cancel becomes an error toast and the list is not reloaded;
            // other exceptions are not caught here.
            App.Toasts.Error(ex.Message, "Something went wrong");
            return;
        }
        await LoadAsync();
    }
}
