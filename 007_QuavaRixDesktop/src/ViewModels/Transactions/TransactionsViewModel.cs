using System.Collections.Concurrent;
using QuavaRix.Desktop.Services;
using QuavaRix.Desktop.Support;
using QuavaRix.Desktop.ViewModels.BackOffice;
using QuavaRix.Domain.Access;
using QuavaRix.Domain.DailyRegister;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace QuavaRix.Desktop.ViewModels.Transactions;

/// <summary>
/// The money register, spelled out (legacy <c>alltransactions.php</c>): every payment in or out and every
/// khata movement for a chosen moment, narrowed by direction, type, method, account, user and free text.
/// </summary>
[Page("transactions")]
public sealed partial class TransactionsViewModel : BackOfficePage
{
    /// <summary>The "no filter" entry of each facet — the seller's word is "All …", never "Any …".</summary>
    public const string AnyType = "All types";
    public const string AnyMethod = "All methods";
    public const string AnyAccount = "All accounts";
    public const string AnyUser = "All users";

    /// Every transaction of the loaded moment — the filter strip narrows from here without another query.
    private IReadOnlyList<MoneyTransaction> _all = [];
    private string _symbol = "Rs.";

    /// True while the facet ComboBoxes are being rebuilt or reset — a programmatic facet change
    /// doesn't re-present.
    private bool _quiet;

    /// <summary>The day-filter pill. <see langword="null"/> while a custom From/To range drives the query.</summary>
    [ObservableProperty] private TransactionPeriod? _period = TransactionPeriod.Today;

    /// <summary>The From/To DatePickers. Either one unset falls back to today.</summary>
    [ObservableProperty] private DateTime? _pickFrom, _pickTo;

    /// <summary>The direction narrow — <c>all</c>/<c>in</c>/<c>out</c>/<c>khata</c>.</summary>
    [ObservableProperty] private string _direction = "all";

    /// <summary>The free-text narrow.</summary>
    [ObservableProperty] private string _search = string.Empty;

    // The facet dropdowns: their lists and the chosen entry of each.
    [ObservableProperty] private IReadOnlyList<string> _types = [AnyType, .. MoneyTransactions.TypesFor(null)];
    [ObservableProperty] private string _type = AnyType;
    [ObservableProperty] private IReadOnlyList<string> _methods = new[] { AnyMethod };
    [ObservableProperty] private string _method = AnyMethod;
    [ObservableProperty] private IReadOnlyList<string> _accounts = new[] { AnyAccount };
    [ObservableProperty] private string _account = AnyAccount;
    [ObservableProperty] private IReadOnlyList<string> _users = new[] { AnyUser };
    [ObservableProperty] private string _user = AnyUser;

    [ObservableProperty] private IReadOnlyList<TransactionLine> _lines = [];
    [ObservableProperty] private string _inText = string.Empty;
    [ObservableProperty] private string _outText = string.Empty;
    [ObservableProperty] private string _netText = string.Empty;
    [ObservableProperty] private string _netTone = "neutral";
    [ObservableProperty] private string _khataText = string.Empty;
    [ObservableProperty] private string _countText = string.Empty;
    [ObservableProperty] private string _rangeText = string.Empty;

    /// <summary>One type glyph per channel.</summary>
    private static readonly Dictionary<string, string> Glyphs = new(StringComparer.Ordinal)
    {
        ["retail"] = "receipt", ["wholesale"] = "truck", ["recovery"] = "hand-coins", ["supplier"] = "building-2",
        ["purchase"] = "package-plus", ["expense"] = "wallet", ["loan"] = "banknote", ["settlement"] = "arrow-left-right",
        ["writeoff"] = "eraser", ["shoppay"] = "store", ["return"] = "undo-2", ["adjustment"] = "file-pen-line",
        ["opening"] = "book-open", ["suppliernote"] = "file-text", ["purchasereturn"] = "package-minus",
        ["account"] = "landmark", ["transfer"] = "arrow-right-left", ["deposit"] = "piggy-bank"
    };

    public TransactionsViewModel(AppServices app, BackOfficeData data) : base(app, data)
    {
        // Only the period matching the initial Today value starts selected.
        Periods = Enum.GetValues<TransactionPeriod>()
            .Select(p => new ChoiceChip(p.ToString(), MoneyTransactions.Label(p)) { IsSelected = p == Period })
            .ToList();
        Directions = new ChoiceChip[]
        {
            new("all", "All") { IsSelected = true },
            new("in", "Money in"), new("out", "Money out"), new("khata", "Khata")
        };
    }

    public override string Title => "Transactions";
    public override string Subtitle => "Every transaction, A to Z — money in, money out and the khata";
    public override string Icon => "list-checks";
    public override bool ReloadsOnShopChange => true;

    public IReadOnlyList<ChoiceChip> Periods { get; }
    public IReadOnlyList<ChoiceChip> Directions { get; }

    /// <summary>The earliest day a custom range may reach back to.</summary>
    public DateTime FirstPickable => MoneyTransactions.FirstDay.ToDateTime(TimeOnly.MinValue);

    /// <summary>The latest day to pick: today while the day is open, the calendar today once it has ended.</summary>
    public DateTime LastPickable =>
        (Data.IsOpen ? Data.Today : DateOnly.FromDateTime(DateTime.Now)).ToDateTime(TimeOnly.MinValue);

    /// <summary>True once loaded and no line survives the filters — the page's empty state.</summary>
    public bool IsEmpty => IsLoaded && Lines.Count == 0;

    /// <summary>True while any narrow beyond the moment is on — decides the empty-state wording.</summary>
    public bool IsFiltered =>
        Search.Trim().Length > 0 || Type != AnyType || Method != AnyMethod || Account != AnyAccount
        || User != AnyUser || Direction != "all";

    /// <summary>The empty state's line.</summary>
    public string EmptyLine => IsFiltered ? "Nothing matches these filters" : "Nothing happened in this period";

    // --- reads ---------------------------------------------------------------

    /// <summary>The current From/To in calendar dates — the custom pick, else the pill's range.</summary>
    private (DateOnly From, DateOnly To) Range()
    {
        // Today means the register's day, which can differ from the calendar date while a day
        // stays open.
        var today = Data.Today;
        if (Period is { } period)
        {
            return MoneyTransactions.Range(period, today);
        }

        // Either picker left unset stands for the register day, so only a From of 1 Mar reads as 1
        // Mar up to today.
        var from = PickFrom is { } f ? DateOnly.FromDateTime(f) : today;
        var to = PickTo is { } t ? DateOnly.FromDateTime(t) : today;

        // Swapped if the ordering slipped.
        return from <= to ? (from, to) : (to, from);
    }

    protected override Task OnLoadAsync()
    {
        var (account, permissions) = DomainUser;
        var (from, to) = Range();
        // A single-day range shows one date; a span shows both dates joined by a dash.
        RangeText = from == to
            ? Fmt.Date(from.ToDateTime(TimeOnly.MinValue))
            : $"{Fmt.Date(from.ToDateTime(TimeOnly.MinValue))} — {Fmt.Date(to.ToDateTime(TimeOnly.MinValue))}";

        return LoadDataAsync(
            () => (Data.Settings().CurrencySymbol, new MoneyTransactionsService(Data.Db).Load(account, permissions, from, to)),
            read =>
            {
                // The currency symbol and the rows are read in the same load so the totals are
                // never painted with a stale symbol.
                _symbol = read.Item1;
                _all = read.Item2;
                // Facets must run before Present, because the facet lists are rebuilt from the
                // newly loaded rows.
                Facets();
                Present();
            },
            MainSlot);
    }

    // --- filter actions ------------------------------------------------------

    [RelayCommand(AllowConcurrentExecutions = true)]
    public Task PickPeriod(ChoiceChip? chip)
    {
        if (chip is null || !Enum.TryParse<TransactionPeriod>(chip.Key, out var period))
        {
            return Task.CompletedTask;
        }

        // An unknown chip key returns before this point, so the pill highlight and the query never
        // disagree.
        Select(Periods, chip);
        Period = period;
        return LoadAsync();
    }

    /// <summary>Applies the From/To DatePickers as a custom range.</summary>
    [RelayCommand(AllowConcurrentExecutions = true)]
    public Task ApplyRange()
    {
        // With both pickers empty there is no custom range, so the pill stays selected and nothing
        // reloads.
        if (PickFrom is null && PickTo is null)
        {
            return Task.CompletedTask;
        }

        // Clearing the pill first makes Range read the pickers instead of the period's own span.
        Select(Periods, null);
        Period = null;
        return LoadAsync();
    }

    [RelayCommand]
    public void PickDirection(ChoiceChip? chip)
    {
        if (chip is null)
        {
            return;
        }

        Select(Directions, chip);
        Direction = chip.Key;
        // The type list depends on direction, so it is rebuilt before the rows are filtered.
        OfferTypes();
        Present();
    }

    /// <summary>Resets every filter and the direction — the page's Clear affordance.</summary>
    [RelayCommand]
    public void ClearFilters()
    {
        // Raised before the facet resets so their change handlers skip Present; the single Present
        // at the end paints the cleared state once instead of five times.
        _quiet = true;
        Type = AnyType;
        Method = AnyMethod;
        Account = AnyAccount;
        User = AnyUser;
        Search = string.Empty;
        // Dropped before Direction and OfferTypes, because OfferTypes sets and clears the flag on
        // its own.
        _quiet = false;
        Select(Directions, Directions[0]);
        Direction = "all";
        OfferTypes();
        Present();
    }

    partial void OnSearchChanged(string value) => Refilter();

    partial void OnTypeChanged(string value) => Refilter();

    partial void OnMethodChanged(string value) => Refilter();

    partial void OnAccountChanged(string value) => Refilter();

    partial void OnUserChanged(string value) => Refilter();

    /// <summary>A filter change re-presents from the loaded moment — no query, no <c>Busy</c> flash.</summary>
    private void Refilter()
    {
        if (!_quiet)
        {
            Present();
        }
    }

    /// <summary>The direction's own type list, rebuilt when the direction moves.</summary>
    private void OfferTypes()
    {
        var kinds = MoneyTransactions.TypesFor(ChosenDirection);
        // Held across the Types swap and the Type reset so a type that drops out of the new
        // direction's list falls back to All types without a second Present; the caller presents
        // afterwards.
        _quiet = true;
        Types = [AnyType, .. kinds];
        // A chosen type the new direction can't produce would leave every row filtered out and a
        // ComboBox value missing from its list, so it is reset.
        if (Type != AnyType && !kinds.Contains(Type, StringComparer.Ordinal))
        {
            Type = AnyType;
        }

        _quiet = false;
    }

    private MoneyDirection? ChosenDirection => Direction switch
    {
        "in" => MoneyDirection.In,
        "out" => MoneyDirection.Out,
        "khata" => MoneyDirection.Khata,
        _ => null
    };

    // --- presentation --------------------------------------------------------

    /// <summary>Swaps a chip set's selection to the chosen chip.</summary>
    private static void Select(IReadOnlyList<ChoiceChip> chips, ChoiceChip? chosen)
    {
        foreach (var candidate in chips)
        {
            candidate.IsSelected = candidate == chosen;
        }
    }

    /// <summary>
    /// Rebuilds the facet dropdowns from what the loaded moment holds — legacy <c>alltransactions.php</c>
    /// listed every mode / account / who of the range, never a value with no row behind it. The rows
    /// take the stored strings as they are (mode <c>Cash</c> vs <c>cash</c> stays two rows); a saved
    /// choice the range left is kept so the ComboBox stays honest.
    /// </summary>
    private void Facets()
    {
        // Replacing the lists can push a new selection back through the ComboBox bindings; the
        // flag keeps those from presenting half-built facets before the Present that follows.
        _quiet = true;
        Methods = Distinct(t => t.Entry.ModeLabel, Method, AnyMethod);
        Accounts = Distinct(t => t.Entry.AccountName, Account, AnyAccount);
        Users = Distinct(t => t.Entry.Who, User, AnyUser);
        _quiet = false;
    }

    private IReadOnlyList<string> Distinct(Func<MoneyTransaction, string?> pick, string chosen, string all)
    {
        // Blank values are dropped, so rows with no mode, account or user never add an empty
        // entry. Distinct is ordinal, so "Cash" and "cash" stay two entries; the ordering ignores
        // case, which keeps such pairs next to each other.
        var values = _all
            .Select(pick)
            .Where(v => !string.IsNullOrWhiteSpace(v))
            .Select(v => v!)
            .Distinct(StringComparer.Ordinal)
            .Order(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // A choice the new range no longer holds is appended after the sorted values, so it still
        // appears in the list and keeps filtering, which shows zero rows rather than silently
        // widening to All.
        if (chosen != all && !values.Contains(chosen))
        {
            values.Add(chosen);
        }

        // The All entry always sits first, ahead of the sorted values.
        return [all, .. values];
    }

    /// <summary>Narrows the loaded transactions and paints totals, count and the rows.</summary>
    private void Present()
    {
        var shown = _all.Where(Passes).ToList();
        // The totals come from the filtered rows, so every narrow changes In, Out, Net and Khata
        // together with the list.
        var (money, notMine, khata) = MoneyTransactions.Totals(shown);

        InText = $"{_symbol} {Fmt.Number(money)}";
        OutText = $"{_symbol} {Fmt.Number(notMine)}";
        // The minus sign is placed before the symbol with the absolute amount, so an outflow of
        // 1,200 against 500 in reads "− Rs. 700" rather than "Rs. -700".
        NetText = $"{(money - notMine < 0 ? "− " : string.Empty)}{_symbol} {Fmt.Number(Math.Abs(money - notMine))}";
        // A net of exactly zero counts as success.
        NetTone = money - notMine < 0 ? "danger" : "success";
        KhataText = $"{(khata < 0 ? "− " : string.Empty)}{_symbol} {Fmt.Number(Math.Abs(khata))}";
        // The count reads shown over loaded, so 12 of 80 means the filters hide 68 rows of the
        // moment.
        CountText = $"{shown.Count} of {_all.Count}";
        Lines = shown.Select(Line).ToList();

        // These are computed properties, so they are raised by hand after Lines and the filters
        // change.
        OnPropertyChanged(nameof(IsEmpty));
        OnPropertyChanged(nameof(IsFiltered));
        OnPropertyChanged(nameof(EmptyLine));
    }

    private bool Passes(MoneyTransaction t)
    {
        // Any direction key other than in, out or khata lets every row through, matching the All
        // chip.
        if (!(Direction switch
            {
                "in" => t.Direction == MoneyDirection.In,
                "out" => t.Direction == MoneyDirection.Out,
                "khata" => t.Direction == MoneyDirection.Khata,
                _ => true
            }))
        {
            return false;
        }

        if (Type != AnyType && t.Entry.Kind != Type)
        {
            return false;
        }

        if (Method != AnyMethod && t.Entry.ModeLabel != Method)
        {
            return false;
        }

        if (Account != AnyAccount && t.Entry.AccountName != Account)
        {
            return false;
        }

        if (User != AnyUser && t.Entry.Who != User)
        {
            return false;
        }

        // The free-text check runs last, after the cheaper exact-match facets.
        return MoneyTransactions.Matches(t, Search);
    }

    /// <summary>
    /// One row: the when, the kind, the reference (not on a recovery), the party's place, who,
    /// and the mode + account.
    /// </summary>
    private TransactionLine Line(MoneyTransaction t)
    {
        var entry = t.Entry;
        var detail = new List<string>();
        if (entry.At is { } at)
        {
            detail.Add($"{Fmt.Date(at)} {Fmt.Time(at)}");
        }

        detail.Add(entry.Kind);
        // A recovery row never shows its reference, even when one is stored.
        if (!string.IsNullOrEmpty(entry.Ref) && entry.Channel != "recovery")
        {
            detail.Add(entry.Ref);
        }

        if (!string.IsNullOrEmpty(entry.PartyPlace))
        {
            detail.Add(entry.PartyPlace);
        }

        if (!string.IsNullOrEmpty(entry.Who))
        {
            detail.Add($"by {entry.Who}");
        }

        var method = string.IsNullOrEmpty(entry.AccountName)
            ? entry.ModeLabel
            : $"{entry.ModeLabel} · {entry.AccountName}";

        // The order decides ties: a cheque drawn from an advance is toned as a cheque, and cash is
        // only reached when the row is neither.
        var tone = t.Direction == MoneyDirection.Khata ? "neutral"
            : entry.IsCheque ? "harvest"
            : entry.IsFromAdvance ? "warning"
            : entry.IsCash ? "brand"
            : "info";

        // In and out rows take their sign from the direction alone; only a khata row reads the
        // sign of its amount, so the amount is always printed as an absolute value.
        var (sign, signTone) = t.Direction switch
        {
            MoneyDirection.In => ("+ ", "success"),
            MoneyDirection.Out => ("− ", "danger"),
            // A khata movement can read either way.
            _ => (entry.Amount < 0 ? "− " : string.Empty, "warning")
        };

        return new TransactionLine(
            t,
            Glyphs.GetValueOrDefault(entry.Channel, "circle-dot"),
            entry.Party ?? "—",
            string.Join("  ·  ", detail),
            string.IsNullOrEmpty(entry.Note) ? null : entry.Note,
            $"{sign}{_symbol} {Fmt.Number(Math.Abs(entry.Amount))}",
            signTone,
            method,
            tone,
            t.PrNumber is { } pr ? (pr.StartsWith("PR", StringComparison.OrdinalIgnoreCase) ? pr : $"PR {pr}") : null);
    }
}
