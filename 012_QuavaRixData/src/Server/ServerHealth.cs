using System.IO;

namespace QuavaRix.Data.Server;

/// <summary>One reading of the local server: the problem, and what the service made of it.</summary>
public sealed record ServerHealth(ServerProblem Problem, string Detail, ServiceState Service, int? Port)
{
    /// <summary>True when POS can open the database.</summary>
    public bool IsOk => Problem == ServerProblem.None;

    /// <summary>True when the right move costs no elevation: start the service, or keep waiting.</summary>
    public bool CanRetryAlone => Problem is ServerProblem.ServiceStopped
        or ServerProblem.ServiceStarting or ServerProblem.NotAnswering;

    /// <summary>True when an elevated repair is the only remedy left for the server itself.</summary>
    public bool NeedsRepair => !IsOk && !CanRetryAlone
        && Problem is not ServerProblem.ProgramMissing
            and not ServerProblem.ServiceMissing and not ServerProblem.ServiceDisabled;

    /// <summary>
    /// Example: "ServiceStopped (service Stopped, port 5432): the Windows service ... is stopped";
    /// the port part is left out when unknown.
    /// </summary>
    public override string ToString() => $"{Problem} (service {Service}"
        + $"{(Port is { } port ? $", port {port}" : string.Empty)}): {Detail}";
}

/// <summary>Reads server.cfg, server.secret and the service, and says what is wrong.</summary>
public sealed class ServerHealthCheck
{
    private readonly IServiceControl _services;
    private readonly IServerProbe _probe;

    public ServerHealthCheck(LocalServerPaths paths, IServiceControl services, IServerProbe probe)
    {
        _services = services;
        _probe = probe;
        Paths = paths;
    }

    public LocalServerPaths Paths { get; }

    /// <summary>Checks what is installed now; never starts, stops or elevates anything.</summary>
    public ServerHealth Check(bool multiCounter)
    {
        // Order matters: config, program, service, setup status, secret, then the probe; each step
        // names the first problem found.
        var config = LocalServerConfig.Read(Paths);
        var status = SetupStatus.Read(Paths);
        if (config is null)
        {
            // Without config, a failed setup status is reported with its own message and port; any
            // other status, or none, means never set up.
            return status is not { IsFailed: true }
                ? new ServerHealth(ServerProblem.NotSetUp,
                    status is null ? "the database was never set up on this PC" : "the setup step is " + status,
                    ServiceState.Unknown, null)
                : new ServerHealth(ServerProblem.SetupFailed,
                    status.Message ?? "the setup step stopped", ServiceState.Unknown, status.Port);
        }

        // Only a bin folder that exists but lacks postgres.exe is reported; an empty or absent
        // path skips this check.
        if (!string.IsNullOrEmpty(config.BinDirectory) && Directory.Exists(config.BinDirectory)
            && !File.Exists(Path.Combine(config.BinDirectory, "postgres.exe")))
        {
            return new ServerHealth(ServerProblem.ProgramMissing,
                Path.Combine(config.BinDirectory, "postgres.exe") + " is missing", ServiceState.Unknown, config.Port);
        }

        var service = _services.Query(config.Service);
        switch (service)
        {
            case ServiceState.Missing:
                return new ServerHealth(ServerProblem.ServiceMissing,
                    "the Windows service " + config.Service + " is not registered", service, config.Port);
            case ServiceState.Disabled:
                return new ServerHealth(ServerProblem.ServiceDisabled,
                    "the Windows service " + config.Service + " is disabled", service, config.Port);
            case ServiceState.Stopped:
                // A stopped service with something listening on its port means another program
                // holds it, which starting the service would not fix.
                return _probe.IsListening(config.Port)
                    ? new ServerHealth(ServerProblem.PortTaken,
                        $"another program listens on port {config.Port}", service, config.Port)
                    : new ServerHealth(ServerProblem.ServiceStopped,
                        "the Windows service " + config.Service + " is stopped", service, config.Port);
            case ServiceState.StartPending:
                return new ServerHealth(ServerProblem.ServiceStarting,
                    "the Windows service " + config.Service + " is starting", service, config.Port);
            case ServiceState.StopPending:
                return new ServerHealth(ServerProblem.ServiceStopped,
                    "the Windows service " + config.Service + " is stopping", service, config.Port);
        }

        // The service is running or unreadable; a failed setup step is the thing to say only while
        // it is unreadable, since a running service is judged by the probe below.
        if (status is { IsFailed: true } && service != ServiceState.Running)
        {
            return new ServerHealth(ServerProblem.SetupFailed,
                status.Message ?? "the setup step stopped", service, config.Port);
        }

        // An unreadable password is reported as a refused sign-in, since POS cannot sign in
        // without it.
        var secret = ServerSecrets.Read(Paths.OwnerSecretFile);
        if (secret is null)
        {
            return new ServerHealth(ServerProblem.SignInRefused,
                "QuavaRix cannot read its database password on this PC", service, config.Port);
        }

        var (probe, detail) = _probe.Probe(
            config.ConnectionString(config.DatabaseFor(multiCounter), config.OwnerRole, secret));
        var problem = probe switch
        {
            ProbeResult.Ok => ServerProblem.None,
            ProbeResult.Refused or ProbeResult.Starting or ProbeResult.Timeout => ServerProblem.NotAnswering,
            ProbeResult.NotPostgres => ServerProblem.PortTaken,
            ProbeResult.SignInRefused => ServerProblem.SignInRefused,
            ProbeResult.DatabaseMissing => ServerProblem.DatabaseMissing,
            _ => ServerProblem.Unknown,
        };
        return new ServerHealth(problem, detail, service, config.Port);
    }
}
