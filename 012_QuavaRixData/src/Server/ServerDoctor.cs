using System;
using System.Threading;
using System.Threading.Tasks;

namespace QuavaRix.Data.Server;

/// <summary>
/// Drives the one repair a restaurant owner can still be asked to do: wait out the service
/// (no elevation at all), or — once, and honestly — run the elevated repair.
/// </summary>
public sealed class ServerDoctor
{
    private readonly ServerHealthCheck _check;
    private readonly IServiceControl _services;
    private readonly IElevatedSetup _setup;
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;

    public ServerDoctor(ServerHealthCheck check, IServiceControl services, IElevatedSetup setup,
        Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        _check = check;
        _services = services;
        _setup = setup;
        // A test can pass its own delay so the polling loop runs without real waiting; otherwise
        // Task.Delay is used.
        _delay = delay ?? Task.Delay;
    }

    /// <summary>How long the "wait alone" loop runs before the owner is asked. Three attempts
    /// with a pause between them: a PostgreSQL that comes up in a few seconds needs nothing.</summary>
    public int Attempts { get; init; } = 3;
    public TimeSpan AttemptWait { get; init; } = TimeSpan.FromSeconds(30);
    public TimeSpan PollEvery { get; init; } = TimeSpan.FromSeconds(1.5);

    /// <summary>Checks the server once, without starting or elevating anything.</summary>
    public ServerHealth Check(bool multiCounter) => _check.Check(multiCounter);

    /// <summary>
    /// Tries what needs no elevation on a failing server: start the service, keep waiting.
    /// Returns the final health.
    /// </summary>
    public async Task<ServerHealth> RetryAloneAsync(bool multiCounter, IProgress<DoctorStep>? progress,
        CancellationToken ct, int? attempts = null, TimeSpan? wait = null)
    {
        var health = _check.Check(multiCounter);
        var total = attempts ?? Attempts;
        // The loop stops as soon as the health is fine or needs more than starting and waiting, so
        // a broken server is never retried; zero attempts returns the first reading unchanged.
        for (var i = 1; i <= total && health.CanRetryAlone; i++)
        {
            ct.ThrowIfCancellationRequested();
            if (health.Problem == ServerProblem.ServiceStopped)
            {
                progress?.Report(new DoctorStep("Starting the QuavaRix database", i, total));
                // The service name comes from server.cfg; with no config there is nothing to
                // start, which counts as Missing.
                var config = LocalServerConfig.Read(_check.Paths);
                var start = config is null ? ServiceStartResult.Missing : _services.TryStart(config.Service);
                // A start that does not report Started ends the loop at once, with the start
                // result added to the detail so the caller can show why.
                if (start != ServiceStartResult.Started)
                {
                    return health with { Detail = $"{health.Detail}; start: {start}" };
                }
            }
            else
            {
                progress?.Report(new DoctorStep("Waiting for the QuavaRix database to answer", i, total));
            }
            // Each attempt waits up to the given wait (AttemptWait when null) before checking
            // again.
            health = await WaitAsync(multiCounter, ct, wait).ConfigureAwait(false);
        }
        return health;
    }

    /// <summary>
    /// Repairs the PC: one elevated call, then the service is given its chance to start.
    /// Returns the health afterwards with the port before and after the repair.
    /// </summary>
    public async Task<RepairOutcome> RepairAsync(bool multiCounter, IProgress<DoctorStep>? progress,
        CancellationToken ct)
    {
        // Read before the elevated call, since the repair may move the database to another port.
        var before = LocalServerConfig.Read(_check.Paths)?.Port;
        progress?.Report(new DoctorStep("Repairing the QuavaRix database (Windows asks for permission)", 1, 1));
        var (run, _) = await _setup.RunRepairAsync(ct).ConfigureAwait(false);
        var status = SetupStatus.Read(_check.Paths);
        // When the run was cancelled or rights were removed nothing was changed, so the port after
        // is the port before.
        if (run is ElevatedRunResult.Cancelled or ElevatedRunResult.AdminRightsRemoved)
        {
            return new RepairOutcome(run, _check.Check(multiCounter), before, before, status);
        }
        // A failed run may still have rewritten server.cfg, so the port is read again.
        if (run == ElevatedRunResult.Failed)
        {
            return new RepairOutcome(run, _check.Check(multiCounter),
                before, LocalServerConfig.Read(_check.Paths)?.Port, status);
        }
        progress?.Report(new DoctorStep("Waiting for the QuavaRix database to answer", 1, 1));
        var health = await WaitAsync(multiCounter, ct).ConfigureAwait(false);
        // The repair is not repeated: a server that only needs starting or waiting gets the
        // ordinary no-elevation retries.
        if (health.CanRetryAlone)
        {
            health = await RetryAloneAsync(multiCounter, progress, ct).ConfigureAwait(false);
        }
        // Config and status are read again because the repair and the retries may have changed
        // them.
        return new RepairOutcome(run, health, before, LocalServerConfig.Read(_check.Paths)?.Port,
            SetupStatus.Read(_check.Paths));
    }

    /// <summary>Polls until the server is fine, clearly broken, or the wait runs out.</summary>
    private async Task<ServerHealth> WaitAsync(bool multiCounter, CancellationToken ct, TimeSpan? wait = null)
    {
        var waited = TimeSpan.Zero;
        var limit = wait ?? AttemptWait;
        var health = _check.Check(multiCounter);
        // Only stopped, starting and not-answering states are worth polling; any other problem
        // returns at once. With a 30 s limit and 1.5 s polls this is at most 20 pauses.
        while (!health.IsOk && waited < limit
               && health.Problem is ServerProblem.ServiceStopped or ServerProblem.ServiceStarting
                   or ServerProblem.NotAnswering)
        {
            await _delay(PollEvery, ct).ConfigureAwait(false);
            // Counts the planned pause, not real time, so the time each check takes is not
            // included.
            waited += PollEvery;
            health = _check.Check(multiCounter);
        }
        return health;
    }
}
