using System.Globalization;
using QuavaRix.Data.Postgres;

namespace QuavaRix.Data.Replication;

public static partial class MasterApplier
{
    /// <summary>
    /// One change inside the master's write. A change already on the feed is answered from its
    /// entry and nothing is written. Otherwise the note is handed to the feed sink through the
    /// session (<see cref="MasterFeedSink"/> appends it when the write finishes), the writer is
    /// checked, and the rows are judged and written inside one savepoint: a refusal of any row
    /// rolls every row of the change back and refuses it whole, while the refusal itself, its
    /// issue and its feed entry are kept. What an accepted change merged is then re-derived.
    /// </summary>
    private static Outcome ApplyIn(DbSession session, ChangeSet change, string device, IMasterRules rules)
    {
        // Answered before anything else, so a retry after a lost response changes nothing.
        if (MasterFeed.FindOrigin(session, change.Txn) is { } replay)
            return new Outcome(new MasterNote(change), replay);

        var pg = session.Backend as PgBackend
            ?? throw new NotSupportedException("The master copy runs on PostgreSQL.");
        var note = new MasterNote(change);
        session.SyncNote = note;

        var registry = WriterRegistry.Read(session);
        WriterInfo? me = registry.Find(change.Writer);
        string writer = change.Writer.ToString(CultureInfo.InvariantCulture);
        var applied = new List<RowChange>();
        var inexact = new List<RowChange>();

        if (me is null)
            Refuse(note, SyncCodes.UnknownWriter, $"Writer {writer} is not one of this shop's writers.");
        else if (me.Retired)
            Refuse(note, SyncCodes.RetiredWriter, $"{me.Display} no longer has a seat in this shop: its changes are not taken.");
        else if (WriterNotOf(me, device) is { } why)
            Refuse(note, SyncCodes.NotOwner, $"{me.Display} {why}");
        else
        {
            var schema = SyncSchema.Of(pg);
            var refusedReceipts = RefusedReceiptBatches(session, me, change);
            // The version log's position before the rows: what is logged after it is this change's.
            long mark = session.Scalar("SELECT COALESCE(MAX(seq), 0) FROM sqlite_row_changes") is long m ? m : 0L;
            try
            {
                session.Savepoint("quavarix_apply", () =>
                {
                    JudgeTransfers(pg, schema, me, change);
                    foreach (RowChange row in change.Rows)
                        ApplyRow(pg, schema, registry, me, row, note, applied, inexact, refusedReceipts);
                    Spills(session, change, mark);
                });
            }
            catch (SyncRefusal refusal)
            {
                // The savepoint took every row back: nothing of the change is kept.
                applied.Clear();
                inexact.Clear();
                note.ReceivedRefused.Clear();
                Refuse(note, refusal.Code, refusal.Message, refusal.Table, refusal.Ident);
            }
            catch (Microsoft.Data.Sqlite.SqliteException failure) when (!DbErrors.IsServerLost(failure))
            {
                // The database itself would not take a row (PgErrors maps its errors to this type).
                applied.Clear();
                inexact.Clear();
                note.ReceivedRefused.Clear();
                Refuse(note, SyncCodes.CannotApply, $"The change from writer {writer} could not be applied: {failure.Message}");
            }
        }

        if (note.Status != "refused" && inexact.Count > 0)
            rules.Recompute(session, inexact);
        RaiseIssues(session, pg, registry, me, change, note, applied);
        return new Outcome(note, null);
    }
}
