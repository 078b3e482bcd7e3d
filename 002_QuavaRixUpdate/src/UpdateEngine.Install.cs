namespace QuavaRix.Update;

public sealed partial class UpdateEngine
{
    /// <summary>
    /// Runs the staged setup while QuavaRix is closed: a restore point first, then the setup, silently, under
    /// the single-updater lock. <see cref="Recover"/> settles an install the service did not live to see end.
    /// </summary>
    private async Task InstallAsync(PendingRelease pending, CancellationToken cancellationToken)
    {
        var previous = InstalledVersion() ?? "";
        lock (_gate) _heldLock ??= _env.Lock.Acquire();
        // The lock is held a moment before the setup starts, so a launcher that is starting QuavaRix sees it.
        await Task.Delay(Options.LockSettle, cancellationToken).ConfigureAwait(false);

        ReportProgress(UpdateProgressPhase.BackingUp, pending.Version, previous, backedUp: false);
        string? restorePoint = null;
        try
        {
            restorePoint = _env.RestorePoint.Create($"Before QuavaRix {pending.Version}");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            _env.Log.Info($"No restore point was made before QuavaRix {pending.Version}: {ex.Message}");
        }

        var attempt = new InstallAttempt
        {
            Version = pending.Version,
            PreviousVersion = previous,
            ReleaseId = pending.ReleaseId ?? "",
            Started = Now,
            RestorePoint = restorePoint!,
        };
        lock (_gate)
        {
            _state = _state with { Installing = attempt };
            Save();
        }
        ReportProgress(UpdateProgressPhase.Installing, pending.Version, previous, backedUp: restorePoint is not null);
        _env.Log.Info($"Installing QuavaRix {pending.Version}{(previous.Length > 0 ? " over " + previous : "")}.");

        var logFile = Path.Combine(_env.Paths.Logs, $"setup-{pending.Version}.log");
        int exit;
        try
        {
            Directory.CreateDirectory(_env.Paths.Logs);
            exit = await _env.Processes.RunAsync(pending.StagedPath!, SetupArguments(logFile), Options.SetupTimeout, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            Failed(pending.Version, attempt.ReleaseId, $"the setup did not finish within {(int)Options.SetupTimeout.TotalMinutes} minutes", Tail(logFile));
            return;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                   or System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            Failed(pending.Version, attempt.ReleaseId, "the setup could not be started: " + ex.Message, null);
            return;
        }

        if (exit == SetupExitAppRunning)
        {
            // QuavaRix was opened as the setup started: nothing was changed, the update waits for the next close.
            _env.Log.Info($"QuavaRix was opened as the setup of {pending.Version} started; the update waits.");
            ClearProgress();
            lock (_gate)
            {
                _state = _state with { Installing = null };
                if (_state.Request is null) ReleaseHeldLock();
                Save();
            }
            return;
        }

        if (exit != 0)
        {
            Failed(pending.Version, attempt.ReleaseId, $"the setup ended with code {exit}", Tail(logFile));
            return;
        }

        if (string.Equals(InstalledVersion(), pending.Version, StringComparison.Ordinal) && _env.Layout.IsComplete(pending.Version))
        {
            Succeeded(attempt, restart: !string.Equals(_env.ServiceVersion, pending.Version, StringComparison.Ordinal));
        }
        else
        {
            Failed(pending.Version, attempt.ReleaseId, $"the setup ended but QuavaRix {pending.Version} is not in place", Tail(logFile));
        }
    }

    /// <summary>Tells the server what the update did, oldest first; what it cannot take now waits for the next tick.</summary>
    private async Task FlushReportsAsync(CancellationToken cancellationToken)
    {
        List<UpdateReport> reports;
        string role;
        lock (_gate)
        {
            reports = _state.Reports.ToList();
            role = _role;
        }
        // A till never calls the cloud itself, and without the licence proof the cloud would refuse.
        if (reports.Count == 0 || role == PcRoles.Till || LoadCredentials() is not { } credentials) return;

        foreach (var report in reports)
        {
            try
            {
                await _env.Channel.ReportAsync(new ReportRequest
                {
                    InstallId = credentials.InstallId,
                    MachineId = credentials.MachineId,
                    Role = role,
                    LicenseKey = credentials.LicenseKey,
                    LegacyToken = credentials.LegacyToken,
                    Event = report.Event,
                    ReleaseId = report.ReleaseId,
                    Version = report.Version,
                    FromVersion = report.FromVersion,
                    Message = report.Message,
                    Log = report.Log,
                    At = report.At,
                }, cancellationToken).ConfigureAwait(false);
            }
            catch (ReleaseChannelException ex) when (ex.Status is >= 400 and < 500 and not 408 and not 429)
            {
                // Refused as it is: sending it again gets the same answer.
                _env.Log.Info($"The server refused the \"{report.Event}\" report of QuavaRix {report.Version}: {ex.Message}");
            }
            catch (ReleaseChannelException)
            {
                return;
            }

            lock (_gate)
            {
                _state = _state with { Reports = _state.Reports.Where(r => !ReferenceEquals(r, report)).ToList() };
                Save();
            }
        }
    }
}
