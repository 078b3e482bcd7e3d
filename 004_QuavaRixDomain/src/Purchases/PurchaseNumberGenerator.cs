using System.Globalization;
using QuavaRix.Core;

namespace QuavaRix.Domain.Purchases;

/// <summary>
/// PUR + yyyymmdd + "-" + a 4-digit random sequence from 0000 to 9998.
/// The date part is the generation date, taken from the clock. Dates sort
/// as plain text; collisions are unlikely. The random source is injectable
/// so tests pin the number.
///
/// A shop head can go in the middle: PUR + yyyymmdd + "-" + head + "-" +
/// the sequence. A null head gives back the two part format.
/// </summary>
public sealed class PurchaseNumberGenerator
{
    private readonly IClock clock;
    /// <summary>
    /// Called with 9999 as the exclusive upper bound, so the sequence runs 0 to 9998.
    /// </summary>
    private readonly Func<int, int> _next;

    public PurchaseNumberGenerator(
        IClock clock, Func<int, int>? nextInt = null)
    {
        this.clock = clock;
        // With no source given, Random.Shared is used, so two numbers made in the same day can
        // repeat; the InvoiceNumberTaken message covers that case.
        _next = nextInt ?? Random.Shared.Next;
    }

    /// <summary>One fresh invoice number, dated now. Two part format.</summary>
    public string Next() => Format(clock.LocalNow, _next(9999));

    /// <summary>One fresh invoice number, with a shop head in the middle.</summary>
    public string Next(string? head) => Format(clock.LocalNow, _next(9999), head);

    /// <summary>
    /// PUR + yyyymmdd + "-" + the sequence as four digits, written with the
    /// invariant culture.
    /// </summary>
    public static string Format(DateTime date, int sequence) =>
        string.Create(CultureInfo.InvariantCulture,
            $"PUR{date.Year}{date.Month:00}{date.Day:00}-{sequence:0000}");

    /// <summary>
    /// PUR + date + "-" + head + "-" + the sequence. A null head is the
    /// two part format.
    /// </summary>
    public static string Format(DateTime date, int sequence, string? head)
    {
        // Only null falls back; an empty head still adds its separators, giving two dashes in a
        // row.
        if (head is null)
        {
            return Format(date, sequence);
        }

        // The head is written as given, with no trimming or escaping, so a dash inside it adds
        // another segment.
        return string.Create(CultureInfo.InvariantCulture,
            $"PUR{date.Year}{date.Month:00}{date.Day:00}-{head}-{sequence:0000}");
    }
}
