using System.Globalization;
using QuavaRix.Data;

namespace QuavaRix.Domain.Sync;

/// <summary>
/// The running part of the document series the app writes for itself — an order's, a
/// repair's, a return's, a transfer's. The next number is found from what the rows already
/// hold, so a number that arrived from another store is never handed out a second time.
/// </summary>
public static class DocumentSeries
{
    /// <summary>
    /// The highest number among the store's own rows (ids below the imported range): the
    /// longest value first, then the greatest.
    /// </summary>
    /// <param name="column">The unique number column (order_no, repair_no …).</param>
    public static string? LastBare(DbSession session, string table, string column)
    {
        ArgumentNullException.ThrowIfNull(session);

        // Longest-first = numeric order inside one fixed-format series, and NULLS LAST keeps a
        // NULL column (a transfer still in draft) from sorting above a number.
        DbRow? row = session.QuerySingleOrDefault(
            $"SELECT {column} FROM {table} WHERE id < @end " +
            $"ORDER BY LENGTH({column}) DESC NULLS LAST, {column} DESC NULLS LAST LIMIT 1",
            new { end = 1099511627776L });
        return row?.Text(column);
    }

    /// <summary>
    /// The next number in <paramref name="stem"/>'s series: one past the highest all-digit
    /// running part any row under that stem holds, left-padded, skipping over anything
    /// already used.
    /// </summary>
    /// <param name="column">The unique number column (order_no, repair_no …).</param>
    /// <param name="pad">Minimum width of the running part.</param>
    public static string Next(DbSession session, string table, string column, string stem, int pad = 5)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentException.ThrowIfNullOrEmpty(stem);

        // SUBSTR by characters, so a multi-byte head never cuts in the middle of a character.
        long highest = 0;
        // Every row under the stem is scanned, including those from other stores, so their numbers
        // are skipped too.
        foreach (DbRow row in session.Query(
            $"SELECT {column} FROM {table} WHERE SUBSTR({column}, 1, {stem.Length.ToString(CultureInfo.InvariantCulture)}) = @stem",
            new { stem }))
        {
            string running = row.TextOrEmpty(column)[stem.Length..];
            // Non-numeric tails are skipped, and so are tails over 18 digits, which could overflow
            // a long.
            if (running.Length is 0 or > 18 || !running.All(char.IsAsciiDigit))
            {
                continue;
            }

            long parsed = long.Parse(running, NumberStyles.None, CultureInfo.InvariantCulture);
            if (parsed > highest)
            {
                highest = parsed;
            }
        }

        long candidate = highest + 1;
        // Steps past any formatted number already taken. E.g. with "T-1-00007" the highest,
        // "T-1-00008" is tried next.
        while (session.QuerySingleOrDefault(
            $"SELECT 1 AS used FROM {table} WHERE {column} = @number LIMIT 1",
            new { number = Format(stem, candidate, pad) }) is not null)
        {
            candidate++;
        }

        return Format(stem, candidate, pad);
    }

    /// <summary>
    /// The stem 'kind-head-' (a transfer's numbers, for one, open with the sending store's
    /// number).
    /// </summary>
    public static string Stem(string kind, string head) => kind + "-" + head + "-";

    private static string Format(string stem, long seq, int pad)
        => stem + seq.ToString(CultureInfo.InvariantCulture).PadLeft(pad, '0');
}
