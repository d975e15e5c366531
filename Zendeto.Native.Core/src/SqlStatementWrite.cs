using System.Collections.Generic;
using System.Linq;

namespace Zendeto.Native.Core
{
    /// <param name="TargetSql">Target table name, as SQL.</param>
    /// <param name="Columns">Optional column list already rendered to SQL; null or empty omits it.</param>
    /// <param name="Source">SELECT source (may carry projection aliases and output order).</param>
    /// <param name="Returning">Optional RETURNING projection list.</param>
    /// <param name="ReturningAliasBlock">Old and new row aliases of RETURNING (WITH (OLD AS …, NEW AS …)).</param>
    public sealed record SqlInsertStatement(
        string TargetSql,
        IReadOnlyList<string> Columns,
        SqlSelectStatement Source,
        IReadOnlyList<SqlSelectItem> Returning,
        ReturningAliasBlock? ReturningAliasBlock = null) : SqlStatement;

    /// <param name="TargetSql">Target table name, as SQL.</param>
    /// <param name="WhereSql">Optional WHERE clause text; omitted when null/whitespace.</param>
    /// <param name="ReturningAliasBlock">Old and new row aliases of RETURNING (WITH (OLD AS …, NEW AS …)).</param>
    public sealed record SqlDeleteStatement(
        string TargetSql,
        string WhereSql,
        IReadOnlyList<SqlSelectItem> Returning,
        ReturningAliasBlock? ReturningAliasBlock = null) : SqlStatement;

    /// <summary>
    /// Old and new aliases for RETURNING; either may be null. The insert, delete and upsert
    /// statements take this block as an optional last argument that defaults to null. Both members
    /// are strings, so two blocks with the same aliases are equal and hash alike. The list members
    /// of the statement records, however, compare by reference, so equal lists built separately
    /// make those statements unequal.
    /// </summary>
    public sealed record ReturningAliasBlock(string? OldAlias, string? NewAlias);

    /// <param name="ValueSql">Complete scalar expression text.</param>
    public sealed record SqlAssignment(string TargetSql, string ValueSql);

    /// <param name="TargetSql">Target table name, as SQL.</param>
    /// <param name="InsertColumns">INSERT list column names.</param>
    /// <param name="SelectExpressions">SELECT item expressions aligned with <see cref="InsertColumns"/> (or projection).</param>
    /// <param name="SourceSql">Complete source plan text, normally from <see cref="SqlSelectStatement.ToString"/>.</param>
    /// <param name="ConflictColumns">Conflict target columns (non-empty).</param>
    /// <param name="UpdateAssignments">Complete assignment list for UPDATE…SET; non-empty.</param>
    /// <param name="ReturningAliasBlock">Old and new row aliases of RETURNING (WITH (OLD AS …, NEW AS …)).</param>
    public sealed record SqlInsertOnConflictStatement(
        string TargetSql,
        IReadOnlyList<string> InsertColumns,
        IReadOnlyList<string> SelectExpressions,
        string SourceSql,
        IReadOnlyList<string> ConflictColumns,
        IReadOnlyList<SqlAssignment> UpdateAssignments,
        IReadOnlyList<SqlSelectItem>? Returning = null,
        ReturningAliasBlock? ReturningAliasBlock = null) : SqlStatement;

    /// <param name="NameSql">CREATE … DDL name; emitted as given (use after column list when required).</param>
    /// <param name="Query">Body query; same lawful surface as <see cref="SqlSelectStatement"/>.</param>
    /// <param name="Materialized">False: CREATE VIEW name AS body; true: CREATE MATERIALIZED VIEW (PostgreSQL-shaped gating).</param>
    public sealed record SqlCreateViewStatement(
        string NameSql,
        SqlSelectStatement Query,
        bool Materialized) : SqlStatement;
}
