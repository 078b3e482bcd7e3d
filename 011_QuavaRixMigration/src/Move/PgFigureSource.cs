using System.Data;
using QuavaRix.Data;
using QuavaRix.Migration.Reconciliation;
using Dapper;
using Npgsql;

namespace QuavaRix.Migration.Move;

/// <summary>IFigureSource sobre la transacción abierta de la copia. Reutiliza la conexión/txn del copiador: el leveller ve exactamente las cifras de la carga viva antes del commit.</summary>
public sealed class PgFigureSource : IFigureSource
{
    private readonly NpgsqlConnection pg;
    private readonly NpgsqlTransaction? tx;
    private readonly string schema;

    /// <summary>
    /// Every query runs on the copier's connection and open transaction, so uncommitted rows of the
    /// live load are visible.
    /// </summary>
    public PgFigureSource(NpgsqlConnection pg, NpgsqlTransaction? tx, string schema) { this.pg = pg; this.tx = tx; this.schema = schema; }

    public bool HasTable(string table) =>
        pg.ExecuteScalar<long>("SELECT COUNT(*) FROM information_schema.tables WHERE table_schema = @schema AND table_name = @table", new { schema, table }, tx) > 0;

    public bool HasColumns(string table, params string[] columns)
    {
        // Reads all columns of the table in one query and matches names ignoring case; a missing
        // table yields an empty set, so Count > 0 makes it report false even when no columns are
        // asked for.
        var cols = pg.Query<string>("SELECT column_name FROM information_schema.columns WHERE table_schema = @schema AND table_name = @table", new { schema, table }, tx).ToHashSet(StringComparer.OrdinalIgnoreCase);
        return cols.Count > 0 && columns.All(cols.Contains);
    }

    public IReadOnlyList<DbRow> Query(string sql, object? parameters = null) =>
        pg.Query(sql, parameters, tx).Select(r => new DbRow((IDictionary<string, object>)r)).ToList();
}
