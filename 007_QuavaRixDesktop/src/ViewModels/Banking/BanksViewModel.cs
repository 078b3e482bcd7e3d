using QuavaRix.Desktop.Services;
using QuavaRix.Desktop.Support;
using QuavaRix.Desktop.ViewModels.BackOffice;
using QuavaRix.Desktop.ViewModels.Printing;
using QuavaRix.Desktop.Startup;
using QuavaRix.Domain.Banking;
using QuavaRix.Domain.Settings;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using QuavaRix.Printing.Data;
using QuavaRix.Printing.Documents;
using QuavaRix.Printing.Files;
using QuavaRix.Printing.Layout;

namespace QuavaRix.Desktop.ViewModels.Banking;

/// <summary>
/// Wallets and Banks: the money the shop holds in bank accounts and mobile wallets, and
/// the entries a manager types as that money moves in and out.
///
/// One page, two states. The overview shows every active account as a card with its
/// balance, and the total held. Opening a card shows that one account on its own: its
/// opening balance, every money-in and money-out inside the chosen range, and its closing
/// balance.
///
/// <b>Printing.</b> The open account's statement, for the range on screen, can be saved
/// as a PDF (<c>SavePdf</c>) or sent to the printer (<c>PrintStatement</c>).
/// </summary>
[Page("banks")]
public sealed partial class BanksViewModel : BackOfficePage
{
    /// <summary>How long the confirmation toast stays up — longer than the default,
    /// because a manager wants to see where the PDF went before it fades.</summary>
    public const double SavedToastMs = 5000;

    /// <summary>
    /// Used for the print-side reader and the file saver, separate from the page's own Data.
    /// </summary>
    private readonly PrintServices _printing;

    /// <summary>The range the statement on screen was read for, read by the commands that
    /// save and print it. Not the two dates in the filter bar: those the manager may have
    /// edited since, and a PDF of dates they have not yet applied would be a lie.</summary>
    private (DateTime? From, DateTime? To) _shown;

    /// <summary>
    /// Shown until the first load replaces it with the shop's own currency symbol.
    /// </summary>
    private string _symbol = "Rs.";

    /// <summary>
    /// Empty until the first load reads the real settings.
    /// </summary>
    private ShopSettings _settings = new(new Dictionary<string, string>());

    public BanksViewModel(AppServices app, BackOfficeData data, PrintServices printing)
        : base(app, data) => _printing = printing;

    /// <summary>"Wallets &amp; Banks", or the open account's name on a statement.</summary>
    public override string Title => Open?.BankName ?? "Wallets & Banks";

    /// <summary>The overview says what the page is; a statement says whose it is — the
    /// title, the account number and the branch.</summary>
    public override string Subtitle => Open is { } a
        ? DetailLine(a)
        : "Bank accounts and mobile wallets the shop holds money in";

    /// <summary>
    /// The same icon name the bank cards use.
    /// </summary>
    public override string Icon => "landmark";

    /// <summary>The account whose statement is open; null while the overview shows.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsStatement), nameof(IsOverview), nameof(Title), nameof(Subtitle))]
    private BankAccount? _open;

    /// <summary>The account cards — wallets and banks alike, in one grid.</summary>
    [ObservableProperty] private IReadOnlyList<AccountCard> _accounts = [];

    /// <summary>The figure under the overview: every account's balance, added up.</summary>
    [ObservableProperty] private string _totalText = string.Empty;

    /// <summary>"Held across 4 accounts" — the money, and how it is split.</summary>
    [ObservableProperty] private string _heldText = string.Empty;

    /// <summary>The open account's entries, each with its running balance.</summary>
    [ObservableProperty] private IReadOnlyList<StatementRow> _entries = [];

    /// <summary>Opening / Money In / Money Out / Closing for the open account, recalculated
    /// for the chosen range.</summary>
    [ObservableProperty] private IReadOnlyList<StatementStat> _stats = [];

    /// <summary>Inclusive date range for the open account's statement, applied by
    /// <c>ApplyRange</c>.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsRanged), nameof(RangeLabel))]
    private DateTime? _from;

    /// <inheritdoc cref="From"/>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsRanged), nameof(RangeLabel))]
    private DateTime? _to;

    /// <summary>Busy-locks Save PDF and Print while one is being made, so a second press
    /// cannot start a second run.</summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SavePdfCommand), nameof(PrintStatementCommand))]
    private bool _pdfBusy;

    /// <summary>True while one account's statement is showing.</summary>
    public bool IsStatement => Open is not null;

    /// <summary>True while the overview is showing.</summary>
    public bool IsOverview => Open is null;

    /// <summary>True once the first load has finished and there is no account to show.</summary>
    public bool IsEmpty => IsLoaded && IsOverview && Accounts.Count == 0;

    /// <summary>True once a statement is open and the chosen range has no entries in it.</summary>
    public bool IsStatementEmpty => IsStatement && Entries.Count == 0;

    /// <summary>The overview's empty state.</summary>
    public string EmptyText =>
        "Add a bank account or an Easypaisa / JazzCash wallet with the balance it holds today, then record money in and out as it happens. Nothing else in QuavaRix writes here — these figures stay yours to match against the bank or the wallet app.";

    /// <summary>The empty state inside a statement that has no entries in the range.</summary>
    public string StatementEmptyText =>
        $"Use Money In or Money Out to record what the {(Open?.IsWallet == true ? "wallet app" : "bank")} shows.";

    /// <summary>The chosen range, or "All entries" while the range is clear.</summary>
    /// <summary>True once either end of the range is set.</summary>
    public bool IsRanged => From is not null || To is not null;

    public string RangeLabel => IsRanged
        ? $"{(From is { } f ? Fmt.Date(f) : "…")} — {(To is { } t ? Fmt.Date(t) : "…")}"
        : "All entries";

    /// <summary>The open account's balance.</summary>
    public string OpenBalanceText => Open is { } a ? Fmt.Money(a.Balance, _symbol) : string.Empty;

    /// <summary>True when the open account is overdrawn — shown in red.</summary>
    public bool OpenOverdrawn => Open is { } a && a.Balance < 0m;

    // -- picker ------------------------------------------------------------------------

    /// <summary>The first day the range picker offers: ten years back, or 1 Jan 2016 while
    /// no shop data is open.</summary>
    public DateTime FirstPickable => !Data.IsOpen ? new DateTime(2016, 1, 1) : new DateTime(Data.Now.Year - 10, 1, 1);

    /// <summary>The last day a statement can end at — today.</summary>
    public DateTime LastPickable => !Data.IsOpen ? DateTime.Today : Data.Now.Date;

    /// <summary>An account's title, number and branch on one line, leaving out the blank
    /// ones.</summary>
    public static string DetailLine(BankAccount a)
        => string.Join("  ·  ", new[] { a.AccountTitle, a.AccountNumber ?? string.Empty, a.Branch ?? string.Empty }.Where(t => t.Length > 0));

    // -- loading -----------------------------------------------------------------------

    protected override Task OnLoadAsync()
    {
        // Taken on the UI thread before the read starts, so the background read works from the
        // account and range as they were when the load began, even if the manager edits the boxes
        // meanwhile.
        var (account, permissions) = DomainUser;
        var openId = Open?.Id;
        var from = From;
        var to = To;

        return LoadDataAsync(() =>
        {
            var repo = new BankRepository(Data.Db);
            var settings = Data.Settings();
            // Null when the account was asked for but no longer exists. ShowStatement turns that
            // null into a return to the overview.
            var shown = openId is { } id ? repo.Statement(id, from, to) : null;
            var rows = shown is null
                ? new List<StatementRow>()
                : EntryRows(shown, settings.CurrencySymbol,
                    BankService.CanSeeDeleteEntryButton(account, permissions, settings));
            // The accounts and total are read even when a statement is open, so the cards are
            // current when the manager goes back.
            return (settings, repo.GetAccounts(true), repo.TotalHeld(), shown, rows);
        }, read =>
        {
            _settings = read.settings;
            _symbol = _settings.CurrencySymbol;

            var canClose = BankService.CanCloseAccount(account, permissions);
            Accounts = read.Item2.Select(a => new AccountCard(a,
                a.IsWallet ? "smartphone" : "landmark",
                a.BankName,
                a.AccountTitle,
                string.IsNullOrEmpty(a.AccountNumber) ? null : a.MaskedNumber,
                Fmt.Money(a.Balance, _symbol),
                a.Balance < 0m,
                canClose)).ToList();
            TotalText = Fmt.Money(read.Item3, _symbol);
            HeldText = read.Item2.Count == 0
                ? "No accounts yet"
                : $"Held across {read.Item2.Count} {(read.Item2.Count == 1 ? "account" : "accounts")}";

            // Only when a statement was requested. A null openId leaves the page on the overview
            // and skips the "no longer exists" warning.
            if (openId is not null) ShowStatement(read.shown, read.rows);

            // IsEmpty depends on IsLoaded and Accounts.Count, and neither change raises it on its
            // own, so it is raised here once both are set.
            OnPropertyChanged(nameof(IsEmpty));
        }, MainSlot);
    }

    /// <summary>Putting a statement on screen: the chosen range's figures and its entries,
    /// or back to the overview if the account no longer exists.</summary>
    private void ShowStatement(BankStatement? statement, IReadOnlyList<StatementRow> rows)
    {
        if (statement is null)
        {
            Open = null;
            App.Toasts.Warning("This account no longer exists.");
            return;
        }

        Open = statement.Account;
        // The range comes from the statement that was actually read, not from From / To. SavePdf
        // and PrintStatement print exactly what is on screen.
        _shown = (statement.From, statement.To);
        Entries = rows;
        Stats =
        [
            new StatementStat("Opening", Fmt.Money(statement.Opening, _symbol), "info", "flag"),
            new StatementStat("Money In", Fmt.Money(statement.MoneyIn, _symbol), "success", "arrow-down-left"),
            new StatementStat("Money Out", Fmt.Money(statement.MoneyOut, _symbol), "danger", "arrow-up-right"),
            new StatementStat("Closing", Fmt.Money(statement.Closing, _symbol), statement.Closing < 0m ? "danger" : "brand", "wallet")
        ];

        // These computed properties read Open, Entries and the symbol, none of which notify them,
        // so each is raised by hand after the new values are in.
        OnPropertyChanged(nameof(OpenBalanceText));
        OnPropertyChanged(nameof(OpenOverdrawn));
        OnPropertyChanged(nameof(IsStatementEmpty));
        OnPropertyChanged(nameof(StatementEmptyText));
    }

    /// <summary>One statement row: the category, reference and note the manager typed,
    /// or "Money In" / "Money Out" when there are none.</summary>
    private static List<StatementRow> EntryRows(BankStatement statement, string symbol, bool canRemove)
        => statement.Entries.Select(e =>
        {
            // Blank parts are dropped so no stray separators appear. For example, category "Rent",
            // no reference and note "Jan" give "Rent  ·  Jan".
            var details = string.Join("  ·  ", new[] { e.Category, e.Reference, e.Notes }.Where(t => !string.IsNullOrEmpty(t)));
            return new StatementRow(e,
                e.TxnDateValue is { } d ? Fmt.Date(d) : string.Empty,
                details.Length == 0 ? (e.IsIn ? "Money In" : "Money Out") : details,
                (e.IsIn ? "+" : "−") + " " + Fmt.Money(e.Amount, symbol),
                Fmt.Money(e.BalanceAfter, symbol),
                e.IsIn,
                e.BalanceAfter < 0m,
                e.HasSource,
                canRemove);
        }).ToList();

    /// <summary>Opens one account's statement, over its whole ledger.</summary>
    [RelayCommand(AllowConcurrentExecutions = true)]
    public Task OpenStatement(AccountCard? card)
    {
        if (card is null) return Task.CompletedTask;

        // The range is cleared so a newly opened account starts on its whole ledger, not the range
        // left over from the last one.
        From = To = null;
        Open = card.Account;
        return LoadAsync();
    }

    /// <summary>Takes the overview back over the screen.</summary>
    [RelayCommand(AllowConcurrentExecutions = true)]
    public Task BackToAccounts()
    {
        Open = null;
        // The old account's rows are dropped at once, so they cannot linger while the reload runs.
        Entries = [];
        return LoadAsync();
    }

    // -- the account commands ----------------------------------------------------------

    /// <summary>Adds a bank account or wallet.</summary>
    [RelayCommand]
    public async Task AddAccount()
    {
        var (user, permissions) = DomainUser;
        // The dialog runs the save itself. It returns true only when an account was created, and
        // only then does the page reload.
        var saved = await AskAsync<bool>(new AccountDialog(null, (_, input) =>
            new BankService(Data.Db).CreateAccount(user, permissions, input)));
        if (saved) await LoadAsync();
    }

    /// <summary>Edits an account's details through <see cref="BankService.UpdateAccount"/>.</summary>
    [RelayCommand]
    public async Task EditAccount(AccountCard? card)
    {
        // Called from a card on the overview, or with no card from inside an open statement.
        var account = card?.Account ?? Open;
        if (account is null) return;

        var (user, permissions) = DomainUser;
        // The id is captured from the account chosen before the dialog opens, so the update
        // targets that account even if the page changes meanwhile.
        var saved = await AskAsync<bool>(new AccountDialog(account, (_, input) =>
            new BankService(Data.Db).UpdateAccount(user, permissions, account.Id, input)));
        if (saved) await LoadAsync();
    }

    /// <summary>Closes an account: it stops turning up on this screen, but every entry
    /// already on it is kept.</summary>
    [RelayCommand]
    public async Task CloseAccount(AccountCard? card)
    {
        // CanClose is checked again here, so a command fired without the button still does
        // nothing.
        if (card is null || !card.CanClose) return;
        var a = card.Account;

        // Nothing is changed unless the manager confirms.
        if (!await App.Dialogs.ConfirmAsync("Close this account?",
            $"{a.BankName} — {a.AccountTitle} will be hidden from this screen. Its entries are kept, so its statement can still be printed if the bank ever asks.",
            "Close Account")) return;

        var (user, permissions) = DomainUser;
        // The page reloads only when the deactivation ran without error. A failure leaves the card
        // where it was.
        if (await RunAsync(() =>
            {
                new BankService(Data.Db).DeactivateAccount(user, permissions, a.Id);
                return Task.CompletedTask;
            }))
            await LoadAsync();
    }

    // -- save or print a statement -----------------------------------------------------

    private bool CanMakePdf => !PdfBusy;

    /// <summary>Writes the open account's statement — for the shown range — to the shop's
    /// statements folder, and says where it went.</summary>
    [RelayCommand(CanExecute = nameof(CanMakePdf))]
    public async Task SavePdf()
    {
        // Open and the range are copied before the first await. If the manager goes back or
        // applies a new range mid-run, this run still builds the statement it started with.
        var account = Open;
        if (account is null) return;
        var (from, to) = _shown;

        PdfBusy = true;
        try
        {
            // The reader is taken before Task.Run. Building and writing the PDF then run off the
            // UI thread.
            var data = _printing.Data();
            var path = await Task.Run(() =>
            {
                var (statement, document) = Build(data, account.Id, from, to);
                return _printing.Saved.SaveBankStatement(document, statement.Account, data.Now);
            });
            App.Toasts.Show("success", "Save PDF", DocumentFolders.StatementSaved(path), null, null, SavedToastMs);
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            AppLog.Error("Saving the bank statement", e);
            App.Toasts.Error(DocumentFolders.StatementFailed(e), "Save PDF");
        }
        finally
        {
            // In finally, so a failed save still releases both buttons.
            PdfBusy = false;
        }
    }

    /// <summary>Prints the open account's statement for the shown range, the same layout
    /// <see cref="SavePdf"/> writes.</summary>
    [RelayCommand(CanExecute = nameof(CanMakePdf))]
    public async Task PrintStatement()
    {
        var account = Open;
        if (account is null) return;
        var (from, to) = _shown;

        PdfBusy = true;
        try
        {
            // PrintActions is handed the failure message formatter, so errors while printing are
            // reported there rather than by this method.
            await PrintActions.PrintAsync(App, _printing,
                data => Build(data, account.Id, from, to).Item2,
                "Print Statement",
                DocumentFolders.StatementFailed);
        }
        finally
        {
            // Releases both buttons whether or not printing succeeded.
            PdfBusy = false;
        }
    }

    /// <summary>One builder for "the open account's range", shared by both commands so the
    /// writer and the printer can never lay two different things out.</summary>
    private static (BankStatement, PrintDocument) Build(PrintDataReader data, long accountId, DateTime? from, DateTime? to)
    {
        // An account closed or removed since the statement was read ends here. The throw reaches
        // the error toast of whichever command called Build.
        var statement = data.BankStatement(accountId, from, to)
            ?? throw new InvalidOperationException("This account no longer exists.");
        var shop = data.Shop();
        return (statement, BankStatementPdf.Build(statement, shop.Name, DocumentLogo.Load(shop.LogoPath), data.Now));
    }

    // -- entries (money in / money out) ------------------------------------------------

    /// <summary>Money that arrived — interest, a customer's cheque, a wallet cash-out.</summary>
    [RelayCommand] public Task MoneyIn() => AddEntry("in");

    /// <summary>Money that left — a deposit slip, bank charges, a wallet top-up.</summary>
    [RelayCommand] public Task MoneyOut() => AddEntry("out");

    private async Task AddEntry(string direction)
    {
        var account = Open;
        if (account is null) return;
        var (user, permissions) = DomainUser;

        // The direction string "in" or "out" and the current time are passed to the dialog, which
        // does the save. The page reloads only on success.
        var saved = await AskAsync<bool>(new EntryDialog(account, direction, Data.Now, _symbol, input =>
            new BankService(Data.Db).AddEntry(user, permissions, input)));
        if (saved) await LoadAsync();
    }

    // -- statement range ---------------------------------------------------------------

    /// <summary>Reads the statement again using whatever is in the From / To boxes. A
    /// half-typed pair changes nothing before the statement is re-read.</summary>
    [RelayCommand(AllowConcurrentExecutions = true)]
    private Task ApplyRange()
    {
        if (From is { } f && To is { } t)
        {
            // Only a complete pair is normalised. The returned dates are written back to the
            // boxes, so they show the period actually read. A one-sided range goes to the load as
            // typed.
            var (a, b) = BankRepository.StatementPeriod(DateOnly.FromDateTime(f), DateOnly.FromDateTime(t));
            From = a;
            To = b;
        }
        // Runs with or without a complete pair. A null end means that side of the range is open.
        return LoadAsync();
    }

    /// <summary>Both dates off, back to the whole ledger.</summary>
    [RelayCommand(AllowConcurrentExecutions = true)]
    private Task ClearRange()
    {
        // Both dates must be null before the reload, so the whole ledger is read.
        From = To = null;
        return LoadAsync();
    }

    /// <summary>Shows where one entry came from, read off the database as it is right then.
    /// The dialog can step to that entry's day in the day book.</summary>
    [RelayCommand]
    public async Task ShowSource(StatementRow? row)
    {
        // Needs both an entry with a source and an open account, whose short label the dialog
        // shows.
        if (row is not { HasSource: true } || Open is not { } account) return;

        // Read at the moment of the click, so the dialog reflects the database now, not the state
        // when the statement loaded.
        var source = Data.Db.Read(s => EntrySources.Load(s, row.Entry));
        var dialog = new EntrySourceDialog(row.Entry, account.ShortLabel, source, _symbol);
        // Navigation happens only when the dialog closes with true and has chosen a day.
        if (await AskAsync<bool>(dialog) && dialog.Day is { } day)
        {
            await App.Navigator.GoAsync("dayBook",
                new Dictionary<string, string> { ["day"] = day.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) });
        }
    }

    /// <summary>Removes one entry from the statement after confirmation; the balances
    /// after it are recalculated.</summary>
    [RelayCommand]
    public async Task RemoveEntry(StatementRow? row)
    {
        // CanRemove was worked out when the rows were built. It only hides the button.
        if (row is null || !row.CanRemove) return;

        // The permission is checked again at the moment of removal, because it may have changed
        // since the rows were built.
        if (!Can("manageBankAccounts"))
        {
            App.Toasts.Warning("You do not have permission to remove an entry.");
            return;
        }

        var e = row.Entry;
        if (!await App.Dialogs.ConfirmAsync("Remove this entry?",
            $"{(e.IsIn ? "Money in" : "Money out")} of {Fmt.Money(e.Amount, _symbol)} on {row.Date} will be removed, and the balances after it recalculated.",
            "Remove"))
        {
            return;
        }

        var (user, permissions) = DomainUser;
        if (await RunAsync(() =>
            {
                // The balances after the entry are recalculated when the page reloads after a
                // successful run.
                new BankService(Data.Db).DeleteEntry(user, permissions, e.Id);
                return Task.CompletedTask;
            }))
            await LoadAsync();
    }
}

/// <summary>One account, as it is drawn as a card on the overview.</summary>
public sealed record AccountCard(BankAccount Account, string Icon, string BankName,
    string AccountTitle, string? Number, string BalanceText, bool Overdrawn, bool CanClose);

/// <summary>One of the open account's money-in or money-out rows, as drawn on its statement.</summary>
/// <param name="Entry">The entry itself, for the source and remove commands.</param>
/// <param name="Date">The entry's transaction date, or empty when there is none.</param>
/// <param name="Details">The category, reference and note joined, or "Money In" /
/// "Money Out" when all are blank.</param>
/// <param name="AmountText">The entry's amount, signed for its direction.</param>
/// <param name="BalanceText">The running balance once this entry has been applied.</param>
/// <param name="IsIn">Money in, for the amount's colour.</param>
/// <param name="Overdrawn">This entry took the account overdrawn, for the balance's colour.</param>
/// <param name="HasSource">Whether the entry has a source that can be shown.</param>
/// <param name="CanRemove">Whether this row shows a remove button; RemoveEntry checks
/// again before it acts.</param>
public sealed record StatementRow(BankTransaction Entry, string Date, string Details, string AmountText,
    string BalanceText, bool IsIn, bool Overdrawn, bool HasSource, bool CanRemove);

/// <summary>
/// A labelled summary figure for the statement screen; Value arrives already formatted, and Tone
/// and Glyph are display hints.
/// </summary>
public sealed record StatementStat(string Label, string Value, string Tone, string Glyph);
