/*
 * Lets reconciliation check which tables and columns exist and run SQL that returns rows.
 */
using System.Runtime.CompilerServices;

namespace QuavaRix.Migration.Reconciliation;

public interface IFigureSource
{
    bool HasTable(string table);
    bool HasColumns(string table, params string[] columns);
    IReadOnlyList<QuavaRix.Data.DbRow> Query(string sql, object? parameters = null);
}
