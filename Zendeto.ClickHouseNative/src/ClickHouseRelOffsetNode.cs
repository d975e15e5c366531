/*
 * Relation node with the same shape as the limit record: one Input child plus a Count held as a
 * scalar expression.
 */
namespace Zendeto.ClickHouseNative {
  using Zendeto.Native.Core;

  internal sealed record ClickHouseRelOffsetNode(
      ClickHouseRelId Id,
      SourceSpan Span,
      ClickHouseRelRowType RowType,
      ClickHouseRelScopeId ScopeId,
      ClickHouseRelNode Input,
      ClickHouseRelScalar Count)
      : ClickHouseRelNode(Id, Span, RowType, ScopeId);
}
