using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Text;
using QuavaRix.Desktop.Services;
using MigrationStep = QuavaRix.Migration.Bridge.MigrationStep;
using QuavaRix.Desktop.Startup;
using QuavaRix.Desktop.Support;
using QuavaRix.Domain.Access;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace QuavaRix.Desktop.ViewModels;

/// <summary>
/// The first-run upgrade screen: every step of the move from the old QuavaRix to this one,
/// shown as it happens.
///
/// <para>While the result needs attention, nothing here offers to swallow the failure or to go
/// on. The only way across that line is <see cref="ContinueAnyway"/>, which opens an Admin
/// sign-in first (<see cref="ConfirmAdmin"/>).</para>
///
/// <para>A refusal is a card listing what is wrong, with its code and the path to the safety
/// copy beneath a <b>Copy details</b> button, plus the support WhatsApp number and a link to
/// the previous installer.</para>
/// </summary>
public sealed partial class MigrationViewModel : ObservableObject
{
    private readonly IMigrationProgress _migration;
    private readonly Func<string, string, Task<string?>>? _verifyAdmin;
    private CancellationTokenSource? _run;
    private int _adminFailures;
    private DateTimeOffset _adminWaitUntil;

    /// <summary>Raised when the screen's job is done (finished, or the Admin may continue) so the shell can move on.</summary>
    public event EventHandler? Completed;

    public MigrationViewModel(IMigrationProgress migration, Func<string, string, Task<string?>>? verifyAdmin = null)
    {
        _migration = migration;
        _verifyAdmin = verifyAdmin;
        // The database-move step is listed only when this upgrade really moves to a new database.
        // Steps.Count, and with it the percent, changes to match.
        Steps = new ObservableCollection<MigrationStepViewModel>(Enum
            .GetValues<MigrationStep>()
            .Where(s => migration.MovesToNewDatabase || s != MigrationStep.MVMoveToDatabase)
            .Select(s => new MigrationStepViewModel(s)));
    }

    public ObservableCollection<MigrationStepViewModel> Steps { get; }

    [ObservableProperty] [NotifyPropertyChangedFor(nameof(IsRunning), nameof(IsSucceeded), nameof(IsNeedsAttention), nameof(IsBlocked), nameof(IsFailed), nameof(IsFinished))]
    private MigrationPhase phase = MigrationPhase.Running;
    [ObservableProperty] private double percent;
    [ObservableProperty] private string? currentDetail;
    [ObservableProperty] private MigrationOutcome? outcome;
    [ObservableProperty] private string? copiedMessage;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(IsAttentionChoice))] private bool isAdminPromptOpen;
    [ObservableProperty] private string adminUsername = string.Empty;
    [ObservableProperty] private string adminPassword = string.Empty;
    [ObservableProperty] private string? adminError;
    [ObservableProperty] [NotifyCanExecuteChangedFor(nameof(ConfirmAdminCommand))] private bool checkingAdmin;

    public ObservableCollection<MigrationSummaryLine> Summary { get; } = new();

    public bool IsRunning => Phase == MigrationPhase.Running;
    public bool IsSucceeded => Phase == MigrationPhase.Succeeded;

    /// <summary>Checks failed, and only an Admin may choose to go on.</summary>
    public bool IsNeedsAttention => Phase == MigrationPhase.NeedsAttention;

    /// <summary>The upgrade cannot go on until something is put right.</summary>
    public bool IsBlocked => Phase == MigrationPhase.Blocked;

    /// <summary>The upgrade was refused outright.</summary>
    public bool IsFailed => Phase == MigrationPhase.Failed;

    public bool IsFinished => Phase != MigrationPhase.Running;

    /// <summary>The ordinary card: Retry / Continue anyway / previous installer.</summary>
    public bool IsAttentionChoice => !IsAdminPromptOpen;

    /// <summary>The Admin button's label: "Checking…" while the Admin is checked.</summary>
    public string ConfirmAdminLabel => CheckingAdmin ? "Checking…" : "Continue anyway";

    public string SupportPhone => "+00-000-0000000";

    public string ErrorCode => Outcome?.ErrorCode ?? "MIG-UNKNOWN";

    public string ErrorMessage => Outcome?.ErrorMessage ?? "The upgrade stopped before it finished.";

    /// <summary>
    /// The bracket shows the first two characters of the step's name, e.g. M3Backup gives "M3" and
    /// MVMoveToDatabase gives "MV".
    /// </summary>
    public string FailedStepText => Outcome?.FailedStep is { } step
        ? $"Stopped at: {LabelOf(step)} ({step.ToString()[..2]})"
        : string.Empty;

    /// <summary>Shown only once the safety copy really exists — before that there is nothing to open, and an invented path would lie.</summary>
    public string? BackupPath => Outcome?.BackupPath;

    public bool HasPreviousInstallerUrl => Company.PreviousVersionInstallerUrl is not null;

    public string PreviousVersionInstructions => Company.PreviousVersionInstallerUrl is { } url
        ? $"1. Close QuavaRix.  2. Download the previous QuavaRix from {url} and run it.  3. It puts the old QuavaRix back and opens your data exactly as it was."
        : "1. Close QuavaRix.  2. Ask Fenrelia support for the previous QuavaRix installer (WhatsApp or call).  3. Run it: it puts the old QuavaRix back and opens your data exactly as it was.";

    /// <summary>The human label of a checkpoint, never a raw ID on its own.</summary>
    public static string LabelOf(MigrationStep step) => step switch
    {
        MigrationStep.M0Detect => "Finding your QuavaRix data",
        MigrationStep.M1Preflight => "Checking this PC is ready",
        MigrationStep.M2Integrity => "Checking your data is healthy",
        MigrationStep.M3Backup => "Making a safety copy of your data",
        MigrationStep.M4Fingerprint => "Counting your records and totals",
        MigrationStep.M5LegacyUpgrade => "Bringing older data up to date",
        MigrationStep.M6Extension => "Preparing your data for the new QuavaRix",
        MigrationStep.MVMoveToDatabase => "Moving your data to the new database",
        MigrationStep.M7Verify => "Checking every total still matches",
        MigrationStep.M8LicenceImport => "Bringing over your licence and settings",
        MigrationStep.M9Record => "Saving the upgrade report",
        _ => step.ToString(),
    };

    /// <summary>Start the upgrade (or, once it ended, run it again).</summary>
    [RelayCommand]
    public async Task StartAsync()
    {
        // Cancel any earlier run before starting a new one, so that a Retry does not leave two
        // runs reporting progress into the same step list.
        _run?.Cancel();
        _run = new CancellationTokenSource();

        // Reset every visible field before the run starts. This keeps a Retry from showing the
        // previous result, summary or step states while the new run is going.
        Phase = MigrationPhase.Running;
        Outcome = null;
        Summary.Clear();
        Percent = 0;
        CurrentDetail = null;
        foreach (var step in Steps)
        {
            step.State = MigrationStepState.Pending;
            step.Detail = null;
        }

        MigrationOutcome result;
        try
        {
            // The Progress is built on the calling (UI) thread, so each report reaches Apply on
            // that thread and can change bound collections directly.
            var progress = new Progress<MigrationStepReport>(Apply);
            result = await _migration.RunAsync(progress, _run.Token);
        }
        catch (OperationCanceledException)
        {
            // A cancelled run only ends because a newer StartAsync replaced it. It returns without
            // Finish so the newer run keeps the screen.
            return;
        }
        catch (Exception ex)
        {
            AppLog.Error("First-run migration", ex);
            // An unexpected throw becomes an ordinary Failed outcome with no summary lines, so the
            // screen always ends on a result card instead of spinning.
            result = new MigrationOutcome(MigrationOutcomeKind.Failed, Array.Empty<MigrationSummaryLine>(),
                "MIG-UNEXPECTED", ex.Message);
        }

        Finish(result);
    }

    /// <summary>Show the result: a human card, the honest step list, and the support path.</summary>
    public void Finish(MigrationOutcome outcome)
    {
        IsAdminPromptOpen = false;
        AdminPassword = string.Empty;
        AdminError = null;
        Outcome = outcome;
        Summary.Clear();
        foreach (var line in outcome.Summary)
            Summary.Add(line);

        // Only the step named by the outcome is marked Failed, and only if it is shown. Other
        // steps keep the last state their reports gave them.
        if (outcome.FailedStep is { } failed)
        {
            var step = Steps.FirstOrDefault(s => s.Step == failed);
            if (step is not null)
                step.State = MigrationStepState.Failed;
        }

        Phase = outcome.Kind switch
        {
            MigrationOutcomeKind.Succeeded or MigrationOutcomeKind.AlreadyMigrated or MigrationOutcomeKind.NoLegacy => MigrationPhase.Succeeded,
            MigrationOutcomeKind.NeedsAttention => MigrationPhase.NeedsAttention,
            MigrationOutcomeKind.Blocked => MigrationPhase.Blocked,
            _ => MigrationPhase.Failed,
        };
        // Only success forces 100%. Any other result leaves the bar where the run stopped.
        if (Phase == MigrationPhase.Succeeded)
            Percent = 100;

        // These values are computed from Outcome and have no generated change notice, so the
        // bindings are told about them here.
        OnPropertyChanged(nameof(ErrorCode));
        OnPropertyChanged(nameof(ErrorMessage));
        OnPropertyChanged(nameof(FailedStepText));
        OnPropertyChanged(nameof(BackupPath));
    }

    public void Apply(MigrationStepReport report)
    {
        var step = Steps.FirstOrDefault(s => s.Step == report.Step);
        // Reports for a step that is not in the list (the hidden database move) are ignored.
        if (step is null)
            return;
        step.State = report.State;
        step.Detail = report.Detail;
        CurrentDetail = report.Detail;

        // Percent counts whole steps that are Ok or Skipped, plus the fraction done of the step
        // now reported as Running. With 10 steps, 3 finished and a report of Done 40 of Total 100:
        // (3 + 0.4) * 100 / 10 = 34.0.
        var finishedSteps = Steps.Count(s => s.State is MigrationStepState.Ok or MigrationStepState.Skipped);
        // The in-step fraction is used only when Total is above zero and Done is present, so a
        // missing or zero Total adds nothing and never divides by zero.
        var within = report.State == MigrationStepState.Running && report.Total is > 0 && report.Done is not null
            ? (double)report.Done.Value / report.Total.Value
            : 0;
        Percent = Math.Round((finishedSteps + within) * 100.0 / Steps.Count, 1);
    }

    partial void OnCheckingAdminChanged(bool value) => OnPropertyChanged(nameof(ConfirmAdminLabel));

    // ---- Actions ----------------------------------------------------------

    [RelayCommand] private Task Retry() => StartAsync();

    [RelayCommand]
    private void Continue()
    {
        // A shared Continue button must not skip the Admin sign-in, so in NeedsAttention it only
        // opens the prompt.
        if (Phase == MigrationPhase.NeedsAttention)
            ContinueAnyway();
        else
            Completed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Open the Admin prompt — the single place an Admin may say "go on even though a check failed".</summary>
    [RelayCommand]
    private void ContinueAnyway()
    {
        if (Phase != MigrationPhase.NeedsAttention)
            return;
        AdminError = null;
        AdminPassword = string.Empty;
        IsAdminPromptOpen = true;
    }

    /// <summary>Back off the Admin prompt to the ordinary choice; the decision is made afresh later.</summary>
    [RelayCommand]
    private void CancelAdmin()
    {
        IsAdminPromptOpen = false;
        AdminPassword = string.Empty;
        AdminError = null;
    }

    private bool CanConfirmAdmin() => !CheckingAdmin;

    /// <summary>
    /// Sign an Admin in, and only then let the upgrade continue past the refused check. 5
    /// wrong tries lock for a while; the password is never written down.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanConfirmAdmin))]
    private async Task ConfirmAdmin()
    {
        // The command can still fire after the phase or the prompt has changed, so it acts only
        // while the Admin prompt is open on a NeedsAttention result.
        if (Phase != MigrationPhase.NeedsAttention || !IsAdminPromptOpen)
            return;

        var now = DateTimeOffset.UtcNow;
        if (_adminWaitUntil > now)
        {
            // The wait is rounded up to whole seconds and is never shown as 0. For example, 12.3 s
            // left is shown as 13.
            AdminError = $"Too many wrong attempts. Wait {Math.Max(1, (int)Math.Ceiling((_adminWaitUntil - now).TotalSeconds))} seconds, then try again.";
            return;
        }

        // A username made only of spaces is refused, but the password is checked only for being
        // empty. The username is trimmed before checking and the password is passed exactly as
        // typed.
        if (string.IsNullOrWhiteSpace(AdminUsername) || string.IsNullOrEmpty(AdminPassword))
        {
            AdminError = "Type the Admin's username and password.";
            return;
        }

        // While a check is in flight the confirm command is disabled, which stops a second submit.
        // The finally turns it back on whatever the result.
        CheckingAdmin = true;
        string? denial;
        try
        {
            // The verifier returns null for a good sign-in and a message to show otherwise. With
            // no verifier at all, every try is refused.
            denial = _verifyAdmin is null
                ? "An Admin sign-in cannot be checked here. Call Fenrelia support."
                : await _verifyAdmin(AdminUsername.Trim(), AdminPassword);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            AppLog.Error("First-run screen: checking the Admin", ex);
            denial = "The Admin could not be checked. Send the report to Fenrelia.";
        }
        finally
        {
            CheckingAdmin = false;
        }

        if (denial is not null)
        {
            AdminPassword = string.Empty;
            AdminError = denial;
            // The fifth refusal in a row starts the wait and sets the count back to zero, so after
            // the wait another five tries are allowed. Every kind of refusal counts, including a
            // check that threw.
            if (++_adminFailures >= 5)
            {
                _adminFailures = 0;
                _adminWaitUntil = DateTimeOffset.UtcNow + SignInService.Backoff;
            }
            return;
        }

        // A good sign-in clears the count and the typed password before the shell is told to move
        // on.
        _adminFailures = 0;
        IsAdminPromptOpen = false;
        AdminPassword = string.Empty;
        Completed?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand]
    private void CopyDetails()
    {
        // "Details copied" appears only when the copy succeeded.
        if (ClipboardText.TryCopy(Details()))
            CopiedMessage = "Details copied";
    }

    [RelayCommand]
    private void ContactSupport() => Open(Company.WhatsAppLink("QuavaRix upgrade problem. " + Details()));

    [RelayCommand]
    private void OpenPreviousInstaller()
    {
        if (Company.PreviousVersionInstallerUrl is { } url)
            Open(url);
    }

    /// <summary>Everything support needs in one paste: the code, the step, the safety copy and the report.</summary>
    public string Details()
    {
        var sb = new StringBuilder();
        sb.AppendLine($"QuavaRix {Company.Version} first-run upgrade");
        sb.AppendLine($"Result: {Phase}");
        sb.AppendLine($"Error code: {ErrorCode}");
        if (Outcome?.FailedStep is { } step)
            sb.AppendLine($"Step: {step} ({LabelOf(step)})");
        sb.AppendLine($"Message: {ErrorMessage}");
        if (BackupPath is { } backup)
            sb.AppendLine($"Safety copy: {backup}");
        if (Outcome?.ReportPath is { } report)
            sb.AppendLine($"Report: {report}");
        return sb.ToString();
    }

    private static void Open(string url)
    {
        try
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception e) when (e is Win32Exception or InvalidOperationException)
        {
            // A link that cannot be opened is only logged. The screen stays as it is.
            AppLog.Warn($"Could not open {url}: {e.Message}");
        }
    }
}
