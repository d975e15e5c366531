/*
 * Immutable statement records, each passing its SourceSpan to the ZendetoStatement base so every
 * statement keeps its source location.
 */
using System.Collections.Generic;

namespace Zendeto.Native.Core;

/// <summary>
/// Carries the defining query, while the refresh and drop records carry only the name.
/// </summary>
public sealed record MaterializedViewStatement(string Name, QueryExpression Query, SourceSpan Span) : ZendetoStatement(Span);

public sealed record RefreshMaterializedViewStatement(string Name, SourceSpan Span) : ZendetoStatement(Span);

public sealed record DropMaterializedViewStatement(string Name, SourceSpan Span) : ZendetoStatement(Span);

/// <summary>
/// WithoutOverlaps is nullable, so a table may lack that constraint.
/// </summary>
public sealed record TableDeclarationStatement(
    string Name,
    IReadOnlyList<ColumnDeclaration> Columns,
    WithoutOverlapsConstraint? WithoutOverlaps,
    SourceSpan Span) : ZendetoStatement(Span);

/// <summary>
/// Method and Predicate may be null.
/// </summary>
public sealed record IndexDeclarationStatement(
    string Name,
    string TableName,
    IReadOnlyList<ZendetoExpression> Expressions,
    string? Method,
    ZendetoExpression? Predicate,
    bool Unique,
    SourceSpan Span) : ZendetoStatement(Span);

/// <summary>
/// The body is a single expression.
/// </summary>
public sealed record FunctionDeclarationStatement(
    string Name,
    IReadOnlyList<RoutineParameter> Parameters,
    ZendetoExpression Body,
    SourceSpan Span) : ZendetoStatement(Span);
