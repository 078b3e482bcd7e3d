using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace QuavaRix.Data.Replication;

/// <summary>
/// The text a changed row is named by: its integer Id, or its key values written as wire text
/// and joined in brackets.
/// </summary>
public static class RowKey
{
    /// <summary>
    /// The Id wins when set; with neither an Id nor a key the result is empty. Example: key (3,
    /// "a") gives "[" + each value's wire text joined by "," + "]".
    /// </summary>
    public static string Of(long? id, IReadOnlyList<object?>? key) => id is { } number
        ? number.ToString(CultureInfo.InvariantCulture)
        : key is null ? string.Empty : "[" + string.Join(",", key.Select(WireValue.Write)) + "]";
}
