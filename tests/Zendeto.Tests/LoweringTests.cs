/*
 * Covers lowering of Zendeto source to ClickHouse SQL through the render, lower and check
 * commands. Run writes each source to a fresh temp folder with a private catalog beside it as
 * schemas.json, so those commands run without --catalog, while the stdin tests pass the catalog
 * explicitly. The tests check exact SQL text: name qualification, when a step forces a subquery,
 * column renaming after wrapped joins, joins and applies, set operations, ClickHouse-only clauses,
 * version gating and INSERT, UPDATE and DELETE. They also check that diagnostics carry codes,
 * messages and spans.
 */
using System.Text.Json;

namespace Zendeto.Tests;

public sealed class LoweringTests
{
    /// <summary>
    /// analytics is the default schema; shared.dims resolves only through "using shared" or a
    /// qualified name. The order of the events columns matters, since removeColumn and the
    /// wrapped-join column lists below reproduce it.
    /// </summary>
    private const string Catalog = """
        {"defaultSchema": "analytics", "schemas": {
          "analytics": {"tables": {
            "events": {"columns": {"id": "UInt64", "user_id": "UInt64", "kind": "String", "amount": "Decimal(18, 2)", "payload": "String", "tags": "Array(String)"}},
            "users": {"columns": {"id": "UInt64", "email": "String", "country": "String"}}}},
          "shared": {"tables": {"dims": {"columns": {"k": "String", "v": "String"}}}}}}
        """;

    /// <summary>Runs a command on a file with the test catalog beside it as schemas.json.</summary>
    private static (int Code, string Out, string Err) Run(string command, string source, params string[] options)
    {
        // Each call gets its own folder, so the catalog copy next to query.zendeto belongs to that
        // one run.
        var path = Cli.TempFile("query.zendeto", source);
        File.WriteAllText(Path.Combine(Path.GetDirectoryName(path)!, "schemas.json"), Catalog);
        return Cli.Run([command, path, .. options]);
    }

    private static string Render(string source)
    {
        var (code, output, error) = Run("render", source);
        // The stderr text becomes the assertion message, so a failed render shows why.
        Assert.True(code == 0, error);
        return output;
    }

    private static JsonElement SingleDiagnostic(string output) =>
        Assert.Single(JsonDocument.Parse(output).RootElement.GetProperty("diagnostics").EnumerateArray());

    [Fact]
    public void RenderPrintsTheExampleAsClickHouseSql()
    {
        // No --catalog option is given; the example is rendered with the example folder's own
        // catalog.
        var (code, output, error) = Cli.Run("render", Cli.Example("analytics.zendeto"));
        Assert.Equal((0, ""), (code, error));
        Assert.Contains("CREATE TABLE analytics.purchases\n(\n    id UInt64,", output);
        // The call to net is inlined with its argument in parentheses: ((p.amount) * 0.8).
        Assert.Contains("""
            CREATE VIEW analytics.big_spenders AS
            SELECT u.country AS country, sum(((p.amount) * 0.8)) AS revenue, count() AS orders
            FROM analytics.purchases AS p INNER JOIN analytics.users AS u ON p.user_id = u.id
            WHERE p.amount > 100
            GROUP BY u.country
            ORDER BY revenue DESC
            LIMIT 10;
            """, output);
    }

    [Fact]
    public void LowerListsTheExampleStatements()
    {
        // lower lists only the statements that produce SQL; the schema header and the function
        // declaration that parse reports are not among them.
        var (code, output, _) = Cli.Run("lower", Cli.Example("analytics.zendeto"));
        Assert.Equal(0, code);
        var root = JsonDocument.Parse(output).RootElement;
        Assert.Equal(
            ["createTable analytics.purchases", "createView analytics.big_spenders"],
            root.GetProperty("statements").EnumerateArray().Select(s => s.GetProperty("kind").GetString() + " " + s.GetProperty("name").GetString()));
        Assert.Empty(root.GetProperty("diagnostics").EnumerateArray());
    }

    [Fact]
    public void CheckPassesTheExample()
    {
        var (code, output, _) = Cli.Run("check", Cli.Example("analytics.zendeto"));
        Assert.Equal(0, code);
        Assert.True(JsonDocument.Parse(output).RootElement.GetProperty("ok").GetBoolean());
    }

    [Fact]
    public void CheckReportsAColumnUnknownToTheCatalogWithItsSpan()
    {
        // The misspelt column is on the second line of the source.
        var source = "schema analytics\nview v = users.where(contry == 'NL')\n";
        var (code, output, _) = Run("check", source);
        Assert.Equal(1, code);
        var diagnostic = SingleDiagnostic(output);
        Assert.Equal("ZENDETO_CLICKHOUSE_UNKNOWN_COLUMN", diagnostic.GetProperty("code").GetString());
        // The message lists the table's columns in catalog order after the unknown name.
        Assert.Contains("'contry'. Available: users.id, users.email, users.country.", diagnostic.GetProperty("message").GetString());
        var span = diagnostic.GetProperty("span");
        // The span covers exactly the six characters of "contry".
        Assert.Equal((source.IndexOf("contry"), source.IndexOf("contry") + 6), (span.GetProperty("startOffset").GetInt32(), span.GetProperty("endOffset").GetInt32()));
        Assert.Equal((1, 21), (span.GetProperty("start").GetProperty("line").GetInt32(), span.GetProperty("start").GetProperty("column").GetInt32()));
    }

    [Fact]
    public void CheckReportsARoutineArgumentOfTheWrongType()
    {
        // net takes Decimal(18, 2), but email is String in the test catalog.
        var source = "schema analytics\nfunction net(amount: Decimal(18, 2)) = amount * 0.8\nview v = users.select(net(email) -> n)\n";
        var (code, output, _) = Run("check", source);
        Assert.Equal(1, code);
        var diagnostic = SingleDiagnostic(output);
        Assert.Equal("ZENDETO_ROUTINE_ARGUMENT_TYPE", diagnostic.GetProperty("code").GetString());
        Assert.Equal("Argument 1 of 'net' is String, but the parameter is Decimal(18, 2).", diagnostic.GetProperty("message").GetString());
        // The span starts at the offending argument, not at the call.
        Assert.Equal(source.IndexOf("email)"), diagnostic.GetProperty("span").GetProperty("startOffset").GetInt32());
    }

    [Fact]
    public void DeleteIsGatedBelowClickHouse23_3()
    {
        // The source comes from stdin, so there is no folder to look in and the catalog must be
        // passed with --catalog.
        var catalog = Cli.TempFile("schemas.json", Catalog);
        var older = Cli.RunWithInput("users.where(id == 3).delete\n", "render", "--stdin", "--catalog", catalog, "--clickhouse-version", "23.2");
        Assert.Equal(1, older.Code);
        Assert.Contains("ZENDETO_CLICKHOUSE_VERSION_GATE: 1:22: DELETE FROM needs ClickHouse 23.3 or newer", older.Err);
        var newer = Cli.RunWithInput("users.where(id == 3).delete\n", "render", "--stdin", "--catalog", catalog, "--clickhouse-version", "23.3");
        // At 23.3 the same source renders as a plain DELETE FROM.
        Assert.Equal((0, "DELETE FROM analytics.users\nWHERE id = 3;\n"), (newer.Code, newer.Out));
    }

    [Fact]
    public void SchemaHeaderAndUsingQualifyNamesAndRoutines()
    {
        // "schema analytics" qualifies unprefixed names, and "using shared" lets dims resolve to
        // shared.dims. A routine declared as analytics.net is callable as net, and one declared as
        // gross is callable as analytics.gross.
        var sql = Render("""
            schema analytics
            using shared
            function analytics.net(amount: Decimal(18, 2)) = amount * 0.8
            function gross(amount: Decimal(18, 2)) = amount * 2
            view v = dims.as(d).innerJoin(events.as(e) on e.kind == d.k).select(d.k, net(e.amount) -> n, analytics.gross(e.amount) -> g)
            """);
        Assert.Contains("CREATE VIEW analytics.v AS", sql);
        Assert.Contains("SELECT d.k AS k, ((e.amount) * 0.8) AS n, ((e.amount) * 2) AS g", sql);
        Assert.Contains("FROM shared.dims AS d INNER JOIN analytics.events AS e ON e.kind = d.k", sql);
        // Without the schema header and the using line, dims does not resolve.
        var (code, _, error) = Run("render", "view v = dims.select(k)\n");
        Assert.Equal(1, code);
        Assert.Contains("Unknown source 'dims'", error);
    }

    [Fact]
    public void RendersFilterProjectionGroupingOrderingAndLimit()
    {
        // This pipeline takes several steps in turn: add a column, remove one, group with a having
        // clause, then filter, order and limit.
        var sql = Render("""
            schema analytics
            view v = events
              .where(amount > 1)
              .addColumn(amount * 2 -> dbl)
              .removeColumn(payload)
              .group { by(kind) aggregate(sum(dbl) -> total, count() -> n) having(count() > 2) }
              .where(total > 10)
              .orderBy(total.desc)
              .limit(5, 10)
            """);
        // addColumn wraps the filtered source in SELECT *, expression; removeColumn then lists the
        // remaining columns, leaving out payload.
        Assert.Contains("SELECT kind, sum(dbl) AS total, count() AS n\nFROM (SELECT id, user_id, kind, amount, tags, dbl FROM (SELECT *, amount * 2 AS dbl FROM analytics.events WHERE amount > 1))\n", sql);
        // The where after group joins the group's having with AND, and limit(5, 10) becomes LIMIT
        // 5 OFFSET 10.
        Assert.Contains("GROUP BY kind\nHAVING count() > 2 AND total > 10\nORDER BY total DESC\nLIMIT 5\nOFFSET 10;", sql);
    }

    [Fact]
    public void StepsOutOfClauseOrderKeepTheirQualifiersAndAliasesHideNoColumn()
    {
        // Each line puts a step out of SQL clause order, to show when the lowering must wrap a
        // subquery.
        var sql = Render("""
            schema analytics
            users.as(u).innerJoin(events.as(e) on e.user_id == u.id).orderBy(e.amount.desc).select(u.id, e.amount)
            users.as(u).limit(3).where(u.id > 1)
            events.where(amount > 1).select(amount * 2 -> amount)
            users.orderBy(id.asc).select(count() -> n)
            """);
        // orderBy before select fits in the same query, so e.amount keeps its qualifier.
        Assert.Contains("FROM analytics.users AS u INNER JOIN analytics.events AS e ON e.user_id = u.id\nORDER BY e.amount DESC;", sql);
        // limit before where forces a subquery, and the subquery keeps the alias u so u.id still
        // resolves.
        Assert.Contains("FROM (SELECT * FROM analytics.users AS u LIMIT 3) AS u\nWHERE u.id > 1;", sql);
        // The projection reuses the name amount, so the filtered source is wrapped and the WHERE
        // still reads the original column rather than the alias.
        Assert.Contains("SELECT amount * 2 AS amount\nFROM (SELECT * FROM analytics.events WHERE amount > 1) AS events;", sql);
        // Ordering before an aggregate select forces the ordered rows into a subquery.
        Assert.Contains("SELECT count() AS n\nFROM (SELECT * FROM analytics.users ORDER BY id) AS users;", sql);
    }

    [Fact]
    public void AWrappedJoinNamesItsColumnsApartForTheStepsAfterIt()
    {
        var sql = Render("""
            schema analytics
            events.as(e).innerJoin(users.as(u) on e.user_id == u.id).limit(5).where(u.id > 1).select(e.id, u.email)
            events.as(e).innerJoin(users.as(u) on e.user_id == u.id).qualify(row_number().over { partitionBy(u.id) } == 1).orderBy(e.amount.desc)
            events.as(e).innerJoin(users.as(u) on e.user_id == u.id).distinct.innerJoin(users.as(v) on u.id == v.id).select(u.country, v.email)
            """);
        // Once a join is wrapped, a name found on both sides (id) is kept apart with back-quoted
        // qualified aliases such as `e.id`; names found on only one side stay plain.
        const string columns = "e.id AS `e.id`, user_id, kind, amount, payload, tags, u.id AS `u.id`, email, country";
        Assert.Contains($"SELECT `e.id` AS id, email\nFROM (SELECT {columns} FROM analytics.events AS e INNER JOIN analytics.users AS u ON e.user_id = u.id LIMIT 5)\nWHERE `u.id` > 1;", sql);
        // qualify becomes a computed boolean column named _qualify1 inside the wrapped query; the
        // outer WHERE then filters on it.
        Assert.Contains($"(SELECT {columns}, row_number() OVER (PARTITION BY u.id) = 1 AS _qualify1 FROM", sql);
        Assert.Contains("WHERE _qualify1\nORDER BY amount DESC;", sql);
        // A wrapped join that is joined again takes the first table's alias e, so the inner `u.id`
        // is reached as e.`u.id`.
        Assert.Contains($"SELECT e.country AS country, v.email AS email\nFROM (SELECT DISTINCT {columns} FROM analytics.events AS e INNER JOIN analytics.users AS u ON e.user_id = u.id) AS e INNER JOIN analytics.users AS v ON e.`u.id` = v.id;", sql);
    }

    [Fact]
    public void RendersJoinsAndApplies()
    {
        var sql = Render("""
            schema analytics
            users.as(u)
              .leftJoin(events.as(e) on e.user_id == u.id)
              .fullJoin(users.as(u2) on u2.id == u.id)
              .crossJoin(shared.dims.as(d))
              .crossApply(rowsFromWithOrdinality(e.tags).as(r))
              .crossApply(jsonTable(e.payload, [item_id -> $.item.id.asInt]).as(j))
              .crossApply((events.select(id -> eid)).as(s))
              .select(u.id, r.value, j.item_id, s.eid)
            """);
        // rowsFromWithOrdinality becomes ARRAY JOIN with r_value and r_ordinality (taken from
        // arrayEnumerate). jsonTable becomes ARRAY JOIN over JSONExtractArrayRaw, with the path
        // $.item.id.asInt turned into JSONExtract(j_item, 'item', 'id', 'Int64'). A subquery apply
        // becomes CROSS JOIN.
        Assert.Contains("SELECT u.id AS id, r_value AS value, JSONExtract(j_item, 'item', 'id', 'Int64') AS item_id, s.eid AS eid", sql);
        Assert.Contains(
            "FROM analytics.users AS u LEFT JOIN analytics.events AS e ON e.user_id = u.id FULL JOIN analytics.users AS u2 ON u2.id = u.id CROSS JOIN shared.dims AS d"
            + " ARRAY JOIN e.tags AS r_value, arrayEnumerate(e.tags) AS r_ordinality ARRAY JOIN JSONExtractArrayRaw(e.payload) AS j_item"
            + " CROSS JOIN (SELECT id AS eid FROM analytics.events) AS s;",
            sql);
    }

    [Fact]
    public void SetOperationsKeepSqlSetSemantics()
    {
        var sql = Render("""
            schema analytics
            users.select(id).union(events.select(user_id -> id)).except(events.select(id)).orderBy(id.asc)
            users.select(id).unionAll(events.select(id)).intersect(events.select(user_id -> id))
            """);
        // union and except become UNION DISTINCT and EXCEPT DISTINCT, and the whole chain is
        // wrapped so that ORDER BY applies to the combined result.
        Assert.Contains("FROM (SELECT * FROM (SELECT id FROM analytics.users UNION DISTINCT SELECT user_id AS id FROM analytics.events) EXCEPT DISTINCT SELECT id FROM analytics.events)\nORDER BY id;", sql);
        // intersect becomes INTERSECT DISTINCT, with the unionAll on its left side wrapped in a
        // subquery.
        Assert.Contains("FROM (SELECT id FROM analytics.users UNION ALL SELECT id FROM analytics.events)\nINTERSECT DISTINCT\nSELECT user_id AS id", sql);
    }

    [Fact]
    public void RendersTheClickHouseSteps()
    {
        var sql = Render("""
            schema analytics
            events.sample(0.1).arrayJoin(tags -> tag).prewhere(user_id == 42).limitBy(3, user_id).settings(max_threads = 8).format(JSONEachRow)
            events.leftArrayJoin(tags -> tag).select(id, tag)
            """);
        // The rendered order is SAMPLE, ARRAY JOIN, PREWHERE, then LIMIT BY, SETTINGS and FORMAT.
        Assert.Contains("FROM analytics.events SAMPLE 0.1 ARRAY JOIN tags AS tag PREWHERE user_id = 42\nLIMIT 3 BY user_id SETTINGS max_threads = 8 FORMAT JSONEachRow;", sql);
        Assert.Contains("FROM analytics.events LEFT ARRAY JOIN tags AS tag;", sql);
        // format is refused inside a view, because it applies only to a query statement's result.
        var (code, _, error) = Run("render", "view v = events.format(JSONEachRow)\n");
        Assert.Equal(1, code);
        Assert.Contains("format applies only to a query statement's result", error);
    }

    [Fact]
    public void RendersInsertUpdateAndDelete()
    {
        var sql = Render("""
            schema analytics
            { id: 1, email: 'a@b', country: 'NL' }.insert(users)
            events.where(amount > 5).select(id, user_id).insert(events)
            users.where(id == 3).update {
              into users
              set('X' -> country)
            }
            users.where(id == 3).delete
            """);
        // A record literal inserts through a subquery that gives each field its name as an alias;
        // the target column list comes from the record's fields.
        Assert.Contains("INSERT INTO analytics.users (id, email, country)\nSELECT *\nFROM (SELECT 1 AS id, 'a@b' AS email, 'NL' AS country);", sql);
        Assert.Contains("INSERT INTO analytics.events (id, user_id)\nSELECT id, user_id\nFROM analytics.events\nWHERE amount > 5;", sql);
        // update becomes ClickHouse's ALTER TABLE ... UPDATE, with the where step as its WHERE.
        Assert.Contains("ALTER TABLE analytics.users\nUPDATE country = 'X'\nWHERE id = 3;", sql);
        Assert.Contains("DELETE FROM analytics.users\nWHERE id = 3;", sql);
    }
}
