/*
 * Holds the update service's timings, limits and identity as an immutable record whose property
 * initializers supply the defaults, with Default as one shared instance of them. With layers a
 * parsed config onto an instance through `with` copies, one accepted setting at a time. A rejected
 * value leaves the earlier one in place, and the instance it is called on is never changed.
 */
using System.Globalization;

namespace QuavaRix.Update;

/// <summary>Update timings, limits and identity, with built-in defaults that the root config.json may partly override.</summary>
public sealed record UpdateOptions
{
    public string Endpoint { get; init; } = "https://releases.example/api/v2/desktop/releases";
    public string Channel { get; init; } = "stable";
    public TimeSpan CheckInterval { get; init; } = TimeSpan.FromHours(6);
    public TimeSpan CheckRetry { get; init; } = TimeSpan.FromMinutes(30);
    public TimeSpan StartCheckGap { get; init; } = TimeSpan.FromMinutes(10);
    public TimeSpan CheckNowGap { get; init; } = TimeSpan.FromMinutes(1);
    public TimeSpan RecheckBeforeInstall { get; init; } = TimeSpan.FromHours(1);
    public TimeOnly NightStart { get; init; } = new(1, 0);
    public TimeOnly NightEnd { get; init; } = new(5, 0);
    public TimeSpan NightIdle { get; init; } = TimeSpan.FromMinutes(30);
    public TimeSpan BusyWindow { get; init; } = TimeSpan.FromMinutes(2);
    public long BusyBytesPerSecond { get; init; } = 65_536;
    public TimeSpan DownloadIdle { get; init; } = TimeSpan.FromMinutes(2);
    public long FreeSpaceMargin { get; init; } = 1_073_741_824; // 1 GiB
    public TimeSpan AppExitWait { get; init; } = TimeSpan.FromMinutes(2);
    public TimeSpan LockSettle { get; init; } = TimeSpan.FromSeconds(2);
    public TimeSpan SetupTimeout { get; init; } = TimeSpan.FromMinutes(30);
    public int MaxFailures { get; init; } = 3;
    public TimeSpan FailureRetry { get; init; } = TimeSpan.FromHours(6);
    public int MaxQueuedReports { get; init; } = 50;

    public static readonly UpdateOptions Default = new();

    /// <summary>Override endpoint, channel and night window from the root config.json, ignoring values that are invalid.</summary>
    public UpdateOptions With(UpdateServiceConfig? config)
    {
        // A null config, which Read returns for an absent or unreadable file, yields this same
        // instance.
        if (config is null) return this;
        UpdateOptions updated = this;
        if (!string.IsNullOrWhiteSpace(config.Endpoint)
            && Uri.TryCreate(config.Endpoint, UriKind.Absolute, out Uri? uri)
            && (uri.Scheme == Uri.UriSchemeHttps || uri.IsLoopback))
            updated = updated with { Endpoint = config.Endpoint.TrimEnd('/') };
        // Matching is exact and case-sensitive, so "Stable" or null keeps the current channel.
        if (config.Channel is "stable" or "pilot") updated = updated with { Channel = config.Channel };
        // Both times must parse with the invariant culture and must differ, and they are applied
        // together, so one bad bound discards the pair. No ordering is checked, so 23:00 to 04:00
        // is accepted.
        if (TimeOnly.TryParse(config.NightStart, CultureInfo.InvariantCulture, out TimeOnly start)
            && TimeOnly.TryParse(config.NightEnd, CultureInfo.InvariantCulture, out TimeOnly end) && start != end)
            updated = updated with { NightStart = start, NightEnd = end };
        return updated;
    }
}
