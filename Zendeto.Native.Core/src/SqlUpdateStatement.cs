using System.Collections.Generic;

namespace Zendeto.Native.Core;

/// <summary>
/// Represents a typed SQL UPDATE command.
/// </summary>
public sealed record SqlUpdateStatement(
    string TargetSql,
    IReadOnlyList<SqlAssignment> Assignments,
    string WhereSql,
    IReadOnlyList<SqlSelectItem>? Returning,
    ReturningAliasBlock? ReturningAliasBlock = null) : SqlStatement;
