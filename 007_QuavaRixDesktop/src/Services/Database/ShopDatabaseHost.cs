using QuavaRix.Data;
using QuavaRix.Data.Server;
using QuavaRix.Desktop.Startup;
using QuavaRix.Migration;
using QuavaRix.Migration.Bridge;
using QuavaRix.Migration.Move;

namespace QuavaRix.Desktop.Services.Database;

/// <summary>
/// Decides which database the shop's records are opened from - the legacy file,
/// an explicitly given PostgreSQL database, or this PC's local server - and
/// checks that it answers.
/// </summary>
public sealed class ShopDatabaseHost
{
    public ShopDatabaseHost(
        AppEnvironment environment,
        DatabaseHosting hosting,
        LocalServerPaths? paths = null,
        IServiceControl? services = null,
        IServerProbe? probe = null,
        IElevatedSetup? setup = null,
        PostgreSqlTarget? explicitTarget = null)
    {
        _environment = environment;
        Hosting = hosting;
        _explicit = explicitTarget;

        // Only the PostgreSQL hosting reads the explicit target; the other hostings ignore it, so
        // a null is only refused here.
        if (hosting == DatabaseHosting.Postgres && explicitTarget is null)
            throw new ArgumentException("A PostgreSQL hosting needs its database.", nameof(explicitTarget));

        // Every collaborator has a fallback, so the host can be built with just an environment and
        // a hosting. Without a service control, every service reads as Unknown and cannot be
        // started.
        Paths = paths ?? LocalServerPaths.ForMachine();
        Probe = probe ?? NpgsqlServerProbe.Instance;
        Services = services ?? new UnavailableServiceControl();
        // The doctor shares this host's paths, probe and service control, so a check here and a
        // repair through the doctor look at the same server.
        Doctor = new ServerDoctor(new ServerHealthCheck(Paths, Services, Probe), Services, setup ?? new NoElevatedSetup());
    }

    /// <summary>Per-file database, for tests and for V2.0-only data.</summary>
    public static ShopDatabaseHost Sqlite(AppEnvironment environment)
        => new(environment, DatabaseHosting.SqliteFile);

    private readonly AppEnvironment _environment;
    private readonly PostgreSqlTarget? _explicit;
    private PostgreSqlTarget? _target;

    public DatabaseHosting Hosting { get; }
    public LocalServerPaths Paths { get; }
    public IServerProbe Probe { get; }
    public IServiceControl Services { get; }
    public ServerDoctor Doctor { get; }

    /// <summary>Whether a server has to be there at all.</summary>
    public bool UsesServer => Hosting != DatabaseHosting.SqliteFile;

    /// <summary>Whether the product is the multi-counter edition.</summary>
    public bool MultiCounter => _environment.Product.IsMultiCounter;

    /// <summary>
    /// Where the records are, once <see cref="Check"/> has answered healthily;
    /// null otherwise.
    /// </summary>
    public PostgreSqlTarget? Target => _target;

    /// <summary>How the last <see cref="Check"/> went.</summary>
    public ServerHealth? LastHealth { get; private set; }

    /// <summary>Whether this shop's data has been through the move - which decides whether a missing database may be created.</summary>
    public bool DataMoved => DatabaseRecord.Moved(_environment.Legacy);

    /// <summary>
    /// The database the records should be opened from.
    ///
    /// <para>
    /// Reads the captured target, so a read made after a <see cref="Check"/> that
    /// came back unhealthy cannot quietly open a different database - it refuses
    /// instead.
    /// </para>
    /// </summary>
    public DatabaseTarget WorkingTarget
    {
        get
        {
            // The legacy file needs no check, so it is returned even before Check has run.
            if (!UsesServer) return DatabaseTarget.SqliteFile(_environment.Legacy.DatabaseFile);
            // On a server hosting there is no fallback: until a healthy Check has captured a
            // target, every read throws rather than guessing a database.
            return _target ?? throw new InvalidOperationException("The QuavaRix database has not answered yet.");
        }
    }

    /// <summary>
    /// Checks the database once and decides the target for the rest of the session.
    ///
    /// <para>It creates a database only on the PC's own server, and only while the
    /// shop's data has not been moved.</para>
    /// </summary>
    public ServerHealth Check()
    {
        // Any hosting other than the two named ones falls to the PC's own server.
        var health = Hosting switch
        {
            DatabaseHosting.SqliteFile => new ServerHealth(ServerProblem.None, "the legacy file is the working database (V2.0 flow)", ServiceState.Unknown, null),
            DatabaseHosting.Postgres => CheckExplicit(),
            _ => CheckLocalServer(),
        };

        // A database that answers can still hold another shop's moved data while
        // this user's own legacy data was never moved; report that instead of
        // opening it.
        if (health.IsOk && _target is { } answered && ForeignShop(answered) is { } foreign)
        {
            // The check stays otherwise as it was, but the problem becomes ForeignDatabase, and
            // the target is dropped so WorkingTarget refuses.
            health = health with { Problem = ServerProblem.OtherShop, Detail = foreign };
            _target = null;
        }

        LastHealth = health;
        // The rule is that an unhealthy result never leaves a target behind, whichever branch
        // produced it.
        if (!health.IsOk) _target = null;
        return health;
    }

    private ServerHealth CheckExplicit()
    {
        // The constructor has already refused a PostgreSQL hosting without a database, so
        // _explicit is set here.
        var (result, detail) = Probe.Probe(_explicit!.ConnectionString);
        // Anything other than Ok clears the target, including a database that is missing; nothing
        // is created on an explicit server.
        _target = result == ProbeResult.Ok ? _explicit : null;
        if (result == ProbeResult.Ok)
            return new ServerHealth(ServerProblem.None, "connected", ServiceState.Unknown, null);
        return new ServerHealth(result switch
        {
            ProbeResult.DatabaseMissing => ServerProblem.DatabaseMissing,
            _ => ServerProblem.NotAnswering,
        }, detail, ServiceState.Unknown, null);
    }

    private ServerHealth CheckLocalServer()
    {
        var health = Doctor.Check(MultiCounter);
        var config = LocalServerConfig.Read(Paths);
        var secret = ServerSecrets.Read(Paths.OwnerSecretFile);

        // The server answers but the shop's database is missing. Before the first
        // move it is created; after the move it is never replaced by an empty one.
        if (health.Problem == ServerProblem.DatabaseMissing && config is not null && secret is not null)
        {
            // Creation needs both the server record and the owner secret; without either, the
            // missing database is only reported.
            if (DataMoved)
                // The shop's data was moved into this database; an empty one
                // created in its place would look like that data going missing.
                return health with { Detail = health.Detail + "; this shop's data was moved there, so QuavaRix does not create an empty one" };

            try
            {
                if (LocalServerDatabase.EnsureExists(config, secret, config.DatabaseFor(MultiCounter)))
                    AppLog.Info($"Created the shop's database {config.DatabaseFor(MultiCounter)} on the PC's server (before the first move).");
            }
            catch (Npgsql.NpgsqlException ex)
            {
                // A failed create is reported as the original problem with the server's reason
                // added, and no target is set.
                return health with { Detail = health.Detail + "; creating it failed: " + ex.Message };
            }

            // The server is checked again after a create, so the reported health and the target
            // come from the server's present state.
            health = Doctor.Check(MultiCounter);
        }

        // A healthy check on its own is not enough: both the record and the secret are needed to
        // build the connection target.
        _target = health.IsOk && config is not null && secret is not null
            ? config.Target(MultiCounter, secret)
            : null;
        return health;
    }

    /// <summary>
    /// Describes the case where this database holds a finished move from another
    /// legacy file while this Windows user's own legacy file, never recorded as
    /// moved, is still on disk; null otherwise.
    /// </summary>
    private string? ForeignShop(PostgreSqlTarget target)
    {
        try
        {
            var state = MoveStore.ReadState(target);
            // A move that never finished is not taken as this database belonging to another shop.
            if (!state.ContainsKey("finished")) return null;
            if (state.GetValueOrDefault("legacy_path") is not { Length: > 0 } movedFrom) return null;

            var thisPcsFile = _environment.Legacy.DatabaseFile;
            // If this user has no legacy file, there is nothing of theirs the database could be
            // hiding.
            if (!File.Exists(thisPcsFile)) return null;

            // The record exists alongside it: this user's own data went through
            // the migration.
            if (DatabaseRecord.Read(_environment.Legacy) is not null) return null;

            // Paths are compared in their full form and case is ignored, so a path that is written
            // differently but points to the same file does not count as foreign.
            if (string.Equals(Path.GetFullPath(movedFrom), Path.GetFullPath(thisPcsFile), StringComparison.OrdinalIgnoreCase))
                return null;

            return $"this PC's QuavaRix database holds the shop moved from {movedFrom}, while this Windows user's own data ({thisPcsFile}) was never moved";
        }
        catch (Exception ex) when (ex is Npgsql.NpgsqlException or InvalidOperationException)
        {
            // The move tables are not readable here: there is no record to speak for.
            return null;
        }
    }

    private sealed class UnavailableServiceControl : IServiceControl
    {
        public ServiceState Query(string service) => ServiceState.Unknown;
        public ServiceStartResult TryStart(string service) => ServiceStartResult.Missing;
    }

    private sealed class NoElevatedSetup : IElevatedSetup
    {
        public Task<(ElevatedRunResult, int)> RunRepairAsync(CancellationToken ct)
            => Task.FromResult((ElevatedRunResult.CouldNotStart, -1));
    }
}
