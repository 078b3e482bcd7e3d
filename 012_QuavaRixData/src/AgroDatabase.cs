using QuavaRix.Core;
using QuavaRix.Data.Engines;
using QuavaRix.Data.Mirror;
using QuavaRix.Data.Remote;
using QuavaRix.Data.Replication;
using Dapper;
using Microsoft.Data.Sqlite;

namespace QuavaRix.Data;

/// <summary>
/// The single place the program touches the database.
///
/// It wraps the shop's database – the bundled SQLite file, a PostgreSQL server, or the main PC's
/// database reached over the network – and keeps its two promises about it:
/// <list type="bullet">
/// <item><description>every SQLite connection it opens gets the same pragmas;</description></item>
/// <item><description>it is opened from one place only, so the database can be swapped for a
/// different engine without touching the product code.</description></item>
/// </list>
/// Repositories get their sessions from here; nothing else is allowed to open the file.
/// </summary>
public sealed class AgroDatabase
{
    /// <summary>
    /// Capture mode, cached in _capture and read with Volatile. Unknown means the next write reads
    /// the sync switch from the database and replaces it with one of the other three.
    /// </summary>
    private const int CaptureUnknown = -1;
    private const int CaptureOff = 0;
    private const int CaptureOn = 1;
    private const int CaptureTwoWay = 2;

    /// <summary>
    /// Exactly one of _engine and _remote is set: the target constructor sets the engine, the
    /// remote constructor sets the remote.
    /// </summary>
    private readonly DbEngine? _engine;
    private readonly IRemoteDatabase? _remote;
    private IChangeSink? _pcSink;
    /// <summary>
    /// Freeze cache. _frozenKnown is 0 until RefuseWhenFrozen reads the reason and sets it to 1.
    /// ReloadFreeze and Exclusive put it back to 0 so the next write reads again.
    /// </summary>
    private string? _frozen;
    private int _frozenKnown;

    public AgroDatabase(string path, IClock? clock = null)
        : this(DatabaseTarget.SqliteFile(path), clock)
    {
    }

    /// <summary>One write at a time: SQLite allows a single writer, so a second write waits its turn
    /// instead of failing with BusyException.</summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>
    /// The session on this async flow. Nested Write and Read calls find it here and join it instead
    /// of opening their own.
    /// </summary>
    private readonly AsyncLocal<DbSession?> _ambient = new();

    private readonly MirrorSchema _mirrorSchema = new();

    /// <summary>Set while the sync applier writes: what it writes came off the outbox, so it never
    /// reaches the outbox again.</summary>
    private readonly AsyncLocal<bool> _uncaptured = new();

    /// <summary>
    /// These flags are AsyncLocal, not fields, so they cover only the flow that set them. A
    /// migration or unfreeze on one thread never exempts a save running on another.
    /// </summary>
    private readonly AsyncLocal<bool> _migrating = new();

    private readonly AsyncLocal<bool> _thawed = new();

    /// <summary>
    /// A remote workstation pins this to CaptureOff in its constructor. ReloadCaptureMode and
    /// SetCaptureChanges leave it alone there.
    /// </summary>
    private int _capture = CaptureUnknown;

    public AgroDatabase(DatabaseTarget target, IClock? clock = null)
    {
        ArgumentNullException.ThrowIfNull(target);

        Target = target;
        _engine = target switch
        {
            SqliteFileTarget sqlite => new SqliteEngine(sqlite.Path),
            PostgreSqlTarget postgres => new QuavaRix.Data.Postgres.PostgresEngine(postgres, null),
            _ => throw new ArgumentException($"Unknown database target {target.GetType().Name}.", nameof(target)),
        };
        // Path holds the engine's description, not necessarily a file path: for PostgreSQL it is
        // whatever the engine reports.
        Path = _engine.Description;
        Clock = clock ?? SystemClock.Instance;
    }

    /// <summary>
    /// A remote workstation: every read and write goes to the main PC's database, and capture is off.
    /// </summary>
    public AgroDatabase(IRemoteDatabase remote, CounterIdentity counter, IClock? clock = null)
    {
        ArgumentNullException.ThrowIfNull(remote);
        ArgumentNullException.ThrowIfNull(counter);

        _remote = remote;
        Path = remote.Description;
        Clock = clock ?? SystemClock.Instance;
        Counter = counter;
        // Target stays null on a remote workstation, since only the remote constructor skips it.
        _capture = CaptureOff;
    }

    public DatabaseTarget Target { get; }

    /// <summary>
    /// With neither an engine nor a remote, this falls back to Sqlite. Both constructors set one of
    /// them, so the fallback is never reached in practice.
    /// </summary>
    public DbEngineKind Engine => _engine?.Kind ?? _remote?.Engine ?? DbEngineKind.Sqlite;

    public string Path { get; }
    public IClock Clock { get; }

    /// <summary>
    /// A remote workstation's database is the main one's: its reads and its writes both go over the
    /// network, and there is no file here to copy or restore (ADR-084 §6).
    /// </summary>
    public bool IsRemote => _remote != null;

    /// <summary>
    /// This workstation's sync counter, or <c>null</c> until kind setup has allocated one.
    /// </summary>
    public QuavaRix.Data.Remote.CounterIdentity? Counter { get; set; }

    /// <summary>
    /// The name of the drawer this process serves: the main PC's own, an auxiliary's, or a remote
    /// workstation's own drawer, which only the main PC knows (ADR-084 §2.1). Set once at startup;
    /// null means no drawer, which is right for a master-only install.
    /// </summary>
    public string? MainDrawerName { get; set; }

    /// <summary>The session running on this flow, if any.</summary>
    internal DbSession? Ambient => _ambient.Value;

    /// <summary>
    /// The delivery half of capture (ADR-085): the auxiliary's link that posts finished batches to
    /// the main PC. Set once at startup when this is an auxiliary with sync on.
    /// </summary>
    public IOutboxObserver? OutboxObserver { get; set; }

    /// <summary>
    /// Fires after a write session has joined its ambient transaction, whether that is a top-level
    /// write on this instance or someone else's outer unit of work. This is deliberately an
    /// in-process latency path only; the existing adaptive workstation polling remains the
    /// correctness path, including after restarts and remote database changes.
    /// </summary>
    public event EventHandler? OutboxCommitted;

    /// <summary>
    /// Invoked by code outside this class once a session has joined its ambient transaction.
    /// Subscribers run on the writing thread.
    /// </summary>
    internal void NotifyOutboxCommitted() => OutboxCommitted?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// Fires once per successful commit that changed something, with the write's own scope and the
    /// tables it changed. Subscribers must not throw.
    /// </summary>
    public event EventHandler<DatabaseCommitEventArgs>? Committed;

    /// <summary>
    /// Whether a save on this database is captured as a batch.
    ///
    /// Capture is on when this is an auxiliary with sync on (<see cref="MasterSink"/> set), or the
    /// main PC with the sync switch on. A master-only install, and every remote workstation, has
    /// neither, so <see cref="CapturesChanges"/> is false there and nothing is captured at all.
    /// </summary>
    public bool CapturesChanges => MasterSink != null || (Volatile.Read(ref _capture) switch
    {
        CaptureOn or CaptureTwoWay => true,
        CaptureOff => false,
        _ => Read(MirrorState.SwitchIsOn),
    });

    /// <summary>
    /// Where an auxiliary's captured writes go. Null (the default) means the write goes through
    /// the usual switch or this PC's own outbox.
    /// </summary>
    public IChangeSink? MasterSink { get; set; }

    /// <summary>
    /// Whether this PC writes two-way (ADR-092): capture then runs under this PC's own writer
    /// number, exactly like a sync PC.
    /// </summary>
    public bool TwoWay => MasterSink != null || Volatile.Read(ref _capture) == CaptureTwoWay || (Volatile.Read(ref _capture) == CaptureUnknown && Read(TwoWayState.IsOn));

    /// <summary>
    /// Re-read the metadata mode on the next write. New auxiliaries start with sync off and the
    /// main PC can then publish its ordinary sync switch change; waiting until the next process
    /// start would quietly miss the whole first shift.
    /// </summary>
    public void ReloadCaptureMode()
    {
        if (_remote != null) return;

        // _pcSink is not cleared here. The next ShouldCapture rebuilds it if two-way is still on.
        Volatile.Write(ref _capture, CaptureUnknown);
        _mirrorSchema.Forget();
    }

    /// <summary>
    /// Pin capture off for this process, or, with <paramref name="on"/>, let the next write read it
    /// from the sync switch again.
    /// </summary>
    public void SetCaptureChanges(bool on)
    {
        if (_remote == null) Volatile.Write(ref _capture, on ? CaptureUnknown : CaptureOff);
    }

    private bool ShouldCapture(DbSession session, out IChangeSink? sink)
    {
        sink = null;
        // Applier and migration writes are never captured: the applier's rows came off the outbox,
        // and a migration is not shop data.
        if (_uncaptured.Value || _migrating.Value) return false;

        if (MasterSink != null) { sink = MasterSink; return true; }

        int capture = Volatile.Read(ref _capture);
        // The first write after startup or a reload decides the mode inside its own transaction,
        // so the switch is read from the same snapshot it writes to.
        if (capture == CaptureUnknown)
        {
            capture = MirrorState.SwitchIsOn(session) ? CaptureOn : CaptureOff;

            if (capture == CaptureOn && TwoWayState.IsOn(session))
            {
                // Two-way capture needs this PC's writer number. Without one the write fails
                // instead of capturing rows no other PC could attribute.
                long writer = WriterBlocks.Writer(session)
                    ?? throw new InvalidOperationException(
                        "Two-way sync is on but this PC has no writer number: it cannot save anything until it signs in to the shop again.");
                if (PcSeat.RetiredRefusal(session, writer) is { } reason)
                    throw new DomainException("seat.retired", reason);

                // The sink is built before the mode is published, so any thread that sees
                // CaptureTwoWay also finds _pcSink set.
                _pcSink = new PcOutboxSink(writer);
                capture = CaptureTwoWay;
            }

            // Only the first racer publishes. A loser re-reads and uses the winner's value, so two
            // writes never act on different modes.
            Interlocked.CompareExchange(ref _capture, capture, CaptureUnknown);
            capture = Volatile.Read(ref _capture);
        }

        if (capture == CaptureTwoWay)
        {
            sink = _pcSink;
            // If a concurrent reload left _pcSink null, the write goes uncaptured rather than
            // failing.
            return sink != null;
        }
        return capture == CaptureOn;
    }

    /// <summary>Why the shop is frozen for a move, or null when it is not or has not been read yet.</summary>
    public string? FrozenReason => Volatile.Read(ref _frozenKnown) != 1 ? null : Volatile.Read(ref _frozen);

    /// <summary>Read the freeze again on the next write.</summary>
    public void ReloadFreeze() => Volatile.Write(ref _frozenKnown, 0);

    /// <summary>A write that goes through even while the shop is frozen: the unfreeze itself.</summary>
    public T WriteWhileFrozen<T>(Func<DbSession, T> work)
    {
        // The previous value is restored rather than reset to false, so a nested WriteWhileFrozen
        // does not thaw early for the outer one.
        bool outer = _thawed.Value;
        _thawed.Value = true;
        try
        {
            return Write(work);
        }
        finally
        {
            _thawed.Value = outer;
        }
    }

    /// <summary>
    /// Refuse a write while the shop is being moved (ADR-092 §2: the brief freeze). This is the
    /// single shape behind every save, so it covers stock, the close, the mall and the sync
    /// applier alike; <see cref="WriteWhileFrozen{T}"/> lets the unfreeze through.
    /// </summary>
    private void RefuseWhenFrozen(DbSession session)
    {
        // The applier and the unfreeze pass through. A remote workstation never checks here,
        // because the freeze is the main PC's to enforce.
        if (_uncaptured.Value || _thawed.Value || _remote != null) return;

        if (Volatile.Read(ref _frozenKnown) == 0)
        {
            // The reason is stored before _frozenKnown becomes 1, so FrozenReason never shows
            // "known" alongside a stale reason.
            Volatile.Write(ref _frozen, Replication.MoveFreeze.Read(session));
            Volatile.Write(ref _frozenKnown, 1);
        }
        string? reason = Volatile.Read(ref _frozen);
        // A null or empty reason means the shop is not frozen.
        if (!string.IsNullOrEmpty(reason))
            throw new DomainException("shop.moving", reason);
    }

    /// <summary>The sync applier's write: never captured, and never part of another write.</summary>
    internal T WriteUncaptured<T>(Func<DbSession, T> work)
    {
        DbSession? ambient = _ambient.Value;
        // Joining an outer write would put the applier's rows into a captured transaction and send
        // them back out through the outbox.
        if (ambient?.IsWrite == true)
            throw new InvalidOperationException("The sync applier's write cannot join another write.");

        _uncaptured.Value = true;
        try
        {
            return Write(work);
        }
        finally
        {
            // This resets to false, not to an earlier value. That is consistent with the check
            // above, which forbids nesting inside another write.
            _uncaptured.Value = false;
        }
    }

    /// <summary>A schema migration's write: never captured, and never part of another write.</summary>
    public T WriteSchemaMigration<T>(Func<DbSession, T> work)
    {
        DbSession? ambient = _ambient.Value;
        if (ambient?.IsWrite == true)
            throw new InvalidOperationException("A schema migration's write cannot join another write.");

        _migrating.Value = true;
        try
        {
            return Write(work);
        }
        finally
        {
            _migrating.Value = false;
        }
    }

    /// <summary>Open a connection to the local SQLite file; a remote workstation has none.</summary>
    public SqliteConnection Open()
    {
        if (_remote != null)
            throw new MainCounterOnlyException("Opening the database file");

        return _engine!.OpenSqlite();
    }

    internal static void ApplyPragmas(SqliteConnection connection) => SqliteEngine.ApplyPragmas(connection);

    /// <summary>
    /// What the server says about a commit whose connection stopped answering: true if that
    /// transaction committed, false if it did not, and null when this engine cannot say – SQLite has
    /// no prepared transactions, so its writes simply commit or do not – or when even the server is
    /// out of reach.
    /// </summary>
    public bool? CommitOutcomeOf(string xid)
    {
        // Null comes back both when there is no engine (a remote workstation) and when the engine
        // cannot say.
        try { return _engine?.Committed(xid); }
        catch (Exception e) when (e is SqliteException or Npgsql.NpgsqlException or InvalidOperationException)
        {
            return null;   // still unreachable – the caller asks again next time, like any outage
        }
    }
    /// <summary>
    /// The PostgreSQL server went away mid-statement (ADR-088): a torn-off connection, a broken
    /// socket, the server restarting or shutting down, or a connection the server had closed while
    /// it sat idle.
    /// </summary>
    public event EventHandler<Exception>? ServerLost;

    /// <summary>
    /// Called inside a commit attempt's transaction, after its work and before the COMMIT
    /// statement (ADR-086 §1): the outbox send sits here – inside the same transaction.
    /// </summary>
    internal Action<DbSession>? BeforeCommit { get; set; }

    public T Write<T>(Func<DbSession, T> work)
    {
        try
        {
            return WriteCore(work);
        }
        catch (Exception dataAccess) when (dataAccess is SqliteException or Npgsql.NpgsqlException)
        {
            // Lost only raises ServerLost for PostgreSQL connection-loss errors. Every other
            // failure is rethrown unchanged.
            Lost(dataAccess);   // the provider's own type: SqliteException off SQLite, PostgresException (a NpgsqlException) off PostgreSQL
            throw;                   // the command has failed either way; the screen still sees it
        }
    }

    private void Lost(Exception dataAccess)
    {
        if (_engine?.Kind != DbEngineKind.PostgreSql || !DbErrors.IsServerLost(dataAccess)) return;

        // Subscriber failures are swallowed so the original database error is the one the caller
        // sees.
        try { ServerLost?.Invoke(this, dataAccess); }
        catch (Exception e) when (e is not OutOfMemoryException) { }
    }

    /// <summary>
    /// One write, transactional. Nested writes share the outer session, so a screen can call small
    /// repository methods without starting competing transactions that race for SQLite's single
    /// writer and turn into "database is locked".
    /// </summary>
    private T WriteCore<T>(Func<DbSession, T> work)
    {
        DbSession? ambient = _ambient.Value;
        // A nested write joins the outer transaction without taking the gate, which is not
        // reentrant: calling Wait again would deadlock.
        if (ambient?.IsWrite == true)
            return work(ambient);
        // A read session on a remote workstation is passed along so RemoteWrite can put it back
        // afterwards.
        if (_remote != null) return RemoteWrite(work, ambient);

        _gate.Wait();
        try
        {
            using EngineWrite connection = _engine!.BeginWrite();   // one commit = one commit point (SQLite: one transaction)

            var session    = new DbSession(this, connection.Backend, isWrite: true);
            _ambient.Value = session;

            RowCapture? mirror = null;   // inside the transaction: a rollback takes its rows away with the change
            try
            {
                // The freeze is checked inside the transaction and the gate, so no write starts
                // between reading the freeze and committing.
                RefuseWhenFrozen(session);

                if (ShouldCapture(session, out IChangeSink? sink))
                    mirror = RowCapture.TryStart(session, _mirrorSchema, sink!);

                T result = work(session);
                // Finish runs after the work and before DetectResets, so the capture holds exactly
                // the command's own row changes.
                mirror?.Finish(session, _mirrorSchema);

                // A restored or rebuilt file can come back with its counters behind the data
                // already in it, so the next row written would take a key that is still there.
                DetectResets(session);

                // Subscribers hear only of a write that really changed something and was not
                // aborted beneath us.
                bool captured = Committed != null
                                  && session.Backend is not Postgres.PgBackend { Aborted: true }
                                  && (mirror is { Captured: > 0 } || connection.Changed());
                // Read once, so a handler swapped mid-commit cannot be half-applied.
                Action<DbSession>? beforeCommit = BeforeCommit;   // the outbox send – inside the transaction (ADR-086 §1)
                if (beforeCommit != null)
                {
                    // Called before BeforeCommit, likely so the outbox send's own rows are not
                    // counted as this command's change. Its return value is discarded here.
                    connection.Changed();
                    beforeCommit(session);
                }
                connection.Commit();                      // the one commit point (ADR-086 §1)
                // Raised only after Commit returns, so subscribers never hear of a write that was
                // rolled back.
                if (captured) RaiseCommitted(session);    // only once this was really true and really applied
                // After-commit actions run only after a successful commit and never on rollback,
                // since a throw above skips them.
                session.RunAfterCommit();
                return result;
            }
            catch
            {
                // Also covers a throw from Commit or BeforeCommit. On SQLite the capture rows go
                // with the rollback because they sit in the same transaction.
                connection.Rollback();          // a failed edit must not leave half of itself behind
                throw;
            }
            finally
            {
                mirror?.Dispose();
                // Restoring the earlier value keeps an outer read session intact after a write
                // started beneath it.
                _ambient.Value = ambient;
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// A remote workstation's write: one transaction on the main PC's own database. Another
    /// thread's write through this database waits for the gate above, exactly as two local sessions
    /// wait for SQLite's single writer.
    /// </summary>
    private T RemoteWrite<T>(Func<DbSession, T> work, DbSession? ambient)
    {
        _gate.Wait();
        try
        {
            using Remote.IRemoteWrite write = _remote!.BeginWrite();
            var session    = new DbSession(this, new RemoteBackend(write, _remote.Engine, _remote.BindsLikeSqlite), isWrite: true);
            _ambient.Value = session;
            try
            {
                T result;
                // Only failures in the work roll back here. A failed Commit propagates and leaves
                // rollback to the remote write's disposal.
                try { result = work(session); }
                catch
                {
                    try { write.Rollback(); }
                    catch (Exception pcOnly) when (pcOnly is Remote.MainCounterUnavailableException or Remote.MainCounterRefusedException or IOException)
                    {                              // it was already going to error; say so once, not twice
                    }
                    throw;
                }
                // The outbox rows this session appended travel with the commit, so the main PC
                // applies both together.
                write.Commit(session.AppendedOutbox);
                session.RunAfterCommit();
                return result;
            }
            finally
            {
                _ambient.Value = ambient;
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Look for rows whose keys the counters would hand out again, inside a savepoint. A file that
    /// cannot open the savepoint (<see cref="SqliteException"/>) is safe to skip. Anything that goes
    /// wrong while looking is rolled back to the savepoint and otherwise ignored: this work must
    /// never cost the command its write.
    /// </summary>
    private static void DetectResets(DbSession session)
    {
        try
        {
            // The savepoint keeps the reset probe's own changes separate from the command's, so
            // the command's write survives a failed probe.
            session.Execute("SAVEPOINT v2_identity");
        }
        catch (SqliteException)
        {
            return;   // nothing to detect, nothing to release
        }
        try
        {
            RowIdentity.DetectResets(session);
            session.Execute("RELEASE v2_identity");
        }
        catch (Exception failure) when (failure is not OutOfMemoryException)
        {
            // The rollback goes to the savepoint, not the transaction, so the command's own
            // changes stay. RELEASE then closes the savepoint.
            session.Execute("ROLLBACK TO v2_identity");   // a half-detected reset is not recorded at all
            session.Execute("RELEASE v2_identity");
        }
    }

    /// <summary>
    /// Hand <see cref="Committed"/> a copy of the session's changed set. Copy so a subscriber keeping
    /// the reference sees exactly what this write changed, not whatever a later write happens to do
    /// to the session object. Any subscriber's failure is swallowed: the save has already committed,
    /// and what it returns must stand – the same rule as <see cref="ServerLost"/>.
    /// </summary>
    private void RaiseCommitted(DbSession session)
    {
        try
        {
            Committed?.Invoke(this, new DatabaseCommitEventArgs(session.CommitOrigin,
                session.ChangedTables is { } t ? [.. t] : null));
        }
        catch (Exception failure) when (failure is not OutOfMemoryException)
        {
            // see above: this must not cost the command its exit status
        }
    }

    /// <summary>Void-returning overload for paths that do not read anything back.</summary>
    public void Write(Action<DbSession> work) => Write(session =>
    {
        work(session);
        // The true is a placeholder return so the generic path can be reused.
        return true;
    });

    public T Read<T>(Func<DbSession, T> work)
    {
        try
        {
            return ReadCore(work);
        }
        catch (Exception dataAccess) when (dataAccess is SqliteException or Npgsql.NpgsqlException)
        {
            Lost(dataAccess);   // the provider's own type: SqliteException off SQLite, PostgresException (a NpgsqlException) off PostgreSQL
            throw;                   // the command has failed either way; the screen still sees it
        }
    }

    private T ReadCore<T>(Func<DbSession, T> work)
    {
        DbSession? ambient = _ambient.Value;
        // Any ambient session, read or write, is joined, so a read inside a write sees that
        // write's uncommitted rows.
        if (ambient != null)
            return work(ambient);

        if (_remote != null)
        {
            var session = new DbSession(this, new RemoteBackend(_remote.Reads, _remote.Engine, _remote.BindsLikeSqlite), isWrite: false);
            _ambient.Value = session;
            try { return work(session); }
            finally { _ambient.Value = null; }
        }

        using var connection = _engine!.OpenRead();
        var plain = new DbSession(this, connection.Backend, isWrite: false);
        _ambient.Value = plain;
        try { return work(plain); }
        finally { _ambient.Value = null; }
    }

    /// <summary>Run a write off the calling thread but through the same single-write gate.</summary>
    public Task<T> WriteAsync<T>(Func<DbSession, T> work)
    {
        DbSession? ambient = _ambient.Value;
        // Nested work runs synchronously on the current flow. Task.Run would lose the ambient
        // session and then wait on the gate the outer write already holds, which deadlocks.
        if (ambient?.IsWrite == true)
            return Task.FromResult(Write(work));                // nested inside the outer unit of work

        return Task.Run(() => Write(work));
    }

    /// <summary>Run a read off the calling thread.</summary>
    public Task<T> ReadAsync<T>(Func<DbSession, T> work)
    {
        if (_ambient.Value != null)
            return Task.FromResult(Read(work));

        return Task.Run(() => Read(work));
    }

    /// <summary>
    /// Work on the database file itself – backup, restore, data reset – with no write running and
    /// no connection held open. Everything read from the file is read again afterwards.
    /// </summary>
    public T Exclusive<T>(Func<T> work)
    {
        if (_remote != null)
            throw new MainCounterOnlyException("Backup, restore and data reset");
        // An ambient session may be a write holding the gate, and a held connection would keep the
        // file open.
        if (_ambient.Value != null)
            throw new InvalidOperationException("Exclusive file work cannot run inside a database session.");

        _gate.Wait();
        try
        {
            // Pooled connections keep the file open, so they are closed before the file is copied
            // or replaced.
            ReleaseFileHandles();
            return work();
        }
        finally
        {
            // The cached mode, freeze, mirror schema and engine state are all dropped even if the
            // work threw, since the file underneath may now be different.
            Volatile.Write(ref _capture, CaptureUnknown);
            Volatile.Write(ref _frozenKnown, 0);
            _mirrorSchema.Forget();
            _engine!.Forget();
            _gate.Release();
        }
    }

    /// <summary>Close the pooled connections that keep the file open.</summary>
    public void ReleaseFileHandles() => _engine?.ReleaseConnections();
}
