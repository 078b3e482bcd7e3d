/*
 * Fills the WhatsApp page from the local outbox. Each load reads the currency symbol, the enabled
 * rule, stats, up to 500 filtered messages, seven daily counts and the opt-out count in one
 * background read. It then maps them into display lines, day bars and per-event shares. Alongside,
 * it starts a check of the live service through the optional link; that check only sets
 * ServiceLine and ServiceTone, and its task is kept in ServiceRefreshed. Period and group chips
 * and the search text change the filters and reload, while Resend and Cancel change the outbox and
 * then reload.
 */
using System.Globalization;
using QuavaRix.Core;
using QuavaRix.Desktop.Services;
using QuavaRix.Desktop.Services.WhatsApp;
using QuavaRix.Desktop.Support;
using QuavaRix.Desktop.ViewModels.BackOffice;
using QuavaRix.Desktop.ViewModels.Settings;
using QuavaRix.Domain.WhatsApp;
using QuavaRix.Update.WhatsApp;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace QuavaRix.Desktop.ViewModels.WhatsApp;

/// <summary>The WhatsApp page: the day's chats and how they went.</summary>
/// <remarks>
/// This page reads the messages QuavaRix queued, so a new document or reminder
/// appears here with nothing to register. The exception is the <i>live</i>
/// state (the service, the link), which the outbox does not hold: it is asked
/// of the service when the page opens.
/// </remarks>
[Page("whatsapp")]
public sealed partial class WhatsAppViewModel(
    AppServices app,
    BackOfficeData data,
    IWhatsAppLink? link = null) : BackOfficePage(app, data)
{
    /// <summary>
    /// Null when no service is reachable on this PC: RefreshServiceAsync then shows a fixed line,
    /// and Cancel only updates the outbox.
    /// </summary>
    private readonly IWhatsAppLink? _link = link;

    /// <summary>The service status check started by the latest load.</summary>
    internal global::System.Threading.Tasks.Task ServiceRefreshed { get; private set; } = global::System.Threading.Tasks.Task.CompletedTask;

    /// <summary>
    /// Set on each load before Lines is built, so Line formats amounts with the shop's current
    /// symbol.
    /// </summary>
    private string _symbol = "Rs.";
    /// <summary>
    /// Counts today as one day: 1 means only today, 7 means today and the six days before.
    /// </summary>
    [ObservableProperty] public partial int Days { get; set; } = 1;
    /// <summary>
    /// "all" becomes a null filter when loading; the other values are the keys of the Groups chips.
    /// </summary>
    [ObservableProperty] public partial string Group { get; set; } = "all";
    /// <summary>
    /// Every change reloads through OnSearchChanged.
    /// </summary>
    [ObservableProperty] public partial string Search { get; set; } = string.Empty;

    [ObservableProperty] public partial int OptOuts { get; set; }
    [ObservableProperty] public partial bool IsOn { get; set; }
    /// <summary>
    /// Starts at zero so the read rate shows a dash until the first load.
    /// </summary>
    [ObservableProperty] public partial WhatsAppStats Stats { get; set; } = new(0, 0, 0, 0, 0, 0, new Dictionary<string, int>());
    [ObservableProperty] public partial IReadOnlyList<WhatsAppLine> Lines { get; set; } = [];
    [ObservableProperty] public partial IReadOnlyList<WhatsAppDayBar> Week { get; set; } = [];
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasByEvent))] public partial IReadOnlyList<WhatsAppEventCount> ByEvent { get; set; } = [];
    [ObservableProperty] public partial string ServiceLine { get; set; } = string.Empty;
    [ObservableProperty] public partial string ServiceTone { get; set; } = "neutral";

    public override string Title => "WhatsApp";
    public override string Subtitle => "Bills, receipts and reminders sent to your customers";
    public override string Icon => "message-circle";
    public override bool ReloadsOnShopChange => true;

    public IReadOnlyList<ChoiceChip> Periods { get; } =
    [
        new("1", "Today", null) { IsSelected = true },
        new("7", "7 days", null),
        new("30", "30 days", null),
    ];

    public IReadOnlyList<ChoiceChip> Groups { get; } =
    [
        new("all", "All", null) { IsSelected = true },
        new("sent", "Sent", null),
        new("waiting", "Waiting", null),
        new("failed", "Failed", null),
        new("skipped", "Skipped", null),
    ];

    public bool IsEmpty => IsLoaded && Lines.Count == 0;
    public bool HasByEvent => ByEvent.Count > 0;
    public bool IsOff => IsLoaded && !IsOn;
    /// <summary>
    /// A search of only spaces counts as no search.
    /// </summary>
    public string EmptyLine => Search.Trim().Length > 0 || Group != "all" ? "No message matches" : "No message in this period";

    public string ReachedText => Stats.Reached.ToString("N0", CultureInfo.InvariantCulture);
    /// <summary>
    /// Read messages are added to delivered ones, so the delivered figure includes them.
    /// </summary>
    public string DeliveredText => (Stats.Delivered + Stats.Read).ToString("N0", CultureInfo.InvariantCulture);
    public string ReadText => Stats.Read.ToString("N0", CultureInfo.InvariantCulture);
    public string WaitingText => Stats.Waiting.ToString("N0", CultureInfo.InvariantCulture);
    public string FailedText => Stats.Failed.ToString("N0", CultureInfo.InvariantCulture);
    public string SkippedText => Stats.Skipped.ToString("N0", CultureInfo.InvariantCulture);
    /// <summary>
    /// Integer division truncates: 7 read of 9 reached gives 700 / 9 = 77, shown as "77% read".
    /// </summary>
    public string ReadRateText => Stats.Reached == 0 ? "—" : $"{Stats.Read * 100 / Stats.Reached}% read";
    /// <summary>
    /// Empty when nobody opted out; 1 gives "1 customer replied…", 3 gives "3 customers replied…".
    /// </summary>
    public string OptOutText => OptOuts == 0 ? string.Empty : $"{OptOuts} customer{(OptOuts == 1 ? "" : "s")} replied STOP and get no messages.";

    /// <summary>
    /// The load is not awaited, so each change of the text starts a new load.
    /// </summary>
    partial void OnSearchChanged(string value) => LoadAsync();

    partial void OnStatsChanged(WhatsAppStats value)
    {
        // These texts are computed from Stats, so each must be announced when Stats is replaced.
        foreach (string name in new[] { nameof(ReachedText), nameof(DeliveredText), nameof(ReadText), nameof(WaitingText), nameof(FailedText), nameof(SkippedText), nameof(ReadRateText) })
            OnPropertyChanged(name);
    }

    partial void OnOptOutsChanged(int value) => OnPropertyChanged(nameof(OptOutText));

    partial void OnIsOnChanged(bool value) => OnPropertyChanged(nameof(IsOff));

    /// <summary>Shows the messages sent from this till, now and over the days asked for.</summary>
    protected override Task OnLoadAsync()
    {
        DateOnly today = Data.Today;
        // From and today bound the read: with Days 7 and today the 10th, from is the 4th.
        DateOnly from = today.AddDays(1 - Days);
        // The filters are copied before the background read, so a later change cannot alter this
        // load.
        string? group = Group == "all" ? null : Group;
        string search = Search;
        // Not awaited: the service check runs beside the data read, and its task stays reachable
        // through ServiceRefreshed.
        ServiceRefreshed = RefreshServiceAsync();

        return LoadDataAsync(() =>
        {
            // The whole read happens in this delegate and returns one tuple that the next delegate
            // applies.
            WhatsAppOutbox outbox = new(Data.Db);
            return (
                Data.Settings().CurrencySymbol,
                WhatsAppRules.Read(Data.Db).Enabled,
                outbox.Stats(from, today),
                outbox.List(from, today, group, search, 500),
                outbox.Daily(today, 7),
                outbox.OptOuts().Count);
        }, read =>
        {
            // Item1 symbol, Item2 enabled, Item3 stats, Item4 messages (at most 500), Item5 the
            // seven daily counts ending today, Item6 the opt-out count.
            _symbol = read.Item1;
            IsOn = read.Item2;
            Stats = read.Item3;
            OptOuts = read.Item6;
            // Built after _symbol is set, so amounts use the new symbol.
            Lines = [.. read.Item4.Select(Line)];

            // A floor of 1 keeps the division defined when every day is zero. Heights run from 6
            // to 90: 5 sends against a busiest day of 10 gives 6 + 42 = 48.
            int max = Math.Max(1, read.Item5.Max(d => d.Item2));
            Week = [.. read.Item5.Select(d => new WhatsAppDayBar(d.Item1.ToString("ddd", CultureInfo.InvariantCulture), d.Item2, 6 + 84.0 * d.Item2 / max, d.Item1 == today))];

            // Shares are fractions of all sends by event: counts 3 and 1 give 0.75 and 0.25. The
            // floor of 1 covers an empty dictionary.
            int total = Math.Max(1, read.Item3.SentByEvent.Values.Sum());
            ByEvent = [.. read.Item3.SentByEvent.OrderByDescending(e => e.Value)
                .Select(e => new WhatsAppEventCount(WhatsAppEvents.Label(e.Key), e.Value, (double)e.Value / total))];

            // Both depend on Lines and the filters, which the generated setters do not announce
            // for them.
            OnPropertyChanged(nameof(IsEmpty));
            OnPropertyChanged(nameof(EmptyLine));
        }, MainSlot);
    }

    /// <summary>Asks the service how it is, and fills the line the page shows about it.</summary>
    private async Task RefreshServiceAsync()
    {
        // Without a link the page gets a neutral note and the service is never called.
        if (_link == null) { ServiceLine = "The WhatsApp service is not available on this PC."; ServiceTone = "neutral"; return; }
        WhatsAppStatus status = await _link.ServiceAsync();
        AgentView? view = null;
        // The agent is asked only while the service reports running; otherwise view stays null and
        // the linked arm cannot match.
        if (status is { State: "running" } && _link.Agent is { } agent)
        {
            view = (await agent.StatusAsync()).Value;
        }

        // Arms are tried in order. A running, enabled service whose agent is not open falls past
        // the linked arm to the "not linked" warning. Any other state shows the service's Problem
        // text, or "starting" when there is none.
        var (line, tone) = status switch
        {
            null => ("The QuavaRix background service is not running: messages wait in QuavaRix until it does.", "warning"),
            { State: "till" } => ("The shop's WhatsApp is on the main counter.", "neutral"),
            { Enabled: false } => ("WhatsApp is off. Turn it on in Settings → WhatsApp.", "neutral"),
            _ when view is { Status: "open" } => (
                $"Linked: {(string.IsNullOrWhiteSpace(view.Name) ? "WhatsApp" : view.Name)} {WhatsAppSection.FormatNumber(view.Me)} · {status.SentToday} sent today · {status.Waiting} waiting", "success"),
            { State: "running" } => ("WhatsApp is not linked: messages wait until it is linked in Settings → WhatsApp.", "warning"),
            _ => (status.Problem ?? "WhatsApp is starting…", "warning"),
        };
        ServiceLine = line;
        ServiceTone = tone;
    }

    /// <summary>One message, worded the way a cashier says it: a line, its state, when it went.</summary>
    private WhatsAppLine Line(WhatsAppMessage m)
    {
        // An unparseable CreatedAt leaves the stamp null, and the join drops it.
        DateTime? at = LegacyDates.TryParse(m.CreatedAt);
        string? stamp = at is { } x ? Fmt.Date(x) + " " + Fmt.Time(x) : null;
        // Empty parts are dropped before joining, e.g. "stamp · label number · phone". The phone
        // is shown only when every character is a digit.
        string head = string.Join(" · ", new[]
        {
            stamp,
            WhatsAppEvents.Label(m.Event) + (string.IsNullOrEmpty(m.DocNumber) ? string.Empty : " " + m.DocNumber),
            m.ToNumber.All(char.IsDigit) ? WhatsAppSection.FormatNumber(m.ToNumber) : null,
        }.Where(p => !string.IsNullOrEmpty(p)));

        // Queued and handed both read as waiting, e.g. Tries 2 gives "Waiting (try 2)". Any status
        // not listed shows as Skipped.
        var (state, tone) = m.Status switch
        {
            "read" => ("Read", "success"),
            "delivered" => ("Delivered", "success"),
            "sent" => ("Sent", "info"),
            "queued" or "handed" => (m.Tries > 0 ? $"Waiting (try {m.Tries})" : "Waiting", "warning"),
            "failed" => ("Failed", "danger"),
            "cancelled" => ("Cancelled", "neutral"),
            _ => ("Skipped", "neutral"),
        };

        // Any event not listed gets the generic message icon.
        string icon = m.Event switch
        {
            "sale" => "receipt",
            "wholesale" => "truck",
            "receipt" or "shop_receipt" => "hand-coins",
            "reminder" => "bell-ring",
            "sale_return" or "wholesale_return" => "undo-2",
            "booking" => "calendar-check",
            _ => "message-circle",
        };

        // The name falls back to "Customer". Detail is kept only for failed, skipped and
        // still-waiting messages, and a null amount shows blank.
        return new WhatsAppLine(m, icon,
            string.IsNullOrWhiteSpace(m.ToName) ? "Customer" : m.ToName,
            head, m.Status is "failed" or "skipped" or "queued" or "handed" ? m.Detail : null,
            m.Amount is { } a ? Fmt.Money(a, _symbol) : string.Empty,
            state, tone);
    }

    /// <summary>
    /// Chip keys "1", "7" and "30" are parsed invariantly into Days before reloading; a null chip
    /// does nothing.
    /// </summary>
    [RelayCommand] public Task PickPeriod(ChoiceChip? chip) { if (chip == null) return Task.CompletedTask; Select(Periods, chip); Days = int.Parse(chip.Key, CultureInfo.InvariantCulture); return LoadAsync(); }
    [RelayCommand] public Task PickGroup(ChoiceChip? chip) { if (chip == null) return Task.CompletedTask; Select(Groups, chip); Group = chip.Key; return LoadAsync(); }
    [RelayCommand] public async Task Resend(WhatsAppLine? line)
    {
        // The outbox returns null when there was nothing to queue, which picks the "Nothing to
        // send again." toast.
        if (line == null || !line.CanResend) return;
        string? uuid = await Task.Run(() => new WhatsAppOutbox(Data.Db).Resend(line.Message.Uuid));
        App.Toasts.Success(uuid == null ? "Nothing to send again." : $"Queued again for {line.Name}.", "WhatsApp");
        await LoadAsync();
    }
    [RelayCommand] public async Task Cancel(WhatsAppLine? line)
    {
        if (line == null || !line.CanCancel) return;
        // A handed message is cancelled with the service first, then marked cancelled in the
        // outbox. Without a link only the outbox is changed.
        if (line.Message.Status == "handed" && _link != null) await _link.CancelAsync(line.Message.Uuid);
        await Task.Run(() => new WhatsAppOutbox(Data.Db).Cancel(line.Message.Uuid));
        await LoadAsync();
    }

    /// <summary>
    /// Compares references, so only the chosen chip instance ends up selected.
    /// </summary>
    private static void Select(IReadOnlyList<ChoiceChip> chips, ChoiceChip chosen) { foreach (ChoiceChip c in chips) c.IsSelected = (object)c == chosen; }
}
