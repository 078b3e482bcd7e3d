using System.Collections;
using System.Data;
using System.Runtime.CompilerServices;
using Dapper;
using Microsoft.Data.Sqlite;

namespace QuavaRix.Data.Engines;

internal sealed class SqliteBackend : DbBackend
{
    private readonly SqliteConnection _connection;
    private readonly SqliteTransaction? _transaction;

    public SqliteBackend(SqliteConnection connection, SqliteTransaction? transaction = null)
    {
        this._connection = connection;
        this._transaction = transaction;
        this.Schema = new SqliteSchemaReader(this);
    }

    public override DbEngineKind Engine => DbEngineKind.Sqlite;

    public override SqliteConnection? SqliteConnection => this._connection;

    public override SqliteTransaction? SqliteTransaction => this._transaction;

    public override SchemaReader Schema { get; }

    public override IReadOnlyList<DbRow> Query(string sql, object? parameters)
    {
        var rows = new List<DbRow>();
        foreach (var row in SqlMapper.Query(this._connection, sql, parameters, this._transaction))
        {
            // Dapper's untyped rows implement IDictionary<string, object>, which lets DbRow key
            // them by column name.
            rows.Add(new DbRow((IDictionary<string, object?>)row!));
        }

        return rows;
    }

    public override object? Scalar(string sql, object? parameters) => SqlMapper.ExecuteScalar(this._connection, sql, parameters, this._transaction);

    public override int Execute(string sql, object? parameters) => SqlMapper.Execute(this._connection, sql, parameters, this._transaction);

    public override long Insert(string sql, object? parameters)
    {
        SqlMapper.Execute(this._connection, sql, parameters, this._transaction);
        // last_insert_rowid is kept per connection, which is why it runs on this connection. If
        // the INSERT added no row, it reports the rowid of an earlier insert, or 0.
        return (long)SqlMapper.ExecuteScalar(this._connection, "SELECT last_insert_rowid()", transaction: this._transaction)!;
    }

    /// <summary>
    /// No command is created until the first MoveNext, because StreamCore is an iterator.
    /// </summary>
    public override IEnumerable<object[]> Stream(string sql) => this.StreamCore(sql);

    // The command and reader belong to the enumeration: they are disposed when
    // it runs out or is disposed.
    private IEnumerable<object[]> StreamCore(string sql)
    {
        using SqliteCommand command = this._connection.CreateCommand();
        command.Transaction = this._transaction; // the command does not pick up the connection's transaction by itself
        command.CommandText = sql;
        using SqliteDataReader reader = command.ExecuteReader();
        while (reader.Read())
        {
            var row = new object?[reader.FieldCount];
            for (int i = 0; i < row.Length; i++)
            {
                // DBNull becomes a plain null.
                row[i] = reader.IsDBNull(i) ? null : reader.GetValue(i);
            }

            yield return row!;
        }
    }
}
