/*
 * Turns Core SQL statement records into ClickHouse SQL text. Render maps each statement through a
 * switch on its record type, drops any that render empty, ends each with ';' and separates them by
 * a blank line. SELECT text, including the queries inside views, inserts, CTEs and set operations,
 * comes from RenderSelect. RenderSelect calls itself in one-line form for CTE bodies and
 * set-operation operands. Clause strings are copied verbatim, so their quoting and escaping must
 * already be done when the records are built.
 */
using System.Text;
using Zendeto.Native.Core;

namespace Zendeto.ClickHouseNative;

/// <summary>
/// ClickHouse SQL text for the Core SQL records: one statement per block, each ended by ';' and
/// separated by a blank line. String members are clause text and are written as they are.
/// </summary>
public sealed class ClickHouseSqlRenderer
{
    /// <summary>The plainest engine ClickHouse accepts for a table without a declared key.</summary>
    private const string DefaultEngine = "ENGINE = MergeTree\nORDER BY tuple()";

    public string Render(SqlDocument document) => string.Join(
        "\n\n",
        document.Statements.Select(RenderStatement).Where(sql => sql.Length > 0).Select(sql => sql + ";"));

    /// <summary>
    /// Raw text is trimmed of whitespace and trailing semicolons so that Render adds exactly one: "
    /// SELECT 1;; " becomes "SELECT 1" and then "SELECT 1;". Updates become ALTER TABLE ... UPDATE
    /// mutations, materialized views get the default engine and POPULATE, and any other record type
    /// throws NotSupportedException.
    /// </summary>
    private static string RenderStatement(SqlStatement statement) => statement switch
    {
        SqlRawStatement raw => raw.Sql.Trim().TrimEnd(';').TrimEnd(),
        SqlSelectStatement select => RenderSelect(select, inline: false),
        SqlCreateViewStatement { Materialized: false } view => $"CREATE VIEW {view.NameSql} AS\n{RenderSelect(view.Query, inline: false)}",
        SqlCreateViewStatement view => $"CREATE MATERIALIZED VIEW {view.NameSql}\n{DefaultEngine}\nPOPULATE AS\n{RenderSelect(view.Query, inline: false)}",
        SqlRefreshMaterializedViewStatement refresh => $"SYSTEM REFRESH VIEW {refresh.NameSql}",
        SqlDropMaterializedViewStatement drop => $"DROP VIEW {drop.NameSql}",
        SqlCreateTableStatement table => $"CREATE TABLE {table.NameSql}\n(\n{string.Join(",\n", table.Columns.Select(column => $"    {column.NameSql} {column.TypeSql}"))}\n)\n{DefaultEngine}",
        SqlInsertStatement insert => $"INSERT INTO {insert.TargetSql}{ColumnList(insert.Columns)}\n{RenderSelect(insert.Source, inline: false)}",
        SqlUpdateStatement update => $"ALTER TABLE {update.TargetSql}\nUPDATE {string.Join(", ", update.Assignments.Select(assignment => $"{assignment.TargetSql} = {assignment.ValueSql}"))}\nWHERE {Condition(update.WhereSql)}",
        SqlDeleteStatement delete => $"DELETE FROM {delete.TargetSql}\nWHERE {Condition(delete.WhereSql)}",
        _ => throw new NotSupportedException($"ClickHouse SQL rendering has no form for {statement.GetType().Name}."),
    };

    /// <summary>ClickHouse mutations and deletes need a WHERE clause, so a missing one matches every row.</summary>
    private static string Condition(string? where) => string.IsNullOrWhiteSpace(where) ? "1" : where;

    /// <summary>
    /// An empty list gives an empty string, so the SELECT follows INSERT INTO t directly; the
    /// columns a and b give " (a, b)".
    /// </summary>
    private static string ColumnList(IReadOnlyList<string> columns) => columns.Count == 0 ? "" : " (" + string.Join(", ", columns) + ")";

    /// <summary>One clause per line, or one line when the SELECT is nested in another statement's text.</summary>
    internal static string RenderSelect(SqlSelectStatement select, bool inline)
    {
        var separator = inline ? " " : "\n";
        var builder = new StringBuilder();
        // One RECURSIVE keyword covers the whole WITH list, so a single recursive CTE marks them
        // all; each CTE body is rendered inline inside its parentheses.
        if (select.With is { Count: > 0 } with)
        {
            builder.Append(with.Any(cte => cte.Recursive) ? "WITH RECURSIVE " : "WITH ")
                .Append(string.Join(", ", with.Select(cte => $"{cte.NameSql} AS ({RenderSelect(cte.Query, inline: true)})")))
                .Append(separator);
        }

        builder.Append("SELECT ");
        if (select.Distinct)
        {
            builder.Append("DISTINCT ");
        }

        // Distinct and DistinctOnSql are checked separately, so a record that sets both gets both
        // prefixes.
        if (!string.IsNullOrWhiteSpace(select.DistinctOnSql))
        {
            builder.Append("DISTINCT ON (").Append(select.DistinctOnSql).Append(") ");
        }

        builder.Append(string.Join(", ", select.Items.Select(item => item.Alias is null ? item.ExpressionSql : item.ExpressionSql + " AS " + item.Alias)));
        Clause("FROM", select.FromSql);
        Clause("WHERE", select.WhereSql);
        Clause("GROUP BY", select.GroupBy is { Count: > 0 } groupBy ? string.Join(", ", groupBy) : null);
        Clause("HAVING", select.HavingSql);
        Clause("ORDER BY", select.OrderBy is { Count: > 0 } orderBy ? string.Join(", ", orderBy.Select(ordering => ordering.ExpressionSql + (ordering.Descending ? " DESC" : ""))) : null);
        Clause("LIMIT", select.Limit);
        Clause("OFFSET", select.Offset);
        foreach (var operation in select.SetOperations ?? [])
        {
            var query = operation.Query;
            // An operand with its own ORDER BY, LIMIT, OFFSET, WITH or set operations is
            // parenthesized and inlined so those clauses stay with it rather than applying to the
            // combined result. For example, a UNION ALL operand with LIMIT 5 becomes UNION ALL
            // followed by (SELECT ... LIMIT 5). Other operands keep the caller's inline mode.
            var nested = query.OrderBy is { Count: > 0 } || query.Limit is not null || query.Offset is not null || query.SetOperations is { Count: > 0 } || query.With is { Count: > 0 };
            builder.Append(separator).Append(operation.Operator).Append(separator)
                .Append(nested ? "(" + RenderSelect(query, inline: true) + ")" : RenderSelect(query, inline));
        }

        return builder.ToString();

        // Appends to the enclosing builder and skips null or blank text, so the order of the calls
        // above fixes the clause order and an absent clause leaves no keyword.
        void Clause(string keyword, string? text)
        {
            if (!string.IsNullOrWhiteSpace(text))
            {
                builder.Append(separator).Append(keyword).Append(' ').Append(text);
            }
        }
    }
}
