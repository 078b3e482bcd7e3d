using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using QuavaRix.Core;
using QuavaRix.Desktop.Support;
using QuavaRix.Desktop.ViewModels.Sales;
using QuavaRix.Domain.Catalog;
using QuavaRix.Domain.OpenReturns;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace QuavaRix.Desktop.ViewModels.Returns;

/// <summary>
/// Goods back with no printable bill: a walk-in for retail, or a shop's
/// return for wholesale, at today's prices, with a slip to the printer and a
/// chain of evidence.
/// </summary>
public sealed partial class OpenReturnDialog : PosDialog<OpenReturn>
{
    private readonly OpenReturnCalls _calls;

    /// <summary>A search clicked, or widened by typing, outruns the last.</summary>
    private int _customerSequence;
    private int _productSequence;

    /// <param name="calls">Every branch the dialog makes, verified by whoever built it.</param>
    public OpenReturnDialog(OpenReturnCalls calls)
    {
        ArgumentNullException.ThrowIfNull(calls);
        _calls = calls;

        // Adding or removing a line re-raises every total and gate. Edits inside a line rely on
        // the line calling Recalculate itself.
        Lines.CollectionChanged += (_, _) => Recalculate();
    }

    /// <summary>The window's wording, its totals line and its gates bend to it.</summary>
    public OpenReturnBook Book => _calls.Book;

    /// <summary>Whether the shop's goods are coming back, not the customer's.</summary>
    public bool IsWholesale => Book.IsWholesale;

    /// <inheritdoc />
    public override string Title =>
        IsWholesale ? "Wholesale return without bill" : "Return without bill";

    /// <inheritdoc />
    public override string Subtitle => IsWholesale
        ? "Goods back from a shop whose wholesale bill is lost · dated today"
        : "Goods back from a customer whose bill is lost · dated today";

    /// <summary>The party tabs' caption above the picker, "CUSTOMER" or "SHOP".</summary>
    public string PartyEyebrow => Book.PartyWord.ToUpperInvariant();

    /// <summary>Only a retail customer can stand in for the missing <i>walk-in</i> bill.</summary>
    public bool ShowsWalkIn => HasCustomer && Book.AllowsWalkIn;

    /// <summary>What the pick-list searches ask for: a shop's name, phone or area.</summary>
    public string PartySearchPlaceholder =>
        IsWholesale ? "Search a shop by name, phone or area…" : "Search a customer by name, phone or village…";

    /// <summary>What stands in for a customer's name before anyone is picked.</summary>
    public string CustomerDetailsText =>
        CustomerDetails ?? (Customer is null
            ? (IsWholesale ? "Pick the shop the goods came back from" : "No khata: the refund is cash")
            : string.Empty);

    // ---------- header ----------

    /// <inheritdoc />
    public override string Icon => "undo-2";

    /// <inheritdoc />
    public override string Tone => "warning";

    /// <inheritdoc />
    public override double Width => 900;

    /// <summary>Whether no customer is picked: a walk-in.</summary>
    public bool IsWalkIn => Customer is null;

    /// <summary>Whether a customer is picked, so the khata option can even be offered.</summary>
    public bool HasCustomer => Customer is not null;

    /// <summary>The hero's headline: the picked name, or <i>Walk-in</i> for a ring.</summary>
    public string CustomerName => Customer?.Name ?? (Book.AllowsWalkIn ? "Walk-in" : "No shop picked");

    /// <summary>Phone and place, or <see langword="null"/> when neither was kept.</summary>
    public string? CustomerDetails
    {
        get
        {
            var c = Customer;
            if (c is null)
            {
                return null;
            }

            // Place comes before phone, and blank parts are skipped. For example, a place of
            // "Rampur" with no phone shows just "Rampur".
            var details = string.Join(
                " · ",
                new[] { c.Place, c.Phone }.Where(p => !string.IsNullOrWhiteSpace(p)));
            return details.Length > 0 ? details : null;
        }
    }

    /// <summary>The customer's running balance, named the way the hero shows it.</summary>
    public string? CustomerBalanceText
    {
        get
        {
            var c = Customer;
            return c is null
                ? null
                : c.Balance < 0
                    ? "Advance " + Fmt.Money(-c.Balance)
                    : "Khata due " + Fmt.Money(c.Balance);
        }
    }

    // ---------- the customer ----------

    /// <summary>The picked shop or customer, or <see langword="null"/> for a walk-in.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsWalkIn), nameof(HasCustomer), nameof(CustomerName), nameof(CustomerDetails), nameof(CustomerDetailsText), nameof(CustomerBalanceText), nameof(KhataEnabled), nameof(KhataSubtitle), nameof(ShowsWalkIn))]
    private OpenReturnParty? _customer;

    /// <summary>What has been typed into the party search.</summary>
    [ObservableProperty]
    private string _customerQuery = string.Empty;

    /// <summary>The suggestions for what was typed, shown while there are any.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowsCustomerMatches))]
    private IReadOnlyList<OpenReturnCustomerRow> _customerMatches = Array.Empty<OpenReturnCustomerRow>();

    /// <summary>Whether the suggestions should be on screen.</summary>
    public bool ShowsCustomerMatches => CustomerMatches.Count > 0;

    /// <summary>Typing searches after a short pause. Blank clears.</summary>
    partial void OnCustomerQueryChanged(string value)
    {
        // Each keystroke takes a new number and waits 180 ms. Only the search whose number is
        // still current runs, so a burst of typing costs one query, and a slow older result can
        // never overwrite a newer one.
        var mine = ++_customerSequence;
        _ = SearchLaterAsync();

        async Task SearchLaterAsync()
        {
            await Task.Delay(180);
            // The dialog may have closed during the delay. A late search would then set matches
            // and errors on a finished dialog.
            if (mine == _customerSequence && !IsDone)
            {
                SearchCustomers(value);
            }
        }
    }

    /// <summary>Runs the query. A database that refuses empties the list and says why.</summary>
    public void SearchCustomers(string? query)
    {
        try
        {
            // A blank or whitespace query never reaches the database. At most eight rows are
            // shown.
            CustomerMatches = DartText.Trim(query).Length == 0
                ? new List<OpenReturnCustomerRow>()
                : _calls.Parties(query).Take(8).Select(c => new OpenReturnCustomerRow(c)).ToList();
        }
        catch (Exception e) when (e is DomainException or InvalidOperationException or Microsoft.Data.Sqlite.SqliteException)
        {
            CustomerMatches = Array.Empty<OpenReturnCustomerRow>();
            Error = e.Message;
        }
    }

    /// <summary>
    /// Picks the shop or customer. Reprices what is already on the slip at the
    /// new shop's deal, and starts the default at its khata: a returns book is
    /// built for a shop doubling back.
    /// </summary>
    [RelayCommand]
    public void PickCustomer(OpenReturnCustomerRow? row)
    {
        if (row is null)
        {
            return;
        }

        // Bumping the sequence cancels any search still waiting. Without it, a query typed just
        // before the pick could refill the list after it was cleared.
        _customerSequence++;
        Customer = row.Party;
        // Clearing the query fires OnCustomerQueryChanged and schedules one more delayed search.
        // That search finds a blank query and empties the list, which is harmless.
        CustomerQuery = string.Empty;
        CustomerMatches = Array.Empty<OpenReturnCustomerRow>();
        // Any picked party defaults to Khata. A walk-in goes back to Cash, because Recalculate
        // would force it there anyway.
        Mode = "Khata";
        // A line's rate depends on the party, so switching party re-reads every line's rate. A
        // line whose rate lookup fails keeps its old price, the error is shown, and the rest still
        // reprice.
        Reprice();
    }

    /// <summary>Back to the walk-in: a ring's goods already out the door.</summary>
    [RelayCommand]
    public void SetWalkIn()
    {
        _customerSequence++;
        Customer = null;
        CustomerQuery = string.Empty;
        CustomerMatches = Array.Empty<OpenReturnCustomerRow>();
        Mode = "Cash";
        Reprice();
    }

    private void Reprice()
    {
        foreach (var line in Lines)
        {
            try
            {
                line.Reprice(_calls.RateFor(Customer?.Id, line.Product.Id));
            }
            catch (Exception e) when (e is DomainException or InvalidOperationException or Microsoft.Data.Sqlite.SqliteException)
            {
                Error = e.Message;
            }
        }

        Recalculate();
    }

    // ---------- the lines ----------

    /// <summary>What has been typed into the products search.</summary>
    [ObservableProperty]
    private string _productQuery = string.Empty;

    /// <summary>The current suggestions for that query.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowsProductMatches), nameof(NoProductMatch))]
    private IReadOnlyList<OpenReturnProductRow> _productMatches = Array.Empty<OpenReturnProductRow>();

    /// <summary>What is being returned, in the order it went back.</summary>
    public ObservableCollection<OpenReturnLineRow> Lines { get; } = new();

    /// <summary>Whether there is anything to show besides the search box.</summary>
    public bool HasLines => Lines.Count > 0;

    /// <summary>Whether the drop-down should be shown at all.</summary>
    public bool ShowsProductMatches => ProductMatches.Count > 0;

    /// <summary>Whether a typed query found nothing.</summary>
    public bool NoProductMatch => ProductQuery.Trim().Length > 0 && ProductMatches.Count == 0;

    /// <summary>Typing searches after a short pause.</summary>
    partial void OnProductQueryChanged(string value)
    {
        var mine = ++_productSequence;
        _ = SearchLaterAsync();

        async Task SearchLaterAsync()
        {
            await Task.Delay(180);
            if (mine == _productSequence && !IsDone)
            {
                SearchProducts(value);
            }
        }
    }

    /// <summary>Runs the query. A database that refuses empties the list and says why.</summary>
    public void SearchProducts(string? query)
    {
        try
        {
            ProductMatches = _calls.Products(query)
                .Take(8)
                .Select(p => new OpenReturnProductRow(p))
                .ToList();
        }
        catch (Exception e) when (e is DomainException or InvalidOperationException or Microsoft.Data.Sqlite.SqliteException)
        {
            ProductMatches = Array.Empty<OpenReturnProductRow>();
            Error = e.Message;
        }

        // Raised by hand because the matches setter may not notify when the list stays empty. "No
        // match" also depends on the query text, which can change without the list changing.
        OnPropertyChanged(nameof(NoProductMatch));
    }

    /// <summary>
    /// Puts the product on the slip at today's rate for the picked party, then
    /// clears the search for the next one.
    /// </summary>
    [RelayCommand]
    public void AddProduct(OpenReturnProductRow? row)
    {
        if (row is null)
        {
            return;
        }

        try
        {
            // The product is fetched again with the party id so the line starts at today's rate
            // for this party. A null result adds nothing and shows no error.
            var product = _calls.Product(Customer?.Id, row.Product.Id);
            if (product is not null)
            {
                Lines.Add(new OpenReturnLineRow(this, product));
            }
        }
        catch (Exception e) when (e is DomainException or InvalidOperationException or Microsoft.Data.Sqlite.SqliteException)
        {
            Error = e.Message;
        }

        // The search is cleared even when adding failed, so the next product can be typed straight
        // away.
        _productSequence++;
        ProductQuery = string.Empty;
        ProductMatches = Array.Empty<OpenReturnProductRow>();
    }

    /// <summary>Drops a line: packed the wrong way, or a different product.</summary>
    [RelayCommand]
    public void RemoveLine(OpenReturnLineRow? row)
    {
        if (row is not null)
        {
            Lines.Remove(row);
        }
    }

    // ---------- how it comes back ----------

    /// <summary>Whether it goes back onto the shelf as good stock.</summary>
    [ObservableProperty]
    private bool _restock = true;

    partial void OnRestockChanged(bool value)
    {
        OnPropertyChanged(nameof(IsGood));
        OnPropertyChanged(nameof(IsDamaged));
        Recalculate();
    }

    /// <summary><see cref="Restock"/>, for the good side of a radio pair bound to one flag.</summary>
    public bool IsGood => Restock;

    /// <summary>Whether it comes back as stock that can never be cleared.</summary>
    public bool IsDamaged => !Restock;

    /// <summary>Picks whether the goods go back onto the shelf.</summary>
    [RelayCommand]
    public void SetRestock(string? restock) => Restock = restock != "false";

    /// <summary>The payment mode, <c>Cash</c> or <c>Khata</c>.</summary>
    [ObservableProperty]
    private string _mode = "Cash";

    partial void OnModeChanged(string value) => Recalculate();

    /// <summary>Why the goods came back, printed on the slip and kept in the audit.</summary>
    [ObservableProperty]
    private string _reason = string.Empty;

    /// <summary>
    /// The reason is part of the draft, so typing in it can open or close the save gate.
    /// </summary>
    partial void OnReasonChanged(string value) => Recalculate();

    /// <summary>Whether the khata is the chosen answer.</summary>
    public bool IsKhata => Mode == "Khata";

    /// <summary>Whether the cash is the chosen answer.</summary>
    public bool IsCash => Mode == "Cash";

    /// <summary>Whether there is a khata to write the return into at all.</summary>
    public bool KhataEnabled => HasCustomer;

    /// <summary>The khata option's second line: whose book it goes into, or why not.</summary>
    public string KhataSubtitle => HasCustomer
        ? $"{CustomerName}'s khata goes down (below zero it is an advance)"
        : (Book.AllowsWalkIn ? "A walk-in has no khata" : "Pick the shop first");

    /// <summary>The cash option's second line.</summary>
    public string CashSubtitle => "Hand the money back from the drawer today";

    /// <summary>Picks the payment mode, falling back to Cash for a walk-in.</summary>
    [RelayCommand]
    public void SelectMode(string? mode) =>
        Mode = mode == "Khata" && HasCustomer ? "Khata" : "Cash";

    /// <summary>The return as it stands on screen.</summary>
    public OpenReturnDraft Draft => new(
        Customer?.Id,
        Lines.Select(l => l.ToDraft()).ToList(),
        Mode,
        Restock,
        Reason);

    /// <summary>What it adds up to, pack by pack.</summary>
    public string TotalText => Fmt.Money(Draft.Total);

    /// <summary>The line under the total.</summary>
    public string SummaryHeading => Lines.Count == 0
        ? "Nothing added yet"
        : $"{Lines.Count} item{(Lines.Count == 1 ? string.Empty : "s")} back {(Restock ? "into stock" : "as damaged (not restocked)")}";

    /// <summary>Says what the money is about to do, out loud.</summary>
    public string SummaryNote
    {
        get
        {
            var total = Draft.Total;
            return Lines.Count == 0
                ? "Search a product above and add what the " + Book.PartyWord.ToLowerInvariant() + " brought back."
                : !IsCash
                    ? $"{CustomerName}'s khata goes down by {Fmt.Money(total)} today (below zero it is an advance)."
                    : $"Hand {Fmt.Money(total)} back from the drawer today. Today's books show it as money out.";
        }
    }

    /// <summary>Why the goods cannot be taken yet, or <see langword="null"/> when they can.</summary>
    public string? Refusal => OpenReturnRules.Refusal(Draft, Book);

    /// <summary>
    /// The refusal to show, or <see langword="null"/> while the dialog is blank.
    ///
    /// <para>
    /// Nothing is shown until there are lines, and a missing reason is only
    /// shown once something has been typed into it.
    /// </para>
    /// </summary>
    public string? ShownRefusal => Refusal is { } refusal
        && Lines.Count > 0
        && (refusal != "Write why the goods came back without a bill (it is printed and kept in the audit)." || Reason.Length > 0)
            ? refusal
            : null;

    // ---------- posting ----------

    /// <summary>Whether the return is being written.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ConfirmLabel), nameof(CanConfirm))]
    [NotifyCanExecuteChangedFor(nameof(ConfirmCommand))]
    private bool _isSaving;

    /// <summary>What went wrong last, or <see langword="null"/>.</summary>
    [ObservableProperty]
    private string? _error;

    /// <summary>Whether the draft is complete enough to post.</summary>
    public bool CanConfirm => !IsSaving && Refusal is null;

    /// <summary>The confirm button's label.</summary>
    public string ConfirmLabel => IsSaving ? "Saving…" : "Save Return";

    /// <summary>The footer's reminder of what saving does and the keys.</summary>
    public string Hint => "Dated today · prints a slip · Ctrl+Enter: Save · Esc: close";

    /// <summary>Re-raises the bindings that follow the draft.</summary>
    internal void Recalculate()
    {
        // Khata with no party falls back to Cash. Setting Mode fires OnModeChanged, which calls
        // Recalculate again, so the early return avoids raising every binding twice. It also keeps
        // a draft from ever carrying Khata with a null party id.
        if (IsKhata && !HasCustomer)
        {
            Mode = "Cash";
            return;
        }

        foreach (var property in new[]
        {
            nameof(TotalText), nameof(SummaryHeading), nameof(SummaryNote), nameof(CanConfirm),
            nameof(IsCash), nameof(IsKhata), nameof(Refusal), nameof(ShownRefusal), nameof(HasLines),
        })
        {
            OnPropertyChanged(property);
        }

        ConfirmCommand.NotifyCanExecuteChanged();
    }

    /// <summary>Posts the return, prints the slip, and closes.</summary>
    [RelayCommand(CanExecute = nameof(CanConfirm))]
    public void Confirm()
    {
        // Guards against re-entry while a post is already running. CanExecute alone does not stop
        // a direct call.
        if (IsSaving)
        {
            return;
        }

        Error = null;
        IsSaving = true;
        try
        {
            // Complete only runs on success. A failed post leaves the dialog open with the error
            // shown and the draft untouched.
            Complete(_calls.Record(Draft));
        }
        catch (Exception e) when (e is DomainException or InvalidOperationException or Microsoft.Data.Sqlite.SqliteException)
        {
            Error = e.Message;
        }
        finally
        {
            // Cleared in every case so that a failure re-enables the button.
            IsSaving = false;
        }
    }

    /// <summary>Ctrl+Enter posts from anywhere.</summary>
    public override bool HandleKey(Key key, ModifierKeys modifiers, bool inText)
    {
        if (key == Key.Enter && modifiers == ModifierKeys.Control)
        {
            // Ctrl+Enter is always reported as handled, even when saving is refused, so the key
            // does not fall through to the focused control.
            if (CanConfirm)
            {
                Confirm();
            }

            return true;
        }

        return false;
    }
}
