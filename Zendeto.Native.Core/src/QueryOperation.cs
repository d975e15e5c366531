namespace Zendeto.Native.Core;

/// <summary>
/// Span takes part in value equality, so otherwise identical operations from different source
/// locations compare unequal.
/// </summary>
public abstract record QueryOperation(SourceSpan Span);

public sealed record CrossApplySubqueryOperation(QueryExpression Query, string Alias, SourceSpan Span) : QueryOperation(Span);

public sealed record SetOperation(string Operator, QueryExpression Query, SourceSpan Span) : QueryOperation(Span);

public sealed record JoinOperation(string Kind, string SourceName, ZendetoExpression On, SourceSpan Span, string? Alias = null, bool IsModuleSource = false, QueryExpression? Query = null) : QueryOperation(Span);

/// <summary>
/// Record equality compares the list members by reference, so groups built from separate lists with
/// equal contents are unequal.
/// </summary>
public sealed record GroupOperation(IReadOnlyList<ZendetoExpression> By, IReadOnlyList<Projection> Aggregates, ZendetoExpression? Having, SourceSpan Span) : QueryOperation(Span);

public sealed record TypedGroupOperation(TableTypeExpression TypeExpression, IReadOnlyList<Projection> Aggregates, ZendetoExpression? Having, SourceSpan Span) : QueryOperation(Span);

public sealed record InsertOperation(string TargetName, SourceSpan Span) : QueryOperation(Span);

public sealed record UpdateOperation(string TargetName, IReadOnlyList<Assignment> Assignments, ZendetoExpression? Predicate, SourceSpan Span) : QueryOperation(Span);
