/*
 * Operations that a QueryExpression applies in order to its source, each a QueryOperation record
 * with its span. The dependency graph's ShapeOf removes filtering and ordering steps, among them
 * WhereOperation and DistinctOperation, before hashing a view's contract, while column-changing
 * steps such as SelectOperation and RemoveColumnOperation stay in it.
 */
namespace Zendeto.Native.Core;

public sealed record WhereOperation(ZendetoExpression Predicate, SourceSpan Span) : QueryOperation(Span);

public sealed record SelectOperation(IReadOnlyList<Projection> Projections, SourceSpan Span) : QueryOperation(Span);

/// <summary>
/// The Typed forms take a TableTypeExpression in place of a projection or name list.
/// </summary>
public sealed record TypedSelectOperation(TableTypeExpression TypeExpression, SourceSpan Span) : QueryOperation(Span);

public sealed record AddColumnOperation(IReadOnlyList<Projection> Projections, SourceSpan Span) : QueryOperation(Span);

public sealed record TypedAddColumnOperation(TableTypeExpression TypeExpression, SourceSpan Span) : QueryOperation(Span);

/// <summary>
/// Columns are removed by bare name, as strings rather than expressions.
/// </summary>
public sealed record RemoveColumnOperation(IReadOnlyList<string> ColumnNames, SourceSpan Span) : QueryOperation(Span);

public sealed record TypedRemoveColumnOperation(TableTypeExpression TypeExpression, SourceSpan Span) : QueryOperation(Span);

public sealed record DistinctOperation(SourceSpan Span) : QueryOperation(Span);

/// <summary>
/// TargetName is nullable, unlike MergeIntoOperation's.
/// </summary>
public sealed record DeleteOperation(string? TargetName, SourceSpan Span) : QueryOperation(Span);

public sealed record ReturningOperation(IReadOnlyList<Projection> Projections, SourceSpan Span) : QueryOperation(Span);

public sealed record ReturningWithOperation(string OldAlias, string NewAlias, IReadOnlyList<Projection> Projections, SourceSpan Span) : QueryOperation(Span);

public sealed record MergeIntoOperation(
    string TargetName,
    ZendetoExpression On,
    IReadOnlyList<Assignment> MatchedAssignments,
    IReadOnlyList<string> InsertColumns,
    SourceSpan Span) : QueryOperation(Span);

/// <summary>A call of a method such as "limitBy", "settings" or "format", or of a user extension method.</summary>
public sealed record ExtensionMethodOperation(string Name, IReadOnlyList<ZendetoExpression> Arguments, SourceSpan Span) : QueryOperation(Span);
