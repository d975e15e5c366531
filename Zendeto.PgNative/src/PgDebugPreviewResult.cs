using System.Text.Json.Nodes;

namespace Zendeto.PgNative;

/// <summary>What PgDebugPreviewExecutor read: Capped when the query had more rows than RowLimit.</summary>
public sealed record PgDebugPreviewResult(
    IReadOnlyList<PgDebugPreviewColumn> Schema,
    JsonArray Rows,
    bool RolledBack,
    int RowLimit,
    bool Capped);

public sealed record PgDebugPreviewColumn(string Name, string TypeName);
