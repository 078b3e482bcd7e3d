using Npgsql;
using QuavaRix.Data;
using QuavaRix.Data.Server;
using QuavaRix.Migration.Move;

namespace QuavaRix.Tests.Data;

/// <summary>
/// A <see cref="TestShop"/> hosted on the PostgreSQL server the test command starts
/// (QUAVARIX_TEST_PG): a database of its own, created as the program creates one, and the shop's
/// file moved into it the way a new install on PostgreSQL moves its fresh file
/// (LegacyBridge.FreshInstallOnPostgres). Dispose drops the database.
/// </summary>
public sealed class TestPostgresShop : IDisposable
{
    private readonly string _server;

    private TestPostgresShop(string server, string database, TestShop shop)
    {
        _server = server;
        Database = database;
        Shop = shop;
        Target = DatabaseTarget.PostgreSql(new NpgsqlConnectionStringBuilder(server) { Database = database }.ToString());
    }

    public string Database { get; }

    public TestShop Shop { get; }

    public PostgreSqlTarget Target { get; }

    public static TestPostgresShop MoveFrom(TestShop shop)
    {
        string server = Environment.GetEnvironmentVariable("QUAVARIX_TEST_PG")
            ?? throw new InvalidOperationException("QUAVARIX_TEST_PG is not set: run the tests with test.sh, which starts the PostgreSQL they use.");
        string database = "quavarix_test_" + Guid.NewGuid().ToString("N")[..12];
        using (var connection = new NpgsqlConnection(new NpgsqlConnectionStringBuilder(server) { Database = "postgres", Pooling = false }.ToString()))
        {
            connection.Open();
            using var create = new NpgsqlCommand($"CREATE DATABASE {database} {LocalServerDatabase.CreateOptions}", connection);
            create.ExecuteNonQuery();
        }

        var hosted = new TestPostgresShop(server, database, shop);
        new PostgresMove(shop.DatabasePath, hosted.Target) { Parallelism = 1 }.Run();
        return hosted;
    }

    public AgroDatabase Open() => new(Target, Shop.Clock);

    public void Dispose()
    {
        NpgsqlConnection.ClearAllPools();
        using var connection = new NpgsqlConnection(new NpgsqlConnectionStringBuilder(_server) { Database = "postgres", Pooling = false }.ToString());
        connection.Open();
        using var drop = new NpgsqlCommand($"DROP DATABASE IF EXISTS {Database} WITH (FORCE)", connection);
        drop.ExecuteNonQuery();
    }
}
