namespace QuavaRix.Domain.DataHealth.Khata;

using System.Globalization;
using QuavaRix.Data;

/// <summary>What one diagnostic produced: its id, a title, and the affected rows.</summary>
public sealed record KhataCheckResult(string CheckId, string Title, IReadOnlyList<KhataFinding> Findings)
{
    /// <summary>How many rows the diagnostic found.</summary>
    public int Count => Findings.Count;

    /// <summary>Sum of the record amounts, for the rows that carry one.</summary>
    public decimal? Amount => Findings.Any(static f => f.Amount is not null)
        ? Findings.Sum(static f => f.Amount ?? 0m) : null;

    /// <summary>Distinct parties the findings touch.</summary>
    public int Parties => Findings
        .Where(f => f.Party is not null)
        .Select(f => (f.Party, f.PartyId))
        .Distinct()
        .Count();
}

/// <summary>Writes up what a check found walking the database: label, ids, amounts.</summary>
internal static class KhataCheckText
{
    /// <summary>
    /// The findings are copied into a list once, so Count, Amount and Parties all read the same
    /// rows however often they are asked.
    /// </summary>
    public static KhataCheckResult Result(IKhataCheck check, IEnumerable<KhataFinding> findings)
        => new(check.Id, check.Title, findings.ToList());

    /// <summary>
    /// Invariant culture with no forced decimals: 1234.5 reads "1,234.5" and 1200 reads "1,200" on
    /// any machine.
    /// </summary>
    public static string Money(decimal amount) => amount.ToString("#,0.##", CultureInfo.InvariantCulture);
}
