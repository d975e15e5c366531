using System.Text.Json.Nodes;
using Zendeto.Native.Core;

namespace Zendeto.ClickHouseNative;

/// <summary>SqlDocument is null when any error was reported; Sql also when rendering was not asked for.</summary>
public sealed record ClickHouseCompilationResult(
    ZendetoDocument Document,
    SqlDocument? SqlDocument,
    string? Sql,
    IReadOnlyList<ZendetoDiagnostic> Diagnostics);

public sealed record ClickHouseRelationDebugResult(string? Plan, IReadOnlyList<ZendetoDiagnostic> Diagnostics);

/// <summary>Zendeto is null when the SQL could not be reversed into text that compiles.</summary>
public sealed record ClickHouseReverseResult(
    string? Zendeto,
    IReadOnlyList<ZendetoDiagnostic> Diagnostics,
    ZendetoDocument? Document = null);

/// <summary>Capped is true when the query had more rows than RowLimit.</summary>
public sealed record ClickHouseDebugPreviewResult(
    IReadOnlyList<ClickHouseDebugPreviewColumn> Schema,
    JsonArray Rows,
    bool RolledBack,
    int RowLimit,
    bool Capped);

public sealed record ZendetoToken(ZendetoTokenKind Kind, string Text, SourceSpan Span);
