using Npgsql;

namespace QuavaRix.Data.Postgres;

sealed partial class PostgresEngine
{
    /// <summary>An open connection from the pool. A single-shop database is made ready on its first
    /// open: its encoding and schema checked, and the <c>sqlite_compat</c> library installed or
    /// brought up to this build's version (<see cref="PgCompat.Ensure"/>), once, until
    /// <see cref="Forget"/>. A tenant's connection is checked inside its scoped transaction instead
    /// (BeginTenant).</summary>
    private NpgsqlConnection Open()
    {
        var connection = new NpgsqlConnection(_connectionString);
        try
        {
            connection.Open();
            if (_tenant is null && !_ready)
            {
                lock (_readyLock)
                {
                    if (!_ready)
                    {
                        PgCompat.Ensure(connection, Target.Schema);
                        _ready = true;
                    }
                }
            }
            return connection;
        }
        catch (Exception ex) when (ex is NpgsqlException)
        {
            connection.Dispose();
            throw PgErrors.Map(ex, "OPEN");
        }
        catch
        {
            connection.Dispose();
            throw;
        }
    }
}
