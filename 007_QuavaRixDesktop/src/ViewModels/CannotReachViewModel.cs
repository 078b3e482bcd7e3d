using QuavaRix.Desktop.Services;
using QuavaRix.Desktop.Services.Counters;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Threading.Tasks;

namespace QuavaRix.Desktop.ViewModels;

/// <summary>
/// "Can't reach the server". This screen offers ways to carry on instead of
/// only telling the cashier to cancel:
///
///   • try the same counter again
///   • change this till's link to the main counter
///   • on a cloud till, sign this PC in to the shop on QuavaRix Cloud
///
/// It can also show progress while the till follows the main counter onto a
/// new version.
/// </summary>
public sealed partial class CannotReachViewModel : ObservableObject
{
    private readonly TillProblem problem;
    private readonly TillLink? link;
    private readonly Func<Task> retry;
    private readonly Action change;
    private readonly Action? signInToCloud;

    public CannotReachViewModel(
        TillProblem problem,
        TillLink? link,
        Func<Task> retry,
        Action change,
        Action? signInToCloud = null)
    {
        this.problem = problem;
        this.link = link;
        this.retry = retry;
        this.change = change;
        this.signInToCloud = signInToCloud;
    }

    /// <summary>True when the problem is on a cloud till and signing in to
    /// the cloud is offered.</summary>
    public bool OnCloud => problem.OnCloud && signInToCloud != null;

    /// <summary>
    /// Says plainly what signing in to the cloud does. When the till has a
    /// link, it names the series and drawer the till keeps.
    /// </summary>
    public string CloudText => link == null
        ? "Sign this PC in to the shop on QuavaRix Cloud. It takes a seat of your plan and keeps a full copy, so it bills without internet too."
        : "Sign this PC in to the shop on QuavaRix Cloud. It keeps its series (INV-" + link.Tag + "-…) and its drawer (" + link.Name + "), takes a seat of your plan and keeps a full copy, so it bills without internet too.";

    [RelayCommand]
    private void SignInToCloud() => signInToCloud?.Invoke();

    /// <summary>
    /// A cloud till says where its saved bills are; any other till says that
    /// nothing can be billed until it reaches the main counter.
    /// </summary>
    public string Footer => OnCloud
        ? "Every bill this till saved is in the shop's data on QuavaRix Cloud. Signing in downloads it to this PC."
        : "Nothing can be billed on this till until it reaches the main counter. Bills already saved are safe on the main counter.";

    public string Title => problem.Title;

    public string Message => problem.Message;

    public bool CanRetry => problem.CanRetry;

    /// <summary>True when this till's link is on file.</summary>
    public bool HasLink => link != null;

    /// <summary>
    /// Empty when no link is on file, so the till line shows nothing instead of a stray "·". With
    /// Name "Drawer 2" and Tag "B", it reads "Drawer 2 · bills INV-B-…".
    /// </summary>
    public string TillText => link == null ? string.Empty : link.Name + " · bills INV-" + link.Tag + "-…";

    /// <summary>
    /// The shop name and separator are left out when ShopName is empty, giving just the host.
    /// </summary>
    public string MainText => link == null
        ? string.Empty
        : (link.ShopName.Length > 0 ? link.ShopName + " · " : string.Empty) + link.Host;

    public string RetryLabel => IsUpdating
        ? "Updating…"
        : IsRetrying ? "Connecting…" : "Retry";

    /// <summary>
    /// Retry and a version update are mutually exclusive: either one in progress blocks Retry.
    /// </summary>
    private bool CanRun() => !IsRetrying && !IsUpdating;

    [RelayCommand(CanExecute = nameof(CanRun))]
    private async Task Retry()
    {
        // Raising IsRetrying first turns the button into "Connecting…" and disables RetryCommand,
        // so a second click can't run retry twice at once.
        IsRetrying = true;
        try
        {
            await retry();
        }
        finally
        {
            // Reset in finally so a failing retry never leaves the button stuck disabled.
            IsRetrying = false;
        }
    }

    [RelayCommand]
    private void Change() => change();

    public bool HasUpdateText => !string.IsNullOrEmpty(UpdateText);

    /// <summary>
    /// Follows the main counter onto a new version, showing each progress
    /// message as it comes and, when there is one, the final message.
    /// </summary>
    public async Task FollowMainCounterAsync(Func<IProgress<string>, Task<string?>> follow)
    {
        // IsUpdating disables Retry through CanRun and switches RetryLabel to "Updating…", so the
        // cashier can't start a connection while the till follows the main counter. The finally
        // resets it even when follow throws.
        IsUpdating = true;
        try
        {
            // Progress<string> posts each report to the context it was created on, here the
            // caller's (normally the UI thread), so UpdateText can be set straight from the
            // callback.
            var reached = await follow(new Progress<string>(text => UpdateText = text));

            // A null result leaves the last progress message on screen instead of blanking it.
            if (reached != null)
            {
                UpdateText = reached;
            }
        }
        finally
        {
            IsUpdating = false;
        }
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(RetryLabel))]
    [NotifyCanExecuteChangedFor(nameof(RetryCommand))]
    private bool _isRetrying;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(RetryLabel))]
    [NotifyCanExecuteChangedFor(nameof(RetryCommand))]
    private bool _isUpdating;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasUpdateText))]
    private string? _updateText;
}

public sealed partial class RestoreStepViewModel : ObservableObject
{
    public RestoreStepViewModel(RestoreStep step)
    {
        Step = step;
    }

    public RestoreStep Step { get; }
    public string Label => CloudRestoreViewModel.LabelOf(Step);

    /// <summary>
    /// Every derived flag and StateName is raised on each State change so bindings stay in step.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsPending))]
    [NotifyPropertyChangedFor(nameof(IsRunning))]
    [NotifyPropertyChangedFor(nameof(IsDone))]
    [NotifyPropertyChangedFor(nameof(IsFailed))]
    [NotifyPropertyChangedFor(nameof(StateName))]
    private MigrationStepState _state;

    [ObservableProperty] private string? _detail;

    public bool IsPending => State == MigrationStepState.Pending;
    public bool IsRunning => State == MigrationStepState.Running;
    /// <summary>
    /// Skipped counts as done so a step that had nothing to do still shows as complete.
    /// </summary>
    public bool IsDone => State is MigrationStepState.Done or MigrationStepState.Skipped;
    public bool IsFailed => State == MigrationStepState.Failed;

    // "Skipped" reads as Done in the UI.
    public string StateName => State switch
    {
        MigrationStepState.Running => "In progress",
        MigrationStepState.Done or MigrationStepState.Skipped => "Done",
        MigrationStepState.Failed => "Stopped",
        _ => "Waiting",
    };
}
