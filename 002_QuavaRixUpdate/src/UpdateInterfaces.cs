namespace QuavaRix.Update;

// The collaborators an UpdateEnvironment carries. Each is as small as the update cycle needs it:
// the Windows implementations are in Windows/, the plain stand-ins used off Windows in
// stubs/windows-host/.

/// <summary>The time source.</summary>
public interface IUpdateClock
{
    DateTimeOffset Now { get; }

    /// <summary>Waits <paramref name="delay"/> on this clock.</summary>
    Task Delay(TimeSpan delay, CancellationToken cancellationToken);
}

/// <summary>The job that publishes releases: check, report, download.</summary>
public interface IReleaseChannel
{
    Task<CheckAnswer> CheckAsync(CheckRequest request, CancellationToken cancellationToken);

    Task ReportAsync(ReportRequest report, CancellationToken cancellationToken);

    /// <summary>Opens the file at <paramref name="url"/> from byte <paramref name="offset"/> on.</summary>
    Task<DownloadResponse> OpenDownloadAsync(string url, long offset, CancellationToken cancellationToken);
}

/// <summary>Runs the servicing tools (the setup).</summary>
public interface IProcessRunner
{
    /// <summary>Runs <paramref name="fileName"/> and returns its exit code; throws <see cref="TimeoutException"/>
    /// when it has not ended within <paramref name="timeout"/>.</summary>
    Task<int> RunAsync(string fileName, string arguments, TimeSpan timeout, CancellationToken cancellationToken);
}

/// <summary>The service the update runs in.</summary>
public interface IServiceControl
{
    /// <summary>Restarts the update service from the version just installed.</summary>
    void RestartToNewVersion();
}

/// <summary>Whether QuavaRix is open on this PC.</summary>
public interface IAppPresence
{
    bool IsQuavaRixRunning();
}

/// <summary>What is installed.</summary>
public interface IInstalledLayout
{
    /// <summary>The version the install points at, or null when none can be read.</summary>
    string? CurrentVersion();

    /// <summary>Whether the version's folder was finished by its setup.</summary>
    bool IsComplete(string version);
}

/// <summary>Free space on the drive.</summary>
public interface IDiskSpace
{
    long FreeBytes(string path);
}

/// <summary>The restore point made before an install.</summary>
public interface IRestorePoint
{
    /// <summary>Makes one; returns what names it, or null when none could be made.</summary>
    string? Create(string description);
}

/// <summary>Where the licence proof QuavaRix hands over is kept.</summary>
public interface ICredentialStore
{
    UpdateCredentials? Load();

    void Save(UpdateCredentials credentials);
}

/// <summary>The single-updater lock: while it is held QuavaRix and its launcher keep away from the install.</summary>
public interface IUpdateLock
{
    IDisposable Acquire();
}

/// <summary>Where an install stands, for the launcher to read.</summary>
public interface IUpdateProgress
{
    void Report(UpdateProgressPhase phase, string version, string? fromVersion, bool backedUp);

    void Clear();
}

/// <summary>The update's own log.</summary>
public interface IUpdateLog
{
    void Info(string message);
}

public enum UpdateProgressPhase
{
    BackingUp,
    Installing,
    Done,
    Failed,
}

/// <summary>What a download attempt came to.</summary>
public enum DownloadOutcome
{
    Verified,
    Interrupted,
    Deferred,
    DiskFull,
    HashMismatch,
    AddressRefused,
}

/// <summary>The release channel could not do what was asked.</summary>
public sealed class ReleaseChannelException(string message, int? status = null, string? code = null, Exception? error = null)
    : Exception(message, error)
{
    /// <summary>The HTTP status, or null when no answer came.</summary>
    public int? Status { get; } = status;

    /// <summary>The server's error code, when it sent one.</summary>
    public string? Code { get; } = code;
}

/// <summary>An open download: the bytes from the asked offset on, and what keeps them open.</summary>
public sealed record DownloadResponse(Stream Content, bool Resumed, long? Total, IDisposable? Owner = null) : IDisposable
{
    /// <summary>The asked offset is past the end of the file: the partial is worth nothing.</summary>
    public bool RangeNotSatisfiable { get; init; }

    public void Dispose()
    {
        Content.Dispose();
        Owner?.Dispose();
    }
}
