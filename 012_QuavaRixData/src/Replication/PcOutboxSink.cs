using System;
using System.Collections.Generic;
using System.Linq;
using QuavaRix.Core;
using QuavaRix.Data.Mirror;

namespace QuavaRix.Data.Replication;

/// <summary>
/// The writer side of replication. A workstation appends its changes to a local queue; the
/// sync worker drains it and pushes the queue to the server.
/// </summary>
/// <remarks>
/// <para>
/// Both the change row and the outbox message are written inside the caller's own session, so
/// they commit or roll back with the business operation itself: a voided sale cannot leave a
/// change behind, and a synchronisation that fails halfway cannot leave a sale without one.
/// The POS does not wait for the server — it reads from its own database whether the server
/// is reachable at all.
/// </para>
/// <para>
/// This is change capture done at the repository-application level, which is what every
/// mutation already goes through. Credentials are not part of it — a workstation does not
/// push them back.
/// </para>
/// </remarks>
public sealed class PcOutboxSink(long writer) : IChangeSink
{
    /// <summary>
    /// The table the pending changes of a workstation wait in, to be read by the sync worker.
    /// Each row is one complete change payload — see <see cref="ChangeSet.Payload"/> — and
    /// carries its own transaction, so retrying the push is always safe.
    /// </summary>
    public const string ChangesTable = "v2_sync_changes";

    public long Writer { get; } = writer;

    public long WriterOf(DbSession session) => Writer;

    public void Accept(DbSession session, ChangeSet changes)
    {
        // v2_user_credentials is part of the closed rule set and a workstation would capture
        // credential rotations; individual tokens remain on the issuing workstation.
        if (changes.Rows.Any(r => r.Table.Equals("v2_user_credentials", StringComparison.OrdinalIgnoreCase)))
        {
            // The incoming set is left untouched; a new one is built without credential rows.
            changes = new ChangeSet { Txn = changes.Txn, Writer = changes.Writer,
                Rows = [.. changes.Rows.Where(r => !r.Table.Equals("v2_user_credentials", StringComparison.OrdinalIgnoreCase))],
            };
        }

        // A change that held only credential rows, or nothing, writes neither outbox messages nor
        // a changes-table row.
        if (changes.Rows.Count == 0)
        {
            return;
        }

        // Serialize each row first, then cut the transaction into pieces that fit a request.
        List<List<byte[]>> pieces = Split([.. changes.Rows.Select(ChangeSet.Serialize)], 409408);
        for (int number = 0; number < pieces.Count; number++)
        {
            Outbox.AppendJson(session, "rows.changed", "changeset", changes.Txn,
                ChangeSet.Payload(changes.Txn, changes.Writer, number + 1, pieces.Count, pieces[number]));
        }

        // Unlike the outbox, this row holds the whole change as one piece; ord is the next number
        // after the table's current maximum.
        session.Execute(
            $"INSERT INTO {ChangesTable} (txn, ord, writer, created_at, payload) " +
            $"VALUES (@txn, (SELECT COALESCE(MAX(ord), 0) + 1 FROM {ChangesTable}), @writer, @at, @payload)",
            new { txn = changes.Txn, writer = changes.Writer, at = LegacyDates.ToIso(session.Database.Clock.LocalNow), payload = changes.ToJson() });
    }

    /// <summary>
    /// Splits rows into pieces that fit. Kept off the session bookkeeping above it so the
    /// part that decides where a split falls can be tested in isolation: a change that fits
    /// is one piece, one that does not is several, none of them empty, and the pieces
    /// together are the change.
    /// </summary>
    internal static List<List<byte[]>> Split(List<byte[]> rows, int budget)
    {
        List<List<byte[]>> pieces = [];
        List<byte[]> piece = [];
        long body = 0;
        foreach (byte[] row in rows)
        {
            // Only a non-empty piece is closed, so a single row bigger than the budget still goes
            // out, alone, in a piece that exceeds it.
            if (piece.Count > 0 && body + 1 + row.Length > budget)
            {
                // This row does not fit in what there is. What is already gathered goes —
                // never an empty piece.
                pieces.Add(piece);
                piece = [];
                body = 0;
            }

            // The comma is counted only between rows. For example rows of 100 and 50 bytes make a
            // body of 151.
            body += (piece.Count > 0 ? 1 : 0) + row.Length;
            piece.Add(row);
        }

        // Always adds the last piece, so empty input yields one empty piece; Accept never calls
        // this with no rows.
        pieces.Add(piece);
        return pieces;
    }
}
