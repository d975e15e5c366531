using System.Collections.Generic;
using Zendeto.Native.Core;

namespace Zendeto.ClickHouseNative;

/// <summary>
/// IsVersionSupported is stored, not computed from RequiredPostgreSqlMajor, so set both together.
/// </summary>
internal sealed record ClickHouseRelJsonTableNode(
	ClickHouseRelId Id,
	SourceSpan Span,
	ClickHouseRelRowType RowType,
	ClickHouseRelScopeId ScopeId,
	JsonTableSource Source,
	ClickHouseRelScalar Json,
	ClickHouseRelScalar Path,
	ClickHouseRelScalar ColumnPath,
	IReadOnlyList<ClickHouseColumn> OutputColumns,
	int RequiredPostgreSqlMajor,
	bool IsVersionSupported) : ClickHouseRelNode(Id, Span, RowType, ScopeId);
