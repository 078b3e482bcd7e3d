using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using QuavaRix.Desktop.Services;
using QuavaRix.Desktop.Support;
using QuavaRix.Desktop.ViewModels.BackOffice;
using QuavaRix.Desktop.ViewModels.Branches;
using QuavaRix.Domain.DayBook;

namespace QuavaRix.Desktop.ViewModels.DayBook;

/// <summary>
/// One day's cash account, drawn without the live churn of a sale. The point of it is
/// the closing figure: what the drawer should hold at the end of the day, and the chance
/// to count it and write down the difference.
///
/// A day is reached by navigating: the page takes its date from the "day" parameter
/// ("dayBook?day=2026-05-17") and falls back on today when there is none it can use.
/// </summary>
[Page("dayBook")]
public sealed partial class DayBookViewModel : BackOfficePage
{
    public const string DayParam = "day";

    [ObservableProperty][NotifyPropertyChangedFor(nameof(DateLabel), nameof(CanGoNext), nameof(PickedDate))]
    private DateOnly _day;

    [ObservableProperty] private DayBookDay? _book;

    /// The money lines, in the order they read: the cash the day began with and what it
    /// did to it, then the money that never came near the drawer.
    public IReadOnlyList<MoneyLine> Movement { get; private set; } = Array.Empty<MoneyLine>();
    public IReadOnlyList<MoneyLine> Banked { get; private set; } = Array.Empty<MoneyLine>();

    /// Set once the screen has taken its date from the navigation.
    private bool _dayChosen;
    private DrawerScope _drawer;
    private bool _shopKeepsSeparateDrawers;

    /// Every counter's drawer for the day against the whole shop's line, when the day's
    /// picture carries them. Null otherwise.
    private DayBookDrawers? _drawers;

    public override bool ReloadsOnShopChange => true;

    public DayBookViewModel(AppServices app, BackOfficeData data, BranchSession? branches = null) : base(app, data)
    {
        Branches = new(branches ?? new BranchSession(),
            () => Can(Domain.Branches.BranchRights.Code(Domain.Branches.BranchAction.AllBranches)));
        Branches.Picked += (_, _) => LoadAsync();
    }

    public BranchFilter Branches { get; }

    public override string Title => "Day Book";
    public override string Subtitle => "Cash in the drawer, counted against what the software expects";
    public override string Icon => "book-open";

    /// <summary>
    /// Before the data is open, today is taken from the local clock instead of the data's own date.
    /// </summary>
    public DateOnly Today => Data.IsOpen ? Data.Today : DateOnly.FromDateTime(DateTime.Now);
    private string _symbol = "Rs.";

    /// The day as someone names it: "Today" rather than the date, and the date otherwise.
    public string DateLabel => DayBookRules.ShowsToday(Day, Today) ? "Today" : Fmt.Date(Day);

    /// Tomorrow's book is empty by definition, so the screen never moves past today.
    public bool CanGoNext => DayBookRules.CanGoNext(Day, Today) && Day < Today;

    /// The calendar's bounds: never earlier than the first day a book can exist, never
    /// later than today. The view binds them here and decides nothing itself.
    public DateTime FirstPickable => DayBookRules.FirstPickableDay.ToDateTime(TimeOnly.MinValue);
    public DateTime LastPickable => Today.ToDateTime(TimeOnly.MinValue);

    /// The calendar's selection: the day on show. Picking another day within the bounds
    /// opens that day.
    public DateTime? PickedDate
    {
        get => Day.ToDateTime(TimeOnly.MinValue);
        set
        {
            if (value is null) return;
            var chosen = DateOnly.FromDateTime(value.Value);
            // Only a real change of day inside the calendar's bounds navigates. Setting the same
            // day again, as the binding does after a load, starts no reload, and a date outside
            // the bounds is ignored.
            if (chosen != Day && chosen <= Today && chosen >= DayBookRules.FirstPickableDay)
                _ = GoToAsync(chosen);
        }
    }

    public bool IsClosed => Book?.IsClosed == true;

    /// Which drawer this counter is looking at, named for the counter.
    public string? DrawerLabel => Book is null
        ? null : DayBookRules.DrawerLabel(_drawer, _shopKeepsSeparateDrawers);

    /// Every counter's drawer on this page: shown when there are drawers to show and this
    /// is the main counter, or no counter is set.
    public bool ShowsDrawers => _drawers is not null &&
                                Data.Db.Counter is not { IsMain: false };

    public string DrawersTitle => "Drawers on this day";
    public string DrawersCaption =>
        "Each counter counts and closes its own drawer. The whole shop's line is the " +
        "shop's day book, which the reports and older QuavaRix read: the drawers added up.";

    public IReadOnlyList<DrawerLine> DrawerLines { get; private set; } = Array.Empty<DrawerLine>();
    public DrawerLine? ShopDrawerLine { get; private set; }

    /// The opening line of the headline card, phrased for how the day is doing. Owned
    /// here, so the tone follows the rule when the rule's numbers change.
    public string Headline => Book is not { } d ? string.Empty : DayBookRules.Headline(d);

    /// <summary>
    /// Only a closed day takes a result tone: balanced is success, short (a negative variance) is
    /// danger, over is warning. An open day stays on the brand tone.
    /// </summary>
    public string HeroTone => Book is { IsClosed: true } d
        ? d.Balances is true ? "success"
          : d.Variance is < 0m ? "danger"
          : "warning"
        : "brand";

    public string HeroGlyph => IsClosed ? "lock" : "wallet";

    public string? ClosedPill => Book?.ClosedAt is { } at ? "Closed " + Fmt.Date(at) : null;

    public string ExpectedText => Book is not { } d ? string.Empty : Fmt.Money(d.ExpectedCash, _symbol);
    public string HeroCaption => IsClosed ? "Expected in the drawer at close" : "Cash that should be in the drawer right now";

    public bool ShowsCount => Book is { } d && d.CountedCash is not null;
    public string CountedText => Book?.CountedCash is { } counted ? Fmt.Money(counted, _symbol) : string.Empty;
    public string DifferenceLabel => Book is not { } d ? string.Empty : DayBookRules.DifferenceLabel(d);
    public string DifferenceText => Book is not { } d ? string.Empty : Fmt.Money(DayBookRules.DifferenceAmount(d), _symbol);
    public string? Advice => Book is { } d && ShowsCount ? DayBookRules.Advice(d) : null;
    public string? ClosingNote => Book is { } d ? DayBookRules.ClosingNote(d) : null;
    public string? AdvanceFootnote => Book is { } d && DayBookRules.ShowsAdvanceFootnote(d) ? DayBookRules.AdvanceFootnote(_symbol, Fmt.Number(d.AdvanceSales), Fmt.Number(d.TotalSales)) : null;
    public string? CreditFootnote => Book is { } d && DayBookRules.ShowsCreditFootnote(d) ? DayBookRules.CreditFootnote(_symbol, Fmt.Number(d.CreditSales)) : null;

    public bool ShowsBanked => Book is { } d && DayBookRules.ShowsWithoutCashCard(d);
    public string BankedSubtitle => "Easypaisa, JazzCash, bank transfer and cheque. Real money, but never in the drawer — so none of it is part of the count.";

    /// Closing a day writes it. Without the right to do that the screen is still here to
    /// read a day book, and in place of the actions it says where the right is to be had.
    public bool MayAct => Can("closeDay");
    public string NoPermissionText => DayBookRules.NoPermissionText;
    public string ActionsTitle => MayAct
        ? (IsClosed ? "This day is closed" : "Closing the day")
        : "Closing the day";
    public bool ShowsOpenActions => MayAct && !IsClosed;
    public bool ShowsReopen => MayAct && IsClosed;

    protected override Task OnLoadAsync()
    {
        if (!_dayChosen)
        {
            // Navigation may name the day to open on. The date is still checked, because
            // the parameter is a plain string and what is in it is what the sender wrote;
            // anything unusable opens on today.
            Day = DateOnly.TryParseExact(Param(DayParam), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var asked)
                  && asked <= Data.Today && asked >= DayBookRules.FirstPickableDay
                ? asked
                : Data.Today;
            // Marked once, so later reloads (shop change, branch pick, after closing) keep the day
            // on show instead of reading the navigation parameter again and jumping back.
            _dayChosen = true;
        }

        // The user and the day are copied out before the background read, so the work runs on the
        // values from the moment the load began even if Day changes meanwhile.
        var (account, permissions) = DomainUser;
        var day = Day;
        Branches.Refresh();
        return LoadDataAsync(() =>
            {
                // The branch chosen in the filter is in force only for the read inside this scope,
                // covering both the settings and the day's picture.
                using (Branches.Enter())
                    return (CurrencySymbol: Data.Settings().CurrencySymbol,
                        Picture: new DayBookService(Data.Db).Picture(account, permissions, day));
            },
            read =>
        {
            // Every field is replaced from the same read before Present runs, so the symbol, the
            // drawer scope and the drawer lines never mix two loads.
            _symbol = read.CurrencySymbol;
            _drawer = read.Picture.Drawer;
            _shopKeepsSeparateDrawers = read.Picture.ShopKeepsSeparateDrawers;
            _drawers = read.Picture.Drawers;
            Book = read.Picture.Book;
            Present();
        }, MainSlot);
    }

    /// Navigate to a named day. The only way this screen is driven: the buttons and the
    /// calendar picker.
    private async Task GoToAsync(DateOnly day)
    {
        Day = day;
        _dayChosen = true;
        await LoadAsync();
    }

    /// <summary>
    /// Concurrent runs are allowed so quick repeated clicks each navigate; the last load to finish
    /// decides what is shown.
    /// </summary>
    [RelayCommand(AllowConcurrentExecutions = true)] private Task PreviousDay() => GoToAsync(Day.AddDays(-1));
    /// <summary>
    /// Checked again here as well as on the button, so a queued or repeated command cannot move
    /// past today.
    /// </summary>
    [RelayCommand(AllowConcurrentExecutions = true)] private Task NextDay() => CanGoNext ? GoToAsync(Day.AddDays(1)) : Task.CompletedTask;
    [RelayCommand(AllowConcurrentExecutions = true)] private Task GoToday() => GoToAsync(Today);

    [RelayCommand]
    public async Task CountAndClose()
    {
        // The book is taken once up front: the dialog is given the expected cash as it stood when
        // the command started, and a missing book or missing right ends the command with no
        // dialog.
        var day = Book; if (day == null || !MayAct) return;
        var (account, permissions) = DomainUser;
        // The date is captured before the dialog opens, so the close is written for the day that
        // was on show when the user chose to close it.
        var date = Day;
        var make = (decimal counted, string note) =>
        {
            new DayBookService(Data.Db).CloseDay(account, permissions, date, counted, note);
        };
        // The toast and reload run only when the dialog reports true, so a cancelled count leaves
        // the screen as it was.
        if (await AskAsync<bool>(new CountDialog(day.ExpectedCash, _symbol, make)))
        {
            App.Toasts.Success($"{Fmt.Date(date)} is closed.", "Day closed");
            await LoadAsync();
        }
    }

    [RelayCommand]
    public async Task SetOpening()
    {
        var day = Book; if (day == null || !MayAct) return;
        var (account, permissions) = DomainUser;
        var date = Day;
        var make = (decimal amount, long? _) =>
        {
            new DayBookService(Data.Db).AddOpeningCash(account, permissions, date, amount);
        };
        if (await AskAsync<bool>(new AmountDialog("Add to Opening Cash", "wallet",
            DayBookRules.EntryHint("In the drawer so far", Fmt.Money(day.OpeningCash, _symbol)), _symbol, 0m, null, make)))
            await LoadAsync();
    }

    [RelayCommand]
    public async Task CashToBank()
    {
        var day = Book; if (day == null || !MayAct) return;
        var (account, permissions) = DomainUser;
        var db = Data.Db;
        var accounts = new Domain.Banking.BankRepository(db).GetAccounts(true);
        // Whether postings go to accounts is read before the dialog, and is handed to the picker
        // with the list of accounts.
        var posts = db.Read<bool>(Domain.Banking.AccountPosting.IsEnabled);

        var accountPicker = new AccountChoice(accounts, posts,
            method: "Bank Transfer", selected: null);

        var date = Day;
        var make = (decimal amount, long? accountId) =>
        {
            new DayBookService(Data.Db).AddBankDeposit(account, permissions, date, amount, accountId);
        };
        if (await AskAsync<bool>(new AmountDialog("Cash Taken to the Bank", "landmark",
            DayBookRules.EntryHint("Banked today so far", Fmt.Money(day.BankDeposit, _symbol)), _symbol, 0m, accountPicker, make)))
            await LoadAsync();
    }

    [RelayCommand]
    public async Task Reopen()
    {
        // The right and the closed state are checked again here, since a command can be invoked
        // when the button would be hidden.
        if (!MayAct || !IsClosed) return;
        if (!await App.Dialogs.ConfirmAsync(
                "Reopen this day?",
                "The counted figure will be cleared and the day can be closed again. The change is recorded.",
                "Reopen", false, "Cancel"))
            return;
        var (account, permissions) = DomainUser;
        // Day is read when the action runs, after the confirmation, so the reopen applies to the
        // day on show at that moment.
        if (await RunAsync(() => { new DayBookService(Data.Db).ReopenDay(account, permissions, Day); return Task.CompletedTask; }))
            await LoadAsync();
    }

    private void Present()
    {
        // A sign in front of a value is what separates money out from money in. Written
        // out rather than imported: it is presentation, and MoneyLine takes strings.
        string M(decimal v, string sign) => $"{sign} {_symbol} {Fmt.Number(v)}".TrimStart();

        // Every line the rules ask for, labelled and signed. The order is the order a
        // person reasons about a drawer in: what it began with, what came out of it, and
        // what the day did to money that never came near it.
        if (Book is { } d)
        {
            var movement = new List<MoneyLine>
            {
                new("Opening cash",                 M(d.OpeningCash, string.Empty),     false, false, false, false),
                new("Cash sales",                   M(d.CashSales, "+"),                false, false, true,  false),
                new("Recovery in cash",             M(d.CashRecovery, "+"),             false, false, false, false),
                new("Expenses paid in cash",        M(d.CashExpenses, "−"),             true,  false, true,  false),
                new("Purchases paid in cash",       M(d.CashPurchases, "−"),            true,  false, false, false),
                new("Supplier payments in cash",    M(d.CashSupplierPayments, "−"),     true,  false, false, false),
            };
            // Loans and payments to shops appear only when the rules ask for them, so a day
            // without them keeps the shorter list.
            if (DayBookRules.ShowsCashLoans(d))
                movement.Add(new("Lent to customers in cash", M(d.CashLoans, "−"),        true,  false, false, false));
            if (DayBookRules.ShowsCashShopPayments(d))
                movement.Add(new("Paid to shops in cash", M(d.CashShopPayments, "−"),     true,  false, false, false));
            // The deposit is always a line here, even at zero, because it is the cash that left
            // the drawer for the bank.
            movement.Add(new("Taken to the bank",        M(d.BankDeposit, "−"),           true,  false, false, false));

            Movement = movement;
            var banked = new List<MoneyLine>
            {
                new("In",                           string.Empty,                       false, false, false, true),
                new("Sales",                        M(d.BankedSales, string.Empty),     false, false, false, false),
                new("Recovery",                     M(d.BankedRecovery, string.Empty),  false, false, false, false),
            };
            // The same deposit can show again among the money that never reached the drawer, where
            // it counts as money in; it is shown there only when the rules say so.
            if (DayBookRules.ShowsDepositLine(d))
                banked.Add(new("Cash taken to the bank", M(d.BankDeposit, string.Empty),  false, false, false, false));
            banked.Add(new("Total in",                   M(d.BankedIn, string.Empty),     false, true,  false, false));
            // "In" and "Out" carry no amount; they head the groups below them.
            banked.Add(new("Out",                        string.Empty,                    false, false, true,  true));
            banked.Add(new("Purchases",                  M(d.BankedPurchases, string.Empty), false, false, false, false));
            banked.Add(new("Supplier payments",          M(d.BankedSupplierPayments, string.Empty), false, false, false, false));
            if (DayBookRules.ShowsBankedLoans(d))
                banked.Add(new("Lent to customers",      M(d.BankedLoans, string.Empty),  false, false, false, false));
            if (DayBookRules.ShowsBankedShopPayments(d))
                banked.Add(new("Paid to shops",          M(d.BankedShopPayments, string.Empty), false, false, false, false));
            banked.Add(new("Total out",                  M(d.BankedOut, string.Empty),    false, true,  false, false));

            Banked = banked;
        }
        else
        {
            Movement = Array.Empty<MoneyLine>();
            Banked = Array.Empty<MoneyLine>();
        }

        if (_drawers is { } drawers)
        {
            // The counter this screen reads from is marked as this counter's own line.
            var readingOn = Data.Db.Counter?.Id ?? "main";
            DrawerLines = drawers.Drawers.Select(d =>
                Line(d.Name, d.Day, d.Started, isThisCounter: d.CounterId == readingOn, isTotal: false)).ToList();
            // The whole shop's line always counts as started and is never marked as this
            // counter's, since it stands for all of them added up.
            ShopDrawerLine = Line("Whole shop", drawers.Shop, started: true, isThisCounter: false, isTotal: true);
        }
        else
        {
            DrawerLines = Array.Empty<DrawerLine>();
            ShopDrawerLine = null;
        }

        // An empty property name tells every binding to re-read, so all the derived texts, tones
        // and flags above follow the new book and drawers in one pass rather than each being
        // raised by hand.
        OnPropertyChanged(string.Empty);
    }

    /// One drawer's row, in the shop's currency, with the status the rules give it.
    private DrawerLine Line(string name, DayBookDay day, bool started, bool isThisCounter, bool isTotal)
    {
        // Status and tone come from the rules together, so a row's wording and colour cannot
        // disagree.
        var (status, tone) = DayBookRules.DrawerStatus(day, started);
        return new(name,
            Fmt.Money(day.OpeningCash, _symbol),
            Fmt.Money(day.ExpectedCash, _symbol),
            day.CountedCash is { } counted ? Fmt.Money(counted, _symbol) : "—",
            status, tone, isThisCounter, isTotal);
    }
    public string ExpectedLine => Book is not { } d ? string.Empty : $"{_symbol} {Fmt.Number(d.ExpectedCash)}";
    public string NetLabel => Book is not { } d ? string.Empty : DayBookRules.Net(d).Label;
    public string NetText => Book is not { } d ? string.Empty : $"{_symbol} {Fmt.Number(DayBookRules.Net(d).Amount)}";
}
