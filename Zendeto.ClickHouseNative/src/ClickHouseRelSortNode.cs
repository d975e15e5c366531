/*
 * Relation node carrying one Input child and a read-only list of Orderings, with the shared
 * identity fields passed to ClickHouseRelNode.
 */
namespace Zendeto.ClickHouseNative {
  using System.Collections.Generic;

  using Zendeto.Native.Core;

  internal sealed record ClickHouseRelSortNode(
      ClickHouseRelId Id,
      SourceSpan Span,
      ClickHouseRelRowType RowType,
      ClickHouseRelScopeId ScopeId,
      ClickHouseRelNode Input,
      IReadOnlyList<ClickHouseRelOrdering> Orderings)
      : ClickHouseRelNode(Id, Span, RowType, ScopeId);
}
