/*
 * Positional records for ClickHouse relational nodes and their parts: a base node with id, span,
 * row type and scope, a source node adding a query source, and records for projections, typed
 * value rows, assignments and DML returning shapes.
 */
using System.Collections.Generic;
using Zendeto.Native.Core;

namespace Zendeto.ClickHouseNative;

/// <summary>
/// Derived records compare these four fields plus their own, and nodes of different subtypes are
/// never equal.
/// </summary>
internal abstract record ClickHouseRelNode(
    ClickHouseRelId Id,
    SourceSpan Span,
    ClickHouseRelRowType RowType,
    ClickHouseRelScopeId ScopeId);

internal sealed record ClickHouseRelSourceNode(ClickHouseRelId Id, SourceSpan Span, ClickHouseRelRowType RowType, ClickHouseRelScopeId ScopeId, QuerySource Source) : ClickHouseRelNode(Id, Span, RowType, ScopeId);

internal sealed record ClickHouseRelProjection(ClickHouseRelScalar Expression, string Alias);

internal sealed record ClickHouseRelValueField(
    string Name,
    ClickHouseRelScalar Value,
    ClickHouseTypeRef TargetType);

/// <summary>
/// Record equality compares the Fields list by reference, not element by element.
/// </summary>
internal sealed record ClickHouseRelValueRow(IReadOnlyList<ClickHouseRelValueField> Fields);

internal sealed record ClickHouseRelAssignment(string TargetName, ClickHouseRelScalar Value, SourceSpan Span);

internal sealed record ClickHouseRelDmlReturningShape(
    string OldAlias,
    string NewAlias,
    IReadOnlyList<ClickHouseRelProjection> Projections,
    int? RequiredClickHouseMajor,
    bool IsVersionSupported);
