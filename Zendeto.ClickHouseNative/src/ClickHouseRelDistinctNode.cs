/*
 * Immutable relation node with a single Input child; Id, Span, RowType and ScopeId are passed
 * straight to the ClickHouseRelNode base.
 */
namespace Zendeto.ClickHouseNative {
  using Zendeto.Native.Core;

  internal sealed record ClickHouseRelDistinctNode(
      ClickHouseRelId Id,
      SourceSpan Span,
      ClickHouseRelRowType RowType,
      ClickHouseRelScopeId ScopeId,
      ClickHouseRelNode Input)
      : ClickHouseRelNode(Id, Span, RowType, ScopeId);
}
