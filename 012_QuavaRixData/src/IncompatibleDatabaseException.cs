namespace QuavaRix.Data;

/// <summary>An QuavaRix database that the build does not recognize.</summary>
/// <remarks>
/// Typed rather than a bare <see cref="InvalidOperationException"/> so a wrapper that embeds
/// QuavaRix can tell a database that cannot be read with this build apart from other failures,
/// without looking at the exception's wording, which is not an interface.
/// </remarks>
public sealed class IncompatibleDatabaseException(int recorded, int supported)
    : Exception($"the database records schema version {recorded}, but this build supports {supported}")
{
    /// <summary>The schema version the database itself records.</summary>
    public int Recorded { get; } = recorded;

    /// <summary>The schema version this build accepts.</summary>
    public int Supported { get; } = supported;
}
