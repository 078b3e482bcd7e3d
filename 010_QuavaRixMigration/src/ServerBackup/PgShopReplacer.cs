using System.Globalization;
using System.Linq;
using QuavaRix.Backup;
using QuavaRix.Core;
using QuavaRix.Data;
using QuavaRix.Data.Mirror;
using QuavaRix.Migration.Move;
using Microsoft.Data.Sqlite;
using Npgsql;

namespace QuavaRix.Migration.ServerBackup;

/// <summary>
/// Putting a backup back into the shop's own database, when the shop's database is on
/// the local server. The data is moved into a database made for this purpose and
/// checked, and only when that went clean does the shop's name point at it. The old
/// database is kept aside under a dated name, not deleted.
/// </summary>
public sealed class PgShopReplacer
{
    public PgShopReplacer(AgroDatabase live, IClock clock, string appVersion)
    {
        _live = live;
        _clock = clock;
        _appVersion = appVersion;
    }
    private readonly AgroDatabase _live;
    private readonly IClock _clock;
    private readonly string _appVersion;

    /// <summary>The name the shop's database currently has.</summary>
    public PostgreSqlTarget Live =>
        _live.Target as PostgreSqlTarget
        ?? throw new InvalidOperationException("The shop's database is not on PostgreSQL.");
    public string LiveName => PgDatabases.NameOf(Live);

    /// <summary>
    /// The name a new or set-aside database is given: a dated one by default, or the
    /// one <see cref="NameFor"/> supplies.
    /// </summary>
    private string Name(string kind)
        => NameFor?.Invoke(kind) ?? LiveName + "_" + kind + "_" + _clock.LocalNow.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);

    /// <summary>The names the new and set-aside databases are given; see <see cref="Name"/>.</summary>
    public Func<string, string>? NameFor { get; init; }

    /// <summary>
    /// How many databases of a kind set aside by earlier swaps are kept beside the
    /// shop's in use; older ones are dropped.
    /// </summary>
    public int KeepAside { get; init; } = 2;

    /// <summary>Creates the database a restore is built in.</summary>
    public PostgreSqlTarget NewDatabase()
    {
        var name = Name("restore");
        PgDatabases.Create(Live, name);
        return PgDatabases.Retarget(Live, name);
    }

    /// <summary>
    /// Lets the database a restore built go.
    /// </summary>
    public void Discard(PostgreSqlTarget built)
    {
        // Pooled connections to the built database would keep it in use and make the drop fail, so
        // the pools are cleared first.
        NpgsqlConnection.ClearAllPools();
        // Dropping is best effort: a database that cannot be dropped is left behind rather than
        // masking the error that led here.
        try { PgDatabases.Drop(Live, PgDatabases.NameOf(built)); }
        catch (NpgsqlException) { }
    }

    /// <summary>
    /// Puts the backup's data into a built database, the way
    /// <see cref="MoveSqlite"/> puts a file's there.
    /// </summary>
    /// <remarks>
    /// <c>pg_restore</c> is told what to put in through <c>--list</c>/<c>--use-list</c>,
    /// and that list is edited rather than taken as written: the entry creating the
    /// <c>public</c> schema is left out, since the new database already has it.
    /// </remarks>
    public void RestoreDump(
        PgTools tools,
        string dump,
        PgBackupManifest manifest,
        PostgreSqlTarget built)
    {
        var (user, password) = PgBackupService.Credentials(built);
        var target = PgDatabases.NameOf(built);
        // The shop's triggers call into the sqlite_compat library, which a dump of the shop's schema
        // does not hold; the new database's first open installs it, as a move's first open does.
        var compat = new AgroDatabase(built, _clock);
        compat.Read(_ => 0);
        compat.ReleaseFileHandles();

        // The list file is named after the dump with a fresh GUID, so two restores of the same
        // dump never share or overwrite one list.
        var list = dump + $".{Guid.NewGuid():N}.list";
        try
        {
            var (listExit, contents) = PgTools.Run(tools.PgRestore, new[] { "--list", dump }, null, TimeSpan.FromMinutes(5));
            if (listExit != 0)
                throw new RestoreRefusedException("the backup cannot be read (" + contents.Trim() + ")");

            // The entry is matched with a space on each side so a schema whose name only starts
            // with the same letters is not taken for it.
            var schemaEntry = " SCHEMA - " + manifest.Schema + " ";
            // Only the entry creating "public" is dropped; any other schema is left in the list,
            // because a fresh database does not already have it.
            File.WriteAllLines(list, contents.Split('\n')
                .Select(l => l.TrimEnd('\r'))
                .Where(l => manifest.Schema != "public" || !l.Contains(schemaEntry, StringComparison.Ordinal)));

            // The user from the connection string is swapped for the one the credentials name, so
            // pg_restore signs in as the same user the password belongs to.
            var arguments = PgTools.ConnectionArguments(built.ConnectionString)
                .Select(a => a.StartsWith("--username=", StringComparison.Ordinal) ? "--username=" + user : a)
                .Concat(["--dbname=" + target, "--no-owner", "--no-privileges", "--single-transaction",
                         "--exit-on-error", "--use-list=" + list, dump]);
            var (exit, output) = PgTools.Run(tools.PgRestore, arguments, password, TimeSpan.FromMinutes(60));
            if (exit != 0)
                throw new RestoreRefusedException("pg_restore stopped (" + output.Trim() + ")");
        }
        finally
        {
            // The list is removed whether the restore worked or not; a failure to delete it must
            // not hide the restore's own exception.
            try { File.Delete(list); } catch (IOException) { }
        }

        // The restored tables must match the digests the backup recorded; a table missing, changed
        // or extra refuses the restore.
        var stored = Compare(manifest.Tables, Digests(built));
        if (stored.Count > 0)
            throw new RestoreRefusedException("the restored data does not match the backup (" + string.Join("; ", stored.Take(3)) + ")");
    }

    /// <summary>
    /// Moves a prepared SQLite file's data into a built database, the way a move does,
    /// and checks that it arrived unchanged.
    /// </summary>
    public void MoveSqlite(string prepared, PostgreSqlTarget built, string kind)
    {
        // The live database's open SQLite connections become idle, and idle ones bar
        // the database from being moved.
        SqliteConnection.ClearAllPools();
        var moved = new PostgresMove(prepared, built)
        {
            Origin = new Dictionary<string, string>
            {
                ["kind"] = kind, ["app_version"] = _appVersion, ["started_at"] = LegacyDates.ToIso(_clock.LocalNow),
            },
        }.Run();
        var verdict = MoveVerifier.Verify(prepared, built, moved.Fingerprint, null);
        if (!verdict.Ok)
            throw new RestoreRefusedException("the data moved to the new database does not match (" + string.Join("; ", verdict.Differences.Take(3)) + ")");
    }

    /// <summary>
    /// Records in the built database what a finished move would have written in it, and
    /// checks that it is a database this build can open.
    /// </summary>
    public void Finish(PostgreSqlTarget built)
    {
        Dictionary<string, string> origin;
        // When the live database cannot be read, no origin keys are carried over and the built
        // database keeps its own.
        try { origin = MoveStore.ReadState(Live); }
        catch (NpgsqlException) { origin = new Dictionary<string, string>(); }

        // Written on its own unpooled connection, in one transaction.
        var state = new NpgsqlConnectionStringBuilder(built.ConnectionString) { Pooling = false };
        using (var connection = new NpgsqlConnection(state.ToString()))
        {
            connection.Open();
            var check = MoveStore.ReadState(connection, built.Schema);
            // A database that was never the target of a move has no state rows, which is how a
            // foreign dump is told apart.
            if (check.Count == 0)
                throw new RestoreRefusedException("the restored data is not an QuavaRix database moved to PostgreSQL (it has no record of its move)");
            using var tx = connection.BeginTransaction();
            foreach (var key in new[] { "legacy_path", "legacy_sha256" })
            {
                var value = origin.GetValueOrDefault(key);
                if (!string.IsNullOrEmpty(value))
                    MoveStore.SetState(connection, built.Schema, key, value, tx);
            }
            // An existing "finished" mark is kept; only a database without one gets the current
            // UTC time.
            if (!check.ContainsKey("finished"))
                MoveStore.SetState(connection, built.Schema, "finished",
                    DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture), tx);
            tx.Commit();
        }

        var database = new AgroDatabase(built, _clock);
        database.SetCaptureChanges(false);
        try
        {
            // Refuse a backup from a later build than this, which nothing here knows
            // how to read.
            database.Read(session => V2Schema.RecordedCompat(session));
            // A recorded compatibility level above 4 is from a later build and is refused before
            // any table is checked.
            if (database.Read(V2Schema.RecordedCompat) > 4)
                throw new RestoreRefusedException("this backup was saved by a newer edition of QuavaRix than this one understands");
            foreach (var table in RestoreService.RequiredTables)
                if (!database.Read(session => session.TableExists(table)))
                    throw new RestoreRefusedException("not an QuavaRix backup \u2014 missing tables: " + table);
        }
        finally { database.ReleaseFileHandles(); }
    }

    /// <summary>Keeps this shop's own identity, as a SQLite restore does.</summary>
    public void KeepIdentity(PostgreSqlTarget built, RestoreIdentity? identity, IReadOnlyDictionary<string, long>? liveMarks = null)
    {
        var database = new AgroDatabase(built, _clock);
        database.SetCaptureChanges(false);
        try
        {
            database.Write(session =>
            {
                if (!session.TableExists("v2_device"))
                    return;
                // Offline-first: every shop has its own device and its own place in
                // the sync, so the backup's device goes rather than the shop's.
                var live = session.Scalar("SELECT install_id FROM v2_device ORDER BY created_at LIMIT 1") as string;
                // The device rows are replaced only when the backup's device differs from the
                // shop's; with no live identity the backup's device stays.
                if (identity is not null && live != identity.InstallId)
                {
                    session.Execute("DELETE FROM v2_device");
                    session.Execute(
                        "INSERT INTO v2_device (install_id, machine_id, created_at, app_version) " +
                        "VALUES (@id, @machine, @created, @version)",
                        new { id = identity.InstallId, machine = identity.MachineId, created = identity.CreatedAt, version = identity.AppVersion });
                    // Sync keys belong to the device they were made on, so they go with the
                    // backup's device.
                    if (session.TableExists("v2_sync_state"))
                        session.Execute("DELETE FROM v2_sync_state WHERE key LIKE 'sync.%'");
                }
                if (session.TableExists("v2_sync_state"))
                {
                    session.Execute(
                        "DELETE FROM v2_sync_state WHERE key = @key",
                        new { key = "sync.local_enabled" });
                    // The local mirror belongs to this database, not to the backup.
                    MirrorState.RequireSnapshot(session, "restored");
                }
                // The marks the data travelled with describe other databases; the
                // shop's own are carried over.
                RowIdentity.CarryMarksOver(session, liveMarks);
            });
        }
        finally { database.ReleaseFileHandles(); }
    }

    /// <summary>The marks the shop's own database travels under; see <see cref="KeepIdentity"/>.</summary>
    public IReadOnlyDictionary<string, long> LiveMarks()
    {
        // With no readable live database the marks are empty, and nothing is carried over.
        try { return _live.Read(RowIdentity.Marks); }
        catch (Exception ex) when (ex is NpgsqlException or InvalidOperationException) { return new Dictionary<string, long>(StringComparer.Ordinal); }
    }

    /// <summary>The shop's own identity, read now in case putting the file in will wipe it.</summary>
    public RestoreIdentity? LiveIdentity()
    {
        try
        {
            return _live.Read(session =>
            {
                if (!session.TableExists("v2_device"))
                    return null;
                var row = session.QuerySingleOrDefault("SELECT install_id, machine_id, created_at, app_version FROM v2_device ORDER BY created_at LIMIT 1");
                return row is null ? null : new RestoreIdentity(
                    row.TextOrEmpty("install_id"), row.Text("machine_id"), row.TextOrEmpty("created_at"), row.Text("app_version"));
            });
        }
        catch (Exception ex) when (ex is NpgsqlException or InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>
    /// Makes the built database the one the names point at, moving the old one out of
    /// the way first — and puts it back if the database in place is not the one that
    /// was checked.
    /// </summary>
    public string SwapIn(PostgreSqlTarget built, string asideKind)
    {
        // Digests are taken before the swap so the database that lands under the shop's name can
        // be checked against exactly what was verified.
        var expect = Digests(built);
        var builtName = PgDatabases.NameOf(built);
        var aside = Name(asideKind);

        // The swap runs while the live database is held exclusively and with no pooled
        // connections, since PostgreSQL will not rename a database anyone is connected to.
        _live.Exclusive(() =>
        {
            _live.ReleaseFileHandles();
            NpgsqlConnection.ClearAllPools();
            PgDatabases.Swap(Live, LiveName, builtName, aside, 5);
            return true;
        });

        // The database now under the shop's name must be the one that was checked.
        var after = Compare(expect, Digests(Live));
        if (after.Count > 0)
        {
            // The swap back renames the set-aside database to the shop's name again, and the
            // checked one back to its built name.
            _live.Exclusive(() =>
            {
                _live.ReleaseFileHandles();
                PgDatabases.Swap(Live, LiveName, aside, builtName, 5);
                return true;
            });
            throw new RestoreRefusedException("the database in place does not match the checked one (" + string.Join("; ", after.Take(3)) + ")");
        }
        // Older set-aside databases are pruned only once the swap has been checked, so a refused
        // swap never loses one.
        Prune(asideKind);
        return aside;
    }

    /// <summary>
    /// Keeps no more of a kind of database this restore put aside than
    /// <see cref="KeepAside"/>, when the names are the default dated ones.
    /// </summary>
    private void Prune(string asideKind)
    {
        // Names from NameFor follow no known pattern, so nothing can be picked out as stale and
        // nothing is dropped.
        if (NameFor is not null) return;
        try
        {
            var kept = PgDatabases.Named(Live, LiveName + "_" + asideKind + "_");
            // With KeepAside 2 and five matches, the first three are dropped; this relies on Named
            // returning oldest first, which the dated names sort into.
            foreach (var stale in kept.Take(Math.Max(0, kept.Count - KeepAside)))
                PgDatabases.Drop(Live, stale);
        }
        catch (NpgsqlException) { }
    }

    /// <summary>The digests a build's tables are checked as — see <see cref="Compare"/>.</summary>
    public static IReadOnlyList<TableDigest.Result> Digests(PostgreSqlTarget target)
    {
        var builder = new NpgsqlConnectionStringBuilder(target.ConnectionString) { Pooling = false };
        using var connection = new NpgsqlConnection(builder.ToString());
        connection.Open();
        // Repeatable read gives every table one snapshot, so rows written while the digest runs
        // cannot make tables disagree with each other.
        using var snapshot = connection.BeginTransaction(System.Data.IsolationLevel.RepeatableRead);
        var digests = PgSnapshotDigest.ComputeAll(connection, snapshot, target.Schema);
        snapshot.Commit();
        return digests;
    }

    /// <summary>
    /// What two sets of per-table digests do not agree on: a table that is missing,
    /// one whose rows or values differ, and one that is not in the expected set.
    /// </summary>
    public static IReadOnlyList<string> Compare(
        IReadOnlyList<TableDigest.Result> expected,
        IReadOnlyList<TableDigest.Result> actual)
    {
        var present = actual.ToDictionary(t => t.Table, StringComparer.Ordinal);
        var problems = new List<string>();
        foreach (var want in expected)
        {
            // Each expected table is removed from the actual set, so what is left afterwards is
            // exactly the tables the backup did not have.
            if (!present.Remove(want.Table, out var got))
                problems.Add(want.Table + ": missing");
            else if (got.Rows != want.Rows || got.Sha256 != want.Sha256)
                problems.Add(want.Table + ": " + got.Rows + " rows, expected " + want.Rows
                    + (got.Rows == want.Rows ? " (values differ)" : string.Empty));
        }
        // The extra tables are listed in ordinal order so the message is the same on every run.
        problems.AddRange(present.Keys.Order(StringComparer.Ordinal).Select(t => t + ": not in the backup"));
        return problems;
    }
}
