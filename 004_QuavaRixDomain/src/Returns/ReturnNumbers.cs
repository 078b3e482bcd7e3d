using System;
using System.Globalization;
using System.Linq;
using QuavaRix.Core;
using QuavaRix.Data;
using QuavaRix.Domain.Settings;
using QuavaRix.Domain.Sync;

namespace QuavaRix.Domain.Returns;

/// <summary>
/// Return document identity.
///
/// <para>
/// A return takes a short number inside its own write. On a till with no writer
/// head the number is <c>{prefix}-N</c>. On a till that has one, it is the head's
/// series stem followed by N. The counter is kept in <c>settings</c> under a key
/// scoped by prefix and head, and a number already on a row is skipped.
/// </para>
///
/// <para>
/// The timestamp forms (<c>{prefix}-{unix_ms}</c> and
/// <c>{prefix}-{head}-{unix_ms}</c>) are built from the clock alone.
/// </para>
/// </summary>
public static class ReturnNumbers
{
    /// <summary>A return number is taken inside the return's own write (<c>AgroDatabase.Write</c>), never in a read.</summary>
    public const string NotInAWrite = "A return number is taken inside the return's own write (AgroDatabase.Write), never in a read.";

    /// <summary>The longest numeric tail read back as a short number.</summary>
    public const int ShortDigitsMax = 9;

    /// <summary>Base of the <c>return_next_seq_{qualifier}</c> keys.</summary>
    public const string CounterKeyPrefix = "return_next_seq_";

    /// <summary>
    /// The timestamp number <c>{prefix}-{unix_ms}</c> for <paramref name="book"/>.
    /// </summary>
    public static string Next(ReturnBook book, IClock clock)
    {
        // Both arguments are checked before the prefix is read.
        System.ArgumentNullException.ThrowIfNull(book);
        System.ArgumentNullException.ThrowIfNull(clock);
        return book.NumberPrefix + "-" + EpochMilliseconds(clock);
    }

    /// <summary>
    /// The timestamp number, qualified by <paramref name="head"/> when there is one.
    /// </summary>
    /// <param name="book">The return book whose prefix stamps the number.</param>
    /// <param name="clock">The clock behind the unix_ms suffix.</param>
    /// <param name="head">
    /// The writing till's head, or <see langword="null"/> for the unqualified number.
    /// </param>
    public static string Next(ReturnBook book, IClock clock, string? head)
    {
        if (head is null)
        {
            return Next(book, clock);
        }

        // A head gives the form prefix-head-unix_ms.
        return Qualified(book.NumberPrefix, head, clock);
    }

    /// <summary>
    /// The qualified timestamp number <c>{prefix}-{head}-{unix_ms}</c>.
    /// </summary>
    /// <param name="prefix">The book's prefix.</param>
    /// <param name="head">The writing till's head.</param>
    /// <param name="clock">The clock behind the timestamp suffix.</param>
    public static string Qualified(string prefix, string? head, IClock clock)
    {
        System.ArgumentNullException.ThrowIfNull(clock);
        return $"{prefix}-{head}-{EpochMilliseconds(clock)}";
    }

    /// <summary>
    /// A return's short number, taken inside its own write. A <see langword="null"/>
    /// head stamps bare <c>{prefix}-N</c>. The counter is read from <c>settings</c>
    /// and written back in the same write, so a rolled-back return takes its number
    /// with it.
    /// </summary>
    public static string Short(DbSession session, string table, string prefix, string? head)
    {
        System.ArgumentNullException.ThrowIfNull(session);
        // Refused outside a write: the counter update and the return insert must commit or roll
        // back together.
        if (!session.IsWrite)
        {
            throw new InvalidOperationException(NotInAWrite);
        }

        // With no head the stem is "prefix-"; otherwise the series stem for this head.
        var stem = head is null ? prefix + "-" : DocumentSeries.Stem(prefix, head);
        long highest = 0;
        foreach (var row in session.Query(
            "SELECT return_number FROM " + table + " WHERE SUBSTR(return_number, 1, "
                + stem.Length.ToString(CultureInfo.InvariantCulture) + ") = @stem",
            new {stem}))
        {
            // The tail is whatever follows the stem; only one to nine ASCII digits count, so
            // longer or mixed tails never raise the highest value.
            var tail = row.TextOrEmpty("return_number")[stem.Length..];
            if (tail.Length is > 0 and <= ShortDigitsMax && tail.All(char.IsAsciiDigit))
            {
                var value = long.Parse(tail, NumberStyles.None, CultureInfo.InvariantCulture);
                if (value > highest)
                {
                    highest = value;
                }
            }
        }

        // The counter key is scoped by prefix and head, not by table.
        var key = CounterKey(prefix, head);
        // A missing or unparsable counter reads as zero, leaving the rows' highest number to
        // decide.
        var persisted = long.TryParse(
            session.Scalar("SELECT value FROM settings WHERE key = @key", new {key}) as string,
            NumberStyles.None,
            CultureInfo.InvariantCulture,
            out var stored)
            ? stored
            : 0L;
        // Take the larger of the rows' highest number and the stored counter, then
        // skip any number already on a row.
        var n = System.Math.Max(highest, persisted) + 1;
        // Padded to at least four digits, e.g. n = 7 gives stem + "0007" and n = 12345 gives stem
        // + "12345"; the probe uses the same text that is returned.
        while (session.QuerySingleOrDefault(
                   "SELECT 1 AS used FROM " + table + " WHERE return_number = @number LIMIT 1",
                   new {number = stem + n.ToString(CultureInfo.InvariantCulture).PadLeft(4, '0')})
               is not null)
        {
            n++;
        }

        // The counter is stored as the number actually taken, so the next call starts above it.
        SettingsRepository.Set(session, key, n.ToString(CultureInfo.InvariantCulture));
        return stem + n.ToString(CultureInfo.InvariantCulture).PadLeft(4, '0');
    }

    /// <summary>
    /// A return's short-number counter key, scoped by prefix and, when there is
    /// one, head.
    /// </summary>
    public static string CounterKey(string prefix, string? head) =>
        head is null
            ? CounterKeyPrefix + prefix
            : CounterKeyPrefix + prefix + "_" + head;

    /// <summary>
    /// The label a batch restocked by a return carries.
    /// </summary>
    public static string ReturnBatchLabel(IClock clock)
    {
        System.ArgumentNullException.ThrowIfNull(clock);
        return "RET-" + EpochMilliseconds(clock);
    }

    /// <summary>The clock's current time in Unix milliseconds, as invariant text.</summary>
    public static string EpochMilliseconds(IClock clock)
    {
        System.ArgumentNullException.ThrowIfNull(clock);
        return clock.Now.ToUnixTimeMilliseconds().ToString(CultureInfo.InvariantCulture);
    }
}
