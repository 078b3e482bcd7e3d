using System.Globalization;
using QuavaRix.Core;

namespace QuavaRix.Data.Replication;

/// <summary>The comparisons the two-way protocol is built on, written once so the
/// two engines and the load/apply halves cannot disagree about them.</summary>
public static class SyncValues
{
    /// <summary>Value equality of storage-class values: integers, reals (bit
    /// for bit), texts (ordinal) and byte strings; empty == empty.</summary>
    public static bool Same(object? a, object? b)
    {
        // Values of different storage classes are never equal here, so long 1 and double 1.0 count
        // as different. A double is compared bit for bit, so 0.0 and -0.0 differ and a NaN equals
        // the same NaN.
        return a is null ? b is null
            : b is null ? false
            : a is long x && b is long y ? x == y
            : a is double d && b is double e ? BitConverter.DoubleToInt64Bits(d)
                == BitConverter.DoubleToInt64Bits(e)
            : a is string s && b is string t ? string.Equals(s, t, StringComparison.Ordinal)
            : a is byte[] p && b is byte[] q ? p.AsSpan().SequenceEqual(q)
            : false;
    }

    /// <summary>The amount that moved the column: after minus before, exact
    /// (REAL columns arrive as doubles, so the subtraction is done on
    /// decimals).</summary>
    public static string? Delta(object? before, object? after)
    {
        // A non-numeric side gives null, not zero. A null side, on the other hand, counts as 0
        // through AsDecimal, so Delta(null, 5L) is "5".
        if (AsDecimal(before) is not { } b || AsDecimal(after) is not { } a)
        {
            return null;
        }

        return Dec.ToInvariant(a - b);
    }

    /// <summary>Merge an accumulator column (§4.2): if the current value is still
    /// the predecessor, the incoming value is taken; otherwise the change (the
    /// recorded delta, or after minus before) is added to the current value.</summary>
    public static object? Accumulate(object? current, object? before, object? after,
        string? delta = null)
    {
        // If nobody else changed the column since the predecessor, the incoming value is taken as
        // it is, whatever its type.
        if (SyncValues.Same(current, before))
        {
            return after;
        }

        // The exact delta when the statement is known; otherwise the
        // predecessor→value difference — applying a full after-value would
        // lose the other side's change.
        var increment = delta is not null
                            && decimal.TryParse(delta, NumberStyles.Float, CultureInfo.InvariantCulture, out var d)
            ? d
            : AsDecimal(after) is { } an && AsDecimal(before) is { } ab ? an - ab
            : (decimal?)null;
        // If no increment can be found, or the current value is not numeric, the incoming value
        // overwrites the column.
        if (increment is not { } inc || AsDecimal(current) is not { } cur)
        {
            return after;
        }

        var v = cur + inc;
        // The result stays an integer only when the column held one and the sum is whole. For
        // example, current 10L with before 4L and after 7L gives 13L, while an increment of 0.5
        // gives a REAL.
        return (current is long || (current is null && (after is long || before is long)))
               && decimal.Truncate(v) == v
            ? (object)(long)v : Dec.ToReal(v);
    }

    /// <summary>The comparison form of a stored value (empty counts as zero), or
    /// <c>null</c> if the value is not numeric.</summary>
    public static decimal? AsDecimal(object? value) => value switch
    {
        null => 0m,
        long i => i,
        double d when double.IsFinite(d) && Math.Abs(d) < 7.9e27 => Dec.FromReal(d),
        _ => null,
    };

    /// <summary>The later of the two texts (ISO values compare lexicographically
    /// as the instants they denote); a missing one concedes to the present.</summary>
    public static object? Latest(object? current, object? incoming) => current switch
    {
        string a when incoming is string b =>
            string.CompareOrdinal(b, a) >= 0 ? incoming : current,
        _ when current is null => incoming,
        _ => incoming ?? current,
    };

    /// <summary>A deterministic one-line rendering, for the messages and tests.</summary>
    public static string Show(object? value) => value switch
    {
        null => "empty",
        string s => "\"" + s + "\"",
        double d => Dec.ToInvariant(Dec.FromReal(d)),
        long i => i.ToString(CultureInfo.InvariantCulture),
        byte[] b => $"{b.Length} bytes",
        _ => Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty,
    };
}
