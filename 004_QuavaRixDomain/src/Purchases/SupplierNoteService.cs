using QuavaRix.Core;
using QuavaRix.Data;
using QuavaRix.Domain.Access;
using QuavaRix.Domain.Ledger;
using QuavaRix.Domain.Parties;

namespace QuavaRix.Domain.Purchases;

/// <summary>
/// Records supplier credit and debit notes through <see cref="SupplierNotes"/>: the note and
/// its ledger entry commit together; an amount of 0.009 or less, which rounds to a zero note,
/// writes nothing.
/// </summary>
public sealed class SupplierNoteService
{
    private readonly AgroDatabase _database;

    public SupplierNoteService(AgroDatabase database)
    {
        _database = database;
    }

    /// <summary>
    /// Post a credit or debit note against the supplier's account: a credit note reduces what
    /// you owe; a debit note increases it.
    /// </summary>
    public long Add(PartyActor actor, SupplierNoteForm form)
    {
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(form);
        PurchaseService.Require(actor, AppAction.ManageSuppliers);

        // A zero return means nothing was written, the same value SupplierNotes.Add gives for a
        // too-small amount.
        if (!SupplierNotes.CanSave(form.Amount))
            return 0;

        long id = _database.Write(session =>
        {
            (long Id, Posted? Posted) result = SupplierNotes.Add(session, form, actor.UserId);

            // Replication feed: one segment for the note and its ledger entry.
            PurchaseEvents.AppendNotePosted(session, result.Id, result.Posted);
            return result.Id;
        });

        return id;
    }

    /// <summary>
    /// Delete a supplier note (removing its ledger effect). The module reads the note first
    /// so the ledger hits exactly cancel the creation hits.
    /// </summary>
    public bool Cancel(PartyActor actor, long noteId)
    {
        ArgumentNullException.ThrowIfNull(actor);
        PurchaseService.Require(actor, AppAction.ManageSuppliers);

        bool deleted = _database.Write(session =>
        {
            // A note already gone returns false and appends no event.
            if (SupplierNotes.Delete(session, noteId, actor.UserId) is not { } result)
                return false;

            // The event carries the row as it was before deletion together with the reversing
            // posting.
            PurchaseEvents.AppendNoteCancelled(
                session,
                result.notesBefore,
                result.posted);
            return true;
        });

        return deleted;
    }

    public IReadOnlyList<SupplierNote> For(long supplierId) =>
        _database.Read(session => SupplierNotes.For(session, supplierId));
}
