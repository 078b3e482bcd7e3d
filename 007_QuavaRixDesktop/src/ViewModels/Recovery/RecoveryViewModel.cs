using System.Collections.Generic;
using QuavaRix.Desktop;
using System.Threading.Tasks;
using QuavaRix.Desktop.Services;
using System;
using System.Globalization;
using CommunityToolkit.Mvvm.Input;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using QuavaRix.Desktop.ViewModels.Parties;
using QuavaRix.Desktop.ViewModels.Printing;
using QuavaRix.Desktop.Support;
using QuavaRix.Domain.Ledger;
using QuavaRix.Domain.Parties;
using QuavaRix.Domain.Recovery;
namespace QuavaRix.Desktop.ViewModels.Recovery;

// Recovery Management (V2 Recovery Management.dev.html): a tool — who owes,
// who to follow up today, record a payment, promise a date. The left rail is
// every customer with a pending balance; the right pane is the one selected's
// credit summary and statement. Everything an HTML modal carried — collect,
// promise, history — carries over as a dialog here.

[Page("recovery")]
public sealed partial class RecoveryViewModel(AppServices app, KhataBackend backend, PrintServices printing) : KhataPage(app, backend)
{
    // The parent's per-page services (print/remind) come along with the
    // scope, exactly like the Shop Khata's.
    private readonly PrintServices print = printing;

    private IReadOnlyList<Customer> _pending = [];
    /// <summary>
    /// Keyed by customer id, holding at most one promise per customer (see OpenPromises).
    /// </summary>
    private IReadOnlyDictionary<long, RecoveryPromise> _promises = new Dictionary<long, RecoveryPromise>();
    // The selected customer's whole ledger; Ledger below is what is on screen.
    private IReadOnlyList<RecoveryLedgerRow> _ledgerAll = [];

    // The statement's own recording range — independent of everything else on
    // the page, so narrowing it never moves the totals or the chips.
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasLedgerFilter))]
    public partial string LedgerSearch { get; set; } = string.Empty;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasLedgerFilter))]
    public partial DateTime? LedgerFrom { get; set; }
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasLedgerFilter))]
    public partial DateTime? LedgerTo { get; set; }

    /// <summary>True while a search or a range narrows the statement.</summary>
    public bool HasLedgerFilter => !string.IsNullOrWhiteSpace(LedgerSearch) || LedgerFrom is not null || LedgerTo is not null;

    /// <summary>
    /// Any change to search or range re-filters the loaded ledger without a backend query.
    /// </summary>
    partial void OnLedgerSearchChanged(string value) => ApplyLedgerFilter();
    partial void OnLedgerFromChanged(DateTime? value) => ApplyLedgerFilter();
    partial void OnLedgerToChanged(DateTime? value) => ApplyLedgerFilter();

    [ObservableProperty] public partial RecoveryOverview? Overview { get; set; }
    [ObservableProperty] public partial string Search { get; set; } = string.Empty;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CountText), nameof(IsListEmpty))]
    public partial IReadOnlyList<PendingRow> Rows { get; set; } = [];

    partial void OnOverviewChanged(RecoveryOverview? value)
    {
        // These texts are computed from Overview, so each needs its own change notice when
        // Overview is replaced.
        OnPropertyChanged(nameof(TotalPendingText));
        OnPropertyChanged(nameof(PartiesPendingText));
        OnPropertyChanged(nameof(TodayText));
        OnPropertyChanged(nameof(MonthText));
        OnPropertyChanged(nameof(FromShopsText));
    }

    /// <summary>
    /// The pending list is filtered in memory, so typing never reloads.
    /// </summary>
    partial void OnSearchChanged(string value) => Refilter();

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasSelection), nameof(NoSelection), nameof(Owes), nameof(Clear), nameof(MetaLine), nameof(Initial), nameof(ShowsPaymentDate), nameof(ShowsPromise))]
    public partial Customer? Selected { get; set; }
    [ObservableProperty] public partial IReadOnlyList<StatBox> Stats { get; set; } = [];
    [ObservableProperty] public partial string? LastPayment { get; set; }
    // What is promised for the selected customer, if anything — the Payment
    // Date panel reads it (V2 recovery_management.ui.png): the date stays what
    // was promised, and a late one reads as a follow-up rather than rewriting
    // the history. On every customer, owing or clear: paid up today is when
    // the follow-up matters most, which is the whole point of keeping it.
    [ObservableProperty]
    public partial RecoveryPromise? Promise { get; set; }

    partial void OnPromiseChanged(RecoveryPromise? value)
    {
        // PromiseLine, PromiseLate and PromiseWhen all depend on Promise and Today, and are raised
        // together.
        OnPropertyChanged(nameof(PromiseLine));
        OnPropertyChanged(nameof(PromiseLate));
        OnPropertyChanged(nameof(PromiseWhen));
        OnPropertyChanged(nameof(PromiseDateText));
        OnPropertyChanged(nameof(PromiseTip));
        OnPropertyChanged(nameof(ShowsPaymentDate));
        OnPropertyChanged(nameof(ShowsPromise));
    }

    // The credit score (shared and monthly-scored — RecoveryRules): the
    // candidate's own number, not overall standing. Chip on the Payment Date
    // panel and the summary card (V2 recovery_management.dev.html .credit-chip).
    [ObservableProperty]
    public partial int Score { get; set; } = 10;

    partial void OnScoreChanged(int value)
    {
        // The score texts are derived and are refreshed as one group.
        OnPropertyChanged(nameof(ScoreText));
        OnPropertyChanged(nameof(ScoreTone));
        OnPropertyChanged(nameof(ScoreGood));
        OnPropertyChanged(nameof(ScoreTip));
    }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(EntriesText), nameof(IsLedgerEmpty))]
    public partial IReadOnlyList<RecoveryLedgerRow> Ledger { get; set; } = [];
    /// <summary>
    /// A slot separate from MainSlot, so detail loads show their own loading state beside the
    /// list's.
    /// </summary>
    private const string DetailSlot = "detail";

    // Every way to narrow the statement, with "All" — recognisable from the
    // Cash Statement a cashier already knows (V2 recovery_management.dev.html
    // .fpills). The same formats the Domain's RecoveryLedgerStatement reads by.
    public IReadOnlyList<FilterChip> Filters { get; } =
        [.. RecoveryRules.LedgerFilters.Select(f => new FilterChip(f) { IsSelected = f == "All" })];
    /// <summary>
    /// Exactly one chip is kept selected, by SetFilter and by the initial "All".
    /// </summary>
    public string Filter => Filters.First(f => f.IsSelected).Label;

    public override string Title => "Recovery Management";
    public override string Subtitle => "Track credit, payments & pending recoveries";
    public override string Icon => "wallet";

    // Page-level totals (V2 recovery_management.dev.html .stat-chips), out of
    // the loaded pending list.
    public string TotalPendingText => Fmt.Money(Overview?.TotalPending ?? 0);
    public string PartiesPendingText => (Overview?.PendingCount ?? 0).ToString(CultureInfo.InvariantCulture);
    public string TodayText => Fmt.Money(Overview?.TodayRecovered ?? 0);
    public string MonthText => Fmt.Money(Overview?.MonthRecovered ?? 0);
    public string? FromShopsText => Overview is { PendingShops: > 0 } o ? "+ " + Fmt.Money(o.PendingShops) + " from shops" : null;
    public static string FromShopsTip => "Shop balances are included in the totals above. Collect from them in Shop Khata.";

    public string CountText => $"{Rows.Count} pending customers";
    /// <summary>
    /// IsLoaded keeps the empty-list message hidden until the first load finishes.
    /// </summary>
    public bool IsListEmpty => IsLoaded && Rows.Count == 0;
    public bool HasSelection => Selected != null;
    public bool NoSelection => Selected == null;
    public bool Owes => Selected is { Balance: > 0 };
    /// <summary>
    /// Zero counts as clear, as does an advance. Owes needs a balance above zero.
    /// </summary>
    public bool Clear => Selected is { Balance: <= 0 };
    public string Initial => KhataText.Initial(Selected?.Name);

    // The selected customer's relationship fields — the Father/Parent and
    // Village that tell apart two holders of the same name (V2
    // recovery_management.ui.png), next to the phone and
    // CNIC that identify them. Only what is recorded: an absent part shows
    // nothing rather than being invented.
    public string MetaLine
    {
        get
        {
            // With nothing selected the line is empty, and parts that are not recorded are skipped
            // by Join.
            if (Selected is not { } customer) return string.Empty;
            return KhataText.Join("  ·  ",
                customer.FatherName is { Length: > 0 } father ? "S/O " + father : null,
                customer.Village,
                customer.Phone,
                customer.Cnic);
        }
    }

    // One line for the Payment Date panel's promise display.
    public string? PromiseLine
    {
        get
        {
            if (Promise is not { } p) return null;
            // Overdue is judged against the backend's today, not the machine clock.
            string when = Fmt.Date(p.DueDate) + (PromiseLate ? "  ·  overdue" : string.Empty);
            string reason = (p.Note ?? string.Empty).Trim();
            return "Promised: " + when + (reason.Length > 0 ? "  ·  " + reason : string.Empty);
        }
    }
    public bool PromiseLate => Promise?.IsOverdueOn(Backend.Today) ?? false;

    // The promised date as a offset from today — "in 12 days", "today",
    // "9 days late" — shown beside the formatted date (V2
    // .pdate-when-chip).
    public string? PromiseWhen
    {
        get
        {
            if (Promise is not { } p) return null;
            // DaysLate is positive when late and negative when still ahead. A due date 12 days
            // ahead gives -12, shown as "in 12 days". One 9 days past, when overdue, gives "9 days
            // late".
            int days = p.DaysLate(Backend.Today);
            return PromiseLate ? $"{days} {(days == 1 ? "day" : "days")} late"
                : days == 0 ? "today"
                : $"in {-days} {(-days == 1 ? "day" : "days")}";
        }
    }
    public string PromiseDateText => Promise is { } p ? Fmt.Date(p.DueDate) : string.Empty;
    // Payment Date is what a customer owing has no promise of; Promise date
    // is shown once there is one on record (V2
    // ui_2026-06-02_11-03-34.png). Both hide until a selection owes.
    public bool ShowsPaymentDate => Owes && Promise == null;
    public bool ShowsPromise => Owes && Promise != null;
    /// <summary>
    /// The note doubles as the tooltip, and a blank note falls back to the action hint.
    /// </summary>
    public string PromiseTip => string.IsNullOrWhiteSpace(Promise?.Note) ? "Change the date" : Promise!.Note!.Trim();

    // The chip's face and tone — green while the standing is good, red below
    // it — from the same thresholds the score is banded by (RecoveryRules).
    public string ScoreText => CreditScore.ChipText(Score);
    public string ScoreTone => KhataText.ScoreTone(Score);
    public bool ScoreGood => CreditScore.StandingFor(Score) == CreditStanding.Good;
    public bool CanResetScore => Can("manageSettings");
    public string ScoreTip => CreditScore.StandingLabel(CreditScore.StandingFor(Score))
        + (CanResetScore ? " · click to reset" : string.Empty);

    /// <summary>
    /// With any filter set, the count reads "3 of 12 entries". Otherwise it reads "12 entries".
    /// </summary>
    public string EntriesText => HasLedgerFilter ? $"{Ledger.Count} of {_ledgerAll.Count} entries" : $"{Ledger.Count} entries";

    /// <summary>Clear the statement's own range and search — the count label's
    /// reset gesture, same as the Shop Khata's.</summary>
    [RelayCommand]
    private void ClearLedgerFilter() { LedgerSearch = string.Empty; LedgerFrom = null; LedgerTo = null; }

    private void ApplyLedgerFilter()
    {
        string q = LedgerSearch.Trim();
        DateTime? from = LedgerFrom?.Date, to = LedgerTo?.Date;
        // A reversed range is swapped — normalised rather than surprising.
        if (from != null && to != null && from > to) (from, to) = (to, from);
        Ledger = [.. _ledgerAll.Where(r =>
        {
            // Entries with no transaction date are never excluded by the range. Only the search
            // can drop them.
            if (from != null && r.Entry.TransactionDateValue is { } d1 && d1.Date < from) return false;
            if (to != null && r.Entry.TransactionDateValue is { } d2 && d2.Date > to) return false;
            return q.Length == 0 || r.Matches(q);
        })];
        OnPropertyChanged(nameof(EntriesText));
    }
    public bool IsLedgerEmpty => Ledger.Count == 0;

    protected override async Task OnLoadAsync()
    {
        await LoadOverview();
        // A reload keeps the chosen chip, so Refresh and post-payment reloads don't undo the
        // cashier's narrowing.
        if (Selected is { } keep) await LoadDetail(keep.Id, keepFilter: true);
    }

    private Task LoadOverview() => LoadDataAsync(
        () => (Backend.Overview(), Backend.PendingCustomers(), OpenPromises()),
        data =>
        {
            // All three results land together, so the rows are built against the promises fetched
            // with them.
            Overview = data.Item1;
            _pending = data.Item2;
            _promises = data.Item3;
            Refilter();
        },
        MainSlot);

    /// <summary>Where each customer stands against the payment date that fell
    /// due today and the ones coming up — one query each, against the roll.
    /// The first one found wins when a customer has more than one.</summary>
    private Dictionary<long, RecoveryPromise> OpenPromises()
    {
        Dictionary<long, RecoveryPromise> promises = [];
        // Today's due promises come before upcoming ones, and TryAdd keeps the first per customer.
        // So a promise due today outranks a later one for the same customer.
        foreach (PromiseRow row in Backend.DueOn(Backend.Today).Concat(Backend.Upcoming()))
            promises.TryAdd(row.Promise.CustomerId, row.Promise);
        return promises;
    }

    private void Refilter()
    {
        // Only the query and the name, village and note are lower-cased. The phone is compared as
        // stored.
        string q = Search.ToLowerInvariant();
        DateOnly today = Backend.Today;
        Rows = [.. _pending
            .Where(c => q.Length == 0
                || c.Name.ToLowerInvariant().Contains(q, StringComparison.Ordinal)
                || (c.Phone ?? string.Empty).Contains(q, StringComparison.Ordinal)
                || (c.Village ?? string.Empty).ToLowerInvariant().Contains(q, StringComparison.Ordinal)
                || (_promises.GetValueOrDefault(c.Id)?.Note ?? string.Empty).ToLowerInvariant().Contains(q, StringComparison.Ordinal))
            .Select(c => new PendingRow(c, _promises.GetValueOrDefault(c.Id), today) { IsSelected = c.Id == Selected?.Id })];
    }

    [RelayCommand(AllowConcurrentExecutions = true)]
    public Task Select(PendingRow? row)
    {
        if (row == null) return Task.CompletedTask;
        // Reset the chip, search and range before loading, so the new customer's statement opens
        // unfiltered. Each reset re-runs ApplyLedgerFilter on the previous ledger until the load
        // replaces it.
        SetFilter("All");   // a fresh statement, whatever range the last one had
        LedgerSearch = string.Empty;
        LedgerFrom = null;
        LedgerTo = null;
        // The detail load starts before the rows are re-marked, and its task is returned so the
        // command can be awaited. With concurrent executions allowed, a second click can start
        // while this load is still running.
        Task load = LoadDetail(row.Customer.Id, keepFilter: false);
        foreach (PendingRow r in Rows) r.IsSelected = r.Customer.Id == row.Customer.Id;
        return load;
    }

    /// <summary>Select the row for a given customer — used when an Auto
    /// Reminder failure is shown in context (see RecoveryRemind.PostFailure).
    /// A customer not in the pending list is selected all the same.</summary>
    public Task SelectCustomer(long customerId)
    {
        PendingRow? row = Rows.FirstOrDefault(r => r.Customer.Id == customerId);
        // A customer missing from the pending list gets a row with no promise and no date, so it
        // can still be selected. It is not added to Rows, so the left rail shows no highlight for
        // it.
        row ??= new PendingRow(Backend.Customer(customerId)!, null, null);
        return Select(row);
    }

    private Task LoadDetail(long customerId, bool keepFilter)
    {
        // The chip label is read here, on the calling thread, so the background query does not
        // read Filters while it runs.
        string filter = keepFilter ? Filter : "All";
        return LoadDataAsync(
            () =>
            {
                Customer? customer = Backend.Customer(customerId);
                // An unknown id gives an empty detail. Selected becomes null and the ledger is
                // cleared below, leaving no statement from a customer who is no longer shown.
                if (customer == null) return new RecoveryDetail(null, null, null, 0, []);
                return new RecoveryDetail(customer, Backend.Stats(customerId), Backend.OpenPromise(customerId), Backend.Score(customerId),
                    LedgerRows(customerId, filter));
            },
            detail =>
            {
                Selected = detail.Customer;
                // Stats, promise and score are left as they were here. Only the ledger is emptied.
                if (detail.Customer is not { } c || detail.Stats is not { } s)
                {
                    _ledgerAll = [];
                    ApplyLedgerFilter();
                    return;
                }
                Stats =
                [
                    new StatBox("Total Credit", Fmt.Money(s.TotalCredit), "danger"),
                    new StatBox("Recovered", Fmt.Money(s.TotalRecovered), "success"),
                    new StatBox(c.Balance < 0 ? "Advance Credit" : "Pending", Fmt.Money(Math.Abs(c.Balance)), c.Balance > 0 ? "warning" : c.Balance < 0 ? "info" : "success"),
                    new StatBox("Payments", $"{s.RecoveryCount} times", "brand"),
                ];
                // With no recorded payment, the line is null and hidden.
                LastPayment = s.LastRecovery is { } last ? "Last payment: " + KhataText.DateTime(last) : null;
                Promise = detail.Promise;
                Score = detail.Score;
                _ledgerAll = detail.Ledger;
                ApplyLedgerFilter();
            },
            DetailSlot);
    }

    private IReadOnlyList<RecoveryLedgerRow> LedgerRows(long customerId, string filter) =>
        [.. Backend.RecoveryLedgerChain(customerId, filter).Select(e => new RecoveryLedgerRow(e, Backend.Sale))];

    /// <summary>Narrow the selected customer's statement by entry format —
    /// V2 recovery_management.dev.html .fpills. Unlike <see cref="Select"/>
    /// this changes nothing else on the page: the search and date range are
    /// kept, and so is the stale-guard that keeps this from overlapping a
    /// reload fired a moment later.</summary>
    [RelayCommand(AllowConcurrentExecutions = true)]
    public Task ApplyFilter(FilterChip? chip)
    {
        if (chip == null || Selected is not { } customer) return Task.CompletedTask;
        SetFilter(chip.Label);
        // The id and label are copied before the lambda, so a selection change during the load
        // cannot change what this query asks for.
        long id = customer.Id;
        string filter = chip.Label;
        return LoadDataAsync(() => LedgerRows(id, filter), rows => { _ledgerAll = rows; ApplyLedgerFilter(); }, DetailSlot);
    }

    private void SetFilter(string label)
    {
        // Select a chip by label. A label matching no chip leaves none selected.
        foreach (FilterChip f in Filters) f.IsSelected = f.Label == label;
        OnPropertyChanged(nameof(Filter));
    }

    [RelayCommand]
    public Task Refresh() => LoadAsync();

    [RelayCommand]
    public async Task Collect()
    {
        // The customer is re-read from the backend so the dialog sees the current balance, not the
        // one cached on Selected.
        if (Selected is not { } picked || Backend.Customer(picked.Id) is not { } customer) return;
        await CollectPaymentAsync(customer, RecoveryEntryPoint.Selected, print, async () =>
        {
            await LoadOverview();
            await LoadDetail(customer.Id, keepFilter: true);
        });
    }

    // The selected customer's promised repayment date — the Payment Date
    // panel's date chip. Only ever an append; never edits history.
    [RelayCommand]
    public async Task PaymentDate()
    {
        // As with Collect, read fresh. The first open promise, if any, pre-fills the dialog as the
        // date being changed.
        if (Selected is not { } picked || Backend.Customer(picked.Id) is not { } customer) return;
        RecoveryPromise? open = Backend.Promises(customer.Id).FirstOrDefault(p => p.Status == PromiseStatus.Open);
        PromiseInput? input = await ShowAsync<PromiseInput>(new PromiseDialog(customer, open, Backend.Today));
        // A null result means the dialog was cancelled, so nothing is saved.
        if (input == null) return;
        // Try reports failure under the given title and returns false. Then there is no toast and
        // no reload.
        if (Try(() => Backend.AddPromise(User, input), "Payment date not saved"))
        {
            App.Toasts.Success("Payment date saved: " + Fmt.Date(input.DueDate), "Payment date");
            await LoadDetail(customer.Id, keepFilter: true);
        }
    }

    // Past promises and how each resolved — the history behind the score
    // (V2 recovery_management.dev.html's historyDialog). Opened from the
    // Score Info chip.
    [RelayCommand]
    public async Task History()
    {
        if (Selected is not { } customer) return;
        await ShowAsync<bool>(new PromiseHistoryDialog(customer, Backend.Promises(customer.Id), Backend.Today, Score));
    }

    // Clear a misjudged score penalty. Asks first, like an approval — a
    // destructive-ish correction nobody should do by accident — and appends
    // nothing else: the promise history keeps every missed date, it just
    // stops counting against the score from here on.
    [RelayCommand]
    public async Task ResetScore()
    {
        // The permission is checked again here, so the reset stays blocked even if the command is
        // invoked without the chip.
        if (Selected is not { } customer || !CanResetScore) return;
        bool confirmed = await App.Dialogs.ConfirmAsync("Reset credit score?",
            "The score goes back to 10 for this customer. Their promise history is kept — the missed dates stay visible, they simply stop counting against the score from now on.",
            "Reset to 10", danger: false, cancelLabel: "Cancel");
        if (!confirmed) return;
        if (Try(() => Backend.ResetScore(User, customer.Id), "Score not reset"))
        {
            App.Toasts.Success("Credit score reset to 10", "Credit score");
            // The score is read back from the backend, not set to 10, so the chip shows what was
            // actually stored.
            Score = Backend.Score(customer.Id);
        }
    }

    private sealed record RecoveryDetail(
        Customer? Customer,
        CustomerRecoveryStats? Stats,
        RecoveryPromise? Promise,
        int Score,
        IReadOnlyList<RecoveryLedgerRow> Ledger);
}
