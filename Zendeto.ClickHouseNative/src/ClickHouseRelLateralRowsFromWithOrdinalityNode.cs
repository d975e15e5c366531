/*
 * Immutable plan node that pairs Input with a RowsFromWithOrdinalitySource under an Alias, keeping
 * its FunctionCall and output columns.
 */
namespace Zendeto.ClickHouseNative;

using System.Collections.Immutable;

using Zendeto.Native.Core;

/// <summary>
/// The first four parameters go to the ClickHouseRelNode base; the rest are properties of this
/// record.
/// </summary>
internal sealed record ClickHouseRelLateralRowsFromWithOrdinalityNode(
    ClickHouseRelId Id,
    SourceSpan Span,
    ClickHouseRelRowType RowType,
    ClickHouseRelScopeId ScopeId,
    ClickHouseRelNode Input,
    RowsFromWithOrdinalitySource Source,
    string Alias,
    ClickHouseRelScalar FunctionCall,
    IReadOnlyList<ClickHouseColumn> OutputColumns)
    : ClickHouseRelNode(Id, Span, RowType, ScopeId);
