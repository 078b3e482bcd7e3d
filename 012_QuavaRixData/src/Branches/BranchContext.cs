using System.Runtime.CompilerServices;

namespace QuavaRix.Data.Branches;

/// <summary>
/// <para>
/// The home branch of each open database, plus the ambient "view as" override a view pushes
/// while it is open.
/// </para>
/// <para>
/// Read paths take the scope from here via <see cref="Of"/>; any method that wants an explicit
/// scope can still take one as a parameter instead.
/// </para>
/// </summary>
public static class BranchContext
{
    /// <summary>
    /// Weak tables let a database or session be collected without being removed from here.
    /// </summary>
    private static readonly ConditionalWeakTable<AgroDatabase, HomeBox> Homes = new();
    /// <summary>
    /// A session resolves once; later SetHome or Use calls do not change a cached scope.
    /// </summary>
    private static readonly ConditionalWeakTable<DbSession, BranchScope> Resolved = new();

    /// <summary>
    /// Sets or replaces a database's home branch; <c>null</c> clears it. Sessions already
    /// resolved by <see cref="Of"/> keep their scope.
    /// </summary>
    public static void SetHome(AgroDatabase database, long? branch)
    {
        ArgumentNullException.ThrowIfNull(database);
        // Null is allowed and clears the home; only a non-null value of zero or less is refused.
        if (branch is <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(branch), branch, "A branch number is 1 or more.");
        }

        // The boxed value can hold null, so "home cleared" stays distinct from "never set".
        Homes.AddOrUpdate(database, new HomeBox(branch));
    }

    /// <summary>The database's home branch once set, and no branch until then.</summary>
    public static long? Home(AgroDatabase database)
    {
        ArgumentNullException.ThrowIfNull(database);
        return Homes.TryGetValue(database, out var box) ? box.Branch : null;
    }

    /// <summary>The ambient view override, as a named branch — <c>null</c> when none is active.</summary>
    public static long? NamedBranch => Current.Value?.Branch;

    /// <summary>Views as the given branch until the result is disposed.</summary>
    public static IDisposable Use(long branch)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(branch);
        return Push(new Named(branch));
    }

    /// <summary>
    /// Explicit every-branch view: every row, but posting refused (<see cref="BranchScope.Combined"/>).
    /// </summary>
    public static IDisposable UseAll() => Push(new Named(null));

    /// <summary>Sets the ambient view; disposing the result restores the previous one.</summary>
    private static IDisposable Push(Named named)
    {
        // Pushes nest: each Restore returns exactly the view that was in force before it.
        var previous = Current.Value;
        Current.Value = named;
        return new Restore(previous);
    }

    /// <summary>
    /// The scope a session reads through. Resolution: a single-branch database is always
    /// <see cref="BranchScope.All"/> — no filter; a multi-branch one takes the view override,
    /// this peer's writer branch or the home branch, in that order, and is
    /// <see cref="BranchScope.Unset"/> when none of them names a branch. Cached for the session's lifetime.
    /// </summary>
    public static BranchScope Of(DbSession session)
    {
        ArgumentNullException.ThrowIfNull(session);
        if (Resolved.TryGetValue(session, out var scope))
        {
            return scope;
        }

        var resolved = Resolve(session);
        // AddOrUpdate rather than Add, so two flows that resolve the same session at once do not
        // throw.
        Resolved.AddOrUpdate(session, resolved);
        return resolved;
    }

    /// <summary>Rows in the branches table; a database without one is a single-branch database.</summary>
    public static int BranchCount(DbSession session)
    {
        ArgumentNullException.ThrowIfNull(session);
        // COUNT comes back as a long; anything else, or null, counts as zero branches.
        return session.TableExists("v2_branches")
            ? (int)(session.Scalar("SELECT COUNT(*) AS n FROM v2_branches") as long? ?? 0)
            : 1;
    }

    public const string WritersTable = "v2_writers";

    /// <summary>Every writer whose ids a branch owns, ascending. Writer 0 belongs to the original
    /// branch (<see cref="BranchScope.FirstBranch"/>) unless the registry lists it.</summary>
    public static IReadOnlyList<long> WritersOf(DbSession session, long branch)
    {
        ArgumentNullException.ThrowIfNull(session);
        var writers = new HashSet<long>();
        var hasRegistry = false;
        if (session.TableExists(WritersTable))
        {
            foreach (var row in session.Query("SELECT writer, branch_id FROM v2_writers"))
            {
                var writer = row.Long("writer");
                // A registry row with a null branch belongs to the original branch.
                var register = row.NullableLong("branch_id") ?? BranchScope.FirstBranch;
                // Only a registry row for writer 0 itself takes writer 0 away from branch 1; rows
                // for other writers do not.
                hasRegistry = hasRegistry || writer == 0;
                if (register == branch)
                {
                    writers.Add(writer);
                }
            }
        }

        // Writer 0 — every row from before branches — stays with the original branch unless the
        // registry has a row for it.
        if (branch == BranchScope.FirstBranch && !hasRegistry)
        {
            writers.Add(0);
        }

        // The result is sorted and free of duplicates, the form BranchScope.For expects.
        return [.. writers.Order()];
    }

    /// <summary>The branch this peer's writer is registered to, when two-way replication is on over
    /// PostgreSQL; <c>null</c> otherwise.</summary>
    public static long? WriterBranch(DbSession session)
    {
        ArgumentNullException.ThrowIfNull(session);
        if (session.Engine != DbEngineKind.PostgreSql
            || !session.TableExists(WritersTable)
            || !Replication.TwoWayState.IsOn(session))
        {
            return null;
        }

        var writer = Replication.WriterBlocks.Writer(session);
        // The cast yields null when branch_id is null or the writer has no row, so resolution
        // falls through to the home branch.
        return writer is null ? null : session.Scalar(
            "SELECT branch_id FROM v2_writers WHERE writer = @writer",
            new { writer = writer.Value }) as long?;
    }

    private static BranchScope Resolve(DbSession session)
    {
        var named = Current.Value;
        // With one branch, any override or home still resolves to All, but a branch number other
        // than 1 must exist.
        if (BranchCount(session) <= 1)
        {
            // One branch: the override may still name the same store explicitly ("all", 1).
            var asked = named is not null ? named.Branch : Home(session.Database);
            if (asked is > 1 && !BranchStore.Exists(session, asked.Value))
            {
                throw new UnknownBranchException(asked.Value); // a deleted or mistyped branch fails where it is asked
            }

            return BranchScope.All;
        }

        // A view override naming no branch means combined, which differs from having no override
        // at all.
        if (named is not null && named.Branch is null)
        {
            return BranchScope.Combined; // everything, read-only (stock refused by the guard)
        }

        // The override wins over the peer's writer branch, which wins over the home branch.
        var chosen = named?.Branch ?? WriterBranch(session) ?? Home(session.Database);
        if (chosen is not long branch)
        {
            return BranchScope.Unset; // choose a place first
        }

        if (!BranchStore.Exists(session, branch))
        {
            throw new UnknownBranchException(branch); // a deleted or mistyped branch fails where it is asked
        }

        return BranchScope.For(branch, WritersOf(session, branch));
    }

    /// <summary>The ambient view override of the current async flow.</summary>
    private static readonly AsyncLocal<Named?> Current = new();

    /// <summary>
    /// A chosen "view as": a branch, or <c>null</c> for all branches combined.
    /// </summary>
    private sealed record Named(long? Branch);

    /// <summary>
    /// A database's home branch (<see cref="SetHome"/>), boxed for the weak table.
    /// </summary>
    private sealed record HomeBox(long? Branch);

    /// <summary>Restores the previous named branch when disposed.</summary>
    private sealed class Restore(Named? previous) : IDisposable
    {
        /// <summary>
        /// A second Dispose must not restore again; otherwise it would overwrite a view pushed
        /// since.
        /// </summary>
        private bool _done;

        public void Dispose()
        {
            if (_done)
            {
                return;
            }

            _done = true;
            // Disposing out of order restores this push's previous view and discards any later
            // ones.
            Current.Value = previous;
        }
    }
}
