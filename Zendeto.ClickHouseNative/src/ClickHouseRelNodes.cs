/*
 * Declares three sealed node records that pass Id, Span, RowType and ScopeId to the
 * ClickHouseRelNode base, and each wraps exactly one Input node.
 */
using System.Collections.Generic;
using Zendeto.Native.Core;

namespace Zendeto.ClickHouseNative;

internal sealed record ClickHouseRelProjectNode(
    ClickHouseRelId Id,
    SourceSpan Span,
    ClickHouseRelRowType RowType,
    ClickHouseRelScopeId ScopeId,
    ClickHouseRelNode Input,
    IReadOnlyList<ClickHouseRelScalar> Expressions) : ClickHouseRelNode(Id, Span, RowType, ScopeId)
{
    public ClickHouseRelProjectKind ProjectKind { get; init; }
    /// <summary>
    /// Init-only lists default to empty collections rather than null, so callers can enumerate them
    /// without null checks when a creator leaves them unset.
    /// </summary>
    public IReadOnlyList<ClickHouseRelProjection> Projections { get; init; } = [];
    public IReadOnlyList<ClickHouseColumn> TypeColumns { get; init; } = [];
    public string? TypeText { get; init; }
}

/// <summary>
/// ExpectedColumns is its only data beyond the shared base fields and Input, since it adds no body
/// members.
/// </summary>
internal sealed record ClickHouseRelRowShapeNode(
    ClickHouseRelId Id,
    SourceSpan Span,
    ClickHouseRelRowType RowType,
    ClickHouseRelScopeId ScopeId,
    ClickHouseRelNode Input,
    IReadOnlyList<ClickHouseColumn> ExpectedColumns) : ClickHouseRelNode(Id, Span, RowType, ScopeId);

/// <summary>
/// Having is the only nullable positional parameter in these records; null means no such condition
/// is attached.
/// </summary>
internal sealed record ClickHouseRelAggregateNode(
    ClickHouseRelId Id,
    SourceSpan Span,
    ClickHouseRelRowType RowType,
    ClickHouseRelScopeId ScopeId,
    ClickHouseRelNode Input,
    IReadOnlyList<ClickHouseRelScalar> GroupKeys,
    IReadOnlyList<ClickHouseRelScalar> Aggregates,
    ClickHouseRelScalar? Having) : ClickHouseRelNode(Id, Span, RowType, ScopeId)
{
    public ClickHouseRelAggregateKind AggregateKind { get; init; }
    /// <summary>
    /// These default to empty, while TypedGroupTypeText stays null when unset.
    /// </summary>
    public IReadOnlyList<ClickHouseColumn> TypedGroupColumns { get; init; } = [];
    public string? TypedGroupTypeText { get; init; }
    public IReadOnlyList<Projection> AggregateProjections { get; init; } = [];
}
