/*
 * Defines immutable plan node records, each wrapping one Input node and adding one clause's data,
 * so a consumer can walk the chain back through Input. Every record passes Id, Span, RowType and
 * ScopeId unchanged to the ClickHouseRelNode base.
 */
using System.Collections.Generic;
using Zendeto.Native.Core;

namespace Zendeto.ClickHouseNative;

internal sealed record ClickHouseRelQualifyNode(
    ClickHouseRelId Id,
    SourceSpan Span,
    ClickHouseRelRowType RowType,
    ClickHouseRelScopeId ScopeId,
    ClickHouseRelNode Input,
    ClickHouseRelScalar Predicate
) : ClickHouseRelNode(Id, Span, RowType, ScopeId);

/// <summary>
/// Keeps the operator as a raw string, alongside both the right-hand QueryExpression and its
/// separately built RightPlan.
/// </summary>
internal sealed record ClickHouseRelSetOpNode(
    ClickHouseRelId Id,
    SourceSpan Span,
    ClickHouseRelRowType RowType,
    ClickHouseRelScopeId ScopeId,
    ClickHouseRelNode Input,
    string Operator,
    QueryExpression Query,
    ClickHouseRelationPlan RightPlan
) : ClickHouseRelNode(Id, Span, RowType, ScopeId);

internal sealed record ClickHouseRelReturningNode(
    ClickHouseRelId Id,
    SourceSpan Span,
    ClickHouseRelRowType RowType,
    ClickHouseRelScopeId ScopeId,
    ClickHouseRelNode Input,
    IReadOnlyList<ClickHouseRelProjection> Projections
) : ClickHouseRelNode(Id, Span, RowType, ScopeId);

/// <summary>
/// Adds two alias strings beside the projections, unlike the plain returning node.
/// </summary>
internal sealed record ClickHouseRelReturningWithNode(
    ClickHouseRelId Id,
    SourceSpan Span,
    ClickHouseRelRowType RowType,
    ClickHouseRelScopeId ScopeId,
    ClickHouseRelNode Input,
    string OldAlias,
    string NewAlias,
    IReadOnlyList<ClickHouseRelProjection> Projections
) : ClickHouseRelNode(Id, Span, RowType, ScopeId);
