/*
 * Runs the restore screen through the Offer, Working, Password, Done and Failed phases and shows
 * each stage of the cloud fetch as a row in Steps. StartAsync calls the flow's prepare, download
 * and check stages in that order. It caches each result in a field, so a later retry skips any
 * stage that already finished. The password is asked for only after the check passes. Finish then
 * passes the three cached results and the password to the flow's finish stage, which reports
 * safety-copy and switch progress. Every failure goes through Fail, and the Completed event tells
 * the host how the screen ended.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using QuavaRix.Desktop.Services;
using QuavaRix.Desktop.Startup;
using QuavaRix.Migration.CloudRestore;
using QuavaRix.Sync;

namespace QuavaRix.Desktop.ViewModels;

/// <summary>
/// Down on the next PC: the shop is fetched into staging and QuavaRix adopts it with
/// the same atomic swap + safety copy that import and migration use, after the same
/// whole-file, per-table and money-total verification, and only once an Administrator
/// password has been chosen (the source's caches never travel, and neither do its
/// passwords). Until then "Start as new" is a complete, reversible way out.
///
/// The steps are the fetch's, exactly, so "Anything wrong?" can point at the part of
/// the download that failed.
/// </summary>
public sealed partial class CloudRestoreViewModel : ObservableObject
{
    private readonly CloudRestoreFlow _flow;
    /// <summary>
    /// Each non-null result makes the next StartAsync skip its stage. A "restore.stale" refusal in
    /// Finish clears all three, so the next run starts again from prepare.
    /// </summary>
    private RestoreManifest? _manifest;
    private RestoreDownload? _download;
    private RestoreCheck? _check;
    /// <summary>
    /// Together with Phase == Working, this turns a second StartAsync into a no-op while one is
    /// running. Retry clears it.
    /// </summary>
    private bool _started;

    /// <summary>
    /// Changing Phase raises notifications for all five Is* flags, so bindings can switch panels
    /// from one property.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsOffer), nameof(IsWorking), nameof(IsPassword), nameof(IsDone), nameof(IsFailed))]
    private RestorePhase _phase;

    [ObservableProperty] private double _percent;
    [ObservableProperty] private string? _currentDetail;
    [ObservableProperty] private string? _errorCode;
    [ObservableProperty] private string? _errorMessage;
    [ObservableProperty] private string? _passwordError;
    [ObservableProperty] private string? _confirmError;
    [ObservableProperty] private RestoreSummary? _summary;
    [ObservableProperty] private bool _confirmingStartNew;
    [ObservableProperty] private string _password = string.Empty;
    [ObservableProperty] private string _confirmPassword = string.Empty;

    public CloudRestoreViewModel(CloudRestoreFlow flow, RestoreOffer offer, bool fromSettings)
    {
        _flow = flow;
        Offer = offer;
        FromSettings = fromSettings;
        // There is one row per RestoreStep value, in declaration order. Set relies on this by
        // indexing Steps with the enum's integer value.
        Steps = new ObservableCollection<RestoreStepViewModel>(
            Enum.GetValues<RestoreStep>().Select(s => new RestoreStepViewModel(s)));
        // Coming from settings, or resuming a half-finished restore, skips the offer and opens in
        // Working. Only a fresh offer waits for the Restore command.
        _phase = fromSettings || offer.Resume ? RestorePhase.Working : RestorePhase.Offer;
    }

    public RestoreOffer Offer { get; }

    /// <summary>True when the shop screen asked for this restore - the current data is
    /// then kept as a safety copy and the screen returns to normal on cancel.</summary>
    public bool FromSettings { get; }

    public ObservableCollection<RestoreStepViewModel> Steps { get; }
    public ObservableCollection<string> Problems { get; } = new();
    public ObservableCollection<RestoreFigureLine> Figures { get; } = new();

    public bool IsOffer => Phase == RestorePhase.Offer;
    public bool IsWorking => Phase == RestorePhase.Working;
    public bool IsPassword => Phase == RestorePhase.Password;
    public bool IsDone => Phase == RestorePhase.Done;
    public bool IsFailed => Phase == RestorePhase.Failed;

    public string ShopName => Offer.ShopName;
    /// <summary>
    /// The "N0" format under the invariant culture adds group separators, so 12345 rows become
    /// "12,345 records".
    /// </summary>
    public string OfferRecords => Offer.Rows.ToString("N0", CultureInfo.InvariantCulture) + " records";
    /// <summary>
    /// When LastChangeAt is null, no last-change line is shown.
    /// </summary>
    public string? OfferLastChange => Offer.LastChangeAt is { } at
        ? "Last change reached the cloud " + at.ToLocalTime().ToString("dd MMM yyyy, h:mm tt", CultureInfo.InvariantCulture)
        : null;

    public string WorkingTitle => Offer.Resume ? "Finishing the restore of your shop" : "Restoring your shop from QuavaRix Cloud";

    public string WorkingNote => FromSettings
        ? "This PC's current data is kept as a safety copy before it is replaced. Nothing is replaced until every check has passed."
        : "Your shop's records are downloaded and checked before QuavaRix uses them. This can take a few minutes on a slow connection.";

    public string SupportPhone => "+92-300-0000000";

    public string SummaryRecords => Summary is { } s
        ? $"{s.Rows.ToString("N0", CultureInfo.InvariantCulture)} records in {s.Tables} tables"
        : string.Empty;

    public string SummarySignIn => Summary is { } s
        ? $"Sign in as \"{s.AdminUsername}\" with the password you just chose. Other users need a new password: set it in Users."
        : string.Empty;

    public string? SummarySafety => Summary?.SafetyZip is { } zip
        ? "This PC's earlier data is kept in " + zip : null;

    public string BackLabel => FromSettings ? "Back (keep this PC's data)" : "Start a new shop instead";

    /// <summary>What the PC is doing in the words of the step it is on.</summary>
    public static string LabelOf(RestoreStep step) => step switch
    {
        RestoreStep.Connect => "Connecting to QuavaRix Cloud",
        RestoreStep.Prepare => "Preparing your shop's data",
        RestoreStep.Download => "Downloading your shop",
        RestoreStep.CheckFile => "Checking every part of the download",
        RestoreStep.CheckData => "Checking every record and total",
        RestoreStep.Password => "Choosing the Admin password",
        RestoreStep.SafetyCopy => "Keeping a safety copy of this PC's data",
        _ => "Switching to the restored shop",
    };

    public event EventHandler<RestoreEnd>? Completed;

    /// <summary>Runs (or resumes) the download. Safe to call more than once.</summary>
    public async Task StartAsync()
    {
        // The first call can still run when the constructor already set Phase to Working, because
        // _started starts false.
        if (_flow is null || _started && Phase == RestorePhase.Working) return;
        _started = true;
        Phase = RestorePhase.Working;
        Problems.Clear();
        ErrorCode = ErrorMessage = null;

        var current = RestoreStep.Connect;
        try
        {
            if (_manifest is null)
            {
                Set(RestoreStep.Connect, MigrationStepState.Running);
                // This callback fires once the cloud begins assembling the data. Moving current to
                // Prepare makes a failure from then on be blamed on the Prepare row, not on
                // Connect.
                var prepared = new Progress<RestoreProgress>(_ =>
                {
                    Set(RestoreStep.Connect, MigrationStepState.Done);
                    Set(RestoreStep.Prepare, MigrationStepState.Running,
                        "QuavaRix Cloud is putting your shop's data together…");
                    current = RestoreStep.Prepare;
                });
                _manifest = await _flow.PrepareAsync(prepared, CancellationToken.None);
                Set(RestoreStep.Connect, MigrationStepState.Done);
                Set(RestoreStep.Prepare, MigrationStepState.Done, _manifest.Rows.ToString("N0", CultureInfo.InvariantCulture) + " records");
            }

            if (_download is null)
            {
                current = RestoreStep.Download;
                Set(RestoreStep.Download, MigrationStepState.Running);
                var progress = new Progress<RestoreProgress>(p =>
                {
                    // The "checking" stage means the bytes have all arrived and whole-file
                    // verification has begun. From then on, failures are attributed to CheckFile.
                    if (p.Stage == "checking")
                    {
                        Set(RestoreStep.Download, MigrationStepState.Done, Megabytes(p.BytesTotal));
                        Set(RestoreStep.CheckFile, MigrationStepState.Running);
                        current = RestoreStep.CheckFile;
                        return;
                    }

                    // The zero guard avoids dividing by an unknown total. For example, 5 MB done
                    // of 20 MB gives 25.
                    Percent = p.BytesTotal == 0 ? 0 : 100.0 * p.BytesDone / p.BytesTotal;
                    CurrentDetail = $"{Megabytes(p.BytesDone)} of {Megabytes(p.BytesTotal)} (part {p.PartsDone} of {p.PartsTotal})";
                });
                _download = await _flow.DownloadAsync(_manifest, progress, CancellationToken.None);
                // DownloadAsync returns only after its file check, so both Download and CheckFile
                // are marked done here.
                Percent = 100;
                Set(RestoreStep.Download, MigrationStepState.Done, Megabytes(_manifest.FileBytes));
                Set(RestoreStep.CheckFile, MigrationStepState.Done, $"{_manifest.Parts.Count} of {_manifest.Parts.Count} parts match");
            }

            current = RestoreStep.CheckData;
            Set(RestoreStep.CheckData, MigrationStepState.Running);
            CurrentDetail = "Comparing every table and every total with QuavaRix Cloud…";
            // Locals pin the non-null manifest and download for the background lambda, instead of
            // letting it read fields that Finish or Retry may reset.
            var manifest = _manifest;
            var downloaded = _download;
            // The table and total comparison runs on the thread pool so the window stays
            // responsive.
            _check = await Task.Run(() => _flow.Check(manifest, downloaded));
            // A failed check keeps the cached manifest and download. Fail shows at most eight of
            // the check's problems.
            if (!_check.Passed)
            {
                Fail(RestoreStep.CheckData, "restore.check_failed",
                    "The downloaded data does not match QuavaRix Cloud's copy, so QuavaRix did not use it. This PC's data has not been changed.",
                    _check.Problems);
                return;
            }

            Figures.Clear();
            foreach (var figure in _check.Figures) Figures.Add(figure);
            Set(RestoreStep.CheckData, MigrationStepState.Done, $"{_check.Tables} tables, {_check.Figures.Count} totals match");
            Set(RestoreStep.Password, MigrationStepState.Running);
            CurrentDetail = null;
            Phase = RestorePhase.Password;
        }
        catch (CloudRestoreException ex)
        {
            AppLog.Warn($"Restore from the cloud stopped at {current}: {ex.Code} {ex.Message}");
            Fail(current, ex.Code, RestoreCodes.Describe(ex.Code, ex.Message));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException
            or Microsoft.Data.Sqlite.SqliteException or HttpRequestException or System.Text.Json.JsonException)
        {
            AppLog.Error("Restore from the cloud", ex);
            Fail(current, "restore.unexpected", ex.Message);
        }
    }

    [RelayCommand]
    private async Task Finish()
    {
        // The mismatch message is shown only when the password itself is valid, so only one error
        // appears at a time.
        PasswordError = ChangePasswordViewModel.Validate(Password);
        ConfirmError = PasswordError is null && ConfirmPassword != Password ? "Passwords do not match" : null;
        // Without every cached stage result the command returns silently, because FinishAsync
        // needs all three.
        if (PasswordError is not null || ConfirmError is not null || _flow is null ||
            _manifest is null || _download is null || _check is null) return;

        Set(RestoreStep.Password, MigrationStepState.Done);
        Phase = RestorePhase.Working;
        var current = RestoreStep.SafetyCopy;
        try
        {
            // Each report names the step that is now starting. Reaching Switch means the safety
            // copy has finished.
            var steps = new Progress<RestoreStep>(step =>
            {
                if (step == RestoreStep.Switch) Set(RestoreStep.SafetyCopy, MigrationStepState.Done);
                current = step;
                Set(step, MigrationStepState.Running);
            });
            // The password is copied before the background call so clearing the fields cannot
            // change what is sent.
            var password = Password;
            Summary = await Task.Run(() => _flow.FinishAsync(_manifest, _download, _check, password, steps, CancellationToken.None));
            Set(RestoreStep.SafetyCopy, MigrationStepState.Done);
            Set(RestoreStep.Switch, MigrationStepState.Done);
            // Both password fields are cleared once the switch has succeeded.
            ConfirmPassword = Password = string.Empty;
            // The Summary-based texts are computed properties with no automatic notification, so
            // they are raised by hand after Summary is set.
            OnPropertyChanged(nameof(SummaryRecords));
            OnPropertyChanged(nameof(SummarySignIn));
            OnPropertyChanged(nameof(SummarySafety));
            Phase = RestorePhase.Done;
        }
        catch (CloudRestoreException ex)
        {
            AppLog.Warn($"Restore from the cloud stopped at {current}: {ex.Code} {ex.Message}");
            // The shop moved on while this PC was restoring. Its download is of the
            // old rows and QuavaRix refused it before wiping anything.
            if (ex.Code == "restore.stale") { _manifest = null; _download = null; _check = null; }
            Fail(current, ex.Code, RestoreCodes.Describe(ex.Code, ex.Message));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException
            or Microsoft.Data.Sqlite.SqliteException or QuavaRix.Backup.RestoreRefusedException
            or QuavaRix.Migration.Bridge.BackupVerificationException or HttpRequestException)
        {
            AppLog.Error("Restore from the cloud (switch)", ex);
            // The switch-failure message attaches the exception text to a fixed sentence saying
            // the data was left unchanged.
            Fail(current, "restore.switch_failed",
                "QuavaRix could not switch to the restored shop, so this PC's data stays as it was. " + ex.Message);
        }
    }

    [RelayCommand]
    private Task Restore() => StartAsync();

    [RelayCommand]
    private async Task Retry()
    {
        _started = false;
        // Failed or interrupted rows go back to Pending with no detail. Done rows keep their state
        // and text.
        foreach (var step in Steps.Where(s => s.IsFailed || s.IsRunning)) { step.State = MigrationStepState.Pending; step.Detail = null; }
        // If the check had already passed, the failure happened in Finish, so the screen returns
        // to the password prompt without downloading again.
        if (_check is { Passed: true } && _manifest is not null && _download is not null)
        {
            Phase = RestorePhase.Password;
            return;
        }

        // Only the check result is dropped, so StartAsync reruns the comparison but reuses any
        // cached manifest and download.
        _check = null;
        await StartAsync();
    }

    [RelayCommand]
    private void StartNew()
    {
        // From settings this cancels at once. Otherwise the first press only asks for
        // confirmation, and a second press declines the offer through the flow.
        if (FromSettings) { Completed?.Invoke(this, RestoreEnd.Cancelled); return; }
        if (!ConfirmingStartNew) { ConfirmingStartNew = true; return; }

        _flow?.Decline();
        Completed?.Invoke(this, RestoreEnd.StartedNew);
    }

    [RelayCommand]
    private void KeepOffer() => ConfirmingStartNew = false;

    /// <summary>
    /// This reports a finished restore to the host once the Done summary has been read.
    /// </summary>
    [RelayCommand]
    private void Continue() => Completed?.Invoke(this, RestoreEnd.Restored);

    private void Fail(RestoreStep step, string code, string message,
        IReadOnlyList<string>? problems = null)
    {
        Set(step, MigrationStepState.Failed);
        ErrorCode = code;
        ErrorMessage = message;
        Problems.Clear();
        // At most eight problems are listed. A null list just empties the panel.
        foreach (var p in (problems ?? []).Take(8)) Problems.Add(p);
        CurrentDetail = null;
        Phase = RestorePhase.Failed;
    }

    internal void Set(RestoreStep step, MigrationStepState state, string? detail = null)
    {
        // This relies on Steps being built in enum order.
        var model = Steps[(int)step];
        model.State = state;
        // A null detail keeps the row's earlier text, except on Running, which clears it. So
        // Set(Password, Done) leaves any earlier detail untouched.
        if (detail is not null || state == MigrationStepState.Running) model.Detail = detail;
    }

    /// <summary>
    /// Sizes of at least 1 MiB show one decimal, for example 3,670,016 bytes gives "3.5 MB".
    /// Smaller sizes show whole KB, for example 500,000 bytes gives "488 KB".
    /// </summary>
    private static string Megabytes(long bytes) => bytes >= 1_048_576
        ? (bytes / 1_048_576.0).ToString("0.0", CultureInfo.InvariantCulture) + " MB"
        : (bytes / 1024.0).ToString("0", CultureInfo.InvariantCulture) + " KB";
}
