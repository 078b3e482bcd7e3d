/*
 * Decides which SQLite or PostgreSQL tables are mirrored, works out how each table's rows are
 * keyed, and writes row changes as JSON objects holding the table name, id, uuid, key, op and a
 * data object. MirrorRows.Tables reads the schema, and WriteUpsert and WriteDelete both start
 * through WriteHead on a Utf8JsonWriter that Serialize creates over a growable buffer. Row values
 * come through IMirrorRow, backed either by a live SqliteDataReader or by parallel name and value
 * lists. MirrorSchema caches the table map per schema version and rebuilds it when the version
 * changes, installing PostgreSQL capture first when a captured table lacks it. MirrorState keeps
 * the one-way switch and the snapshot-required reason in v2_sync_state.
 */
using System.Buffers;
using System.Globalization;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using QuavaRix.Core;
using QuavaRix.Data.Engines;
using QuavaRix.Data.Postgres;
using Microsoft.Data.Sqlite;

namespace QuavaRix.Data.Mirror;

public static partial class MirrorRows
{
    public const int Format = 1;

    public const int MaxPartBytes = 409600;

    /// <summary>
    /// All checks ignore case. Tables prefixed sqlite_ and android_metadata are always left out,
    /// and a v2_ table passes only when it is listed in MirroredV2Tables, so "V2_Urdu_Names" passes
    /// and "v2_sync_state" does not.
    /// </summary>
    public static bool IsMirrored(string table) =>
        !table.StartsWith("sqlite_", StringComparison.OrdinalIgnoreCase)
        && !string.Equals(table, "android_metadata", StringComparison.OrdinalIgnoreCase)
        && (!table.StartsWith("v2_", StringComparison.OrdinalIgnoreCase)
            || MirroredV2Tables.Contains(table));

    public static IReadOnlyDictionary<string, MirrorTable> Tables(DbSession session)
    {
        ArgumentNullException.ThrowIfNull(session);
        // The PostgreSQL branch needs both the engine kind and a PgBackend; any other session
        // falls back to reading SQLite schema over its connection and transaction.
        return session.Engine == DbEngineKind.PostgreSql && session.Backend is PgBackend pg
            ? PgCapture.Tables(pg) : Tables(session.Connection, session.Transaction);
    }

    public static IReadOnlyDictionary<string, MirrorTable> Tables(SqliteConnection connection, SqliteTransaction? transaction)
    {
        // Sorted and case-insensitive, so tables come out in name order and lookups ignore case.
        var tables = new SortedDictionary<string, MirrorTable>(StringComparer.OrdinalIgnoreCase);
        foreach (var name in SchemaInfo.Tables(connection, transaction).Where(IsMirrored)) {
            // A PrimaryKeyIndex of 0 means the column is not part of the key; ordering by it keeps
            // composite keys in declared order.
            var primaryKeys = SchemaInfo.Columns(connection, name, transaction)
                .Where(c => c.PrimaryKeyIndex > 0)
                .OrderBy(c => c.PrimaryKeyIndex)
                .ToList();
            // Only a single key column declared exactly INTEGER (trimmed, any case) counts as a
            // rowid alias. For example "id INTEGER PRIMARY KEY" gives (name, "id", []), while a
            // key (a, b) or a lone "INT" key gives (name, null, [key names]). A table with no
            // declared key gets null and an empty list.
            tables[name] = primaryKeys is { Count: 1 } one
                   && one[0].DeclaredType.Trim().Equals("INTEGER", StringComparison.OrdinalIgnoreCase)
                ? new MirrorTable(name, one[0].Name, Array.Empty<string>())
                : new MirrorTable(name, null, primaryKeys.Select(k => k.Name).ToList());
        }

        return tables;
    }

    internal static string KeyOf(MirrorTable table, SqliteDataReader row, long rowId)
        => KeyOf(table, new SqliteMirrorRow(row), rowId);

    /// <summary>
    /// Null and DBNull both become an empty string, so they key the same as "". IFormattable values
    /// use the invariant culture, so a long 1234 is always "1234" whatever the machine's locale.
    /// </summary>
    internal static string KeyText(object? value) => value switch
    {
        null or DBNull => string.Empty,
        string s => WithoutNul(s),
        double d => DecimalText(d),
        byte[] bytes => Convert.ToBase64String(bytes),
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => value.ToString() ?? string.Empty,
    };

    /// <summary>
    /// Removes every NUL character and returns the same instance when there is none.
    /// </summary>
    public static string WithoutNul(string text)
        => text.Contains('\0', StringComparison.Ordinal)
            ? text.Replace("\0", string.Empty, StringComparison.Ordinal)
            : text;

    /// <summary>
    /// When Dec rejects the value with ArgumentOutOfRangeException, falls back to round-trip "R"
    /// text in the invariant culture.
    /// </summary>
    public static string DecimalText(double value)
    {
        try {
            return Dec.ToInvariant(Dec.FromReal(value));
        }
        catch (ArgumentOutOfRangeException) {
            return value.ToString("R", CultureInfo.InvariantCulture);
        }
    }

    internal static void WriteUpsert(
        Utf8JsonWriter w, MirrorTable table, long? id, string uuid, string key,
        SqliteDataReader row, int firstColumn = 0) =>
        WriteUpsert(w, table, id, uuid, key, new SqliteMirrorRow(row), firstColumn);

    /// <summary>
    /// Used only for the users table: values of these columns are written as JSON null, while the
    /// column names still appear in data.
    /// </summary>
    public static readonly IReadOnlySet<string> SanitisedUserColumns =
        new HashSet<string>(["password", "password_hash", "pin", "salt"], StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Columns before firstColumn are skipped, so firstColumn 1 leaves ordinal 0 out of data. The
    /// closing WriteEndObject calls end data and then the object that WriteHead opened.
    /// </summary>
    internal static void WriteUpsert<TRow>(
        Utf8JsonWriter w, MirrorTable table, long? id, string uuid, string key,
        TRow row, int firstColumn = 0) where TRow : IMirrorRow
    {
        WriteHead(w, table, id, uuid, key, "upsert");
        w.WritePropertyName("data");
        w.WriteStartObject();
        var sanitise = string.Equals(table.Name, "users", StringComparison.OrdinalIgnoreCase);
        for (var i = firstColumn; i < row.FieldCount; i++) {
            var name = row.GetName(i);
            w.WritePropertyName(WithoutNul(name));
            // The lookup uses the raw column name, not the NUL-stripped one written above.
            if (sanitise && SanitisedUserColumns.Contains(name))
                w.WriteNullValue();
            else
                WriteValue(w, row.GetValue(i));
        }

        w.WriteEndObject();
        w.WriteEndObject();
    }

    internal static void WriteDelete(
        Utf8JsonWriter w, MirrorTable table, long? id, string uuid, string key)
    {
        // A delete carries "data": null, and the object WriteHead opened is closed here.
        WriteHead(w, table, id, uuid, key, "delete");
        w.WriteNull("data");
        w.WriteEndObject();
    }

    /// <summary>
    /// Opens the row object but leaves it open; every caller must write data and close it. A null
    /// id is written as JSON null.
    /// </summary>
    private static void WriteHead(
        Utf8JsonWriter w, MirrorTable table, long? id, string uuid, string key, string op)
    {
        w.WriteStartObject();
        w.WriteString("t", table.Name);
        if (id is { } local)
            w.WriteNumber("id", local);
        else
            w.WriteNull("id");
        w.WriteString("uuid", uuid);
        w.WriteString("key", key);
        w.WriteString("op", op);
    }

    /// <summary>
    /// Longs become JSON numbers, but doubles become strings through DecimalText. Blobs become
    /// base64, and any other value becomes its KeyText.
    /// </summary>
    private static void WriteValue(Utf8JsonWriter w, object? value)
    {
        switch (value) {
            case null or DBNull: w.WriteNullValue(); return;
            case long i: w.WriteNumberValue(i); return;
            case double d: w.WriteStringValue(DecimalText(d)); return;
            case string s: w.WriteStringValue(WithoutNul(s)); return;
            case byte[] b: w.WriteBase64StringValue(b); return;
            default: w.WriteStringValue(KeyText(value)); return;
        }
    }

    /// <summary>
    /// Relaxed escaping leaves non-ASCII text such as Urdu names and HTML-sensitive characters
    /// unescaped; quotes and control characters are still escaped.
    /// </summary>
    internal static readonly JsonWriterOptions WriterOptions = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>
    /// The writer is disposed, which flushes it, before WrittenSpan is read; reading inside the
    /// using block could miss buffered bytes. The result is a copy of the buffer.
    /// </summary>
    internal static byte[] Serialize(Action<Utf8JsonWriter> write)
    {
        var buffer = new ArrayBufferWriter<byte>(512);
        using (var writer = new Utf8JsonWriter(buffer, WriterOptions))
            write(writer);

        return buffer.WrittenSpan.ToArray();
    }

    public static readonly IReadOnlySet<string> MirroredV2Tables =
        new HashSet<string>(
        [
            "v2_drawer_days", "v2_customer_profiles", "v2_bill_adjustments",
            "v2_payment_receipts", "v2_urdu_names", "v2_open_returns", "v2_wholesale_open_returns",
        ], StringComparer.OrdinalIgnoreCase);
}

/// <summary>
/// Reads whatever row the reader is positioned on, so it is only meaningful while that reader stays
/// on the intended row.
/// </summary>
internal readonly struct SqliteMirrorRow : IMirrorRow
{
    private readonly SqliteDataReader reader;

    public SqliteMirrorRow(SqliteDataReader reader) => this.reader = reader;

    public int FieldCount => reader.FieldCount;
    public string GetName(int ordinal) => reader.GetName(ordinal);
    public object? GetValue(int ordinal) => reader.GetValue(ordinal);
    public int GetOrdinal(string name) => reader.GetOrdinal(name);
}

/// <summary>
/// names and values are parallel: index i of each describes the same column, and values must be at
/// least as long as names.
/// </summary>
internal sealed class ValuesMirrorRow(IReadOnlyList<string> names, object?[] values) : IMirrorRow
{
    private readonly IReadOnlyList<string> names = names;
    private readonly object?[] values = values;

    public int FieldCount => names.Count;
    public string GetName(int ordinal) => names[ordinal];
    public object? GetValue(int ordinal) => values[ordinal];

    /// <summary>
    /// Linear, case-insensitive, first match wins. A missing name throws IndexOutOfRangeException.
    /// </summary>
    public int GetOrdinal(string name)
    {
        for (var i = 0; i < names.Count; i++)
            if (string.Equals(names[i], name, StringComparison.OrdinalIgnoreCase))
                return i;

        throw new IndexOutOfRangeException($"No column '{name}'.");
    }
}

internal sealed class MirrorSchema
{
    private IReadOnlyDictionary<string, MirrorTable> _tables = new Dictionary<string, MirrorTable>();
    /// <summary>
    /// A null version marks the cache stale, so the next Current call rebuilds.
    /// </summary>
    private string? _version;
    private bool _twoWay;

    public string Signature { get; private set; } = string.Empty;
    public IReadOnlyDictionary<string, IReadOnlyList<string>> KeyTypes { get; private set; }
        = new Dictionary<string, IReadOnlyList<string>>();

    public string? Version => _version;

    public bool TwoWay
    {
        get => _twoWay;
        // Changing the flag clears the cached version so the next Current rebuilds with the other
        // table filter; setting the same value keeps the cache.
        set
        {
            if (_twoWay == value)
                return;

            _twoWay = value;
            _version = null;
        }
    }

    /// <summary>
    /// Set only on the PostgreSQL path, and null there when one-way; the SQLite path leaves the
    /// earlier value.
    /// </summary>
    public QuavaRix.Data.Replication.SyncSchema? Sync { get; private set; }

    private Func<string, bool> CapturedTable => _twoWay
        ? QuavaRix.Data.Replication.SyncTables.IsSynced
        : MirrorRows.IsMirrored;

    public static string VersionOf(DbSession session) => session.Backend is PgBackend pg
        ? PgCapture.Version(pg)
        : (session.Scalar("PRAGMA schema_version") as long? ?? 0)
            .ToString(CultureInfo.InvariantCulture);

    public IReadOnlyDictionary<string, MirrorTable> Current(DbSession session, bool reload = false) =>
        Current(session, VersionOf(session), reload);

    public IReadOnlyDictionary<string, MirrorTable> Current(DbSession session, string version, bool reload = false)
    {
        // Rebuilds only on request or when the version differs from the cached one; otherwise the
        // cached map is returned.
        if (reload || version != _version) {
            if (session.Backend is PgBackend pg) {
                var captured = CapturedTable;
                var described = PgCapture.Describe(pg);
                // Capture is installed inside a savepoint, then the schema and version are read
                // again. The cached version then matches the schema after install, so the next
                // call does not rebuild.
                if (described.Any(t => captured(t.Name) && !t.Captured)) {
                    session.Savepoint("quavarix_capture_install", () => PgCapture.Install(pg, described, captured));
                    described = PgCapture.Describe(pg);
                    version = PgCapture.Version(pg);
                }

                // Only in two-way mode: rowid tables that give block ids but are not block-aware
                // cause WriterBlocks.Prepare, followed by a fresh describe and version.
                if (_twoWay
                    && described.Any(t => t.HasRowid
                        && QuavaRix.Data.Replication.SyncTables.GivesBlockIds(t.Name) && !t.BlockAware))
                {
                    QuavaRix.Data.Replication.WriterBlocks.Prepare(session);
                    described = PgCapture.Describe(pg);
                    version = PgCapture.Version(pg);
                }

                _tables = PgCapture.Mirrored(described, captured);
                Signature = PgCapture.Signature(described, captured);
                KeyTypes = described.ToDictionary(
                    t => t.Name, t => t.KeyTypes, StringComparer.OrdinalIgnoreCase);
                Sync = _twoWay ? QuavaRix.Data.Replication.SyncSchema.From(described) : null;
            }
            else {
                // The SQLite path leaves KeyTypes and Sync unchanged.
                _tables = MirrorRows.Tables(session.Connection, session.Transaction);
                // One "name:sql" line per mirrored table in name order, so any change to a table's
                // CREATE statement changes the signature. This filter is always IsMirrored, even
                // in two-way mode.
                Signature = string.Join("\n", session.Query(
                    "SELECT name, sql FROM sqlite_master WHERE type = 'table' ORDER BY name")
                    .Where(r => MirrorRows.IsMirrored(r.TextOrEmpty("name")))
                    .Select(r => r.TextOrEmpty("name") + ":" + r.TextOrEmpty("sql")));
            }

            _version = version;
        }

        return _tables;
    }

    /// <summary>
    /// Forces a rebuild on the next Current call; the old map is still returned until then.
    /// </summary>
    public void Forget() => _version = null;
}

/// <summary>Durable mirror state: the one-way switch and whether this copy needs a snapshot.</summary>
public static class MirrorState
{
    /// <summary>The key holding the one-way switch.</summary>
    public const string LocalSwitchKey = "sync.local_enabled";

    /// <summary>The key recording why a full snapshot must run before anything is served.</summary>
    public const string SnapshotRequiredKey = "sync.mirror.snapshot_required";

    /// <summary>
    /// Reason strings stored under SnapshotRequiredKey.
    /// </summary>
    public const string SwitchedOn = "switched_on";
    public const string CloudAsked = "cloud_asked";
    public const string CaptureFailed = "capture_failed";
    public const string SchemaChanged = "schema_changed";
    public const string Restored = "restored";
    public const string Enrolled = "enrolled";
    public const string IdsRestarted = "ids_restarted";
    public const string OnPostgreSql = "postgresql";

    /// <summary>
    /// Records that this copy of the file needs a snapshot before the cloud can use it.
    /// An already recorded reason is kept.
    /// </summary>
    public static void RequireSnapshot(DbSession session, string reason)
    {
        ArgumentNullException.ThrowIfNull(session);
        // ON CONFLICT DO NOTHING keeps the first reason recorded, so a later call never replaces
        // it.
        session.Execute(
            "INSERT INTO v2_sync_state (key, value) VALUES (@key, @reason) ON CONFLICT(key) DO NOTHING",
            new { key = SnapshotRequiredKey, reason });
    }

    /// <summary>The recorded reason, or <c>null</c> when none is recorded.</summary>
    public static string? SnapshotRequired(DbSession session)
    {
        ArgumentNullException.ThrowIfNull(session);
        // Returns null when v2_sync_state does not exist or the stored value is not a string.
        return session.TableExists("v2_sync_state")
               && session.Scalar("SELECT value FROM v2_sync_state WHERE key = @key", new { key = SnapshotRequiredKey }) is string reason
            ? reason
            : null;
    }

    /// <summary>Whether this copy has been switched on.</summary>
    public static bool LocalSwitchOn(DbSession session)
    {
        return SwitchIsOn(session);
    }

    /// <summary>
    /// Only the exact string "1" counts as on. A missing table, a missing row or any other value,
    /// such as "true", reads as off.
    /// </summary>
    internal static bool SwitchIsOn(DbSession session) =>
        session.TableExists("v2_sync_state")
        && session.Scalar(
            "SELECT value FROM v2_sync_state WHERE key = @key",
            new { key = LocalSwitchKey }) as string == "1";
}
