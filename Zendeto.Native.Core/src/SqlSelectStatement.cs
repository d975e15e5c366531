using System.Collections.Generic;

namespace Zendeto.Native.Core;

/// <summary>
/// Represents a typed SQL SELECT query.
/// </summary>
public sealed record SqlSelectStatement(
    IReadOnlyList<SqlSelectItem> Items,
    string FromSql,
    string? WhereSql = null,
    string? DistinctOnSql = null,
    IReadOnlyList<SqlOrdering>? OrderBy = null,
    string? Limit = null,
    IReadOnlyList<SqlCommonTableExpression>? With = null,
    IReadOnlyList<SqlSetOperation>? SetOperations = null,
    IReadOnlyList<string>? GroupBy = null,
    string? HavingSql = null,
    string? Offset = null,
    bool Distinct = false) : SqlStatement;

/// <summary>
/// Represents one SELECT expression and optional output alias.
/// </summary>
public sealed record SqlSelectItem(string ExpressionSql, string? Alias = null);

/// <summary>
/// Represents one ORDER BY expression and direction.
/// </summary>
public sealed record SqlOrdering(string ExpressionSql, bool Descending);

/// <summary>
/// Represents a common table expression rendered by a SELECT query.
/// </summary>
public sealed record SqlCommonTableExpression(string NameSql, SqlSelectStatement Query, bool Recursive = false);

/// <summary>
/// Represents a set operator appended after a SELECT query.
/// </summary>
public sealed record SqlSetOperation(string Operator, SqlSelectStatement Query);
