using QuavaRix.Data.Postgres;
using Npgsql;

namespace QuavaRix.Data.Replication;

/// <summary>Replaces a shop's synced tables with a master copy from the cloud, once every
/// change this PC captured has been answered by the master.</summary>
public static class ReplicaDownload
{
    /// <summary>Writes the master copy over the synced tables: local rows the copy lacks are
    /// deleted (bar this device's own settings), the copy's rows are upserted, and the
    /// unanswered changes are marked as downloaded.</summary>
    /// <exception cref="InvalidOperationException">When a local change has not been answered yet.</exception>
    public static void Apply(AgroDatabase pc, MasterCopy copy, Func<string, bool> answeredByMaster)
    {
        ArgumentNullException.ThrowIfNull(pc);
        ArgumentNullException.ThrowIfNull(copy);
        pc.WriteUncaptured(session =>
        {
            // The deletes and upserts below go straight through PostgreSQL, so another backend is
            // refused before anything is read.
            PgBackend pg = session.Backend as PgBackend ?? throw new NotSupportedException("Two-way sync needs the shop's database on PostgreSQL.");
            // Only changes that are still unmatched and that answeredByMaster does not accept
            // count as pending. One such change stops the whole download before anything is
            // written.
            List<string> pending = session.Query("SELECT txn FROM v2_sync_changes WHERE matched_seq IS NULL ORDER BY ord", null)
                .Select(r => r.TextOrEmpty("txn")).ToList()
                .Where(t => !answeredByMaster(t)).ToList();
            if (pending.Count > 0)
            {
                throw new InvalidOperationException($"This PC has {pending.Count} change(s) the cloud has not answered yet; they are pushed before the shop is downloaded again.");
            }
            SyncSchema schema = SyncSchema.Of(pg);
            // Deferrable constraints are checked only at commit, so deletes and upserts can run
            // table by table in name order without a foreign key failing mid-way. Constraints not
            // declared DEFERRABLE are still checked at once.
            session.Execute("SET CONSTRAINTS ALL DEFERRED", null);
            foreach (TableShape shape in schema.Tables.OrderBy(t => t.Name, StringComparer.Ordinal))
            {
                // A table the copy does not carry counts as empty, so every local row of it is
                // deleted apart from this device's own settings.
                IReadOnlyList<Dictionary<string, object?>> rows = copy.Tables.GetValueOrDefault(shape.Name) ?? [];
                // These keys must be built exactly as LocalKeys builds them. If they are not, no
                // local row matches and every one is deleted.
                HashSet<string> incoming = rows.Select(r => RowKey.Of(
                        shape.IdColumn is { } idColumn ? r.GetValueOrDefault(idColumn) as long? : null,
                        shape.IdColumn is null ? shape.KeyColumns.Select(c => r.GetValueOrDefault(c)).ToList() : null))
                    .ToHashSet(StringComparer.Ordinal);
                // Rows the copy lacks are deleted before any row is upserted, so stale local rows
                // no longer hold key or unique values that the copy's rows need.
                foreach ((long? id, IReadOnlyList<object?>? key, string rowKey) in LocalKeys(session, shape))
                {
                    if (incoming.Contains(rowKey)) { continue; }
                    // Device settings are kept even when the copy lacks them. They are found by
                    // the first key value as text, so the rule only reaches settings rows keyed by
                    // columns.
                    if (shape.Name.Equals("settings", StringComparison.OrdinalIgnoreCase) && SyncTables.IsDeviceSetting(key?.FirstOrDefault() as string)) { continue; }
                    RowStore.Delete(pg, shape, id, key);
                }
                foreach (Dictionary<string, object?> row in rows) { RowStore.Upsert(pg, shape, row); }
            }
            // Every change left unmatched is answered at this point, so all of them are stamped
            // with the copy's sequence.
            session.Execute("UPDATE v2_sync_changes SET matched_seq = @seq, outcome = 'downloaded' WHERE matched_seq IS NULL", new { seq = copy.Seq });
            session.Execute("DELETE FROM v2_sync_held", null);
            // The cursor moves to the copy's sequence and the download flag is cleared, all inside
            // the same write as the table rows.
            TwoWayState.SetCursor(session, copy.Seq);
            TwoWayState.Set(session, "sync.two_way.needs_download", null);
            return true;
        });
    }

    /// <summary>The keys of every local row of a table, each with its key as one text.</summary>
    private static IEnumerable<(long? Id, IReadOnlyList<object?>? Key, string RowKey)> LocalKeys(DbSession session, TableShape shape)
    {
        // Only the identity columns are read, since only they are compared with the copy.
        string columns = string.Join(", ", shape.Keys.Select(PgCapture.Quote));
        foreach (DbRow row in session.Query("SELECT " + columns + " FROM " + PgCapture.Quote(shape.Name), null))
        {
            if (shape.IdColumn is { } idColumn)
            {
                long? id = row.Raw(idColumn) as long?;
                yield return (id, null, RowKey.Of(id, null));
            }
            else
            {
                List<object?> key = shape.KeyColumns.Select(c => row.Raw(c)).ToList();
                yield return (null, key, RowKey.Of(null, key));
            }
        }
    }
}

/// <summary>One shape of a synced table: the name, its primary key, its columns, and the
/// engine type of each column. Built by <see cref="SyncSchema"/> from the <c>Postgres</c>
/// catalog.</summary>
public sealed class TableShape
{
    internal TableShape(string name, string? idColumn, IReadOnlyList<string> keyColumns, IReadOnlyList<string> columns, IReadOnlyDictionary<string, string> types, bool blockAware, bool hasRowid)
    {
        Name = name; IdColumn = idColumn; KeyColumns = keyColumns; Columns = columns; Types = types; BlockAware = blockAware; HasRowid = hasRowid;
    }

    /// <summary>The table's name, exactly as both engines know it.</summary>
    public string Name { get; }
    /// <summary>The integer rowid alias of this table — <see langword="null"/> for a table whose
    /// identity is its whole primary key.</summary>
    public string? IdColumn { get; }
    /// <summary>The primary-key columns, in index order — the identity of a row on the wire when
    /// <see cref="IdColumn"/> is <see langword="null"/>.</summary>
    public IReadOnlyList<string> KeyColumns { get; }
    /// <summary>All the columns, in table order.</summary>
    public IReadOnlyList<string> Columns { get; }
    /// <summary>Column name → engine type, for every column.</summary>
    public IReadOnlyDictionary<string, string> Types { get; }
    /// <summary>Whether the table's primary key includes a block number.</summary>
    public bool BlockAware { get; }
    /// <summary>Whether the table has a rowid.</summary>
    public bool HasRowid { get; }
    /// <summary>The columns a row is identified by on the wire: the rowid alias when it has
    /// one, <see cref="KeyColumns"/> otherwise.</summary>
    public IReadOnlyList<string> Keys => IdColumn is not null ? [IdColumn] : KeyColumns;
    /// <summary>Whether the table has this column.</summary>
    public bool HasColumn(string column) => Types.ContainsKey(column);
}

/// <summary>The table shapes of one engine, and the one rule for turning a column's value
/// from the wire into something the engine stores.</summary>
public sealed class SyncSchema
{
    private readonly Dictionary<string, TableShape> _tables;

    private SyncSchema(Dictionary<string, TableShape> tables) => _tables = tables;

    internal static SyncSchema Of(PgBackend pg) => From(PgCapture.Describe(pg));

    internal static SyncSchema From(IEnumerable<PgCapture.TableInfo> described)
    {
        // Lookups by table name ignore case.
        Dictionary<string, TableShape> tables = new(StringComparer.OrdinalIgnoreCase);
        // Tables with no primary key are left out, since a row could not be named on the wire.
        foreach (PgCapture.TableInfo table in described.Where(t => SyncTables.IsSynced(t.Name) && t.Keys.Count > 0))
        {
            List<string> columns = [.. table.ColumnTypes.Keys];
            // With an identity, the first key column becomes the rowid alias and KeyColumns stays
            // empty, so Keys is just that column.
            tables[table.Name] = table.HasIdentity
                ? new(table.Name, idColumn: table.Keys[0], keyColumns: [], columns, table.ColumnTypes, table.BlockAware, table.HasRowid)
                : new(table.Name, idColumn: null, keyColumns: table.Keys, columns, table.ColumnTypes, table.BlockAware, table.HasRowid);
        }
        return new(tables);
    }

    /// <summary>The synced tables.</summary>
    public IReadOnlyCollection<TableShape> Tables => _tables.Values;
    /// <summary>The named table, or <see langword="null"/>.</summary>
    public TableShape? Find(string table) => _tables.GetValueOrDefault(table);
    /// <summary>The named table.</summary>
    /// <exception cref="SyncRefusal"><c>sync.unknown_table</c> when it is not one of a shop's
    /// synced tables.</exception>
    public TableShape this[string table] => _tables.TryGetValue(table, out TableShape? shape)
        ? shape
        : throw new SyncRefusal("sync.unknown_table", $"The table '{table}' is not a synced table of this shop.");

    /// <summary>A JSONB value in the <c>SQLite</c> storage class of its column.</summary>
    /// <remarks>Numbers of a floating or numeric column come back as doubles, other numbers as
    /// integers when they fit; <c>Infinity</c>, <c>-Infinity</c> and <c>NaN</c> strings of a
    /// floating column as those doubles; a <c>bytea</c> string as its bytes; booleans as 1 and 0.
    /// Anything else comes back as its JSON text. <paramref name="type"/> is the
    /// column's <see cref="TableShape.Types"/> entry.</remarks>
    public static object? FromJsonb(System.Text.Json.JsonElement value, string? type) => value.ValueKind switch
    {
        System.Text.Json.JsonValueKind.Null => null,
        System.Text.Json.JsonValueKind.Number when type == "double precision" || type == "real" || type == "numeric"
            => double.Parse(value.GetRawText(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture),
        System.Text.Json.JsonValueKind.Number => value.TryGetInt64(out long longValue) ? longValue
            : double.Parse(value.GetRawText(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture),
        System.Text.Json.JsonValueKind.String when type == "double precision" || type == "real" => value.GetString() switch
        {
            "Infinity" => double.PositiveInfinity,
            "-Infinity" => double.NegativeInfinity,
            "NaN" => double.NaN,
            var text => double.Parse(text!, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture),
        },
        System.Text.Json.JsonValueKind.String when type == "bytea" => (value.GetString() ?? string.Empty) switch
        {
            var text when text.StartsWith("\\x", StringComparison.Ordinal) => Convert.FromHexString(text[2..]),
            var text => System.Text.Encoding.UTF8.GetBytes(text),
        },
        System.Text.Json.JsonValueKind.String => value.GetString(),
        System.Text.Json.JsonValueKind.True => 1L,
        System.Text.Json.JsonValueKind.False => 0L,
        _ => value.GetRawText(),
    };

    /// <summary>A whole JSONB row as the <c>SQLite</c> storage classes of a table's columns.</summary>
    public static Dictionary<string, object?> FromJsonbRow(TableShape table, string json)
    {
        using System.Text.Json.JsonDocument document = System.Text.Json.JsonDocument.Parse(json);
        Dictionary<string, object?> values = new(StringComparer.OrdinalIgnoreCase);
        foreach (string column in table.Columns)
        {
            // Password columns never enter the row. The insert path fills them with defaults, and
            // the upsert leaves them untouched on conflict.
            if (SyncTables.IsPasswordColumn(table.Name, column)) { continue; }
            // A column the JSON leaves out becomes null rather than being dropped. An upsert
            // therefore writes null over that column's local value.
            values[column] = document.RootElement.TryGetProperty(column, out System.Text.Json.JsonElement element)
                ? FromJsonb(element, table.Types.GetValueOrDefault(column))
                : null;
        }
        return values;
    }
}

/// <summary>The plain <c>SQL</c> primitives every change to a shop's synced tables is written
/// through: reads, inserts, upserts, updates and deletes of one row, keyed by the table's
/// own key.</summary>
internal static class RowStore
{
    private static string Q(string name) => PgCapture.Quote(name);
    /// <summary>
    /// Every statement here names the table through the data schema, quoting both parts.
    /// </summary>
    private static string Qualified(PgBackend pg, TableShape table) => Q(pg.DataSchema) + "." + Q(table.Name);

    /// <summary>The key values that identify one row, given either a rowid or the key columns.</summary>
    private static IReadOnlyList<object?> KeyValues(TableShape table, long? id, IReadOnlyList<object?>? key)
        => table.IdColumn is null
            ? (key is not null && key.Count == table.KeyColumns.Count ? key
                : throw new SyncRefusal("sync.bad_change", $"A row of '{table.Name}' came without its key."))
            : (id is not null ? [id.Value]
                : throw new SyncRefusal("sync.bad_change", $"A row of '{table.Name}' came without its id."));

    /// <summary>The <c>WHERE</c> clause naming one row of a table by its key.</summary>
    private static string Where(TableShape table)
        => string.Join(" AND ", table.Keys.Select((c, i) => $"{Q(c)} = @k{i}"));

    /// <summary>One row, or <see langword="null"/> — read whole, in the <c>SQLite</c> storage
    /// classes of its columns.</summary>
    public static Dictionary<string, object?>? Read(PgBackend pg, TableShape table, long? id, IReadOnlyList<object?>? key, bool forUpdate = false)
    {
        IReadOnlyList<object?> keys = KeyValues(table, id, key);
        // FOR UPDATE locks the row until the surrounding transaction ends.
        string sql = $"SELECT * FROM {Qualified(pg, table)} WHERE {Where(table)}" + (forUpdate ? " FOR UPDATE" : string.Empty);
        return pg.Run(sql, () =>
        {
            using NpgsqlCommand command = pg.Internal(sql);
            for (int i = 0; i < keys.Count; i++) { command.Parameters.Add(PgParameters.Create($"k{i}", keys[i])); }
            using NpgsqlDataReader reader = command.ExecuteReader();
            // The key is the primary key, so at most one row comes back.
            return reader.Read() ? Row(table, reader) : null;
        });
    }

    /// <summary>The other rows holding the same values in the named columns, as the
    /// <c>(rowid, key columns)</c> of each.</summary>
    public static IReadOnlyList<(long? Id, IReadOnlyList<object?>? Key)> Holding(PgBackend pg, TableShape table, IReadOnlyList<string> columns, IReadOnlyDictionary<string, object?> values)
    {
        var keys = table.Keys;
        List<object?> own = [.. keys.Select(k => values.GetValueOrDefault(k))];
        // The named columns are compared with "=", so a null value there matches no row. The
        // own-row exclusion uses IS NOT DISTINCT FROM, so it still works when a key value is null.
        string sql = $"SELECT {string.Join(", ", keys.Select(Q))} FROM {Qualified(pg, table)} WHERE "
            + string.Join(" AND ", columns.Select((c, i) => $"{Q(c)} = @u{i}"))
            + " AND NOT (" + string.Join(" AND ", keys.Select((k, i) => $"{Q(k)} IS NOT DISTINCT FROM @k{i}")) + ")";
        return pg.Run(sql, () =>
        {
            using NpgsqlCommand command = pg.Internal(sql);
            for (int i = 0; i < columns.Count; i++) { command.Parameters.Add(PgParameters.Create($"u{i}", values.GetValueOrDefault(columns[i]))); }
            // Key parameters are typed, so a null key inside IS NOT DISTINCT FROM still has a
            // known type.
            for (int i = 0; i < keys.Count; i++) { command.Parameters.Add(Typed($"k{i}", own[i], table.Types.GetValueOrDefault(keys[i]))); }
            List<(long?, IReadOnlyList<object?>?)> rows = [];
            using NpgsqlDataReader reader = command.ExecuteReader();
            while (reader.Read())
            {
                // Rowid tables report only the id; other tables report every key column in Keys
                // order.
                rows.Add(table.IdColumn is not null
                    ? (Convert.ToInt64(reader.GetValue(0), System.Globalization.CultureInfo.InvariantCulture), null)
                    : (null, Enumerable.Range(0, keys.Count).Select(i => PgValues.ToStorageClass(reader.GetValue(i))).ToList()));
            }
            return rows;
        });
    }

    /// <summary>Several rows of one table, read whole, keyed by their rowid.</summary>
    public static Dictionary<long, Dictionary<string, object?>> ReadIds(PgBackend pg, TableShape table, IReadOnlyCollection<long> ids)
    {
        Dictionary<long, Dictionary<string, object?>> result = [];
        // With no ids, no query is sent. This method suits only tables that have a rowid alias.
        if (ids.Count == 0) { return result; }
        string sql = $"SELECT * FROM {Qualified(pg, table)} WHERE {Q(table.IdColumn!)} = ANY(@ids)";
        return pg.Run(sql, () =>
        {
            using NpgsqlCommand command = pg.Internal(sql);
            command.Parameters.Add(new NpgsqlParameter("ids", NpgsqlTypes.NpgsqlDbType.Array | NpgsqlTypes.NpgsqlDbType.Bigint) { Value = ids.ToArray() });
            using NpgsqlDataReader reader = command.ExecuteReader();
            while (reader.Read())
            {
                Dictionary<string, object?> whole = Row(table, reader);
                result[(long)whole[table.IdColumn!]!] = whole;
            }
            return result;
        });
    }

    private static Dictionary<string, object?> Row(TableShape table, NpgsqlDataReader reader)
    {
        Dictionary<string, object?> row = new(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < reader.FieldCount; i++)
        {
            string name = reader.GetName(i);
            // A password column is never read back into a row.
            if (!SyncTables.IsPasswordColumn(table.Name, name)) { row[name] = PgValues.ToStorageClass(reader.GetValue(i)); }
        }
        return row;
    }

    /// <summary>The columns a <c>SQLite</c> row inserts: every column it names, plus the
    /// table's password columns it lacks — empty text, or <see langword="null"/>.</summary>
    private static (List<string> Columns, List<object?> Values) ForInsert(TableShape table, IReadOnlyDictionary<string, object?> values)
    {
        // Names the table does not have are dropped rather than sent to the engine.
        List<string> columns = [.. values.Keys.Where(table.HasColumn)];
        List<object?> parameters = [.. columns.Select(c => values[c])];
        // A password column the row lacks is inserted as empty text in a text column and as null
        // otherwise. This applies only to new rows, since an upsert conflict leaves it alone.
        foreach (string password in table.Columns.Where(c => SyncTables.IsPasswordColumn(table.Name, c) && !values.ContainsKey(c)))
        {
            columns.Add(password);
            parameters.Add(table.Types.GetValueOrDefault(password) == "text" ? string.Empty : null);
        }
        return (columns, parameters);
    }

    /// <summary>Inserts the values of a <c>SQLite</c> row.</summary>
    public static void Insert(PgBackend pg, TableShape table, IReadOnlyDictionary<string, object?> values)
    {
        (List<string> columns, List<object?> parameters) = ForInsert(table, values);
        string sql = $"INSERT INTO {Qualified(pg, table)} ({string.Join(", ", columns.Select(Q))}) VALUES ({string.Join(", ", columns.Select((_, i) => "@v" + i))})";
        Run(pg, sql, parameters);
    }

    /// <summary>Inserts the values of a <c>SQLite</c> row, updating an existing row with the
    /// same key.</summary>
    public static void Upsert(PgBackend pg, TableShape table, IReadOnlyDictionary<string, object?> values)
    {
        (List<string> columns, List<object?> parameters) = ForInsert(table, values);
        HashSet<string> keys = new(table.Keys, StringComparer.OrdinalIgnoreCase);
        // Key and password columns are never overwritten, so an existing row keeps its stored
        // password. If no other column remains, the statement becomes DO NOTHING, because UPDATE
        // SET needs at least one column.
        List<string> updates = [.. columns.Where(c => !keys.Contains(c) && values.ContainsKey(c) && !SyncTables.IsPasswordColumn(table.Name, c)).Select(c => $"{Q(c)} = excluded.{Q(c)}")];
        // The conflict target is the row's identity columns. Those columns must match a unique
        // index, and a clash on any other unique constraint still raises.
        string sql = $"INSERT INTO {Qualified(pg, table)} ({string.Join(", ", columns.Select(Q))}) VALUES ({string.Join(", ", columns.Select((_, i) => "@v" + i))}) "
            + $"ON CONFLICT ({string.Join(", ", table.Keys.Select(Q))}) DO " + (updates.Count == 0 ? "NOTHING" : "UPDATE SET " + string.Join(", ", updates));
        Run(pg, sql, parameters);
    }

    /// <summary>Replaces values of one row; answers whether a row is there.</summary>
    public static bool Update(PgBackend pg, TableShape table, long? id, IReadOnlyList<object?>? key, IReadOnlyDictionary<string, object?> values)
    {
        if (values.Count == 0) { return true; }
        IReadOnlyList<object?> keys = KeyValues(table, id, key);
        List<string> columns = [.. values.Keys];
        string sql = $"UPDATE {Qualified(pg, table)} SET {string.Join(", ", columns.Select((c, i) => $"{Q(c)} = @v{i}"))} WHERE {Where(table)}";
        List<object?> parameters = [.. columns.Select(c => values[c])];
        return pg.Run(sql, () =>
        {
            using NpgsqlCommand command = pg.Internal(sql);
            // Values are typed by their column, so setting a column to null does not leave the
            // engine guessing the parameter's type.
            for (int i = 0; i < parameters.Count; i++) { command.Parameters.Add(Typed($"v{i}", parameters[i], table.Types.GetValueOrDefault(columns[i]))); }
            for (int i = 0; i < keys.Count; i++) { command.Parameters.Add(PgParameters.Create($"k{i}", keys[i])); }
            // The answer is whether any row matched the key.
            return command.ExecuteNonQuery();
        }) > 0;
    }

    /// <summary>Deletes one row; answers whether a row is there to delete.</summary>
    public static bool Delete(PgBackend pg, TableShape table, long? id, IReadOnlyList<object?>? key)
    {
        IReadOnlyList<object?> keys = KeyValues(table, id, key);
        string sql = $"DELETE FROM {Qualified(pg, table)} WHERE {Where(table)}";
        return pg.Run(sql, () =>
        {
            using NpgsqlCommand command = pg.Internal(sql);
            for (int i = 0; i < keys.Count; i++) { command.Parameters.Add(PgParameters.Create($"k{i}", keys[i])); }
            return command.ExecuteNonQuery();
        }) > 0;
    }

    private static void Run(PgBackend pg, string sql, IReadOnlyList<object?> values)
        => pg.Run(sql, () =>
        {
            using NpgsqlCommand command = pg.Internal(sql);
            for (int i = 0; i < values.Count; i++) { command.Parameters.Add(PgParameters.Create($"v{i}", values[i])); }
            return command.ExecuteNonQuery();
        });

    /// <summary>A parameter whose <c>NULL</c> is typed by the column's engine type, so the
    /// engine knows which type the bare <c>NULL</c> has.</summary>
    private static NpgsqlParameter Typed(string name, object? value, string? type) => value is null && type is not null
        ? new NpgsqlParameter(name, type switch { "bigint" => NpgsqlTypes.NpgsqlDbType.Bigint, "double precision" => NpgsqlTypes.NpgsqlDbType.Double, "bytea" => NpgsqlTypes.NpgsqlDbType.Bytea, _ => NpgsqlTypes.NpgsqlDbType.Text }) { Value = DBNull.Value }
        : PgParameters.Create(name, value);
}
