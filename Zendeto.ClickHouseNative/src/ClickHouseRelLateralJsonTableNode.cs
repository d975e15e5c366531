namespace Zendeto.ClickHouseNative;

using System.Collections.Immutable;

using Zendeto.Native.Core;

/// <summary>
/// Lateral JSON table over Input; RequiredPostgreSqlMajor and IsVersionSupported are separate
/// values, and this record never checks that they agree.
/// </summary>
internal sealed record ClickHouseRelLateralJsonTableNode(
    ClickHouseRelId Id,
    SourceSpan Span,
    ClickHouseRelRowType RowType,
    ClickHouseRelScopeId ScopeId,
    ClickHouseRelNode Input,
    JsonTableSource Source,
    string Alias,
    ClickHouseRelScalar Json,
    ClickHouseRelScalar Path,
    ClickHouseRelScalar ColumnPath,
    IReadOnlyList<ClickHouseColumn> OutputColumns,
    int RequiredPostgreSqlMajor,
    bool IsVersionSupported)
    : ClickHouseRelNode(Id, Span, RowType, ScopeId);
