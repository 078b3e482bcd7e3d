using System.Diagnostics;
using System.Text.RegularExpressions;
using QuavaRix.Desktop.Support;
using QuavaRix.Domain.Recovery;
using QuavaRix.Desktop.Services;
using QuavaRix.Desktop.ViewModels.Parties;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace QuavaRix.Desktop.ViewModels.Recovery;

/// <summary>
/// One open promise, decorated for the view.
/// </summary>
/// <remarks>
/// Built once per load so the card binds straight to plain properties. Nothing here queries the
/// disk: the customer's village and phone arrive already joined on the promise row, and the credit
/// score the caller resolved in a single pass over every customer on the page.
/// </remarks>
public sealed class PromiseCard(PromiseRow row, int score, PromiseSection section, DateOnly today)
{
    /// <summary>The underlying promise row, for the commands that need the promise id.</summary>
    public PromiseRow Row { get; } = row;

    /// <summary>Which section the card was sorted into.</summary>
    public PromiseSection Section { get; } = section;

    /// <summary>The tone the card carries, after its section.</summary>
    public string Tone => Section switch
    {
        PromiseSection.Late => "danger",
        PromiseSection.Today => "success",
        _ => "neutral",
    };

    public string Name => Row.CustomerName;

    /// <summary>The 0 to 20 score beside the name.</summary>
    public string ScoreText => CreditScore.ChipText(score);

    /// <summary>The colour role the score chip wears.</summary>
    public string ScoreTone => KhataText.ScoreTone(score);

    /// <summary>The bands on hover, so the chip's colour needs no legend.</summary>
    public string ScoreTip => CreditScore.StandingLabel(CreditScore.StandingFor(score));
    /// <summary>
    /// Empty strings become null so the card hides the line and the search treats it as absent.
    /// </summary>
    public string? Village => Row.Village is { Length: > 0 } v ? v : null;
    public string? Phone => Row.Phone is { Length: > 0 } p ? p : null;
    public bool HasPhone => Phone is not null;
    public string? Note => Row.Promise.Note is { Length: > 0 } n ? n : null;

    /// <summary>The promised date as the desk reads a date.</summary>
    public string DueText => Fmt.Date(Row.Promise.DueDate);

    /// <summary>How late, or how close; the whole story of the card in five words.</summary>
    public string WhenText
    {
        get
        {
            // DaysLate is negative for a date still to come, so the upcoming text negates it: a
            // promise two days out gives -2, shown as "in 2 days".
            var days = Row.Promise.DaysLate(today);
            return Section switch
            {
                PromiseSection.Late => $"{days} {(days == 1 ? "day" : "days")} late",
                PromiseSection.Upcoming => -days == 1 ? "tomorrow" : $"in {-days} days",
                _ => "promised today",
            };
        }
    }

    public string BalanceText => Fmt.Money(Row.Balance);

    /// <summary>What the customer promised to bring, when they named an amount.</summary>
    public string? PromisedText => Row.Promise.Amount > 0m ? "promised " + Fmt.Money(Row.Promise.Amount) : null;

    /// <summary>Whether the search box on the page matches this promise (assumes a non-empty query).</summary>
    public bool Matches(string query) =>
        Name.Contains(query, StringComparison.OrdinalIgnoreCase)
        || (Village ?? string.Empty).Contains(query, StringComparison.OrdinalIgnoreCase)
        || (Phone ?? string.Empty).Contains(query, StringComparison.Ordinal)
        || (Note ?? string.Empty).Contains(query, StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// One titled band of the page, holding the cards that fall under it.
/// </summary>
/// <remarks>
/// The three bands are the page's whole argument: the date already passed, the date that is today,
/// and the dates still to come. Built empty-dropped, so a band with nothing in it never draws a
/// heading over a blank space.
/// </remarks>
public sealed record PromiseGroup(string Label, string Tone, IReadOnlyList<PromiseCard> Cards)
{
    /// <summary>
    /// Invariant culture keeps the count in plain digits whatever the desk's regional settings.
    /// </summary>
    public string Count => Cards.Count.ToString(System.Globalization.CultureInfo.InvariantCulture);
}

/// <summary>
/// Recovery Dates: the payment dates customers promised, on one ledger.
/// </summary>
/// <remarks>
/// The page reads the promises still running, sorts every one into the section its date falls in,
/// and lets the desk search, narrow the dates, call the customer or move a promised date.
/// </remarks>
[Page("duePromises")]
public sealed partial class RecoveryDatesViewModel(AppServices app, KhataBackend backend) : KhataPage(app, backend)
{
    private IReadOnlyList<PromiseGroup> _all = [];

    public override string Title => "Recovery Dates";
    public override string Subtitle => "Who promised to pay today, what has already slipped, and the dates still to come";
    public override string Icon => "calendar-clock";

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsEmpty), nameof(IsNoMatch))]
    private IReadOnlyList<PromiseGroup> _groups = [];

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasFilter))]
    private string _search = string.Empty;

    /// <summary>
    /// The earliest promised date the filter lets through; null when the field is empty, which lets
    /// every earlier date pass.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasFilter))]
    private DateTime? _from;

    /// <summary>The latest promised date the filter lets through; null lets every later date through.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasFilter))]
    private DateTime? _to;

    /// <summary>True while a search or a date narrows the list.</summary>
    public bool HasFilter => !string.IsNullOrWhiteSpace(Search) || From is not null || To is not null;

    /// <summary>
    /// Both checks wait on IsLoaded so neither message flashes before the first read finishes;
    /// IsNoMatch means promises exist but the filter hides them all.
    /// </summary>
    public bool IsEmpty => IsLoaded && _all.Count == 0;
    public bool IsNoMatch => IsLoaded && _all.Count > 0 && Groups.Count == 0;

    [RelayCommand]
    private void ClearFilter()
    {
        Search = string.Empty;
        From = null;
        To = null;
    }

    /// <summary>
    /// What a freshly opened page prints in place of the list while the ledger is still empty.
    /// </summary>
    public static string EmptyMessage => "Take a payment date from a customer in Recovery Management,\nand it will appear here on the day.";

    /// <summary>The one pass that draws the visible groups from the loaded ones; it runs on every keystroke.</summary>
    private void Present()
    {
        // Trimmed so a stray space neither hides every card nor counts as a search; an all-space
        // box behaves as an empty one.
        var q = Search.Trim();

        // Only the calendar day of a picked DateTime is compared, so a time part from the picker
        // never pushes a promise out of range.
        DateOnly? from = From is { } f ? DateOnly.FromDateTime(f) : null;
        DateOnly? to = To is { } t ? DateOnly.FromDateTime(t) : null;

        // Only a reversed pair is swapped; with one end empty the other still bounds the range on
        // its own side.
        if (from is { } a && to is { } b && a > b)
        {
            // Stopped mid-pick, the two ends read inside out: treat them as the range they were
            // meant to be rather than as one that can match nothing. The fields keep what was entered.
            (from, to) = (b, a);
        }

        // The filter always works from _all, never from the current Groups, so narrowing then
        // widening the search brings cards back; bands emptied by the filter are dropped again so
        // no heading sits over nothing.
        Groups = _all.Select(g => g with
        {
            Cards = g.Cards.Where(c => (q.Length == 0 || c.Matches(q))
                && (from is not { } start || c.Row.Promise.DueDate >= start)
                && (to is not { } e || c.Row.Promise.DueDate <= e)).ToList()
        }).Where(g => g.Cards.Count > 0).ToList();
    }

    protected override Task OnLoadAsync() =>
        LoadDataAsync(
            ReadGroups,
            groups =>
            {
                // _all must be set before Present runs, since Present draws only from it; IsEmpty
                // is raised by hand because it reads _all, which no generated property notifies.
                _all = groups;
                Present();
                OnPropertyChanged(nameof(IsEmpty));
            },
            MainSlot);

    /// <summary>READ ONLY: every open promise, sorted into its band, with names and scores attached.</summary>
    private List<PromiseGroup> ReadGroups()
    {
        // Settle first: a promised date already passed is a late promise whether or not anything
        // has recorded it yet.
        Backend.SettleOverdue();

        // Read the date only after the settlement, so the page sorts every promise against the
        // same day the settlement used.
        var today = Backend.Today;
        var overdue = Backend.DueOn(today);
        var upcoming = Backend.Upcoming();

        // One lookup for every distinct customer on the page instead of one per card; a customer
        // with several promises is scored once.
        var scores = Backend.Scores(overdue.Concat(upcoming)
            .Select(r => r.Promise.CustomerId).Distinct().ToList());
        // A customer the score lookup did not return gets 10, the middle of the 0 to 20 range,
        // rather than a low score that would read as bad standing.
        int ScoreOf(PromiseRow r) => scores.GetValueOrDefault(r.Promise.CustomerId, 10);

        // DueOn returns rows due on or before today, so it is split here: rows past their date go
        // to the late band, the rest are due today.
        var late = overdue.Where(r => r.Promise.IsOverdueOn(today)).Select(r => new PromiseCard(r, ScoreOf(r), PromiseSection.Late, today)).ToList();
        var byDay = overdue.Where(r => !r.Promise.IsOverdueOn(today)).Select(r => new PromiseCard(r, ScoreOf(r), PromiseSection.Today, today)).ToList();
        var coming = upcoming.Select(r => new PromiseCard(r, ScoreOf(r), PromiseSection.Upcoming, today)).ToList();

        var groups = new List<PromiseGroup>();
        if (late.Count > 0) groups.Add(new PromiseGroup("Date already passed", "danger", late));
        if (byDay.Count > 0) groups.Add(new PromiseGroup("Due today", "success", byDay));
        if (coming.Count > 0) groups.Add(new PromiseGroup("Still to come", "neutral", coming));
        return groups;
    }

    /// <summary>
    /// How the Call button reaches the desk: handed to the computer's dialler.
    /// </summary>
    /// <remarks>
    /// A function, not a direct call, so it can be swapped to see which number was handed over
    /// without launching anything.
    /// </remarks>
    public static Func<string, bool> Dialler { get; set; } = number =>
    {
        try
        {
            // UseShellExecute hands the tel: link to whatever the system registered for it; the
            // process handle is disposed at once and the call is not waited on.
            using var process = Process.Start(new ProcessStartInfo("tel:" + number) { UseShellExecute = true });
            return true;
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            // Only the failures of a missing handler or a bad launch are caught and reported as
            // false; any other exception still propagates.
            return false;
        }
    };

    [RelayCommand]
    public void Call(PromiseCard? card)
    {
        if (card?.Phone is not { } phone)
        {
            return;
        }

        // The phone a customer writes down is rarely a dialable string: narrow it to the digits
        // (and a plus sign) so the dialler can make the call. Nothing left of it means
        // nothing to call, so the desk is not pointed at an empty launch.
        var number = Regex.Replace(phone, "[^0-9+]", string.Empty);
        // A phone made only of letters or punctuation strips to nothing and is silently skipped.
        if (number.Length == 0)
        {
            return;
        }

        // A computer with no dialler is no error for the desk; it is just told nothing was placed,
        // with the number to dial by hand.
        if (!Dialler(number))
        {
            // The toast shows the phone as written, not the stripped digits, so the desk sees what
            // the customer gave.
            App.Toasts.Info("No dialler on this computer. Number: " + phone, "Call");
        }
    }

    /// <summary>Lets the desk move a promise's date: the follow-up is re-arranged, the record is kept.</summary>
    [RelayCommand]
    public async Task Reschedule(PromiseCard? card)
    {
        if (card is null)
        {
            return;
        }

        // Today is passed in so the dialog can judge the new date against the same day the backend
        // uses; a cancelled dialog returns null and changes nothing.
        if (await ShowAsync<NewDate>(new EditDateDialog(card.Name, card.Row.Promise.DueDate, card.Row.Promise.Note, Backend.Today))
            is not { } answer)
        {
            return;
        }

        if (Try(() => Backend.EditPromiseDate(User, card.Row.Promise.Id, answer.Date, answer.Note),
            "Date not changed"))
        {
            App.Toasts.Success("Date changed to " + Fmt.Date(answer.Date), "Payment date");
            // The whole page reloads so the moved promise lands in its new band and the late
            // settlement runs again.
            await LoadAsync();
        }
    }

    /// <summary>
    /// Each filter field redraws on change, so typing and date picks filter live without a button.
    /// </summary>
    partial void OnSearchChanged(string value) => Present();
    partial void OnFromChanged(DateTime? value) => Present();
    partial void OnToChanged(DateTime? value) => Present();
}
