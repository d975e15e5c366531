/*
 * Relation node that holds an Input node together with a QueryExpression, a separately built
 * InnerPlan for it, an Alias, and the OutputColumns that alias exposes.
 */
namespace Zendeto.ClickHouseNative {
  using System.Collections.Generic;

  using Zendeto.Native.Core;

  /// <summary>
  /// Only the first four parameters reach the base record; the query, plan, alias and columns are
  /// kept only on this record.
  /// </summary>
  internal sealed record ClickHouseRelLateralSubqueryNode(
      ClickHouseRelId Id,
      SourceSpan Span,
      ClickHouseRelRowType RowType,
      ClickHouseRelScopeId ScopeId,
      ClickHouseRelNode Input,
      QueryExpression Query,
      ClickHouseRelationPlan InnerPlan,
      string Alias,
      IReadOnlyList<ClickHouseColumn> OutputColumns)
      : ClickHouseRelNode(Id, Span, RowType, ScopeId);
}
