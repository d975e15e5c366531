/*
 * Renders and checks Zendeto sources through the PostgreSQL lowering, asserting on the exact SQL
 * text, on JSON diagnostics with their codes and spans, and on version gating. Most sources go
 * through Run, which writes the source to a temporary file with a matching schemas.json beside it
 * before invoking the command. Tests that produce runnable SQL then apply it to a live server
 * after the catalog's tables are created. The rendered text must therefore be valid PostgreSQL,
 * not just match the expected fragments.
 */
using System.Text.Json;

namespace Zendeto.PgNative.Tests;

/// <summary>lower, render and check: Zendeto lowered to PostgreSQL through the shared lowering.</summary>
public sealed class PgLowerTests
{
    /// <summary>
    /// These are the columns of analytics.users and analytics.accounts, which check lists when it
    /// reports a misspelt column.
    /// </summary>
    private const string Catalog = """
        {"defaultSchema": "analytics", "schemas": {"analytics": {"tables": {
          "users": {"columns": {"id": "int8", "email": "text", "country": "text", "active": "bool", "age": "int4"}},
          "accounts": {"columns": {"id": "int8", "owner": "text", "balance": "numeric(12,2)"}}}}}}
        """;

    /// <summary>The catalog's tables, with the key that ON CONFLICT needs.</summary>
    private const string CatalogTables = """
        CREATE SCHEMA analytics;
        CREATE TABLE analytics.users (id int8, email text, country text, active bool, age int4);
        CREATE TABLE analytics.accounts (id int8 PRIMARY KEY, owner text, balance numeric(12,2));
        """;

    /// <summary>
    /// The catalog is written as schemas.json in the source file's directory, so every command here
    /// sees the same two tables whatever the source is.
    /// </summary>
    private static (int Code, string Out, string Err) Run(string command, string source, params string[] options)
    {
        var path = Cli.TempFile("query.zendeto", source);
        File.WriteAllText(Path.Combine(Path.GetDirectoryName(path)!, "schemas.json"), Catalog);
        return Cli.Run([command, path, .. options]);
    }

    /// <summary>
    /// Assert.Single fails unless there is exactly one diagnostic, and returns that one.
    /// </summary>
    private static JsonElement SingleDiagnostic(string output) =>
        Assert.Single(JsonDocument.Parse(output).RootElement.GetProperty("diagnostics").EnumerateArray());

    [Fact]
    public async Task RenderedExampleRunsOnPostgreSql()
    {
        var (code, sql, error) = Cli.Run("render", Cli.Example(Path.Combine("pg", "analytics.zendeto")));
        Assert.Equal((0, ""), (code, error));
        // The function parameter is referenced positionally as $1 in the SQL body.
        Assert.Contains("CREATE FUNCTION analytics.net(amount numeric(12,2))\nRETURNS numeric(12,2)\nLANGUAGE sql\nAS $$\nSELECT $1 * 0.8\n$$;", sql);
        Assert.Contains("SELECT u.country AS country, sum(analytics.net(p.amount)) AS revenue, count(*) AS orders\n", sql);
        await RunOnServer(sql);
    }

    [Fact]
    public void CheckReportsAMisspeltColumnWithItsSpan()
    {
        // contry starts at offset 38: 17 characters for the first line and its newline, then 21
        // for "view v = users.where(". The span must therefore run from 38 to 44.
        var source = "schema analytics\nview v = users.where(contry == 'NL')\n";
        var (code, output, _) = Run("check", source);
        Assert.Equal(1, code);
        var diagnostic = SingleDiagnostic(output);
        Assert.Equal("ZENDETO_PG_UNKNOWN_COLUMN", diagnostic.GetProperty("zendetoCode").GetString());
        Assert.StartsWith("Unknown column 'contry'. Available: users.id,", diagnostic.GetProperty("message").GetString());
        var span = diagnostic.GetProperty("span");
        Assert.Equal((source.IndexOf("contry"), source.IndexOf("contry") + 6), (span.GetProperty("startOffset").GetInt32(), span.GetProperty("endOffset").GetInt32()));
    }

    [Fact]
    public void PostgreSql18FormsAreGatedUnderVersion17()
    {
        // returningWith names the old and new rows, a form that the gate ties to PostgreSQL 18.
        const string source = "schema analytics\nusers.where(id == 1).update { into users set('x' -> email) }.returningWith(o, n, o.email -> before, n.email -> after)\n";
        var (code, _, error) = Run("render", source, "--dialect-version", "17");
        Assert.Equal(1, code);
        // The gate error goes to standard error, and its location starts with 2, the source line
        // holding the update.
        Assert.Contains("ZENDETO_PG_VERSION_GATE: 2:", error);
        Assert.Contains("needs PostgreSQL 18 or newer; the target is 17.", error);
        // Without --dialect-version the same source renders, so the default target accepts the
        // PostgreSQL 18 form.
        var (newer, sql, _) = Run("render", source);
        Assert.Equal(0, newer);
        Assert.EndsWith("RETURNING WITH (OLD AS o, NEW AS n) o.email AS before, n.email AS after;\n", sql);
    }

    [Fact]
    public void ClickHouseStepsAreRefused()
    {
        // Both sample and limitBy are refused with the unsupported-feature code, and the sample
        // diagnostic comes first.
        var (code, output, _) = Run("check", "schema analytics\nusers.sample(0.1).limitBy(3, country)\n");
        Assert.Equal(1, code);
        var diagnostics = JsonDocument.Parse(output).RootElement.GetProperty("diagnostics").EnumerateArray().ToArray();
        Assert.All(diagnostics, diagnostic => Assert.Equal("ZENDETO_PG_UNSUPPORTED_FEATURE", diagnostic.GetProperty("zendetoCode").GetString()));
        Assert.Equal("sample is a ClickHouse step; PostgreSQL has no such clause.", diagnostics[0].GetProperty("message").GetString());
    }

    [Fact]
    public async Task RendersWritesWithReturningDistinctOnAndRoutines()
    {
        var (code, sql, error) = Run("render", """
            schema analytics
            { id: 1, owner: 'ann', balance: 10 }.insert(accounts).returning(id)
            accounts.where(id == 1).update { into accounts set(balance + 1 -> balance) }.returning(balance)
            accounts.where(owner == 'cy').delete.returning(id)
            { id: 1, owner: 'zed', balance: 1 }.as(s).mergeInto(accounts) { on(accounts.id == s.id) whenMatchedUpdate(s.owner -> owner) whenNotMatchedInsert(id, owner, balance) }.returning(id)
            users.distinctOn(country).orderBy(country.asc, age.desc).select(country, email)
            function adult(age: int4) = age >= 18
            procedure bump(amount: numeric(12, 2)) {
              var n: int4 = 0
              for a in accounts.where(balance < amount) {
                n := n + 1
                accounts.where(id == a.id).update { into accounts set(balance + amount -> balance) }
              }
            }
            call bump(5)
            """);
        Assert.Equal((0, ""), (code, error));
        // A record literal becomes a one-row derived table aliased _values, which the INSERT
        // selects from.
        Assert.Contains("INSERT INTO analytics.accounts (id, owner, balance)\nSELECT *\nFROM (SELECT 1 AS id, 'ann' AS owner, 10 AS balance) AS _values\nRETURNING id;", sql);
        Assert.Contains("UPDATE analytics.accounts\nSET balance = balance + 1\nWHERE id = 1\nRETURNING balance;", sql);
        Assert.Contains("DELETE FROM analytics.accounts\nWHERE owner = 'cy'\nRETURNING id;", sql);
        // mergeInto with whenMatchedUpdate lowers to an upsert whose updated columns take their
        // values from excluded.
        Assert.Contains("ON CONFLICT (id) DO UPDATE SET owner = excluded.owner\nRETURNING id;", sql);
        Assert.Contains("SELECT DISTINCT ON (country) * FROM analytics.users ORDER BY country, age DESC", sql);
        Assert.Contains("CREATE FUNCTION analytics.adult(age int4)\nRETURNS bool\nLANGUAGE sql\nAS $$\nSELECT $1 >= 18\n$$;", sql);
        // The for loop's variable is declared as a record in the procedure's DECLARE block, after
        // the var.
        Assert.Contains("DECLARE\n    n int4 := 0;\n    a record;\nBEGIN\n    FOR a IN SELECT * FROM analytics.accounts WHERE balance < amount LOOP\n        n := n + 1;\n", sql);
        Assert.EndsWith("END\n$$;\n\nCALL analytics.bump(5);\n", sql);
        await RunOnServer(sql);
    }

    /// <summary>Runs the SQL, after the catalog's tables, in a database of its own on the server of ZENDETO_TEST_PG.</summary>
    private static async Task RunOnServer(string sql)
    {
        // The database lives only for the using scope, so the test passes when creating it with
        // the tables and the SQL succeeds.
        await using var database = await LiveDatabase.CreateAsync(CatalogTables + "\n" + sql);
    }
}
