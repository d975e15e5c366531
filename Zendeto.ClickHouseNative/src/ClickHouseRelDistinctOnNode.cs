/*
 * Relation node that pairs one Input child with a read-only list of scalar Expressions, next to
 * the identity fields it passes to the base record.
 */
namespace Zendeto.ClickHouseNative {
  using System.Collections.Generic;

  using Zendeto.Native.Core;

  internal sealed record ClickHouseRelDistinctOnNode(
      ClickHouseRelId Id,
      SourceSpan Span,
      ClickHouseRelRowType RowType,
      ClickHouseRelScopeId ScopeId,
      ClickHouseRelNode Input,
      IReadOnlyList<ClickHouseRelScalar> Expressions)
      : ClickHouseRelNode(Id, Span, RowType, ScopeId);
}
