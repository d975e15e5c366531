/*
 * Covers the reverse command, which turns SQL into Zendeto source, together with render and parse.
 * The tests check round trips, which SQL shapes become which Zendeto steps, and inputs that are
 * refused with a nonzero exit code and nothing on standard output. Most cases pipe SQL in with
 * --stdin and resolve names against the example catalog.
 */
namespace Zendeto.Tests;

public sealed class ReverseTests
{
    /// <summary>
    /// The example catalog, passed with --catalog so reverse can resolve the tables and columns
    /// named in the SQL.
    /// </summary>
    private static readonly string Catalog = Cli.Example("schemas.json");

    [Fact]
    public void ReversingTheRenderedExampleRendersTheSameSqlAgain()
    {
        // Renders the example to SQL, which becomes the input of the round trip.
        var sql = Cli.Run("render", Cli.Example("analytics.zendeto"), "--catalog", Catalog).Out;
        var (code, zendeto, error) = Cli.Run("reverse", Cli.TempFile("a.sql", sql), "--catalog", Catalog);
        // Passing the error text as the assertion message shows why reverse failed.
        Assert.True(code == 0, error);
        Assert.Contains("view analytics.big_spenders =\n  purchases.as(p)", zendeto);
        // The round trip holds only if re-rendering the reversed source gives byte-identical SQL.
        Assert.Equal(sql, Cli.Run("render", Cli.TempFile("b.zendeto", zendeto), "--catalog", Catalog).Out);
    }

    [Theory]
    [InlineData("SELECT e.id, u.email FROM analytics.events AS e INNER JOIN analytics.users AS u ON e.user_id = u.id WHERE e.amount > 10", "query")]
    [InlineData("CREATE TABLE analytics.orders (id UInt64, total Decimal(18, 2)) ENGINE = MergeTree ORDER BY (id)", "table")]
    [InlineData("CREATE VIEW analytics.de_users AS SELECT id, email FROM analytics.users WHERE country = 'DE'", "view")]
    public void ReversedSqlParsesBackWithoutErrors(string sql, string kind)
    {
        // Reverse reads the SQL from standard input, and parse then reads the Zendeto it produced.
        var (code, zendeto, error) = Cli.RunWithInput(sql, "reverse", "--stdin", "--catalog", Catalog);
        Assert.True(code == 0, error);
        var parse = Cli.RunWithInput(zendeto, "parse", "--stdin");
        Assert.Equal(0, parse.Code);
        // Parse reports each statement's kind as JSON: a SELECT becomes a query, CREATE TABLE a
        // table, and CREATE VIEW a view.
        Assert.Contains($"\"kind\":\"{kind}\"", parse.Out);
        Assert.Contains("\"diagnostics\":[]", parse.Out);
    }

    /// <summary>
    /// Each row checks that one fragment appears in the reverse output. The rows cover NULLS FIRST
    /// becoming .asc, -&gt;&gt; becoming jsonText, a DISTINCT ON query with a join and filter, and
    /// an IN subquery column renamed to _in_user_id.
    /// </summary>
    [Theory]
    [InlineData("SELECT user_id FROM analytics.events ORDER BY user_id NULLS FIRST", ".orderBy(user_id.asc)")]
    [InlineData("SELECT id FROM analytics.events WHERE amount > 1 and kind->>'a' = 'x'", ".where(amount > 1 and jsonText(kind, 'a') == 'x')")]
    [InlineData("SELECT DISTINCT ON (user_id) user_id, amount FROM analytics.events AS e INNER JOIN analytics.users AS u ON e.user_id = u.id WHERE country = 'DE' LIMIT 5", ".innerJoin(users.as(u) on e.user_id == u.id)\n  .where(country == 'DE')")]
    [InlineData("SELECT s.id, s.email FROM analytics.users AS s WHERE s.id IN (SELECT events.user_id FROM analytics.events)", ".select(user_id -> _in_user_id)")]
    public void SqlReversesToItsSteps(string sql, string steps)
    {
        var (code, zendeto, error) = Cli.RunWithInput(sql, "reverse", "--stdin", "--catalog", Catalog);
        Assert.True(code == 0, error);
        Assert.Contains(steps, zendeto);
    }

    [Fact]
    public void AnInSubqueryUnderOrIsNotReversedToAJoin()
    {
        // The IN subquery sits under OR, so turning it into a join would change which rows match.
        var sql = "SELECT id FROM analytics.events WHERE amount > 1 OR user_id IN (SELECT id FROM analytics.users)";
        var (code, output, _) = Cli.RunWithInput(sql, "reverse", "--stdin", "--catalog", Catalog);
        // Exit code 1 and empty standard output: reverse prints no partial Zendeto.
        Assert.Equal((1, ""), (code, output));
    }

    [Fact]
    public void AJoinAcrossSchemasKeepsEachSchema()
    {
        // Both schemas contain a users table, so each side of the join is identified only by its
        // schema.
        var catalog = Cli.TempFile("schemas.json", """{ "defaultSchema": "analytics", "schemas": { "analytics": { "tables": { "users": { "columns": { "id": "UInt64" } } } }, "crm": { "tables": { "users": { "columns": { "id": "UInt64" } } } } } }""");
        var (code, zendeto, error) = Cli.RunWithInput("SELECT a.id FROM analytics.users AS a INNER JOIN crm.users AS c ON a.id = c.id", "reverse", "--stdin", "--catalog", catalog);
        Assert.True(code == 0, error);
        // Both relations keep their schema prefix, including analytics, which is the default
        // schema.
        Assert.Contains("analytics.users.as(a)\n  .innerJoin(crm.users.as(c) on a.id == c.id)", zendeto);
    }

    [Fact]
    public void AGroupedSelectOnOneTableReversesToAGroupStep()
    {
        // Passes no --catalog, so reverse runs on the example file alone.
        var (code, zendeto, error) = Cli.Run("reverse", Cli.Example("top_users.sql"));
        Assert.True(code == 0, error);
        Assert.Contains(".where(kind == 'purchase')\n  .group {\n    by(user_id)", zendeto);
    }

    [Fact]
    public void AClickHouseClauseTheStructuredReverseWouldDropIsRefused()
    {
        // PREWHERE is a ClickHouse clause that the structured reverse cannot express, so reverse
        // refuses with a named diagnostic.
        var (code, output, error) = Cli.RunWithInput("SELECT user_id, count() AS n FROM analytics.events PREWHERE kind = 'a' GROUP BY user_id", "reverse", "--stdin", "--catalog", Catalog);
        Assert.Equal((1, ""), (code, output));
        Assert.Contains("ZENDETO_CLICKHOUSE_UNSUPPORTED_FEATURE", error);
    }

    [Fact]
    public void SqlThatDoesNotCompileGivesNoZendeto()
    {
        // Reverse first compiles the SQL against the catalog, and an unknown column stops it with
        // the compiler's message.
        var (code, output, error) = Cli.RunWithInput("SELECT nope FROM analytics.users", "reverse", "--stdin", "--catalog", Catalog);
        Assert.Equal((1, ""), (code, output));
        Assert.Contains("Unknown column 'nope'", error);
    }

    [Fact]
    public void TheDemoProfileRefusesReverse()
    {
        var (code, output, error) = Cli.RunWithInput("SELECT 1", "reverse", "--stdin", "--artifact-profile", "demo");
        // The demo profile gives exit code 2, unlike the code 1 used for failures on rejected
        // input.
        Assert.Equal((2, ""), (code, output));
        Assert.Contains("reverse is not available", error);
    }

    [Fact]
    public void AnErrorAfterALeadingTableIsNotSwallowed()
    {
        // A complete table followed by an unfinished view must still report the parse error, not
        // just the table that parsed.
        var (code, output, _) = Cli.RunWithInput("table t [id: UInt64]\n\nview v =\n  t.select(", "parse", "--stdin");
        Assert.Equal(1, code);
        Assert.Contains("ZENDETO_PARSE_ERROR", output);
    }
}
