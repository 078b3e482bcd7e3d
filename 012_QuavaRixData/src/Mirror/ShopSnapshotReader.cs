/*
 * Rebuilds a SQLite database file from a gzip snapshot of the kind the writer above produces, and
 * checks the result against the snapshot's own header. BuildSqlite reads the first line through
 * ReadHeader and creates each schema entry with CreateOne, which uses MasterCount to confirm that
 * the entry added what it names. It then checks that the created tables match the header's table
 * list. Inside one transaction, InsertRows streams every row line through ReadValue, and the
 * AUTOINCREMENT counters are restored. After the commit, it sets user_version and recomputes each
 * table's digest. Any failure after the header is read deletes the partly built file.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;
using SQLitePCL;

namespace QuavaRix.Data.Mirror;

public static partial class ShopSnapshot
{
    /// <summary>
    /// Builds a new SQLite database at <paramref name="path"/> from the snapshot in
    /// <paramref name="input"/> and checks every table against its digest. If the build
    /// fails, the file is deleted.
    /// </summary>
    public static Header BuildSqlite(Stream input, string path)
    {
        ArgumentNullException.ThrowIfNull(input);

        // The file on disk must be new, so the delete on failure can only ever remove a file this
        // build created.
        if (File.Exists(path))
        {
            throw new IOException($"'{path}' already exists: the snapshot is built into a new file.");
        }

        Header? header = null;

        // leaveOpen keeps the caller's stream usable after the decompressor is disposed. The
        // decoder throws on malformed UTF-8 instead of silently substituting characters, and it
        // does no byte-order-mark detection.
        using (var gz = new GZipStream(input, CompressionMode.Decompress, leaveOpen: true))
        using (var reader = new StreamReader(gz, new UTF8Encoding(false, throwOnInvalidBytes: true), false, 1 << 16))
        {
            // The header is parsed before any file exists, so a bad format, kind or field fails
            // here with nothing to clean up.
            header = ReadHeader(reader.ReadLine() ?? throw new ShopSnapshotException("snapshot.empty", "The snapshot file is empty."));

            // Becomes true only after every digest matches, and the finally block deletes the file
            // whenever it is still false.
            bool done = false;

            try
            {
                // Pooling is off so that no handle outlives the connection. With foreign keys off,
                // rows can be inserted in stream order even when a child row arrives before the
                // row it references.
                var building = new SqliteConnectionStringBuilder
                {
                    DataSource = path,
                    Mode = SqliteOpenMode.ReadWriteCreate,
                    Pooling = false,
                    ForeignKeys = false,
                };

                using (var connection = new SqliteConnection(building.ToString()))
                {
                    connection.Open();

                    // 7 is SQLITE_LIMIT_ATTACHED: no statement of the build may attach
                    // another database.
                    raw.sqlite3_limit(connection.Handle, 7, 0);

                    // The journal and fsyncs are off. A failed build deletes the file rather than
                    // recovering it, so nothing relies on a crash-consistent intermediate state.
                    Exec(connection, null,
                        "PRAGMA journal_mode = OFF; PRAGMA synchronous = OFF;");

                    // Schema first, because the rows are not to be INSERTed when the tables
                    // are being created.
                    //
                    // Every entry must be a single CREATE TABLE or CREATE INDEX statement that
                    // creates exactly what it names.
                    foreach (var entry in header.Schema)
                    {
                        // Entries are created in header order, which the writer takes from
                        // sqlite_master order, so a table exists before any index on it.
                        CreateOne(connection, entry);
                    }

                    // The schema just laid must be the schema the header describes: nothing
                    // else in it, and nothing it does not declare.
                    var created = SchemaInfo.Tables(connection, null).ToHashSet(StringComparer.Ordinal);

                    // The comparison is ordinal, so a header naming 'Orders' against a created
                    // 'orders' counts as missing in one direction and extra in the other.
                    foreach (var missing in header.Tables.Keys.Where(t => !created.Contains(t)))
                    {
                        throw new ShopSnapshotException(
                            "snapshot.schema_mismatch",
                            $"The snapshot's header lists table '{missing}' but its schema does not create it.");
                    }

                    // This covers tables the schema creates without the header listing them, which
                    // would otherwise be built but never digest-checked.
                    foreach (var extra in created.Where(t => !header.Tables.ContainsKey(t)))
                    {
                        throw new ShopSnapshotException(
                            "snapshot.schema_mismatch",
                            $"The snapshot's schema creates table '{extra}' but its header does not list it.");
                    }

                    // Rows and sequences share one transaction. Any exception escapes before
                    // Commit, and disposing the uncommitted transaction rolls every insert back.
                    using (var transaction = connection.BeginTransaction())
                    {
                        InsertRows(connection, transaction, header, reader);

                        // The counter each AUTOINCREMENT table remembers: without it an id
                        // that was once used could be taken again.
                        if (header.Sequences.Count > 0)
                        {
                            // SQLite creates sqlite_sequence only when a table declared
                            // AUTOINCREMENT exists, so sequences without one mean the header and
                            // schema disagree.
                            if (!SchemaInfo.TableExists(connection, "sqlite_sequence", transaction))
                            {
                                throw new ShopSnapshotException(
                                    "snapshot.schema_mismatch",
                                    "The snapshot has AUTOINCREMENT sequences but no AUTOINCREMENT table.");
                            }

                            foreach (var (name, seq) in header.Sequences)
                            {
                                // For example, seq 57 for a table makes its next AUTOINCREMENT id
                                // at least 58, even if the highest row left is 40.
                                Exec(connection, transaction,
                                    "INSERT INTO sqlite_sequence (name, seq) VALUES (@n, @s)",
                                    ("@n", name), ("@s", seq));
                            }
                        }

                        transaction.Commit();
                    }

                    Exec(connection, null,
                        $"PRAGMA user_version = {header.UserVersion.ToString(CultureInfo.InvariantCulture)}");

                    foreach (var (table, info) in header.Tables)
                    {
                        // The digest is recomputed from the committed file, so it checks what
                        // SQLite actually stored, not what was parsed.
                        var built = TableDigest.Compute(connection, table, null);

                        // The message reports the two row counts and only whether the digests are
                        // equal.
                        if (built.Rows != info.Rows || built.Sha256 != info.Digest)
                        {
                            throw new ShopSnapshotException(
                                "snapshot.digest_mismatch",
                                $"Table '{table}' built from the snapshot is not the one the PC sent (rows {built.Rows} of {info.Rows}, digest {(built.Sha256 == info.Digest ? "equal" : "different")}).");
                        }
                    }
                }

                done = true;
                return header;
            }
            finally
            {
                // A pooled open handle leaves the file untouchable and the data visible
                // through it after the named file is gone.
                SqliteConnection.ClearAllPools();

                // The pools are cleared first so that no open handle keeps the file from being
                // deleted.
                if (!done)
                {
                    File.Delete(path);
                }
            }
        }
    }

    /// <summary>
    /// Validates in stages, from JSON to format to kind to fields, and each stage maps its failure
    /// to its own error code.
    /// </summary>
    public static Header ReadHeader(string line)
    {
        JsonNode? node;
        try
        {
            node = JsonNode.Parse(line);
        }
        catch (JsonException ex)
        {
            throw new ShopSnapshotException("snapshot.header_invalid", $"The snapshot's first line is not JSON: {ex.Message}");
        }

        var obj = node as JsonObject;
        // The format must be a JSON number that fits an int. A quoted "2", or a missing field,
        // counts as no format.
        if (obj == null || obj["format"] is not JsonValue formatNode || !formatNode.TryGetValue<int>(out var format))
        {
            throw new ShopSnapshotException("snapshot.header_invalid", "The snapshot's first line has no format.");
        }

        if (format != Format)
        {
            // Format 1 gets its own message, because its REAL values were rounded and so cannot
            // reproduce exact digests.
            throw new ShopSnapshotException(
                "snapshot.format_unsupported",
                format == 1
                    ? "This is a format-1 (mirror) snapshot: its REAL values are rounded to 6 places, so a master copy cannot be built from it exactly. The PC sends format 2."
                    : $"Snapshot format {format} is not known to this engine (it reads format {Format}).");
        }

        // A missing kind casts to null, which never equals Kind, so it is rejected as not a shop
        // snapshot.
        if ((string?)obj["kind"] != Kind)
        {
            throw new ShopSnapshotException("snapshot.header_invalid", "The snapshot is not an QuavaRix shop snapshot.");
        }

        try
        {
            // Every schema entry needs all four string fields. A missing one throws from the cast
            // and is reported below as an incomplete header.
            var schema = ((JsonArray)obj["schema"]!)
                .Select(e => new SchemaEntry((string)e!["type"]!, (string)e["name"]!, (string)e["tbl_name"]!, (string)e["sql"]!))
                .ToList();

            // Keyed ordinally, like the writer's table dictionary, so the lookups in InsertRows
            // and the checks above match names exactly.
            var tables = ((JsonObject)obj["tables"]!).ToDictionary(
                t => t.Key,
                t => new TableInfo(
                    ((JsonArray)t.Value!["columns"]!).Select(c => (string)c!).ToList(),
                    (long)t.Value!["rows"]!,
                    (string)t.Value!["digest"]!),
                StringComparer.Ordinal);

            // The sequences field is optional, and an absent field gives an empty set, so no
            // sqlite_sequence rows are written.
            var sequences = ((JsonObject?)obj["sequences"])?.ToDictionary(s => s.Key, s => (long)s.Value!, StringComparer.Ordinal)
                            ?? new Dictionary<string, long>();

            // The figures field is optional. The 'as' cast turns a missing or non-object value
            // into null instead of an error.
            var figures = (obj["figures"] as JsonObject)?.ToDictionary(p => p.Key, p => (string)p.Value!, StringComparer.Ordinal);

            // created_at defaults to empty, while user_version is required and throws if absent.
            return new Header(format, (string?)obj["created_at"] ?? "", (string?)obj["app_version"], (long)obj["user_version"]!, schema, tables, sequences, figures);
        }
        catch (Exception ex) when (ex is InvalidCastException or InvalidOperationException or NullReferenceException or FormatException or ArgumentException)
        {
            // Casting a missing or wrongly typed JSON node throws one of the caught exceptions,
            // and each of them becomes a single header_invalid error.
            throw new ShopSnapshotException("snapshot.header_invalid", $"The snapshot's header is incomplete: {ex.Message}");
        }
    }

    private static void CreateOne(SqliteConnection connection, SchemaEntry entry)
    {
        // Leading whitespace is ignored before the prefix test. Prefixes such as "CREATE TEMP
        // TABLE" or "CREATE VIEW" match neither allowed form and are rejected.
        var trimmed = entry.Sql.TrimStart();

        var type = entry.Type switch
        {
            // The statement must be of the kind the entry declares.
            "table" when trimmed.StartsWith("CREATE TABLE", StringComparison.OrdinalIgnoreCase) => "table",
            "index" when trimmed.StartsWith("CREATE INDEX", StringComparison.OrdinalIgnoreCase)
                         || trimmed.StartsWith("CREATE UNIQUE INDEX", StringComparison.OrdinalIgnoreCase) => "index",
            _ => throw new ShopSnapshotException(
                "snapshot.schema_invalid",
                $"Schema entry '{entry.Name}' is not a CREATE TABLE or CREATE INDEX statement."),
        };

        // Prepare one statement, step it once, and require that it created exactly the
        // sqlite_master row the entry names.
        var rc = raw.sqlite3_prepare_v2(connection.Handle, entry.Sql, out var stmt, out var tail);
        // prepare_v2 compiles only the first statement and returns everything after it in tail.
        using (stmt)
        {
            if (rc != raw.SQLITE_OK || stmt.IsInvalid)
            {
                throw new ShopSnapshotException(
                    "snapshot.schema_invalid",
                    $"Schema entry '{entry.Name}' does not compile: {raw.sqlite3_errmsg(connection.Handle).utf8_to_string()}.");
            }

            // For example, "CREATE TABLE a(x); CREATE TABLE b(y)" leaves a non-blank tail and is
            // refused before anything runs.
            if (!string.IsNullOrWhiteSpace(tail))
            {
                throw new ShopSnapshotException("snapshot.schema_invalid", $"Schema entry '{entry.Name}' holds more than one statement.");
            }

            // The count is taken just before the step, so the difference after it is exactly what
            // this one statement added.
            var before = MasterCount(connection);
            rc = raw.sqlite3_step(stmt);

            if (rc != raw.SQLITE_DONE)
            {
                throw new ShopSnapshotException(
                    "snapshot.schema_invalid",
                    $"Schema entry '{entry.Name}' failed: {raw.sqlite3_errmsg(connection.Handle).utf8_to_string()}.");
            }

            using var probe = connection.CreateCommand();
            // The matching row must agree with the entry in type, name, table and text, so a
            // statement that creates something under another name or on another table fails the
            // count.
            probe.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type = @type AND name = @name AND tbl_name = @tbl AND sql = @sql";
            probe.Parameters.AddWithValue("@type", type);
            probe.Parameters.AddWithValue("@name", entry.Name);
            probe.Parameters.AddWithValue("@tbl", entry.TableName);
            probe.Parameters.AddWithValue("@sql", entry.Sql);

            // An entry that repeats one already created could match the probe yet add no row, and
            // added < 1 catches that.
            var added = MasterCount(connection) - before;

            if ((long)probe.ExecuteScalar()! != 1 || added < 1)
            {
                throw new ShopSnapshotException("snapshot.schema_invalid", $"Schema entry '{entry.Name}' did not create exactly what it names.");
            }
        }
    }

    private static long MasterCount(SqliteConnection connection)
    {
        using var cmd = connection.CreateCommand();
        // Automatic indexes have NULL sql and sqlite_sequence starts with "sqlite_", so a table
        // declared UNIQUE or AUTOINCREMENT still counts as one.
        cmd.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE sql IS NOT NULL AND substr(name, 1, 7) <> 'sqlite_'";
        return (long)cmd.ExecuteScalar()!;
    }

    private static void InsertRows(SqliteConnection connection, SqliteTransaction transaction, Header header, StreamReader reader)
    {
        // Each table gets one prepared command with parameters @p0 to @pN-1, which is reused for
        // every row of that table.
        var insertCache = new Dictionary<string, SqliteCommand>(StringComparer.Ordinal);
        // Starts at zero for every header table, so a table with no row lines is still checked
        // against its header count.
        var counted = header.Tables.Keys.ToDictionary(t => t, _ => 0L, StringComparer.Ordinal);
        long total = 0;
        bool sawEnd = false;

        try
        {
            while (reader.ReadLine() is { } line)
            {
                // Blank lines are skipped anywhere, including after the end line.
                if (line.Length == 0)
                {
                    continue;
                }

                // Once the end line is seen, only blank lines may follow.
                if (sawEnd)
                {
                    throw new ShopSnapshotException("snapshot.trailing_data", "The snapshot has data after its end line.");
                }

                using var json = JsonDocument.Parse(line);
                var root = json.RootElement;

                if (root.TryGetProperty("end", out _))
                {
                    // The end line's count must equal every row inserted so far. For example, a
                    // writer total of 120 with 119 rows read is truncated.
                    if (root.GetProperty("rows").GetInt64() != total)
                    {
                        throw new ShopSnapshotException("snapshot.truncated", "The snapshot's row count does not match its rows.");
                    }

                    sawEnd = true;
                    continue;
                }

                // A null table name becomes empty, which fails the lookup unless the header lists
                // such a table.
                var table = root.GetProperty("t").GetString() ?? string.Empty;

                if (!header.Tables.TryGetValue(table, out var info))
                {
                    throw new ShopSnapshotException("snapshot.schema_mismatch", $"The snapshot has rows of table '{table}', which its header does not list.");
                }

                var values = root.GetProperty("v");

                // Values are positional, so their count must equal the header's column list, which
                // is the order the writer emitted them in.
                if (values.GetArrayLength() != info.Columns.Count)
                {
                    throw new ShopSnapshotException("snapshot.columns_mismatch", $"A row of '{table}' has {values.GetArrayLength()} values for {info.Columns.Count} columns.");
                }

                if (!insertCache.TryGetValue(table, out var insert))
                {
                    insert = connection.CreateCommand();
                    insert.Transaction = transaction;
                    // Columns are named explicitly in header order rather than relying on table
                    // order, so each @pi binds the i-th value of the line.
                    insert.CommandText =
                        $"INSERT INTO {TableDigest.Quote(table)} ({string.Join(", ", info.Columns.Select(TableDigest.Quote))}) " +
                        $"VALUES ({string.Join(", ", info.Columns.Select((_, i) => "@p" + i.ToString(CultureInfo.InvariantCulture)))})";

                    for (int i = 0; i < info.Columns.Count; i++)
                    {
                        insert.Parameters.Add(new SqliteParameter("@p" + i.ToString(CultureInfo.InvariantCulture), null));
                    }

                    insertCache[table] = insert;
                }

                int n = 0;
                foreach (var value in values.EnumerateArray())
                {
                    // A null from ReadValue becomes DBNull.Value, which is what the parameter
                    // needs to write SQL NULL.
                    insert.Parameters[n++].Value = ReadValue(value) ?? (object)DBNull.Value;
                }

                // A constraint failure throws here and aborts the build through the caller's
                // rollback.
                insert.ExecuteNonQuery();

                counted[table]++;
                total++;
            }
        }
        catch (JsonException ex)
        {
            // JSON errors from parsing or from reading a property's value are reported as one
            // row_invalid error.
            throw new ShopSnapshotException("snapshot.row_invalid", $"A snapshot line is not JSON: {ex.Message}");
        }
        finally
        {
            // The cached commands are disposed whether the loop finished or threw.
            foreach (var command in insertCache.Values)
            {
                command.Dispose();
            }
        }

        if (!sawEnd)
        {
            throw new ShopSnapshotException("snapshot.truncated", "The snapshot ends without its end line: it is incomplete.");
        }

        // For example, a header saying 12 rows for a table with 11 row lines fails even when the
        // end line's total matched.
        foreach (var (table, info) in header.Tables)
        {
            if (counted[table] != info.Rows)
            {
                throw new ShopSnapshotException("snapshot.truncated", $"Table '{table}' has {counted[table]} rows in the snapshot; its header says {info.Rows}.");
            }
        }
    }

    /// <summary>A JSON value to what <c>INSERT</c> writes: null, INTEGER, REAL, TEXT, or a BLOB.</summary>
    public static object? ReadValue(JsonElement value)
    {
        // Mirrors the writer's Value: null, string, number, {"b"} blob, or {"f"} infinity.
        switch (value.ValueKind)
        {
            case JsonValueKind.Null:
                return null;
            case JsonValueKind.String:
                return value.GetString();
            case JsonValueKind.Number:
                var raw = value.GetRawText();
                // A decimal point or exponent means REAL, so "3.0" gives double 3 and "3" gives
                // long 3. This is why the writer's Real appends ".0".
                if (raw.AsSpan().IndexOfAny(['.', 'E', 'e']) >= 0)
                {
                    return double.Parse(raw, NumberStyles.Float, CultureInfo.InvariantCulture);
                }

                // Integers outside the 64-bit range, such as 9223372036854775808, are refused
                // rather than widened to REAL.
                if (!long.TryParse(raw, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var i))
                {
                    throw new ShopSnapshotException("snapshot.value_invalid", $"'{raw}' is not a 64-bit INTEGER.");
                }

                return i;
            case JsonValueKind.Object:
                if (value.TryGetProperty("b", out var blob))
                {
                    // A null base64 string yields an empty byte array.
                    return Convert.FromBase64String(blob.GetString() ?? "");
                }

                if (value.TryGetProperty("f", out var special))
                {
                    // Only the two infinities are encoded this way. NaN is written as plain null
                    // and so never reaches this point.
                    return special.GetString() switch
                    {
                        "Infinity" => double.PositiveInfinity,
                        "-Infinity" => double.NegativeInfinity,
                        _ => throw new ShopSnapshotException("snapshot.value_invalid", "An unknown special REAL."),
                    };
                }
                // An object with neither key falls through to the error, as do booleans and
                // arrays.
                break;
        }
        throw new ShopSnapshotException("snapshot.value_invalid", $"A {value.ValueKind} is not a snapshot value.");
    }

    /// <summary>
    /// Runs one statement with named parameters. A null transaction is used for statements run
    /// before or after the row transaction.
    /// </summary>
    private static void Exec(SqliteConnection connection, SqliteTransaction? transaction, string sql, params (string Name, object? Value)[] parameters)
    {
        using var cmd = connection.CreateCommand();
        cmd.Transaction = transaction;
        cmd.CommandText = sql;
        foreach (var (name, value) in parameters)
        {
            cmd.Parameters.AddWithValue(name, value);
        }

        cmd.ExecuteNonQuery();
    }
}
