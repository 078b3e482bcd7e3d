using System.Data.Common;
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.Json.Nodes;
using QuavaRix.Data.Engines;
using QuavaRix.Data.Postgres;
using Microsoft.Data.Sqlite;

namespace QuavaRix.Data.Mirror;

/// <summary>
/// A gzip-compressed shop snapshot. The first line is a JSON header with the schema, a digest
/// per table and the AUTOINCREMENT sequences. Every line after it is one row, and the last
/// line is the end marker. Device-local tables travel empty and password columns are cleared.
/// </summary>
public static partial class ShopSnapshot
{
    /// <summary>2: full precision. Format 1 rounds REAL to 6 places and so cannot build a copy.</summary>
    public const int Format = 2;

    public const string Kind = "quavarix.shop";

    /// <summary>
    /// A snapshot of <paramref name="session"/> into <paramref name="output"/>, gzip-compressed,
    /// and the header it wrote.
    ///
    /// Read the live database through a session the caller already has open.
    ///
    /// <para>
    /// Rows of <see cref="DeviceLocalTables"/> are not carried: those tables arrive empty.
    /// </para>
    /// </summary>
    public static Header Write(
        DbSession session,
        Stream output,
        IReadOnlyDictionary<string, string>? figures = null,
        string? appVersion = null)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(output);

        var schema = SchemaEntries(session);
        var tables = SchemaInfo.TablesInCreationOrder(session).Where(t => !IsInternal(t)).ToList();
        var userVersion = SchemaInfo.UserVersion(session);
        var sequences = session.TableExists("sqlite_sequence")
            ? session
                .Query("SELECT name, seq FROM sqlite_sequence ORDER BY name")
                .ToDictionary(r => r.TextOrEmpty("name"), r => r.Long("seq"), StringComparer.Ordinal)
            : new Dictionary<string, long>(StringComparer.Ordinal);

        // The body is rows in arbitrary number and length. The header holds a digest per table,
        // which needs every row, yet it is first on the wire. The body is written out to a
        // temporary file and the header is laid in front of it last.
        var bodyPath = Path.Combine(Path.GetTempPath(), $"quavarix-snapshot-{Guid.NewGuid():N}.part");
        var infos = new Dictionary<string, TableInfo>(StringComparer.Ordinal);
        long total = 0;

        try
        {
            {
                // CreateNew never overwrites: a GUID-named file that already exists makes the
                // write fail rather than mix two bodies.
                using var bodyFile = new FileStream(
                    bodyPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1 << 16);
                using var bodyText = new StreamWriter(
                    bodyFile, new UTF8Encoding(false), 1 << 16);

                foreach (var table in tables)
                {
                    var info = session.Columns(table);
                    var names = info.Select(c => c.Name).ToList();
                    // The digest sees the columns sorted by ordinal name, while the body keeps the
                    // table's own column order; Ordinal maps each sorted name back to its place in
                    // a row.
                    var sorted = names.Select((n, i) => (Name: n, Ordinal: i)).OrderBy(p => p.Name, StringComparer.Ordinal).ToList();
                    var pk = info.Where(c => c.PrimaryKeyIndex > 0).OrderBy(c => c.PrimaryKeyIndex)
                        .Select(c => TableDigest.Quote(c.Name)).ToList();

                    var order = pk.Count > 0
                        ? string.Join(", ", pk)
                        // With no primary key SQLite streams in rowid order. PostgreSQL has no
                        // rowid, so the rows are fetched ordered by their ordinal-sorted names
                        // to keep the stream reproducible.
                        : session.Engine == DbEngineKind.Sqlite
                            ? "rowid"
                            : string.Join(", ", sorted.Select(p => TableDigest.Quote(p.Name)));

                    // users: a snapshot carries no password.
                    var sanitize = string.Equals(table, "users", StringComparison.OrdinalIgnoreCase)
                        ? info.Select(c => PasswordColumns.Contains(c.Name) ? (c.NotNull ? string.Empty : null) : Keep).ToArray()
                        : null;

                    long rows = 0;

                    IEnumerable<object[]> Stream()
                    {
                        // The table is still listed in the header with zero rows and the digest of
                        // no rows, so the reader builds it empty and checks that it is empty.
                        if (DeviceLocalTables.Contains(table))
                        {
                            yield break;
                        }

                        foreach (var raw in session.Backend.Stream(
                            $"SELECT {string.Join(", ", names.Select(TableDigest.Quote))} FROM {TableDigest.Quote(table)} ORDER BY {order}"))
                        {
                            if (sanitize != null)
                            {
                                for (int i = 0; i < raw.Length; i++)
                                {
                                    if (!ReferenceEquals(sanitize[i], Keep))
                                    {
                                        // A NOT NULL password column gets an empty string rather
                                        // than null, so the row still inserts on the reading side.
                                        raw[i] = sanitize[i]!;
                                    }
                                }
                            }

                            // The line is written before the row is yielded, so the body holds
                            // exactly the rows the digest consumes and the count matches both.
                            rows++;
                            bodyText.Write("{\"t\":");
                            bodyText.Write(System.Text.Json.JsonSerializer.Serialize(table));
                            bodyText.Write(",\"v\":");
                            WriteValues(bodyText, raw);
                            bodyText.Write("}\n");
                            // The row handed to the digest is a sorted copy; raw keeps the body's
                            // column order.
                            yield return sorted.Select(p => raw[p.Ordinal]).ToArray();
                        }
                    }

                    // Stream() is lazy: the query runs and the body lines are written only as
                    // ComputeRows enumerates, so the digest must read every row or the body and
                    // count fall short.
                    var digest = TableDigest.ComputeRows(table, sorted.Select(p => p.Name).ToList(), Stream());
                    infos[table] = new TableInfo(names, rows, digest.Sha256);
                    total += rows;
                }

                // The end line carries the total across all tables; the reader checks it to catch
                // a cut-off file.
                bodyText.Write("{\"end\":true,\"rows\":");
                bodyText.Write(total.ToString(CultureInfo.InvariantCulture));
                bodyText.Write("}\n");
            }

            var header = new Header(
                Format,
                DateTimeOffset.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture),
                appVersion,
                userVersion,
                schema,
                infos,
                sequences,
                figures);

            // leaveOpen keeps the caller's stream usable; the gzip footer is written only when
            // this block disposes, so nothing may be returned before it closes.
            using (var gz = new GZipStream(output, CompressionLevel.Fastest, leaveOpen: true))
            {
                // The header is one line with no raw newline, since JSON escapes them in strings;
                // the reader takes it with a single ReadLine.
                var headerLine = Encoding.UTF8.GetBytes(HeaderJson(header) + "\n");
                gz.Write(headerLine);
                using var bodyIn = File.OpenRead(bodyPath);
                bodyIn.CopyTo(gz);
            }

            return header;
        }
        finally
        {
            // Runs on success and failure, so the uncompressed body never stays in the temp
            // folder.
            File.Delete(bodyPath);
        }
    }

    private static List<SchemaEntry> SchemaEntries(DbSession session)
    {
        if (session.Engine == DbEngineKind.PostgreSql)
        {
            return PgSqliteMaster.Entries(session)
                .Where(e => e.Sql != null && !IsInternal(e.Name) && !IsInternal(e.TableName))
                .Select(e => new SchemaEntry(e.Type, e.Name, e.TableName, e.Sql!))
                .ToList();
        }

        // ORDER BY rowid keeps creation order, so a table is created before its indexes when the
        // copy is rebuilt.
        return session
            .Query("SELECT type, name, tbl_name, sql FROM sqlite_master WHERE sql IS NOT NULL AND type IN ('table', 'index') ORDER BY rowid")
            .Select(r => new SchemaEntry(r.TextOrEmpty("type"), r.TextOrEmpty("name"), r.TextOrEmpty("tbl_name"), r.TextOrEmpty("sql")))
            .Where(e => !IsInternal(e.Name) && !IsInternal(e.TableName))
            .ToList();
    }

    /// <summary>
    /// Catches sqlite_sequence, sqlite_stat1 and the autoindexes SQLite makes itself; those are
    /// rebuilt by the engine, not copied.
    /// </summary>
    private static bool IsInternal(string name) =>
        name.StartsWith("sqlite_", StringComparison.OrdinalIgnoreCase);

    private static void WriteValues(TextWriter writer, object?[] values)
    {
        writer.Write('[');
        for (int i = 0; i < values.Length; i++)
        {
            if (i > 0)
            {
                writer.Write(',');
            }
            writer.Write(Value(values[i]));
        }
        writer.Write(']');
    }

    public static string Value(object? value)
    {
        // Storage classes only: an int, decimal or DateTime throws here, so the backend must hand
        // back long, double, string or byte[].
        return value switch
        {
            null or DBNull => "null",
            long v => v.ToString(CultureInfo.InvariantCulture),
            double d when double.IsPositiveInfinity(d) => "{\"f\":\"Infinity\"}",
            double d when double.IsNegativeInfinity(d) => "{\"f\":\"-Infinity\"}",
            // SQLite stores a NaN as NULL, so one cannot be read into a REAL column.
            double d when double.IsNaN(d) => "null",
            double d => Real(d),
            string s => System.Text.Json.JsonSerializer.Serialize(s),
            byte[] b => "{\"b\":\"" + Convert.ToBase64String(b) + "\"}",
            _ => throw new ArgumentException($"A snapshot value must be a storage-class value, not {value.GetType().Name}."),
        };
    }

    /// <summary>
    /// A REAL always carries a decimal point or an exponent, so its parser reads a REAL and
    /// not an INTEGER.
    /// </summary>
    public static string Real(double d)
    {
        var s = d.ToString("R", CultureInfo.InvariantCulture);
        // "R" prints 3 as "3", which the reader would take as INTEGER 3; it becomes "3.0". 1E+20
        // already has an exponent and stays as is.
        return s.AsSpan().IndexOfAny(['.', 'E', 'e']) < 0 ? s + ".0" : s;
    }

    private static string HeaderJson(Header header)
    {
        var obj = new JsonObject
        {
            ["format"] = header.Format,
            ["kind"] = Kind,
            ["created_at"] = header.CreatedAt,
            ["app_version"] = header.AppVersion,
            ["user_version"] = header.UserVersion,
            ["schema"] = new JsonArray(header.Schema.Select(e => (JsonNode)new JsonObject
            {
                ["type"] = e.Type,
                ["name"] = e.Name,
                ["tbl_name"] = e.TableName,
                ["sql"] = e.Sql,
            }).ToArray()),
            ["tables"] = new JsonObject(header.Tables.Select(t => new KeyValuePair<string, JsonNode?>(t.Key, new JsonObject
            {
                ["columns"] = new JsonArray(t.Value.Columns.Select(c => (JsonNode)JsonValue.Create(c)!).ToArray()),
                ["rows"] = t.Value.Rows,
                ["digest"] = t.Value.Digest,
            }))),
            ["sequences"] = new JsonObject(header.Sequences.Select(s => new KeyValuePair<string, JsonNode?>(s.Key, JsonValue.Create(s.Value)))),
            ["figures"] = header.Figures == null ? null : new JsonObject(header.Figures.Select(f => new KeyValuePair<string, JsonNode?>(f.Key, JsonValue.Create(f.Value)))),
        };

        return obj.ToJsonString();
    }

    /// <summary>
    /// Tables whose rows stay on the device that wrote them; a snapshot carries them empty.
    /// </summary>
    public static readonly IReadOnlySet<string> DeviceLocalTables = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "v2_sync_outbox", "v2_sync_inbox", "v2_sync_state", "v2_device",
        "v2_user_credentials", "v2_counters", "v2_counter_commits", "v2_sync_changes",
        "v2_sync_held", "v2_whatsapp_outbox", "v2_whatsapp_optouts"
    };

    public static readonly IReadOnlySet<string> PasswordColumns = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "password", "password_hash", "pin", "salt"
    };

    private static readonly object Keep = new();

    public sealed record TableInfo(IReadOnlyList<string> Columns, long Rows, string Digest);

    public sealed record SchemaEntry(string Type, string Name, string TableName, string Sql);

    public sealed record Header(
        int Format,
        string CreatedAt,
        string? AppVersion,
        long UserVersion,
        IReadOnlyList<SchemaEntry> Schema,
        IReadOnlyDictionary<string, TableInfo> Tables,
        IReadOnlyDictionary<string, long> Sequences,
        IReadOnlyDictionary<string, string>? Figures);
}
