using System.Collections.Generic;

namespace Zendeto.ClickHouseNative;

/// <summary>A structured ROWS FROM routine source with optional ordinality and alias.</summary>
public sealed record SqlDialectRowsFromSource(SqlDialectRoutineCall FunctionCall, bool IncludeOrdinality, string? Alias = null)
{
    public bool WithOrdinality => IncludeOrdinality;
}

/// <summary>A structured WITHOUT OVERLAPS constraint.</summary>
public sealed record SqlDialectWithoutOverlapsConstraint(string KeyColumn, string PeriodColumn);

/// <summary>A structured immutable row-reference mapping for a supporting action-output WITH clause.</summary>
public sealed record SqlDialectReturningWith(string OldAlias, string NewAlias, IReadOnlyList<SqlDialectReturningProjection> Projections);

/// <summary>A structured source projection for a supporting action-output WITH clause.</summary>
public sealed record SqlDialectReturningProjection(string SourceAlias, string SourceColumn, string OutputName);

/// <summary>A structured JSON_TABLE row source.</summary>
public sealed record SqlDialectJsonTableSource(
    string Context,
    string Path,
    string ColumnName,
    string ColumnType,
    string ColumnPath);
