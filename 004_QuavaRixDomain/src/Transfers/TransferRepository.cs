using System.Globalization;
using QuavaRix.Core;
using QuavaRix.Data;

namespace QuavaRix.Domain.Transfers;

/// Read-side access to inter-branch transfers — the list the transfers page shows and the head and
/// items its detail dialog opens on. This is only how what exists is READ.
public static class TransferRepository
{
    /// <summary>
    /// TransferEvents and TransferNumbering also use these names, so a rename carries over to both.
    /// </summary>
    public const string Table = "v2_transfers";
    public const string ItemsTable = "v2_transfer_items";

    /// Head + the names the page renders.
    private const string Head = """
        SELECT t.*, fb.name AS from_name, tb.name AS to_name, cu.name AS created_by_name, ru.name AS received_by_name
          FROM v2_transfers t
          LEFT JOIN v2_branches fb ON fb.id = t.from_branch
          LEFT JOIN v2_branches tb ON tb.id = t.to_branch
          LEFT JOIN users cu ON cu.id = t.created_by
          LEFT JOIN users ru ON ru.id = t.received_by
        """;

    public static Transfer? Find(DbSession session, long id)
    {
        ArgumentNullException.ThrowIfNull(session);
        // A database that predates transfers answers "not found" instead of raising an SQL error.
        if (!session.TableExists(Table)) return null;
        DbRow? row = session.QuerySingleOrDefault(Head + " WHERE t.id = @id", new { id });
        return row is null ? null : Transfer.FromRow(row, Items(session, id));
    }

    public static IReadOnlyList<TransferItem> Items(DbSession session, long transferId) =>
        [.. session.Query("""
            SELECT i.*, p.name AS product_name
              FROM v2_transfer_items i
              LEFT JOIN products p ON p.id = i.product_id
             WHERE i.transfer_id = @transferId
             ORDER BY i.id
            """, new { transferId }).Select(TransferItem.FromRow)];

    /// Transfers this branch is party to, as the page lists them — newest change first, at most
    /// `limit`. `branch` null lists every transfer in the database; `view` names which side of it;
    /// `status` narrows to one state.
    public static IReadOnlyList<Transfer> List(DbSession session, long? branch, TransferView view,
        string? status = null, int limit = 500)
    {
        ArgumentNullException.ThrowIfNull(session);
        // Every read here returns an empty or zero result when the table is missing.
        if (!session.TableExists(Table)) return [];
        var filters = new List<string>();
        if (branch is { } b)
        {
            // The id is a long formatted with invariant culture, so putting it straight into the
            // SQL gives only digits and a possible minus sign.
            string id = b.ToString(CultureInfo.InvariantCulture);
            filters.Add(view switch
            {
                // Outgoing: everything this branch issued, the draft and the cancelled ones included.
                TransferView.SentFromHere => "t.from_branch = " + id,
                // Incoming: what is on its way or arrived.
                TransferView.ComingHere => $"t.to_branch = {id} AND t.status <> 'draft'",
                // Either side.
                _ => $"(t.from_branch = {id} OR (t.to_branch = {id} AND t.status <> 'draft'))",
            });
        }

        // A status is always bound as a parameter, never written into the SQL text.
        if (status is not null) filters.Add("t.status = @status");
        string sql = $"""
            {Head} {(filters.Count == 0 ? "" : "WHERE " + string.Join(" AND ", filters))}
             ORDER BY t.updated_at DESC NULLS LAST, t.id DESC LIMIT {limit.ToString(CultureInfo.InvariantCulture)}
            """;
        // Runs one item query per listed transfer, up to `limit` of them.
        return session.Query(sql, new { status })
            .Select(r => Transfer.FromRow(r, Items(session, r.Long("id")))).ToList();
    }

    /// How many transfers are on their way TO the branch.
    public static int IncomingCount(DbSession session, long branch)
    {
        if (!session.TableExists(Table)) return 0;
        // COUNT comes back as a long; any other result counts as zero, and the cast to int is
        // unchecked.
        return unchecked((int)(session.Scalar("SELECT COUNT(*) AS n FROM v2_transfers WHERE to_branch = @branch AND status = 'in_transit'", new { branch }) is long n ? n : 0L));
    }

    /// The quantity of each product currently in transit on a transfer. Once the goods leave the
    /// branch they stop being the branch's stock.
    public static IReadOnlyDictionary<long, decimal> InTransitByProduct(DbSession session)
    {
        // Only in_transit rows count: drafts have not left and received or cancelled goods are off
        // the road.
        if (!session.TableExists(Table)) return new Dictionary<long, decimal>();
        return session.Query("""
            SELECT i.product_id, COALESCE(SUM(i.qty_sent), 0) AS q
              FROM v2_transfer_items i JOIN v2_transfers t ON t.id = i.transfer_id
             WHERE t.status = 'in_transit'
             GROUP BY i.product_id
            """).ToDictionary(r => r.Long("product_id"), r => r.Dec("q"));
    }

    /// What the goods on the road are worth — units sent × `v2_transfer_items.unit_cost`. Cancelled
    /// and draft transfers are not on the road. `fromBranch` narrows it to one sending branch.
    public static decimal InTransitValue(DbSession session, long? fromBranch = null)
    {
        if (!session.TableExists(Table)) return 0m;
        // COALESCE makes an empty set read as 0; e.g. 4 units at 2.50 plus 10 at 1.00 gives 20.00.
        return Dec.FromDbOrZero(session.Scalar("""
            SELECT COALESCE(SUM(i.qty_sent * i.unit_cost), 0) AS v
              FROM v2_transfer_items i JOIN v2_transfers t ON t.id = i.transfer_id
             WHERE t.status = 'in_transit'
            """ + (fromBranch is null ? "" : " AND t.from_branch = @fromBranch"), new { fromBranch }));
    }
}
