/*
 * Lists two-way sync issues for a person to act on. The view model reads up to 500 issues and the
 * open count in a single database read. It wraps each SyncIssue in a SyncIssueRow, which turns the
 * issue's kind and JSON details into labels, text lines and navigation buttons. Choosing a chip
 * sets Filter, and its change handler updates chip selection and reloads. Marking an issue seen or
 * resolved writes through SyncIssues.Close and then reloads, so the rows and the open count show
 * the new state.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

using QuavaRix.Core;
using QuavaRix.Data.Replication;
using QuavaRix.Desktop.Services;
using QuavaRix.Desktop.Support;
using QuavaRix.Desktop.ViewModels.Admin;

namespace QuavaRix.Desktop.ViewModels.TwoWay;

/// <summary>
/// A null State is passed unchanged to the list query; the chip labelled All carries it.
/// </summary>
public sealed record IssueFilter(string? State, string Label);

/// <summary>
/// One button that opens the screen an issue is about.  Built from the issue's
/// own DATA, never its message text (which is the part that varies).
/// </summary>
public sealed record IssueAction(string Label, string Icon, string Route);

/// <summary>One issue, shown with what a person needs: what happened, which
/// record, which changes are involved, and what to do.</summary>
public sealed class SyncIssueRow(SyncIssue issue)
{
    public SyncIssue Issue { get; } = issue;

    public string Id => Issue.Id;

    /// <summary>
    /// A kind not listed here is shown as its raw kind text.
    /// </summary>
    public string KindLabel => Issue.Kind switch
    {
        "stock_below_zero" => "Stock below zero",
        "batch_below_zero" => "Batch below zero",
        "credit_limit_crossed" => "Credit limit crossed",
        "change_lost" => "Changed in two places",
        "refused_step" => "Refused change",
        "duplicate_value" => "Same name or barcode",
        var k => k,
    };

    /// <summary>The classification image, keyed off the ISSUE KIND.</summary>
    public string Icon => Issue.Kind switch
    {
        "stock_below_zero" => "package-x",
        "batch_below_zero" => "boxes",
        "credit_limit_crossed" => "user-x",
        "change_lost" => "arrow-left-right",
        "duplicate_value" => "copy",
        _ => "octagon-alert",
    };

    /// <summary>
    /// Unknown kinds fall to the warning tone, the same as the listed warning kinds.
    /// </summary>
    public string Tone => Issue.Kind switch
    {
        "stock_below_zero" or "refused_step" => "danger",
        "change_lost" => "info",
        _ => "warning",
    };

    public string Title => Issue.Title;

    public bool IsOpen => Issue.IsOpen;

    /// <summary>
    /// Any state other than resolved or seen, null included, shows as Open.
    /// </summary>
    public string StateLabel => Issue.State switch
    {
        "resolved" => "Resolved",
        "seen" => "Seen",
        _ => "Open",
    };

    public string Meta
    {
        get
        {
            // Produces text such as "Branch 2 · PC-A · <date>". Branch and writer are left out
            // when missing, but the time is always added.
            var bits = new List<string>();
            if (Issue.Branch is { } branch)
            {
                bits.Add("Branch " + branch.ToString(CultureInfo.InvariantCulture));
            }

            // A writer is used only when Details is a JSON object with a non-empty writer string.
            var writer = Issue.Details is JsonObject d && d["writer"]?.GetValue<string>() is { Length: > 0 } w
                ? w
                : null;
            if (writer is not null)
            {
                bits.Add(writer);
            }

            // When LegacyDates cannot parse UpdatedAt, the raw stored text is shown instead.
            bits.Add(LegacyDates.TryParse(Issue.UpdatedAt) is { } when ? Fmt.DateTime12(when) : Issue.UpdatedAt);
            return string.Join(" · ", bits);
        }
    }

    /// <summary>One line per fact the issue's DATA carries.</summary>
    public IReadOnlyList<string> Lines
    {
        get
        {
            var d = Issue.Details as JsonObject;
            var lines = new List<string>();
            // Details that are not a JSON object give no lines at all, so the bills line and the
            // resolution note are skipped too.
            if (d is null)
            {
                return lines;
            }

            // stock_below_zero has no case here, so it can only get the bills and resolution
            // lines.
            switch (Issue.Kind)
            {
                case "change_lost":
                    lines.Add($"The cloud kept {Show(d["kept"])}; this change set {Show(d["wanted"])}.");
                    break;
                // The move suggestion needs move_from_batch; without it, a batch issue gets no
                // kind line.
                case "batch_below_zero" when d["move_from_batch"] is not null:
                    lines.Add(
                        $"Move {Show(d["move_quantity"])} from batch {Show(d["move_from_batch"])} to batch {Show(d["batch"])} with a stock adjustment.");
                    break;
                case "credit_limit_crossed":
                    lines.Add($"Balance {Show(d["balance"])}, limit {Show(d["limit"])}; the selling PC saw {Show(d["pc_balance"])}.");
                    break;
                case "refused_step":
                    lines.Add(
                        "Nothing of this change was kept in the shop; it is kept with this issue. "
                        + (d["code"] is { } code ? $"Code {Show(code)}." : ""));
                    break;
                case "duplicate_value":
                    // The wording depends on whether the kept value exists: if it does, the record
                    // was kept under another value; if not, it was kept without the value.
                    lines.Add(
                        d["kept"] is not null
                            ? $"Another PC used {Show(d["wanted"])} first. This one was kept as {Show(d["kept"])}: rename it, or if both are the same, keep one and stop using the other."
                            : "Another PC gave " + Show(d["wanted"]) + " first. This one was kept without it: give it another, or if both are the same item, keep one and stop using the other.");
                    break;
            }

            if (d["bills"] is JsonArray bills && bills.Count > 0)
            {
                // Bill entries without a string invoice are dropped. If none have one, the line
                // reads just "Bills: ".
                lines.Add("Bills: " + string.Join(", ",
                    bills.Select(b => b?["invoice"]?.GetValue<string>()).Where(s => s is not null)));
            }

            if (Issue.Resolution is { Length: > 0 } note)
            {
                // The note is prefixed by the state label, giving for example "Resolved: Resolved
                // on this PC".
                lines.Add($"{StateLabel}: {note}");
            }

            return lines;
        }
    }

    /// <summary>The screen an issue is about, keyed off its DATA and kind.</summary>
    public IReadOnlyList<IssueAction> Actions =>
        Issue.Kind switch
        {
            "stock_below_zero" =>
            [
                new IssueAction("Record a purchase", "shopping-cart", "purchases"),
                new IssueAction("Adjust stock", "warehouse", "inventory"),
            ],
            "batch_below_zero" => [new IssueAction("Adjust stock", "warehouse", "inventory")],
            "credit_limit_crossed" => [new IssueAction("Open customers", "users", "customers")],
            "duplicate_value" => Issue.SubjectTable switch
            {
                "users" => [new IssueAction("Open users", "users", "users")],
                "roles" => [new IssueAction("Open roles", "shield-check", "roles")],
                _ => [new IssueAction("Open inventory", "warehouse", "inventory")],
            },
            _ => [],
        };

    /// <summary>
    /// Closed issues hide their buttons, even though Actions still lists them.
    /// </summary>
    public bool HasActions => IsOpen && Actions.Count > 0;

    /// <summary>A detail value as text: a string as it is, a number as
    /// decimal text, anything else as its JSON.</summary>
    private static string Show(JsonNode? node)
    {
        // Strings are returned as they are. Numbers go through double into Dec for invariant
        // decimal text. Booleans fail both checks and fall through to JSON text.
        if (node is JsonValue value)
        {
            if (value.TryGetValue<string>(out var text))
            {
                return text;
            }
            if (value.TryGetValue<double>(out var number))
            {
                return Dec.ToInvariant(Dec.FromReal(number));
            }
        }

        // A missing node (null) is shown as "empty". Objects and arrays are shown as their JSON.
        return node?.ToJsonString() ?? "empty";
    }
}

/// <summary>Two-way sync issues: what needs a person to look at.</summary>
[Page("syncIssues")]
public sealed partial class SyncIssuesViewModel : SystemPageViewModel
{
    /// <summary>
    /// The first filter is the default for Filter and is the chip selected at start.
    /// </summary>
    public static IReadOnlyList<IssueFilter> Filters { get; } =
    [
        new IssueFilter("open", "Open"),
        new IssueFilter("resolved", "Resolved"),
        new IssueFilter("seen", "Seen"),
        new IssueFilter(null, "All"),
    ];

    /// <summary>
    /// Selecting index 0 matches Filter's initial value of Filters[0].
    /// </summary>
    public IReadOnlyList<Choice> Chips { get; } = Filters.Select((f, i) => new Choice(f, f.Label) { IsSelected = i == 0 }).ToList();

    [ObservableProperty]
    private IssueFilter _filter = Filters[0];

    /// <summary>
    /// Assigning Rows also raises change notices for IsEmpty and CountText.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsEmpty), nameof(CountText))]
    private IReadOnlyList<SyncIssueRow> _rows = [];

    [ObservableProperty]
    private long _openCount;

    [ObservableProperty]
    private bool _isTwoWay = true;

    public SyncIssuesViewModel(AppServices app, SystemBackend backend)
        : base(app, backend)
    {
    }

    public override string Title => "Sync issues";

    public override string Subtitle => "What two-way sync needs a person to look at";

    public override string Icon => "refresh-cw";

    protected override string RequiredAction => "manageSettings";

    /// <summary>
    /// Stays false until a load has completed, so no empty state is reported before data arrives.
    /// </summary>
    public bool IsEmpty => IsLoaded && Rows.Count == 0;

    /// <summary>The page's count in words, not the chip list's.</summary>
    public string CountText => Filter.State switch
    {
        "open" when OpenCount == 1 => "1 open issue",
        "open" => OpenCount.ToString("N0") + " open issues",
        _ => Rows.Count.ToString("N0") + (Rows.Count == 1 ? " issue" : " issues"),
    };

    /// <summary>
    /// State and db are captured first, so the read uses the filter in force when the load started.
    /// The rows and the open count come from the same read.
    /// </summary>
    protected override async Task LoadPageAsync()
    {
        var state = Filter.State;
        var db = Backend.Db;
        if (await LoadDataAsync(
                () => db.Read(s =>
                {
                    // Both the two-way switch and the issues table are required. Otherwise rows
                    // are empty, the count is 0 and IsTwoWay turns false.
                    var on = TwoWayState.IsOn(s) && s.TableExists("v2_sync_issues");
                    return (on,
                        on ? SyncIssues.List(s, state, null, 500) : Array.Empty<SyncIssue>(),
                        on ? SyncIssues.OpenCount(s) : 0L);
                }),
                loaded =>
                {
                    IsTwoWay = loaded.on;
                    Rows = loaded.Item2.Select(i => new SyncIssueRow(i)).ToList();
                    OpenCount = loaded.Item3;
                },
                MainSlot))
        {
            // These notices are raised by hand: setting IsLoaded and OpenCount does not notify
            // IsEmpty or CountText. They are raised only when LoadDataAsync reports success.
            IsLoaded = true;
            OnPropertyChanged(nameof(IsEmpty));
            OnPropertyChanged(nameof(CountText));
        }
    }

    /// <summary>
    /// Chips are built from Filters, so each chip's Value is an IssueFilter.
    /// </summary>
    [RelayCommand]
    private void ChooseFilter(Choice chip) => Filter = (IssueFilter)chip.Value!;

    /// <summary>
    /// A null action does nothing; otherwise the app navigates to the action's route.
    /// </summary>
    [RelayCommand]
    private Task Open(IssueAction? action) =>
        action is null ? Task.CompletedTask : App.Navigator.GoAsync(action.Route);

    /// <summary>
    /// Marking as seen asks for no confirmation and stores no resolution note.
    /// </summary>
    [RelayCommand]
    private Task MarkSeen(SyncIssueRow? row) => CloseAsync(row, "seen", null);

    [RelayCommand]
    private async Task Resolve(SyncIssueRow? row)
    {
        // A null row or a declined prompt leaves the issue unchanged.
        if (row is null
            || !await AskAsync("Mark as resolved", "“" + row.Title + "”: mark this issue as resolved? It stays in the history.", "Resolved"))
        {
            return;
        }

        await CloseAsync(row, "resolved", "Resolved on this PC");
    }

    private async Task CloseAsync(SyncIssueRow? row, string state, string? resolution)
    {
        if (row is null)
        {
            return;
        }

        // The acting user is captured before the write, so the closing records who closed the
        // issue.
        var user = ActorId;
        // Close returns false when the issue was already closed. Either way, the page reloads
        // afterwards.
        if (await Backend.Db.WriteAsync(s => SyncIssues.Close(s, row.Id, state, user, resolution)))
        {
            Toasts.Success(state == "seen" ? "Marked as seen." : "Marked as resolved.");
        }
        else
        {
            Toasts.Info("This issue was closed already.");
        }

        await LoadAsync();
    }

    /// <summary>
    /// Chips are matched by reference, which works because Filter only ever holds instances taken
    /// from Filters. The reload is started without being awaited.
    /// </summary>
    partial void OnFilterChanged(IssueFilter value)
    {
        foreach (var chip in Chips)
        {
            chip.IsSelected = chip.Value == (object)value;
        }

        _ = LoadAsync();
    }
}
