/*
 * Gives a test a fresh, uniquely named database on the server named by ZENDETO_TEST_PG.
 * CreateAsync creates the database through the server's own connection string, then runs the setup
 * SQL inside it. DisposeAsync drops the database again. DbUrl, Username and Password let a
 * project.json point at it.
 */
using Npgsql;

namespace Zendeto.PgNative.Tests;

/// <summary>A database of its own on the server of ZENDETO_TEST_PG (which .ci/run starts), dropped afterwards.</summary>
internal sealed class LiveDatabase : IAsyncDisposable
{
    private readonly NpgsqlConnectionStringBuilder _server = new(Environment.GetEnvironmentVariable("ZENDETO_TEST_PG")
        ?? throw new InvalidOperationException("ZENDETO_TEST_PG is not set: `export ZENDETO_TEST_PG=$(bash scripts/start-postgres.sh)`."));
    /// <summary>
    /// Twelve lower-case hex digits of a GUID, so the name is unquoted-safe in create and drop and
    /// unlikely to clash between runs.
    /// </summary>
    private readonly string _name = "zendeto_test_" + Guid.NewGuid().ToString("N")[..12];

    /// <summary>
    /// The URL carries no credentials; they travel separately through Username and Password.
    /// </summary>
    public string DbUrl => $"postgresql://{_server.Host}:{_server.Port}/{_name}";
    public string? Username => _server.Username;
    public string? Password => _server.Password;

    public static async Task<LiveDatabase> CreateAsync(string setupSql)
    {
        var database = new LiveDatabase();
        await Execute(database._server.ConnectionString, $"create database {database._name}");
        await Execute(new NpgsqlConnectionStringBuilder(database._server.ConnectionString) { Database = database._name }.ConnectionString, setupSql);
        return database;
    }

    public async ValueTask DisposeAsync()
    {
        // Pooled connections into the test database are released first, and with (force) ends any
        // session that is still open.
        NpgsqlConnection.ClearAllPools();
        await Execute(_server.ConnectionString, $"drop database {_name} with (force)");
    }

    private static async Task Execute(string connectionString, string sql)
    {
        await using var connection = new NpgsqlConnection(connectionString);
        await connection.OpenAsync();
        await using var command = new NpgsqlCommand(sql, connection);
        await command.ExecuteNonQueryAsync();
    }
}
