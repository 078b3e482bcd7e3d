using System.Linq;

namespace QuavaRix.Domain.DataHealth.Bank;

/// <summary>
/// The outcome of one <see cref="IBankCheck"/>: its identity, what it explains, and the rows
/// it found. <see cref="IsClean"/> reads as "no bank trail is off", which is the whole point —
/// a reconciliation whose check found something is one whose books do not add up.
/// </summary>
public sealed record BankCheckResult(
    string Code,
    string BugId,
    string Title,
    string Explanation,
    IReadOnlyList<BankCheckRow> Rows)
{
    /// <summary>How many rows it found.</summary>
    public int Count => Rows.Count;

    /// <summary>The total amount of the rows it found.</summary>
    public decimal Amount => Rows.Sum(r => r.Amount);

    /// <summary>Whether the check passed.</summary>
    public bool IsClean => Rows.Count == 0;
}
