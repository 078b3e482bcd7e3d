using System.Globalization;

namespace QuavaRix.Data.Postgres;

/// <summary>
/// Conversions between the engine's value vocabulary and PostgreSQL's. The engine speaks
/// SQLite-style values throughout — booleans as <c>0</c>/<c>1</c>, integers as <c>long</c> — so a
/// PostgreSQL backend converts at the parameter boundary.
/// </summary>
internal static class PgValues
{
  /// <summary>
  /// Normalizes a parameter value to a storage class SQLite would itself use: null, integer,
  /// real, text or blob.
  /// </summary>
  public static object ToStorageClass(object? value) => value switch
  {
    null or DBNull => null!,
    // Already a storage class.
    long or double or string or byte[] => value,
    int i => (long)i,
    short s => (long)s,
    // Booleans are stored as integers.
    bool b => b ? 1L : 0L,
    float f => (double)f,
    // An integral decimal within range becomes an integer; any other decimal a real.
    decimal d when d.Scale == 0 && d >= long.MinValue && d <= long.MaxValue => (long)d,
    decimal d => double.Parse(d.ToString(CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture),
    _ => value,
  };
}
