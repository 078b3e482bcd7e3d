using QuavaRix.Data;

namespace QuavaRix.Domain.DataHealth.Bank;

/// <summary>
/// A <see cref="IBankCheck"/>'s identity and its one read: which bank entries no longer match
/// the record of which bank entry they answer. <see cref="Find"/> only ever returns rows —
/// never repairs. Wrapping that into a result with the identity is here, so no two checks can
/// disagree about what they are called.
/// </summary>
public abstract class BankCheckBase : IBankCheck
{
    /// <inheritdoc/>
    public abstract string Code { get; }

    /// <inheritdoc/>
    public abstract string BugId { get; }

    /// <inheritdoc/>
    public abstract string Title { get; }

    /// <inheritdoc/>
    public abstract string Explanation { get; }

    /// <summary>Which bank entries no longer match their record. Never repairs.</summary>
    protected abstract IReadOnlyList<BankCheckRow> Find(DbSession session);

    /// <inheritdoc/>
    public BankCheckResult Run(DbSession session)
    {
        // A null session fails here, before any derived check's Find runs against it.
        ArgumentNullException.ThrowIfNull(session);

        // The identity is copied from the check's own members, so a result can never carry another
        // check's code or title.
        return new(Code, BugId, Title, Explanation, Find(session));
    }

    /// <summary>Whether every one of <paramref name="tables"/> exists; a branch without a bank keeps none.</summary>
    protected static bool Has(DbSession session, params string[] tables) =>
        tables.All(session.TableExists);
}
