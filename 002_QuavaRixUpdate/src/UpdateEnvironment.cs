using QuavaRix.Update.Signing;

namespace QuavaRix.Update;

/// <summary>
/// Everything the update cycle needs, assembled once by <c>Program</c> (39.3) and passed as a value — so
/// the integration tests of 40.1–40.3 substitute any collaborator without a class that never wires up one
/// of them.
/// </summary>
public sealed record UpdateEnvironment
{
    /// <summary>The time source.</summary>
    public required IUpdateClock Clock { get; init; }

    /// <summary>The job that publishes releases.</summary>
    public required IReleaseChannel Channel { get; init; }

    /// <summary>Runs the servicing tools.</summary>
    public required IProcessRunner Processes { get; init; }

    /// <summary>The execution service.</summary>
    public required IServiceControl Service { get; init; }

    /// <summary>Which QuavaRix process is running: the authority computation.</summary>
    public required IAppPresence Presence { get; init; }

    /// <summary>The installed layout, normally through <see cref="InFlightProbe"/> (41.3).</summary>
    public required IInstalledLayout Layout { get; init; }

    /// <summary>Free space on the drive.</summary>
    public required IDiskSpace Disk { get; init; }

    /// <summary>The restore-point record.</summary>
    public required IRestorePoint RestorePoint { get; init; }

    /// <summary>The update credentials.</summary>
    public required ICredentialStore Credentials { get; init; }

    /// <summary>The single-updater lock.</summary>
    public required IUpdateLock Lock { get; init; }

    /// <summary>The status handshake.</summary>
    public required IUpdateProgress Progress { get; init; }

    /// <summary>The update's own log; the per-release journals rotate under it.</summary>
    public required IUpdateLog Log { get; init; }

    /// <summary>The QuavaRix.Release public keys.</summary>
    public required ReleaseKeys Keys { get; init; }

    /// <summary>The fixed paths.</summary>
    public required UpdatePaths Paths { get; init; }

    /// <summary>The policy knobs.</summary>
    public UpdateOptions Options { get; init; } = UpdateOptions.Default;

    /// <summary>The running update service's version, printed by <see cref="Cli.StatusPrinter"/>.</summary>
    public required string ServiceVersion { get; init; }
};
