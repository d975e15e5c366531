/*
 * Feeds PostgreSQL SQL to reverse on standard input against the example catalog, then checks the
 * Zendeto it prints or the error it refuses with. The round-trip test renders the example,
 * reverses it and renders the result again, requiring byte-identical SQL.
 */
namespace Zendeto.PgNative.Tests;

/// <summary>reverse: PostgreSQL SQL back to Zendeto.</summary>
public sealed class PgReverseTests
{
    private static string Catalog => Cli.Example(Path.Combine("pg", "schemas.json"));

    /// <summary>
    /// Every call passes the example catalog, and extra options such as --strict or a profile are
    /// appended after it.
    /// </summary>
    private static (int Code, string Out, string Err) Reverse(string sql, params string[] options) =>
        Cli.RunWithInput(sql, ["reverse", "--stdin", "--catalog", Catalog, .. options]);

    [Fact]
    public void ReversingTheRenderedExampleRendersTheSameSqlAgain()
    {
        var example = Cli.Example(Path.Combine("pg", "analytics.zendeto"));
        var sql = Cli.Run("render", example, "--catalog", Catalog).Out;
        Assert.Contains("CREATE FUNCTION analytics.net", sql);
        var (code, zendeto, error) = Reverse(sql);
        // The standard error text becomes the assertion message, so a refused reverse shows why it
        // failed.
        Assert.True(code == 0, error);
        Assert.Contains("function analytics.net(amount: numeric(12,2)) = amount * 0.8", zendeto);
        // The reversed text is written to a temporary file and rendered with the same catalog, and
        // it must match the first rendering exactly.
        Assert.Equal(sql, Cli.Run("render", Cli.TempFile("b.zendeto", zendeto), "--catalog", Catalog).Out);
    }

    [Theory]
    [InlineData("UPDATE analytics.users SET active = false WHERE age > 90 RETURNING id, email", ".update {")]
    [InlineData("INSERT INTO analytics.users (id, email) SELECT id, email FROM analytics.users ON CONFLICT (id) DO UPDATE SET email = excluded.email", ".mergeInto(users) {")]
    [InlineData("SELECT DISTINCT ON (country) country, email FROM analytics.users ORDER BY country", ".distinctOn(country)")]
    [InlineData("SELECT DISTINCT ON (country) country, email FROM analytics.users WHERE active ORDER BY country LIMIT 5", ".where(active)")]
    [InlineData("INSERT INTO analytics.users (id, email) SELECT id, email FROM analytics.users ON CONFLICT (id) DO UPDATE SET email = lower(excluded.email)", "whenMatchedUpdate(lower(users.email) -> email)")]
    [InlineData("SELECT id FROM analytics.events WHERE payload->>'k' = 'x' and amount > 1", ".where(jsonText(payload, 'k') == 'x' and amount > 1)")]
    [InlineData("WITH active_users AS (SELECT id, email FROM analytics.users WHERE active) SELECT u.id, active_users.email FROM analytics.users AS u JOIN active_users ON active_users.id = u.id", "active_users.email")]
    [InlineData("SELECT u.id, o.id AS event_id FROM analytics.users AS u CROSS JOIN LATERAL (SELECT e.id FROM analytics.events AS e WHERE e.user_id = u.id LIMIT 1) AS o WHERE u.age > 30", ".where(u.age > 30)")]
    public void PostgresqlFormsReverseToTheirSteps(string sql, string step)
    {
        // Every case runs in strict mode and expects one fragment. An upsert reverses to
        // mergeInto, ->> becomes jsonText, and a lateral cross join keeps its outer where.
        var (code, zendeto, error) = Reverse(sql, "--strict");
        Assert.True(code == 0, error);
        Assert.Contains(step, zendeto);
    }

    [Fact]
    public void ASyntaxErrorGivesNoZendeto()
    {
        var (code, output, error) = Reverse("SELECT id FROM analytics.users WHERE");
        // A syntax error leaves standard output empty and reports the parse code on standard
        // error.
        Assert.Equal((1, ""), (code, output));
        Assert.Contains("ZENDETO_PARSE_ERROR", error);
        Assert.Contains("PostgreSQL SQL", error);
    }

    [Fact]
    public void PublicationSqlIsRefused()
    {
        var (code, output, error) = Reverse("CREATE PUBLICATION shop FOR ALL TABLES");
        // Publication statements are rejected with exit 1 rather than as a usage error.
        Assert.Equal((1, ""), (code, output));
        Assert.Contains("Unsupported PostgreSQL publication/replication SQL", error);
    }

    [Fact]
    public void TheDemoProfileRefusesReverse()
    {
        var (code, output, error) = Reverse("SELECT 1", "--artifact-profile", "demo");
        // Under the demo profile, reverse is a usage error exiting 2, matching reverse=false in
        // that profile's capabilities.
        Assert.Equal((2, ""), (code, output));
        Assert.Contains("reverse is not available", error);
    }
}
