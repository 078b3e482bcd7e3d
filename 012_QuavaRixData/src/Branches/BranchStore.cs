using System.Globalization;

namespace QuavaRix.Data.Branches;

/// <summary>The branches registry and its access rows.</summary>
public static class BranchStore
{
    public const string Table = "v2_branches";
    public const string UserBranchesTable = "v2_user_branches";

    /// <summary>The generated code: the literal <c>B</c> and the id (<c>B1</c>, <c>B12</c>). Not
    /// restricted to three characters — the id of a long-lived install grows.</summary>
    public static string DefaultCode(long id) => "B" + id.ToString(CultureInfo.InvariantCulture);

    /// <summary>Every branch in id order; an empty list on a database without the table.</summary>
    public static IReadOnlyList<BranchInfo> All(DbSession session)
    {
        ArgumentNullException.ThrowIfNull(session);
        return session.TableExists(Table)
            ? session.Query("SELECT * FROM v2_branches ORDER BY id").Select(BranchInfo.FromRow).ToList()
            : [];
    }

    /// <summary>The branch with this id, or <c>null</c> when there is none.</summary>
    public static BranchInfo? Find(DbSession session, long id)
    {
        ArgumentNullException.ThrowIfNull(session);
        if (!session.TableExists(Table))
        {
            return null;
        }

        var row = session.QuerySingleOrDefault("SELECT * FROM v2_branches WHERE id = @id", new { id });
        return row is null ? null : BranchInfo.FromRow(row);
    }

    /// <summary>True when the id names a stored branch; branch 1 exists on a database without the branches table (a single-branch install migrated from before branches existed).</summary>
    public static bool Exists(DbSession session, long id) =>
        Find(session, id) is not null || id == 1 && !session.TableExists(Table);

    /// <summary>How many rows are active; a database without the table has one implicit branch.</summary>
    public static int ActiveCount(DbSession session)
    {
        if (!session.TableExists(Table))
        {
            return 1;
        }

        return (int)(session.Scalar("SELECT COUNT(*) AS n FROM v2_branches WHERE is_active = 1")
                    as long? ?? 0);
    }

    /// <summary>
    /// Creates branch 1 from the settings table's shop name, address and phone when the
    /// database has no branch rows — an install migrated from before branches existed, or a
    /// fresh one. Idempotent.
    /// </summary>
    public static void CreateFirst(DbSession session, string now)
    {
        ArgumentNullException.ThrowIfNull(session);
        // A missing table is not guarded here, so the branches table must exist before this runs.
        if (session.Scalar("SELECT COUNT(*) AS n FROM v2_branches") is long n && n > 0)
        {
            return;
        }

        static string? Settings(DbSession s, string key)
        {
            // A database without a settings table still gets branch 1, named "Branch 1".
            if (!s.TableExists("settings"))
            {
                return null;
            }

            var value = s.QuerySingleOrDefault("SELECT value FROM settings WHERE key = @key", new { key })
                ?.Text("value");
            // Blank settings become null, so a whitespace shop name falls back to the default.
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }

        session.Execute(
            "INSERT INTO v2_branches (id, code, name, address, phone, is_active, created_at, closed_at)\r\n" +
            "VALUES (@id, @code, @name, @address, @phone, 1, @now, NULL)",
            new
            {
                id = 1L,
                code = DefaultCode(1),
                name = Settings(session, "shop_name") ?? "Branch 1",
                address = Settings(session, "shop_address"),
                phone = Settings(session, "shop_phone"),
                now
            });
    }

    /// <summary>Adds a branch; the code is trimmed, a blank one generated from the id.</summary>
    public static BranchInfo Insert(DbSession session, string code, string name, string? address, string? phone, string now)
    {
        ArgumentNullException.ThrowIfNull(session);
        // The next id is MAX + 1, so an empty table gives 1 and ids of deleted branches above the
        // rest are reused.
        var id = (long)(session.Scalar("SELECT COALESCE(MAX(id), 0) AS m FROM v2_branches") as long? ?? 0) + 1;
        session.Execute(
            "INSERT INTO v2_branches (id, code, name, address, phone, is_active, created_at, closed_at)\r\n" +
            "VALUES (@id, @code, @name, @address, @phone, 1, @now, NULL)",
            new
            {
                id,
                code = string.IsNullOrWhiteSpace(code) ? DefaultCode(id) : code.Trim(),
                name, address, phone, now
            });
        // The row was just written with this id, so Find is expected to return it.
        return Find(session, id)!;
    }

    /// <summary>Edits a branch's name and contact; identity is the id, so the code may change.</summary>
    public static void Update(DbSession session, long id, string code, string name, string? address, string? phone) =>
        session.Execute(
            "UPDATE v2_branches SET code = @code, name = @name, address = @address, phone = @phone WHERE id = @id",
            new { id, code, name, address, phone });

    /// <summary>Closes or reopens a branch — a <c>null</c> <paramref name="closedAt"/> reopens it.</summary>
    public static void SetClosed(DbSession session, long id, string? closedAt) =>
        session.Execute(
            "UPDATE v2_branches SET is_active = @active, closed_at = @closedAt WHERE id = @id",
            new { id, active = closedAt is null ? 1 : 0, closedAt });

    /// <summary>The branches a user may work in; empty means unrestricted.</summary>
    public static IReadOnlyList<long> BranchesOf(DbSession session, long userId)
    {
        ArgumentNullException.ThrowIfNull(session);
        return session.TableExists(UserBranchesTable)
            ? session.Query(
                "SELECT branch_id FROM v2_user_branches WHERE user_id = @userId ORDER BY branch_id",
                new { userId }).Select(r => r.Long("branch_id")).ToList()
            : [];
    }

    /// <summary>
    /// May this user work in the branch? Unrestricted (empty set) users may work in any
    /// branch; a restricted user only in the branches they are granted.
    /// </summary>
    public static bool MayWorkIn(DbSession session, long userId, long branch)
    {
        var allowed = BranchesOf(session, userId);
        // An empty grant list means every branch, so removing a user's last grant widens access
        // rather than closing it.
        return allowed.Count == 0 || allowed.Contains(branch);
    }

    /// <summary>Grants exactly the given set: the missing rows are added, the rest removed. A user left without a row is unrestricted.</summary>
    public static void SetBranchesOf(DbSession session, long userId, IReadOnlyCollection<long> branches, string now)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(branches);
        // Duplicates in the request are dropped before any row is written.
        var keep = branches.Distinct().ToHashSet();
        // Stale grants are deleted first, then the wanted ones inserted; a grant already present
        // is kept by ON CONFLICT DO NOTHING.
        foreach (var old in BranchesOf(session, userId).Where(b => !keep.Contains(b)))
        {
            session.Execute(
                "DELETE FROM v2_user_branches WHERE user_id = @userId AND branch_id = @old",
                new { userId, old });
        }

        // Inserting in ascending order keeps repeated calls producing rows in the same order.
        foreach (var branch in keep.Order())
        {
            session.Execute(
                "INSERT INTO v2_user_branches (user_id, branch_id, created_at) VALUES (@userId, @branch, @now) ON CONFLICT DO NOTHING",
                new { userId, branch, now });
        }
    }
}
