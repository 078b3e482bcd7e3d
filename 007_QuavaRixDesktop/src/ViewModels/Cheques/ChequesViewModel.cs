/*
 * Runs the cheque register page, loading and showing cheques and carrying out clear, bounce and
 * endorse actions on them. On load it reads the currency symbol, per-status totals, all cheques
 * and the current time inside one LoadDataAsync read. Present then builds the filter chips, the
 * outstanding caption and one card per cheque that passes the current filter. Picking a chip
 * changes Filter and reloads. Clear, Bounce and Endorse each pass Guard first, then hand the write
 * to a dialog or to Run, and reload only after it succeeds, so the chips, totals and cards all
 * show the new state.
 */
using QuavaRix.Core;
using QuavaRix.Desktop.Support;
using QuavaRix.Desktop.ViewModels.BackOffice;
using QuavaRix.Domain.Access;
using QuavaRix.Domain.Banking;
using QuavaRix.Domain.Cheques;
using QuavaRix.Domain.Parties;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace QuavaRix.Desktop.ViewModels.Cheques;

/// <summary>One cheque as the register shows it.</summary>
public sealed record ChequeCard(
    Domain.Cheques.Cheque Cheque,
    string Number,
    string? Bank,
    string Party,
    string Subtitle,
    string Amount,
    string Pill,
    string Tone,
    bool OffersClearAndBounce,
    bool OffersEndorse,
    string BounceLine,
    bool IsPostDated);

/// <summary>
/// The cheque register: cheques taken, filtered by status, and what is done
/// with each one — cleared, bounced, or given on to a supplier.
/// </summary>
[Page("cheques")]
public sealed partial class ChequesViewModel : BackOfficePage
{
    public ChequesViewModel(Services.AppServices app, BackOfficeData data)
        : base(app, data) { }

    public override string Title => "Cheque Register";
    public override string Subtitle => "Cheques taken, and what became of each one";
    public override string Icon => "scroll-text";

    [ObservableProperty] private IReadOnlyList<ChoiceChip> _chips = Array.Empty<ChoiceChip>();
    /// Cheques in hand by default.
    [ObservableProperty] private string? _filter = "in_hand";
    [ObservableProperty] private IReadOnlyList<ChequeCard> _cards = Array.Empty<ChequeCard>();
    [ObservableProperty] private string? _outstanding;

    /// <summary>
    /// Overwritten on every Present; "Rs." only stands until the first load finishes.
    /// </summary>
    private string _symbol = "Rs.";

    /// <summary>
    /// False until loading completes, so the empty message does not flash while the first read is
    /// still in progress.
    /// </summary>
    public bool IsEmpty => IsLoaded && Cards.Count == 0;
    public string EmptyText => ChequeRegisterRules.EmptyText(Filter);

    protected override Task OnLoadAsync()
    {
        // Captured before the read so the cards and chip selection match the filter in force when
        // this load started, even if Filter changes meanwhile.
        var filter = Filter;
        return LoadDataAsync(
            () =>
            {
                var service = new ChequeService(Data.Db);
                if (!service.IsEnabled())
                    throw new InvalidOperationException("Cheques are switched off. Turn on the Cheque Module in Settings first.");
                var repo = new ChequeRepository(Data.Db);
                // The callback below unpacks this tuple by position: Item1 symbol, Item2 totals,
                // Item3 cheques, Item4 time.
                return (Data.Settings().CurrencySymbol, repo.Summary(), repo.GetAll(), Data.Now);
            },
            read => Present(read.Item1, read.Item2, read.Item3, read.Item4, filter),
            MainSlot);
    }

    private void Present(
        string symbol,
        IReadOnlyDictionary<string, ChequeTotals> summary,
        IReadOnlyList<Domain.Cheques.Cheque> all,
        DateTime now,
        string? filter)
    {
        _symbol = symbol;

        // A chip with a null status gets the empty key, and it is the selected one when filter is
        // null, because null == null is true here.
        Chips = ChequeRegisterRules.Chips(summary)
            .Select(c => new ChoiceChip(c.Status ?? string.Empty, c.Caption, null) { IsSelected = c.Status == filter })
            .ToList();
        Outstanding = ChequeRegisterRules.OutstandingCaption(summary, _symbol);

        // Tone is chosen by raw status: for example "bounced" gives "danger", and any status
        // outside the four listed gives "neutral". IsPostDated is only computed for outstanding
        // cheques, and a missing cheque date is passed on as null.
        Cards = ChequeRegisterRules.Filter(all, filter)
            .Select(c => new ChequeCard(
                Cheque: c,
                Number: "#" + c.ChequeNumber,
                Bank: string.IsNullOrEmpty(c.BankName) ? null : c.BankName,
                Party: ChequeRegisterRules.PartyLine(c),
                Subtitle: ChequeRegisterRules.CardSubtitle(c, now),
                Amount: Fmt.Money(c.Amount, _symbol),
                Pill: ChequeRegisterRules.Pill(c),
                Tone: c.Status switch
                {
                    "in_hand" => "warning",
                    "endorsed" => "info",
                    "cleared" => "success",
                    "bounced" => "danger",
                    _ => "neutral",
                },
                OffersClearAndBounce: ChequeRegisterRules.OffersClearAndBounce(c),
                OffersEndorse: ChequeRegisterRules.OffersEndorse(c),
                BounceLine: ChequeRegisterRules.BounceLine(c),
                IsPostDated: c.IsOutstanding
                    && ChequeRegisterRules.IsPostDated(c.ChequeDateValue is { } d
                        ? DateOnly.FromDateTime(d) : null, now)))
            .ToList();

        // IsEmpty and EmptyText are computed properties, so their change notices must be raised by
        // hand once Cards and Filter are set.
        OnPropertyChanged(nameof(IsEmpty));
        OnPropertyChanged(nameof(EmptyText));
    }

    /// <summary>
    /// Concurrent runs are allowed, so a second chip can be picked while an earlier load is still
    /// running.
    /// </summary>
    [RelayCommand(AllowConcurrentExecutions = true)]
    public Task Show(ChoiceChip? chip)
    {
        if (chip is null)
            return Task.CompletedTask;
        // Turns the empty key back into a null filter, reversing the mapping used when the chips
        // were built.
        Filter = chip.Key.Length == 0 ? null : chip.Key;
        return LoadAsync();
    }

    [RelayCommand]
    public async Task Clear(ChequeCard? card)
    {
        if (card is null || !Guard())
            return;

        var (user, permissions) = DomainUser;
        var cheque = card.Cheque;

        // Checked against the database clock's local date. Whether a question came back is also
        // passed to the service as its early-clear flag.
        var early = ChequeRegisterRules.EarlyClearQuestion(cheque, DateOnly.FromDateTime(Data.Db.Clock.LocalNow));
        if (early is not null && !await App.Dialogs.ConfirmAsync("Clear before its date?", early, "Clear anyway", false, "Cancel"))
            return;

        if (ChequeRegisterRules.ClearSettlesBothKhatas(cheque))
        {
            // An endorsed cheque settles both khatas; only ask whether it cleared.
            if (!await App.Dialogs.ConfirmAsync(
                    "Cheque cleared?",
                    ChequeRegisterRules.EndorsedClearQuestion(cheque), "Yes, it cleared", false, "Cancel"))
                return;

            // Run catches a DomainException and shows it as an error toast, and reloads only if
            // the write succeeds.
            await Run(() => new ChequeService(Data.Db).ClearEndorsed(user, permissions, cheque.Id, early is not null),
                "Both khatas settled");
            return;
        }

        // Only active bank accounts are offered as places to deposit the cheque.
        var accounts = new BankRepository(Data.Db).GetAccounts(activeOnly: true);
        var dialog = new ClearChequeDialog(card, accounts,
            account => new ChequeService(Data.Db).Clear(user, permissions, cheque.Id, account, early is not null));

        // A true result means the dialog ran the clear itself. Its Deposited value chooses which
        // of the two toasts is shown.
        if (await AskAsync<bool>(dialog))
        {
            App.Toasts.Success(dialog.Deposited ? "Cleared — deposited" : "Cleared — cash in the drawer", "Done");
            await LoadAsync();
        }
    }

    [RelayCommand]
    public async Task Bounce(ChequeCard? card)
    {
        if (card is null || !Guard())
            return;

        var (user, permissions) = DomainUser;
        var dialog = new BounceChequeDialog(card, reason =>
            new ChequeService(Data.Db).Bounce(user, permissions, card.Cheque.Id, reason));

        if (await AskAsync<bool>(dialog))
        {
            App.Toasts.Success("Marked bounced", "Done");
            await LoadAsync();
        }
    }

    [RelayCommand]
    public async Task Endorse(ChequeCard? card)
    {
        if (card is null || !Guard())
            return;

        var suppliers = new SupplierRepository(Data.Db).GetAll(activeOnly: true);
        // With no active suppliers there is nobody to endorse to, so the dialog is never opened.
        if (suppliers.Count == 0)
        {
            App.Toasts.Warning("No suppliers on file yet. Add the supplier first, then give them the cheque.", "Heads up");
            return;
        }

        var (user, permissions) = DomainUser;
        var dialog = new EndorseChequeDialog(card, suppliers, supplier =>
            new ChequeService(Data.Db).Endorse(user, permissions, card.Cheque.Id, supplier.Id));

        // Both a true result and a picked supplier are needed before the toast names that
        // supplier.
        if (await AskAsync<bool>(dialog) && dialog.Picked is { } supplier)
        {
            App.Toasts.Success(ChequeRegisterRules.GivenTo(supplier.Supplier.CompanyName), "Done");
            await LoadAsync();
        }
    }

    /// <summary>
    /// Every write command checks this first. When the permission is missing, it shows the denial
    /// text as a warning and returns false.
    /// </summary>
    private bool Guard()
    {
        if (Can("manageCheques"))
            return true;
        App.Toasts.Warning(Denial(AppAction.ManageCheques), "Not available for your role");
        return false;
    }

    /// <summary>
    /// Only DomainException is caught here; any other exception propagates to the caller, and then
    /// neither the success toast nor the reload happens.
    /// </summary>
    private async Task Run(Action write, string done)
    {
        try { write(); }
        catch (DomainException ex)
        {
            App.Toasts.Error(ex.Message, "Something went wrong");
            return;
        }
        App.Toasts.Success(done, "Done");
        await LoadAsync();
    }
}
