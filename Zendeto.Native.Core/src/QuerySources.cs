/*
 * Query sources and the small nodes queries are built from, as records over ZendetoNode. A
 * QueryExpression starts at one QuerySource; with-bindings and subquery sources each hold a
 * further QueryExpression, so queries nest to any depth.
 */
namespace Zendeto.Native.Core;

/// <summary>A source followed by operations; Bindings are the query's <c>with</c> bindings.</summary>
public sealed record QueryExpression(
    QuerySource Source,
    IReadOnlyList<QueryOperation> Operations,
    SourceSpan Span,
    IReadOnlyList<QueryBinding>? Bindings = null) : ZendetoNode(Span);

/// <summary>
/// Each binding holds a whole QueryExpression, which may carry bindings of its own.
/// </summary>
public sealed record QueryBinding(string Name, QueryExpression Query, SourceSpan Span) : ZendetoNode(Span);

public sealed record Projection(ZendetoExpression Expression, string? Alias, SourceSpan Span) : ZendetoNode(Span);

public sealed record Ordering(ZendetoExpression Expression, bool Descending, SourceSpan Span) : ZendetoNode(Span);

public sealed record Assignment(ZendetoExpression Value, string TargetName, SourceSpan Span) : ZendetoNode(Span);

public sealed record RelationLiteralField(string Name, ZendetoExpression Value, SourceSpan Span) : ZendetoNode(Span);

public abstract record QuerySource(SourceSpan Span) : ZendetoNode(Span);

/// <summary>
/// A plain name, unlike ModuleSource's dotted FullName; the dependency graph finds module sources
/// in the text by their dotted name chain.
/// </summary>
public sealed record TableSource(string Name, SourceSpan Span) : QuerySource(Span);

/// <summary>A source from another module; FullName is dotted, e.g. "sales.daily.totals".</summary>
public sealed record ModuleSource(string FullName, SourceSpan Span) : QuerySource(Span);

public sealed record TableFunctionSource(string Name, IReadOnlyList<ZendetoExpression> Arguments, SourceSpan Span) : QuerySource(Span);

/// <summary>
/// Alias is declared non-nullable, unlike Projection's.
/// </summary>
public sealed record SubquerySource(QueryExpression Query, string Alias, SourceSpan Span) : QuerySource(Span);

public sealed record JsonTableSource(
    ZendetoExpression Json,
    ZendetoExpression Path,
    string ColumnName,
    string ColumnType,
    ZendetoExpression ColumnPath,
    SourceSpan Span) : QuerySource(Span);

public sealed record RowsFromWithOrdinalitySource(ZendetoExpression FunctionCall, SourceSpan Span) : QuerySource(Span);

public sealed record SingleRowRelationSource(IReadOnlyList<RelationLiteralField> Fields, SourceSpan Span) : QuerySource(Span);

/// <summary>
/// Each row is its own field list; the type does not require rows to share names or counts.
/// </summary>
public sealed record MultiRowRelationSource(IReadOnlyList<IReadOnlyList<RelationLiteralField>> Rows, SourceSpan Span) : QuerySource(Span);
