using QuavaRix.Core;
using QuavaRix.Desktop.Services;
using QuavaRix.Desktop.Support;
using QuavaRix.Desktop.ViewModels.Parties;
using QuavaRix.Domain.Banking;
using QuavaRix.Domain.Cheques;
using QuavaRix.Domain.Expenses;
using QuavaRix.Domain.Parties;
using QuavaRix.Domain.Payments;
using QuavaRix.Domain.Purchases;
using QuavaRix.Domain.Recovery;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace QuavaRix.Desktop.ViewModels.Payments;

/// <summary>
/// The page that records money coming in and going out: against a customer, supplier or shop khata, or as
/// an expense that belongs to no one.
/// </summary>
[Page("payments")]
public sealed partial class PaymentsViewModel : KhataPage
{
    private IReadOnlyList<Customer> _customers = [];
    private IReadOnlyList<Supplier> _suppliers = [];
    private IReadOnlyList<Shop> _shops = [];
    private IReadOnlyList<BankAccount> _accounts = [];

    /// <summary>The highlighted row in the picker, or -1 for none.</summary>
    private int _highlight = -1;

    /// <summary>
    /// False until cheques are switched on in the settings, which hides the cheque option.
    /// </summary>
    private bool _chequeModule;

    /// <summary>The auto-post setting, which together with the method decides whether an account is asked for.</summary>
    private bool _autoPost;

    public PaymentsViewModel(AppServices app, KhataBackend backend) : base(app, backend)
    {
        Parties = [];
        Methods = [];
    }

    public override string Title => "Payments";
    public override string Subtitle =>
        "Money in and money out, whoever it is with";
    public override string Icon => "arrow-down-up";

    /// <summary>True when the page is recording money coming in.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsOut),
        nameof(RecordLabel), nameof(RecordTone), nameof(RecordIcon), nameof(AsksPrNumber))]
    private bool _isIn = true;

    /// <summary>The parties offered for the current direction.</summary>
    public IReadOnlyList<PartyChoice> Parties { get; private set; }

    public IReadOnlyList<MethodChoice> Methods { get; private set; }

    /// <summary>The inverse of IsIn.</summary>
    public bool IsOut => !IsIn;

    /// <summary>
    /// Only a payment made to a supplier asks for the supplier's voucher number.
    /// </summary>
    public bool AsksPrNumber => IsOut && Party == PaymentParty.Supplier;

    /// <summary>The picker's search text; the matches narrow as it changes.</summary>
    [ObservableProperty] private string _query = string.Empty;

    [ObservableProperty] private IReadOnlyList<PartyOption> _matches = [];
    [ObservableProperty, NotifyPropertyChangedFor(nameof(AsksPrNumber), nameof(SupportsMethod), nameof(IsExpense),
        nameof(PartyLabel), nameof(PartyIcon), nameof(ShowsPicker))]
    private PaymentParty _party;

    /// <summary>The customer, shop or supplier the money is with — null until one is picked.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasSelection),
        nameof(SelectionText), nameof(StandingText), nameof(ShowsPicker))]
    [NotifyCanExecuteChangedFor(nameof(RecordCommand))]
    private PartyOption? _selected;

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(RecordCommand))]
    private string _amountText = string.Empty;

    [ObservableProperty] private DateTime? _date;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowsAccount),
        nameof(ShownAccount), nameof(AccountText), nameof(AccountIcon), nameof(AccountMissing), nameof(NoAccounts),
        nameof(MethodNote))]
    private string _method = "Cash";

    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShownAccount),
        nameof(AccountText), nameof(AccountIcon), nameof(AccountMissing))]
    private long? _accountId;
    [ObservableProperty] private string _note = string.Empty;

    /// <summary>The supplier's own voucher number — asked for only when it is a supplier payment.</summary>
    [ObservableProperty] private string _prNumber = string.Empty;

    /// <summary>The expense's category — an expense is no one's, so there is no party to choose instead.</summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(RecordCommand))]
    private string _category = string.Empty;

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(RecordCommand))]
    private bool _isSaving;

    /// <summary>The earliest date the date field offers.</summary>
    public DateTime FirstDate => new(2020, 1, 1);

    /// <summary>The latest date the date field offers: the shop's today.</summary>
    public DateTime LastDate => Backend.Today.ToDateTime(TimeOnly.MinValue);

    public bool IsExpense => Party == PaymentParty.Expense;

    public string PartyLabel => Party switch
    {
        PaymentParty.Customer => "Customer",
        PaymentParty.Supplier => "Supplier",
        PaymentParty.Shop => "Shop",
        _ => "What for?",
    };

    public string PartyIcon => Party switch
    {
        PaymentParty.Customer => "user",
        PaymentParty.Supplier => "truck",
        PaymentParty.Shop => "store",
        _ => "receipt",
    };

    public bool HasSelection => Selected is not null;

    public bool ShowsPicker => !IsExpense && Selected is null;

    public string? SelectionText => Selected?.Display;

    /// <summary>Where the picked party stands with the shop.</summary>
    public string? StandingText
    {
        get
        {
            switch (Selected?.Record)
            {
                case Customer c:
                    return $"Owes: {Fmt.Money(c.Balance)}";
                case Supplier s:
                    var standing = SupplierPaymentService.PaymentsScreenStanding(s);
                    return $"{standing.Label}: {Fmt.Money(standing.Value)}";
                case Shop sh:
                    // A positive shop balance means the shop owes. A negative balance means the
                    // shop is owed, and the sign is dropped for display.
                    return $"{(sh.Balance >= 0 ? "Owes" : "We owe")}: {Fmt.Money(Math.Abs(sh.Balance))}";
                default:
                    return null;
            }
        }
    }

    public bool SupportsMethod => true;

    public static string ShopNoMethod =>
        "A shop khata payment is recorded against the khata itself, so there is no payment method to choose.";
    public bool ShowsAccount => SupportsMethod && AccountPosting.AsksForAccount(Method, _autoPost, _chequeModule);
    public BankAccount? ShownAccount
    {
        get
        {
            // A user's pick takes precedence. Otherwise the default for the method is shown, but
            // only when an account is asked for. An id with no match in the loaded accounts gives
            // null.
            long? wanted = AccountId ?? (ShowsAccount ? Backend.DefaultAccountFor(Method) : null);
            return wanted is long id ? _accounts.FirstOrDefault(a => a.Id == id) : null;
        }
    }

    public string? AccountText
    {
        get
        {
            if (!ShowsAccount || ShownAccount is not { } account)
                return null;
            return $"→ {account.BankName} — {account.AccountTitle}";
        }
    }

    public string AccountIcon => ShownAccount?.IsWallet == true ? "smartphone" : "landmark";

    /// <summary>
    /// A missing account is only reported when some accounts exist. With none at all, NoAccounts is
    /// shown instead.
    /// </summary>
    public bool AccountMissing => ShowsAccount && ShownAccount is null && _accounts.Count > 0;
    public bool NoAccounts => ShowsAccount && _accounts.Count == 0;
    public static string NoAccountsText => AccountPickDialog.EmptyText;

    /// <summary>The method row's note.</summary>
    public string? MethodNote
    {
        get
        {
            if (!SupportsMethod)
                return null;
            // The cheque note appears whenever Cheque is picked, in either direction, though only
            // money coming in actually goes to the register.
            if (Method == "Cheque" && _chequeModule)
                return "The khata does not move until this cheque clears. You will be asked for its number next, "
                    + "and it goes into the Cheque Register.";
            return PaymentMethods.IsBanked(Method)
                ? "This money will not be counted in the cash drawer at day close, because it did not go into it."
                : null;
        }
    }

    public decimal Amount => Num.Parse(AmountText).GetValueOrDefault();

    public string Symbol => Fmt.CurrencySymbol;
    public string RecordLabel => IsIn ? "Record payment received" : "Record payment made";
    public string RecordTone => IsIn ? "success" : "danger";
    public string RecordIcon => IsIn ? "arrow-down-left" : "arrow-up-right";

    /// <summary>Only money coming in is taken as a cheque into the register.</summary>
    public bool TakesCheque => IsIn && SupportsMethod && Method == "Cheque" && _chequeModule;

    protected override Task OnLoadAsync() => LoadDataAsync(
        read: () => (Settings: Backend.Settings(), Accounts: Backend.Accounts(), Today: Backend.Today,
                     Customers: Backend.Customers(), Suppliers: Backend.Suppliers(), Shops: Backend.Shops()),
        apply: read =>
        {
            // The switch decides what the method column offers, so it is read before the list is built.
            _chequeModule = read.Settings.ChequeEnabled;
            _autoPost = read.Settings.AutoPostToAccounts;
            _accounts = read.Accounts;
            Methods = KhataText.Methods(_chequeModule);
            OnPropertyChanged(nameof(Methods));
            // A method remembered from earlier may no longer be offered, for example Cheque after
            // cheques are switched off, so it falls back to Cash.
            if (!PaymentMethods.Offered(_chequeModule).Contains(Method))
                Method = "Cash";
            OnPropertyChanged(nameof(ShowsAccount));
            OnPropertyChanged(nameof(ShownAccount));
            OnPropertyChanged(nameof(AccountText));
            OnPropertyChanged(nameof(AccountIcon));
            OnPropertyChanged(nameof(AccountMissing));
            OnPropertyChanged(nameof(NoAccounts));
            OnPropertyChanged(nameof(MethodNote));
            OnPropertyChanged(nameof(TakesCheque));

            // The date defaults to the shop's today.
            Date ??= read.Today.ToDateTime(TimeOnly.MinValue);

            _customers = read.Customers;
            _suppliers = read.Suppliers;
            _shops = read.Shops;
            // The parties are built before Rematch, because BuildParties can change Party and
            // Rematch filters by it.
            BuildParties();
            SyncMethods();
            Rematch();
        },
        slot: MainSlot);

    private void RefreshLists()
    {
        _customers = Backend.Customers();
        _suppliers = Backend.Suppliers();
        _shops = Backend.Shops();
    }

    /// <summary>Whether a party is offered in the given direction, by the user's permissions.</summary>
    public bool Offers(PaymentParty party, bool isIn) => party switch
    {
        PaymentParty.Expense => Can("manageExpenses"),
        PaymentParty.Supplier => Can("manageSuppliers"),
        PaymentParty.Customer when !isIn => Can("manageExpenses"),
        _ => true,
    };

    private void BuildParties()
    {
        IReadOnlyList<PaymentParty> offered = (IsIn
            ? new[] { PaymentParty.Customer, PaymentParty.Shop, PaymentParty.Supplier }
            : new[] { PaymentParty.Supplier, PaymentParty.Shop, PaymentParty.Expense, PaymentParty.Customer })
            .Where(p => Offers(p, IsIn))
            .ToList();

        // If the current party is not allowed in this direction, or by permissions, the first
        // offered one is taken. This fails if permissions leave none, but in the money-coming-in
        // case Customer and Shop are always offered.
        if (!offered.Contains(Party))
            Party = offered[0];

        Parties = offered.Select(p => new PartyChoice(p) { IsSelected = p == Party }).ToList();
        OnPropertyChanged(nameof(Parties));
    }

    [RelayCommand]
    public void SetDirection(string direction)
    {
        var wantsIn = direction == "in";
        // Returning early here keeps the party list, and the current party, as they are when the
        // same direction is clicked again.
        if (wantsIn == IsIn)
            return;
        IsIn = wantsIn;
        BuildParties();
        OnPropertyChanged(nameof(TakesCheque));
    }

    [RelayCommand]
    public void PickParty(PartyChoice? choice)
    {
        if (choice is null)
            return;
        Party = choice.Party;
        foreach (var c in Parties)
            c.IsSelected = c.Party == Party;
        // Changing the party kind drops the picked row and the search, because they belonged to
        // the previous list.
        Selected = null;
        Query = string.Empty;

        // Without a method, the payment is recorded as cash against no account.
        if (!SupportsMethod)
        {
            Method = "Cash";
            AccountId = null;
            SyncMethods();
        }
        Rematch();
        OnPropertyChanged(nameof(MethodNote));
        OnPropertyChanged(nameof(ShowsAccount));
        OnPropertyChanged(nameof(TakesCheque));
        RecordCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// This runs on any change to Party, including the fallback in BuildParties, so the selection
    /// and search are cleared there too.
    /// </summary>
    partial void OnPartyChanged(PaymentParty value)
    {
        Selected = null;
        Query = string.Empty;
        Rematch();
    }

    partial void OnQueryChanged(string value)
    {
        Rematch();
    }

    private void Rematch()
    {
        IEnumerable<PartyOption> all = Party switch
        {
            PaymentParty.Customer => _customers.Select(c => new PartyOption(c,
                c.Balance > 0 ? $"{c.Name} — owes {Fmt.Money(c.Balance)}" : c.Name,
                $"{c.Name} {c.Phone}", c.Id)),
            PaymentParty.Supplier => _suppliers.Select(s => new PartyOption(s,
                s.Payable > 0 ? $"{s.CompanyName} — you owe {Fmt.Money(s.Payable)}" : s.CompanyName,
                s.CompanyName, s.Id)),
            PaymentParty.Shop => _shops.Select(sh => new PartyOption(sh,
                sh.Balance != 0 ? $"{sh.ShopName} — {Fmt.Money(Math.Abs(sh.Balance))}" : sh.ShopName,
                sh.ShopName, sh.Id)),
            _ => [],
        };

        var q = Query.Trim().ToLowerInvariant();
        // Matching is a case-insensitive substring test. Customers can be matched by name or
        // phone, and suppliers and shops only by name.
        var matched = q.Length == 0 ? all : all.Where(o => o.Search.ToLowerInvariant().Contains(q, StringComparison.Ordinal));

        Matches = matched.ToList();
        // A row is only highlighted when a search is typed, so Enter on an empty query picks
        // nothing.
        Highlight(Matches.Count > 0 && q.Length > 0 ? 0 : -1);
    }

    /// <summary>Lights one row — arrow keys move it, the row under the mouse takes it back.</summary>
    private void Highlight(int index)
    {
        _highlight = index;
        for (var i = 0; i < Matches.Count; i++)
            Matches[i].IsHighlighted = i == index;
    }

    /// <summary>
    /// Arrow keys and Enter on the picker. Returns false unless one of those keys.
    /// </summary>
    public bool HandleSearchKey(Key key)
    {
        if (!ShowsPicker || Matches.Count == 0)
            return false;

        switch (key)
        {
            case Key.Down:
                // The highlight moves from -1 to 0 on the first Down key. It stops at the last row
                // and never wraps.
                Highlight(Math.Min(Matches.Count - 1, _highlight + 1));
                return true;
            case Key.Up:
                // Up from no highlight lands on the first row rather than staying at -1.
                Highlight(Math.Max(0, _highlight - 1));
                return true;
            // Enter with no highlighted row is not handled, so the key goes on to the view.
            case Key.Enter when _highlight >= 0:
                Choose(Matches[_highlight]);
                return true;
            default:
                return false;
        }
    }

    [RelayCommand]
    public void Choose(PartyOption? option)
    {
        if (option is null)
            return;
        Selected = option;
    }

    [RelayCommand]
    public void ClearSelection()
    {
        Selected = null;
        Query = string.Empty;
    }

    [RelayCommand]
    public void PickMethod(string? method)
    {
        if (method is null || method == Method)
            return;
        Method = method;

        // A different method is a different account — the remembered pick belonged to the last one.
        AccountId = null;
        SyncMethods();
        OnPropertyChanged(nameof(TakesCheque));
    }

    private void SyncMethods()
    {
        foreach (var choice in Methods)
            choice.IsSelected = choice.Method == Method;
    }

    [RelayCommand]
    public async Task ChooseAccount()
    {
        var current = ShownAccount;
        if (await ShowAsync(new AccountPickDialog(Method, _accounts, current?.Id)) is { } picked)
            AccountId = picked.Id;
    }

    /// <summary>
    /// An expense needs a non-blank category in place of a party. Every other party needs a picked
    /// row. Amount is read as 0 when the text does not parse, so unparseable text blocks recording.
    /// </summary>
    private bool CanRecord() => !IsSaving && Amount > 0
        && (IsExpense ? Category.Trim().Length > 0 : Selected is not null);

    [RelayCommand(CanExecute = nameof(CanRecord))]
    public async Task Record()
    {
        // The command can run while its enabled state is stale, so the rule is checked again here.
        if (!CanRecord())
            return;
        // The amount and date are captured before saving starts, so later edits to the form cannot
        // change what is written. With no date set, the backend's current time is used.
        var amount = Amount;
        var date = Date ?? Backend.Now;

        IsSaving = true;
        try
        {
            // A cheque taken is recorded even though the money has not moved — it sits in the register as
            // pending until it clears, and the khata is settled then. So the two have different flows.
            if (TakesCheque)
            {
                await TakeChequeAsync(amount, date);
                return;
            }

            // Try returns false after a failure, and the form is then left filled in so nothing
            // typed is lost.
            if (!Try(() => Write(amount, date), "Not recorded"))
                return;
            Reset();
            // The lists are reread after a write because the balances shown in the picker rows
            // have just changed. Rematch rebuilds the rows from the fresh lists.
            RefreshLists();
            Rematch();
            App.Toasts.Success($"{(IsIn ? "Received" : "Paid")} {Fmt.Money(amount)}",
                IsIn ? "Payment received" : "Payment made");
        }
        finally
        {
            IsSaving = false;
        }
    }

    private void Write(decimal amount, DateTime date)
    {
        // The account is resolved from the remembered pick or the method, and the backend decides.
        // It is only resolved when a method applies.
        var account = SupportsMethod ? Backend.ResolveAccount(AccountId, Method) : null;

        // Case order matters. The guarded arms for Customer and Supplier come before their
        // unguarded ones, so the unguarded arms only catch the opposite direction. Expense coming
        // in falls through to the exception.
        switch (Party)
        {
            case PaymentParty.Customer when IsIn:
                Backend.Collect(User, new CollectInput(Selected!.Id, amount, Note, Method, account, AtDate: date),
                    RecoveryEntryPoint.Payments);
                break;

            case PaymentParty.Customer:
                Backend.Lend(User, new LoanInput(Selected!.Id, amount, Note, Method, account, date));
                break;

            // Only a payment out to a supplier reaches this case, which is also the only case
            // where AsksPrNumber is true. The voucher number is saved only when the payment write
            // returned a result and the trimmed text is not empty.
            case PaymentParty.Supplier when !IsIn:
                var written = Backend.PaySupplier(User, Selected!.Id, amount, Note, date, Method, account);
                if (written is not null && PrNumber.Trim().Length > 0)
                    Backend.SetPaymentReceipt(User, written.PaymentId, PrNumber);
                break;

            case PaymentParty.Supplier:
                Backend.ReceiveFromSupplier(User, Selected!.Id, amount, Note, date, Method, account);
                break;

            case PaymentParty.Expense when !IsIn:
                Backend.RecordExpense(User, new ExpenseInput(Category, Note, amount, Method, date, account));
                break;

            case PaymentParty.Shop:
                Backend.ShopMoney(User, IsIn, Selected!.Id, amount, Note, date, Method, account);
                break;

            default:
                throw new DomainException("not_a_payment", "That combination is not a payment.");
        }
    }

    /// <summary>
    /// Taking a cheque records it in the register now, but the khata does not move until it clears — so
    /// the page says so, and the cheque's details are asked for in a dialog.
    /// </summary>
    private async Task TakeChequeAsync(decimal amount, DateTime date)
    {
        // TakesCheque requires money coming in, so the party here is Customer, Shop or Supplier.
        // Supplier is turned away because the code below only tells customers from shops.
        if (Party == PaymentParty.Supplier)
        {
            App.Toasts.Error("A cheque from a supplier cannot be tracked in the register — "
                + "record it as a bank transfer once it has cleared.", "Not recorded");
            return;
        }

        // The last arm gives a name from the party kind, for use when the record is neither a
        // Customer nor a Shop.
        var who = Selected!.Record switch
        {
            Customer c => c.Name,
            Shop s => s.ShopName,
            _ => Party == PaymentParty.Customer ? "Customer" : "Shop",
        };
        var details = await ShowAsync(new ChequeDetailsDialog(amount, who, Backend.Now));
        if (details is null)
            return;

        // Any party that is not a customer is sent as "shop", which holds because Supplier has
        // already returned and Expense never shows a picked party.
        var kind = Party == PaymentParty.Customer ? "customer" : "shop";
        if (Try(() => Backend.TakePaymentsCheque(User,
                new PaymentsChequeInput(kind, Selected!.Id, amount, Note, date, details)), "Cheque not taken"))
        {
            Reset();
            RefreshLists();
            Rematch();
            App.Toasts.Success($"Cheque for {Fmt.Money(amount)} taken — the khata moves when it clears",
                "Cheque taken");
        }
    }

    /// <summary>
    /// Direction, party, method and date are kept, so several similar payments can be entered one
    /// after another.
    /// </summary>
    private void Reset()
    {
        AmountText = string.Empty;
        Note = string.Empty;
        PrNumber = string.Empty;
        Category = string.Empty;
        Selected = null;
        Query = string.Empty;
        AccountId = null;
    }
}
