/*
 * Immutable plan node for a join, holding both input nodes, the Kind and On condition, the Table
 * and its output columns.
 */
namespace Zendeto.ClickHouseNative;

using System.Collections.Immutable;

using Zendeto.Native.Core;

/// <summary>
/// The first four parameters go to the ClickHouseRelNode base; Query defaults to null when omitted.
/// </summary>
internal sealed record ClickHouseRelJoinNode(
    ClickHouseRelId Id,
    SourceSpan Span,
    ClickHouseRelRowType RowType,
    ClickHouseRelScopeId ScopeId,
    ClickHouseRelNode Input,
    ClickHouseRelNode Right,
    string Kind,
    string SourceName,
    string Alias,
    ClickHouseRelScalar On,
    ClickHouseTable Table,
    bool IsCte,
    IReadOnlyList<ClickHouseColumn> OutputColumns,
    QueryExpression? Query = null)
    : ClickHouseRelNode(Id, Span, RowType, ScopeId);
