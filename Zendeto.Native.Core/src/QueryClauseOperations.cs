using System.Collections.Generic;

namespace Zendeto.Native.Core;

/// <summary>
/// Apply: DISTINCT ON.
/// </summary>
public sealed record DistinctOnOperation(
    IReadOnlyList<ZendetoExpression> Expressions,
    SourceSpan Span) : QueryOperation(Span);


/// <summary>
/// Apply: row shape, the declared output columns.
/// </summary>
public sealed record RowShapeOperation(
    IReadOnlyList<ColumnDeclaration> Columns,
    SourceSpan Span) : QueryOperation(Span);


/// <summary>Apply: ORDER BY.</summary>
public sealed record OrderByOperation(
    IReadOnlyList<Ordering> Orderings,
    SourceSpan Span) : QueryOperation(Span);


/// <summary>Apply: LIMIT.</summary>
public sealed record LimitOperation(
    ZendetoExpression Count,
    SourceSpan Span) : QueryOperation(Span);


/// <summary>Apply: OFFSET.</summary>
public sealed record OffsetOperation(
    ZendetoExpression Count,
    SourceSpan Span) : QueryOperation(Span);


/// <summary>
/// Apply: QUALIFY.
///
///   Window functions cannot be filtered with WHERE: windows are evaluated
///   after WHERE. QUALIFY applies after windows.
/// </summary>
public sealed record QualifyOperation(
    ZendetoExpression Predicate,
    SourceSpan Span) : QueryOperation(Span);


/// <summary>
/// Apply: table alias.
/// </summary>
public sealed record AliasOperation(
    string Alias,
    SourceSpan Span) : QueryOperation(Span);


/// <summary>
/// Apply: CROSS JOIN against a JSON_TABLE source.
/// </summary>
public sealed record CrossApplyOperation(
    JsonTableSource Source,
    string Alias,
    SourceSpan Span) : QueryOperation(Span);


/// <summary>
/// Apply: CROSS JOIN LATERAL ROWS FROM (...) with ORDINALITY.
/// </summary>
public sealed record CrossApplyRowsFromOperation(
    RowsFromWithOrdinalitySource Source,
    string Alias,
    SourceSpan Span) : QueryOperation(Span);
