using System.Globalization;
using System.Text;
using System.Text.Json;
using QuavaRix.Data.Mirror;
using QuavaRix.Data.Postgres;

namespace QuavaRix.Data.Replication;

/// <summary>
/// The master's own mirror feed.
///
/// The master is the one database with nothing to mirror FROM — it IS the shared
/// database — so its mirror is the master table itself, and <see cref="MasterFeed"/>
/// (which reads the append-only log) is the feed. Every row is produced by the SAME
/// <see cref="MirrorRows"/> the log mirror uses.
///
/// A user is sent sanitised (its credential columns nulled): a shop PC must not get
/// the shared login hash to take offline.
/// </summary>
public static class MasterMirror
{
    /// <summary>The master's rows after <paramref name="after"/>, grouped by log entry, as the feed JSON.</summary>
    public static string Json(DbSession session, long after, int limit)
    {
        ArgumentNullException.ThrowIfNull(session);
        if (session.Backend is not PgBackend)
        {
            throw new NotSupportedException("The master copy runs on PostgreSQL.");
        }

        // One entry past the limit is fetched only to learn whether more follow; with limit 100,
        // 101 are asked for and "more" is true when 101 come back.
        var entries = MasterFeed.Read(session, after, limit + 1);
        var more = entries.Count > limit;
        // Tables with no mirror table are left out of the feed below, so a log entry can ship with
        // an empty rows array.
        var mirrorTables = MirrorRows.Tables(session);
        var json = new StringBuilder("{\"entries\":[");
        var first = true;
        foreach (var entry in entries.Take(limit))
        {
            json.Append(first ? string.Empty : ",")
                .Append("{\"seq\":").Append(entry.Seq.ToString(CultureInfo.InvariantCulture))
                .Append(",\"writer\":").Append(entry.Writer.ToString(CultureInfo.InvariantCulture))
                .Append(",\"rows\":[");
            first = false;
            var firstRow = true;
            foreach (var row in entry.Rows)
            {
                if (!mirrorTables.TryGetValue(row.Table, out var table))
                {
                    // Skipping keeps the entry and its seq in the feed, so a reader's position
                    // still advances past it.
                    continue; // the log outlives the mirror tables behind it.
                }

                var payload = Row(session, table, row);
                if (payload is null)
                {
                    continue;
                }

                // Each payload is already serialized JSON, so it is spliced in as text rather than
                // re-encoded.
                json.Append(firstRow ? string.Empty : ",").Append(Encoding.UTF8.GetString(payload));
                firstRow = false;
            }

            json.Append("]}");
        }

        // The head is read after the entries, so it can be later than the last seq shipped even
        // when more is false.
        json.Append("],\"head\":").Append(MasterFeed.Head(session).ToString(CultureInfo.InvariantCulture))
            .Append(",\"more\":").Append(more ? "true" : "false").Append('}');
        return json.ToString();
    }

    /// <summary>
    /// One master row, in the same shape a client's mirror ships. A row that is gone
    /// (its uuid no longer on the server) is skipped, so a reader sees the gap.
    /// A user's secret columns are nulled here.
    /// </summary>
    private static byte[]? Row(DbSession session, MirrorTable table, FeedRow row)
    {
        if (table.HasIdentity)
        {
            // An identity row without an id is looked up as id 0.
            var id = row.Id.GetValueOrDefault();
            var uuid = RowIdentity.Peek(session, table.Name, id);
            if (uuid is null)
            {
                // A row whose uuid is gone yields nothing, which leaves a gap a reader can see.
                return null;
            }

            if (row.Values is null)
            {
                // A null Values means the log entry is a delete; only the identity and uuid go
                // out.
                return MirrorRows.Serialize(w => MirrorRows.WriteDelete(w, table, id, uuid, null));
            }

            // Every upsert passes through the credential nulling before it is serialized, for
            // identity and keyed tables alike.
            var values = WithPasswordsNull(table.Name, row.Values);
            var parameters = new ValuesMirrorRow(values.Keys.ToList(), values.Values.ToArray());
            return MirrorRows.Serialize(w => MirrorRows.WriteUpsert(w, table, id, uuid, null, parameters));
        }

        // A single-column key ships as its plain key text; a composite key ships as a JSON array
        // of key texts, and a missing key as an empty array.
        var keyText = table.KeyColumns.Count == 1
            ? MirrorRows.KeyText(row.Key?[0])
            : JsonSerializer.Serialize(
                (row.Key ?? Array.Empty<object?>()).Select(MirrorRows.KeyText).ToArray());
        if (row.Values is null)
        {
            return MirrorRows.Serialize(w => MirrorRows.WriteDelete(w, table, null, null, keyText));
        }

        var keyed = WithPasswordsNull(table.Name, row.Values);
        var normalised = new ValuesMirrorRow(keyed.Keys.ToList(), keyed.Values.ToArray());
        return MirrorRows.Serialize(w => MirrorRows.WriteUpsert(w, table, null, null, keyText, normalised));
    }

    /// <summary>The row with its credential columns nulled, for a user — the master copy's rule: the login hash never leaves the database.</summary>
    private static Dictionary<string, object?> WithPasswordsNull(string table, IReadOnlyDictionary<string, object?> values)
    {
        // The copy keeps the caller's dictionary untouched and matches column names regardless of
        // case, so the nulled columns replace any casing already present.
        var result = new Dictionary<string, object?>(values, StringComparer.OrdinalIgnoreCase);
        if (table.Equals("users", StringComparison.OrdinalIgnoreCase))
        {
            foreach (var column in MirrorRows.SanitisedUserColumns)
            {
                // Assigning adds the column if the row lacked it, so a user row always carries the
                // credential columns as null.
                result[column] = null;
            }
        }

        return result;
    }
}
