/*
 * Models spreadsheet cell values as records; text prints as is, integers print culture-invariant.
 */
using System.Globalization;

namespace QuavaRix.Interop.Xlsx;

public abstract record ExcelValue;

public sealed record TextValue(string Value) : ExcelValue
{
    public override string ToString() => Value;
}

public sealed record IntValue(long Value) : ExcelValue
{
    /// <summary>
    /// Invariant culture keeps the output the same on machines with any locale.
    /// </summary>
    public override string ToString() => Value.ToString(CultureInfo.InvariantCulture);
}
