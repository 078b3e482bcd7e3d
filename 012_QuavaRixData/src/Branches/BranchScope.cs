using System.Globalization;
using System.Text;

namespace QuavaRix.Data.Branches;

/// <summary>
/// <para>
/// What a query is allowed to see: every branch (<see cref="All"/>), or exactly one.
/// </para>
/// <para>
/// The scope is applied where rows are <i>selected</i>: a row belongs to the branch whose writer
/// minted its id.
/// </para>
/// <para><see cref="BlockOf"/> and <see cref="FirstIdOf"/> are the primitives the sync layer also
/// needs, so they live here — the write side and the selection side share one definition and
/// cannot disagree about a row's block.</para>
/// </summary>
public sealed class BranchScope
{
    /// <summary>
    /// How the id space is carved per writer: 2^40 ids, one block per writer.
    /// </summary>
    public const int BlockBits = 40;

    /// <summary>2^40 ids per writer block.</summary>
    public const long BlockSize = 1L << BlockBits; // 1 099 511 627 776

    /// <summary>
    /// The original branch, which owns writer 0's rows unless the registry says otherwise.
    /// </summary>
    public const long FirstBranch = 1;

    /// <summary>The scope of one branch, owning the given writers' id blocks.</summary>
    public static BranchScope For(long branch, IEnumerable<long> writers)
    {
        // Branch numbers start at 1; zero and negatives are refused here because Branch null is
        // what marks the branchless scopes.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(branch);
        ArgumentNullException.ThrowIfNull(writers);
        return new BranchScope(branch, writers, unset: false);
    }

    private readonly HashSet<long> _writers;

    private BranchScope(long? branch, IEnumerable<long> writers, bool unset, bool combined = false)
    {
        Branch = branch;
        // Copying into a set drops duplicate writers, so a writer listed twice yields one range,
        // and later changes to the caller's sequence cannot alter the scope.
        _writers = new HashSet<long>(writers);
        // Sorting is what lets Predicate merge neighbours: writers 3, 1, 2 become 1, 2, 3 and one
        // range.
        Writers = [.. _writers.Order()];
        IsUnset = unset;
        IsCombined = combined;
    }

    /// <summary>The chosen branch; <c>null</c> for <see cref="All"/>, <see cref="Unset"/> and <see cref="Combined"/>.</summary>
    public long? Branch { get; }

    /// <summary>
    /// The branch's writers — one for a fresh branch, more once others have been added — in
    /// ascending order, so a query selects each branch's contiguous id range. Empty for
    /// the scopes without a branch.
    /// </summary>
    public IReadOnlyList<long> Writers { get; }

    /// <summary>True when no branch is chosen: the <see cref="All"/>, <see cref="Unset"/> and <see cref="Combined"/> views.</summary>
    public bool IsAll => Branch is null;

    /// <summary>
    /// The no-choice scope: a multi-branch session that has not chosen which branch it is at.
    /// </summary>
    public bool IsUnset { get; }

    /// <summary>
    /// The every-branch-combined view: all rows again, but posting stock is refused.
    /// </summary>
    public bool IsCombined { get; }

    /// <summary>Every branch, unfiltered.</summary>
    public static BranchScope All { get; } = new(branch: null, [], unset: false);

    /// <summary>The no-choice scope — no branch chosen yet.</summary>
    public static BranchScope Unset { get; } = new(branch: null, [], unset: true);

    /// <summary>
    /// All rows again, but posting refused — see <see cref="IsCombined"/>.
    /// </summary>
    public static BranchScope Combined { get; } = new(branch: null, [], unset: false, combined: true);

    /// <summary>Whether stock may be posted under this scope.</summary>
    public bool AllowsStockWrites => !IsUnset && !IsCombined;

    /// <summary>
    /// A row id's owning block: the writer that minted it. Ids below one whole block are
    /// writer 0 — untagged rows — so the map needs no migration of existing rows.
    /// </summary>
    public static long BlockOf(long id) => id >= BlockSize ? id >> BlockBits : 0;

    /// <summary>The first id a writer mints, in ascending order within its block: <c>writer * BlockSize</c>.</summary>
    public static long FirstIdOf(long writer) => checked(writer * BlockSize);

    /// <summary>True when the id belongs to this scope's branch — always, when <see cref="IsAll"/>.</summary>
    public bool Owns(long id) => IsAll || _writers.Contains(BlockOf(id));

    /// <summary>
    /// <c>" AND …"</c> for a query's WHERE clause, or nothing for <see cref="All"/>. <paramref name="idColumn"/>
    /// names the row's writer-block id (<c>id</c>, <c>movement_id</c>, <c>cost_layer_id</c>, …).
    /// </summary>
    public string Filter(string idColumn) => IsAll ? string.Empty : " AND " + Predicate(idColumn);

    /// <summary>
    /// The scope as a WHERE predicate over <paramref name="idColumn"/>, without the leading
    /// <c>AND</c> — for a report assembling its own WHERE across joined tables. One writer
    /// compares against that writer's id range (<c>id &gt;= w·2^40 AND id &lt; (w+1)·2^40</c>,
    /// <c>writer 0 → id &lt; 2^40</c>); a branch with several writers owns one range per writer,
    /// so its rows are selected as a union —
    /// <c>(id &gt;= 1·2^40 AND id &lt; 2·2^40 OR id &gt;= 3·2^40 AND id &lt; 4·2^40)</c> — with
    /// contiguous writers merged into one range.
    /// </summary>
    public string Predicate(string idColumn)
    {
        // The column name is spliced into SQL text, not bound as a parameter, so it must be a real
        // identifier from the calling code.
        ArgumentException.ThrowIfNullOrWhiteSpace(idColumn);
        if (IsAll)
        {
            // A tautology keeps "WHERE … AND" callers valid when the scope is unfiltered.
            return "1 = 1";
        }

        if (Writers.Count == 0)
        {
            return "1 = 0"; // a branch without writers owns no rows
        }

        var ranges = new List<string>();
        // Index is advanced inside the loop as well, so each run of consecutive writers is
        // consumed in one pass.
        for (var index = 0; index < Writers.Count; index++)
        {
            var first = Writers[index];
            var last = first;
            // Example: writers 1, 2, 4 give runs 1–2 and 4–4, two ranges instead of three.
            while (index + 1 < Writers.Count && Writers[index + 1] == last + 1)
            {
                last = Writers[++index];
            }

            // The exclusive upper bound is the first id of the next writer; FirstIdOf is checked,
            // so a writer near long.MaxValue / 2^40 throws OverflowException.
            var upper = Num(FirstIdOf(last + 1));
            // Writer 0 has no lower bound, so untagged rows with ids of 0 or below are still
            // selected.
            ranges.Add(first == 0
                ? $"{idColumn} < {upper}"
                : $"({idColumn} >= {Num(FirstIdOf(first))} AND {idColumn} < {upper})");
        }

        // The result is always parenthesised so OR never binds outside it.
        return ranges.Count == 1 ? "(" + ranges[0] + ")" : "(" + string.Join(" OR ", ranges) + ")";
    }

    public override string ToString()
    {
        if (IsUnset)
        {
            return "no branch chosen";
        }

        if (IsCombined)
        {
            return "all branches (combined)";
        }

        if (IsAll)
        {
            return "all branches";
        }

        // Branch is non-null here because the three branchless scopes returned above.
        var text = new StringBuilder("branch ").Append(Num(Branch!.Value)).Append(" (writers ");
        text.Append(string.Join(", ", Writers.Select(Num))).Append(')');
        return text.ToString();
    }

    /// <summary>
    /// Invariant culture keeps digits free of group separators, both in SQL literals and in text.
    /// </summary>
    private static string Num(long value) => value.ToString(CultureInfo.InvariantCulture);
}
