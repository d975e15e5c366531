/*
 * Checks that ClickHouseTreeSitterSqlParser records DISTINCT ON, JSON_TABLE and ROWS FROM as
 * structured metadata on each parsed statement.
 */
using Zendeto.ClickHouseNative;

namespace Zendeto.Tests;

public sealed class SqlParserTests
{
    /// <summary>
    /// Fails with the joined diagnostic messages if parsing reports errors, and requires exactly
    /// one statement.
    /// </summary>
    private static SqlDialectStatementMetadata ParseOne(string sql)
    {
        var result = new ClickHouseTreeSitterSqlParser().Parse(sql);
        Assert.False(result.HasErrors, string.Join("\n", result.Diagnostics.Select(d => d.Message)));
        return Assert.Single(result.Statements).Metadata;
    }

    [Fact]
    public void DistinctOnJsonTableAndRowsFromReadBackAsMetadata()
    {
        var distinctOn = ParseOne("SELECT DISTINCT ON (user_id) user_id, ts FROM events ORDER BY user_id, ts DESC");
        Assert.Equal("user_id", Assert.Single(distinctOn.SelectDistinctOn).Name);
        Assert.Equal("events", distinctOn.SelectBaseRelation?.Name);

        var jsonTable = ParseOne("SELECT j.id FROM JSON_TABLE(doc, '$.items[*]' COLUMNS (id int PATH '$.id')) AS j").JsonTable;
        Assert.NotNull(jsonTable);
        // The path fields keep their SQL quotes, while the context, column name and type are
        // stored bare.
        Assert.Equal(("doc", "'$.items[*]'", "id", "int", "'$.id'"), (jsonTable.Context, jsonTable.Path, jsonTable.ColumnName, jsonTable.ColumnType, jsonTable.ColumnPath));

        var rowsFrom = ParseOne("SELECT r.* FROM ROWS FROM (generate_series(1, 3)) WITH ORDINALITY AS r").RowsFrom;
        Assert.NotNull(rowsFrom);
        Assert.True(rowsFrom.WithOrdinality);
        // The function call inside ROWS FROM is kept with its name.
        Assert.Equal("generate_series", rowsFrom.FunctionCall.Name.Name);
    }
}
