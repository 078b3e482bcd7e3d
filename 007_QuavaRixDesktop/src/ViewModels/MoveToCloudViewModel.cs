/*
 * Drives the screen that moves this shop's data to the cloud through IMoveToCloud. The constructor
 * asks the service for a check (shop name, a blocking reason, record counts, users whose password
 * cannot move) and for any step left pending, and ticks the steps already through when a move is
 * being resumed. Start signs in to get a ticket, then RunAsync runs the move and feeds each
 * progress report into MarkCurrent. Show turns the final outcome into the Done, Refused or Stopped
 * phase. TryAgain reruns with the same ticket, and CancelMove sends it to the service. Each
 * MoveStepItem keeps its state as one of the strings "pending", "current" or "done", and its icon
 * and flags are derived from that string.
 */
using System.Collections.ObjectModel;
using System.Linq;
using QuavaRix.Desktop.Services;
using QuavaRix.Sync;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace QuavaRix.Desktop.ViewModels;

/// <summary>One line of the move on screen: a tick, a spinner on the line being done, or plain.</summary>
public sealed partial class MoveStepItem : ObservableObject
{
    /// <summary>
    /// Every step starts plain; Mark and MarkCurrent later move it to "current" or "done".
    /// </summary>
    public MoveStepItem(string key, string label)
    {
        Key = key;
        Label = label;
        State = "pending";
    }

    public string Key { get; }

    public string Label { get; }

    public bool IsPending => State == "pending";

    public bool IsCurrent => State == "current";

    public bool IsDone => State == "done";

    /// <summary>
    /// Any state other than "done" or "current", including "pending", shows the plain circle.
    /// </summary>
    public string Glyph => State switch
    {
        "done" => "check-circle",
        "current" => "loader",
        _ => "circle",
    };

    /// <summary>
    /// A change of State also raises change notices for Glyph and the three flags, so a bound row
    /// redraws its icon without further calls.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Glyph)), NotifyPropertyChangedFor(nameof(IsCurrent)), NotifyPropertyChangedFor(nameof(IsDone)), NotifyPropertyChangedFor(nameof(IsPending))]
    private string _state;
}

internal static class MoveStepItemExtensions
{
    /// <summary>
    /// Used by Mark to flag the first plain step as the one under way.
    /// </summary>
    public static void SetCurrent(this MoveStepItem item)
    {
        item.State = "current";
    }
}

/// <summary>
/// Moving a shop's data to QuavaRix Cloud, on the computer that has it. Sign in (the cloud
/// seat is that user's), confirm, and the shop runs in the cloud from then on.
/// </summary>
public sealed partial class MoveToCloudViewModel : ObservableObject
{
    private readonly IMoveToCloud _move;
    /// <summary>
    /// Awaited when the user finishes and after a cancel the service accepts, to leave this screen.
    /// </summary>
    private readonly Func<Task> _done;

    /// <summary>
    /// Null until a sign-in succeeds in Start. TryAgain can run only once it is set, and RunAsync
    /// and CancelMove hand it to the service.
    /// </summary>
    private MoveTicket? _ticket;

    public MoveToCloudViewModel(IMoveToCloud move, Func<Task> done, Action back)
    {
        _move = move;
        _done = done;
        // Its can-execute matches ShowBack. A change of Phase re-queries it, so Back turns on and
        // off with the phase.
        BackCommand = new RelayCommand(back, () => Phase is MovePhase.Check or MovePhase.Refused);
        // Rows follow StepLabels order. Their keys are looked up by position in ShopMove.Steps, so
        // each key must be a name in that list.
        Steps = new ObservableCollection<MoveStepItem>(StepLabels.Select(s => new MoveStepItem(s.Step, s.Label)));

        MoveCheck check = move.Check();
        ShopName = check.ShopName;
        Blocked = check.Blocked;
        UsersWithoutPassword = check.UsersWithoutPassword;
        // Invariant culture with N0 gives group separators and no decimals: 1234 bills reads
        // "1,234 bills" on every machine.
        Summary = string.Format(
            System.Globalization.CultureInfo.InvariantCulture,
            "{0:N0} bills, {1:N0} products and {2:N0} customers move with every total, payment and stock record.",
            check.Bills, check.Products, check.Customers);

        // Started earlier and stopped: the moving carries on. Say where it stands.
        string pending = move.PendingStep();
        // Any pending step other than "none" or "done" means a move stopped part way, and this
        // screen carries it on.
        Resuming = pending is not ("none" or "done");
        if (Resuming)
        {
            Mark(move.PendingStep()); // the steps already through: ticked, not redone
        }
    }

    public IRelayCommand BackCommand { get; }

    public ObservableCollection<MoveStepItem> Steps { get; }

    public ObservableCollection<string> Differences { get; } = [];

    public string ShopName { get; }

    /// <summary>Back is offered before the move starts and after a refused move.</summary>
    public bool ShowBack => Phase is MovePhase.Check or MovePhase.Refused;

    public string Summary { get; }

    public string? Blocked { get; }

    public bool IsBlocked => Blocked is not null;

    /// <remarks>Users whose password cannot move: they must have it set again after the move.</remarks>
    public IReadOnlyList<string> UsersWithoutPassword { get; }

    /// <summary>True when this screen is carrying on a move started before (it never finished).</summary>
    public bool Resuming { get; }

    public bool HasUsersWithoutPassword => UsersWithoutPassword.Count > 0;

    /// <summary>
    /// Empty when every user's password can move, so the view can bind to it without a null check.
    /// </summary>
    public string UsersWithoutPasswordText => HasUsersWithoutPassword
        ? "These users never signed in on this QuavaRix, so their password cannot move: " + string.Join(", ", UsersWithoutPassword) + ". After the move, set their passwords on the web (Users) or in Users on this PC."
        : "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasError))]
    private string? _error;

    /// <summary>
    /// Each change re-queries Start, TryAgain and CancelMove, so none of them can begin while
    /// another call is still running.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(StartCommand)), NotifyCanExecuteChangedFor(nameof(TryAgainCommand)), NotifyCanExecuteChangedFor(nameof(CancelMoveCommand))]
    private bool _isBusy;

    [ObservableProperty]
    private string _current = "";

    [ObservableProperty]
    private double _fraction;

    /// <summary>
    /// Phase feeds the flags, headings and Back, so all of them are re-read whenever it changes.
    /// </summary>
    [NotifyPropertyChangedFor(nameof(IsCheck)), NotifyPropertyChangedFor(nameof(IsMoving)), NotifyPropertyChangedFor(nameof(IsDone)), NotifyPropertyChangedFor(nameof(IsRefused)), NotifyPropertyChangedFor(nameof(IsStopped)), NotifyPropertyChangedFor(nameof(ShowBack)), NotifyPropertyChangedFor(nameof(Heading)), NotifyPropertyChangedFor(nameof(SubHeading)), NotifyCanExecuteChangedFor(nameof(BackCommand))]
    [ObservableProperty]
    private MovePhase _phase;

    [NotifyCanExecuteChangedFor(nameof(StartCommand))]
    [ObservableProperty]
    private string _login = "";

    [NotifyCanExecuteChangedFor(nameof(StartCommand))]
    [ObservableProperty]
    private string _password = "";

    [ObservableProperty]
    private string _message = "";

    [ObservableProperty]
    private string _verdictText = "";

    public bool IsCheck => Phase == MovePhase.Check;

    public bool IsMoving => Phase == MovePhase.Moving;

    public bool IsDone => Phase == MovePhase.Done;

    public bool IsRefused => Phase == MovePhase.Refused;

    public bool IsStopped => Phase == MovePhase.Stopped;

    public string Heading => Phase switch
    {
        MovePhase.Moving => "Moving your shop",
        MovePhase.Done => "Your shop runs on QuavaRix Cloud",
        MovePhase.Refused => "The shop was not moved",
        MovePhase.Stopped => "The move is waiting",
        _ => Resuming ? "Finish moving your shop" : "Move this shop to QuavaRix Cloud",
    };

    /// <summary>
    /// The Stopped text comes from Message, which does not notify SubHeading itself. That is why
    /// code that changes Message in that phase raises SubHeading by hand.
    /// </summary>
    public string SubHeading => Phase switch
    {
        MovePhase.Moving => "Nothing new can be saved on this PC or its tills until the move ends. It takes a few minutes.",
        MovePhase.Done => "This PC is the shop's first PC on the cloud, and it keeps billing offline when the internet drops.",
        MovePhase.Refused => "QuavaRix Cloud's copy did not match this PC's data exactly, so nothing changed. This shop stays on QuavaRix Offline.",
        MovePhase.Stopped => Message,
        _ => Resuming ? "A move started earlier did not finish. Sign in again: it goes on from where it stopped." : ShopName,
    };

    public bool HasError => Error is not null;

    /// <summary>
    /// The login is trimmed, so one made only of spaces does not count, while the password is taken
    /// as typed. A blocked shop can never start.
    /// </summary>
    private bool CanStart() => !IsBusy && !IsBlocked && Login.Trim().Length > 0 && Password.Length > 0;

    [RelayCommand(CanExecute = nameof(CanStart))]
    private async Task Start()
    {
        IsBusy = true;
        Error = null;

        try
        {
            CloudSeatResult<MoveTicket> signedIn = await _move.SignInAsync(Login, Password);
            // Cleared whether or not sign-in worked, so a retry needs the password typed again.
            Password = "";
            if (!signedIn.Ok)
            {
                // When the result carries no error object, the user is told that nothing was
                // changed.
                Error = signedIn.Error?.Message ?? "QuavaRix Cloud could not be reached. Nothing was changed; try again.";
                return;
            }

            _ticket = signedIn.Value;
            await RunAsync();
        }
        finally
        {
            // Runs even if sign-in or the move throws, so the buttons come back on.
            IsBusy = false;
        }
    }

    private bool CanGoOn() => !IsBusy && _ticket is not null;

    [RelayCommand(CanExecute = nameof(CanGoOn))]
    private async Task TryAgain()
    {
        IsBusy = true;
        try
        {
            await RunAsync();
        }
        finally
        {
            IsBusy = false;
        }
    }

    private bool CanCancel() => !IsBusy;

    [RelayCommand(CanExecute = nameof(CanCancel))]
    private async Task CancelMove()
    {
        IsBusy = true;
        try
        {
            // The outcome's Message is shown either way. With no error, the screen closes through
            // the done callback.
            MoveOutcome cancelled = await _move.CancelAsync(_ticket!);
            if (cancelled.Error is null)
            {
                Message = cancelled.Message;
                await _done();
                return;
            }

            Message = cancelled.Message;
            // Stays on screen with the service's message under the heading.
            OnPropertyChanged(nameof(SubHeading));
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private Task Finish() => _done();

    private async Task RunAsync()
    {
        Phase = MovePhase.Moving;
        // Progress<T> posts each report to the synchronization context that is current when it is
        // created, so the handler updates bound properties from there.
        MoveOutcome outcome = await _move.RunAsync(
            _ticket!,
            new Progress<MoveProgress>(p =>
                {
                    Current = p.Text;
                    // A report with no fraction shows as 0.
                    Fraction = p.Fraction ?? 0;
                    MarkCurrent(p.Step);
                }));

        Show(outcome);
    }

    /// <summary>Turns the steps list to the right picture: what is done, what is under way, what waits.</summary>
    public void Show(MoveOutcome outcome)
    {
        // Throws ArgumentNullException on a null outcome.
        ArgumentNullException.ThrowIfNull(outcome);

        Message = outcome.Message;
        // Done is tested before Refused, so an outcome with both flags counts as done, and one
        // with neither counts as stopped.
        if (outcome.Done)
        {
            Mark("done");
            // With no verdict a general sentence is shown. Otherwise its four counts are
            // formatted: for example 120 tables and 5000 rows read "120 tables and 5,000 rows".
            VerdictText = outcome.Verdict is not { } v
                ? "Checked before switching: every table and total. No difference."
                : string.Format(
                    System.Globalization.CultureInfo.InvariantCulture,
                    "Checked before switching: {0:N0} tables and {1:N0} rows, {2:N0} business totals and {3:N0} last numbers. No difference.",
                    v.Tables, v.Rows, v.Figures, v.LastNumbers);
            Phase = MovePhase.Done;
            return;
        }

        if (outcome.Refused)
        {
            // Refused, nothing moved at all: no step ticked.
            Differences.Clear();
            // At most the first 50 differences are listed.
            foreach (string d in outcome.Differences.Take(50))
            {
                Differences.Add(d);
            }
            foreach (MoveStepItem s in Steps)
            {
                s.State = "pending";
            }
            Phase = MovePhase.Refused;
            return;
        }

        // The steps up to the outcome's step are ticked, and the next one shows as under way.
        Mark(outcome.Step); // progress made, stopped mid-way
        Phase = MovePhase.Stopped;
        OnPropertyChanged(nameof(SubHeading));
    }

    /// <summary>Every step up to and including <paramref name="reached"/>: ticked. The one after it: the one under way.</summary>
    public void Mark(string reached)
    {
        List<string> order = ShopMove.Steps.ToList();
        // "done" becomes int.MaxValue, so every step is ticked and none is left to mark current.
        // In an order frozen, snapshot, uploaded, Mark("snapshot") gives through = 1, which ticks
        // frozen and snapshot and makes uploaded current.
        int through = reached == "done" ? int.MaxValue : order.IndexOf(reached);
        foreach (MoveStepItem step in Steps)
        {
            int at = order.IndexOf(step.Key);
            step.State = at <= through ? "done" : "pending";
        }

        // Picks the first plain row in the order Steps holds them, which comes from StepLabels.
        MoveStepItem? next = Steps.FirstOrDefault(s => s.State == "pending");
        next?.SetCurrent();
    }

    private void MarkCurrent(string step)
    {
        // While a step runs: the ticks behind it stay, the rest are plain.
        List<string> order = ShopMove.Steps.ToList();
        // Positions come from ShopMove.Steps, the same order Mark uses.
        int at = order.IndexOf(step);
        foreach (MoveStepItem item in Steps)
        {
            int position = order.IndexOf(item.Key);
            // With at = 2, positions 0 and 1 are ticked and 2 is current. Later rows keep a tick
            // they already had, for example from a resume, and are plain otherwise.
            item.State = position < at ? "done" : position == at ? "current" : item.State == "done" ? "done" : "pending";
        }
    }

    /// <summary>
    /// The keys are the step names the service reports. The labels are the text each row shows.
    /// </summary>
    private static readonly (string Step, string Label)[] StepLabels =
    [
        ("frozen", "Stop new bills on this PC and its tills"),
        ("snapshot", "Copy the whole shop"),
        ("uploaded", "Send the copy to QuavaRix Cloud"),
        ("verified", "Build the shop in the cloud and check every table and total"),
        ("backup", "Keep a backup of the shop as it is"),
        ("switched", "Switch the shop to QuavaRix Cloud"),
        ("passwords", "Send the users' passwords (as strong hashes)"),
        ("downloaded", "Download the shop's cloud copy to this PC"),
    ];
}
