/*
 * Relation node holding one Input child and a Count given as a scalar expression rather than a
 * fixed integer.
 */
namespace Zendeto.ClickHouseNative {
  using Zendeto.Native.Core;

  internal sealed record ClickHouseRelLimitNode(
      ClickHouseRelId Id,
      SourceSpan Span,
      ClickHouseRelRowType RowType,
      ClickHouseRelScopeId ScopeId,
      ClickHouseRelNode Input,
      ClickHouseRelScalar Count)
      : ClickHouseRelNode(Id, Span, RowType, ScopeId);
}
