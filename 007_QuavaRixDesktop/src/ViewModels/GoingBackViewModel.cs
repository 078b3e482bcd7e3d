using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using QuavaRix.Desktop.Services;
using QuavaRix.Sync;

namespace QuavaRix.Desktop.ViewModels;

/// <summary>
/// Leaving a Cloud install. The first screen decides how the estate continues: one shop, or a shop
/// with several branches, which must say out loud that the other branches stop. The second screen
/// lets the main counter take the last changes of its tills in before the estate carries on without
/// them; every PC is listed by name with its state.
/// </summary>
public sealed partial class GoingBackViewModel : ObservableObject
{
    private readonly IGoingBack _back;

    /// <summary>Closes the window; not available while waiting on the PCs.</summary>
    public IRelayCommand CloseCommand { get; }

    public GoingBackViewModel(IGoingBack back, Func<Task> done, Action close)
    {
        _back = back;
        _done = done;
        // Closing is refused only during Waiting, so the window cannot be shut while PCs are still
        // sending their changes.
        CloseCommand = new RelayCommand(close, () => Phase != GoingBackPhase.Waiting);

        var choice = back.Choice();
        ShopName = choice.ShopName;
        Blocked = choice.Blocked;
        Branches = new ObservableCollection<GoingBackBranch>(choice.Branches);
        // Keeps the branch the install last chose if it is still listed, otherwise the first one;
        // null only when there are no branches, which keeps Start disabled.
        SelectedBranch = Branches.FirstOrDefault(b => b.Id == choice.Branch) ?? Branches.FirstOrDefault();
    }

    public string ShopName { get; }
    public string? Blocked { get; }
    public bool IsBlocked => Blocked is not null;
    public ObservableCollection<GoingBackBranch> Branches { get; }
    public bool HasSeveralBranches => Branches.Count > 1;

    /// <summary>
    /// Empty for a single shop, since there are no other branches to stop.
    /// </summary>
    public string BranchNote => SelectedBranch is not null && HasSeveralBranches
        ? $"{SelectedBranch.Name} goes on as the Offline shop. The other branches stop: their PCs lock, and their data stays on them to read. This PC keeps every branch's records."
        : string.Empty;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(BranchNote))]
    private GoingBackBranch? _selectedBranch;

    // Three screens, one per phase. IsChoose/IsWaiting/IsDone are what the XAML reads.
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsChoose), nameof(IsWaiting), nameof(IsDone), nameof(Heading)), NotifyCanExecuteChangedFor(nameof(CloseCommand))]
    private GoingBackPhase _phase;

    public bool IsChoose => Phase == GoingBackPhase.Choose;
    public bool IsWaiting => Phase == GoingBackPhase.Waiting;
    public bool IsDone => Phase == GoingBackPhase.Done;
    public string Heading => Phase switch
    {
        GoingBackPhase.Waiting => "Going back to QuavaRix Offline",
        GoingBackPhase.Done => "Back on QuavaRix Offline",
        _ => "Go back to QuavaRix Offline"
    };

    // The backup password on the owner's own shop, nothing else to type.
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(StartCommand))]
    private string _password = string.Empty;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasError))]
    private string? _error;
    public bool HasError => Error is not null;

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(StartCommand), nameof(CheckCommand))]
    private bool _isBusy;

    private readonly Func<Task> _done;

    /// <summary>The PCs of the estate, each with its own state.</summary>
    public ObservableCollection<GoingBackPcItem> Pcs { get; } = new();

    /// <summary>What the install is asking this PC to do, or what it did.</summary>
    [ObservableProperty]
    private string _message = string.Empty;

    /// <summary>
    /// A blocked install can never start, whatever is typed or chosen.
    /// </summary>
    private bool CanStart() => !IsBusy && !IsBlocked && Password.Length > 0 && SelectedBranch is not null;

    [RelayCommand(CanExecute = nameof(CanStart))]
    private async Task Start()
    {
        IsBusy = true;
        Error = null;
        try
        {
            // Start can take a while; a step follows straight away to show where the PCs stand.
            var start = await _back.StartAsync(Password, SelectedBranch!.Id);
            // The password is cleared whether or not the start succeeded, so a failed attempt
            // means typing it again.
            Password = string.Empty;
            if (!start.Ok)
            {
                Error = start.Error?.Message ?? "QuavaRix Cloud could not be reached. Nothing was changed; try again.";
                return;
            }

            // The state is drawn before the phase moves to Waiting, so the waiting screen never
            // shows an empty or stale list.
            ShowState(start.Value!, "Every PC is sending its last changes. Keep them on, with the internet.");
            Phase = GoingBackPhase.Waiting;
            // One step runs at once; later steps come only from Check, so nothing here polls on
            // its own.
            await StepAsync();
        }
        finally
        {
            IsBusy = false;
        }
    }

    private bool CanCheck() => !IsBusy;

    [RelayCommand(CanExecute = nameof(CanCheck))]
    private async Task Check()
    {
        IsBusy = true;
        try
        {
            await StepAsync();
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private Task Finish() => _done();

    private async Task StepAsync()
    {
        var outcome = await _back.StepAsync();
        Show(outcome);
    }

    public void Show(GoingBackOutcome outcome)
    {
        ArgumentNullException.ThrowIfNull(outcome);
        // An outcome without a state keeps the last PC list and only replaces the message.
        if (outcome.State is { } state)
        {
            ShowState(state, outcome.Message);
        }
        else
        {
            Message = outcome.Message;
        }

        // Done is only ever set here, never cleared, so a later outcome cannot take the screen
        // back to Waiting.
        if (outcome.Done)
        {
            Phase = GoingBackPhase.Done;
        }
    }

    private void ShowState(GoingBackState state, string message)
    {
        Message = message;
        // The list is rebuilt from scratch on each state, so PCs missing from the new state drop
        // off it.
        Pcs.Clear();
        foreach (var pc in state.Pcs)
        {
            // A PC with no label is shown by its writer number; main counts as drained because it
            // is the PC taking the changes in.
            Pcs.Add(new GoingBackPcItem(
                pc.Label ?? $"PC {pc.Writer}",
                pc.Role switch
                {
                    "main" => "Main counter (this PC)",
                    "till" => "Till of the main counter",
                    _ => "Stops (its branch does not go on)"
                },
                pc.Drained || pc.Role == "main"));
        }
    }
}
