/*
 * Covers the ClickHouse program's inspect-sql command. It runs a query against the example catalog
 * and reads the JSON report: schema version, status, per-statement row shape and expression types,
 * and diagnostics with their code, phase and offset range. It also checks that render and check
 * accept native .sql files and that a catalog that cannot be read is reported on stderr.
 */
using System.Text.Json;

namespace Zendeto.Tests;

public sealed class InspectSqlTests
{
    /// <summary>
    /// Unlike the PostgreSQL helper, this one also returns stderr.
    /// </summary>
    private static (int Code, JsonElement Root, string Err) Inspect(string sql, params string[] options)
    {
        var (code, output, error) = Cli.Run(["inspect-sql", Cli.TempFile("q.sql", sql), "--catalog", Cli.Example("schemas.json"), .. options]);
        return (code, JsonDocument.Parse(output).RootElement, error);
    }

    /// <summary>
    /// Joins each item as "name typeName" with ", ", e.g. "id UInt64, n UInt64", so a whole row
    /// shape can be compared as one string.
    /// </summary>
    private static string Types(JsonElement items) =>
        string.Join(", ", items.EnumerateArray().Select(item => item.GetProperty("name").GetString() + " " + item.GetProperty("typeName").GetString()));

    [Fact]
    public void SelectOverACatalogTablePrintsItsRowShapeInClickHouseTypes()
    {
        var (code, root, _) = Inspect("SELECT kind, count() AS n, sum(amount) AS total, avg(amount) AS a FROM analytics.events GROUP BY kind", "--strict");
        Assert.Equal(0, code);
        Assert.Equal(("zendeto.sql.inspect.v1", "ok"), (root.GetProperty("schemaVersion").GetString(), root.GetProperty("status").GetString()));
        var statement = root.GetProperty("statements")[0];
        const string shape = "kind LowCardinality(String), n UInt64, total Decimal(38, 2), a Float64";
        // The row shape's columns and the statement's expression types must list the same names
        // and types in the same order.
        Assert.Equal(shape, Types(statement.GetProperty("rowShape").GetProperty("columns")));
        Assert.Equal(shape, Types(statement.GetProperty("expressionTypes")));
    }

    [Fact]
    public void UnknownColumnIsReportedAtItsSpanAndFailsStrict()
    {
        var (code, root, _) = Inspect("SELECT id, emial FROM analytics.users", "--strict");
        Assert.Equal(1, code);
        var diagnostic = Assert.Single(root.GetProperty("diagnostics").EnumerateArray());
        Assert.Equal("ZENDETO_CLICKHOUSE_UNKNOWN_COLUMN", diagnostic.GetProperty("code").GetString());
        // As in the PostgreSQL test, "SELECT id, " is 11 characters and "emial" is 5, giving
        // offsets 11 to 16.
        Assert.Equal((11, 16), (diagnostic.GetProperty("range").GetProperty("startOffset").GetInt32(), diagnostic.GetProperty("range").GetProperty("endOffset").GetInt32()));
    }

    [Fact]
    public void ClickHouseOnlyClausesParseAndGiveARowShape()
    {
        // FINAL, PREWHERE, LIMIT ... BY and SETTINGS all parse; with --strict the run stays clean
        // and the row shape is still computed.
        var (code, root, _) = Inspect("SELECT id FROM analytics.events FINAL PREWHERE kind = 'a' LIMIT 1 BY user_id SETTINGS max_threads = 4", "--strict");
        Assert.Equal(0, code);
        Assert.Equal("ok", root.GetProperty("status").GetString());
        Assert.Equal("id UInt64", Types(root.GetProperty("statements")[0].GetProperty("rowShape").GetProperty("columns")));
    }

    [Fact]
    public void VersionGatedConstructIsAVersionError()
    {
        const string sql = "SELECT jt.v FROM analytics.users u, JSON_TABLE(u.email, '$' COLUMNS (v String PATH '$.v')) AS jt";
        // At the default version JSON_TABLE is accepted; at 16.1 the same SQL gets a single
        // version-phase diagnostic.
        Assert.Equal("ok", Inspect(sql).Root.GetProperty("status").GetString());
        var (code, root, _) = Inspect(sql, "--clickhouse-version", "16.1");
        // Without --strict the version diagnostic does not change the exit code.
        Assert.Equal(0, code);
        var diagnostic = Assert.Single(root.GetProperty("diagnostics").EnumerateArray());
        Assert.Equal(("ZENDETO_CLICKHOUSE_VERSION_GATE", "version"), (diagnostic.GetProperty("code").GetString(), diagnostic.GetProperty("phase").GetString()));
    }

    [Fact]
    public void UnreadableCatalogIsReportedOnStderr()
    {
        // A missing catalog is reported on stderr, but stdout still carries a JSON report with its
        // schemaVersion.
        var (_, output, error) = Cli.Run("inspect-sql", Cli.TempFile("q.sql", "SELECT 1"), "--catalog", "missing.json");
        Assert.Contains("ZENDETO_CLICKHOUSE_CATALOG_LOAD", error);
        Assert.Contains("\"schemaVersion\"", output);
    }

    [Fact]
    public void RenderAndCheckTakeNativeSqlFiles()
    {
        var catalog = Cli.Example("schemas.json");
        var (code, output, _) = Cli.Run("render", Cli.TempFile("q.sql", "SELECT id, email FROM analytics.users u JOIN analytics.events e ON e.user_id = u.id"), "--catalog", catalog);
        // render echoes the SQL as written, with a semicolon and a newline appended.
        Assert.Equal((0, "SELECT id, email FROM analytics.users u JOIN analytics.events e ON e.user_id = u.id;\n"), (code, output));

        (code, output, _) = Cli.Run("check", Cli.TempFile("q.sql", "SELECT id, emial FROM analytics.users"), "--catalog", catalog);
        Assert.Equal(1, code);
        var root = JsonDocument.Parse(output).RootElement;
        Assert.False(root.GetProperty("ok").GetBoolean());
        Assert.Equal("ZENDETO_CLICKHOUSE_UNKNOWN_COLUMN", root.GetProperty("diagnostics")[0].GetProperty("code").GetString());
    }
}
