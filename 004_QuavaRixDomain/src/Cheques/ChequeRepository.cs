using QuavaRix.Data;
using QuavaRix.Data.Branches;

namespace QuavaRix.Domain.Cheques;

// The store half of the cheque register: the reads of the cheques table, each offered
// both on its own connection and on a DbSession already open.
public sealed class ChequeRepository
{
    private readonly AgroDatabase _database;

    public ChequeRepository(AgroDatabase database) => _database = database;

    // Every cheque, newest first, optionally only those of one status.
    public IReadOnlyList<Cheque> GetAll(string? status = null) =>
        _database.Read(s => GetAll(s, status));

    /// <summary>
    /// The WHERE clause is added only for a status; with null every cheque is returned. Ties on
    /// received date fall back to the newest id first so the order is stable.
    /// </summary>
    public static IReadOnlyList<Cheque> GetAll(DbSession session, string? status = null) =>
        session.Query(
                "SELECT * FROM cheques"
              + (status is null ? string.Empty : " WHERE status = @status")
              + " ORDER BY received_date DESC, id DESC",
                new { status })
            .Select(Cheque.FromRow)
            .ToList();

    public IReadOnlyList<Cheque> Outstanding() => _database.Read(static session => Outstanding(session));

    // What is still owed to or by us: a cheque in hand, and one given to a supplier. Both
    // are money that has not actually landed, so both belong on the register of open items.
    // Ordered by cheque date, undated first.
    public static IReadOnlyList<Cheque> Outstanding(DbSession session) =>
        session.Query(
                "SELECT * FROM cheques WHERE status IN (@inHand, @endorsed) "
                + "ORDER BY cheque_date ASC NULLS FIRST, received_date ASC, id",
                new { inHand = "in_hand", endorsed = "endorsed" })
            .Select(Cheque.FromRow)
            .ToList();

    // The outstanding cheques of one party, for the summary shown when a party is chosen
    // on the cheque form.
    public ChequeTotals OutstandingFor(string partyType, long partyId) =>
        _database.Read(s => OutstandingFor(s, partyType, partyId));

    public static ChequeTotals OutstandingFor(DbSession session, string partyType, long partyId)
    {
        // COALESCE makes a party with no open cheques read as a count of 0 and a total of 0
        // instead of a null sum.
        var row = session.QuerySingleOrDefault(
            "SELECT COUNT(*) AS n, COALESCE(SUM(amount), 0) AS v FROM cheques "
            + "WHERE party_type = @partyType AND party_id = @partyId "
            + "AND status IN (@inHand, @endorsed)",
            new { partyType, partyId, inHand = "in_hand", endorsed = "endorsed" });

        // The aggregate always returns one row, so the row is read without a null check.
        return new ChequeTotals(row.Int("n"), row.Dec("v"));
    }

    // Count and total of cheques, keyed by status. Loaded once by the screen rather than
    // tallied from the full list, so the chip counts stay true on the filtered chips.
    public IReadOnlyDictionary<string, ChequeTotals> Summary() =>
        _database.Read(static session => Summary(session));

    public static IReadOnlyDictionary<string, ChequeTotals> Summary(DbSession session) =>
        Summary(session, scope: null);

    // Within a branch, the tiles count the cheques visible to that branch, so the figures
    // match the list beneath them.
    public static IReadOnlyDictionary<string, ChequeTotals> Summary(DbSession session, BranchScope? scope)
    {
        // "WHERE 1 = 1" lets the branch filter append its own clause whether or not a scope is
        // given; with no scope every cheque is counted.
        return session.Query(
                "SELECT status, COUNT(*) AS n, COALESCE(SUM(amount), 0) AS v FROM cheques "
                + "WHERE 1 = 1" + (scope?.Filter("id") ?? string.Empty) + " GROUP BY status")
            .ToDictionary(
                r => r.Text("status") ?? string.Empty,
                r => new ChequeTotals(r.Int("n"), r.Dec("v")),
                StringComparer.Ordinal);
    }

    public Cheque? GetById(long id) => _database.Read(s => GetById(s, id));

    public static Cheque? GetById(DbSession session, long id)
    {
        // Ids are unique, so LIMIT 1 only stops the read early; a missing id gives null.
        var row = session.QuerySingleOrDefault(
            "SELECT * FROM cheques WHERE id = @id LIMIT 1",
            new { id });

        return row is null ? null : Cheque.FromRow(row);
    }

    // Count and total of the cheques that are still something we are waiting on.
    // Cleared and bounced cheques are excluded: a bounced one is gone entirely, and a
    // cleared one is already where it was going to end up.
    public static ChequeTotals OutstandingTotals(DbSession session)
    {
        // Built from the same query as the open-items list, so the totals and that list always
        // agree.
        var s = Outstanding(session);
        return new ChequeTotals(s.Count, s.Sum(c => c.Amount));
    }
}

// The four facts a person writes on a cheque, apart from the amount and who gave it.
// Held as one value because the same four travel together.
public sealed record ChequeDetailsInput(
    string Number,
    string? Bank = null,
    DateOnly? ChequeDate = null,
    string? Notes = null);

// A cheque taken on account of what a customer owes against their khata.
public sealed record RecoveryChequeInput(
    long CustomerId,
    decimal Amount,
    string? Note,
    ChequeDetailsInput Details);

// A cheque handed to a party against their open balance -- a supplier being paid, or an
// investor taking something back.
public sealed record PaymentsChequeInput(
    string PartyType,
    long PartyId,
    decimal Amount,
    string? Note,
    DateTime Date,
    ChequeDetailsInput Details);
