using System.Diagnostics;
using QuavaRix.Data.Server;
using QuavaRix.Desktop.Services;
using QuavaRix.Desktop.Startup;
using QuavaRix.Desktop.Support;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace QuavaRix.Desktop.ViewModels;

/// <summary>
/// The screen that appears instead of Login / Activation when the database server is not running
/// (DESIGN.md §21B): "The QuavaRix database is not running." Its only job is to get QuavaRix to a
/// state where a cashier can sell — retry alone, then one deliberate repair, then send a report.
/// </summary>
public sealed partial class DatabaseRepairViewModel : ObservableObject
{
    private readonly ServerDoctor _doctor;
    private readonly bool _multiCounter;
    // Asynchronous (returns Task), not Action: the page must not remove itself from the window while
    // its own command body is still running — see DatabaseRepairWindow.SendContinue.
    private readonly Func<Task> _continue;
    private readonly Func<string, Task<bool>>? _sendReport;
    private ServerHealth _health;
    private RepairOutcome? _lastRepair;    // the read-only report of an elevated repair, for "Send report"

    public DatabaseRepairViewModel(ServerDoctor doctor, bool multiCounter, bool dataMoved,
        ServerHealth health, Func<Task> continueStartup,
        Func<string, Task<bool>>? sendReport = null)
    {
        _doctor = doctor;
        _multiCounter = multiCounter;
        DataMoved = dataMoved;
        _health = health;
        _continue = continueStartup;
        _sendReport = sendReport;
        // The failure wording starts from the health passed in, before StartAsync checks anything.
        FailureText = Explain(health);
    }

    // --- Inputs the page shows, fixed when the window is built -------------------------

    /// <summary>True when the cashier has already moved this PC's data into the database.</summary>
    public bool DataMoved { get; }

    /// <summary>True when the repair page is showing while ERP is open (lost database), false at startup.</summary>
    public bool InSession { get; init; }

    public string SessionText =>
        "The QuavaRix database stopped while QuavaRix was open. Nothing was half-saved: a save either finished or did not happen. The bill on screen is kept; finish it when the database is back.";

    // --- Phase, and what each phase shows ----------------------------------------------

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(RepairCommand), nameof(TryAgainCommand))]
    [NotifyPropertyChangedFor(nameof(IsRetrying), nameof(IsNeedsRepair), nameof(IsRepairing), nameof(IsPortMoved), nameof(IsFailed), nameof(IsBusy))]
    private RepairPhase _phase;

    partial void OnPhaseChanged(RepairPhase value)
    {
        // ErrorCode and Health read the _health field, which has no change notification. They
        // refresh only when Phase changes, so every change of _health is followed by a phase
        // assignment.
        OnPropertyChanged(nameof(ErrorCode));
        OnPropertyChanged(nameof(Health));
    }

    public bool IsRetrying => Phase == RepairPhase.Retrying;
    public bool IsNeedsRepair => Phase == RepairPhase.NeedsRepair;
    public bool IsRepairing => Phase == RepairPhase.Repairing;
    public bool IsPortMoved => Phase == RepairPhase.PortMoved;
    public bool IsFailed => Phase == RepairPhase.Failed;
    public bool IsBusy => Phase is RepairPhase.Retrying or RepairPhase.Repairing;

    /// <summary>True when the page has a way to send a report.</summary>
    public bool CanSendReport => _sendReport != null;

    /// <summary>The progress line while a check or repair runs.</summary>
    [ObservableProperty] private string _progressText = "Starting the QuavaRix database";
    [ObservableProperty] private string? _attemptText;

    /// <summary>A short line answering what just happened.</summary>
    [ObservableProperty] private string? _note;

    /// <summary>The cashier's wording for the current failure.</summary>
    [ObservableProperty] private string _failureText = string.Empty;

    public ServerHealth Health => _health;
    public string SupportPhone => "+00-000-0000000";

    public string SafetyText => DataMoved
        ? "Your data is safe in the QuavaRix database on this PC. Nothing has been lost."
        : "Your data has not been moved yet and is safe in its old file. Nothing has been changed.";

    /// <summary>
    /// Both ports must be known to name them. If either is null, the plain wording is used instead.
    /// </summary>
    public string PortMovedText => _lastRepair?.PortBefore is int before && _lastRepair.PortAfter is int after
        ? $"Another program was using the database's port ({before}), so QuavaRix moved its database to port {after}. Nothing else changed."
        : "QuavaRix moved its database to a free port. Nothing else changed.";

    /// <summary>
    /// For example, a PortTaken problem reads "DB-PortTaken".
    /// </summary>
    public string ErrorCode => $"DB-{_health.Problem}";

    // --- Commands ---------------------------------------------------------------------

    /// <summary>Opens the screen already knowing a repair is worth offering; no waiting behind a button.</summary>
    [RelayCommand]
    public async Task StartAsync()
    {
        Note = null;
        // The other-shop answer stops here, before any check or retry, so the page never moves on
        // to a repair.
        if (_health.Problem == ServerProblem.OtherShop)
        {
            // A question, not a failure: never an elevated repair — the page's one button must not
            // start by repairing the wrong data.
            Settle();
            return;
        }

        // A health that cannot retry alone may be stale, so check again first. The fresh result
        // may be OK or retryable and skip the repair page.
        if (!_health.CanRetryAlone)
            _health = _doctor.Check(_multiCounter);

        if (_health.IsOk)
        {
            await _continue();                 // the exe looked again and finds the database running
            return;
        }

        if (_health.CanRetryAlone)
        {
            Phase = RepairPhase.Retrying;
            // Progress captures the synchronization context it is built on, so Show runs on the
            // thread that started the command. There is no cancellation: the retries run to their
            // end.
            var result = await _doctor.RetryAloneAsync(_multiCounter, new Progress<DoctorStep>(Show), CancellationToken.None);
            _health = result;
            if (_health.IsOk)
            {
                AppLog.Info("Repair screen: the QuavaRix database answers after the automatic retries.");
                await _continue();
                return;
            }
        }

        Settle();
    }

    /// <summary>
    /// The cashier's one intentional repair: one short permission prompt. The elevated child repairs
    /// and confirms; the elevation and its consequences exist only inside it.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanAct))]
    private async Task Repair()
    {
        Note = null;
        Phase = RepairPhase.Repairing;
        ProgressText = "Repairing the QuavaRix database";
        AttemptText = "Windows will ask for permission. Choose Yes.";

        var outcome = await _doctor.RepairAsync(_multiCounter, new Progress<DoctorStep>(Show), CancellationToken.None);
        // This is kept for PortMovedText and for the repair line in Details.
        _lastRepair = outcome;
        _health = outcome.Health;
        AppLog.Info($"Repair screen: Repair ran ({outcome.Run}); {outcome.Health}; port {outcome.PortBefore} → {outcome.PortAfter}; setup status {outcome.Status}.");

        switch (outcome.Run)
        {
            case ElevatedRunResult.NoConsent:           // the cashier pressed No — nothing changed
                // Settle places the page from the returned health and leaves Note alone, so the
                // permission note set next is kept.
                Settle();
                Note = "Windows did not get permission, so nothing was changed. Press Repair again and choose Yes.";
                return;
            case ElevatedRunResult.NotInstalled:        // no helper / no prepared automatic repair
                Phase = RepairPhase.Failed;
                FailureText = "Part of QuavaRix is missing on this PC, so it cannot repair its database. Run the QuavaRix setup again, or call Fenrelia support.";
                return;
        }

        if (_health.IsOk)
        {
            if (outcome.PortMoved)
            {
                // PortMovedText reads _lastRepair and raises no change of its own. It must be
                // raised here, before the phase switches, so the page shows the two port numbers
                // from this repair.
                OnPropertyChanged(nameof(PortMovedText));
                Phase = RepairPhase.PortMoved;          // the cashier reads it, then presses Continue
                return;
            }
            await _continue();
            return;
        }

        // Repaired but the server still does not answer — the page says what it sees and offers the report.
        Phase = RepairPhase.Failed;
        var status = outcome.Status;
        // The setup's own message is used only when the setup step failed and gave a non-empty
        // message. Otherwise the cashier gets the same wording as a failed check.
        FailureText = status is { IsFailed: true, Message: { Length: > 0 } message }
            ? "QuavaRix could not repair its database: " + message
            : Explain(_health);
    }

    /// <summary>
    /// Repair and TryAgain are disabled while a retry or repair runs. Phase re-raises their
    /// CanExecute on every change.
    /// </summary>
    private bool CanAct() => !IsBusy;

    /// <summary>Checks the database again and starts over from the fresh result.</summary>
    [RelayCommand(CanExecute = nameof(CanAct))]
    private Task TryAgain()
    {
        // StartAsync re-checks only when the health cannot retry alone. Checking here makes it
        // start from the database as it is now.
        _health = _doctor.Check(_multiCounter);
        return StartAsync();
    }

    /// <summary>Asks to be let into the rest of QuavaRix.</summary>
    [RelayCommand]
    private Task Continue() => _continue();

    /// <summary>Sends the health report (the details below) to Fenrelia. False when it did not reach: the prepared sender is allowed to fail.</summary>
    [RelayCommand]
    private async Task SendReport()
    {
        // Without a sender this does nothing, and CanSendReport lets the page hide the button.
        if (_sendReport is null) return;
        Note = "Sending the report…";
        // The first Note shows while the send is awaited. The sender's true or false then replaces
        // it.
        Note = await _sendReport(Details())
            ? "The report was sent to Fenrelia support."
            : "The report could not be sent (no internet?). Copy the details or call support.";
    }

    [RelayCommand]
    private void CopyDetails()
    {
        // The Note changes only when the copy succeeded.
        if (ClipboardText.TryCopy(Details()))
            Note = "Details copied";
    }

    [RelayCommand]
    private void ContactSupport()
        => Open(Company.WhatsAppLink("QuavaRix database problem. " + Details()));

    /// <summary>Everything a person can copy or report, whether support button, link, or repair button.</summary>
    public string Details()
    {
        var builder = new System.Text.StringBuilder();
        builder.AppendLine($"QuavaRix {Company.Version}: the database does not open");
        builder.AppendLine($"Error code: {ErrorCode}");
        builder.AppendLine($"Problem: {_health.Problem} ({_health.Detail})");
        // An unknown port prints as "unknown". A known port is written with the invariant culture
        // so the report reads the same on every PC.
        builder.AppendLine($"Service: {_health.Service}; port: {_health.Port?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "unknown"}");
        builder.AppendLine($"Data moved to the database: {(DataMoved ? "yes" : "no")}");
        if (_lastRepair is not null)
            builder.AppendLine($"Repair: {_lastRepair.Run}; setup step: {_lastRepair.Status?.ToString() ?? "no status"}");
        return builder.ToString();
    }

    /// <summary>Names the failure and puts the one button the cashier can trust onto the right page.</summary>
    private void Settle()
    {
        FailureText = Explain(_health);
        // Only a health that reports NeedsRepair gets the Repair page. Every other problem lands
        // on Failed with its explanation.
        Phase = _health.NeedsRepair ? RepairPhase.NeedsRepair : RepairPhase.Failed;
    }

    private void Show(DoctorStep step)
    {
        ProgressText = step.Text;
        // The counter shows only when there is more than one attempt. For example, Attempt 2 and
        // Attempts 3 show "Attempt 2 of 3", and a single attempt shows nothing.
        AttemptText = step.Attempts > 1 ? $"Attempt {step.Attempt} of {step.Attempts}" : null;
    }

    /// <summary>The cashier's wording for a failed check — named, with the way out.</summary>
    public static string Explain(ServerHealth health) => health.Problem switch
    {
        ServerProblem.NotSetUp => "The QuavaRix database was not set up on this PC when QuavaRix was installed.",
        ServerProblem.SetupFailed => "Setting up the QuavaRix database did not finish: " + health.Detail,
        ServerProblem.ProgramMissing => "A file the QuavaRix database needs is missing. An antivirus program may have removed it. Run the QuavaRix setup again, or call Fenrelia support.",
        ServerProblem.ServiceMissing or ServerProblem.ServiceDisabled =>
            "The QuavaRix database is not set to start with Windows.",
        ServerProblem.ServiceStopped or ServerProblem.NotAnswering or ServerProblem.ServiceStarting =>
            "The QuavaRix database did not start.",
        ServerProblem.PortTaken => "Another program is using the QuavaRix database's port.",
        ServerProblem.SignInRefused => "QuavaRix could not sign in to its database on this PC.",
        // A shelf that started and signed in, but the port's shelf is someone else's — never healthy; the
        // plain wording says only what the cashier can act on (see DESIGN.md §21B).
        ServerProblem.OtherShop => "This PC's QuavaRix database holds the shop of another Windows user. Your own data has not been moved and is safe. Call Fenrelia support.",
        ServerProblem.DatabaseMissing => "The QuavaRix database is running, but your shop's data is not in it. Do not reinstall anything: call Fenrelia support.",
        _ => "The QuavaRix database did not open (" + health.Detail + ").",
    };

    /// <summary>Opens an http(s) link in the cashier's default browser — support links only (see <see cref="Company"/>).</summary>
    private static void Open(string url)
    {
        try
        {
            // UseShellExecute is needed so Windows opens the link with the default browser instead
            // of treating it as a program to run.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            // No browser / file association. The typed number still works; just record what failed.
            AppLog.Warn($"Could not open {url}: {ex.Message}");
        }
    }
}

/// <summary>One line of the list at Going back, so the page binds instead of drawing or formatting.</summary>
public sealed record GoingBackPcItem(string Label, string Becomes, bool Drained)
{
    /// <summary>The badge that opens this PC: sending on, or everything already gone out.</summary>
    public string State => Drained ? "Sent everything" : "Still sending";
}
