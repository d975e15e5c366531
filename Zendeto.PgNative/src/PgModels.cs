using Zendeto.Native.Core;

namespace Zendeto.PgNative;

/// <summary>SqlDocument is null when any error was reported; Sql also when rendering was not asked for.</summary>
public sealed record PgCompilationResult(
    ZendetoDocument Document,
    SqlDocument? SqlDocument,
    string? Sql,
    IReadOnlyList<ZendetoDiagnostic> Diagnostics);

/// <summary>What a PostgreSQL project's project.json gives, with schemas.json as the fallback catalog.</summary>
public sealed record PgProjectSettings(
    string RootPath,
    string ProjectJson,
    PostgresVersion Version,
    string InputRoot,
    string OutputRoot,
    string? CatalogPath,
    string? CatalogJson,
    string? DbUrl = null,
    string? Username = null,
    string? Password = null);
