using System.Globalization;
using System.Text;
using System.Text.Json;
using QuavaRix.Data.Postgres;
using Npgsql;

namespace QuavaRix.Data.Replication;

/// <summary>
/// The master's whole content for the tables a PC copies, as one consistent
/// picture: the answered log's head and every checked table's rows, all read
/// inside one transaction. This is what a new PC downloads in place of a
/// backup file.
/// </summary>
public sealed class MasterCopy
{
    private const long WriterInfoWebDefault = 1L;

    private MasterCopy(long seq, IReadOnlyDictionary<string, IReadOnlyList<Dictionary<string, object?>>> tables)
    {
        Seq = seq;
        Tables = tables;
    }

    /// <summary>The answered log's head: the PC's next pull starts after it.</summary>
    public long Seq { get; }

    /// <summary>Rows of every checked table, keyed by table name, each in its
    /// primary-key order so the two ends digest from the same sequence.</summary>
    public IReadOnlyDictionary<string, IReadOnlyList<Dictionary<string, object?>>> Tables { get; }

    /// <summary>True when the answered log already carries a transaction.</summary>
    public static bool Answered(AgroDatabase master, string txn) =>
        master.Read(s => MasterFeed.FindOrigin(s, txn) != null);

    /// <summary>Reads the copy from the master in one transaction.</summary>
    public static MasterCopy Take(AgroDatabase master)
    {
        ArgumentNullException.ThrowIfNull(master);
        // Sent as the built-in admin web identity (writer 1).
        using var forceWriter = new TenantWrite(WriterInfoWebDefault, "sync.download").Begin();
        // A write transaction is used instead of a read so the log head and every table come from
        // one consistent snapshot.
        return master.Write(session =>
        {
            if (session.Backend is not PgBackend b)
                throw new NotSupportedException("The master copy runs on PostgreSQL.");
            long seq = MasterFeed.Head(session);
            SyncSchema schema = SyncSchema.Of(b);
            var tables = new Dictionary<string, IReadOnlyList<Dictionary<string, object?>>>(StringComparer.OrdinalIgnoreCase);
            foreach (TableShape shape in schema.Tables.OrderBy(t => t.Name, StringComparer.Ordinal))
            {
                string orderBy = string.Join(", ", shape.Keys.Select(PgCapture.Quote));
                var rows = new List<Dictionary<string, object?>>();
                foreach (DbRow row in session.Query(
                    "SELECT * FROM " + PgCapture.Quote(shape.Name) + " ORDER BY " + orderBy))
                {
                    var dict = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
                    // Password columns are dropped here, matching the digest, which also leaves
                    // them out.
                    foreach (string c in shape.Columns.Where(c => !SyncTables.IsPasswordColumn(shape.Name, c)))
                        dict[c] = row.Raw(c);
                    // A PC's own device settings (printer, current book) are not
                    // the shop's content and must not arrive in its store: the
                    // whole point is that each PC keeps its own.
                    if (shape.Name.Equals("settings", StringComparison.OrdinalIgnoreCase)
                        && SyncTables.IsDeviceSetting(dict.GetValueOrDefault("key") as string)) continue;
                    rows.Add(dict);
                }
                tables[shape.Name] = rows;
            }
            return new MasterCopy(seq, tables);
        });
    }

    /// <summary>Streams the master's copy as one JSON document while the
    /// picture is read, so no full copy of the answered content is ever
    /// buffered on the cloud's memory — one row is. Returns the row count.
    /// Tables and keys are written in the sorted order the reader expects.</summary>
    public static long WriteJson(AgroDatabase master, TextWriter writer)
    {
        ArgumentNullException.ThrowIfNull(master);
        ArgumentNullException.ThrowIfNull(writer);
        using var forceWriter = new TenantWrite(WriterInfoWebDefault, "sync.download").Begin();
        return master.Write(session =>
        {
            if (session.Backend is not PgBackend b)
                throw new NotSupportedException("The master copy runs on PostgreSQL.");
            long seq = MasterFeed.Head(session);
            SyncSchema schema = SyncSchema.Of(b);
            // The header is written before any row, so a failure partway leaves a truncated
            // document that Parse rejects on its row count.
            writer.Write("{\"format\":\"" + MasterCopy.WireFormat + "\",\"version\":1,"
                + "\"seq\":" + seq.ToString(CultureInfo.InvariantCulture) + ",\"tables\":{");
            long rows = 0;
            bool firstTable = true;
            var sb = new StringBuilder(512);
            foreach (TableShape shape in schema.Tables.OrderBy(t => t.Name, StringComparer.Ordinal))
            {
                // JsonSerializer escapes the table name as a JSON string.
                writer.Write((firstTable ? string.Empty : ",") + JsonSerializer.Serialize(shape.Name) + ":[");
                firstTable = false;
                var columns = shape.Columns.Where(c => !SyncTables.IsPasswordColumn(shape.Name, c)).ToList();
                bool skipDeviceSettings = shape.Name.Equals("settings", StringComparison.OrdinalIgnoreCase);
                string orderBy = string.Join(", ", shape.Keys.Select(PgCapture.Quote));
                bool firstRow = true;
                foreach (object?[] values in session.Backend.Stream(
                    $"SELECT {string.Join(", ", columns.Select(PgCapture.Quote))} FROM {PgCapture.Quote(shape.Name)} ORDER BY {orderBy}"))
                {
                    var row = new Dictionary<string, object?>(columns.Count, StringComparer.OrdinalIgnoreCase);
                    for (int i = 0; i < columns.Count; i++) row[columns[i]] = values[i];
                    // A PC's own device settings never travel: they are not the
                    // shop's content and must not reach the PC's store.
                    if (skipDeviceSettings && SyncTables.IsDeviceSetting(row.GetValueOrDefault("key") as string)) continue;
                    // One builder is reused and cleared for each row, so memory holds a single row
                    // at a time.
                    sb.Clear();
                    ChangeSet.AppendValues(sb, row);
                    writer.Write(firstRow ? string.Empty : ",");
                    writer.Write(sb);
                    firstRow = false;
                    rows++;
                }
                writer.Write(']');
            }
            // The total row count is written last as a trailer. Parse checks it to detect a copy
            // that was cut short.
            writer.Write("},\"rows\":" + rows.ToString(CultureInfo.InvariantCulture) + "}");
            return rows;
        });
    }

    /// <summary>Writes the copy as one JSON document for the PC to apply into
    /// its own database: the answered-log head and every table's rows in their
    /// wire types.</summary>
    public void WriteJson(TextWriter writer)
    {
        ArgumentNullException.ThrowIfNull(writer);
        writer.Write("{\"format\":\"" + WireFormat + "\",\"version\":1,"
            + "\"seq\":" + Seq.ToString(CultureInfo.InvariantCulture) + ",\"tables\":{");
        long rows = 0;
        bool firstTable = true;
        foreach (KeyValuePair<string, IReadOnlyList<Dictionary<string, object?>>> table
            in Tables.OrderBy(t => t.Key, StringComparer.Ordinal))
        {
            writer.Write((firstTable ? string.Empty : ",") + JsonSerializer.Serialize(table.Key) + ":[");
            firstTable = false;
            for (int i = 0; i < table.Value.Count; i++)
            {
                var sb = new StringBuilder(256);
                ChangeSet.AppendValues(sb, table.Value[i]);
                writer.Write(i == 0 ? string.Empty : ",");
                writer.Write(sb);
                rows++;
            }
            writer.Write(']');
        }
        writer.Write("},\"rows\":" + rows.ToString(CultureInfo.InvariantCulture) + "}");
    }

    /// <summary>The carrier's wire name.</summary>
    public const string WireFormat = "quavarix-master-copy";

    /// <summary>Reads a document <see cref="WriteJson(TextWriter)"/> wrote.</summary>
    public static MasterCopy Parse(System.Text.Json.JsonElement root)
    {
        // The format, seq, tables and rows properties must all be present. The version field is
        // not checked.
        if (!root.TryGetProperty("format", out System.Text.Json.JsonElement f) || f.GetString() != WireFormat
            || !root.TryGetProperty("seq", out System.Text.Json.JsonElement seq)
            || !root.TryGetProperty("tables", out System.Text.Json.JsonElement tablesEl)
            || !root.TryGetProperty("rows", out System.Text.Json.JsonElement rowsEl))
            throw new System.IO.InvalidDataException("This is not a copy of the shop from QuavaRix Cloud.");
        var tables = new Dictionary<string, IReadOnlyList<Dictionary<string, object?>>>(StringComparer.OrdinalIgnoreCase);
        long rows = 0;
        foreach (System.Text.Json.JsonProperty t in tablesEl.EnumerateObject())
        {
            var list = new List<Dictionary<string, object?>>();
            foreach (System.Text.Json.JsonElement r in t.Value.EnumerateArray())
            { list.Add(ChangeSet.ReadValues(r)); rows++; }
            tables[t.Name] = list;
        }
        // A count mismatch means the stream was cut or altered, so the copy is refused rather than
        // partly applied.
        if (rows != rowsEl.GetInt64())
            throw new System.IO.InvalidDataException("The copy of the shop arrived incomplete; it is downloaded again.");
        return new MasterCopy(seq.GetInt64(), tables);
    }
}
