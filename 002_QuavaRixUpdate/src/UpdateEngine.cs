/*
 * Drives automatic updates for the app through one state record. Requests come in from the UI over
 * the pipe, from the launcher and from a main counter, and TickAsync, called repeatedly by the
 * host, runs the due work in order: expiring stale install requests, flushing reports, checking
 * the cloud, downloading and installing. All mutable fields live behind _gate, and the UpdateState
 * record is replaced with `with` copies and saved so a service restart resumes where it stopped.
 * Recover must run once at start-up so that an install cut off mid-way becomes a success or a
 * failure. A cloud offer and a main-counter release pass the same ReleaseVerifier check before
 * anything is fetched or staged. An accepted install request holds an environment lock until
 * success, failure, expiry or a recheck drops the release.
 */
using System.Security.Cryptography;
using System.Text.Json;
using QuavaRix.Update.Pipe;
using QuavaRix.Update.Signing;

namespace QuavaRix.Update;

/// <summary>
/// Runs the automatic update: checks for releases, downloads and verifies them, and installs them
/// once QuavaRix is closed. A release comes either direct from the cloud or from the main counter over
/// the LAN; both pass the same signature check.
/// </summary>
public sealed partial class UpdateEngine
{
    /// <summary>Setup exit code that means "another QuavaRix is already open".</summary>
    public const int SetupExitAppRunning = 7;

    private readonly UpdateEnvironment _env;
    private readonly UpdateStateStore _store;
    private readonly ReleaseDownloader _downloader;
    /// <summary>
    /// Guards _state, _app, _role, _checkWanted, _closeAsked, _heldLock and _downloadRetryAfter;
    /// every network call and file copy is awaited outside it.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// A binary wake signal with a maximum count of 1, so several Wake calls before the worker
    /// waits collapse into one early tick.
    /// </summary>
    private readonly SemaphoreSlim _wake = new(0, 1);

    /// <summary>
    /// Replaced with `with` copies under _gate; the State property hands out the current reference.
    /// </summary>
    private UpdateState _state;
    /// <summary>
    /// The last hello from the UI: when it arrived, the app's last activity, busy flag, version and
    /// role. It stays null until the first Hello after a service start.
    /// </summary>
    private AppActivity? _app;
    private string _role;
    /// <summary>
    /// Set by Hello, CheckNow or a refused download address; it makes CheckDue true on the next
    /// tick whatever NextCheck says, except on a till.
    /// </summary>
    private bool _checkWanted;
    /// <summary>
    /// True when the last install pass decided AskAppToClose; Hello turns it into CloseForUpdate
    /// for the UI.
    /// </summary>
    private bool _closeAsked;
    /// <summary>
    /// Lock acquired when an install request is accepted and kept across ticks until
    /// ReleaseHeldLock disposes it.
    /// </summary>
    private IDisposable? _heldLock;
    /// <summary>
    /// A download backoff after a full disk, held in memory only and not saved with the state, so
    /// it is gone after a service restart.
    /// </summary>
    private DateTimeOffset? _downloadRetryAfter;

    public UpdateEngine(UpdateEnvironment environment)
    {
        _env = environment;
        _store = new UpdateStateStore(environment.Paths.StateFile);
        _downloader = new ReleaseDownloader(environment.Channel, environment.Disk, environment.Clock,
            environment.Paths, environment.Options, environment.Log);
        // The state is loaded before the role is chosen, so a role saved by an earlier Hello
        // survives restarts.
        _state = _store.Load();
        // A missing or unknown saved role falls back to "single"; only values PcRoles.IsKnown
        // accepts are kept.
        _role = _state.Role is { } saved && PcRoles.IsKnown(saved) ? saved : "single";
    }

    private UpdateOptions Options => _env.Options;
    private DateTimeOffset Now => _env.Clock.Now;

    /// <summary>
    /// Both getters take _gate, so pipe callers never read a half-updated pair of fields.
    /// </summary>
    public string Role { get { lock (_gate) return _role; } }
    public UpdateState State { get { lock (_gate) return _state; } }

    // ---------------------------------------------------------------- start-up

    /// <summary>Called once when the service starts. A finished-but-unreported install becomes a report.</summary>
    public void Recover()
    {
        InstallAttempt? attempt;
        // Installing is only read under the lock; Succeeded and Failed take the lock themselves.
        lock (_gate) attempt = _state.Installing;
        if (attempt is null) return;

        // Done and QuavaRix's version advanced ⇒ success; else failure.
        var installed = _env.Layout.CurrentVersion();
        // Success needs both conditions: the layout reports the attempted version as current, and
        // IsComplete confirms that version. A matching version string alone is not enough.
        if (string.Equals(installed, attempt.Version, StringComparison.Ordinal) && _env.Layout.IsComplete(attempt.Version))
        {
            _env.Log.Info($"The install of QuavaRix {attempt.Version} finished while the service was stopped.");
            // The service restarts only when its own version differs from the installed one. For
            // example, service 1.4 after installing 1.5 restarts, while a service already at 1.5
            // does not.
            Succeeded(attempt, restart: !string.Equals(_env.ServiceVersion, attempt.Version, StringComparison.Ordinal));
        }
        else
        {
            // Any other outcome, including a version that did not advance, counts as a failure
            // against that version, with no setup log attached.
            Failed(attempt.Version, attempt.ReleaseId, "the update was interrupted (the PC or the service stopped during setup)", null);
        }
    }

    /// <summary>Wait until something asks for an immediate check, or at most <paramref name="max"/>.</summary>
    public Task WaitForWorkAsync(TimeSpan max, CancellationToken cancellationToken) => _wake.WaitAsync(max, cancellationToken);

    private void Wake()
    {
        // Release is called only from zero so the count stays within its maximum of 1; the catch
        // covers another caller releasing between the check and the call.
        try { if (_wake.CurrentCount == 0) _wake.Release(); }
        catch (SemaphoreFullException) { /* already awake */ }
    }

    // ------------------------------------------------------------ the UI talks here

    public PipeResponse Hello(AppHello hello)
    {
        // The licence proof first: the service keeps what QuavaRix sends it. Persisting failures are only logged.
        if (hello.Credentials is { IsComplete: true } credentials)
        {
            // Credentials are saved before _gate is taken; a save error is logged and the rest of
            // the hello still runs.
            try { _env.Credentials.Save(credentials); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException)
            { _env.Log.Info($"Could not keep the licence proof: {ex.Message}"); }
        }

        bool close;
        lock (_gate)
        {
            // Every hello replaces the activity snapshot, stamped with service time, which
            // InstallPolicy reads when deciding about busy time and installs.
            _app = new AppActivity(Now, hello.LastActivityUtc, hello.Busy, hello.AppVersion, hello.Role);
            // Only a known role that differs from the current one is adopted and saved; an unknown
            // role leaves the current one in place.
            if (PcRoles.IsKnown(hello.Role) && hello.Role != _role)
            {
                _role = hello.Role;
                _state = _state with { Role = hello.Role };
                Save();
            }
            // A start triggers a check only if none was ever made or the last one is at least
            // StartCheckGap old. For example, with a six-hour gap, a check made two hours ago
            // means no new check.
            if (hello.Started && (_state.LastCheck is not { } last || Now - last >= Options.StartCheckGap))
            {
                // Not every start: every open would call the cloud otherwise.
                _checkWanted = true;
                Wake();
            }
            // Confirms or rolls back the last install by comparing the running version, inside the
            // same lock.
            NoteRunningVersion(hello.AppVersion);
            // QuavaRix is asked to close only when a staged release waits, the last install pass
            // chose AskAppToClose, and no install request is open yet.
            close = _closeAsked && _state.Pending is { IsStaged: true } && _state.Request is null;
        }
        // Status is built after the lock is released; it takes _gate on its own.
        return new PipeResponse { Ok = true, Status = Status(), CloseForUpdate = close };
    }

    public PipeResponse StatusAnswer() => new() { Ok = true, Status = Status() };

    public PipeResponse CheckNow()
    {
        lock (_gate)
        {
            // Rate limit: a check younger than CheckNowGap refuses the request and returns the
            // current status instead of queuing a check.
            if (_state.LastCheck is { } last && Now - last < Options.CheckNowGap)
                return new PipeResponse { Ok = true, Accepted = false, Reason = "QuavaRix checked a moment ago.", Status = Status() };
            _checkWanted = true;
        }
        // Wake runs outside the lock because the semaphore needs no gate.
        Wake();
        return new PipeResponse { Ok = true, Accepted = true, Status = Status() };
    }

    public PipeResponse RequestInstall(string by)
    {
        lock (_gate)
        {
            var pending = _state.Pending;
            if (pending is null || !pending.IsStaged)
                return new PipeResponse { Ok = true, Accepted = false, Reason = "No update has been downloaded yet.", Status = Status() };
            // An install already running is reported as accepted, so repeated requests do not look
            // like failures.
            if (_state.Installing is not null)
                return new PipeResponse { Ok = true, Accepted = true, Reason = "The update is being installed.", Status = Status() };
            // After a failure, only "admin" bypasses the RetryAfter wait; any other requester is
            // told to wait.
            if (_state.RetryAfter is { } wait && Now < wait && by != "admin")
                return new PipeResponse { Ok = true, Accepted = false, Reason = "The last try failed; QuavaRix tries again later by itself.", Status = Status() };

            // An admin request also clears RetryAfter; any other requester leaves the wait as it
            // was.
            _state = _state with { Request = new InstallRequest { By = by, At = Now }, RetryAfter = by == "admin" ? null : _state.RetryAfter };
            // `??=` keeps a single lock when requests repeat. It is released on success, on
            // failure, on expiry, or when the recheck before install drops the release.
            _heldLock ??= _env.Lock.Acquire();     // a request must not be cleaned away before the work starts
            Save();
            // Wakes the worker so InstallIfDueAsync sees the request on the next tick instead of
            // at the next timer.
            Wake();
            _env.Log.Info($"Install of QuavaRix {pending.Version} requested by {by}; it starts once QuavaRix has closed.");
            return new PipeResponse { Ok = true, Accepted = true, Status = Status() };
        }
    }

    /// <summary>The launcher stands in front of QuavaRix to take a security update that cannot wait.</summary>
    public PipeResponse LauncherStart()
    {
        bool taken;
        lock (_gate)
            taken = _state.Pending is { IsStaged: true, Mandatory: true } && _state.Request is null;
        if (!taken)
            return new PipeResponse { Ok = true, Accepted = false, Status = Status() };
        return RequestInstall("launcher");
    }

    /// <summary>
    /// A main counter has already downloaded and verified the release; this PC takes the installer as it is.
    /// Same signature check as the cloud path — the network is never the trust.
    /// </summary>
    public async Task<PipeResponse> StageFromMainAsync(StageFromMainRequest request, CancellationToken cancellationToken)
    {
        var release = request.Release;
        // The pattern binds the verdict and refuses anything other than Valid before any file is
        // touched, and the refusal is queued as a report.
        if (ReleaseVerifier.Check(release, _env.Keys, "quavarix") is { } verdict
            and not SignatureCheck.Valid)
        {
            Enqueue("signature_failed", null, release.Version, "from the main counter: " + ReleaseVerifier.Describe(verdict));
            return new PipeResponse
            {
                Ok = true,
                Accepted = false,
                Reason = $"The main counter's update was refused: {ReleaseVerifier.Describe(verdict)}. Nothing was installed.",
            };
        }

        var installed = InstalledVersion();
        // Equal or older versions are refused only when the installed version parses; if it cannot
        // be read, staging goes on.
        if (ReleaseStatement.IsVersion(installed) && ReleaseStatement.CompareVersions(release.Version, installed!) <= 0)
            return new PipeResponse { Ok = true, Accepted = false, Reason = $"This PC already has QuavaRix {installed}." };

        // Uses the same staged location the downloader uses for this release.
        var destination = _downloader.StagedPath(release);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            // Copied, not moved: the main counter keeps its own copy to serve the tills.
            await using (var source = new FileStream(request.Path, FileMode.Open, FileAccess.Read, FileShare.Read))
            await using (var target = new FileStream(destination, FileMode.Create, FileAccess.Write, FileShare.None))
                await source.CopyToAsync(target, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return new PipeResponse { Ok = true, Accepted = false, Reason = $"The update from the main counter could not be read: {ex.Message}" };
        }

        // The copy must match the Size and Sha256 carried in the release that passed the signature
        // check. On a mismatch it is deleted, so no damaged file stays staged.
        var actualSize = new FileInfo(destination).Length;
        var actualSha = ReleaseDownloader.Sha256Of(destination);
        if (actualSize != release.Size || actualSha != release.Sha256)
        {
            ReleaseDownloader.DeleteQuietly(destination);
            Enqueue("failed", null, release.Version, "the installer from the main counter does not match its signature");
            return new PipeResponse { Ok = true, Accepted = false, Reason = "The update from the main counter was damaged on the way. Try again." };
        }

        lock (_gate)
        {
            // keepVersion spares an old staged file of this same version from deletion, since the
            // copy above may have just written it.
            DropPending(keepVersion: release.Version);
            // The new entry is marked mandatory and main-counter. It clears any skip and failure
            // count for this version and lifts RetryAfter, so the install is not held back by
            // earlier failures.
            _state = _state with
            {
                Pending = new PendingRelease
                {
                    Release = release,
                    Mandatory = true,
                    Notes = request.Notes,
                    Source = "main-counter",
                    Received = actualSize,
                    StagedPath = destination,
                },
                Skipped = _state.Skipped.Where(v => v != release.Version).ToList(),
                Failures = _state.Failures.Where(f => f.Key != release.Version).ToDictionary(f => f.Key, f => f.Value),
                RetryAfter = null,
                Problem = null,
            };
            Save();
        }

        _env.Log.Info($"QuavaRix {release.Version} from the main counter verified; installing it as soon as QuavaRix has closed.");
        // Staging ends in a "till" install request, which takes the held lock and wakes the
        // worker.
        return RequestInstall("till");
    }

    // ------------------------------------------------------------------ the tick

    /// <summary>One unit of work. Cheap to call often; does nothing while nothing is due.</summary>
    public async Task TickAsync(CancellationToken cancellationToken)
    {
        // The order matters: the check runs before download and install, so a withdrawn or
        // replaced offer is dropped before its file is fetched or installed.
        ExpireRequest();
        await FlushReportsAsync(cancellationToken).ConfigureAwait(false);

        if (CheckDue())
            await CheckAsync(cancellationToken).ConfigureAwait(false);

        await DownloadIfDueAsync(cancellationToken).ConfigureAwait(false);
        await InstallIfDueAsync(cancellationToken).ConfigureAwait(false);
    }

    private bool CheckDue()
    {
        lock (_gate)
        {
            if (_role == "till") return false;        // a till takes what the main counter brings it
            if (_checkWanted) return true;
            // No NextCheck yet, as on a first run, means a check is due now.
            return _state.NextCheck is not { } next || Now >= next;
        }
    }

    /// <summary>Calls the cloud once. Returns true when it reached it (even with nothing to do).</summary>
    public async Task<bool> CheckAsync(CancellationToken cancellationToken)
    {
        // Cleared before the network call, so a CheckNow that arrives during the call sets it
        // again and is not lost.
        lock (_gate) _checkWanted = false;

        // Credentials load outside the lock, and read errors count as having no credentials.
        var credentials = LoadCredentials();
        if (credentials is null)
        {
            // Nothing to prove who we are with yet: a PC that has never had QuavaRix open.
            // The cloud would refuse it, so it waits for the licence proof instead of asking.
            lock (_gate)
            {
                // LastCheck and a NextCheck CheckRetry ahead are still recorded, so the tick does
                // not retry on every pass.
                _state = _state with
                {
                    LastCheck = Now,
                    NextCheck = Now + Options.CheckRetry,
                    CheckError = "QuavaRix has not been opened on this PC since automatic updates were installed.",
                };
                Save();
            }
            return false;
        }

        // Falls back to the service's own version when the installed version cannot be read.
        var installedForCheck = InstalledVersion() ?? _env.ServiceVersion;
        var request = new CheckRequest
        {
            Version = installedForCheck,
            InstallId = credentials.InstallId,
            MachineId = credentials.MachineId,
            Channel = Options.Channel,
            Role = _role,
            LicenseKey = credentials.LicenseKey,
            LegacyToken = credentials.LegacyToken,
        };

        CheckAnswer answer;
        try
        {
            answer = await _env.Channel.CheckAsync(request, cancellationToken).ConfigureAwait(false);
        }
        catch (ReleaseChannelException ex)
        {
            _env.Log.Info($"Update check failed: {ex.Message}");
            lock (_gate)
            {
                // A null Status gives the "could not be reached" text, otherwise the exception's
                // message is kept. LastCheckOk is not moved here, so a recheck before install
                // stays due.
                _state = _state with
                {
                    LastCheck = Now,
                    NextCheck = Now + Options.CheckRetry,
                    CheckError = ex.Status is null ? "QuavaRix Cloud could not be reached." : ex.Message,
                };
                Save();
            }
            return false;
        }

        // The server's interval is clamped to one to 24 hours: 600 s becomes 3600 s and 172800 s
        // becomes 86400 s. With no value, the configured CheckInterval is used.
        var next = answer.NextCheckSeconds is { } seconds
            ? TimeSpan.FromSeconds(Math.Clamp(seconds, 3600, 86400))
            : Options.CheckInterval;

        lock (_gate)
        {
            // LastCheckOk moves only on a successful answer; InstallIfDueAsync uses it to decide
            // whether to check again before installing.
            _state = _state with { LastCheck = Now, LastCheckOk = Now, NextCheck = Now + next, CheckError = null };
            // The offer is compared with the version sent in the request, under the same lock as
            // the state update.
            ApplyOffer(answer.Update, installedForCheck);
            Save();
        }
        return true;
    }

    /// <summary>
    /// Runs with _gate held. It decides what the answer means for the pending release and only
    /// touches files through DropPending.
    /// </summary>
    private void ApplyOffer(OfferedRelease? offer, string installed)
    {
        var pending = _state.Pending;

        if (offer is null)
        {
            // Paused / withdrawn: drop only what the cloud put there — a main-counter offer
            // is this PC's own business. Never drop the install in progress.
            if (pending is { Source: "cloud" } && _state.Installing is null)
            {
                _env.Log.Info($"QuavaRix {pending.Version} is no longer offered (paused or withdrawn); it will not be installed.");
                DropPending();
            }
            return;
        }

        // Only versions that are really newer and not refused.
        if (!ReleaseStatement.IsVersion(offer.Version)
            || (ReleaseStatement.IsVersion(installed) && ReleaseStatement.CompareVersions(offer.Version, installed) <= 0)
            || _state.IsSkipped(offer.Version))
        {
            if (pending is { Source: "cloud" } && pending.Version != offer.Version && _state.Installing is null)
                DropPending();
            return;
        }

        var signed = offer.Signed;
        // The same signature check the main counter uses.
        var verdict = ReleaseVerifier.Check(signed, _env.Keys, "quavarix");
        // A missing trusted key only sets a Problem: no report is queued and the pending entry
        // stays as it is.
        if (verdict == SignatureCheck.NoTrustedKey)
        {
            _state = _state with
            {
                Problem = $"QuavaRix {offer.Version} is available, but this build has no release key yet, so it is not installed automatically.",
            };
            return;
        }
        if (verdict != SignatureCheck.Valid)
        {
            // The only thing worth doing with a bad offer is to say so — once, not every check.
            var mark = $"{offer.Version}|{signed.KeyId}|{signed.Signature}";
            if (!_state.RefusedSignatures.Contains(mark))
            {
                _env.Log.Info($"QuavaRix {offer.Version} refused: {ReleaseVerifier.Describe(verdict)}. Nothing is downloaded or installed.");
                _state = _state with { RefusedSignatures = [.. _state.RefusedSignatures.TakeLast(19), mark] };
                EnqueueLocked("signature_failed", offer.ReleaseId, offer.Version, ReleaseVerifier.Describe(verdict));
            }
            // Only a cloud entry of the same version is dropped; a pending release of another
            // version stays.
            if (pending is { Source: "cloud" } && pending.Version == offer.Version && _state.Installing is null)
                DropPending();
            _state = _state with { Problem = $"QuavaRix {offer.Version} was refused: {ReleaseVerifier.Describe(verdict)}. Nothing was installed." };
            return;
        }

        // The same version and signed SHA-256 mean the same file, so a partial download is kept
        // and only the URL, flags, notes, id and signed record are refreshed. A Problem containing
        // "refused" is cleared; others, such as disk full, stay.
        if (pending is not null && pending.Version == offer.Version && pending.Release.Sha256 == signed.Sha256)
        {
            // The same offer this check: pick up a repaired download URL and a changed policy flag.
            _state = _state with
            {
                Pending = pending with { DownloadUrl = offer.DownloadUrl, Mandatory = offer.Mandatory, Notes = offer.Notes, ReleaseId = offer.ReleaseId, Release = signed },
                Problem = _state.Problem?.Contains("refused", StringComparison.Ordinal) == true ? null : _state.Problem,
            };
            return;
        }

        if (_state.Installing is not null) return;          // never swap the installer under a running one

        DropPending();                                      // a different offer: start over rather than mixing files
        // A new offer starts a fresh download attempt, lifting any disk-full wait.
        _downloadRetryAfter = null;
        _env.Log.Info($"QuavaRix {offer.Version} offered ({offer.Channel}{(offer.Mandatory ? ", mandatory" : "")}); signature valid.");
        // With no StagedPath yet, DownloadIfDueAsync picks the entry up later in this same tick.
        _state = _state with
        {
            Pending = new PendingRelease
            {
                ReleaseId = offer.ReleaseId,
                Release = signed,
                Mandatory = offer.Mandatory,
                Notes = offer.Notes,
                Channel = offer.Channel,
                DownloadUrl = offer.DownloadUrl,
                Source = "cloud",
            },
            Problem = null,
        };
    }

    /// <summary>Downloads the pending release (resuming), only while QuavaRix is clearly not being used.</summary>
    private async Task DownloadIfDueAsync(CancellationToken cancellationToken)
    {
        PendingRelease pending;
        lock (_gate)
        {
            if (_state.Pending is not { } p || p.IsStaged || p.Source != "cloud") return;   // main-counter stages are placed, not fetched
            // No URL means nothing to fetch until a later check supplies one.
            if (string.IsNullOrEmpty(p.DownloadUrl)) return;
            // Honours the disk-full backoff set below.
            if (_downloadRetryAfter is { } wait && Now < wait) return;
            pending = p;
        }

        // Runs outside the lock. The busy callback is evaluated by the downloader with fresh
        // presence and activity, and progress updates Received only for this version while it is
        // unstaged.
        var result = await _downloader.DownloadAsync(
            pending.Release, pending.DownloadUrl,
            busy: () => InstallPolicy.IsBusy(Now, CurrentApp(), _env.Presence.IsQuavaRixRunning(), Options),
            progress: received => SetReceived(pending.Version, received),
            cancellationToken).ConfigureAwait(false);

        lock (_gate)
        {
            if (_state.Pending?.Version != pending.Version) return;      // dropped or refused meanwhile

            switch (result.Outcome)
            {
                case DownloadOutcome.Verified:
                    // A verified file becomes staged, which InstallIfDueAsync looks for, and a
                    // "downloaded" report is queued.
                    _state = _state with { Pending = _state.Pending with { StagedPath = result.StagedPath, Received = result.Received }, Problem = null };
                    EnqueueLocked("downloaded", pending.ReleaseId, pending.Version, "downloaded and verified");
                    break;

                case DownloadOutcome.Interrupted:
                    // Received is kept, so the next tick resumes from that point.
                    _state = _state with { Pending = _state.Pending with { Received = result.Received } };
                    break;

                case DownloadOutcome.DiskFull:
                    // The download waits CheckRetry before the next attempt.
                    _downloadRetryAfter = Now + Options.CheckRetry;
                    var wasShowing = _state.Problem?.StartsWith("Not enough", StringComparison.Ordinal) == true;
                    _state = _state with
                    {
                        Problem = $"Not enough free disk space to download QuavaRix {pending.Version} ({result.Detail}). Free some space; QuavaRix tries again by itself.",
                    };
                    // Say it once; trying again later makes the same sentence every time.
                    if (!wasShowing) EnqueueLocked("failed", pending.ReleaseId, pending.Version, "disk full: " + result.Detail);
                    break;

                case DownloadOutcome.HashMismatch:
                    // Every byte was there and still does not match what was signed.
                    _state = _state with { Pending = _state.Pending with { Received = 0 } };
                    CountFailureLocked(pending.Version, pending.ReleaseId, "the download does not match the signed SHA-256: " + result.Detail, log: null);
                    break;

                case DownloadOutcome.AddressRefused:
                    // The download address was refused, so the next check fetches a fresh answer instead of trying it.
                    _checkWanted = true;
                    break;
            }
            // Saved for every outcome, including progress from an interrupted download.
            Save();
        }
    }

    private async Task InstallIfDueAsync(CancellationToken cancellationToken)
    {
        PolicyAnswer answer;
        PendingRelease pending;
        InstallRequest? request;
        AppActivity? app;
        lock (_gate)
        {
            // With nothing staged or an install already running, any earlier ask to close the app
            // is withdrawn.
            if (_state.Pending is not { IsStaged: true } p || _state.Installing is not null)
            { _closeAsked = false; return; }
            pending = p;
            request = _state.Request;
            app = _app;
            // After a failure, only an explicit request bypasses RetryAfter.
            if (_state.RetryAfter is { } wait && Now < wait && request is null) return;
        }

        // Presence and the policy decision run outside the lock, on the snapshot copied above.
        var appRunning = _env.Presence.IsQuavaRixRunning();
        answer = InstallPolicy.Decide(Now, appRunning, app, pending, request, Options);
        // Every decision overwrites _closeAsked, so a later pass that no longer needs the app
        // closed withdraws the ask.
        lock (_gate) _closeAsked = answer.Decision == InstallDecision.AskAppToClose;

        if (answer.Decision != InstallDecision.InstallNow) return;

        // A release that came from the cloud is confirmed against the cloud before it is installed;
        // one a main counter brought over the LAN already went through the main counter's own check.
        if (pending.Source == "cloud"
            && (State.LastCheckOk is not { } ok || Now - ok >= Options.RecheckBeforeInstall))
        {
            await CheckAsync(cancellationToken).ConfigureAwait(false);
            lock (_gate)
            {
                // The check may have dropped or replaced the release; then the request's lock is
                // released and nothing is installed.
                if (_state.Pending is not { IsStaged: true } again || again.Version != pending.Version)
                { ReleaseHeldLock(); return; }
                pending = again;         // install the offer as it stands now
            }
        }

        // Hands the staged release to InstallAsync.
        await InstallAsync(pending, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Builds the silent setup command line; the log path is wrapped in quotes so a path with
    /// spaces stays one argument.
    /// </summary>
    public static string SetupArguments(string logFile) =>
        "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /SP- /NOCLOSEAPPLICATIONS /AUTOUPDATE /LOG=\"" + logFile + "\"";

    // --------------------------------------------------------------- outcomes

    private void Succeeded(InstallAttempt attempt, bool restart)
    {
        // Progress is written before the state lock is taken; a write error is only logged.
        ReportProgress(UpdateProgressPhase.Done, attempt.Version, attempt.PreviousVersion, backedUp: attempt.RestorePoint is not null);

        var last = new LastInstall
        {
            Version = attempt.Version,
            PreviousVersion = attempt.PreviousVersion,
            ReleaseId = attempt.ReleaseId,
            Installed = Now,
        };
        lock (_gate)
        {
            var pending = _state.Pending;
            // The staged setup is copied for the tills before DropPending deletes it, so this
            // order must stay.
            KeepForTills(pending, attempt.Version);
            DropPending();
            // Clears the install, request, problem and retry wait, and forgets the failure count
            // of this version only.
            _state = _state with
            {
                Installing = null, Request = null,
                LastInstall = last, Problem = null, RetryAfter = null,
                Failures = _state.Failures.Where(f => f.Key != attempt.Version).ToDictionary(f => f.Key, f => f.Value),
            };

            WriteLastInstall(last);
            // fromVersion is passed explicitly because the installed version now reads as the new
            // one.
            EnqueueLocked("installed", attempt.ReleaseId, attempt.Version, "installed", log: null, fromVersion: attempt.PreviousVersion);
            ReleaseHeldLock();
            Save();
        }
        _env.Log.Info($"QuavaRix {attempt.Version} is installed.");

        // The restart comes after the lock is released and the state saved, so the new service
        // instance reads the finished state.
        if (restart)
        {
            _env.Log.Info("Restarting the update service from the new version.");
            _env.Service.RestartToNewVersion();
        }
    }

    private void Failed(string version, string? releaseId, string why, string? log)
    {
        ReportProgress(UpdateProgressPhase.Failed, version, null, false);
        lock (_gate)
        {
            // Clears Installing and Request first; counting the failure may then drop and skip the
            // version.
            _state = _state with { Installing = null, Request = null };
            CountFailureLocked(version, releaseId, why, log);
            ReleaseHeldLock();
            Save();
        }
    }

    /// <summary>
    /// One place for "this version did not work out": counted and reported, and after too many
    /// failures never offered again.
    /// </summary>
    private void CountFailureLocked(string version, string? releaseId, string why, string? log)
    {
        // For example, with a MaxFailures of 3, the first two failures set a FailureRetry wait and
        // a retry message. The third drops the pending files and adds the version to Skipped.
        var failures = _state.FailuresOf(version) + 1;
        // Built as a new dictionary, so the previous state's map is left unchanged.
        var failureMap = new Dictionary<string, int>(_state.Failures) { [version] = failures };

        _env.Log.Info($"QuavaRix {version}: {why} (failure {failures} of {Options.MaxFailures}).");

        _state = _state with
        {
            Failures = failureMap,
            RetryAfter = Now + Options.FailureRetry,
        };
        if (failures >= Options.MaxFailures)
        {
            DropPending();
            _state = _state with
            {
                Skipped = [.. _state.Skipped, version],
                Problem = $"QuavaRix {version} could not be installed ({why}). Fenrelia has been told; your QuavaRix keeps working as it is.",
            };
        }
        else
        {
            _state = _state with { Problem = $"The update to QuavaRix {version} did not finish ({why}). QuavaRix tries again later by itself." };
        }
        // Every failure, including the last one, queues a "failed" report with the optional setup
        // log.
        EnqueueLocked("failed", releaseId, version, why, log);
    }

    private void NoteRunningVersion(string running)
    {
        var last = _state.LastInstall;
        // Only an unconfirmed last install is checked, on each hello; an empty running version
        // changes nothing.
        if (last is null || last.Confirmed || string.IsNullOrEmpty(running)) return;

        // The app is running the new version: it is marked confirmed, so this check stops.
        if (string.Equals(running, last.Version, StringComparison.Ordinal))
        {
            _state = _state with { LastInstall = last with { Confirmed = true } };
            WriteLastInstall(_state.LastInstall);
            Save();
        }
        else if (last.PreviousVersion is { } previous && string.Equals(running, previous, StringComparison.Ordinal))
        {
            // The new one did not start; the launcher went back. Never offer it again by itself.
            _env.Log.Info($"QuavaRix {last.Version} did not start; the launcher went back to {previous}. {last.Version} will not be installed again by itself.");
            // Confirmed is set here too, so the rollback is reported once; the version is added to
            // Skipped only if it is not there already.
            _state = _state with
            {
                LastInstall = last with { Confirmed = true },
                Skipped = _state.IsSkipped(last.Version) ? _state.Skipped : [.. _state.Skipped, last.Version],
                Problem = $"QuavaRix {last.Version} did not start on this PC, so QuavaRix {previous} is running again. Fenrelia has been told.",
            };
            WriteLastInstall(_state.LastInstall);
            EnqueueLocked("rolled_back", last.ReleaseId, last.Version, $"did not start; the launcher went back to {previous}", fromVersion: previous);
            Save();
        }
    }

    public UpdateStatus Status()
    {
        lock (_gate)
        {
            var p = _state.Pending;
            // Presence is only queried when a release is pending.
            var appRunning = p is not null && _env.Presence.IsQuavaRixRunning();
            // Problem wins over CheckError. State is "installing", else "ready" when staged, else
            // "downloading"; InstallWhen is "requested", else "closed-or-tonight" while the app
            // runs, else "now".
            return new UpdateStatus
            {
                ServiceVersion = _env.ServiceVersion,
                InstalledVersion = InstalledVersion(),
                Role = _role,
                LastCheck = _state.LastCheck,
                LastCheckOk = _state.LastCheckOk,
                Problem = _state.Problem ?? _state.CheckError,
                NoReleaseKey = _env.Keys.IsEmpty,
                Available = p is null ? null : new AvailableUpdate
                {
                    Version = p.Version,
                    Notes = p.Notes,
                    Mandatory = p.Mandatory,
                    Source = p.Source,
                    Size = p.Release.Size,
                    Received = p.Received,
                    State = _state.Installing is not null ? "installing" : p.IsStaged ? "ready" : "downloading",
                    InstallWhen = _state.Request is not null ? "requested" : appRunning ? "closed-or-tonight" : "now",
                },
                LastInstall = _state.LastInstall,
            };
        }
    }

    // ------------------------------------------------------------------ helpers

    private void Enqueue(string evt, string? releaseId, string? version, string message)
    {
        // Takes the lock and saves; code that already holds _gate calls EnqueueLocked directly.
        lock (_gate) { EnqueueLocked(evt, releaseId, version, message); Save(); }
    }

    private void EnqueueLocked(string evt, string? releaseId, string? version, string message,
        string? log = null, string? fromVersion = null)
    {
        // Messages longer than 1000 characters are cut. FromVersion defaults to the installed
        // version, then to the service version.
        var report = new UpdateReport
        {
            Event = evt,
            ReleaseId = releaseId,
            Version = version,
            FromVersion = fromVersion ?? InstalledVersion() ?? _env.ServiceVersion,
            Message = message.Length > 1000 ? message[..1000] : message,
            Log = log,
            At = Now,
        };
        // Keeps at most MaxQueuedReports. For example, with 50, the last 49 are kept plus the new
        // one, so the oldest drops off.
        _state = _state with { Reports = [.. _state.Reports.TakeLast(Options.MaxQueuedReports - 1), report] };
    }

    /// <summary>When QuavaRix has not closed long after an install request, the request is dropped.</summary>
    private void ExpireRequest()
    {
        lock (_gate)
        {
            // Nothing expires without a request or while an install is running.
            if (_state.Request is not { } request || _state.Installing is not null) return;
            // Requests younger than AppExitWait stand.
            if (Now - request.At < Options.AppExitWait) return;
            // The request expires only while QuavaRix is still running. If it has gone, the request
            // stays so the install can run.
            if (!_env.Presence.IsQuavaRixRunning())
            {
                // Did not close, but left on its own (task manager, crash): the install can go ahead.
                return;
            }
            // Dropping the request releases its lock; the staged release stays for a later
            // install.
            _env.Log.Info($"QuavaRix did not close within {(int)Options.AppExitWait.TotalMinutes} minutes of the install request ({request.By}); the update waits.");
            _state = _state with { Request = null };
            ReleaseHeldLock();
            Save();
        }
    }

    /// <summary>
    /// Clearing the field means a second call disposes nothing.
    /// </summary>
    private void ReleaseHeldLock() { _heldLock?.Dispose(); _heldLock = null; }

    private AppActivity? CurrentApp() { lock (_gate) return _app; }

    private void SetReceived(string version, long received)
    {
        lock (_gate)
        {
            // Late progress from a dropped or replaced release, or after staging, is ignored.
            if (_state.Pending is { } p && p.Version == version && !p.IsStaged)
                _state = _state with { Pending = p with { Received = received } };
        }
    }

    private UpdateCredentials? LoadCredentials()
    {
        try
        {
            var credentials = _env.Credentials.Load();
            // An incomplete credential set is treated as none, so CheckAsync waits for a hello to
            // bring complete proof.
            return credentials is { IsComplete: true } ? credentials : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException or JsonException)
        {
            return null;
        }
    }

    private string? InstalledVersion()
    {
        // An unreadable layout gives null, which callers treat as an unknown version.
        try { return _env.Layout.CurrentVersion(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>Removes the staged and partial files of the pending release (after success, rollback or refusal).</summary>
    private void DropPending(string? keepVersion = null)
    {
        // Called with _gate held; with nothing pending it does nothing.
        if (_state.Pending is not { } p) return;
        // The partial download is deleted in every case.
        ReleaseDownloader.DeleteQuietly(_downloader.PartPath(p.Version));
        var staged = p.StagedPath;
        // keepVersion spares a staged file of that version; the folder is removed only once it is
        // empty.
        if (staged is not null && p.Version != keepVersion)
        {
            ReleaseDownloader.DeleteQuietly(staged);
            TryDeleteDirectory(Path.GetDirectoryName(staged));
        }
        // Clears the request too, so an install request never outlives its release.
        _state = _state with { Pending = null, Request = null };
        _closeAsked = false;
    }

    /// <summary>
    /// Keeps the verified setup (and a record of it) for the till service.
    /// </summary>
    private void KeepForTills(PendingRelease? pending, string version)
    {
        // Only a staged release whose version matches the installed one is kept.
        if (pending is not { StagedPath: { } staged } || pending.Version != version) return;
        try
        {
            Directory.CreateDirectory(_env.Paths.Installed);
            // overwrite replaces an earlier copy of the same version.
            System.IO.File.Copy(staged, _env.Paths.InstalledSetup(version), overwrite: true);
            AtomicFile.WriteAllText(_env.Paths.InstalledRelease(version),
                JsonSerializer.Serialize(new InstalledRelease { Release = pending.Release, Notes = pending.Notes }, UpdateJson.Default.InstalledRelease));

            // Keep this release and the last installed one; remove everything else.
            foreach (var path in Directory.EnumerateFiles(_env.Paths.Installed, "*.json"))
            {
                var kept = Path.GetFileNameWithoutExtension(path);
                // Runs before Succeeded replaces LastInstall, so the previously installed version
                // is kept beside the new one; with none, only the new one stays.
                if (kept != version && kept != (_state.LastInstall?.Version ?? ""))
                {
                    ReleaseDownloader.DeleteQuietly(path);
                    ReleaseDownloader.DeleteQuietly(_env.Paths.InstalledSetup(kept));
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _env.Log.Info($"Could not keep QuavaRix {version} for the tills: {ex.Message}");
        }
    }

    /// <summary>Writes where the install is; a failure beside this never matters enough to stop an install.</summary>
    private void ReportProgress(UpdateProgressPhase phase, string version, string? fromVersion, bool backedUp)
    {
        // Progress write errors are logged and the install goes on.
        try { _env.Progress.Report(phase, version, fromVersion, backedUp); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { _env.Log.Info($"Could not write the install progress ({phase}): {ex.Message}"); }
    }

    private void ClearProgress()
    {
        // Clearing errors are only logged.
        try { _env.Progress.Clear(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { _env.Log.Info($"Could not clear the install progress: {ex.Message}"); }
    }

    private void WriteLastInstall(LastInstall last)
    {
        // Written through AtomicFile; errors are only logged.
        try { AtomicFile.WriteAllText(_env.Paths.LastInstallFile, JsonSerializer.Serialize(last, UpdateJson.Default.LastInstall)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { _env.Log.Info($"Could not write last-install.json: {ex.Message}"); }
    }

    private void Save()
    {
        // A save error is logged, leaving the in-memory state ahead of disk until the next Save
        // succeeds.
        try { _store.Save(_state); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { _env.Log.Info($"Could not save the update state: {ex.Message}"); }
    }

    private static string? Tail(string file)
    {
        try
        {
            if (!System.IO.File.Exists(file)) return null;
            var text = System.IO.File.ReadAllText(file);
            // Returns at most the last 20,000 characters, or null when the file is missing or
            // unreadable.
            return text.Length > 20_000 ? text[^20_000..] : text;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    private static void TryDeleteDirectory(string? directory)
    {
        try
        {
            // Only an existing, empty directory is removed; errors are ignored.
            if (directory is not null && System.IO.Directory.Exists(directory)
                && !Directory.EnumerateFileSystemEntries(directory).Any())
                Directory.Delete(directory);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
