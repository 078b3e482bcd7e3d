using QuavaRix.Core;
using QuavaRix.Data;
using QuavaRix.Domain.Ledger;

namespace QuavaRix.Domain.Purchases;

/// <summary>
/// Supplier debit and credit notes: one insert that also posts the matching ledger entry,
/// so the note and its balance effect commit together.
/// </summary>
public static class SupplierNotes
{
    public const string Credit = "credit";
    public const string Debit = "debit";
    public const string IssuedBySupplier = "supplier";
    public const string IssuedByShop = "shop";

    // Amounts up to 0.009 round to a zero note, which is nothing: no row, no ledger
    // entry, no balance change (this module's rule; named once).
    private const decimal MinimumAmount = 0.009m;

    /// <summary>
    /// The one gate every caller shares, named where it is enforced.
    /// </summary>
    public static bool CanSave(decimal amount) => amount > MinimumAmount;

    /// <summary>
    /// The supplier's balance once <paramref name="amount"/> is posted (credit lowers it,
    /// debit raises it).
    /// </summary>
    public static decimal BalanceAfter(decimal currentBalance, bool isCredit, decimal amount) =>
        currentBalance + (isCredit ? -amount : amount);

    /// <summary>
    /// The date range a regenerated ledger keeps: the last two years up to today.
    /// </summary>
    public static (DateOnly From, DateOnly To) DateRange(DateOnly today)
    {
        (DateOnly from, DateOnly to) range = (today.AddDays(-730), today);
        // 730 days back from today, e.g. 1 March gives a start two years earlier give or take a
        // leap day.
        return range;
    }

    /// <summary>
    /// The confirmation after a save, named — this is where a credit's reduction is shown.
    /// </summary>
    public static string SavedMessage(bool isCredit) =>
        (isCredit ? "Credit" : "Debit") + " note saved — you now owe " +
        (isCredit ? "less" : "more") + ". No cash moved.";

    /// <summary>
    /// Returns (0, null) for amounts of 0.009 or less — the note rounds to zero, which is
    /// nothing.
    /// </summary>
    public static (long Id, Posted? Posted) Add(
        DbSession session, SupplierNoteForm form, long? userId, long? referenceId = null,
        string? referenceType = null)
    {
        ArgumentNullException.ThrowIfNull(form);
        // Checked again here because callers writing straight through a session skip CanSave; a
        // zero id with no posting marks nothing written.
        if (form.Amount <= MinimumAmount)
            return (0, null);

        string now = LedgerPosting.Now(session);
        string date = form.NoteDate.ToDateOnly();
        string type = form.IsCredit ? Credit : Debit;

        long id = session.Insert(
            """
            INSERT INTO supplier_notes (supplier_id, note_type, issued_by, note_number, note_date, amount, reason, reference_id,
              reference_type, created_at, created_by)
            VALUES (@SupplierId, @type, @IssuedBy, @NoteNumber, @on, @amount, @Reason, @referenceId, @referenceType, @now, @userId)
            """,
            new
            {
                form.SupplierId,
                type,
                form.IssuedBy,
                form.NoteNumber,
                on = date,
                amount = form.Amount.ToReal(),
                form.Reason,
                referenceId,
                referenceType,
                now,
                userId
            });
        // Runs after the insert, since it needs the new row's id.
        RowIdentity.For(session, "supplier_notes", id);

        // The matching ledger entry, in the same session, so one note row carries both
        // effects atomically.
        var posted = LedgerPosting.Post(session, new PostingRequest(
            SourceSide: IssuedBySupplier,
            SourceId: form.SupplierId,
            Delta: form.IsCredit ? -form.Amount : form.Amount,
            TransactionType: form.IsCredit ? "Credit Note" : "Debit Note",
            Description: LedgerDescriptions.SupplierNote(form.IsCredit, form.IssuedBy, form.NoteNumber, form.Reason),
            ReferenceId: id,
            ReferenceType: "supplier_note",
            CreatedBy: userId,
            TransactionDate: date,
            BalanceStamp: date));

        return (id, posted);
    }

    /// <summary>
    /// Remove a note and undo its balance effect. The note is read first so the ledger hits
    /// exactly cancel the creation hits. Returns (notesBefore, posted) or null if already
    /// gone.
    /// </summary>
    public static (Dictionary<string, object?> notesBefore, Posted posted)? Delete(
        DbSession session, long noteId, long? userId)
    {
        // The row is read before anything changes, so the reversing amount and type come from what
        // was stored, not from the caller.
        DbRow? row = session.QuerySingleOrDefault("SELECT * FROM supplier_notes WHERE id = @noteId LIMIT 1", new { noteId });
        if (row is null)
            return null;

        // Captured before the delete, while the row still exists, for the cancellation event.
        Dictionary<string, object?> notesBefore = PurchaseEvents.Row(session, "supplier_notes", noteId);
        SupplierNote note = SupplierNote.FromRow(row);

        var posted = LedgerPosting.Post(session, new PostingRequest(
            SourceSide: IssuedBySupplier,
            SourceId: note.SupplierId,
            Delta: note.IsCredit ? note.Amount : -note.Amount,
            TransactionType: note.IsCredit ? "Credit Note Cancelled" : "Debit Note Cancelled",
            Description: LedgerDescriptions.SupplierNoteCancelled(note.IsCredit, note.NoteNumber),
            ReferenceId: noteId,
            ReferenceType: "supplier_note",
            CreatedBy: userId));

        // The delete runs after the reversing posting so both happen in the caller's session and
        // commit or roll back together.
        session.Execute("DELETE FROM supplier_notes WHERE id = @noteId", new { noteId });
        return (notesBefore, posted);
    }

    public static IReadOnlyList<SupplierNote> For(DbSession session, long supplierId) =>
        session.Query(
                "SELECT * FROM supplier_notes WHERE supplier_id = @supplierId " +
                "ORDER BY date(note_date) DESC NULLS LAST, id DESC",
                new { supplierId })
            .Select(SupplierNote.FromRow)
            .ToList();
}

/// <summary>
/// A supplier credit or debit note as stored: a credit lowers what we owe the supplier, a
/// debit raises it.
/// </summary>
public sealed record SupplierNote(
    long Id,
    long SupplierId,
    string NoteType,
    string IssuedBy,
    string? NoteNumber,
    string NoteDate,
    decimal Amount,
    string? Reason,
    long? ReferenceId,
    string? ReferenceType,
    string CreatedAt,
    long? CreatedBy)
{
    public bool IsCredit => NoteType == SupplierNotes.Credit;

    public static SupplierNote FromRow(DbRow r) => new(
        r.Long("id"),
        r.Long("supplier_id"),
        r.TextOrEmpty("note_type"),
        r.Text("issued_by") ?? SupplierNotes.IssuedBySupplier,
        r.Text("note_number"),
        r.TextOrEmpty("note_date"),
        r.Dec("amount"),
        r.Text("reason"),
        r.NullableLong("reference_id"),
        r.Text("reference_type"),
        r.TextOrEmpty("created_at"),
        r.NullableLong("created_by"));
}

/// <summary>
/// Everything needed to record a supplier credit or debit note.
/// </summary>
public sealed record SupplierNoteForm(
    long SupplierId,
    bool IsCredit,
    decimal Amount,
    DateTime NoteDate,
    string IssuedBy = SupplierNotes.IssuedBySupplier,
    string? NoteNumber = null,
    string? Reason = null);
