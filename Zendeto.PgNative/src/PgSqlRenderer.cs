/*
 * Turns the Core SQL statement records into PostgreSQL text. Render filters and terminates the
 * statements. RenderStatement dispatches on the record type and assembles each form from clause
 * strings that arrive already rendered, using small helpers for column lists, assignments, WHERE,
 * RETURNING, routine parameters and PL/pgSQL bodies. All SELECT text, including view queries and
 * INSERT sources, comes from ClickHouseSqlRenderer.RenderSelect. A statement type with no form
 * here throws NotSupportedException.
 */
using Zendeto.ClickHouseNative;
using Zendeto.Native.Core;

namespace Zendeto.PgNative;

/// <summary>
/// PostgreSQL text for the Core SQL records the lowering emits: one statement per block, each ended
/// by ';' and separated by a blank line. String members are clause text and are written as they are.
/// </summary>
public sealed class PgSqlRenderer
{
    /// <summary>
    /// Statements that render to empty text are dropped before ';' is added, so they leave no lone
    /// ';' or extra blank block. For example, a raw statement " ; " trims to "" and is skipped.
    /// </summary>
    public string Render(SqlDocument document) => string.Join(
        "\n\n",
        document.Statements.Select(RenderStatement).Where(sql => sql.Length > 0).Select(sql => sql + ";"));

    /// <summary>One statement without its ';'. A SELECT is written as ClickHouse's, whose clauses PostgreSQL shares.</summary>
    internal static string RenderStatement(SqlStatement statement) => statement switch
    {
        SqlRawStatement raw => raw.Sql.Trim().TrimEnd(';').TrimEnd(),
        SqlSelectStatement select => Select(select),
        SqlCreateViewStatement view => $"CREATE {(view.Materialized ? "MATERIALIZED " : "")}VIEW {view.NameSql} AS\n{Select(view.Query)}",
        SqlRefreshMaterializedViewStatement refresh => $"REFRESH MATERIALIZED VIEW {refresh.NameSql}",
        SqlDropMaterializedViewStatement drop => $"DROP MATERIALIZED VIEW {drop.NameSql}",
        SqlCreateTableStatement table => $"CREATE TABLE {table.NameSql}\n(\n{string.Join(",\n", table.Columns.Select(column => $"    {column.NameSql} {column.TypeSql}").Concat(PrimaryKey(table.WithoutOverlaps)))}\n)",
        SqlInsertStatement insert => $"INSERT INTO {insert.TargetSql}{ColumnList(insert.Columns)}\n{Select(insert.Source)}{Returning(insert.Returning, insert.ReturningAliasBlock)}",
        SqlUpdateStatement update => $"UPDATE {update.TargetSql}\nSET {Assignments(update.Assignments)}{Where(update.WhereSql)}{Returning(update.Returning, update.ReturningAliasBlock)}",
        SqlDeleteStatement delete => $"DELETE FROM {delete.TargetSql}{Where(delete.WhereSql)}{Returning(delete.Returning, delete.ReturningAliasBlock)}",
        SqlInsertOnConflictStatement upsert => $"INSERT INTO {upsert.TargetSql}{ColumnList(upsert.InsertColumns)}\n{upsert.SourceSql}\nON CONFLICT{ColumnList(upsert.ConflictColumns)} "
            + (upsert.UpdateAssignments.Count == 0 ? "DO NOTHING" : "DO UPDATE SET " + Assignments(upsert.UpdateAssignments))
            + Returning(upsert.Returning, upsert.ReturningAliasBlock),
        SqlCreateFunctionStatement function => $"CREATE FUNCTION {function.NameSql}({Parameters(function.Parameters)})\n"
            + $"RETURNS {(function.ReturnsTable ? "TABLE (" + function.ReturnSql + ")" : function.ReturnSql)}\nLANGUAGE sql\nAS $$\n{function.BodySql}\n$$",
        SqlCreateProcedureStatement procedure => $"CREATE PROCEDURE {procedure.NameSql}({Parameters(procedure.Parameters)})\nLANGUAGE plpgsql\nAS $$\n{Body(procedure.Body)}\n$$",
        SqlCallStatement call => $"CALL {call.NameSql}({string.Join(", ", call.ArgumentSql)})",
        _ => throw new NotSupportedException($"PostgreSQL SQL rendering has no form for {statement.GetType().Name}."),
    };

    /// <summary>
    /// Every SELECT goes through this one call, so plain selects, view bodies and INSERT sources
    /// share one layout.
    /// </summary>
    private static string Select(SqlSelectStatement select) => ClickHouseSqlRenderer.RenderSelect(select, inline: false);

    /// <summary>
    /// Without a constraint, this yields nothing and CREATE TABLE lists only its columns. With one,
    /// it adds a final line. Key and period names arrive bare and are quoted here: KeyColumn "room"
    /// with PeriodColumn "During" gives PRIMARY KEY (room, "During" WITHOUT OVERLAPS).
    /// </summary>
    private static IEnumerable<string> PrimaryKey(WithoutOverlapsConstraint? constraint) =>
        constraint is null ? [] : [$"    PRIMARY KEY ({PgLowering.QuoteName(constraint.KeyColumn)}, {PgLowering.QuoteName(constraint.PeriodColumn)} WITHOUT OVERLAPS)"];

    /// <summary>
    /// An empty list gives "", so the output has no "()". An upsert with no conflict columns then
    /// renders as a bare "ON CONFLICT DO …". Names are joined as given, with no quoting: ["a", "b"]
    /// gives " (a, b)".
    /// </summary>
    private static string ColumnList(IReadOnlyList<string> columns) => columns.Count == 0 ? "" : " (" + string.Join(", ", columns) + ")";

    /// <summary>
    /// Each pair is written as target = value, in list order; for example, "x = 1, y = y + 1".
    /// </summary>
    private static string Assignments(IReadOnlyList<SqlAssignment> assignments) =>
        string.Join(", ", assignments.Select(assignment => $"{assignment.TargetSql} = {assignment.ValueSql}"));

    /// <summary>
    /// Null, empty or whitespace-only text adds no clause; anything else starts a new line.
    /// </summary>
    private static string Where(string? where) => string.IsNullOrWhiteSpace(where) ? "" : "\nWHERE " + where;

    /// <summary>RETURNING, with WITH (OLD AS o, NEW AS n) when the old and new rows are named.</summary>
    private static string Returning(IReadOnlyList<SqlSelectItem>? items, ReturningAliasBlock? aliases)
    {
        // A null or empty item list means no RETURNING clause at all, even when aliases are given.
        if (items is not { Count: > 0 })
        {
            return "";
        }

        // Absent aliases are dropped by OfType<string>. For example, OldAlias "o" with a null
        // NewAlias gives "WITH (OLD AS o) ", and both set gives "WITH (OLD AS o, NEW AS n) ".
        var with = aliases is null ? "" : "WITH (" + string.Join(", ", new[] { aliases.OldAlias is null ? null : "OLD AS " + aliases.OldAlias, aliases.NewAlias is null ? null : "NEW AS " + aliases.NewAlias }.OfType<string>()) + ") ";
        // An item with a null Alias is written as its bare expression; otherwise it is written as
        // "expression AS alias".
        return "\nRETURNING " + with + string.Join(", ", items.Select(item => item.Alias is null ? item.ExpressionSql : item.ExpressionSql + " AS " + item.Alias));
    }

    /// <summary>
    /// Each parameter is written as "name type", for example "a int4, b text". An empty list gives
    /// "", so the routine renders as "f()".
    /// </summary>
    private static string Parameters(IReadOnlyList<SqlRoutineParameter> parameters) =>
        string.Join(", ", parameters.Select(parameter => parameter.NameSql + " " + parameter.TypeSql));

    /// <summary>PL/pgSQL: the statements marked DeclareBeforeBegin go in DECLARE, the rest between BEGIN and END.</summary>
    private static string Body(IReadOnlyList<SqlProcedureStatement> body)
    {
        // Declarations keep their order and get one level of indent. Only their first line is
        // indented.
        var declarations = body.Where(statement => statement.DeclareBeforeBegin).Select(statement => "    " + statement.Sql).ToArray();
        // Newlines inside a statement are re-indented, so every line of a multi-line statement
        // sits one level under BEGIN.
        var statements = body.Where(statement => !statement.DeclareBeforeBegin).Select(statement => "    " + statement.Sql.Replace("\n", "\n    ")).ToArray();
        // DECLARE appears only when there are declarations. A body with no executable statements
        // still renders one statement, "NULL;", between BEGIN and END.
        return (declarations.Length == 0 ? "" : "DECLARE\n" + string.Join("\n", declarations) + "\n")
            + "BEGIN\n" + (statements.Length == 0 ? "    NULL;" : string.Join("\n", statements)) + "\nEND";
    }
}
