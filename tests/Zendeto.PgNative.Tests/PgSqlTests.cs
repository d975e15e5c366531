/*
 * Runs the PostgreSQL program's inspect-sql and check commands on native SQL against the
 * examples/pg catalog. Inspect puts the SQL in a fresh temp file, runs inspect-sql and parses its
 * JSON report, and Diagnostic pulls out the report's single diagnostic. The tests cover row
 * shapes, semantic, parse and version-gate diagnostics, and the exit codes with and without
 * --strict.
 */
using System.Text.Json;

namespace Zendeto.PgNative.Tests;

/// <summary>Native PostgreSQL SQL: inspect-sql, and SQL input to check.</summary>
public sealed class PgSqlTests
{
    /// <summary>
    /// Built again on each read from the root that Cli found by walking up from the test binaries.
    /// </summary>
    private static string Catalog => Cli.Example(Path.Combine("pg", "schemas.json"));

    /// <summary>
    /// Returns both the exit code and the parsed report, because several tests check that a
    /// diagnostic appears while the exit code stays 0. Extra options go after --catalog.
    /// </summary>
    private static (int Code, JsonElement Root) Inspect(string sql, params string[] options)
    {
        var (code, output, _) = Cli.Run(["inspect-sql", Cli.TempFile("q.sql", sql), "--catalog", Catalog, .. options]);
        return (code, JsonDocument.Parse(output).RootElement);
    }

    /// <summary>
    /// Assert.Single fails the test unless the report holds exactly one diagnostic, so a stray
    /// second diagnostic also fails.
    /// </summary>
    private static JsonElement Diagnostic(JsonElement root) => Assert.Single(root.GetProperty("diagnostics").EnumerateArray());

    [Fact]
    public void ASelectOverTheExampleCatalogHasItsRowShapeInPostgresqlTypes()
    {
        // Under --strict a clean run must still exit 0. Both count(*) and sum over age come out
        // BIGINT.
        var (code, root) = Inspect("SELECT u.email, count(*) AS n, sum(u.age) AS years FROM analytics.users AS u GROUP BY u.email", "--strict");
        Assert.Equal((0, "ok"), (code, root.GetProperty("status").GetString()));
        var columns = root.GetProperty("statements")[0].GetProperty("rowShape").GetProperty("columns").EnumerateArray()
            .Select(column => column.GetProperty("name").GetString() + " " + column.GetProperty("typeName").GetString());
        Assert.Equal(["email TEXT", "n BIGINT", "years BIGINT"], columns);
    }

    [Fact]
    public void AMisspeltColumnIsReportedAtItsSpanAndFailsStrict()
    {
        var (code, root) = Inspect("SELECT id, emial FROM analytics.users", "--strict");
        Assert.Equal((1, "error"), (code, root.GetProperty("status").GetString()));
        var diagnostic = Diagnostic(root);
        Assert.Equal(("ZENDETO_PG_UNKNOWN_COLUMN", "semantic"), (diagnostic.GetProperty("code").GetString(), diagnostic.GetProperty("phase").GetString()));
        // "SELECT id, " is 11 characters and "emial" is 5, so the span runs from 11 to an
        // exclusive end of 16.
        Assert.Equal((11, 16), (diagnostic.GetProperty("range").GetProperty("startOffset").GetInt32(), diagnostic.GetProperty("range").GetProperty("endOffset").GetInt32()));
        // The same misspelling exits 0 without --strict, so only strict mode turns the diagnostic
        // into a failure exit.
        Assert.Equal(0, Inspect("SELECT id, emial FROM analytics.users").Code);
    }

    [Fact]
    public void ASyntaxErrorIsAParseErrorAndNoStatementIsTyped()
    {
        // The trailing WHERE has no condition, which makes this a syntax error rather than a
        // semantic one.
        var (_, root) = Inspect("SELECT id FROM analytics.users WHERE");
        var diagnostic = root.GetProperty("diagnostics")[0];
        Assert.Equal(("parse", "Unexpected PostgreSQL SQL syntax."), (diagnostic.GetProperty("phase").GetString(), diagnostic.GetProperty("message").GetString()));
        // Assert.All also passes on an empty array, so this holds whether or not any statements
        // are listed.
        Assert.All(root.GetProperty("statements").EnumerateArray(), statement => Assert.Equal("unknown", statement.GetProperty("resultKind").GetString()));
    }

    [Fact]
    public void JsonTableIsGatedUnderVersion16()
    {
        const string sql = "SELECT j.x FROM analytics.events AS e CROSS JOIN LATERAL JSON_TABLE(e.payload, '$' COLUMNS (x int4 PATH '$.x')) AS j";
        // JSON_TABLE under dialect version 16 yields a diagnostic in the "version" phase, not a
        // parse error.
        var diagnostic = Diagnostic(Inspect(sql, "--dialect-version", "16").Root);
        Assert.Equal(("ZENDETO_PG_VERSION_GATE", "version"), (diagnostic.GetProperty("code").GetString(), diagnostic.GetProperty("phase").GetString()));
        // Version 17 accepts the same SQL even under --strict, and the column keeps its declared
        // int4 as INT4.
        var (code, root) = Inspect(sql, "--dialect-version", "17", "--strict");
        Assert.Equal(0, code);
        Assert.Equal("INT4", root.GetProperty("statements")[0].GetProperty("rowShape").GetProperty("columns")[0].GetProperty("typeName").GetString());
    }

    [Fact]
    public void CheckTakesANativeSqlFile()
    {
        // check also accepts a .sql file: a bare boolean column in WHERE passes, and an unknown
        // column makes it exit 1 with the code in its output.
        Assert.Equal(0, Cli.Run("check", Cli.TempFile("q.sql", "SELECT id, email FROM analytics.users WHERE active"), "--catalog", Catalog).Code);
        var (code, output, _) = Cli.Run("check", Cli.TempFile("q.sql", "SELECT id, emial FROM analytics.users"), "--catalog", Catalog);
        Assert.Equal(1, code);
        Assert.Contains("ZENDETO_PG_UNKNOWN_COLUMN", output);
    }
}
