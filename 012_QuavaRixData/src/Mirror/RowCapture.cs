using System.Buffers;
using System.Text;
using System.Text.Json;
using QuavaRix.Data.Replication;
using Microsoft.Data.Sqlite;

namespace QuavaRix.Data.Mirror;

/// <summary>
/// Observes the writes one operation commits on the shop's own database and reports, per changed row,
/// what that transaction left behind (I-2).
///
/// On PostgreSQL the triggers record into a temporary table that rides along with the operation's own
/// transaction; PgRowCapture does that half.
/// </summary>
internal abstract class RowCapture : IDisposable
{
    /// <summary>Per-process count of hook calls that found no capture registered.</summary>
    internal static long StrayCallbacks => SqliteRowCapture.StrayCallbacks;
    /// <summary>The mirror tables as they stood when the capture began.</summary>
    protected IReadOnlyDictionary<string, MirrorTable> Tables { get; }
    /// <summary>
    /// Why capture could not be trusted for this write. Captured-so-far rows must NOT be appended as a
    /// delta in that state; the next sync snapshots instead (mirror taxonomy: capture_failed).
    /// </summary>
    protected string? Failure { get; set; }
    /// <summary>
    /// Only Finish and SetCaptured set this, so it reads 0 until the capture finishes.
    /// </summary>
    public int Captured { get; private set; }
    /// <summary>Two-way path (I-10): accepted datasets are handed here instead of being queued for upload.</summary>
    protected IChangeSink? Sink { get; init; }

    /// <summary>
    /// The leading control character keeps this marker distinct from any real exception message
    /// stored in Failure.
    /// </summary>
    protected const string SchemaChanged = "\u0001schema";
    private readonly string? _schemaVersion;
    private readonly string _schemaSignature;

    protected RowCapture(IReadOnlyDictionary<string, MirrorTable> tables, MirrorSchema schema)
    {
        Tables = tables;
        _schemaVersion = schema.Version;
        _schemaSignature = schema.Signature;
    }

    protected string StartSignature => _schemaSignature;

    protected abstract (IReadOnlyList<Touched> Touched, string? Version) Collect(DbSession session);

    protected abstract List<byte[]> Images(DbSession session, MirrorSchema schema, IReadOnlyList<Touched> touched);

    /// <summary>Null when capture could not be started for this connection — the write proceeds unobserved.</summary>
    public static RowCapture? TryStart(DbSession session, MirrorSchema schema, IChangeSink? sink = null)
    {
        // Two-way sync never falls back to an unobserved write: any setup failure propagates and
        // fails the save.
        if (sink is not null)
        {
            // Two-way rides PostgreSQL triggers (D-2026-10-19-3): the journal commits with the write.
            if (session.Backend is not Postgres.PgBackend operationBackend)
                throw new NotSupportedException("Two-way sync needs the shop's database on PostgreSQL (D-2026-10-19-3).");
            return PgRowCapture.Start(session, operationBackend, schema, sink);
        }
        try
        {
            if (session.Backend is not Postgres.PgBackend backend)
                return SqliteRowCapture.Start(session, schema);
            return PgRowCapture.Start(session, backend, schema);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // This inner guard keeps a failure while recording the snapshot demand from masking
            // the original error.
            try
            {
                // Building the capture looked at the schema before failing: the next attempt must read again
                // rather than reuse a maybe-wrong entry.
                schema.Forget();
                // An aborted transaction's failure is the one the write itself will produce next.
                if (session.Backend is Postgres.PgBackend pg && pg.Aborted) return null;
                // A capture that could not start forces a snapshot, because this write will go out
                // without a delta.
                MirrorState.RequireSnapshot(session, "capture_failed: " + ex.Message);
            }
            catch (SqliteException) { /* a write that failed this deeply already failed for a reason */ }
            return null;
        }
    }

    /// <summary>
    /// Reads what the write left behind and appends the changed rows' images to the outbox, or records
    /// that the next sync must take a snapshot.
    /// </summary>
    public void Finish(DbSession session, MirrorSchema schema)
    {
        IReadOnlyList<Touched> touched;
        string? schemaVersion;
        // After an abort nothing is written and the triggers' records are already gone, so there
        // is nothing to report.
        if (session.Backend is Postgres.PgBackend pg && pg.Aborted) return;
        if (Sink is not null) { FinishTwoWay(session, schema, _schemaVersion!); return; }
        try
        {
            (touched, schemaVersion) = Collect(session);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Keeps the first failure; SchemaChanged or an earlier message is not overwritten.
            if (Failure is null) Failure = ex.Message;
            TryRecover(session);
            touched = Array.Empty<Touched>();
            // Using the start version makes the schema check below a no-op when collection failed.
            schemaVersion = _schemaVersion;
        }
        Captured = touched.Count;

        // DDL inside the tracked operation would outlive the row work captured against the old shape.
        // The schema check runs regardless of whether rows were captured.
        if (schemaVersion is not null && schemaVersion != _schemaVersion)
        {
            schema.Current(session, schemaVersion, reload: false);
            if (schema.Signature != _schemaSignature && Failure is null) Failure = SchemaChanged;
        }

        // A write that changed no rows and kept the schema leaves no outbox entry.
        if (touched.Count == 0 && Failure is null) return;

        if (Failure is null)
        {
            try
            {
                // Images are built and appended in one step, so a failure midway leaves Failure
                // set and the snapshot demanded.
                Append(session, Images(session, schema, touched));
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                Failure = ex.Message;
                TryRecover(session);
            }
        }
        if (Failure is not null)
        {
            try
            {
                MirrorState.RequireSnapshot(session, Failure == SchemaChanged ? "schema_changed" : "capture_failed: " + Failure);
                // The commit notification is registered once per session, even when several
                // captures fail in it.
                if (!session.AppendedOutbox)
                {
                    session.AppendedOutbox = true;
                    session.AfterCommit(session.Database.NotifyOutboxCommitted);
                }
            }
            catch (SqliteException) { }
        }
    }

    protected virtual void FinishTwoWay(DbSession session, MirrorSchema schema, string version) =>
        throw new NotSupportedException("Two-way sync needs the shop's database on PostgreSQL.");

    /// <summary>
    /// Image of an identity-keyed row: an upsert while the row exists, otherwise a delete under the uuid its
    /// identity range maps it to — none for a row this write inserted itself.
    /// </summary>
    protected static void Identity<TRow>(List<byte[]> rows, DbSession session, MirrorTable table, IdentityRanges ranges, Touched touched, TRow? row)
        where TRow : class, IMirrorRow
    {
        if (row is not null)
        {
            var uuid = RowIdentity.For(session, table.Name, touched.RowId);
            rows.Add(MirrorRows.Serialize(w => MirrorRows.WriteUpsert(w, table, touched.RowId, uuid, null, row, 0)));
            return;
        }
        // A row inserted and deleted by this same write needs no image at all.
        if (touched.InsertedHere) return;
        var deleted = ranges.UuidFor(table.Name, touched.RowId);
        // A deleted row with no uuid in any identity range produces no delete image.
        if (deleted is not null)
            rows.Add(MirrorRows.Serialize(w => MirrorRows.WriteDelete(w, table, touched.RowId, deleted, null)));
    }

    /// <summary>
    /// A group's delta leaves the machine already complete, and a transaction too big for one event becomes a
    /// sequence of parts sharing one txn.
    /// </summary>
    private static void Append(DbSession session, List<byte[]> rows)
    {
        if (rows.Count == 0) return;
        var txn = Core.Ids.New(session.Database.Clock.Now);
        // The part budget counts row bytes plus one separator byte between rows, not the JSON
        // envelope Payload adds.
        var parts = Split(rows, 409472);
        for (var i = 0; i < parts.Count; i++)
            Outbox.AppendJson(session, "rows.changed", "changeset", txn, Payload(txn, i + 1, parts.Count, parts[i]));
    }

    /// <summary>
    /// Group whole rows into parts no larger than <paramref name="budget"/>. A row larger than that won't fit
    /// any part and is shipped alone.
    /// </summary>
    internal static List<List<byte[]>> Split(List<byte[]> rows, int budget)
    {
        var parts = new List<List<byte[]>>();
        var current = new List<byte[]>();
        long size = 0;
        foreach (var row in rows)
        {
            // An empty part always accepts the next row, so a row over the budget still goes out
            // alone instead of looping.
            if (current.Count > 0 && size + 1 + row.Length > budget)
            {
                parts.Add(current);
                current = new List<byte[]>();
                size = 0;
            }
            // Separators are counted only between rows; for example, rows of 10 and 20 bytes total
            // 31.
            size += (current.Count > 0 ? 1 : 0) + row.Length;
            current.Add(row);
        }
        // The last part is always added, so an empty input yields one empty part; Append returns
        // before that case.
        parts.Add(current);
        return parts;
    }

    private static string Payload(string txn, int part, int parts, List<byte[]> rows)
    {
        // The initial capacity is a hint only; the writer grows if the 128-byte envelope allowance
        // is exceeded.
        var size = rows.Sum(r => r.Length + 1) + 128;
        var buffer = new ArrayBufferWriter<byte>(size);
        using (var w = new Utf8JsonWriter(buffer, MirrorRows.WriterOptions))
        {
            w.WriteStartObject();
            w.WriteNumber("format", 1);
            w.WriteString("txn", txn);
            w.WriteNumber("part", part);
            w.WriteNumber("parts", parts);
            w.WriteStartArray("rows");
            // Rows are written raw without validation, so each one must already be a complete JSON
            // value from MirrorRows.Serialize.
            foreach (var row in rows) w.WriteRawValue(row, skipInputValidation: true);
            w.WriteEndArray();
            w.WriteEndObject();
        }
        return Encoding.UTF8.GetString(buffer.WrittenSpan);
    }

    protected virtual void Recover(DbSession session)
    {
    }

    private void TryRecover(DbSession session)
    {
        try { Recover(session); }
        catch (Exception ex) when (ex is not OutOfMemoryException) { /* recovery is best-effort */ }
    }

    /// <summary>Used by the PostgreSQL capture, whose drain is a single server round-trip.</summary>
    protected void SetCaptured(int rows) => Captured = rows;

    public virtual void Stop()
    {
    }

    public void Dispose() => Stop();

    /// <summary>One changed row, in origin order. <paramref name="RowId"/> is 0 for PRIMARY KEY-only rows.</summary>
    protected internal sealed record Touched(string Table, long RowId, IReadOnlyList<object?>? Key, bool InsertedHere);
}
