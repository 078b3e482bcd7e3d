namespace QuavaRix.Update;

/// <summary>What the install policy decided.</summary>
public enum InstallDecision { InstallNow, Wait, AskAppToClose }

public sealed record PolicyAnswer(InstallDecision Decision, string Reason);

/// <summary>
/// When the update may be installed.
/// </summary>
public static class InstallPolicy
{
    /// <summary>
    /// Checks run in order and the first match wins; only a closed QuavaRix gives InstallNow.
    /// </summary>
    public static PolicyAnswer Decide(
        DateTimeOffset now,
        bool appRunning,
        AppActivity? app,
        PendingRelease? staged,
        InstallRequest? request,
        UpdateOptions options)
    {
        if (!appRunning)
            return new(InstallDecision.InstallNow, "QuavaRix is closed");

        // A request never installs while QuavaRix runs; it only skips the night checks and waits
        // for the close.
        if (request is not null)
            // The operator asked; that rates more than the night rule.
            return new(InstallDecision.Wait, $"waiting for QuavaRix to close ({request.By} asked to install)");

        if (!IsNight(now, options))
            return new(InstallDecision.Wait, "QuavaRix is open: the update waits until it is closed, or tonight");

        if (app is null)
            return new(InstallDecision.Wait, "QuavaRix is open and has not said whether it is idle");

        if (app.Busy)
            return new(InstallDecision.Wait, "QuavaRix is open with a bill or a form on screen");

        // With no recorded use since start, idle time counts from the last report, so a freshly
        // started QuavaRix still has to sit idle for NightIdle.
        var lastUse = app.LastActivityUtc ?? app.HeardAt;
        if (now - lastUse < options.NightIdle)
            return new(InstallDecision.Wait,
                $"QuavaRix is open and was used in the last {(int)options.NightIdle.TotalMinutes} minutes");

        return new(InstallDecision.AskAppToClose, "night, QuavaRix left open and idle");
    }

    public static bool IsNight(DateTimeOffset now, UpdateOptions options)
    {
        // Only the clock time of now is used, in whatever offset now carries, so the night window
        // is read in that offset.
        var time = TimeOnly.FromTimeSpan(now.TimeOfDay);
        // A start before the end is a same-day window; otherwise it wraps midnight, e.g. 22:00 to
        // 06:00 holds 23:30 and 05:59 but not 06:00. Equal start and end fall to the wrapping
        // branch and match every time.
        return options.NightStart < options.NightEnd
            ? time >= options.NightStart && time < options.NightEnd
            : time >= options.NightStart || time < options.NightEnd;   // wraps midnight
    }

    /// <summary>Whether QuavaRix looks in use now. Used when the server asks it to close.</summary>
    public static bool IsBusy(DateTimeOffset now, AppActivity? app, bool appRunning, UpdateOptions options)
    {
        if (!appRunning || app is null)
            return false;

        if (app.Busy)
            return true;

        // No recorded use since start counts as not busy.
        return app.LastActivityUtc is { } last && now - last < options.BusyWindow;
    }
}
