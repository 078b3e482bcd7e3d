/*
 * Records which rows of mirrored tables change on a SQLite connection and turns them into
 * serialized upsert and delete images. Start first snapshots the rowid-to-key map of each
 * non-identity table that has key columns. It then installs an update hook whose callback notes
 * each (table, rowid) once, keeping the order of first touches and whether the first touch was an
 * insert. Collect removes the hook and returns those touches with the schema version. Images
 * re-reads each touched row by rowid inside the session transaction and compares its key with the
 * snapshot to choose a delete, an upsert, or both; identity tables are handed to Identity instead.
 */
using System.Data.Common;
using System.Linq;
using Microsoft.Data.Sqlite;
using SQLitePCL;

namespace QuavaRix.Data.Mirror;

/// <summary>
/// The SQLite engine. The <c>sqlite3_update_hook</c> callback only records
/// <c>(table, rowid, is-insert)</c>; the row images are then read through the ordinary connection.
/// </summary>
internal sealed class SqliteRowCapture : RowCapture
{
    /// <summary>
    /// Shared by every capture and changed only through Interlocked, matching the Interlocked.Read
    /// in StrayCallbacks.
    /// </summary>
    private static long _strayCallbacks;

    /// <summary>
    /// Native connection handle that Start attaches the hook to and Stop detaches it from.
    /// </summary>
    private readonly sqlite3 _handle;
    /// <summary>
    /// Table name (case-insensitive) to a map of rowid to key text, as the rows stood when Start
    /// ran.
    /// </summary>
    private readonly Dictionary<string, Dictionary<long, string>> _keysBefore;
    /// <summary>
    /// True from hook installation until Stop; while false, Record counts callbacks as stray and
    /// drops them.
    /// </summary>
    private bool _hooked;

    // key = (table, rowid) across the drain; value = the first touch of that row was an insert.
    private readonly Dictionary<(string, long), bool> _touched = [];
    /// <summary>
    /// Keeps the first-touch order of keys, so Collect does not rely on dictionary enumeration
    /// order.
    /// </summary>
    private readonly List<(string, long)> _order = [];

    private SqliteRowCapture(sqlite3 handle, IReadOnlyDictionary<string, MirrorTable> tables, MirrorSchema schema,
        Dictionary<string, Dictionary<long, string>> keysBefore)
        : base(tables, schema)
    {
        _handle = handle;
        _keysBefore = keysBefore;
    }

    /// <summary>Callbacks after <see cref="Stop"/>.</summary>
    internal static long StrayCallbacks => Interlocked.Read(ref _strayCallbacks);

    internal static SqliteRowCapture Start(DbSession session, MirrorSchema schema)
    {
        var tables = schema.Current(session);
        // Keys are snapshotted before the hook goes in, so the map reflects rows as they were
        // before any recorded change.
        var capture = new SqliteRowCapture(session.Connection.Handle, tables, schema, KeysBefore(session, tables));
        // The capture itself is the user data, so the static callback can route each change back
        // to this instance.
        raw.sqlite3_update_hook(capture._handle, Callback, capture);
        capture._hooked = true;
        return capture;
    }

    // The hook reports rowid only; the key a touched row has now and had before this drain may differ.
    // A row that still reports its old key is an update; a row that reports a new one is a move,
    // which is a delete of the old plus an upsert of the new.
    private static Dictionary<string, Dictionary<long, string>> KeysBefore(DbSession session,
        IReadOnlyDictionary<string, MirrorTable> tables)
    {
        var keysBefore = new Dictionary<string, Dictionary<long, string>>(StringComparer.OrdinalIgnoreCase);
        // Identity tables are handled by Identity, and keyless tables use the rowid as their key,
        // so neither needs a snapshot.
        foreach (var table in tables.Values.Where(t => !t.HasIdentity && t.KeyColumns.Count > 0))
        {
            var map = new Dictionary<long, string>();
            using (var command = session.Connection.CreateCommand())
            {
                // Runs in the session transaction so rows it has already written are seen.
                command.Transaction = session.Transaction;
                command.CommandText = $"SELECT rowid AS \"__mirror_rowid\", " +
                                      $"{string.Join(", ", table.KeyColumns.Select(TableDigest.Quote))} FROM {TableDigest.Quote(table.Name)}";
                using var reader = command.ExecuteReader();
                while (reader.Read())
                {
                    var rowId = reader.GetInt64(0);
                    map[rowId] = MirrorRows.KeyOf(table, reader, rowId);
                }
            }

            keysBefore[table.Name] = map;
        }

        return keysBefore;
    }

    private static void OnUpdate(object? userData, int type, utf8z database, utf8z table, long rowId)
    {
        if (userData is SqliteRowCapture capture)
        {
            capture.Record(type, database, table, rowId);
        }
    }

    private void Record(int type, utf8z database, utf8z table, long rowId)
    {
        try
        {
            if (!_hooked)
            {
                // A callback that arrived after the hook was removed.
                Interlocked.Increment(ref _strayCallbacks);
                return;
            }

            var name = table.utf8_to_string();
            // Only the main schema counts; changes reported for temp or attached databases are
            // ignored.
            if (!MirrorRows.IsMirrored(name) || database.utf8_to_string() != "main")
            {
                return;
            }

            var key = (name, rowId);
            // TryAdd keeps the first touch's kind: an insert then an update of rowid 5 stays true;
            // an update then a delete stays false.
            if (_touched.TryAdd(key, type == raw.SQLITE_INSERT))
            {
                _order.Add(key);
            }
        }
        catch (Exception exception)
        {
            // Never propagate into native code.
            Failure ??= exception.Message;
        }
    }

    protected override (IReadOnlyList<Touched> Touched, string? Version) Collect(DbSession session)
    {
        // Removing the hook first stops callbacks from adding to _touched or _order while they are
        // projected.
        Stop();
        var touched = _order.Select(k => new Touched(k.Item1, k.Item2, null, _touched[k])).ToList();

        return (touched, MirrorSchema.VersionOf(session));
    }

    protected override List<byte[]> Images(DbSession session, MirrorSchema schema,
        IReadOnlyList<Touched> touched)
    {
        var tables = Tables;
        var images = new List<byte[]>(touched.Count);
        // Read once and shared by every identity touch in this call.
        var ranges = IdentityRanges.Read(session);
        // One command per table, reused for each touch of it and disposed in finally.
        var readers = new Dictionary<string, SqliteCommand>(StringComparer.OrdinalIgnoreCase);
        try
        {
            foreach (var touch in touched)
            {
                var name = touch.Table;
                var rowId = touch.RowId;
                if (!tables.TryGetValue(name, out var table))
                {
                    // The table may have come into scope after the capture started; reload the schema.
                    tables = schema.Current(session, reload: true);
                    if (!tables.TryGetValue(name, out table))
                    {
                        throw new InvalidOperationException($"Table '{name}' changed rows but is not in the schema.");
                    }
                }

                if (!readers.TryGetValue(name, out var command))
                {
                    command = session.Connection.CreateCommand();
                    command.Transaction = session.Transaction;
                    command.CommandText = $"SELECT * FROM {TableDigest.Quote(table.Name)} WHERE rowid = $rowid";
                    command.Parameters.Add("$rowid", SqliteType.Integer);
                    readers[name] = command;
                }

                command.Parameters[0].Value = rowId;
                using var reader = command.ExecuteReader();
                // False when the row was deleted after it was touched.
                var exists = reader.Read();

                if (table.HasIdentity)
                {
                    Identity(images, session, table, ranges, touch, exists ? new ReaderRow(reader) : null);
                    continue;
                }

                string? before = null;
                _keysBefore.TryGetValue(table.Name, out var keyMap);
                keyMap?.TryGetValue(rowId, out before);

                if (exists)
                {
                    var key = MirrorRows.KeyOf(table, reader, rowId);
                    // Example: rowid 7 had key A at Start and now has B, giving delete A then
                    // upsert B; if before is null because the row was inserted later, only the
                    // upsert is written.
                    if (before != null && before != key)
                    {
                        images.Add(MirrorRows.Serialize(w => MirrorRows.WriteDelete(w, table, null, null, before)));
                    }

                    images.Add(MirrorRows.Serialize(w => MirrorRows.WriteUpsert(w, table, null, null, key, reader)));
                    continue;
                }

                // A row inserted and then removed in the same drain leaves nothing to write.
                if (!touch.InsertedHere)
                {
                    // Keyless tables key by rowid; keyed tables need the snapshot key, or the
                    // deletion cannot be named.
                    var key = table.KeyColumns.Count == 0
                        ? MirrorRows.KeyText(rowId)
                        : before ?? throw new InvalidOperationException(
                            $"A deleted row of '{table.Name}' (rowid {rowId}) had no known key.");
                    images.Add(MirrorRows.Serialize(w => MirrorRows.WriteDelete(w, table, null, null, key)));
                }
            }
        }
        finally
        {
            foreach (var command in readers.Values)
            {
                command.Dispose();
            }
        }

        return images;
    }

    /// <summary>
    /// Calling it again does nothing, and passing null to the hook removes it.
    /// </summary>
    public override void Stop()
    {
        if (_hooked)
        {
            _hooked = false;
            raw.sqlite3_update_hook(_handle, (delegate_update?)null, null);
        }
    }

    /// <summary>
    /// Held in a static field so the delegate given to native code stays reachable while the hook
    /// may fire.
    /// </summary>
    private static readonly delegate_update Callback = OnUpdate;

    /// <summary>
    /// Exposes the current reader row as an IMirrorRow by forwarding each call to the reader.
    /// </summary>
    private sealed class ReaderRow(SqliteDataReader reader) : IMirrorRow
    {
        public int FieldCount => reader.FieldCount;
        public string GetName(int ordinal) => reader.GetName(ordinal);
        public object GetValue(int ordinal) => reader.GetValue(ordinal);

        public int GetOrdinal(string name) => reader.GetOrdinal(name);
    }
}
