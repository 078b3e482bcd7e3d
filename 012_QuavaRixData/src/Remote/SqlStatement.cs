namespace QuavaRix.Data.Remote;

/// <summary>
/// One bound operation, in the shape every engine accepts.
/// </summary>
/// <param name="Sql">The statement's text.</param>
/// <param name="Arguments">Bound values.</param>
public sealed record SqlStatement(string Sql, IReadOnlyList<SqlArgument> Arguments)
{
    /// <summary>A statement with no parameters.</summary>
    public static SqlStatement Plain(string sql) => new(sql, Array.Empty<SqlArgument>());
}

/// <summary>
/// One bound parameter.
/// </summary>
public readonly record struct SqlArgument(string Name, object? Value);

/// <summary>
/// A result set, detached from any command.
/// </summary>
public sealed record SqlRows(IReadOnlyList<string> Columns, IReadOnlyList<object?[]> Rows)
{
    /// <summary>
    /// Shared instance; the empty arrays cannot be modified, so handing it out more than once is
    /// harmless.
    /// </summary>
    public static readonly SqlRows Empty = new(Array.Empty<string>(), Array.Empty<object?[]>());
}
