using System.Globalization;
using System.Data.Common;
using System.Text.RegularExpressions;
using QuavaRix.Data.Remote;
using Npgsql;
using NpgsqlTypes;

namespace QuavaRix.Data.Postgres;

/// <summary>
/// Binds SQLite-dialect SQL and its argument object to Npgsql parameters.
///
/// Each value binds with the type of the SQLite *storage class* it would store
/// as: bool/enum ~ INTEGER, char ~ single-char TEXT, byte[] ~ BLOB.
/// </summary>
internal static class PgParameters
{
    public static IReadOnlyList<Statement> Bind(string sql, object? parameters, SqlBinder.Kind kind)
    {
        ArgumentNullException.ThrowIfNull(sql);

        // No argument object: a parameterless command, nothing to capture.
        if (parameters is null)
        {
            // An empty parameter array, rather than a capture pass, keeps SQL with no placeholders
            // untouched.
            return [new Statement(sql, Array.Empty<NpgsqlParameter>())];
        }

        // Dapper may expand one call into several statements, so the result is a list.
        return DapperCapture.Run(
            sql, parameters, kind,
            () => new NpgsqlCommand(),
            (text, holder) => Snapshot(text, holder));
    }

    public static Statement BindOne(string sql, object? parameters, SqlBinder.Kind kind)
    {
        var all = Bind(sql, parameters, kind);
        // Callers running a single command cannot execute a split batch, so any count but one
        // throws.
        if (all.Count != 1)
        {
            throw new InvalidOperationException($"Dapper produced {all.Count} statements for a {kind}.");
        }

        return all[0];
    }

    private static Statement Snapshot(string sql, DbCommand holder)
    {
        var parameters = new List<NpgsqlParameter>(holder.Parameters.Count);
        for (var i = 0; i < holder.Parameters.Count; i++)
        {
            var p = holder.Parameters[i];
            // The prefix is stripped because Npgsql parameter names carry none.
            var sqlName = p.ParameterName.TrimStart('@', ':', '$');

            if (p.Value is null or DBNull)
            {
                // A null list is spelled as an empty subquery; every occurrence
                // becomes an empty-array comparison and the null is not bound.
                var match = EmptyList(sqlName).Match(sql);
                if (match.Success)
                {
                    // Replacing every occurrence matters: the null is never bound, so a leftover
                    // placeholder would reference a missing parameter. NOT IN becomes <> ALL of an
                    // empty array, which is true, and IN becomes = ANY of an empty array, which is
                    // false, matching an empty list.
                    sql = EmptyList(sqlName).Replace(sql, m =>
                        m.Groups["not"].Success ? "<> ALL('{}')" : "= ANY('{}')");
                    // The null placeholder is consumed by the rewrite, so it must not also be
                    // added as a parameter.
                    continue;
                }
            }

            // A null not used as a list falls through and binds as an untyped NULL.
            parameters.Add(Create(p.ParameterName, p.Value));
        }

        return new Statement(sql, parameters);
    }

    // The empty-subquery spelling of a null list, optionally negated.
    private static Regex EmptyList(string name)
        => new(
            "(?<not>\\bNOT\\s+)?\\bIN\\s*\\(SELECT [@:]" + Regex.Escape(name) + " WHERE 1 = 0\\)",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Binds a wire statement's named arguments as Npgsql parameters.
    /// </summary>
    public static Statement Wire(SqlStatement statement)
    {
        ArgumentNullException.ThrowIfNull(statement);
        var sql = statement.Sql;
        var parameters = new List<NpgsqlParameter>(statement.Arguments.Count);
        foreach (var argument in statement.Arguments)
        {
            var name = argument.Name.TrimStart('@', ':', '$');
            // Same empty-list rewrite as Snapshot, so wire and Dapper statements agree.
            if (argument.Value is null)
            {
                var match = EmptyList(name).Match(sql);
                if (match.Success)
                {
                    sql = EmptyList(name).Replace(sql, m =>
                        m.Groups["not"].Success ? "<> ALL('{}')" : "= ANY('{}')");
                    continue;
                }
            }

            // Wire strings carry no declared type; the server infers it.
            var value = argument.Value is string
                ? new NpgsqlParameter(name, NpgsqlDbType.Unknown)
                {
                    Value = (string?)argument.Value,
                }
                : Create(name, argument.Value);
            parameters.Add(value);
        }

        return new Statement(sql, parameters);
    }

    /// <summary>
    /// DBNull turns back into null so a round trip through Wire rebinds it as a null argument.
    /// </summary>
    public static SqlStatement AsWire(Statement statement)
        => new(
            statement.Sql,
            statement.Parameters
                .Select(p => new SqlArgument(
                    p.ParameterName,
                    p.Value is DBNull ? null : p.Value))
                .ToList());

    public static NpgsqlParameter Create(string name, object? value)
    {
        name = name.TrimStart('@', ':', '$');
        switch (value)
        {
            case null or DBNull:
                // No CLR type behind a null member: an untyped NULL.
                return new NpgsqlParameter(name, DBNull.Value);

            // Nullable<T> boxes to T, so these cover the nullable columns too.
            case string s:
                return Text(name, s);
            case long i:
                return Bigint(name, i);
            case int i:
                return Bigint(name, i);
            case short i:
                return Bigint(name, i);
            case sbyte i:
                return Bigint(name, i);
            case byte i:
                return Bigint(name, i);
            case ushort i:
                return Bigint(name, i);
            case uint i:
                return Bigint(name, i);
            case ulong i:
                // A ulong above long.MaxValue throws OverflowException rather than wrapping to a
                // negative value.
                return Bigint(name, checked((long)i));
            case bool b:
                // True and false bind as 1 and 0, the INTEGER values SQLite stores.
                return Bigint(name, b ? 1 : 0);
            case Enum e:
                // Every enum stores as INTEGER on SQLite, so it shares INTEGER's Npgsql type.
                return Bigint(name, Convert.ToInt64(e, CultureInfo.InvariantCulture));
            case double d:
                return Double(name, d);
            case float f:
                return Double(name, f);
            case decimal m:
                // SQLite stores a decimal as REAL; go through its invariant text to a double.
                return Double(name, double.Parse(m.ToString(CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture));
            case char c:
                // Single-character TEXT, as SQLite stores it.
                return Text(name, c.ToString());
            case Guid g:
                // Upper-case keeps textual comparisons with stored GUID strings consistent.
                return Text(name, g.ToString().ToUpperInvariant());
            case DateTime dt:
                // FFFFFFF drops trailing zero fractions, so 12:30:00.5000000 prints as 12:30:00.5
                // and a whole second prints without a dot.
                return Text(name, dt.ToString("yyyy\\-MM\\-dd HH\\:mm\\:ss.FFFFFFF", CultureInfo.InvariantCulture));
            case DateTimeOffset dto:
                return Text(name, dto.ToString("yyyy\\-MM\\-dd HH\\:mm\\:ss.FFFFFFFzzz", CultureInfo.InvariantCulture));
            case DateOnly date:
                return Text(name, date.ToString("yyyy\\-MM\\-dd", CultureInfo.InvariantCulture));
            case TimeOnly time:
                // Whole seconds print as HH:mm:ss; otherwise all seven fraction digits are kept,
                // so 1.5 s reads 00:00:01.5000000.
                return Text(name, time.Ticks % 10_000_000 == 0
                    ? time.ToString("HH\\:mm\\:ss", CultureInfo.InvariantCulture)
                    : time.ToString("HH\\:mm\\:ss\\.fffffff", CultureInfo.InvariantCulture));
            case TimeSpan span:
                return Text(name, span.ToString("c", CultureInfo.InvariantCulture));
            case byte[] bytes:
                return new NpgsqlParameter(name, NpgsqlDbType.Bytea) { Value = bytes };
            default:
                // Any other CLR type is refused instead of guessed.
                throw new NotSupportedException(
                    $"Parameter '{name}' is a {value.GetType().Name}, which has no SQLite storage class; bind a long, double, string or byte[].");
        }
    }

    private static NpgsqlParameter Bigint(string name, long value)
        => new(name, NpgsqlDbType.Bigint) { Value = value };

    private static NpgsqlParameter Double(string name, double value)
        => new(name, NpgsqlDbType.Double) { Value = value };

    private static NpgsqlParameter Text(string name, string value)
        => new(name, NpgsqlDbType.Text) { Value = value };

    internal sealed record Statement(string Sql, IReadOnlyList<NpgsqlParameter> Parameters);
}
